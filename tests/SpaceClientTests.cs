/*
 * Drives the client end to end: each test calls Engine.Reset, adds a fresh SpaceClient pointed at
 * the shared server fixture, and then acts only through simulated keys, clicks, typed text and
 * frame steps. Assertions read the rendered screen text, named scene objects, or the client's host
 * properties such as WorldId, PortalTo and AgentPosition. The helpers wait by polling frames
 * rather than for fixed times, except where a test runs a set number of frames to let movement or
 * a delay play out. The guide test also resets the player loop partway through while keeping the
 * preferences file path, so a second launch reads the saved progress.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The program's start driven as a user would: keys, clicks, typing and the screen.</summary>
public class SpaceClientTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Shared by every test through IClassFixture; only its Url is read here.
    /// </summary>
    readonly ServerFixture _server;

    public SpaceClientTests(ServerFixture server) { _server = server; }

    /// <summary>
    /// The credential fields are set right after AddComponent and before any frame runs. Launch
    /// returns only once the join line is on screen, which also happens after a failed login, so
    /// the wrong-password test can rely on it.
    /// </summary>
    SpaceClient Launch(string id = "", string password = "")
    {
        // These environment scenes are registered before PlayerLoop.Startup and before the client
        // exists.
        foreach (var s in new[] { "EnvironmentResort", "EnvironmentCity", "EnvironmentFuture", "EnvironmentMuseum" })
            SceneManager.AddToBuildSettings(s);
        PlayerLoop.Startup();
        // A camera tagged MainCamera is created before the client.
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        var client = new GameObject("SpaceClient").AddComponent<SpaceClient>();
        client.serverUrl = _server.Url;
        client.identifier = id;
        client.password = password;
        // Fails the test if no join line appears within 15 seconds, so every caller starts with a
        // built world.
        See("に入りました");
        return client;
    }

    /// <summary>
    /// Scans every GameObject on each call and returns the first exact name match, or null; tests
    /// use the null to assert teardown, e.g. World_default after leaving the lobby.
    /// </summary>
    static GameObject Find(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);

    /// <summary>
    /// A plain substring match over the whole screen dump, so a short needle can match inside a
    /// longer line.
    /// </summary>
    static bool Shows(string text) => HostInput.ScreenText().Contains(text);

    /// <summary>
    /// Polls frames until the text appears or 15 seconds pass; the failure message carries the full
    /// screen text for diagnosis.
    /// </summary>
    static void See(string text) => Assert.True(PlayerLoop.RunUntil(() => Shows(text), 15f), "not on screen: " + text + "\n" + HostInput.ScreenText());

    /// <summary>
    /// Retries until the labeled control accepts the click, then runs one frame so the click takes
    /// effect before the next step.
    /// </summary>
    static void Click(string label)
    {
        Engine.Until(() => HostInput.Click(label));
        PlayerLoop.Frame();
    }

    /// <summary>
    /// Runs two frames after the press; the portal and ritual tests check the screen immediately
    /// afterward.
    /// </summary>
    static void Press(KeyCode key)
    {
        HostInput.Press(key);
        PlayerLoop.RunFrames(2);
    }

    /// <summary>
    /// Holds for the given number of frames, releases, then runs one more frame. For example,
    /// starting at x=16, Hold(KeyCode.D, 18) brings the player close enough to the forest portal at
    /// x=20 for its prompt to show.
    /// </summary>
    static void Hold(KeyCode key, int frames)
    {
        HostInput.Hold(key, true);
        PlayerLoop.RunFrames(frames);
        HostInput.Hold(key, false);
        PlayerLoop.Frame();
    }

    /// <summary>
    /// Sets the position directly with y fixed at 0, bypassing movement.
    /// </summary>
    static void Teleport(float x, float z) => Find("Player").transform.position = new Vector3(x, 0f, z);

    /// <summary>
    /// One frame after typing passes before the burn button is clicked; before anything is typed
    /// that button renders as disabled.
    /// </summary>
    static void Burn(string worry)
    {
        Click(NightRitual.InputControlName);
        HostInput.Type(worry);
        PlayerLoop.Frame();
        Click("これをくべる");
    }

    /// <summary>
    /// Disabled buttons render as "[button (disabled)]", so only enabled ones match; the returned
    /// label drops the marker, and text after the prefix need not be known.
    /// </summary>
    static string ButtonStarting(string prefix)
    {
        string line = null;
        Engine.Until(() => (line = HostInput.ScreenText().Split('\n').FirstOrDefault(l => l.StartsWith("[button] " + prefix))) != null);
        return line.Substring("[button] ".Length);
    }

    [Fact]
    // Logging in joins the lobby: the world, its portals, its agents and the player are built.
    public void LoginJoinsLobbyWithPortalsAndAgents()
    {
        Engine.Reset();
        var client = Launch("hikari", "hoshizora-12");
        See("* ひかり としてログインしました");
        Assert.Equal("lobby", client.WorldId);
        Assert.NotNull(Find("World_default"));
        foreach (var w in new[] { "forest", "japanese_garden", "modern_city", "future_city", "museum" })
            Assert.NotNull(Find("Portal_" + w));
        // These positions, portal at x=20 and resident at (12, 0, -4), are what later tests
        // teleport near.
        Assert.Equal(new Vector3(20f, 0f, 0f), client.PortalTo("forest"));
        Assert.Equal(new Vector3(12f, 0f, -4f), client.AgentPosition("ag_res_mizuki"));
        Assert.True(Find("Agent_ag_akari").GetComponent<MitamaGlbAnimator>().enabled);
        Assert.Null(client.AgentPosition("ag_kodama"));
        Assert.Equal(Vector3.zero, client.PlayerPosition);
        Assert.NotNull(Find("Placed_lobby_campfire"));
    }

    [Fact]
    // A wrong password puts the server's reason in the feed and the world still opens as a guest.
    public void WrongPasswordLogsErrorAndWorldStillOpens()
    {
        Engine.Reset();
        var client = Launch("hikari", "wrong");
        // The server's reason is quoted inside the client's own failure message.
        Assert.Contains("* ログインできませんでした（「hikari」ではログインできませんでした。ID かパスワードが違います）", HostInput.ScreenText());
        Assert.DoesNotContain("としてログインしました", HostInput.ScreenText());
        Assert.Null(client.AuthToken);
        Assert.NotNull(Find("World_default"));
        Assert.NotNull(Find("Agent_ag_res_mizuki"));
    }

    [Fact]
    // E away from a portal does nothing; E at the forest portal joins the forest and rebuilds it, where the lobby fire is not near.
    public void PortalChangesWorldAndRebuilds()
    {
        Engine.Reset();
        var client = Launch("tsumugi", "asagao-34");
        See("焚き火が点っています");
        // The player is still at the origin, out of range of every portal, so E starts no journey.
        Press(KeyCode.E);
        Assert.DoesNotContain("へ向かいます", HostInput.ScreenText());
        Teleport(16f, 0f);
        Hold(KeyCode.D, 18);
        See("[E] 森へ");
        Press(KeyCode.E);
        See("* 森 に入りました");
        Assert.Equal("forest", client.WorldId);
        Assert.NotNull(Find("World_forest"));
        Assert.Null(Find("World_default"));
        Assert.Null(Find("Agent_ag_akari"));
        Assert.NotNull(Find("Agent_ag_kodama"));
        // Joining the forest places the player at (-16, 0, 0).
        Assert.Equal(new Vector3(-16f, 0f, 0f), client.PlayerPosition);
        Assert.Null(client.PortalTo("forest"));
        Teleport(6f, 6f);
        // Two frames let the proximity prompt update before R is pressed.
        PlayerLoop.RunFrames(2);
        Press(KeyCode.R);
        Assert.DoesNotContain("焚き火の儀式", HostInput.ScreenText());
    }

    [Fact]
    // R 6 m from the fire does nothing; walking closer opens the ritual, and a typed worry burns into the released list.
    public void RitualReleasesTypedWorry()
    {
        Engine.Reset();
        Launch("tsumugi", "asagao-34");
        See("焚き火が点っています");
        See("◆ルゥ: ");
        Teleport(6f, 0f);
        // Two frames settle the prompt so the R below is judged at this position.
        PlayerLoop.RunFrames(2);
        Press(KeyCode.R);
        Assert.DoesNotContain("焚き火の儀式", HostInput.ScreenText());
        Hold(KeyCode.W, 18);
        See("[R] 焚き火の儀式");
        Press(KeyCode.R);
        See("[box] 焚き火の儀式");
        Assert.Contains("[button (disabled)] これをくべる", HostInput.ScreenText());
        Burn("明日の発表がこわい");
        // The burst effect object appears before the feed line is checked.
        Engine.Until(() => Find("EmberBurst") != null);
        See("* 悩みを火にくべました");
        See("[label] ・明日の発表がこわい（");
        Assert.Contains("相棒「手放したね。", HostInput.ScreenText());
        // Appending a newline lets an empty field match even when its line ends the screen.
        Assert.Contains("[field RitualInput] \n", HostInput.ScreenText() + "\n");
    }

    [Fact]
    // Listed worries burn by id; past the daily limit of 3 the error shows and the typed worry stays in the field.
    public void RitualDailyLimitKeepsTheWorry()
    {
        Engine.Reset();
        Launch("hikari", "hoshizora-12");
        See("焚き火が点っています");
        Teleport(6f, 2f);
        See("[R] 焚き火の儀式");
        Press(KeyCode.R);
        See("[label] ・仕事の締め切りが重なって");
        // Burns the first listed worry by id; the wait below lasts until no unresolved entry is
        // left showing.
        Click("くべる");
        Engine.Until(() => !Shows("（未解決）"));
        PlayerLoop.RunFrames(100);
        Click("くべる");
        See("預けたままの悩みはありません。");
        PlayerLoop.RunFrames(100);
        Burn("三つめ");
        See("・三つめ（");
        PlayerLoop.RunFrames(100);
        Burn("四つめ");
        // The count reaches the limit of 3 with two listed worries plus the typed third one, so
        // this fourth burn is refused.
        See("* くべられませんでした（今日はもう十分くべました）");
        Assert.Contains("[field RitualInput] 四つめ", HostInput.ScreenText());
        Assert.DoesNotContain("・四つめ", HostInput.ScreenText());
    }

    [Fact]
    // The trail: invite, Begin leads the companion, arrival lets the agent speak, the forest stop leads to its portal, finale and answer.
    public void TrailLeadsThroughStopsToFinale()
    {
        Engine.Reset();
        var client = Launch("hikari", "hoshizora-12");
        See("◆ルゥ: ゆうべ、灯守のあかりと森番のこだまに会ってきた。ついてきて");
        Click("ゆうべの軌跡");
        // The trail has two stops, shown as 1 / 2.
        See("[box] ゆうべの軌跡　（1 / 2）");
        var companion = Find("Companion").transform;
        PlayerLoop.RunFrames(90);
        // After 90 frames the companion has moved to x < -4 and z > 2, ahead of the player.
        Assert.True(companion.position.x < -4f && companion.position.z > 2f, companion.position.ToString());
        // Standing at (-8, 0) reaches the first stop, where the agent speaks.
        Teleport(-8f, 0f);
        See("灯守のあかり「『引き受ける前に一晩おく』 | その場で返事をしないだけで");
        Click("次へ");
        See("森番のこだまは森にいます。相棒が門まで案内するので、[E] でくぐってください。");
        PlayerLoop.RunFrames(90);
        Assert.True(companion.position.x > -3f, companion.position.ToString());
        // At (18, 0) the player is 2 m from the forest portal at x=20, close enough for E.
        Teleport(18f, 0f);
        Press(KeyCode.E);
        See("* 森 に入りました");
        Teleport(6f, -5f);
        See("森番のこだま「『頼まれる前に予定を見せる』");
        // The panel is reopened after the world change before stepping on to the finale.
        Click("ゆうべの軌跡");
        Click("次へ");
        See("◆ルゥ: ぜんぶ聞けたね。");
        See("[label] 【案1】返事は明日");
        Assert.Contains("[label] （ルゥの知恵）", HostInput.ScreenText());
        Click("効いた");
        See("* 朝レポに答えました（効いた）");
        See("[button] ● 効いた");
        Click("閉じる");
        PlayerLoop.Frame();
        // Once closed, the trail button is gone and the player stays in the forest.
        Assert.DoesNotContain("[button] ゆうべの軌跡", HostInput.ScreenText());
        Assert.Equal("forest", client.WorldId);
    }

    [Fact]
    // T near the open resident opens the panel; a typed concern gets the resident's reply there.
    public void ResidentConsultRepliesInPanel()
    {
        Engine.Reset();
        Launch("tsumugi", "asagao-34");
        // This spot is 3 m from the resident at (12, 0, -4), inside talk range.
        Teleport(12f, -1f);
        See("[T] みずき(AI) と話す");
        Press(KeyCode.T);
        See("[box] みずき(AI) と話す");
        Assert.Contains("この分身は AI です。みずき本人の言葉ではありません。", HostInput.ScreenText());
        HostInput.Type("眠れない夜が続く");
        PlayerLoop.Frame();
        Press(KeyCode.Return);
        See("[label] みずき: つむぎさん、「眠れない夜が続く」のこと、ちゃんと聞いたよ。");
        Assert.Contains("[label] わたし: 眠れない夜が続く", HostInput.ScreenText());
        Assert.Contains("また話しにきてね。", HostInput.ScreenText());
    }

    [Fact]
    // The friends-only resident offers a friend request; the not-consented one says so; T 5 m from a resident does nothing.
    public void ResidentsThatCannotTalkSayWhy()
    {
        Engine.Reset();
        Launch("hikari", "hoshizora-12");
        Teleport(-6f, -9f);
        See("[T] かえで(AI) と話す");
        Press(KeyCode.T);
        See("いまは知人限定で受け付けています。");
        // Sending stays disabled for the friends-only resident until a request is approved.
        Assert.Contains("[button (disabled)] 送る", HostInput.ScreenText());
        Click("フレンド申請を送る");
        See("* かえで にフレンド申請を送りました");
        See("フレンド申請を送りました。本人が承認すると話せます。");
        Assert.DoesNotContain("[button] フレンド申請を送る", HostInput.ScreenText());
        Teleport(-2f, 9f);
        See("[T] そら(AI) と話す");
        Press(KeyCode.T);
        See("[box] そら(AI) と話す");
        Assert.Contains("本人がまだ相談の受け付けを始めていません。", HostInput.ScreenText());
        Assert.DoesNotContain("フレンド申請を送る", HostInput.ScreenText());
        Click("閉じる");
        // This spot is 5 m from the same resident, so T opens nothing.
        Teleport(12f, 1f);
        PlayerLoop.RunFrames(2);
        Press(KeyCode.T);
        Assert.DoesNotContain("[box] みずき(AI) と話す", HostInput.ScreenText());
    }

    [Fact]
    // Enter focuses the chat field, typing and Enter send it, and the server's echo lands in the feed.
    public void ChatRoundTrip()
    {
        Engine.Reset();
        Launch();
        Press(KeyCode.Return);
        // Return focuses the chat field, which is found by its control name.
        Assert.Equal("ChatInput", GUI.GetNameOfFocusedControl());
        HostInput.Type("こんばんは @ミライ");
        PlayerLoop.Frame();
        Press(KeyCode.Return);
        See("[label] ゲスト: こんばんは @ミライ");
        // Sending clears focus, so the focused control name is empty.
        Assert.Equal("", GUI.GetNameOfFocusedControl());
        Assert.Contains("[field ChatInput] \n", HostInput.ScreenText() + "\n");
    }

    [Fact]
    // The chara panel swaps the player's model: a VRM preset, the bird, the rig doll, the summoned avatar.
    public void CharaPanelAppliesPresetsAndSummonedAvatar()
    {
        Engine.Reset();
        Launch();
        // Waits until the preset list has loaded and its first URL points at the fixture server.
        Engine.Until(() => AvatarPresets.Items.Count > 0 && AvatarPresets.Items[0].Url.StartsWith(_server.Url));
        Click("キャラ設定");
        var player = Find("Player");
        Click(ButtonStarting("さくら "));
        See("* アバターを「さくら」にしました");
        Assert.True(player.GetComponent<VrmHumanoidAnimator>().enabled);
        Assert.DoesNotContain("準備中のアバター", HostInput.ScreenText());
        Click(ButtonStarting("ことり "));
        See("* アバターを「ことり」にしました");
        PlayerLoop.Frame();
        Assert.NotNull(player.GetComponent<BirdGlbAnimator>());
        Assert.Null(player.GetComponent<VrmHumanoidAnimator>());
        Click(ButtonStarting("みたま人形 "));
        See("* アバターを「みたま人形」にしました");
        PlayerLoop.Frame();
        Assert.NotNull(player.GetComponent<MitamaGlbAnimator>());
        Assert.Null(player.GetComponent<BirdGlbAnimator>());
        Click("召喚した分身");
        See("* アバターを召喚した分身にしました");
        PlayerLoop.Frame();
        // Counting inactive children too, exactly one MitamaGlbAnimator exists, so the summoned
        // avatar replaced the doll's animator instead of adding another.
        Assert.Single(player.GetComponentsInChildren<MitamaGlbAnimator>(true));
        Assert.True(player.GetComponent<MitamaGlbAnimator>().enabled);
    }

    [Fact]
    // Emote buttons animate the built humanoid: waving raises the right arm, sitting lowers the hips.
    public void EmoteButtonsAnimatePlayer()
    {
        Engine.Reset();
        Launch();
        var player = Find("Player").transform;
        // The bones are found by name in the player's built humanoid.
        var hips = player.GetComponentsInChildren<Transform>().First(t => t.name == "hips");
        var shoulder = player.GetComponentsInChildren<Transform>().First(t => t.name == "shoulder_R");
        float idleY = hips.localPosition.y;
        Click("手を振る");
        PlayerLoop.RunFrames(30);
        // After 30 frames of waving, the right shoulder's z angle lies between 225 and 245
        // degrees.
        Assert.InRange(shoulder.localRotation.eulerAngles.z, 225f, 245f);
        Click("座る");
        PlayerLoop.RunFrames(30);
        // Sitting lowers the hips more than 0.3 below their idle height.
        Assert.True(hips.localPosition.y < idleY - 0.3f, hips.localPosition.y.ToString());
    }

    [Fact]
    // The guide ticks items as keys are used, advances only when all are ticked, and resumes in a new SpaceClient.
    public void GuideTicksAdvancesAndSurvivesRestart()
    {
        Engine.Reset();
        Launch();
        See("[box] はじめかた　（1 / 6）");
        Hold(KeyCode.W, 3);
        Hold(KeyCode.S, 3);
        Hold(KeyCode.A, 3);
        PlayerLoop.RunFrames(120);
        // W, S and A are ticked and D is not, so the guide stays on step 1 even after 120 frames.
        Assert.Contains("● W / ↑ : 前に進む | 　● S / ↓ : 後ろに下がる | 　● A / ← : 左へ | 　○ D", HostInput.ScreenText());
        Assert.Contains("（1 / 6）", HostInput.ScreenText());
        Hold(KeyCode.D, 3);
        See("できました。まもなく次へ進みます。");
        // 70 frames cover the pause between the completion notice and step 2.
        PlayerLoop.RunFrames(70);
        See("[box] はじめかた　（2 / 6）");
        var prefs = PlayerPrefs.FilePath;
        PlayerLoop.Reset();
        // The preferences path is restored after the loop reset so the relaunch resumes at step 2.
        PlayerPrefs.FilePath = prefs;
        Launch();
        See("[box] はじめかた　（2 / 6）");
        Assert.Contains("── 見まわす・跳ぶ ──", HostInput.ScreenText());
    }
}
