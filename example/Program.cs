/*
 * Runs one of two paths. Without the "author" argument, Main builds a SpaceClient from
 * command-line options, registers the stage scenes and a main camera, and then steps PlayerLoop at
 * a fixed 1/60 s per frame, paced against a real-time stopwatch. A background thread copies
 * standard-input lines into a queue, and the loop takes at most one of them per frame, and only
 * once busyUntil has passed, so "wait" and "hold" delay every later command. With "author", it
 * builds a marked workspace, steps a few frames and prints the exported layout JSON instead.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using MelneRia.WorldAuthoring;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// ホスト役: エンジンのプレイヤーを演じる。舞台シーンを登録し、60 fps の実時間で
/// プレイヤーループを回し、メインカメラと SpaceClient を置いて、標準入力の
/// コマンド（wait / hold / press / click / type / mouse / scroll / screen / quit）を流し込む。
/// `author` では MelneRia.WorldAuthoring のエディタ役として配置を書き出す。
/// </summary>
public static class Program
{
    /// <summary>
    /// Each name is passed to SceneManager.AddToBuildSettings before PlayerLoop.Startup.
    /// </summary>
    static readonly string[] StageScenes = { "EnvironmentResort", "EnvironmentCity", "EnvironmentFuture", "EnvironmentMuseum" };
    /// <summary>
    /// The fixed step of about 0.0167 s that every PlayerLoop.Frame call receives. The real-time
    /// loop also advances its schedule by this amount.
    /// </summary>
    const float Dt = 1f / 60f;

    public static int Main(string[] args)
    {
        // Only the first argument is checked, so "author" elsewhere in the list does not count and
        // the client path runs.
        if (args.Length > 0 && args[0] == "author") return Author();

        PlayerLoop.Reset();
        var client = new GameObject("SpaceClient").AddComponent<SpaceClient>();
        // Options are read as name/value pairs, and i + 1 < args.Length drops a trailing name with
        // no value. For example, "--id a --world" sets identifier to "a" and ignores "--world". An
        // unknown name is skipped together with the value after it.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--server": client.serverUrl = args[i + 1]; break;
                case "--id": client.identifier = args[i + 1]; break;
                case "--password": client.password = args[i + 1]; break;
                case "--world": client.worldId = args[i + 1]; break;
                case "--prefs": PlayerPrefs.FilePath = args[i + 1]; break;
            }
        }
        foreach (var s in StageScenes) SceneManager.AddToBuildSettings(s);
        PlayerLoop.Startup();
        // The "MainCamera" tag lets Camera.main find this camera; SpaceClient.Start reads it into
        // its camera field.
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();

        // The thread-safe handoff from the reader thread. The main loop only calls TryTake, so it
        // never blocks waiting for input.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            // When standard input closes, a final "quit" is queued so the host exits instead of
            // running forever.
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        // next is the scheduled time of the next frame, in seconds since the stopwatch started.
        // busyUntil is the time before which no new command is taken.
        double next = 0, busyUntil = 0;
        KeyCode held = KeyCode.None;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            // While a wait or hold is running, frames keep stepping but the queue is left alone.
            if (now >= busyUntil)
            {
                // A held key is released on the first frame after its hold period, before the next
                // command is read.
                if (held != KeyCode.None) { HostInput.Hold(held, false); held = KeyCode.None; }
                // 1 フレームに 1 コマンドずつ。押下やクリックが同じフレームに重ならない
                if (lines.TryTake(out var line))
                {
                    // The line is split at the first space only. For example, "type hello world"
                    // gives the command "type" and the argument "hello world".
                    var parts = line.Trim().Split(' ', 2);
                    var arg = parts.Length > 1 ? parts[1].Trim() : "";
                    try
                    {
                        switch (parts[0])
                        {
                            // The extra frame after Destroy is needed because Unity applies
                            // Destroy at the end of a frame. Stepping one more frame lets the
                            // client be torn down before Main returns.
                            case "quit": UnityEngine.Object.Destroy(client.gameObject); PlayerLoop.Frame(Dt); return 0;
                            // For example, "wait 2.5" blocks the next command for 2.5 s of real
                            // time, about 150 frames.
                            case "wait": busyUntil = now + double.Parse(arg); break;
                            case "hold":
                                var h = arg.Split(' ');
                                held = Key(h[0]);
                                HostInput.Hold(held, true);
                                // For example, "hold w 0.5" keeps W down for 0.5 s. Without a
                                // duration the hold lasts 1 s.
                                busyUntil = now + (h.Length > 1 ? double.Parse(h[1]) : 1.0);
                                break;
                            case "press": HostInput.Press(Key(arg)); break;
                            case "click": if (!HostInput.Click(arg)) Console.WriteLine($"[host] ボタンが見当たりません: {arg}"); break;
                            case "type": HostInput.Type(arg); break;
                            case "mouse":
                                var m = arg.Split(' ');
                                HostInput.MoveMouse(float.Parse(m[0]), float.Parse(m[1]));
                                break;
                            case "scroll": HostInput.Scroll(float.Parse(arg)); break;
                            case "screen": Console.WriteLine(HostInput.ScreenText()); break;
                            case "": break;
                            default: Console.WriteLine($"[host] 知らないコマンド: {parts[0]}"); break;
                        }
                    }
                    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                    {
                        Console.WriteLine($"[host] コマンドを読めません: {line}");
                    }
                }
            }
            PlayerLoop.Frame(Dt);
            next += Dt;
            // next grows by exactly Dt per frame and is never reset. If a frame runs long, ahead
            // becomes negative and the following frames run without sleeping until real time is
            // caught up.
            double ahead = next - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
    }

    /// <summary>
    /// Matching ignores case, so "space" gives KeyCode.Space. An unknown name throws
    /// ArgumentException, which the command loop reports.
    /// </summary>
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    /// <summary>エディタ役: 環境シーンを加算ロードしたワークスペースに印を付けた物体を置き、配置を書き出す。</summary>
    static int Author()
    {
        PlayerLoop.Reset();
        // Objects made in this callback belong to the Environment scene rather than the active
        // one. The exporter therefore leaves the River marker out.
        SceneManager.AddToBuildSettings("Environment", () =>
        {
            GameObject.CreatePrimitive(PrimitiveType.Plane).name = "EnvironmentGround";
            Mark("River", "river", "nature", Vector3.zero, 0f);
        });
        PlayerLoop.Startup();
        new GameObject("EnvironmentLoader").AddComponent<EnvironmentLoader>();
        Mark("Bench_01", "chair", "prop", new Vector3(3f, 0f, 4f), 90f);
        Mark("Lantern_01", "lantern", "prop", new Vector3(-2f, 0f, 6f), 0f);
        // The exporter writes lossyScale, so this marker is written with scale (2, 3, 2).
        Mark("Pine_01", "tree", "nature", new Vector3(10f, 0f, -8f), 45f).transform.localScale = new Vector3(2f, 3f, 2f);
        // With export turned off, this wall is placed in the workspace but left out of the output.
        Mark("Draft_Wall", "wall", "building", new Vector3(0f, 0f, -12f), 0f).export = false;
        PlayerLoop.RunFrames(3, Dt);
        Console.WriteLine(WorldLayoutExporter.Export());
        return 0;
    }

    /// <summary>
    /// yaw is in degrees around the Y axis, while the exporter writes radians. For example,
    /// Bench_01's yaw of 90 is written as y ≈ 1.5708. The object name becomes the exported id.
    /// </summary>
    static WorldObjectMarker Mark(string name, string typeId, string category, Vector3 position, float yaw)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.position = position;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        var m = go.AddComponent<WorldObjectMarker>();
        m.typeId = typeId;
        m.category = category;
        return m;
    }
}
