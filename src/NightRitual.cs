/*
 * Shows a panel for releasing one held concern into the plaza bonfire, either a concern already
 * stored on the server or one typed on the spot. Refresh fetches the ritual status object, which
 * Lit, Tick, Draw and BurnEffect all read. Tick recomputes NearFire every frame from the player's
 * and the fire's ground positions, and Open shows the panel only while NearFire is true. Release
 * posts the player's choice. On success it clears the input, plays the ember effect at the fire
 * and calls Refresh, so the concern lists are redrawn from fresh server data.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// 焚き火の儀式。広場の焚き火が灯っている間だけできる。
/// 抱えたままの悩みを一つ、火にくべて手放す。
/// </summary>
public class NightRitual
{
    /// <summary>
    /// Radius in world units within which the player counts as near the fire; height is ignored.
    /// </summary>
    const float NearDist = 5.5f;
    /// <summary>
    /// Name given to the ritual's text area; it is public so code outside this class can refer to
    /// it.
    /// </summary>
    public const string InputControlName = "RitualInput";

    readonly ISpaceHost _host;

    GUIStyle _wrap;
    /// <summary>
    /// Last status object from the server. It is null when there is no token, the request failed or
    /// Reset ran, which makes Lit false and leaves Draw with only a retry button.
    /// </summary>
    JObject _status;
    Vector2 _scroll;
    bool _busy;
    /// <summary>
    /// Seconds left before another Release is accepted; every attempt sets it to 1.5 and Tick
    /// counts it down.
    /// </summary>
    float _cooldown;
    string _input = "";

    public NightRitual(ISpaceHost host) { _host = host; }

    public bool NearFire { get; private set; }
    /// <summary>
    /// True only when status says active and its world field equals the host's current world, so a
    /// fire lit in another world is neither lit nor reachable here; a missing active field reads as
    /// false.
    /// </summary>
    public bool Lit => _status != null && (bool?)_status["active"] == true && (_status["world"]?.ToString() ?? "") == _host.WorldId;

    /// <summary>
    /// Callers don't wait on this; _status changes whenever the reply arrives, possibly several
    /// frames later.
    /// </summary>
    public async void Refresh()
    {
        if (string.IsNullOrEmpty(_host.AuthToken)) { _status = null; return; }
        var r = await SoulApi.Get(_host.ServerUrl, "/api/night/ritual", _host.AuthToken);
        // An error reply clears the status, so Lit turns false until the next successful Refresh.
        if (r["error"] != null) { _status = null; return; }
        _status = r;
        // Logged on every successful refresh while lit, including the one that follows each
        // Release.
        if (Lit) _host.Log("* 広場に焚き火が点っています（近づいて [R]）");
    }

    public void Reset() { _status = null; NearFire = false; }

    public void Tick(float dt)
    {
        if (_cooldown > 0) _cooldown -= dt;
        // Cleared first so that NearFire falls to false whenever the fire is out or the player's
        // position is unknown.
        NearFire = false;
        if (!Lit) return;

        var p = _host.PlayerPosition;
        if (!p.HasValue) return;
        var pos = _status["position"];
        // Missing coordinates read as 0 through Jf, so a fire without a position sits at the
        // origin.
        var fire = new Vector3(Jf(pos, "x"), 0, Jf(pos, "z"));
        // For example, a player at (3, 10, 4) and a fire at (0, 0, 0) give a ground distance of 5,
        // which is within 5.5, so the player is near.
        NearFire = Vector3.Distance(new Vector3(p.Value.x, 0, p.Value.z), fire) <= NearDist;
    }

    public void Open()
    {
        if (!NearFire) return;
        _scroll = Vector2.zero;
        _host.OpenPanel("ritual");
    }

    // ──────────────────────────────────────────────────────────
    // 表示
    // ──────────────────────────────────────────────────────────

    public void Draw()
    {
        // Built lazily here because GUI.skin is only usable during OnGUI.
        if (_wrap == null) _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };

        var a = _host.PanelArea;
        GUI.Box(a, "焚き火の儀式");
        // The inset leaves 26 units at the top for the box title and 10 units on the sides and
        // bottom.
        GUILayout.BeginArea(new Rect(a.x + 10, a.y + 26, a.width - 20, a.height - 36));

        if (_status == null)
        {
            GUILayout.Label("焚き火の情報を取得できませんでした。", _wrap);
            if (GUILayout.Button("再取得", GUILayout.Width(70))) Refresh();
            GUILayout.EndArea();
            return;
        }

        // The concern list is still drawn when the fire is inactive; only the release buttons are
        // disabled.
        var active = (bool?)_status["active"] == true;
        var opens = _status["opens_on"]?.ToString() ?? "";
        var closes = _status["closes_on"]?.ToString() ?? "";
        GUILayout.Label(active
            ? $"今日は開いています（{opens} 〜 {closes}）"
            : $"次に灯るのは {opens} 〜 {closes} です", _wrap);
        GUILayout.Label("抱えたままの悩みを一つ、火にくべて手放します。", _wrap);

        _scroll = GUILayout.BeginScrollView(_scroll);

        var concerns = _status["concerns"] as JArray;
        if (concerns != null && concerns.Count > 0)
        {
            GUILayout.Label("── まだ抱えているもの ──", _wrap);
            foreach (var c in concerns)
            {
                var text = c["text"]?.ToString() ?? "";
                // For example, a 45-character concern shows its first 40 characters and then an
                // ellipsis.
                if (text.Length > 40) text = text.Substring(0, 40) + "…";
                // Any kind other than "queued" is labelled as unresolved.
                var kind = c["kind"]?.ToString() == "queued" ? "（夜待ち）" : "（未解決）";
                GUILayout.Label($"・{text}{kind}", _wrap);
                // Disabling wraps only this button and is restored right after, so the other
                // controls stay enabled.
                GUI.enabled = active && !_busy;
                // A stored concern is released by its id alone, without any text.
                if (GUILayout.Button("くべる", GUILayout.Width(64))) Release(c["id"]?.ToString(), null);
                GUI.enabled = true;
            }
        }
        else
        {
            GUILayout.Label("預けたままの悩みはありません。", _wrap);
        }

        GUILayout.Label("── その場で書いてくべる ──", _wrap);
        _input = WebGlTextInput.Area(InputControlName, _input, 300, GUILayout.Height(52));
        // Input that is only whitespace keeps the button disabled; the trimmed text is what gets
        // sent.
        GUI.enabled = active && !_busy && _input.Trim().Length > 0;
        if (GUILayout.Button(_busy ? "くべています..." : "これをくべる")) Release(null, _input.Trim());
        GUI.enabled = true;

        var released = _status["released"] as JArray;
        if (released != null && released.Count > 0)
        {
            GUILayout.Label("── 手放したもの ──", _wrap);
            foreach (var c in released)
            {
                var text = c["text"]?.ToString() ?? "";
                var at = c["released_at"]?.ToString() ?? "";
                // Only the first 10 characters of released_at are shown.
                if (at.Length > 10) at = at.Substring(0, 10);
                GUILayout.Label($"・{text}（{at}）", _wrap);
            }
        }

        GUILayout.EndScrollView();
        if (GUILayout.Button("閉じる", GUILayout.Width(64))) _host.OpenPanel(null);
        GUILayout.EndArea();
    }

    async void Release(string concernId, string text)
    {
        // _busy blocks overlapping posts, and _cooldown blocks a second release within 1.5 seconds
        // even after the first reply has returned.
        if (_busy || _cooldown > 0) return;
        _busy = true; _cooldown = 1.5f;

        var body = new JObject();
        // Draw passes exactly one of the id or the text, so the body carries only that field.
        if (!string.IsNullOrEmpty(concernId)) body["concern_id"] = concernId;
        if (!string.IsNullOrEmpty(text)) body["text"] = text;

        var r = await SoulApi.Post(_host.ServerUrl, "/api/night/ritual/release", _host.AuthToken, body);
        // Cleared before the result is checked, so an error reply also re-enables the buttons.
        _busy = false;

        if (r["error"] != null)
        {
            // Error codes without a matching message are shown as they are.
            _host.Log($"* くべられませんでした（{ErrorMsg(r["error"].ToString())}）");
            return;
        }

        // The input is cleared only on success, so failed text stays in the field for another try.
        _input = "";
        BurnEffect();
        _host.SayCompanion("手放したね。もう、持って歩かなくていい。");
        _host.Log("* 悩みを火にくべました");
        Refresh();
    }

    static string ErrorMsg(string code) => code switch
    {
        "not_open" => "今は焚き火が点いていません",
        "daily_limit" => "今日はもう十分くべました",
        "empty_concern" => "内容を入力してください",
        "unauthorized" => "ログインが必要です",
        _ => code,
    };

    void BurnEffect()
    {
        // The effect needs the fire position; without a status it is skipped.
        if (_status == null) return;
        var pos = _status["position"];
        EmberBurst.Play(new Vector3(Jf(pos, "x"), 0.5f, Jf(pos, "z")));
    }

    /// <summary>
    /// Reads a float field and returns 0 when the token, the key or the value is missing or is JSON
    /// null.
    /// </summary>
    static float Jf(JToken t, string key)
    {
        var v = t?[key];
        return v != null && v.Type != JTokenType.Null ? (float)v : 0f;
    }
}
