/*
 * Drives the client. Start builds the helpers and the companion, logs in only when an identifier
 * is set, prepares the avatar and opens the socket. From then on, Update drains socket events on
 * the main thread; a "world" event tears down and rebuilds the scene in OnWorld, which creates the
 * player on first entry. Each frame then applies movement, gravity, hotkeys, the panel ticks, the
 * companion and the camera, while OnGUI draws the toolbar, the open panel (_panel), the feed,
 * chat, hints, bubbles and emotes. The player's current model and animator are tracked together
 * and always replaced as a pair through SwapModel/DropModel.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// 空間クライアントの起点。ログイン・アバター・ソケットを立ち上げ、
/// ワールドの構築、移動と視点、門・焚き火・軌跡・住人との対話、チャット、
/// エモート、キャラ設定、はじめかたガイド、フィードと吹き出しをつなぐ。
/// パネル（NightRitual / NightTrail / ResidentTalk）には自身を ISpaceHost として渡す。
/// </summary>
public class SpaceClient : MonoBehaviour, ISpaceHost
{
    public string serverUrl = "http://127.0.0.1:8787";
    /// <summary>空ならゲストとして遊ぶ。</summary>
    public string identifier = "";
    public string password = "";
    /// <summary>
    /// Used as the world to join until the first "world" event sets _world (see WorldId).
    /// </summary>
    public string worldId = "lobby";
    public Font jpFont;

    /// <summary>
    /// The IMGUI control name of the chat field. OnGUI compares the focused control with it to
    /// decide what Enter does.
    /// </summary>
    const string ChatControl = "ChatInput";
    const float MoveSpeed = 5f;
    /// <summary>
    /// Distances are measured on the ground plane in world units. NearPortal applies to the E key
    /// and its hint, and NearResident to the T key and its hint.
    /// </summary>
    const float NearPortal = 3f;
    const float NearResident = 4f;
    /// <summary>
    /// How long a speech bubble stays on screen, counted in Time.time seconds.
    /// </summary>
    const float BubbleSec = 6f;

    class Agent
    {
        public string Id;
        public string Name;
        public GameObject Go;
    }

    OnboardingGuide _guide;
    NightRitual _ritual;
    NightTrail _trail;
    ResidentTalk _residents;
    SocketIOClient _socket;

    string _token;
    string _name = "ゲスト";
    string _aid;
    string _world;
    string _prevWorld;
    /// <summary>
    /// Which panel OnGUI draws: "ritual", "trail", "resident", "chara" or null for none.
    /// </summary>
    string _panel;

    GameObject _root;
    /// <summary>
    /// Replaced by WorldBuilder.Build on every world change, so it only ever holds the current
    /// world's portals.
    /// </summary>
    List<WorldBuilder.PortalInfo> _portals = new List<WorldBuilder.PortalInfo>();
    readonly Dictionary<string, Agent> _agents = new Dictionary<string, Agent>();
    GameObject _player;
    GameObject _model;
    /// <summary>
    /// Holds a MitamaGlbAnimator, VrmHumanoidAnimator or BirdGlbAnimator, so callers cast it before
    /// use.
    /// </summary>
    MonoBehaviour _animator;
    GameObject _companion;
    Camera _cam;
    /// <summary>
    /// _vy is the player's vertical speed. _pitch is kept within -10..60 degrees and _camDist
    /// within 2..14 units.
    /// </summary>
    float _yaw, _pitch = 15f, _camDist = 6f, _vy;

    readonly List<string> _feed = new List<string>();
    /// <summary>
    /// Bubbles are keyed by speaker name, so a new line from the same speaker replaces the old one.
    /// until is the Time.time at which the bubble expires.
    /// </summary>
    readonly Dictionary<string, (string text, float until)> _bubbles = new Dictionary<string, (string, float)>();
    string _chat = "";
    /// <summary>
    /// The player's look from the first world event. ApplyBuilt rebuilds the humanoid from it.
    /// </summary>
    JToken _look;

    // ──────────────────────────────────────────────────────────
    // ISpaceHost
    // ──────────────────────────────────────────────────────────

    public string ServerUrl => serverUrl;
    public string AuthToken => _token;
    public string WorldId => _world ?? worldId;
    public Vector3? PlayerPosition => _player != null ? _player.transform.position : (Vector3?)null;
    public string OpenedPanel => _panel;
    /// <summary>
    /// A right-hand column 430 wide and at least 200 tall. For example, on a 1280×720 screen it is
    /// (840, 56, 430, 540).
    /// </summary>
    public Rect PanelArea => new Rect(Screen.width - 440f, 56f, 430f, Mathf.Max(200f, Screen.height - 180f));
    bool Auth => !string.IsNullOrEmpty(_token);

    /// <summary>
    /// Any name is stored, but OnGUI draws only the four names it knows; anything else shows no
    /// panel.
    /// </summary>
    public void OpenPanel(string name) { _panel = name; }

    public void Log(string line)
    {
        _feed.Add(line);
        // The feed keeps at most 50 lines, dropping the oldest first.
        if (_feed.Count > 50) _feed.RemoveAt(0);
        Debug.Log("[Space] " + line);
    }

    public void SayCompanion(string text) { _bubbles["相棒"] = (text, Time.time + BubbleSec); }

    public bool SayNpc(string agentId, string text)
    {
        // Returns false, with no bubble, for a null or unknown agent id, including agents from a
        // world that has since been left.
        if (string.IsNullOrEmpty(agentId) || !_agents.TryGetValue(agentId, out var a)) return false;
        _bubbles[a.Name] = (text, Time.time + BubbleSec);
        return true;
    }

    public Vector3? AgentPosition(string agentId)
    {
        if (string.IsNullOrEmpty(agentId) || !_agents.TryGetValue(agentId, out var a) || a.Go == null) return null;
        return a.Go.transform.position;
    }

    public Vector3? PortalTo(string targetWorld)
    {
        // Returns the first matching portal in build order.
        foreach (var p in _portals)
            if (p.TargetWorld == targetWorld) return p.Position;
        return null;
    }

    // ──────────────────────────────────────────────────────────
    // 起動
    // ──────────────────────────────────────────────────────────

    async void Start()
    {
        _guide = new OnboardingGuide();
        _ritual = new NightRitual(this);
        _trail = new NightTrail(this);
        _residents = new ResidentTalk(this);
        _cam = Camera.main;
        WorldBuilder.EnablePostProcessing(_cam);
        try { WorldBuilder.ServerOrigin = new Uri(serverUrl.Trim()).GetLeftPart(UriPartial.Authority); }
        catch { WorldBuilder.ServerOrigin = ""; }

        _companion = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        _companion.name = "Companion";
        Destroy(_companion.GetComponent<Collider>());
        _companion.transform.localScale = Vector3.one * 0.4f;
        _companion.transform.position = new Vector3(1.2f, 1.6f, 0f);
        _companion.GetComponent<Renderer>().material = WorldBuilder.Glow(new Color(1f, 0.85f, 0.5f), 1.6f);

        // With no identifier, or after a failed login, _token stays null and play continues as a
        // guest.
        if (!string.IsNullOrEmpty(identifier))
        {
            var r = await AuthClient.LoginAsync(serverUrl, identifier, password);
            if (r.Error != null) Log($"* ログインできませんでした（{r.Error}）");
            else
            {
                _token = r.AccessToken;
                _name = await AuthClient.FetchNicknameAsync(serverUrl, _token) ?? identifier;
                if (!string.IsNullOrEmpty(r.Aid)) MitamaAvatarManager.SaveAid(r.Aid);
                Log($"* {_name} としてログインしました");
            }
        }
        // Runs even for guests, in which case the token passed is null.
        await MitamaAvatarManager.EnsureBootstrap(serverUrl, _token);
        _aid = MitamaAvatarManager.GetOrCreateAid();
        await MitamaAvatarManager.EnsureAvatar(MitamaAvatarManager.MitamaBase(serverUrl), _aid);
        // The preset load is not awaited. DrawChara shows a loading line until
        // AvatarPresets.Loaded is set.
        _ = AvatarPresets.Load(serverUrl);

        _socket = new SocketIOClient();
        // Results arrive later through the queue read by PumpSocket. Joining waits for the
        // "__connected__" event.
        _socket.Connect(serverUrl);
    }

    void OnDestroy()
    {
        _socket?.Dispose();
    }

    // ──────────────────────────────────────────────────────────
    // ソケット
    // ──────────────────────────────────────────────────────────

    void PumpSocket()
    {
        if (_socket == null) return;
        // Drains every queued event each frame, so handlers such as OnWorld run on the main thread
        // inside Update.
        while (_socket.TryDequeue(out var ev, out var data))
        {
            switch (ev)
            {
                // Joins WorldId, which is the current world once one has been entered, so a later
                // connect rejoins where the player was.
                case "__connected__": Join(WorldId); break;
                case "__disconnected__": Log($"* サーバーとの接続が切れました（{_socket.LastError}）"); break;
                case "__error__": Log($"* {_socket.LastError}"); break;
                case "world": OnWorld(data); break;
                case "chat": Log($"{data?["name"]}: {data?["text"]}"); break;
            }
        }
    }

    void Join(string world)
    {
        // A guest sends an empty token rather than null.
        _socket.Emit("join", new JObject { ["world"] = world, ["token"] = _token ?? "", ["name"] = _name });
    }

    void OnWorld(JToken w)
    {
        if (w == null) return;
        // Agents are parented under _root, so they are destroyed with it. The player is not under
        // _root and carries over to the new world.
        if (_root != null) Destroy(_root);
        _agents.Clear();
        // The previous world is kept so the player can be placed at the portal that leads back to
        // it.
        _prevWorld = _world;
        _world = w["id"]?.ToString() ?? worldId;
        // 軌跡は門をまたいで続くので、そのパネルだけは開いたままにする
        if (_panel != "trail") _panel = null;

        _root = WorldBuilder.Build(w["theme"]?.ToString(), w["portals"] as JArray, jpFont, out _portals);
        WorldBuilder.ApplyMood(_root, w["sky"]?.ToString(), w["hour"]?.ToString());
        // A missing "objects" or "agents" array is treated as empty.
        foreach (var o in (w["objects"] as JArray) ?? new JArray())
            WorldBuilder.BuildPlacedObject(o, _root.transform);
        foreach (var a in (w["agents"] as JArray) ?? new JArray())
        {
            var agent = new Agent { Id = a["id"]?.ToString(), Name = a["name"]?.ToString() ?? "" };
            agent.Go = new GameObject("Agent_" + agent.Id);
            agent.Go.transform.SetParent(_root.transform, false);
            // Agents stand on the ground at y = 0; a missing x or z counts as 0.
            agent.Go.transform.position = new Vector3(a["x"]?.Value<float>() ?? 0f, 0f, a["z"]?.Value<float>() ?? 0f);
            SetLook(agent.Go, a["look"]);
            // An agent without an id is still built, but it is not registered, so SayNpc,
            // AgentPosition and NearestAgent never see it. A repeated id keeps the later agent.
            if (agent.Id != null) _agents[agent.Id] = agent;
        }

        // The player and its look are built only on the first world. Later worlds keep whatever
        // avatar is current.
        if (_player == null)
        {
            _player = new GameObject("Player");
            _look = w["me"]?["look"];
            SetLook(_player, _look);
        }
        // 門をくぐって来たときは、戻りの門の少し手前に立つ
        var back = _prevWorld != null ? PortalTo(_prevWorld) : null;
        // Scaling by 0.8 moves the player toward the origin. For example, a return portal at (10,
        // 0, 20) puts the player at (8, 0, 16). With no matching portal, or on first entry, the
        // player starts at the origin.
        _player.transform.position = back.HasValue ? back.Value * 0.8f : Vector3.zero;

        // The panels are refreshed after _world and the player position have been updated. The
        // resident refresh is not awaited.
        _ritual.Refresh();
        _trail.RefreshPending();
        _ = _residents.Refresh();
        Log($"* {w["name"] ?? _world} に入りました");
    }

    /// <summary>見た目の JSON から人型と小物を組み、Mitama アニメータで動かす。</summary>
    void SetLook(GameObject holder, JToken look)
    {
        // A missing look, or missing fields, fall back to girl = false, style 0 and the fixed hex
        // colours below.
        var cfg = new HumanoidBuilder.HumanoidConfig
        {
            IsGirl = look?["girl"]?.Value<bool>() ?? false,
            HairStyle = look?["hair_style"]?.Value<int>() ?? 0,
            Hair = Hex(look?["hair"], "3A2A1E"),
            Shirt = Hex(look?["shirt"], "4A78C0"),
            Pants = Hex(look?["pants"], "2E3440"),
        };
        var model = HumanoidBuilder.Build(cfg);
        model.transform.SetParent(holder.transform, false);
        // 人型は -z を向いて組まれるので、持ち主の前（+z）へ向け直す。小物は +z を顔の側として持ち主に付ける
        model.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        AccessoryBuilder.Apply(holder.transform, look);
        var anim = holder.AddComponent<MitamaGlbAnimator>();
        anim.Setup(model);
        // Only the player's model and animator are tracked. An agent's model lives under its
        // holder and goes away with _root.
        if (holder == _player) { _model = model; _animator = anim; }
    }

    static Color Hex(JToken t, string fallback)
    {
        var s = t?.ToString();
        // Accepts a colour with or without a leading '#'.
        return WorldBuilder.FromHex(string.IsNullOrEmpty(s) ? fallback : s.TrimStart('#'));
    }

    // ──────────────────────────────────────────────────────────
    // 毎フレーム
    // ──────────────────────────────────────────────────────────

    void Update()
    {
        PumpSocket();
        WorldBuilder.TickStage();
        // _guide is set at the very start of Start. Until then, Update only pumps the socket and
        // ticks the stage.
        if (_guide == null) return;
        float dt = Time.deltaTime;

        if (_player != null)
        {
            // Focus on any named IMGUI control, whether the chat field or a panel's input,
            // suspends movement and the E/R/T hotkeys. Camera look still runs.
            bool typing = !string.IsNullOrEmpty(GUI.GetNameOfFocusedControl());
            if (!typing) Move(dt);
            Look();
            var t = _player.transform;
            // Gravity is 18 units/s². With a jump speed of 6, the apex is 6² / (2·18) = 1 unit and
            // the player is in the air for about 0.67 s.
            _vy -= 18f * dt;
            var p = t.position + Vector3.up * _vy * dt;
            if (p.y <= 0f) { p.y = 0f; _vy = 0f; }
            t.position = p;

            var portal = NearestPortal();
            // This is marked every frame the player stands near a portal.
            if (portal != null) _guide.Mark("portal.near");
            if (!typing && Input.GetKeyDown(KeyCode.E) && portal != null)
            {
                _guide.Mark("portal.use");
                Log($"* {portal.Name} へ向かいます");
                // This only sends a join request. The scene changes when the server's "world"
                // event arrives.
                Join(portal.TargetWorld);
            }
            if (!typing && Input.GetKeyDown(KeyCode.R)) _ritual.Open();
            if (!typing && Input.GetKeyDown(KeyCode.T))
            {
                var a = NearestAgent(NearResident);
                // Opens for the nearest agent within range whether or not it is a resident. Only
                // the hint checks IsResidentName.
                if (a != null) _residents.OpenFor(a.Name);
            }
        }

        // These ticks run even before a player exists.
        _guide.Tick(dt, Auth);
        _ritual.Tick(dt);
        _trail.Tick(dt);
        MoveCompanion(dt);
        PlaceCamera();
    }

    void Move(float dt)
    {
        var dir = Vector3.zero;
        // Opposite keys cancel out; W together with S leaves z at 0.
        if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) { dir.z += 1f; _guide.Mark("move.fwd"); }
        if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) { dir.z -= 1f; _guide.Mark("move.back"); }
        if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) { dir.x -= 1f; _guide.Mark("move.left"); }
        if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) { dir.x += 1f; _guide.Mark("move.right"); }
        // A jump starts only from the ground (y ≤ 0), so there is no jumping again in mid-air.
        if (Input.GetKeyDown(KeyCode.Space) && _player.transform.position.y <= 0f)
        {
            _vy = 6f;
            _guide.Mark("look.jump");
        }
        if (dir == Vector3.zero) return;
        // 視点の向きを前として歩く。端は見えない壁（±48）で止まる
        var move = Quaternion.Euler(0f, _yaw, 0f) * dir.normalized;
        var t = _player.transform;
        var p = t.position + move * MoveSpeed * dt;
        p.x = Mathf.Clamp(p.x, -48f, 48f);
        p.z = Mathf.Clamp(p.z, -48f, 48f);
        t.position = p;
        // The player turns to face the direction of movement.
        t.rotation = Quaternion.LookRotation(move, Vector3.up);
    }

    void Look()
    {
        var mouse = Input.mousePosition;
        // Mouse y counts up from the bottom of the screen, while GUI y counts down from the top,
        // so it is flipped before asking the guide.
        var gui = new Vector2(mouse.x, Screen.height - mouse.y);
        // Turning needs the left button held, and is skipped while the pointer is over the guide.
        if (Input.GetMouseButton(0) && !_guide.Blocks(gui))
        {
            _yaw += Input.GetAxis("Mouse X") * 3f;
            _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * 3f, -10f, 60f);
            _guide.Mark("look.turn");
        }
        var wheel = Input.mouseScrollDelta.y;
        if (wheel != 0f)
        {
            // Scrolling the wheel up brings the camera closer.
            _camDist = Mathf.Clamp(_camDist - wheel, 2f, 14f);
            _guide.Mark("look.zoom");
        }
    }

    void PlaceCamera()
    {
        if (_cam == null || _player == null) return;
        var target = _player.transform.position + Vector3.up * 1.5f;
        var rot = Quaternion.Euler(_pitch, _yaw, 0f);
        // At pitch 0 and yaw 0, the camera sits _camDist units behind the target along -z, looking
        // forward.
        _cam.transform.position = target + rot * new Vector3(0f, 0f, -_camDist);
        _cam.transform.rotation = rot;
    }

    /// <summary>相棒はプレイヤーの斜め後ろについて歩き、軌跡の間は先導先へ向かう。</summary>
    void MoveCompanion(float dt)
    {
        if (_companion == null || _player == null) return;
        var pt = _player.transform;
        // When not leading, the companion's goal sits 1.2 right of and 1 behind the player, in the
        // player's facing frame.
        var goal = _trail.LeadTarget ?? pt.position + pt.rotation * new Vector3(1.2f, 0f, -1f);
        goal.y = 1.6f;
        var c = _companion.transform;
        var d = goal - c.position;
        // The companion moves at 5 units/s while leading and 7.5 units/s while following. It snaps
        // to the goal when within one step, so it never overshoots.
        float step = (_trail.LeadTarget.HasValue ? MoveSpeed : MoveSpeed * 1.5f) * dt;
        c.position = d.magnitude <= step ? goal : c.position + d.normalized * step;
    }

    WorldBuilder.PortalInfo NearestPortal()
    {
        var me = _player.transform.position;
        foreach (var p in _portals)
            if (Vector3.Distance(new Vector3(me.x, 0f, me.z), p.Position) <= NearPortal) return p;
        return null;
    }

    Agent NearestAgent(float within)
    {
        Agent best = null;
        // Starts from the range limit and uses <=, so the result is the closest agent within
        // range. On equal distances, a later agent wins.
        float bestD = within;
        var me = _player.transform.position;
        foreach (var a in _agents.Values)
        {
            if (a.Go == null) continue;
            float d = Vector3.Distance(new Vector3(me.x, 0f, me.z), a.Go.transform.position);
            if (d <= bestD) { best = a; bestD = d; }
        }
        return best;
    }

    // ──────────────────────────────────────────────────────────
    // 表示
    // ──────────────────────────────────────────────────────────

    void OnGUI()
    {
        if (_guide == null) return;
        var ev = Event.current;
        // If the chat field has focus, Enter sends the chat and clears focus. If nothing has
        // focus, Enter focuses the chat field. Inside any other field, Enter is left to that
        // field's panel. ev.Use stops the key from reaching other controls.
        if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
        {
            var focus = GUI.GetNameOfFocusedControl();
            if (focus == ChatControl) { SendChat(); GUI.FocusControl(null); ev.Use(); }
            else if (string.IsNullOrEmpty(focus)) { GUI.FocusControl(ChatControl); _guide.Mark("chat.focus"); ev.Use(); }
        }

        DrawToolbar();
        switch (_panel)
        {
            case "ritual": _ritual.Draw(); break;
            case "trail": _trail.Draw(); break;
            case "resident": _residents.Draw(); break;
            case "chara": DrawChara(); break;
        }
        _guide.Draw(Auth);

        // フィードは最新の 6 行をチャット欄の上に積む
        for (int i = Mathf.Max(0, _feed.Count - 6); i < _feed.Count; i++)
            GUI.Label(new Rect(10f, Screen.height - 60f - (_feed.Count - i) * 20f, 600f, 20f), _feed[i]);
        GUI.SetNextControlName(ChatControl);
        // The chat text is limited to 200 characters.
        _chat = GUI.TextField(new Rect(10f, Screen.height - 40f, 420f, 24f), _chat, 200);

        DrawHints();
        DrawBubbles();
        DrawEmotes();
    }

    void DrawToolbar()
    {
        float x = Screen.width - 440f;
        if (GUI.Button(new Rect(x, 10f, 100f, 30f), "はじめかた")) _guide.Toggle(Auth);
        x += 106f;
        // The trail button, and the gap it takes, appear only while there is an invite or a
        // running trail.
        if (_trail.HasInvite || _trail.Running)
        {
            if (GUI.Button(new Rect(x, 10f, 120f, 30f), "ゆうべの軌跡"))
            {
                if (_trail.Running) _trail.Reopen();
                else _trail.Begin();
            }
            x += 126f;
        }
        if (GUI.Button(new Rect(x, 10f, 100f, 30f), "キャラ設定"))
        {
            _panel = _panel == "chara" ? null : "chara";
            _guide.Mark("chara.open");
        }
    }

    void DrawHints()
    {
        if (_player == null) return;
        var hints = new List<string>();
        var portal = NearestPortal();
        if (portal != null) hints.Add($"[E] {portal.Name}へ");
        if (_ritual.NearFire) hints.Add("[R] 焚き火の儀式");
        var a = NearestAgent(NearResident);
        // The hint is shown only for residents, although the T key itself opens for any nearby
        // agent.
        if (a != null && _residents.IsResidentName(a.Name)) hints.Add($"[T] {a.Name}(AI) と話す");
        if (hints.Count > 0)
            GUI.Label(new Rect(Screen.width / 2f - 200f, Screen.height - 70f, 400f, 24f), string.Join("　", hints));
    }

    void DrawBubbles()
    {
        float y = 56f;
        var gone = new List<string>();
        // Expired keys are collected first and removed after the loop, because the dictionary
        // cannot change while it is being enumerated.
        foreach (var kv in _bubbles)
        {
            if (Time.time > kv.Value.until) { gone.Add(kv.Key); continue; }
            GUI.Label(new Rect(Screen.width / 2f - 220f, y, 440f, 44f), $"{kv.Key}「{kv.Value.text}」");
            y += 48f;
        }
        foreach (var k in gone) _bubbles.Remove(k);
    }

    void DrawEmotes()
    {
        var emotes = new[] { ("wave", "手を振る"), ("dance", "踊る"), ("sit", "座る"), ("jump", "跳ぶ") };
        // Four buttons 80 wide, each followed by a 4-unit gap, so the row fills the last 336 units
        // on the right.
        float x = Screen.width - 4 * 84f;
        foreach (var (type, label) in emotes)
        {
            if (GUI.Button(new Rect(x, Screen.height - 40f, 80f, 30f), label))
            {
                (_animator as MitamaGlbAnimator)?.PlayEmote(type);
                (_animator as VrmHumanoidAnimator)?.PlayEmote(type);
                _guide.Mark("town.emote");
            }
            x += 84f;
        }
    }

    void SendChat()
    {
        var text = _chat.Trim();
        _chat = "";
        // Empty or blank text is cleared without being sent, and so is any text typed before the
        // socket exists.
        if (text.Length == 0 || _socket == null) return;
        _socket.Emit("chat", new JObject { ["text"] = text });
        _guide.Mark("chat.send");
        if (text.Contains("@")) _guide.Mark("chat.ai");
    }

    // ──────────────────────────────────────────────────────────
    // キャラ設定
    // ──────────────────────────────────────────────────────────

    void DrawChara()
    {
        var a = PanelArea;
        GUI.Box(a, "キャラ設定");
        GUILayout.BeginArea(new Rect(a.x + 10, a.y + 26, a.width - 20, a.height - 36));
        if (!AvatarPresets.Loaded) GUILayout.Label("アバター一覧を読み込んでいます…");
        foreach (var p in AvatarPresets.Items)
            if (GUILayout.Button($"{p.Name} {p.SizeText}")) ApplyPreset(p);
        if (GUILayout.Button("召喚した分身")) ApplySummoned();
        if (GUILayout.Button("組み立てた人型")) ApplyBuilt();
        if (GUILayout.Button("閉じる", GUILayout.Width(64))) _panel = null;
        GUILayout.EndArea();
    }

    async void ApplyPreset(AvatarPresets.Preset p)
    {
        _guide.Mark("chara.apply");
        // A URL ending in ".vrm", in any letter case, takes the VRM path. Every other URL is
        // loaded as GLB.
        if (p.Url.EndsWith(".vrm", StringComparison.OrdinalIgnoreCase))
        {
            var bytes = await MitamaAvatarManager.FetchBytes(p.Url);
            var vrm = bytes != null ? await MitamaAvatarManager.LoadVrmBytes(bytes) : null;
            if (vrm == null) { Log($"* {p.Name} を読み込めませんでした"); return; }
            var anim = SwapModel(vrm).AddComponent<VrmHumanoidAnimator>();
            anim.Setup(vrm.GetComponent<UniVRM10.Vrm10Instance>());
            _animator = anim;
        }
        else
        {
            var glb = await MitamaAvatarManager.LoadGlbUrl(p.Url);
            if (glb == null) { Log($"* {p.Name} を読み込めませんでした"); return; }
            var holder = SwapModel(glb);
            var bird = holder.AddComponent<BirdGlbAnimator>();
            // If the bird animator's Setup returns false, that animator is removed and a
            // MitamaGlbAnimator drives the model instead.
            if (bird.Setup(glb)) _animator = bird;
            else
            {
                Destroy(bird);
                var anim = holder.AddComponent<MitamaGlbAnimator>();
                anim.Setup(glb);
                _animator = anim;
            }
        }
        Log($"* アバターを「{p.Name}」にしました");
    }

    async void ApplySummoned()
    {
        _guide.Mark("chara.apply");
        // A null result from LoadAvatar leaves the current avatar in place.
        var glb = await MitamaAvatarManager.LoadAvatar(MitamaAvatarManager.MitamaBase(serverUrl), _aid, null);
        if (glb == null) { Log("* 召喚した分身を読み込めませんでした"); return; }
        var anim = SwapModel(glb).AddComponent<MitamaGlbAnimator>();
        anim.Setup(glb);
        _animator = anim;
        Log("* アバターを召喚した分身にしました");
    }

    void ApplyBuilt()
    {
        _guide.Mark("chara.apply");
        if (_player == null) return;
        DropModel();
        // Rebuilds the humanoid from the stored look. If no look was received, SetLook's defaults
        // apply.
        SetLook(_player, _look);
        Log("* アバターを組み立てた人型にしました");
    }

    /// <summary>いまの姿とアニメータを外し、新しいモデルをプレイヤーの下に付ける。</summary>
    GameObject SwapModel(GameObject model)
    {
        // If no world has created the player yet, a new Player object is made at the origin.
        if (_player == null) { _player = new GameObject("Player"); }
        DropModel();
        model.transform.SetParent(_player.transform, false);
        model.transform.localPosition = Vector3.zero;
        // Loaded models are attached unrotated, unlike SetLook's humanoid, which is turned 180°.
        model.transform.localRotation = Quaternion.identity;
        _model = model;
        return _player;
    }

    void DropModel()
    {
        if (_model != null) Destroy(_model);
        if (_animator != null) Destroy(_animator);
        // The fields are cleared at once because Destroy takes effect only at the end of the
        // frame.
        _model = null;
        _animator = null;
    }
}
