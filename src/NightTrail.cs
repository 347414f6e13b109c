/*
 * Guides the player through last night's trail: a series of stops where the companion met other
 * characters, followed by a finale showing the companion's options and asking whether the night
 * helped. RefreshPending looks for an unvisited report and announces it. Begin loads the trail
 * through FetchTrail, which fills the shared _trail, _stops, _reportId and _buddy fields, and
 * moves to Walking, or straight to Finale when there are no stops. Each frame, Tick points
 * LeadTarget toward the current stop or a portal, switches to Listening on arrival, and calls
 * Advance once ListenSec has passed. Report and SendResolution post progress and the player's
 * answer to the server.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// ゆうべの軌跡。
///
/// 相棒が夜に会ってきた人たちを順に辿り、それぞれの話を聞き、
/// 最後に相棒の3案を受け取ります。
/// 効きましたか、の答えがプレイヤー自身の石碑を変えます。
/// </summary>
public class NightTrail
{
    /// <summary>
    /// Running is true for every phase except None and Done.
    /// </summary>
    public enum Phase { None, Invited, Walking, Listening, Finale, Done }

    /// <summary>
    /// Ground-plane distance at which the player counts as having reached a stop.
    /// </summary>
    const float ArriveDist = 4.5f;
    /// <summary>
    /// Farthest the lead point is placed ahead of the player.
    /// </summary>
    const float LeadAhead = 6f;
    /// <summary>
    /// Seconds spent in Listening before Tick moves on by itself.
    /// </summary>
    const float ListenSec = 7f;

    readonly ISpaceHost _host;

    GUIStyle _wrap;

    JObject _trail;
    JArray _stops;
    /// <summary>
    /// Used for the event and resolution posts; it comes from the trail's report_id field, not from
    /// the id passed to FetchTrail.
    /// </summary>
    string _reportId;
    /// <summary>まだ辿っていない、相棒からの誘い</summary>
    string _pendingId;
    string _pendingQuestion;

    Phase _phase = Phase.None;
    /// <summary>
    /// Index into _stops. Advance can push it past the end, which CurrentStop then reports as null.
    /// </summary>
    int _index;
    float _listenTimer;
    Vector2 _scroll;
    bool _busy;
    /// <summary>
    /// The answer last chosen, marked with a dot; it is set before the server replies.
    /// </summary>
    string _resolution;
    string _buddy = "相棒";
    /// <summary>
    /// Indices of the stops reached, used for the marks in StopLines and the count sent by Report.
    /// </summary>
    readonly HashSet<int> _visited = new();

    /// <summary>
    /// Tick compares this with the current world so the hint can be rebuilt after the player passes
    /// through a portal.
    /// </summary>
    string _lastWorld = "";
    string _hint = "";

    public NightTrail(ISpaceHost host) { _host = host; }

    /// <summary>辿っている間、先導役が向かう地点</summary>
    public Vector3? LeadTarget { get; private set; }

    /// <summary>
    /// After a closed walk the phase is Done rather than None, so no invite shows until Cancel or
    /// Reset returns the phase to None.
    /// </summary>
    public bool HasInvite => !string.IsNullOrEmpty(_pendingId) && _phase == Phase.None;
    public bool Running => _phase != Phase.None && _phase != Phase.Done;

    // ──────────────────────────────────────────────────────────
    // 取得
    // ──────────────────────────────────────────────────────────

    /// <summary>まだ辿っていない夜があるか確認する</summary>
    public async void RefreshPending()
    {
        // Skipped during a walk so that the walk isn't disturbed.
        if (string.IsNullOrEmpty(_host.AuthToken) || Running) return;

        var r = await SoulApi.Get(_host.ServerUrl, "/api/night/trail/pending", _host.AuthToken);
        // A walk may have begun while the request was out.
        if (Running) return;
        if (r["error"] != null) { _pendingId = null; return; }

        var report = r["report"];
        // An absent or JSON-null report clears the invite.
        if (report == null || report.Type == JTokenType.Null) { _pendingId = null; return; }

        _pendingId = report["id"]?.ToString();
        _pendingQuestion = report["sharpened_question"]?.ToString() ?? "";
        if (string.IsNullOrEmpty(_pendingId)) return;

        // 誘い文を実際の軌跡から組み立てる
        var detail = await FetchTrail(_pendingId);
        // If the fetch fails, _pendingId stays set, so HasInvite remains true but nothing is
        // announced.
        if (detail == null) return;
        _host.SayCompanion(InviteLine(detail));
        _host.Log($"◆{_buddy}: {InviteLine(detail)}");
        _host.Log("* 右の「ゆうべの軌跡」を押すと、相棒が案内してくれます");
    }

    string InviteLine(JObject trail)
    {
        var names = new List<string>();
        // Stops without a name are skipped; for example, names A and B give "ゆうべ、AとBに会ってきた。ついてきて",
        // and no names gives the plain question.
        foreach (var st in (trail["stops"] as JArray) ?? new JArray())
        {
            var n = st["name"]?.ToString();
            if (!string.IsNullOrEmpty(n)) names.Add(n);
        }
        return names.Count == 0
            ? "ゆうべの話、聞いてくれる?"
            : $"ゆうべ、{string.Join("と", names)}に会ってきた。ついてきて";
    }

    async Task<JObject> FetchTrail(string reportId)
    {
        // Uses a longer 20-second timeout.
        var r = await SoulApi.Get(_host.ServerUrl, $"/api/night/trail/{reportId}", _host.AuthToken, timeoutSec: 20);
        if (r["error"] != null)
        {
            _host.Log($"* 軌跡の取得に失敗しました（{r["error"]}）");
            return null;
        }
        // A response without a trail object returns null and leaves the previously loaded trail
        // untouched, as does a late reply to RefreshPending once a walk has begun; only Begin's
        // own fetch (while _busy) replaces a running trail.
        if (r["trail"] is not JObject trail || (Running && !_busy)) return null;
        _trail = trail;
        _reportId = trail["report_id"]?.ToString();
        _stops = trail["stops"] as JArray ?? new JArray();
        _buddy = trail["buddy"]?.ToString() ?? "相棒";
        return trail;
    }

    /// <summary>辿りはじめる</summary>
    public async void Begin(string reportId = null)
    {
        // The id falls back in order to the argument, then the loaded trail's report id, then the
        // pending invite.
        reportId ??= _reportId ?? _pendingId;
        if (string.IsNullOrEmpty(reportId) || _busy) return;

        _busy = true;
        // A trail already loaded for this id is reused. Otherwise it is fetched with _busy set,
        // which per FetchTrail lets the fetch replace a running trail.
        var trail = _trail != null && _reportId == reportId ? _trail : await FetchTrail(reportId);
        _busy = false;
        if (trail == null) return;

        _index = 0;
        _visited.Clear();
        _resolution = null;
        _scroll = Vector2.zero;
        // A trail without stops goes straight to the finale.
        _phase = _stops == null || _stops.Count == 0 ? Phase.Finale : Phase.Walking;
        _host.OpenPanel("trail");

        var q = trail["sharpened_question"]?.ToString() ?? "";
        if (q.Length > 0) _host.Log($"* ゆうべの問い —— {q}");
        // Report posts only when a report id and a token are present.
        Report("started");
        UpdateHint();
    }

    /// <summary>閉じた後、もう一度開く</summary>
    public void Reopen() { if (Running) _host.OpenPanel("trail"); }

    /// <summary>やめる</summary>
    public void Cancel()
    {
        _phase = Phase.None;
        LeadTarget = null;
        _hint = "";
        // The panel is closed only when the trail panel is the one open, so cancelling doesn't
        // close any other panel.
        if (_host.OpenedPanel == "trail") _host.OpenPanel(null);
    }

    /// <summary>
    /// Unlike Cancel, this also drops the loaded trail and the invite, so the next Begin must fetch
    /// again.
    /// </summary>
    public void Reset()
    {
        _phase = Phase.None; LeadTarget = null;
        _trail = null; _stops = null; _reportId = null; _pendingId = null;
        _visited.Clear();
    }

    async void Report(string ev)
    {
        if (string.IsNullOrEmpty(_reportId) || string.IsNullOrEmpty(_host.AuthToken)) return;
        // Sends the event name with the number of stops reached so far; the reply is not examined.
        await SoulApi.Post(_host.ServerUrl, $"/api/night/trail/{_reportId}/event", _host.AuthToken,
            new JObject { ["event"] = ev, ["stops"] = _visited.Count });
    }

    // ──────────────────────────────────────────────────────────

    public void Tick(float dt)
    {
        // Every early return clears LeadTarget, so the guide never keeps pointing at an old place.
        if (!Running) { LeadTarget = null; return; }
        var p = _host.PlayerPosition;
        if (!p.HasValue) { LeadTarget = null; return; }

        if (_lastWorld != _host.WorldId) { _lastWorld = _host.WorldId; UpdateHint(); }

        if (_phase == Phase.Listening)
        {
            _listenTimer += dt;
            // Arrive resets _listenTimer, and Advance leaves Listening, so this fires once per
            // stop.
            if (_listenTimer >= ListenSec) Advance();
            LeadTarget = null;
            return;
        }
        if (_phase != Phase.Walking) { LeadTarget = null; return; }

        var stop = CurrentStop();
        // An index past the end moves the walk to the finale.
        if (stop == null) { _phase = Phase.Finale; UpdateHint(); return; }

        var world = stop["world"]?.ToString() ?? "";

        // 別の世界の人は、まず門へ案内する（直通が無ければロビーの門）
        if (!string.IsNullOrEmpty(world) && world != _host.WorldId)
        {
            var portal = _host.PortalTo(world);
            // Falls back to the lobby portal when there is no direct one; if neither exists, Lead
            // returns null and LeadTarget is cleared.
            LeadTarget = Lead(portal ?? _host.PortalTo("lobby"), p.Value);
            return;
        }

        var pos = StopPosition(stop);
        LeadTarget = Lead(pos, p.Value);

        var me = new Vector3(p.Value.x, 0, p.Value.z);
        var at = new Vector3(pos.x, 0, pos.z);
        // Arrival is checked only in the stop's own world.
        if (Vector3.Distance(me, at) <= ArriveDist) Arrive(stop);
    }

    /// <summary>先導役は歩いて見えるよう、数歩先を指す</summary>
    static Vector3? Lead(Vector3? target, Vector3 player)
    {
        if (!target.HasValue) return null;
        var a = new Vector3(player.x, 0, player.z);
        var b = new Vector3(target.Value.x, 0, target.Value.z);
        var d = b - a;
        // For example, a player at (0, 0, 0) and a target at (0, 0, 10) are 10 apart, which is
        // more than 6, so the lead point becomes (0, 0, 6); a target within 6 is returned as it
        // is, at ground height.
        if (d.magnitude > LeadAhead) b = a + d.normalized * LeadAhead;
        return b;
    }

    JToken CurrentStop()
    {
        if (_stops == null || _index < 0 || _index >= _stops.Count) return null;
        return _stops[_index];
    }

    /// <summary>エージェントの現在地を優先する</summary>
    Vector3 StopPosition(JToken stop)
    {
        var agentId = stop["agent_id"]?.ToString();
        if (!string.IsNullOrEmpty(agentId))
        {
            // A live agent position is preferred, so a moving character is followed; otherwise the
            // stop's stored x and z are used, with 0 when missing.
            var p = _host.AgentPosition(agentId);
            if (p.HasValue) return p.Value;
        }
        return new Vector3(Jf(stop, "x"), 0, Jf(stop, "z"));
    }

    void Arrive(JToken stop)
    {
        _visited.Add(_index);
        _phase = Phase.Listening;
        _listenTimer = 0;

        var name = stop["name"]?.ToString() ?? "召喚者";
        var key = stop["key_idea"]?.ToString() ?? "";
        var angle = stop["angle_text"]?.ToString() ?? "";
        // The key idea goes in quotes on its own line before the angle text; either part may be
        // empty.
        var line = (key.Length > 0 ? $"『{key}』\n" : "") + angle;

        var ok = false;
        var agentId = stop["agent_id"]?.ToString();
        // The character speaks only when the stop has an agent id and isn't flagged read_by_buddy;
        // if SayNpc returns false or is skipped, the companion relays the line instead.
        if ((bool?)stop["read_by_buddy"] != true && !string.IsNullOrEmpty(agentId))
            ok = _host.SayNpc(agentId, line);

        if (!ok) _host.SayCompanion($"{name}はこう言っていた——\n{line}");

        // Newlines are flattened so the log entry stays on one line.
        _host.Log($"★{name}: {line.Replace("\n", " ")}");
        UpdateHint();
    }

    void Advance()
    {
        // Called from Tick after listening, and from Draw's next and skip buttons; a skipped
        // Walking stop is never added to _visited.
        _index++;
        if (_stops == null || _index >= _stops.Count)
        {
            _phase = Phase.Finale;
            var greeting = _trail?["greeting"]?.ToString() ?? "";
            if (greeting.Length > 0)
            {
                _host.SayCompanion(greeting);
                _host.Log($"◆{_buddy}: {greeting}");
            }
            // Reached once per walk, when the walk passes its last stop, because no caller invokes
            // Advance during Finale.
            Report("completed");
        }
        else
        {
            _phase = Phase.Walking;
        }
        _scroll = Vector2.zero;
        UpdateHint();
    }

    void UpdateHint()
    {
        var stop = CurrentStop();
        switch (_phase)
        {
            case Phase.Walking:
                if (stop != null)
                {
                    var w = stop["world"]?.ToString() ?? "";
                    var wn = stop["world_name"]?.ToString() ?? w;
                    var n = stop["name"]?.ToString() ?? "召喚者";
                    if (string.IsNullOrEmpty(w) || w == _host.WorldId)
                        _hint = $"{n}のところへ相棒が先導します。ついていってください。";
                    else if (_host.PortalTo(w).HasValue)
                        _hint = $"{n}は{wn}にいます。相棒が門まで案内するので、[E] でくぐってください。";
                    else
                        _hint = $"{n}は{wn}にいます。直通の門が無いので、いったんロビーへ戻ります。";
                }
                else _hint = "";
                break;
            case Phase.Listening: _hint = "話を聞いています。"; break;
            case Phase.Finale: _hint = "ぜんぶ辿りました。相棒が持ち帰った案です。"; break;
            default: _hint = ""; break;
        }
    }

    // ──────────────────────────────────────────────────────────
    // 表示
    // ──────────────────────────────────────────────────────────

    public void Draw()
    {
        if (_wrap == null) _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };

        var a = _host.PanelArea;
        var total = _stops?.Count ?? 0;
        // For example, index 2 of 3 stops shows "3 / 3", the index past the end still shows 3 / 3,
        // and a trail with no stops shows 1 / 1.
        var n = Mathf.Min(_index + 1, Mathf.Max(total, 1));
        GUI.Box(a, $"ゆうべの軌跡　（{n} / {Mathf.Max(total, 1)}）");
        GUILayout.BeginArea(new Rect(a.x + 10, a.y + 26, a.width - 20, a.height - 36));

        GUILayout.Label(StopLines(), _wrap);
        GUILayout.Label("── " + (_phase == Phase.Finale ? "相棒の3案" : "案内") + " ──", _wrap);

        _scroll = GUILayout.BeginScrollView(_scroll);
        if (_phase == Phase.Finale) DrawOptions();
        else
        {
            GUILayout.Label(_hint, _wrap);
            var q = _trail?["sharpened_question"]?.ToString() ?? "";
            if (q.Length > 0) GUILayout.Label($"ゆうべの問い: {q}", _wrap);
        }
        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("やめる", GUILayout.Width(64))) Cancel();
        GUILayout.FlexibleSpace();
        // Each button is drawn only in its own phase.
        if (_phase == Phase.Listening && GUILayout.Button("次へ", GUILayout.Width(64))) Advance();
        if (_phase == Phase.Walking && GUILayout.Button("飛ばす", GUILayout.Width(64))) Advance();
        if (_phase == Phase.Finale && GUILayout.Button("閉じる", GUILayout.Width(64)))
        {
            // Done ends Running and clears the invite, so the next RefreshPending reply decides
            // whether another trail is waiting.
            _phase = Phase.Done;
            _pendingId = null;
            _host.OpenPanel(null);
        }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    string StopLines()
    {
        if (_stops == null || _stops.Count == 0) return "　（夜の出会いは記録されていません）";
        var sb = new StringBuilder();
        for (int i = 0; i < _stops.Count; i++)
        {
            if (sb.Length > 0) sb.Append('\n');
            var st = _stops[i];
            // A filled circle marks a reached stop and an open circle marks the rest.
            var mark = _visited.Contains(i) ? "　● " : "　○ ";
            sb.Append(mark).Append(st["name"]?.ToString() ?? "?")
              .Append("（").Append(st["world_name"]?.ToString() ?? "?").Append("）");
        }
        return sb.ToString();
    }

    void DrawOptions()
    {
        var options = _trail?["options"] as JArray;
        if (options == null || options.Count == 0)
        {
            GUILayout.Label("この夜の提案は記録されていません。", _wrap);
            return;
        }

        int i = 1;
        foreach (var o in options)
        {
            var title = o["title"]?.ToString() ?? "";
            // Falls back to the "text" field when "body" is absent.
            var body = (o["body"] ?? o["text"])?.ToString() ?? "";
            var step = o["first_step"]?.ToString() ?? "";
            var src = o["source"]?.ToString() ?? "";

            GUILayout.Label($"【案{i}】{title}", _wrap);
            if (body.Length > 0) GUILayout.Label(body, _wrap);
            if (step.Length > 0) GUILayout.Label($"今日の一歩: {step}", _wrap);
            if (src.Length > 0) GUILayout.Label($"（{src}の知恵）", _wrap);
            GUILayout.Space(4);
            i++;
        }

        GUILayout.Label("── この夜は効きましたか ──", _wrap);
        GUILayout.BeginHorizontal();
        // Every press posts again, even when the same answer is chosen twice.
        if (GUILayout.Button(_resolution == "yes" ? "● 効いた" : "効いた")) SendResolution("yes");
        if (GUILayout.Button(_resolution == "some" ? "● 少し" : "少し")) SendResolution("some");
        if (GUILayout.Button(_resolution == "no" ? "● まだ" : "まだ")) SendResolution("no");
        GUILayout.EndHorizontal();
    }

    /// <summary>答えが、君の石碑を変えます。</summary>
    async void SendResolution(string value)
    {
        if (string.IsNullOrEmpty(_reportId)) return;
        _resolution = value;
        var r = await SoulApi.Post(_host.ServerUrl, $"/api/night/report/{_reportId}/resolution", _host.AuthToken,
            new JObject { ["resolution"] = value });
        if (r["error"] != null)
        {
            _host.Log("* 回答の送信に失敗しました");
            return;
        }
        _host.Log($"* 朝レポに答えました（{(value == "yes" ? "効いた" : value == "some" ? "少し" : "まだ")}）");
        // The extra note about the stone monument is logged only for "yes".
        if (value == "yes") _host.Log("* 自分の場所の石碑が、次に訪ねたときに花に変わります");
    }

    /// <summary>
    /// Same reader as in the ritual: returns 0 for a missing or null token, key or value.
    /// </summary>
    static float Jf(JToken t, string key)
    {
        var v = t?[key];
        return v != null && v.Type != JTokenType.Null ? (float)v : 0f;
    }
}
