/*
 * Shows a first-run guide card that walks through a fixed list of steps; a step counts as passed
 * only when every checklist item it shows has been recorded through Mark. The constructor restores
 * the current step id, the finished and dismissed flags and the recorded marks from PlayerPrefs,
 * and Save writes them back after each change. Each frame the caller runs Tick, which advances
 * once a step stays fully marked, and Draw, which renders the IMGUI card and its buttons. Both
 * take the login state, which hides any step or item flagged RequiresAuth. Blocks reports whether
 * the mouse is over the card, using the rectangle Draw last computed.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// 初回7ステップのガイドカード。
///
/// 操作を「実行済みか」で ○/● を切り替える方式。ステップの合格条件は単なる
/// 経過時間ではなく、そのステップに書いた操作の実行（呼ぶ側の
/// <see cref="Mark"/>）。進行状態・実行済みの印・非表示を PlayerPrefs に保存するので、
/// 再接続・ページ再読込では消えない。
///
/// カードは IMGUI のまま扱い、PanelArea を使わないので、パネルを開いても
/// 出したままにでき、手順を見ながら操作できる。
/// </summary>
public class OnboardingGuide
{
    const float PanelW = 420f;
    const float PanelTop = 56f;
    /// <summary>
    /// Total pixel height kept free below the card, 276 in all; Draw subtracts it from the screen
    /// height.
    /// </summary>
    const float ChatReserve = 90f + 86f + 32f + 8f + 32f + 28f;
    /// <summary>
    /// Seconds a step must stay fully marked before Tick advances; the timer restarts whenever the
    /// step is incomplete.
    /// </summary>
    const float AutoAdvanceDelay = 1.1f; // ✔反映を見せてから進む

    // ── 初回7ステップ ────────────────────────
    static readonly Step[] m_Steps = {
        new Step
        {
            // Step ids are what StepKey stores and IndexOf compares, and item ids are the strings
            // callers pass to Mark, so renaming either one orphans saved progress.
            Id = "move",
            Title = "歩いてみる",
            Body = "キーを押すと ○ が ● に変わります。全部そろうと自動で次へ進みます。",
            Items = new[]
            {
                new Item("move.fwd", "W / ↑ : 前に進む"),
                new Item("move.back", "S / ↓ : 後ろに下がる"),
                new Item("move.left", "A / ← : 左へ"),
                new Item("move.right", "D / → : 右へ"),
            },
            Tip = "歩けるのは街の中央あたりまで。端まで行くと見えない壁で止まります。",
        },
        new Step
        {
            Id = "look",
            Title = "見まわす・跳ぶ",
            Body = "画面をクリックすると視点操作モードになります。マウスカーソルを戻すときは ESC。",
            Items = new[]
            {
                new Item("look.turn", "画面をクリックして、マウスで見まわす"),
                new Item("look.zoom", "マウスホイールでズーム"),
                new Item("look.jump", "Space でジャンプ"),
            },
            Tip = "3つそろえば自動で進むので、ESC を押さなくても大丈夫。",
        },
        new Step
        {
            Id = "chat",
            Title = "話しかける",
            Body = "Enter で左下のチャット欄に移ります。発言は同じワールドにいる全員に届きます。",
            Items = new[]
            {
                new Item("chat.focus", "Enter でチャット欄に移る"),
                new Item("chat.send", "なにか送ってみる"),
                new Item("chat.ai", "「@ミライ」のように @ で AI に呼びかける"),
            },
            Tip = "@ で呼びかけた発言には、この世界の AI が答えます。",
        },
        new Step
        {
            Id = "portal",
            Title = "別のワールドへ",
            Body = "光っている門はほかのワールドへの入口です。ワールドは4つあり、行き来しても持ち物や相棒はそのままです。",
            Items = new[]
            {
                new Item("portal.near", "門に近づく（画面の下に [E] と出ます）"),
                new Item("portal.use", "E キーでくぐる"),
            },
            Tip = "どのワールドでも、居合わせた人とはそのまま一緒に遊べます。",
        },
        new Step
        {
            Id = "chara",
            Title = "見た目を変える",
            Body = "右の「キャラ設定」から、サーバーで配信されているアバターを選べます。選んだ姿は他のプレイヤーからも見えます。",
            Items = new[]
            {
                new Item("chara.open", "「キャラ設定」を開く"),
                new Item("chara.apply", "アバターか色を選んでみる"),
            },
            Tip = "アバターはサーバーから読み込むので、初回だけ少し時間がかかります。",
        },
        new Step
        {
            Id = "buddy",
            Title = "相棒に相談する",
            RequiresAuth = true,
            Body = "MelneRia の本体は AI のほうです。「相棒AI」で相棒の様子を見られ、「夜の相談」で悩みを預けられます。",
            Items = new[]
            {
                new Item("buddy.companion", "「相棒AI」を開く"),
                new Item("buddy.night", "「夜の相談」を開く"),
            },
            Tip = "夜のあいだに相棒が考えて、朝レポートとして返ってきます。",
        },
        new Step
        {
            Id = "town",
            Title = "街とつながる",
            Body = "掲示板は誰でも書けます。AI に近づくと [Q] でクエストを受けられ、こなすとスターがたまります。",
            Items = new[]
            {
                new Item("town.bulletin", "「掲示板」を開く"),
                new Item("town.emote", "右下のエモート（手を振る/踊る/座る/跳ぶ）を押す"),
                new Item("town.shop", "「ショップ/装備」を開く", requiresAuth: true),
            },
            Tip = "フレンド/マイルームはログインすると使えます。",
        },
    };

    // PlayerPrefs
    const string StepKey = "onboarding_step";
    const string DoneKey = "onboarding_done";
    const string SkipKey = "onboarding_dismissed";
    // 実行済みの印も保存する
    const string MarksKey = "onboarding_marks";

    /// <summary>
    /// Save joins these ids with commas and the constructor splits on commas, so an id containing a
    /// comma would be read back as two ids.
    /// </summary>
    readonly HashSet<string> m_Marks = new HashSet<string>();

    string m_StepId;        // 現在のステップ id
    bool m_Completed;       // ひととおり終えた
    bool m_Dismissed;       // 「あとで」で閉じた
    bool m_Open;            // 開いてカードを出しているか
    bool m_ShowFinish;      // 最後のステップを抜けた直後のまとめ画面
    bool m_AutoArmed;       // そろったら自動で次へ進む（手動で戻った直後は自動にしない）
    bool m_ArmedInit;       // 自動進行の判定を Tick で一度だけ初期化するためのフラグ

    float m_AdvanceTimer;
    Vector2 m_Scroll;

    public OnboardingGuide()
    {
        // A saved id that matches no visible step is tolerated: Current moves forward to the next
        // visible step in order, and Draw falls back to the first one.
        m_StepId = PlayerPrefs.GetString(StepKey, m_Steps[0].Id);
        m_Completed = PlayerPrefs.GetInt(DoneKey, 0) == 1;
        m_Dismissed = PlayerPrefs.GetInt(SkipKey, 0) == 1;
        // An empty saved string splits into a single empty entry, which the length check skips.
        foreach (var id in PlayerPrefs.GetString(MarksKey, "").Split(','))
        {
            if (id.Length > 0) m_Marks.Add(id);
        }
        // ひととおり終えたか「あとで」で閉じたときは、最初から閉じた状態にする
        m_Open = !m_Completed && !m_Dismissed;
    }

    public bool IsOpen => m_Open;
    public bool Completed => m_Completed;

    /// <summary>操作の実行を記録する。記録済みなら何もしない。</summary>
    public void Mark(string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return;
        // HashSet.Add returns false for an id already recorded, so repeated calls from the caller
        // do not rewrite PlayerPrefs every frame.
        if (!m_Marks.Add(itemId)) return;
        Save();
    }

    /// <summary>ボタンから。閉じていれば開き、開いていれば閉じる。</summary>
    public void Toggle(bool auth)
    {
        // Closing only clears m_Open, which is not saved, so the card opens again on the next
        // launch unless the guide was finished or dismissed.
        if (m_Open)
        {
            m_Open = false;
            return;
        }
        m_Open = true;
        m_ShowFinish = false;
        // ひととおり終えた状態で開いたときはまとめ画面にせず、ステップ1から復習できる
        Enter(m_Completed ? Visible(auth)[0] : Current(auth), auth);
    }

    /// <summary>カードの上にマウスが乗っているか。</summary>
    public bool Blocks(Vector2 mousePosition)
    {
        // m_Rect is set only by Draw, so before the first Draw it is an empty rect and this
        // returns false.
        return m_Open && m_Rect.Contains(mousePosition);
    }

    /// <summary>合格条件がそろってから少し待って次へ進む。経過時間だけでは進めない。</summary>
    public void Tick(float dt, bool auth)
    {
        if (!m_Open || m_ShowFinish) return;
        Step cur = Current(auth);
        // The first Tick after construction arms auto-advance only if the restored step is still
        // incomplete, so a step that was already finished waits for a button press.
        if (!m_ArmedInit) { m_AutoArmed = !IsComplete(cur, auth); m_ArmedInit = true; }
        if (!m_AutoArmed) return;
        // At 60 fps (dt ≈ 0.0167) the card moves on about 66 frames after the last item is marked.
        if (!IsComplete(cur, auth)) { m_AdvanceTimer = 0f; return; }
        m_AdvanceTimer += dt;
        if (m_AdvanceTimer >= AutoAdvanceDelay)
            Advance(auth);
    }

    /// <summary>
    /// Created lazily inside Draw because GUI.skin can only be read during an OnGUI pass.
    /// </summary>
    GUIStyle m_Wrap;
    Rect m_Rect;

    public void Draw(bool auth)
    {
        if (!m_Open) return;

        if (m_Wrap == null)
            m_Wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };

        // 上はツールバーの下、下はチャット欄の手前。最小高さ120
        float height = Mathf.Min(300f, Mathf.Max(150f, Screen.height - ChatReserve - PanelTop));
        // For example, on an 800 px screen the line above gives min(300, max(150, 800−276−56=468))
        // = 300. On a 200 px screen it gives 150, and this line lowers that to max(120,
        // 200−56−46=98) = 120.
        height = Mathf.Min(height, Mathf.Max(120f, Screen.height - PanelTop - 46f));
        m_Rect = new Rect(10f, PanelTop, PanelW, height);

        if (m_ShowFinish) { DrawFinish(auth); return; }

        var visible = Visible(auth);
        // Unlike Current, which moves forward in step order, Draw resets an unknown or hidden id
        // to the first visible step.
        int i = IndexOf(visible, m_StepId);
        if (i < 0) { i = 0; m_StepId = visible[0].Id; }

        var step = visible[i];
        bool done = IsComplete(step, auth);

        // The counter covers visible steps only: 7 steps when logged in, 6 when logged out because
        // the buddy step is hidden.
        GUI.Box(m_Rect, $"はじめかた　（{i + 1} / {visible.Count}）");
        GUILayout.BeginArea(new Rect(m_Rect.x + 12f, m_Rect.y + 26f, m_Rect.width - 24f, m_Rect.height - 64f));
        m_Scroll = GUILayout.BeginScrollView(m_Scroll);

        GUILayout.Label($"── {step.Title} ──", m_Wrap);
        GUILayout.Label(ItemLines(step, auth), m_Wrap);
        GUILayout.Label(step.Body, m_Wrap);
        if (!string.IsNullOrEmpty(step.Tip))
            GUILayout.Label("ヒント: " + step.Tip, m_Wrap);
        // After going back to a finished step, done is true but the step is not armed, so this
        // message and the auto-advance both stay off.
        if (done && m_AutoArmed)
            GUILayout.Label("できました。まもなく次へ進みます。", m_Wrap);

        GUILayout.EndScrollView();
        GUILayout.EndArea();

        float barY = m_Rect.yMax - 32f;
        if (GUI.Button(new Rect(m_Rect.x + 12f, barY, 74f, 24f), "あとで"))
            Dismiss();
        GUI.enabled = i > 0;
        if (GUI.Button(new Rect(m_Rect.xMax - 186f, barY, 70f, 24f), "戻る"))
            Enter(visible[i - 1], auth);
        GUI.enabled = true;
        // "次へ" and "スキップ" both just enter the next step; skipping records no marks.
        string nextLabel = i >= visible.Count - 1 ? "おわり" : (done ? "次へ" : "スキップ");
        if (GUI.Button(new Rect(m_Rect.xMax - 104f, barY, 92f, 24f), nextLabel))
        {
            if (i >= visible.Count - 1) Finish();
            else Enter(visible[i + 1], auth);
        }
    }

    /// <summary>
    /// Shown after Finish. Closing here leaves m_Completed true, so Toggle later reopens at step 1
    /// for review.
    /// </summary>
    void DrawFinish(bool auth)
    {
        GUI.Box(m_Rect, "はじめかた");
        GUILayout.BeginArea(new Rect(m_Rect.x + 12f, m_Rect.y + 26f, m_Rect.width - 24f, m_Rect.height - 64f));
        m_Scroll = GUILayout.BeginScrollView(m_Scroll);

        GUILayout.Label("── ひととおり終わりました ──", m_Wrap);
        GUILayout.Label("操作の一覧は画面いちばん上の行にいつでも出ています。右の「はじめかた」からここへ戻れます。", m_Wrap);
        if (!auth)
            GUILayout.Label("ログインすると、相棒AI・夜の相談・フレンド/マイルーム・ショップも使えるようになります。", m_Wrap);

        GUILayout.EndScrollView();
        GUILayout.EndArea();
        if (GUI.Button(new Rect(m_Rect.xMax - 92f, m_Rect.yMax - 32f, 80f, 24f), "閉じる"))
        {
            m_Open = false;
            m_ShowFinish = false;
        }
    }

    /// <summary>
    /// Every manual step change goes through here. Arming from the step's completeness stops a
    /// finished step from bouncing forward straight after "戻る".
    /// </summary>
    void Enter(Step step, bool auth)
    {
        m_StepId = step.Id;
        m_AdvanceTimer = 0f;
        m_Scroll = Vector2.zero;
        m_AutoArmed = !IsComplete(step, auth);
        m_ArmedInit = true;
        Save();
    }

    /// <summary>
    /// Reached only from Tick. If the current id is not visible (index −1) or is the last step, the
    /// guide finishes instead.
    /// </summary>
    void Advance(bool auth)
    {
        var visibleSteps = Visible(auth);
        int i = IndexOf(visibleSteps, m_StepId);
        if (i >= 0 && i < visibleSteps.Count - 1)
            Enter(visibleSteps[i + 1], auth);
        else
            Finish();
    }

    /// <summary>
    /// m_Open stays true, so the next Draw shows the summary; m_ShowFinish itself is not saved.
    /// </summary>
    void Finish()
    {
        m_Completed = true;
        m_ShowFinish = true;
        m_AutoArmed = false;
        Save();
    }

    /// <summary>
    /// The saved dismissed flag makes the constructor start closed on later launches; Toggle can
    /// still reopen the card.
    /// </summary>
    void Dismiss()
    {
        m_Open = false;
        m_Dismissed = true;
        Save();
    }

    /// <summary>
    /// Example: with "buddy" stored and the user logged out, order becomes 5 and the scan from
    /// index 6 finds "town". An unknown id leaves order at −1, so the scan starts at 0. If no later
    /// step is visible, the last visible step is used. The id is corrected in memory but not saved
    /// here.
    /// </summary>
    Step Current(bool auth)
    {
        var visible = Visible(auth);
        int i = IndexOf(visible, m_StepId);
        if (i >= 0) return visible[i];

        // 記憶しているステップが（権限条件などで）表示対象から外れている。
        // 同じ順序の中で、いちばん次にめぐってくるステップへ進める
        int order = -1;
        for (int k = 0; k < m_Steps.Length; k++)
        {
            if (m_Steps[k].Id == m_StepId) { order = k; break; }
        }
        for (int k = Mathf.Max(0, order + 1); k < m_Steps.Length; k++)
        {
            int next = IndexOf(visible, m_Steps[k].Id);
            if (next >= 0) { m_StepId = visible[next].Id; return visible[next]; }
        }
        m_StepId = visible[visible.Count - 1].Id;
        return visible[visible.Count - 1];
    }

    /// <summary>
    /// Items that need login are left out when logged out; for example, the town step then lists
    /// only two lines.
    /// </summary>
    string ItemLines(Step step, bool auth)
    {
        var sb = new StringBuilder();
        foreach (var item in step.Items)
        {
            if (item.RequiresAuth && !auth) continue;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(m_Marks.Contains(item.Id) ? "　● " : "　○ ").Append(item.Label);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Skips the same login-only items that ItemLines hides, so logged out, the town step completes
    /// with two marks. A step with no visible items counts as complete.
    /// </summary>
    bool IsComplete(Step step, bool auth)
    {
        foreach (var item in step.Items)
        {
            if (item.RequiresAuth && !auth) continue;
            if (!m_Marks.Contains(item.Id)) return false;
        }
        return true;
    }

    readonly List<Step> m_Visible = new List<Step>();
    bool m_VisibleAuth;
    bool m_VisibleBuilt;

    /// <summary>
    /// Returns one shared list that is refilled whenever auth differs from the last call, so
    /// callers must not hold it across a change in login state.
    /// </summary>
    List<Step> Visible(bool auth)
    {
        // ログインの有無は変わるが、それ以外は定数なので毎フレーム作り直さない
        if (m_VisibleBuilt && m_VisibleAuth == auth) return m_Visible;
        m_Visible.Clear();
        foreach (var s in m_Steps)
        {
            if (auth || !s.RequiresAuth) m_Visible.Add(s);
        }
        m_VisibleAuth = auth;
        m_VisibleBuilt = true;
        return m_Visible;
    }

    static int IndexOf(List<Step> list, string id)
    {
        for (int k = 0; k < list.Count; k++)
            if (list[k].Id == id) return k;
        return -1;
    }

    /// <summary>
    /// Writes all four keys and flushes with PlayerPrefs.Save on every change, so progress survives
    /// a reload.
    /// </summary>
    void Save()
    {
        PlayerPrefs.SetString(StepKey, m_StepId ?? "");
        PlayerPrefs.SetInt(DoneKey, m_Completed ? 1 : 0);
        PlayerPrefs.SetInt(SkipKey, m_Dismissed ? 1 : 0);
        PlayerPrefs.SetString(MarksKey, string.Join(",", m_Marks));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Plain data for one card page; RequiresAuth hides the whole step when logged out.
    /// </summary>
    class Step
    {
        public string Id;
        public string Title;
        public string Body;
        public string Tip;
        public Item[] Items;
        public bool RequiresAuth;
    }

    /// <summary>
    /// One checklist line; its Id is the key recorded by Mark.
    /// </summary>
    class Item
    {
        public readonly string Id;
        public readonly string Label;
        public readonly bool RequiresAuth;
        public Item(string id, string label, bool requiresAuth = false)
        {
            Id = id;
            Label = label;
            RequiresAuth = requiresAuth;
        }
    }
}
