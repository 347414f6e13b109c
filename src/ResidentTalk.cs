/*
 * Lets the player talk with server-listed residents when a nearby NPC's name matches one of them.
 * Refresh loads the list with the host's auth token; Find, IsResidentName and OpenFor match NPC
 * names, select _current and open the "resident" panel. Draw renders the disclosure, log, input
 * field and buttons on each IMGUI pass and starts Send or SendFriendRequest without awaiting them.
 * Those async calls compare _current with the resident they began with, so a reply that arrives
 * after the player switches residents stays out of the new conversation. _busy blocks further
 * sends while a consult is in flight.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ワールド住人と話す。常駐の分身を見つけ、
/// サーバーの /api/soul/residents と /api/soul/consult で対話する。
///
/// - 一覧は /api/soul/residents（認証必須）
/// - 話す相手は NPC の名前から決め打ちする。常駐者の名前以外には引っかからない
/// - 会話は /api/soul/consult にそのままかけ、返答をパネルとフィードに載せる
///
/// パネルは "resident"。会話の中身は IMGUI のまま描く。
/// </summary>
public class ResidentTalk
{
    /// <summary>
    /// The same name is given to WebGlTextInput and to GUI.FocusControl, so focus and submit
    /// detection depend on the two matching.
    /// </summary>
    public const string InputControlName = "ResidentInput";
    const int MaxLen = 300;

    class Resident
    {
        /// <summary>
        /// Identifier sent as target_sub for friend requests and as soul_sub for consults.
        /// </summary>
        public string Sub;
        public string Nickname;
        public bool CanConsult;
        public bool IsFriend;
        public bool IsSelf;
        // 本人がこの入口を開けているか
        public bool Consented;
        public string Reason;
        // サーバーが付ける開示。AI だと示す文をここから読む
        public string[] Disclosure;
    }

    readonly ISpaceHost _host;
    readonly List<Resident> _residents = new List<Resident>();
    readonly List<string> _log = new List<string>();
    string _input = "";
    /// <summary>
    /// Compared by reference in OpenFor, SendFriendRequest and Send to tell whether the player has
    /// switched residents.
    /// </summary>
    Resident _current;
    bool _busy;
    /// <summary>
    /// Applies to _current only and is reset when OpenFor switches residents; once true it hides
    /// the friend-request button.
    /// </summary>
    bool _requested;
    /// <summary>
    /// Set by OpenFor and after each send; Draw applies it only when sending is possible.
    /// </summary>
    bool _wantFocus;
    Vector2 _scroll;
    GUIStyle _wrap, _small, _mine, _reply;

    public ResidentTalk(ISpaceHost host) { _host = host; }

    public bool Loaded => _residents.Count > 0;

    /// <summary>常駐者の一覧を取り直す。未ログインなら空にする。</summary>
    public async Task Refresh()
    {
        // Without a token the list is emptied, so Loaded turns false and no NPC name matches.
        if (string.IsNullOrEmpty(_host.AuthToken)) { _residents.Clear(); return; }
        JObject r = await SoulApi.Get(
            _host.ServerUrl, "/api/soul/residents", _host.AuthToken, 15);
        // On a null response or an error field the previous list is kept as is.
        if (r == null || r["error"] != null) return;
        _residents.Clear();
        var arr = r["residents"] as JArray;
        if (arr != null)
        {
            foreach (var x in arr)
            {
                var dis = new List<string>();
                if (x["disclosure"] is JArray darr)
                    foreach (var d in darr) dis.Add(d?.ToString() ?? "");
                // Missing flags default to false, so a resident with incomplete data cannot be
                // consulted.
                _residents.Add(new Resident
                {
                    Sub = x["sub"]?.ToString(),
                    Nickname = x["nickname"]?.ToString() ?? "分身",
                    CanConsult = x["can_consult"]?.ToObject<bool>() ?? false,
                    IsFriend = x["is_friend"]?.ToObject<bool>() ?? false,
                    IsSelf = x["is_self"]?.ToObject<bool>() ?? false,
                    Consented = x["consented"]?.ToObject<bool>() ?? false,
                    Reason = x["reason"]?.ToString() ?? "",
                    Disclosure = dis.ToArray(),
                });
            }
        }
    }

    /// <summary>名前から常駐の分身かどうかを判定する</summary>
    public bool IsResidentName(string npcName) { return Find(npcName) != null; }

    Resident Find(string npcName)
    {
        if (string.IsNullOrEmpty(npcName)) return null;
        // 近くの NPC に話しかけたとき、その名前で決め打ちする。(AI) と付いた名前も通す
        string key = npcName.Replace("(AI)", "").Replace("[AI] ", "").Trim();
        // Example: an NPC named "X(AI)" or "[AI] X" yields key "X" and matches the nickname "X";
        // the second test also accepts an exact "nickname(AI)" match.
        foreach (var r in _residents)
            if (r.Nickname == key || r.Nickname + "(AI)" == npcName) return r;
        return null;
    }

    /// <summary>開く。常駐者なら true（呼ぶ側は通常の NPC 対話へ進まない）</summary>
    public bool OpenFor(string npcName)
    {
        var r = Find(npcName);
        if (r == null) return false;
        // Reopening the same resident keeps the log and request state; only a switch clears them.
        if (!ReferenceEquals(_current, r))
        {
            _current = r;
            _log.Clear();
            _requested = false;
        }
        // パネルを開くと同時に入力欄へフォーカスを移す
        _host.OpenPanel("resident");
        _wantFocus = true;

        _host.Log($"* {r.Nickname}(AI) と話します（右のパネル）");
        return true;
    }

    public void Close()
    {
        // Closes the panel only when the resident panel is the open one, leaving any other panel
        // alone.
        if (_host.OpenedPanel == "resident")
            _host.OpenPanel(null);
        WebGlTextInput.Close(InputControlName);
        _wantFocus = false;
        GUI.FocusControl(null);
    }

    // ---------------------------------------------------------------- 描画

    public void Draw()
    {
        // Styles are built lazily because GUI.skin is only available during OnGUI.
        if (_wrap == null)
            _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
        if (_small == null)
            _small = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 12 };
        if (_mine == null)
            _mine = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 15 };
        if (_reply == null)
        {
            _reply = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 17 };
            _reply.normal.textColor = new Color(1, 0.93f, 0.72f);
        }

        Rect area = _host.PanelArea;
        var r = _current;
        GUI.Box(area, r != null ? $"{r.Nickname}(AI) と話す" : "分身と話す");
        GUILayout.BeginArea(new Rect(area.x + 10, area.y + 26, area.width - 20, area.height - 36));

        if (r == null)
        {
            GUILayout.Label("常駐の分身が見つかりません。", _wrap);
            if (GUILayout.Button("閉じる", GUILayout.Width(64))) Close();
            GUILayout.EndArea();
            return;
        }

        // 開示（AI であることを伝える文）は省略しない。開示が無いときは、
        // AI だという事実だけを短く示す
        GUILayout.Label(r.Disclosure != null && r.Disclosure.Length > 0
            ? string.Join("\n", r.Disclosure)
            : "この分身は AI です。本人の言葉ではありません。この会話は本人に届きます。", _small);

        // When the log is empty, the hint is chosen in priority order: not logged in, cannot
        // consult (with the reason), own resident, then the normal prompt.
        _scroll = GUILayout.BeginScrollView(_scroll);
        if (_log.Count == 0)
        {
            if (string.IsNullOrEmpty(_host.AuthToken))
                GUILayout.Label("ログインすると話せます。", _wrap);
            else if (!r.CanConsult)
                GUILayout.Label(ReasonText(r), _wrap);
            else if (r.IsSelf)
                GUILayout.Label("あなた自身の分身です。話したいことを下の欄に書いて、Enter か「送る」。", _wrap);
            else
                GUILayout.Label("話したいことを下の欄に書いて、Enter か「送る」。", _wrap);
        }
        // Lines are styled by the "わたし: " prefix that Send adds; reply lines and parenthesised
        // errors both use the reply style.
        foreach (var line in _log)
        {
            // 自分の発言と分身の返答で見た目を変える
            if (line.StartsWith("わたし: "))
                GUILayout.Label(line, _mine);
            else
                GUILayout.Label(line, _reply);
            GUILayout.Space(6);
        }
        if (_busy) GUILayout.Label("…考えています", _wrap);
        GUILayout.EndScrollView();

        // 知人限定の分身には、フレンド申請を送る導線を置く
        if (!string.IsNullOrEmpty(_host.AuthToken)
            && r.CanConsult == false && r.Reason == "friends_only"
            && !_requested
            && GUILayout.Button("フレンド申請を送る"))
            _ = SendFriendRequest(r);

        GUILayout.BeginHorizontal();
        bool canSend = !_busy && !string.IsNullOrEmpty(_host.AuthToken) && r.CanConsult;
        GUI.enabled = canSend;
        _input = WebGlTextInput.Field(InputControlName, _input, MaxLen);
        // A focus request made while sending is impossible waits until canSend is true again.
        if (_wantFocus && canSend)
        {
            GUI.FocusControl(InputControlName);
            _wantFocus = false;
        }
        bool clicked = GUILayout.Button("送る", GUILayout.Width(48));
        GUI.enabled = true;
        if (GUILayout.Button("閉じる", GUILayout.Width(56))) Close();
        GUILayout.EndHorizontal();
        // Enter で送る
        var ev = Event.current;
        // Two submit paths: the web text input reports a submit, or Return or KeypadEnter arrives
        // as KeyDown while the IMGUI field has focus.
        bool fire = WebGlTextInput.Submitted(InputControlName)
            || (GUI.GetNameOfFocusedControl() == InputControlName
                && ev.type == EventType.KeyDown
                && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter));
        if (canSend && (clicked || fire))
        {
            // Enter が他の操作へ流れないように消費する
            if (fire && ev.type == EventType.KeyDown) ev.Use();
            // Whitespace-only input sends nothing and is left in the field.
            string m = _input.Trim();
            if (m.Length > 0) _ = Send(r, m);
        }
        GUILayout.EndArea();
    }

    /// <summary>
    /// Consent is checked before the friends_only reason, so a resident who has not consented shows
    /// that message whatever the reason says.
    /// </summary>
    string ReasonText(Resident r)
    {
        if (!r.Consented) return "本人がまだ相談の受け付けを始めていません。";
        if (r.Reason == "friends_only")
            return _requested
                ? "フレンド申請を送りました。本人が承認すると話せます。"
                : "いまは知人限定で受け付けています。フレンド申請をして、本人の承認をお待ちください。";
        return "いまは話せません。";
    }

    /// <summary>
    /// On success the button disappears and ReasonText switches to the sent message. On failure the
    /// server's error code is logged, or "?" when none came back.
    /// </summary>
    async Task SendFriendRequest(Resident r)
    {
        JObject resp = await SoulApi.Post(_host.ServerUrl, "/api/soul/friends/request",
            _host.AuthToken, new JObject { ["target_sub"] = r.Sub }, 15);
        if (resp != null && resp["error"] == null)
        {
            // 相手が替わっていれば、新しい相手の申請済みにはしない
            if (ReferenceEquals(_current, r)) _requested = true;
            _host.Log($"* {r.Nickname} にフレンド申請を送りました");
        }
        else
            _host.Log($"* フレンド申請を送れませんでした（{resp?["error"]?.ToString() ?? "?"}）");
    }

    /// <summary>
    /// The input is cleared and the player's line added before the await so it shows at once; the
    /// large scroll value pushes the view to the bottom. The consult call passes 90 as its last
    /// argument, against 15 for the other calls.
    /// </summary>
    async Task Send(Resident r, string msg)
    {
        _busy = true;
        _input = "";
        WebGlTextInput.SetValue(InputControlName, "");
        _log.Add("わたし: " + msg);
        _scroll = new Vector2(0, 1000000);
        try
        {
            JObject resp = await SoulApi.Post(_host.ServerUrl, "/api/soul/consult",
                _host.AuthToken,
                new JObject { ["soul_sub"] = r.Sub, ["concern"] = msg }, 90);
            // A reply counts as success only when "ok" is true; any other response falls to the
            // error branch, with "failed" used when it has no error code.
            if (resp != null && (resp["ok"]?.ToObject<bool>() ?? false))
            {
                string reply = resp["reply"]?.ToString() ?? "";
                // 待つ間に別の相手を開いていれば、その会話には載せない
                if (ReferenceEquals(_current, r)) _log.Add($"{r.Nickname}: {reply}");
                _host.Log($"★{r.Nickname}(AI): {reply.Replace("\n", " ")}");
            }
            else
            {
                string err = resp?["error"]?.ToString() ?? "failed";
                if (ReferenceEquals(_current, r)) _log.Add($"（{ErrorText(err)}）");
                // 受け付け状態が変わっていたら、パネルの表示も合わせる
                if (err == "not_friends") { r.CanConsult = false; r.Reason = "friends_only"; }
                if (err == "not_consented") { r.CanConsult = false; r.Consented = false; }
            }
        }
        finally
        {
            // Runs even if the request throws, so the panel is not left disabled; the focus and
            // scroll requests take effect on the next Draw.
            _busy = false;
            _wantFocus = true;
            _scroll = new Vector2(0, 1000000);
        }
    }

    /// <summary>
    /// Unknown codes, including "failed", fall through to the default, which shows the code in
    /// parentheses.
    /// </summary>
    static string ErrorText(string err)
    {
        switch (err)
        {
            case "not_friends": return "いまは知人限定で受け付けています。フレンド申請をして、本人の承認をお待ちください。";
            case "not_consented": return "本人がまだ相談の受け付けを始めていません。";
            case "daily_limit": return "今日の相談はここまでにしましょう。また明日。";
            case "resident_limit": return "今日は受け付けの上限に達しました。また明日お越しください。";
            case "llm_unavailable": return "いまは話せません。しばらくしてからお願いします。";
            case "unauthorized": return "ログインが切れました。もう一度ログインしてください。";
            default: return $"いまは話せません。しばらくしてからお願いします（{err}）";
        }
    }
}
