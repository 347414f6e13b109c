/*
 * Tests the network clients against the shared server and against small local fakes. Login and
 * profile calls go through AuthClient, JSON calls through SoulApi, preset lists through
 * AvatarPresets, avatar registration through MitamaAvatarManager, and a Socket.IO client through
 * SocketIOClient. The socket tests either talk to the real server or accept the WebSocket
 * themselves, sending raw Engine.IO and Socket.IO packets to control timing precisely. The gallery
 * tests build a museum scene of quads and check where GalleryLoader hangs the listed images. Tests
 * that change WorldBuilder.ServerOrigin restore it where later code depends on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class NetworkJobTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// A 200 body with a blank nickname and a non-empty handle: login finds no token in it, and the
    /// nickname lookup falls through to the handle.
    /// </summary>
    const string TopLevelProfile = "{\"nickname\":\"\",\"handle\":\"hoshi\"}";
    readonly string _url;

    public NetworkJobTests(ServerFixture server)
    {
        _url = server.Url;
    }

    // Login keeps only the URL's origin and returns the token and the aid
    [Fact]
    public void LoginReturnsTokenAndAid()
    {
        Engine.Reset();
        // The trailing path is dropped, so the login still reaches the origin.
        var r = Engine.Wait(AuthClient.LoginAsync(_url + "/melneria-space/", "hikari", "hoshizora-12"));
        Assert.Null(r.Error);
        // The token is checked only by its length of 48.
        Assert.Equal(48, r.AccessToken.Length);
        Assert.Equal("mm_3f9a1c7e2b40", r.Aid);
    }

    // A wrong password shows the server's detail, no server shows HTTP 0, a malformed URL and a 200 without a token fail
    [Fact]
    public void LoginFailuresExplainThemselves()
    {
        Engine.Reset();
        Assert.Equal("「hikari」ではログインできませんでした。ID かパスワードが違います", LoginError(_url));
        // No listener on the port means no HTTP status, and it is reported as 0.
        Assert.Equal("ログインに失敗しました (HTTP 0)", LoginError(DeadUrl()));
        Assert.Equal("サーバーURLが不正です", LoginError("::not a url::"));
        // Disposing the listener at the end of the using block stops the fake server.
        using (Serve(TopLevelProfile, out var fake))
        {
            Assert.Equal("トークンを取得できませんでした", LoginError(fake));
        }
    }

    // The nickname comes from the nested profile, or from a top-level one by the first non-empty field; a bad token gives null
    [Fact]
    public void NicknameFromNestedOrTopLevelProfile()
    {
        Engine.Reset();
        var token = Login("hikari", "hoshizora-12");
        Assert.Equal("ひかり", Engine.Wait(AuthClient.FetchNicknameAsync(_url, token)));
        // An invalid token gives null rather than an error string.
        Assert.Null(Engine.Wait(AuthClient.FetchNicknameAsync(_url, "nope")));
        using (Serve(TopLevelProfile, out var fake))
        {
            Assert.Equal("hoshi", Engine.Wait(AuthClient.FetchNicknameAsync(fake, token)));
        }
    }

    // Get and Post send the bearer token and hand back the server's JSON with dates left as text
    [Fact]
    public void SoulApiGetsAndPostsWithToken()
    {
        Engine.Reset();
        var token = Login("hikari", "hoshizora-12");
        // A base with a trailing slash and a path with a leading slash must still join correctly.
        var residents = Engine.Wait(SoulApi.Get(_url + "/", "/api/soul/residents", token));
        Assert.Equal(3, residents["residents"].Count());
        var sent = Engine.Wait(SoulApi.Post(_url, "/api/soul/friends/request", token, new JObject { ["target_sub"] = "soul_kaede" }));
        Assert.Null(sent["error"]);
        Assert.Equal("pending", (string)sent["status"]);
        // requested_at stays a JSON string instead of being turned into a date.
        Assert.Equal(JTokenType.String, sent["requested_at"].Type);
    }

    // Failures carry "error": the server's own on 401 and 404, "HTTP 401" when its body has none, "HTTP 200" for a non-JSON body, "HTTP 0" with no server
    [Fact]
    public void SoulApiFailuresCarryErrorKey()
    {
        Engine.Reset();
        Assert.Equal("unauthorized", Error(SoulApi.Get(_url, "/api/soul/residents", null)));
        Assert.Equal("not_found", Error(SoulApi.Post(_url, "/nowhere", null, new JObject { ["a"] = 1 })));
        // A login post with no password gets a 401 whose body has no "error" key, so "HTTP 401" is
        // filled in while the body's own fields, such as detail, stay.
        var login = Engine.Wait(SoulApi.Post(_url, "/melneria-login/api/login", null, new JObject { ["identifier"] = "hikari" }));
        Assert.Equal("HTTP 401", (string)login["error"]);
        Assert.NotNull(login["detail"]);
        // A PNG body is not JSON, so even a 200 reports an error of "HTTP 200".
        Assert.Equal("HTTP 200", Error(SoulApi.Get(_url, "/melneria-space/gallery/yoake.png", null)));
        Assert.Equal("HTTP 0", Error(SoulApi.Get(DeadUrl(), "/api/soul/residents", null)));
    }

    // Load lists only entries with a file, under /avatars/ with their real size; ById finds them; SizeText is in binary MB
    [Fact]
    public void PresetsListEntriesWithFiles()
    {
        Engine.Reset();
        Engine.Wait(AvatarPresets.Load(_url + "/"));
        Assert.True(AvatarPresets.Loaded);
        // Order follows the server's list, and entries without a file, such as coming_soon, are
        // left out.
        Assert.Equal(new[] { "vrm_sakura", "bird_kotori", "doll_mitama" }, AvatarPresets.Items.Select(p => p.Id));
        var bird = AvatarPresets.ById("bird_kotori");
        Assert.Equal(_url + "/avatars/kotori.glb", bird.Url);
        Assert.Equal(bird.SizeBytes, Engine.Wait(MitamaAvatarManager.FetchBytes(bird.Url)).Length);
        Assert.Null(AvatarPresets.ById("coming_soon"));
        // 3670016 / 1048576 = 3.5, shown as "3.5MB"; a SizeBytes of 0 gives an empty string.
        Assert.Equal("3.5MB", new AvatarPresets.Preset { SizeBytes = 3670016 }.SizeText);
        Assert.Equal("", new AvatarPresets.Preset().SizeText);
    }

    // A failed load leaves the list empty, and later calls get the same finished task instead of retrying
    [Fact]
    public void FailedPresetLoadStaysEmpty()
    {
        Engine.Reset();
        var failed = AvatarPresets.Load(DeadUrl());
        Engine.Wait(failed);
        // Assert.Same shows that the first task is cached, even a failed one, so the second URL is
        // never tried.
        Assert.Same(failed, AvatarPresets.Load(_url));
        Assert.False(AvatarPresets.Loaded);
        Assert.Empty(AvatarPresets.Items);
    }

    // EnsureAvatar registers the stored aid so its GLB can be fetched; EnsureBootstrap posts with a token and skips without one
    [Fact]
    public void MitamaRegistersAidAndBootstraps()
    {
        Engine.Reset();
        var aid = MitamaAvatarManager.GetOrCreateAid();
        var glb = _url + "/3davator/api/avatar/glb?aid=" + aid;
        // Before registration the GLB endpoint gives nothing for this aid.
        Assert.Null(Engine.Wait(MitamaAvatarManager.FetchBytes(glb)));
        // The base is derived from a URL with a /world path, which MitamaBase must reduce to the
        // server root.
        Engine.Wait(MitamaAvatarManager.EnsureAvatar(MitamaAvatarManager.MitamaBase(_url + "/world"), aid));
        // The leading space is trimmed, and the first four bytes read as the text "glTF".
        Assert.Equal("glTF", Encoding.ASCII.GetString(Engine.Wait(MitamaAvatarManager.FetchBytes(" " + glb)), 0, 4));

        var token = Login("tsumugi", "asagao-34");
        // With no token, EnsureBootstrap returns an already completed task and sends nothing.
        Assert.True(MitamaAvatarManager.EnsureBootstrap(_url, null).IsCompleted);
        Engine.Wait(MitamaAvatarManager.EnsureBootstrap(_url + "/", token));
        // A second bootstrap post reports first as false, which shows that EnsureBootstrap really
        // did post.
        Assert.False((bool)Engine.Wait(SoulApi.Post(_url, "/api/mitama/bootstrap", token, null))["first"]);
    }

    // FetchBytes reads a local file; a missing file and a blank source give null
    [Fact]
    public void FetchBytesReadsFilesAndMissesQuietly()
    {
        Engine.Reset();
        // GetTempFileName creates the file, so the next write fills an existing one.
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, Engine.Wait(MitamaAvatarManager.FetchBytes(path)));
        Assert.Null(Engine.Wait(MitamaAvatarManager.FetchBytes(path + ".missing")));
        Assert.Null(Engine.Wait(MitamaAvatarManager.FetchBytes("  ")));
    }

    // Join is answered by world, a chat comes back, Dispose ends Disconnected without recording an error
    [Fact]
    public void SocketJoinsWorldAndChats()
    {
        Engine.Reset();
        var token = Login("hikari", "hoshizora-12");
        var socket = new SocketIOClient();
        socket.Connect(_url + "/");
        // The client queues its own "__connected__" event, which TryDequeue returns like a server
        // event.
        Assert.Equal("__connected__", Next(socket, out _));
        // An empty name lets the server take the nickname from the token's profile.
        socket.Emit("join", new JObject { ["world"] = "forest", ["token"] = token, ["name"] = "" });
        Assert.Equal("world", Next(socket, out var world));
        Assert.Equal("forest", (string)world["id"]);
        Assert.Equal("ひかり", (string)world["me"]["name"]);
        socket.Emit("chat", new JObject { ["text"] = "こんばんは" });
        Assert.Equal("chat", Next(socket, out var chat));
        Assert.Equal("ひかり", (string)chat["name"]);
        Assert.Equal("こんばんは", (string)chat["text"]);
        socket.Dispose();
        // Dispose sets the state at once; the "__disconnected__" event stays queued and can still
        // be read after it.
        Assert.Equal(SocketIOClient.ConnState.Disconnected, socket.State);
        Assert.Equal("__disconnected__", Next(socket, out _));
    }

    // An Emit before the namespace ack is dropped; one after it reaches the server
    [Fact]
    public void SocketDropsEmitBeforeNamespaceAck()
    {
        Engine.Reset();
        using (var http = Listen(out var url))
        {
            var socket = new SocketIOClient();
            socket.Connect(url);
            var ws = Engine.Wait(Accept(http));
            // "40" is the client's Socket.IO namespace connect, sent after the Engine.IO open
            // packet that Accept sends.
            Assert.Equal("40", Engine.Wait(Hear(ws)));
            socket.Emit("early", null);
            // The server's own "40" is the namespace acknowledgement that lets emits through.
            Engine.Wait(Say(ws, "40"));
            Assert.Equal("__connected__", Next(socket, out _));
            socket.Emit("late", null);
            // The next message heard is "late", so "early" was dropped rather than queued for
            // later.
            Assert.Equal("42[\"late\"]", Engine.Wait(Hear(ws)));
            socket.Dispose();
        }
    }

    // Frames that split a character arrive as one whole message; a namespace disconnect ends the run once and Connect opens a new one
    [Fact]
    public void SocketJoinsSplitFramesAndReconnectsAfterNamespaceDisconnect()
    {
        Engine.Reset();
        using (var http = Listen(out var url))
        {
            var socket = new SocketIOClient();
            socket.Connect(url);
            var ws = Engine.Wait(Accept(http));
            Engine.Wait(Say(ws, "40"));
            Assert.Equal("__connected__", Next(socket, out _));
            var bytes = Encoding.UTF8.GetBytes("42[\"chat\",{\"text\":\"こんばんは\"}]");
            // "42[\"chat\",{\"text\":\"" is 19 bytes, so byte 20 is the first of the three UTF-8
            // bytes of the first Japanese character, and the first fragment ends mid-character.
            Engine.Wait(ws.SendAsync(new ArraySegment<byte>(bytes, 0, 20), WebSocketMessageType.Text, false, CancellationToken.None));
            Engine.Wait(ws.SendAsync(new ArraySegment<byte>(bytes, 20, bytes.Length - 20), WebSocketMessageType.Text, true, CancellationToken.None));
            Assert.Equal("chat", Next(socket, out var chat));
            Assert.Equal("こんばんは", (string)chat["text"]);
            // "41" is a namespace disconnect from the server, which must yield exactly one
            // "__disconnected__".
            Engine.Wait(Say(ws, "41"));
            Assert.Equal("__disconnected__", Next(socket, out _));
            socket.Connect(url);
            // Reconnecting needs a fresh WebSocket accepted on the same listener, followed by a
            // new ack.
            Engine.Wait(Say(Engine.Wait(Accept(http)), "40"));
            Assert.Equal("__connected__", Next(socket, out _));
            Assert.Equal(SocketIOClient.ConnState.Connected, socket.State);
            socket.Dispose();
        }
    }

    // A failed connection queues its end with the error; a retry works and a second Connect while one is under way is ignored
    [Fact]
    public void SocketFailureEndsDisconnectedAndAllowsRetry()
    {
        Engine.Reset();
        var socket = new SocketIOClient();
        socket.Connect(DeadUrl());
        Assert.Equal("__disconnected__", Next(socket, out _));
        Assert.Equal(SocketIOClient.ConnState.Disconnected, socket.State);
        // The failure leaves a non-empty LastError.
        Assert.NotEqual("", socket.LastError);
        socket.Connect(_url);
        // The second Connect comes while the first is under way and is ignored, or the dead URL
        // would make it fail; LastError is then cleared.
        socket.Connect(DeadUrl());
        Assert.Equal("__connected__", Next(socket, out _));
        Assert.Equal("", socket.LastError);
        // Even an empty join object is answered with a world event.
        socket.Emit("join", new JObject());
        Assert.Equal("world", Next(socket, out _));
        socket.Dispose();
    }

    // Listed images land on their frames with fitted UVs, faces turned to the room's centre, titles below; Frame_99 has no frame
    [Fact]
    public void GalleryHangsListedImagesFacingTheRoom()
    {
        Engine.Reset();
        WorldBuilder.ServerOrigin = _url + "/";
        // Three quads at (0,2,4), (0,2,-4) and (4,2,0), the last turned 90 degrees about y.
        var frames = Museum(("Frame_01", new Vector3(0, 2, 4), 0), ("Frame_02", new Vector3(0, 2, -4), 0), ("Frame_03", new Vector3(4, 2, 0), 90));
        new GameObject("Gallery").AddComponent<GalleryLoader>();
        Engine.Until(() => frames.Count == 3 && frames.Values.All(f => f.transform.Find("Title") != null));
        var expected = new Dictionary<string, (int w, int h, Vector2 uv0, string text)>
        {
            ["Frame_01"] = (64, 32, new Vector2(0f, -0.5f), "夜明けの海\n横長の一枚"),
            ["Frame_02"] = (32, 64, new Vector2(1.5f, 0f), "月の柱\n縦長の一枚"),
            ["Frame_03"] = (48, 48, new Vector2(0f, 0f), "窓辺"),
        };
        // The room centre is the mean of the three frame positions: x = (0+0+4)/3, z = (4-4+0)/3 =
        // 0.
        var centre = new Vector3(4f / 3f, 2f, 0f);
        foreach (var f in frames.Values)
        {
            var e = expected[f.name];
            var tex = f.GetComponent<Renderer>().sharedMaterial.mainTexture;
            Assert.Equal((e.w, e.h), (tex.width, tex.height));
            var mesh = f.GetComponent<MeshFilter>().sharedMesh;
            // Only the first UV is compared; the square 48×48 image keeps (0,0).
            Assert.True((e.uv0 - mesh.uv[0]).magnitude < 1e-4f, f.name);
            var n = mesh.normals[0];
            var v = mesh.vertices;
            var t = mesh.triangles;
            // The first triangle's winding, through the cross product of its edges, must point the
            // same way as the stored normal, or the image face would be back-facing.
            Assert.True(Vector3.Dot(Vector3.Cross(v[t[1]] - v[t[0]], v[t[2]] - v[t[0]]), n) > 0f, f.name);
            var facing = f.transform.TransformDirection(n);
            // The world-space normal points toward the centre, so every image faces into the room.
            Assert.True(Vector3.Dot(facing, centre - f.transform.position) > 0f, f.name);
            var title = f.transform.Find("Title");
            Assert.Equal(e.text, title.GetComponent<TextMesh>().text);
            // The title sits 0.02 in front of the frame face and 1.2 below the frame, with its
            // forward opposite the face normal.
            Assert.True(Vector3.Distance(f.transform.position + facing * 0.02f + Vector3.down * 1.2f, title.position) < 1e-4f, f.name);
            Assert.True(Vector3.Distance(-facing, title.forward) < 1e-4f, f.name);
        }
    }

    // Without a server origin the run ends leaving frames bare; a listed frame that is missing is skipped and later ones still filled
    [Fact]
    public void GalleryWithoutOriginStopsAndMissingFramesAreSkipped()
    {
        Engine.Reset();
        WorldBuilder.ServerOrigin = "";
        // Only Frame_03 exists here; the frames listed before it are missing and must be skipped.
        var frames = Museum(("Frame_03", new Vector3(0, 2, 4), 0));
        new GameObject("Gallery").AddComponent<GalleryLoader>();
        PlayerLoop.RunFrames(30);
        var frame = frames["Frame_03"];
        // With no origin the loader stops before applying any texture or title.
        Assert.Null(frame.GetComponent<Renderer>().sharedMaterial.mainTexture);
        Assert.Null(frame.transform.Find("Title"));
        WorldBuilder.ServerOrigin = _url;
        new GameObject("Gallery2").AddComponent<GalleryLoader>();
        Engine.Until(() => frame.transform.Find("Title") != null);
        Assert.Equal(48, frame.GetComponent<Renderer>().sharedMaterial.mainTexture.width);
        // ServerOrigin is static, so it is cleared again for later tests.
        WorldBuilder.ServerOrigin = "";
    }

    string Login(string id, string password)
    {
        return Engine.Wait(AuthClient.LoginAsync(_url, id, password)).AccessToken;
    }

    static string LoginError(string url)
    {
        return Engine.Wait(AuthClient.LoginAsync(url, "hikari", "wrong")).Error;
    }

    static string Error(Task<JObject> call)
    {
        return (string)Engine.Wait(call)["error"];
    }

    static string Next(SocketIOClient socket, out JToken data)
    {
        string ev = null;
        JToken d = null;
        // Lambdas cannot capture out parameters, so the values go through locals that Until keeps
        // polling with TryDequeue.
        Engine.Until(() => socket.TryDequeue(out ev, out d));
        data = d;
        return ev;
    }

    static Dictionary<string, GameObject> Museum(params (string name, Vector3 at, float yaw)[] frames)
    {
        var made = new Dictionary<string, GameObject>();
        // The frames are created only when the scene is built, so the returned dictionary may
        // still be empty; callers wait on its contents.
        SceneManager.AddToBuildSettings("EnvironmentMuseum", () =>
        {
            var room = new GameObject("Room").transform;
            foreach (var f in frames)
            {
                var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name = f.name;
                quad.transform.SetParent(room, false);
                quad.transform.position = f.at;
                quad.transform.rotation = Quaternion.Euler(0f, f.yaw, 0f);
                made[f.name] = quad;
            }
        });
        SceneManager.LoadScene("EnvironmentMuseum", LoadSceneMode.Additive);
        return made;
    }

    static int FreePort()
    {
        // The OS picks an unused port, which is released at once so nothing listens there.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static string DeadUrl()
    {
        // There is no trailing slash; callers add one where a prefix needs it.
        return "http://127.0.0.1:" + FreePort();
    }

    static HttpListener Listen(out string url)
    {
        url = DeadUrl();
        var http = new HttpListener();
        // HttpListener prefixes must end with "/".
        http.Prefixes.Add(url + "/");
        http.Start();
        return http;
    }

    static async Task<WebSocket> Accept(HttpListener http)
    {
        var ws = (await (await http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        // Accept sends the Engine.IO open packet with a session id before handing over the socket.
        await Say(ws, "0{\"sid\":\"s\"}");
        return ws;
    }

    static Task Say(WebSocket ws, string text)
    {
        return ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    static async Task<string> Hear(WebSocket ws)
    {
        var buffer = new byte[1024];
        // A single receive into 1024 bytes; the messages checked here are short enough to arrive
        // in one read.
        var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
        return Encoding.UTF8.GetString(buffer, 0, r.Count);
    }

    static HttpListener Serve(string body, out string url)
    {
        var http = Listen(out url);
        var bytes = Encoding.UTF8.GetBytes(body);
        Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                // Every request gets the same body with the default 200 status.
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        });
        return http;
    }
}
