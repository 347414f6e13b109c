/*
 * Test support: Reset gives each test a fresh PlayerLoop, a throwaway PlayerPrefs file, and empty
 * AvatarPresets state. The Wait and Until helpers pump frames through PlayerLoop.RunUntil and fail
 * the test on timeout. ServerFixture starts a node server on a free port, and Root locates that
 * server's script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// エンジンの代役は全体で一つの状態なので、テストは一つずつ流す
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>テストの土台: エンジンの代役を新しくし、PlayerPrefs を使い捨てのファイルへ向ける。</summary>
static class Engine
{
    public static void Reset()
    {
        PlayerLoop.Reset();
        PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".json");
        // AvatarPresets は最初の読み込みを持ち続けるので、テストごとに空へ戻す
        var presets = typeof(AvatarPresets);
        // _loadTask is private, so reflection clears it; with it null, the next preset load starts
        // over instead of reusing the first one.
        presets.GetField("_loadTask", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        presets.GetProperty("Items").SetValue(null, new List<AvatarPresets.Preset>());
        presets.GetProperty("Loaded").SetValue(null, false);
    }

    /// <summary>フレームを回しながらタスクの終わりを待つ。</summary>
    public static T Wait<T>(Task<T> task, float seconds = 15f)
    {
        Assert.True(PlayerLoop.RunUntil(() => task.IsCompleted, seconds), "timed out");
        // The task has already completed here, so Result does not block, but a fault surfaces
        // wrapped in AggregateException.
        return task.Result;
    }

    public static void Wait(Task task, float seconds = 15f)
    {
        Assert.True(PlayerLoop.RunUntil(() => task.IsCompleted, seconds), "timed out");
        // GetAwaiter().GetResult() rethrows the task's own exception rather than an
        // AggregateException.
        task.GetAwaiter().GetResult();
    }

    public static void Until(Func<bool> done, float seconds = 15f)
    {
        Assert.True(PlayerLoop.RunUntil(done, seconds), "timed out");
    }

    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
            // If no ancestor holds Program.sln, dir is null and this throws.
            return dir.FullName;
        }
    }
}

/// <summary>OnGUI の中でパネルを描くための部品。</summary>
class GuiProbe : MonoBehaviour
{
    public Action Draw;
    void OnGUI() { Draw?.Invoke(); }
}

/// <summary>代役のゲームサーバーを空きポートで起動し、終われば止める。</summary>
public sealed class ServerFixture : IDisposable
{
    public readonly string Url;
    readonly Process _proc;

    public ServerFixture()
    {
        // Port 0 makes the OS pick a free port, which is released so node can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var psi = new ProcessStartInfo("node", Path.Combine(Engine.Root, "stubs", "server", "server.js"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.Environment["PORT"] = port.ToString();
        _proc = Process.Start(psi);
        var ready = new ManualResetEventSlim();
        _proc.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) ready.Set(); };
        // Stderr is read and discarded.
        _proc.ErrorDataReceived += (s, e) => { };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
        // Waits up to 15 seconds for a stdout line containing "listening".
        if (!ready.Wait(15000)) throw new Exception("stand-in server did not start");
        Url = "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, and any error here is ignored.
        try { _proc.Kill(true); } catch { }
    }
}
