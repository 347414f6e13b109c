/*
 * Builds a themed Unity world under one new root object. It loads and shows the matching additive
 * stage scene, sets the sun, skybox, fog, ambient light and a global post-processing volume,
 * scatters seeded primitive props, and places portals read from a JSON array. Call Build first for
 * each world: it records the theme that Ground later reads, releases the previous sky material and
 * volume profile, and disables other directional lights so only the new Sun shines. ApplyMood can
 * then relight the returned root, TickStage re-hides non-stage scenes each frame, and
 * BuildPlacedObject turns manifest JSON into primitives or cached GLB models.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Newtonsoft.Json.Linq;
using Random = UnityEngine.Random;

/// <summary>
/// All state lives in static fields. The previous sky material and volume profile are each tracked
/// in a single field, so only the most recent ones are released when a new world is built.
/// </summary>
public static class WorldBuilder
{
    /// <summary>
    /// Volume profile created by the latest Post call. Build destroys it before making the next
    /// world so that profiles created at runtime do not accumulate.
    /// </summary>
    static VolumeProfile _lastProfile;
    /// <summary>
    /// Skybox material created by the latest Sky call. It is destroyed both at the start of Build
    /// and by the next Sky call.
    /// </summary>
    static Material _lastSky;

    // 現在構築中のテーマ名（舞台シーンの要不要判定に使う）
    static string _theme = "";

    // ---- 環境（舞台シーン）----
    // 床モデルも込みの舞台シーンがあるテーマでは、勝手に置く Ground は生成しない。
    // null=自動（舞台あり→抑止）／true=常に抑止／false=常に生成
    public static bool? SuppressGround;
    // ワールドテーマ → 舞台シーン名
    static string StageSceneFor(string theme)
    {
        // Themes without a stage (forest, japanese and any unknown name) map to the empty string.
        // EnsureStageLoaded ignores that value, SetStageActive reads it as "hide every additive
        // scene", and ShouldSuppressGround reads it as "create the Ground plane".
        switch (theme)
        {
            case "default": return "EnvironmentResort";
            case "city":    return "EnvironmentCity";
            case "cyber":   return "EnvironmentFuture";
            case "museum":  return "EnvironmentMuseum";
            default:        return "";
        }
    }

    // いま扱っている舞台シーン名
    static string _wantStage = "";
    // シーン集合の変化を監視するためのカウンタ
    static int _lastSceneCount = -1;

    // 舞台シーンを有効化し、他の加算シーンを非表示にする
    static void ApplyStage(string theme)
    {
        // SetStageActive only affects scenes that are already loaded at this point. A stage whose
        // load finishes later is handled by TickStage once sceneCount differs from the value
        // stored here.
        _wantStage = StageSceneFor(theme);
        EnsureStageLoaded(_wantStage);
        _lastSceneCount = UnityEngine.SceneManagement.SceneManager.sceneCount;
        SetStageActive(_wantStage);
        Debug.Log($"[舞台] theme={theme} → {(_wantStage.Length==0 ? "(舞台なし)" : _wantStage)}");
    }

    // 指定の舞台シーンが未ロードなら加算ロードする。
    // ビルドに含まれていないシーンはロードできないため、エラーを出して何もしない。
    static void EnsureStageLoaded(string sceneName)
    {
        // An empty name means this theme has no stage. A scene whose name is already in
        // SceneManager's list is not requested again, so repeated Build calls for the same theme
        // do not stack copies.
        if (string.IsNullOrEmpty(sceneName)) return;
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
            if (UnityEngine.SceneManagement.SceneManager.GetSceneAt(i).name == sceneName) return;
        // CanStreamedLevelBeLoaded is false for scenes missing from the build's scene list, so the
        // method logs and stops before LoadScene is reached.
        if (!Application.CanStreamedLevelBeLoaded(sceneName))
        {
            Debug.LogError($"[舞台] シーン '{sceneName}' がビルドに含まれていません。Build Settings への登録を確認してください。");
            return;
        }
        Debug.Log($"[舞台] '{sceneName}' を加算ロードします");
        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName, UnityEngine.SceneManagement.LoadSceneMode.Additive);
    }

    // 指定の舞台シーン以外の加算シーンを非表示にする（ロード済みだが非アクティブ）
    static void SetStageActive(string wantSceneName)
    {
        // The active scene, which holds this world, is never toggled. In every other loaded scene,
        // all root objects are switched on only when the scene name equals the wanted stage; with
        // an empty name every additive scene is hidden. Roots already in the wanted state are left
        // alone.
        var active = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
        {
            var sc = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
            if (!sc.isLoaded || sc == active) continue;
            bool on = (sc.name == wantSceneName);
            foreach (var root in sc.GetRootGameObjects())
                if (root.activeSelf != on) root.SetActive(on);
        }
    }

    // 毎フレーム呼ぶ。加算シーンの数が変わったら再適用する（シーンのロードが後から完了した場合の対策）
    public static void TickStage()
    {
        // Only a change in the number of scenes triggers a re-apply, so the per-frame cost is one
        // integer comparison.
        int n = UnityEngine.SceneManagement.SceneManager.sceneCount;
        if (n == _lastSceneCount) return;
        _lastSceneCount = n;
        SetStageActive(_wantStage);
    }
    /// <summary>
    /// Enables URP post-processing on the given camera; without it the global volume made by Post
    /// has no effect there. A null camera is ignored.
    /// </summary>
    public static void EnablePostProcessing(Camera cam)
    {
        if (cam != null) cam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
    }

    /// <summary>
    /// Returns the new root and fills portalInfos with one entry per element of portals, or leaves
    /// it empty when portals is null. A null or empty theme becomes "default". Any theme name not
    /// matched by the switch also gets the lobby look, while its stage is chosen separately by
    /// StageSceneFor, which gives such names no stage.
    /// </summary>
    public static GameObject Build(string theme, JArray portals, Font jpFont, out List<PortalInfo> portalInfos)
    {
        portalInfos = new List<PortalInfo>();
        theme = string.IsNullOrEmpty(theme) ? "default" : theme;
        // The root is created before the light sweep below and is still empty, so every
        // directional light already in the scene is disabled, including the previous world's Sun.
        var root = new GameObject("World_" + theme);
        if (_lastProfile != null) UnityEngine.Object.Destroy(_lastProfile);
        if (_lastSky != null) UnityEngine.Object.Destroy(_lastSky);

        // このワールド以外の Directional Light は消し、ここで置く Sun だけを使う。
        foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
            if (l.type == LightType.Directional && !l.transform.IsChildOf(root.transform))
                l.enabled = false;

        // _theme must be set before the builders run, because Ground reads it through
        // ShouldSuppressGround. The stage is requested first, so the suppression decision and the
        // loaded stage follow the same theme.
        _theme = theme;
        ApplyStage(theme);
        // The collider-type check runs only on the first Build of the session. The invisible
        // safety floor is added for every theme before any theme content.
        KeepPhysicsTypes();
        FloorSafety(root);

        // Only the museum builder takes the font, which it passes on to its GalleryLoader.
        switch (theme)
        {
            case "forest":         BuildForest(root); break;
            case "cyber":          BuildCyber(root); break;
            case "japanese":       BuildJapanese(root); break;
            case "city":           BuildCity(root); break;
            case "museum":         BuildMuseum(root, jpFont); break;
            default:               BuildLobby(root); break;
        }

        // Portals are built last, as children of the same root, so they are destroyed together
        // with the world.
        BuildPortals(root, portals, jpFont, portalInfos);
        return root;
    }

    // 時刻(hour)と天候(sky)で環境を上書きする。
    // どちらも空のときは何もしない（テーマ既定の色をそのまま残す）。
    public static void ApplyMood(GameObject root, string sky, string hour)
    {
        // If only one of sky and hour is given, the other falls to its default case. Example: sky
        // "" with hour "night" gives a dim bluish sun at 0.45 together with the ordinary-weather
        // sky and fog, replacing the theme's own sky.
        if (root == null) return;
        if (string.IsNullOrEmpty(sky) && string.IsNullOrEmpty(hour)) return;

        // 太陽の角度と色 ― 時刻によって影の方向・長さも変わる
        Vector3 rot; Color sunCol; float sunI;
        // Any hour other than morning, evening or night, including null, uses the high midday
        // angle and the brightest intensity, 1.25.
        switch (hour)
        {
            case "morning": rot = new Vector3(24f, 120f, 0f);  sunCol = Hex("FFE7C4"); sunI = 1.15f; break;
            case "evening": rot = new Vector3(12f, 150f, 0f);  sunCol = Hex("FFB070"); sunI = 0.95f; break;
            case "night":   rot = new Vector3(28f, -140f, 0f); sunCol = Hex("9AB0E0"); sunI = 0.45f; break;
            default:        rot = new Vector3(50f, -30f, 0f);  sunCol = Hex("FFF4E0"); sunI = 1.25f; break;
        }
        // Find looks only at direct children named "Sun", which is the name Sun() uses. If the
        // world has no such child, the light step is skipped but the sky and fog still change.
        var sun = root.transform.Find("Sun");
        if (sun != null)
        {
            sun.rotation = Quaternion.Euler(rot);
            var l = sun.GetComponent<Light>();
            if (l != null) { l.color = sunCol; l.intensity = sunI; }
        }

        // 空と霧 ― 天候によって変わる
        switch (sky)
        {
            case "clear":    // 晴れ
                Sky(Hex("8FC6F2"), Hex("6C7A73"), 1.15f, 0.55f);
                Fog(Hex("BBD3E6"), 60f, 220f);
                break;
            case "overcast": // 曇り
                Sky(Hex("9AA3AC"), Hex("6A6A66"), 0.85f, 1.4f);
                Fog(Hex("B4BAC0"), 25f, 120f);
                break;
            case "dusk":     // 夕暮れ
                Sky(Hex("E8B08A"), Hex("8A7A5E"), 1.05f, 1.35f);
                Fog(Hex("D8B79A"), 20f, 90f);
                break;
            default:         // ふつうの天気
                Sky(Hex("9CBBD6"), Hex("7A7A6C"), 1f, 0.8f);
                Fog(Hex("C6D3DE"), 45f, 190f);
                break;
        }

        // 環境光を新しい空に合わせる
        Ambient(Hex("9AA5B5"));

        Debug.Log($"[空] sky={sky} hour={hour}");
    }

    // ---------------------------------------------------------------------
    // ロビー ― 明るく広い入口広場
    // ---------------------------------------------------------------------
    static void BuildLobby(GameObject root)
    {
        // For "default" the resort stage suppresses this plane. Unknown themes also land in this
        // builder but have no stage, so for them the plane is created.
        Ground(root, new Color(0.93f, 0.88f, 0.76f));
        Sun(root, new Vector3(58f, -35f, 0f), Hex("FFF6E6"), 1.35f);
        Sky(Hex("6FB7F0"), Hex("8DB3BE"), 1.15f, 0.45f);
        Ambient(Hex("B8C6D0"));
        Fog(Hex("CFE6F2"), 120f, 420f);
        // The Post arguments are bloom intensity, bloom threshold, vignette, saturation, exposure
        // and colour filter. Here bloom is 0.45 above a threshold of 1.15, and saturation is
        // raised by 8.
        Post(root, 0.45f, 1.15f, 0.08f, 8f, 0.05f, Hex("FFFBF4"));

        PointLight(root, new Vector3(-10f, 2.2f, 12f), Hex("FFD9A0"), 1.6f, 14f);
        PointLight(root, new Vector3(-14f, 2.6f, -12f), Hex("8EDFFF"), 1.8f, 10f);
    }

    // ---------------------------------------------------------------------
    // 美術館 ― 舞台シーン（EnvironmentMuseum）の上に空・雰囲気・照明を整え、
    //         展示は GalleryLoader が担う。
    // ---------------------------------------------------------------------
    static void BuildMuseum(GameObject root, Font jpFont)
    {
        // The museum stage normally suppresses this Ground unless SuppressGround is forced to
        // false.
        Ground(root, new Color(0.80f, 0.78f, 0.74f));
        Sun(root, new Vector3(34f, 60f, 0f), Hex("FFE9CC"), 0.75f);
        Sky(Hex("9CC4EC"), Hex("7E7A70"), 1f, 0.7f);
        // Flat ambient ignores the skybox, so the indoor fill light stays a fixed warm grey
        // whatever the sky colour.
        AmbientFlat(Hex("C8C0B2"));
        Fog(Hex("E8E0D2"), 80f, 300f);
        Post(root, 0.9f, 0.85f, 0.14f, 6f, 0.35f, Hex("FFF4E6"));

        // x runs -24, -16, -8, 0, 8, 16, 24, which gives seven lights in a row along the X axis at
        // height 12.
        for (int x = -24; x <= 24; x += 8)
            PointLight(root, new Vector3(x, 12f, 0f), Hex("FFE6C0"), 4.5f, 34f);
        PointLight(root, new Vector3(-18f, 9f, -11f), Hex("5FA8FF"), 3.5f, 26f);
        PointLight(root, new Vector3(6f, 9f, -11f), Hex("5FDF8F"), 3.2f, 26f);
        PointLight(root, new Vector3(-18f, 9f, 11f), Hex("FFA85C"), 3.5f, 26f);
        PointLight(root, new Vector3(6f, 9f, 11f), Hex("FF6A5C"), 3.2f, 26f);
        PointLight(root, new Vector3(0f, 16f, 0f), Hex("FFE2A8"), 5f, 40f);
        PointLight(root, new Vector3(34f, 6f, 0f), Hex("FFD27A"), 4f, 24f);
        PointLight(root, new Vector3(-26f, 5f, 0f), Hex("FFFFFF"), 3f, 20f);

        // 展示は GalleryLoader が展開する。
        var gl = new GameObject("Gallery");
        // The loader's fields are set right after AddComponent. stageSceneName matches the name
        // StageSceneFor returns for "museum".
        gl.transform.SetParent(root.transform, false);
        var loader = gl.AddComponent<GalleryLoader>();
        loader.stageSceneName = "EnvironmentMuseum";
        loader.jpFont = jpFont;
    }

    // ---------------------------------------------------------------------
    // フォーレスト ― 落ち着いた森。木と光る小球をランダムに置く。
    // ---------------------------------------------------------------------
    static void BuildForest(GameObject root)
    {
        // The forest has no stage, so this Ground plane is created unless SuppressGround is true.
        Ground(root, new Color(0.16f, 0.26f, 0.18f));
        Sun(root, new Vector3(55f, 20f, 0f), Hex("B8D8A8"), 0.65f);
        Sky(Hex("4C7C59"), Hex("2E4034"), 0.7f, 1.6f);
        Ambient(Hex("33453A"));
        Fog(Hex("26382C"), 8f, 55f);
        Post(root, 0.8f, 0.9f, 0.3f, -8f, -0.2f, Hex("CFE8D0"));

        CornerPillars(root, Hex("55803F"));

        // Saving and restoring Random.state, with seed 7, makes the layout identical on every
        // build without disturbing the random sequence used elsewhere.
        Random.State st = Random.state;
        Random.InitState(7);
        // Candidates within radius 8 of the centre or near a portal slot are dropped, not retried.
        // Fewer than 36 trees therefore appear, and with the fixed seed the count is the same on
        // every build.
        for (int i = 0; i < 36; i++)
        {
            Vector3 p = new Vector3(Random.Range(-46f, 46f), 0f, Random.Range(-46f, 46f));
            if (p.magnitude < 8f || NearPortalSlot(p)) continue;
            // About 30% of trees get the darker crown colour. Each scale is between 0.8 and 1.5.
            Tree(root, p, Hex("5A4030"), Hex(Random.value < 0.3f ? "2E5D3A" : "3C7046"), Random.Range(0.8f, 1.5f));
        }
        // The glowing spheres avoid only a radius of 6 around the centre; they do not check portal
        // slots.
        for (int i = 0; i < 10; i++)
        {
            Vector3 p = new Vector3(Random.Range(-40f, 40f), 0.12f, Random.Range(-40f, 40f));
            if (p.magnitude < 6f) continue;
            var m = Sphere(root, p, 0.24f, Hex("7FE7C4"));
            // Sphere already gave the object a lit material; it is replaced here with an emissive
            // one.
            m.GetComponent<Renderer>().material = Emissive(Hex("7FE7C4"), 1.6f);
        }
        Random.state = st;
    }

    // ---------------------------------------------------------------------
    // サイバー都市 ― 夜・ネオン。舞台モデル（EnvironmentFuture）が土台。
    // 照明用の点光源だけ置く。
    // ---------------------------------------------------------------------
    static void BuildCyber(GameObject root)
    {
        // The cyber theme maps to a stage, so this Ground is normally suppressed.
        Ground(root, new Color(0.03f, 0.04f, 0.08f));
        Sun(root, new Vector3(38f, -55f, 0f), Hex("8E9CFF"), 0.85f);
        Sky(Hex("16204A"), Hex("0A0E1C"), 0.65f, 0.6f);
        Ambient(Hex("2A3358"));
        Fog(Hex("0A1024"), 35f, 220f);
        Post(root, 1.5f, 0.75f, 0.3f, 12f, -0.05f, Hex("C8D8FF"));

        PointLight(root, new Vector3(9f, 3.5f, 4f), Hex("00E5FF"), 3f, 18f);
        PointLight(root, new Vector3(-8f, 3.5f, -6f), Hex("FF2BD6"), 3f, 18f);
        PointLight(root, new Vector3(0f, 5f, 14f), Hex("FFC978"), 2.2f, 20f);
    }

    // ---------------------------------------------------------------------
    // 和風庭園 ― 夕暮れの庭。鳥居、石灯籠、桜、池。
    // ---------------------------------------------------------------------
    static void BuildJapanese(GameObject root)
    {
        Ground(root, new Color(0.62f, 0.55f, 0.42f));
        Sun(root, new Vector3(28f, 150f, 0f), Hex("FFB070"), 0.95f);
        Sky(Hex("E8B08A"), Hex("8A7A5E"), 1.05f, 1.35f);
        Ambient(Hex("7A6A5C"));
        Fog(Hex("D8B79A"), 20f, 80f);
        Post(root, 0.6f, 0.95f, 0.22f, 3f, 0.05f, Hex("FFE3C8"));

        CornerPillars(root, Hex("B03A2E"));

        // 鳥居
        Color torii = Hex("C0392B");
        // Each post is 3.5 tall and centred at 1.75, so it stands on y=0. The posts are solid; the
        // two crossbeams have their colliders removed.
        Box(root, new Vector3(-1.6f, 1.75f, 10f), new Vector3(0.45f, 3.5f, 0.45f), torii, true);
        Box(root, new Vector3(1.6f, 1.75f, 10f), new Vector3(0.45f, 3.5f, 0.45f), torii, true);
        Box(root, new Vector3(0f, 3.45f, 10f), new Vector3(4.6f, 0.35f, 0.6f), torii, false);
        Box(root, new Vector3(0f, 2.85f, 10f), new Vector3(3.8f, 0.25f, 0.5f), torii, false);

        Random.State st = Random.state;
        // The lantern loop draws no random numbers, so seed 31 only decides the cherry tree
        // positions.
        Random.InitState(31);
        for (int i = 0; i < 6; i++)
        {
            // The six lanterns sit 60° apart on a circle of radius 12. For i=1, a=π/3 and
            // p≈(10.39, 0, 6.0).
            float a = i * Mathf.PI * 2 / 6f;
            Vector3 p = new Vector3(Mathf.Sin(a) * 12f, 0f, Mathf.Cos(a) * 12f);
            // 石灯籠は小さな柱のセット。床に埋めない
            Cylinder(root, p + Vector3.up * 0.5f, 0.16f, 1.0f, Hex("9E9E96"), true);
            Box(root, p + Vector3.up * 1.15f, new Vector3(0.55f, 0.3f, 0.55f), Hex("8A8A82"), true);
            // This box sits between the post top and the cap. Its lit material is replaced with an
            // emissive one so that it reads as the lamp's light.
            Box(root, p + Vector3.up * 1.0f, new Vector3(0.34f, 0.2f, 0.34f), Color.black, false)
                .GetComponent<Renderer>().material = Emissive(Hex("FFD9A0"), 1.4f);
        }
        // Up to nine cherry trees. Candidates within radius 9 of the centre or near a portal slot
        // are skipped.
        for (int i = 0; i < 9; i++)
        {
            Vector3 p = new Vector3(Random.Range(-42f, 42f), 0f, Random.Range(-42f, 42f));
            if (p.magnitude < 9f || NearPortalSlot(p)) continue;
            Tree(root, p, Hex("6B4A3A"), Hex("F5B7CE"), Random.Range(0.9f, 1.3f));
        }
        Random.state = st;

        // 池
        Cylinder(root, new Vector3(9f, 0.02f, -8f), 3.4f, 0.04f, Hex("3F7CA6"), false)
            .GetComponent<Renderer>().material = Emissive(Hex("58A6C8"), 0.5f);
    }

    // ---------------------------------------------------------------------
    // 都市広場 ― 明るい白昼。舞台モデル（EnvironmentCity）が土台。
    // ---------------------------------------------------------------------
    static void BuildCity(GameObject root)
    {
        // The city stage normally suppresses this Ground. No extra props or point lights are added
        // for this theme.
        Ground(root, new Color(0.28f, 0.28f, 0.3f));
        Sun(root, new Vector3(52f, 25f, 0f), Hex("FFF2DC"), 1.2f);
        Sky(Hex("8FC0E8"), Hex("6E7378"), 1.05f, 0.8f);
        Ambient(Hex("A8B2C0"));
        Fog(Hex("C6D6E4"), 70f, 300f);
        Post(root, 0.45f, 1.15f, 0.1f, 2f, 0f, Color.white);
    }

    // ---------------------------------------------------------------------
    // ポータル
    // ---------------------------------------------------------------------
    static readonly Dictionary<string, string> PortalColors = new Dictionary<string, string>
    {
        {"lobby", "FFD54F"}, {"forest", "66BB6A"}, {"future_city", "00E5FF"},
        {"japanese_garden", "F48FB1"}, {"modern_city", "FF8A65"}, {"museum", "7FD4FF"}
    };

    /// <summary>
    /// One entry per portal built. Position is the world position at y=0; TargetWorld is null when
    /// the JSON has no target_world.
    /// </summary>
    public class PortalInfo
    {
        public Vector3 Position;
        public string TargetWorld;
        public string Name;
    }

    /// <summary>
    /// Each element is read as an object with target_world, name, x and z. A missing name falls
    /// back to the target, and missing coordinates become 0. A target that is missing or not in
    /// PortalColors gets white.
    /// </summary>
    static void BuildPortals(GameObject root, JArray portals, Font jpFont, List<PortalInfo> infos)
    {
        if (portals == null) return;
        foreach (var p in portals)
        {
            string target = p["target_world"]?.ToString();
            string name = p["name"]?.ToString() ?? target;
            // When present, x and z must convert to float; a missing key is handled by ?. and the
            // default.
            float x = p["x"]?.Value<float>() ?? 0f;
            float z = p["z"]?.Value<float>() ?? 0f;
            var pos = new Vector3(x, 0f, z);
            // A null target is looked up as "", which is not in the table, so the colour is white.
            Color col = Hex(PortalColors.TryGetValue(target ?? "", out var hex) ? hex : "FFFFFF");

            var portal = new GameObject("Portal_" + target);
            portal.transform.SetParent(root.transform, false);
            // The next line turns the portal's forward axis toward the origin. A portal at
            // (20,0,0) faces −X; one at (0,0,-20) faces +Z.
            portal.transform.position = pos;
            // 中央を向かせる
            portal.transform.rotation = Quaternion.LookRotation(new Vector3(-pos.x, 0f, -pos.z).normalized, Vector3.up);

            // A museum portal has no frame and gets a taller panel with weaker glow. Every other
            // target gets two solid posts and a non-solid lintel.
            bool isMuseum = target == "museum";
            if (!isMuseum)
            {
                BoxLocal(portal, new Vector3(-1.1f, 1.5f, 0f), new Vector3(0.3f, 3f, 0.3f), Color.black, col, 1.5f, true);
                BoxLocal(portal, new Vector3(1.1f, 1.5f, 0f), new Vector3(0.3f, 3f, 0.3f), Color.black, col, 1.5f, true);
                BoxLocal(portal, new Vector3(0f, 3.1f, 0f), new Vector3(2.6f, 0.3f, 0.3f), Color.black, col, 1.5f, false);
            }
            var surface = isMuseum
                ? BoxLocal(portal, new Vector3(0f, 1.85f, 0f), new Vector3(2.1f, 3.3f, 0.06f), Color.black, col, 0.7f, false)
                : BoxLocal(portal, new Vector3(0f, 1.5f, 0f), new Vector3(1.9f, 2.7f, 0.06f), Color.black, col, 0.9f, false);
            // Renderer.material returns this panel's own material instance, so the change does not
            // affect other portals.
            surface.GetComponent<Renderer>().material.SetFloat("_Surface", 1f);
            // The light sits 0.6 along the portal's local +Z, which is the side facing the centre.
            PointLight(portal, new Vector3(0f, 2.2f, 0.6f), col, 2.2f, 7f);

            var label = new GameObject("Label");
            label.transform.SetParent(portal.transform, false);
            // The label is 3.8 above the base, clear of the lintel at 3.1.
            label.transform.localPosition = new Vector3(0f, 3.8f, 0f);
            label.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var tm = label.AddComponent<TextMesh>();
            tm.text = name;
            // A large fontSize gives a sharper glyph texture, while the small characterSize keeps
            // the text's world size modest.
            tm.characterSize = 0.12f;
            tm.fontSize = 48;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.color = col;
            // Without jpFont the TextMesh keeps its default font. With it, the renderer also takes
            // the font's material so that the glyph texture matches the font.
            if (jpFont != null)
            {
                tm.font = jpFont;
                label.GetComponent<MeshRenderer>().material = jpFont.material;
            }

            infos.Add(new PortalInfo { Position = pos, TargetWorld = target, Name = name });
        }
    }

    // ポータルが置かれやすい位置（中心から ±20 の軸上）の近くか
    static bool NearPortalSlot(Vector3 p)
    {
        // This is true within 4 units of the four points (±20,0,0) and (0,0,±20). Example:
        // (18,0,2) gives ||18|−20|=2<4 and |2|<4, so true. (10,0,0) fails both tests, so false.
        return (Mathf.Abs(Mathf.Abs(p.x) - 20f) < 4f && Mathf.Abs(p.z) < 4f)
            || (Mathf.Abs(p.x) < 4f && Mathf.Abs(Mathf.Abs(p.z) - 20f) < 4f);
    }

    static void Ground(GameObject root, Color c)
    {
        // Stage themes skip the plane so it does not fight with the stage's own floor.
        if (ShouldSuppressGround())
        {
            Debug.Log("[WorldBuilder] 環境シーンが床を持つため、動的 Ground は生成しません。");
            return;
        }
        // The Unity Plane primitive is 10×10 units, so scale 10 makes it 100×100, reaching the ±50
        // corner pillars. It keeps the MeshCollider that CreatePrimitive gives it.
        var g = GameObject.CreatePrimitive(PrimitiveType.Plane);
        g.name = "Ground";
        g.transform.SetParent(root.transform, false);
        g.transform.localScale = new Vector3(10f, 1f, 10f);
        g.GetComponent<Renderer>().material = Mat(c, 0.06f);
    }

    // コライダーのクラスがビルドのストリップで消えていないかを実行時に確かめる
    // （スクリプトから参照することでストリップ対象外にもなる）。
    static bool _physicsTypesKept = false;
    static void KeepPhysicsTypes()
    {
        // The flag is set before the check runs, so the check and its log happen once per session
        // whatever the outcome.
        if (_physicsTypesKept) return;
        _physicsTypesKept = true;
        // 非表示・非アクティブのオブジェクトに付けて確かめ、すぐ破棄する。
        var go = new GameObject("__PhysicsTypes");
        // HideAndDontSave keeps the probe out of the hierarchy and out of saved scenes. Being
        // inactive, its colliders take no part in physics before it is destroyed.
        go.hideFlags = HideFlags.HideAndDontSave;
        go.SetActive(false);
        string miss = "";
        if (go.AddComponent<CapsuleCollider>() == null) miss += " CapsuleCollider";
        if (go.AddComponent<SphereCollider>() == null) miss += " SphereCollider";
        if (go.AddComponent<BoxCollider>() == null) miss += " BoxCollider";
        if (go.AddComponent<MeshCollider>() == null) miss += " MeshCollider";
        if (go.AddComponent<CharacterController>() == null) miss += " CharacterController";
        if (miss.Length > 0)
            Debug.LogError("[接触判定] クラスがビルドから消えています（エンジンコードのストリップ）:" + miss
                + " — 構造物が素通しになります。");
        else
            Debug.Log("[接触判定] コライダーのクラスは全て健在です。");
        // Destroy takes effect at the end of the frame.
        UnityEngine.Object.Destroy(go);
    }

    // 床モデルの有無にかかわらず置く、見えない保険の床。
    // 上面が y=0 なので、床モデルがあればその上に立ち、無ければ落下を止める。
    static void FloorSafety(GameObject root)
    {
        // The floor has a collider but no renderer, so it is invisible. With centre −0.5 and size
        // 1 it spans y −1 to 0, and it spans −60 to 60 in x and z, covering the corner pillars and
        // the scattered trees.
        var g = new GameObject("FloorSafety");
        g.transform.SetParent(root.transform, false);
        var bc = g.AddComponent<BoxCollider>();
        bc.center = new Vector3(0f, -0.5f, 0f);
        bc.size = new Vector3(120f, 1f, 120f);
    }

    static bool ShouldSuppressGround()
    {
        // An explicit SuppressGround value wins. Otherwise the plane is suppressed for "default",
        // "city", "cyber" and "museum", the themes with a stage. This depends on _theme having
        // been set by Build.
        if (SuppressGround.HasValue) return SuppressGround.Value;
        // 舞台シーンで床を持つテーマでは Ground を生成しない
        return !string.IsNullOrEmpty(StageSceneFor(_theme));
    }

    // ---------------------------------------------------------------------
    // 照明・空・フォグ・ポストエフェクト
    // ---------------------------------------------------------------------

    static void Sun(GameObject root, Vector3 euler, Color c, float intensity)
    {
        // The "Sun" name is what ApplyMood looks for. This light is the only directional light
        // left enabled after Build's sweep.
        var go = new GameObject("Sun");
        go.transform.SetParent(root.transform, false);
        go.transform.rotation = Quaternion.Euler(euler);
        var l = go.AddComponent<Light>();
        l.type = LightType.Directional;
        l.color = c;
        l.intensity = intensity;
        l.shadows = LightShadows.Soft;
    }
    static void PointLight(GameObject parent, Vector3 localPos, Color c, float intensity, float range)
    {
        // The position is local to the parent, so a portal's light moves and turns with that
        // portal.
        var go = new GameObject("PointLight");
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = c;
        l.intensity = intensity;
        l.range = range;
    }
    // 手続き型スカイボックスの色と明るさを設定する
    static void Sky(Color tint, Color ground, float exposure, float atmosphere)
    {
        // A new Material is made from the loaded one on every call, so edits never change the
        // shared asset. If neither material nor shader is found, the method returns without
        // touching the skybox, and the previous skybox and _lastSky stay in place.
        var sh = Resources.Load<Material>("BuildShaders/SkyProcedural");
        // 見つからなければ組込みの手続型スカイボックス(Skybox/Procedural)へ退避する。
        var fallback = sh == null ? Shader.Find("Skybox/Procedural") : null;
        if (sh == null && fallback == null) return;
        var m = sh != null ? new Material(sh) : new Material(fallback);
        m.SetColor("_SkyTint", tint);
        m.SetColor("_GroundColor", ground);
        m.SetFloat("_Exposure", exposure);
        m.SetFloat("_AtmosphereThickness", atmosphere);
        RenderSettings.skybox = m;
        // 前回の空のマテリアルは誰も持たないので、ここで破棄する
        if (_lastSky != null) UnityEngine.Object.Destroy(_lastSky);
        _lastSky = m;
    }
    // 空が出ている時はスカイボックスから取る（真っ黒にしない）
    static void Ambient(Color c)
    {
        // The colour c is used only when no skybox exists. Every builder calls Sky first, so c
        // matters only if Sky found nothing and no skybox was set before. UpdateEnvironment
        // recomputes ambient lighting from the new skybox; without it the old sky's lighting would
        // persist.
        if (RenderSettings.skybox != null)
        {
            RenderSettings.ambientMode = AmbientMode.Skybox;
            RenderSettings.ambientIntensity = 1f;
            DynamicGI.UpdateEnvironment();
        }
        else
        {
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = c;
        }
    }
    // 空に左右されない平坦な環境光を常に設定する
    static void AmbientFlat(Color c)
    {
        // Unlike Ambient, this also resets ambientIntensity, so an earlier setting cannot dim the
        // flat light.
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = c;
        RenderSettings.ambientIntensity = 1f;
    }
    static void Fog(Color c, float start, float end)
    {
        // Linear fog leaves objects nearer than start clear and fully fogs them at end. Example:
        // the lobby uses 120 to 420, the forest 8 to 55.
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogColor = c;
        RenderSettings.fogStartDistance = start;
        RenderSettings.fogEndDistance = end;
    }
    static void NoFog()
    {
        RenderSettings.fog = false;
    }

    // ワールド全体に効くポストエフェクト（Bloom・Vignette・色補正・トーンマップ）
    static void Post(GameObject root, float bloomIntensity, float bloomThreshold, float vignette, float saturation, float exposure, Color filter)
    {
        // Priority 10 lets this global volume override global volumes with a lower priority.
        // Add(true) marks every parameter of each effect as overridden, so parameters not set here
        // take the effect's default values. Saturation is an offset on a −100 to 100 scale, and
        // postExposure is in EV.
        var go = new GameObject("PostFX");
        go.transform.SetParent(root.transform, false);
        var vol = go.AddComponent<Volume>();
        vol.isGlobal = true;
        vol.priority = 10f;
        var p = ScriptableObject.CreateInstance<VolumeProfile>();
        var b = p.Add<Bloom>(true);
        b.intensity.value = bloomIntensity;
        b.threshold.value = bloomThreshold;
        p.Add<Vignette>(true).intensity.value = vignette;
        var ca = p.Add<ColorAdjustments>(true);
        ca.saturation.value = saturation;
        ca.postExposure.value = exposure;
        ca.colorFilter.value = filter;
        p.Add<Tonemapping>(true).mode.value = TonemappingMode.Neutral;
        vol.profile = p;
        _lastProfile = p;
    }

    // ---------------------------------------------------------------------
    // 柱・木・通路（プリミティブ）
    // ---------------------------------------------------------------------
    static void CornerPillars(GameObject root, Color c)
    {
        // Each pillar is 4 tall and centred at y=2, so it stands on the ground at the four ±50
        // corners.
        foreach (var p in new Vector3[] { new Vector3(50, 2, 50), new Vector3(-50, 2, 50), new Vector3(50, 2, -50), new Vector3(-50, 2, -50) })
            Box(root, p, new Vector3(1f, 4f, 1f), c, true);
    }
    static void Tree(GameObject root, Vector3 pos, Color trunk, Color crown, float scale = 1f)
    {
        // The trunk is centred at 1.1×scale and is 2.2×scale tall, so it rests on y=0. Only the
        // trunk is solid; the crown spheres have no collider. Example: scale 1.5 gives a 3.3-tall
        // trunk and a main crown of radius 1.65 at height 3.75.
        Cylinder(root, pos + Vector3.up * 1.1f * scale, 0.18f * scale, 2.2f * scale, trunk, true);
        Sphere(root, pos + Vector3.up * 2.5f * scale, 1.1f * scale, crown);
        Sphere(root, pos + new Vector3(0.5f, 2.1f, 0.2f) * scale, 0.8f * scale, crown);
        Sphere(root, pos + new Vector3(-0.45f, 2.2f, -0.15f) * scale, 0.75f * scale, crown);
    }
    static void Path(GameObject root, Vector3 pos, Vector3 size)
    {
        Box(root, pos, size, new Color(0.75f, 0.74f, 0.7f));
    }
    /// <summary>
    /// The position is set in world space after parenting, and size becomes localScale, so it
    /// equals world size while root is unscaled. Non-solid boxes lose their collider.
    /// </summary>
    static GameObject Box(GameObject root, Vector3 pos, Vector3 size, Color c, bool solid = false)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.transform.SetParent(root.transform, false);
        g.transform.position = pos;
        g.transform.localScale = size;
        g.GetComponent<Renderer>().material = Mat(c);
        if (!solid) UnityEngine.Object.Destroy(g.GetComponent<Collider>());
        return g;
    }
    /// <summary>
    /// Coordinates are local to the parent. The material comes only from emissive and
    /// emissiveIntensity.
    /// </summary>
    static GameObject BoxLocal(GameObject parent, Vector3 localPos, Vector3 size, Color c, Color emissive, float emissiveIntensity, bool solid = false)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = localPos;
        g.transform.localScale = size;
        g.GetComponent<Renderer>().material = Emissive(emissive, emissiveIntensity);
        if (!solid) UnityEngine.Object.Destroy(g.GetComponent<Collider>());
        return g;
    }
    static GameObject Cylinder(GameObject root, Vector3 pos, float radius, float height, Color c, bool solid = false)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        g.transform.SetParent(root.transform, false);
        g.transform.position = pos;
        // Unity の Cylinder は高さ 2 単位なので、見た目の高さを height にするため h/2 を掛ける。
        g.transform.localScale = new Vector3(radius * 2f, height / 2f, radius * 2f);
        g.GetComponent<Renderer>().material = Mat(c);
        // Solid cylinders lower than they are wide swap their capsule for a box. Example: radius 2
        // with height 0.5 qualifies, since 0.5 < 4.
        if (!solid) UnityEngine.Object.Destroy(g.GetComponent<Collider>());
        else if (height < radius * 2f) DegenerateCapsule(g);
        return g;
    }
    static GameObject Sphere(GameObject root, Vector3 pos, float radius, Color c, bool solid = false)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        g.transform.SetParent(root.transform, false);
        g.transform.position = pos;
        // The Unity sphere primitive has diameter 1, so scaling by 2×radius gives the requested
        // radius.
        g.transform.localScale = Vector3.one * radius * 2f;
        g.GetComponent<Renderer>().material = Mat(c);
        if (!solid) UnityEngine.Object.Destroy(g.GetComponent<Collider>());
        return g;
    }
    // 背が低く平たい円柱はカプセルコライダーだと見た目と合わないため、
    // 見た目と同じ大きさの箱コライダーに置き換える。
    static void DegenerateCapsule(GameObject go)
    {
        // A box of size (1,2,1) in local units matches the unit cylinder primitive, so after the
        // object's scale it matches the visible cylinder. Example: localScale (4, 0.25, 4) yields
        // a 4×0.5×4 box.
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
    }

    /// <summary>
    /// These public wrappers let other classes use the same material and colour helpers.
    /// </summary>
    public static Material Lit(Color c) { return Mat(c); }
    public static Material Glow(Color c, float intensity) { return Emissive(c, intensity); }
    public static Color FromHex(string hex) { return Hex(hex); }

    // ---------------------------------------------------------------------
    // 配置物（マニフェスト由来）
    // ---------------------------------------------------------------------
    class PlacedDef
    {
        /// <summary>
        /// Geo is "box", "cone", "sphere" or "cylinder"; any other value produces a cube. Col is
        /// six hex digits for Hex. A GlowPower above 0 selects an emissive material. Solid keeps a
        /// collider.
        /// </summary>
        public string Geo;
        public string Col;
        public float GlowPower;
        public bool Solid;
        public PlacedDef(string geo, string col, float glow = 0f, bool solid = true)
        {
            Geo = geo;
            Col = col;
            GlowPower = glow;
            Solid = solid;
        }
    }

    /// <summary>
    /// Keys are object_type values from the manifest. Types not listed get a grey, solid,
    /// non-glowing box.
    /// </summary>
    static readonly Dictionary<string, PlacedDef> PlacedDefs = new Dictionary<string, PlacedDef>
    {
        {"chair",       new PlacedDef("box", "8B4513", 0f, true)},
        {"table",       new PlacedDef("box", "DEB887", 0f, true)},
        {"sofa",        new PlacedDef("box", "4169E1", 0f, true)},
        {"bed",         new PlacedDef("box", "F5F5DC", 0f, true)},
        {"bookshelf",   new PlacedDef("box", "8B4513", 0f, true)},
        {"plant",       new PlacedDef("cone", "228B22", 0f, true)},
        {"flower",      new PlacedDef("sphere", "FF69B4", 0f, false)},
        {"rug",         new PlacedDef("box", "CD853F", 0f, false)},
        {"picture",     new PlacedDef("box", "FFD700", 0f, false)},
        {"statue",      new PlacedDef("cylinder", "808080", 0f, true)},
        {"lamp",        new PlacedDef("sphere", "FFFF00", 1.3f, true)},
        {"candle",      new PlacedDef("cylinder", "FFFACD", 1.2f, false)},
        {"lantern",     new PlacedDef("box", "FF4500", 1.2f, true)},
        {"tree",        new PlacedDef("cone", "228B22", 0f, true)},
        {"rock",        new PlacedDef("sphere", "696969", 0f, true)},
        {"pond",        new PlacedDef("cylinder", "1E90FF", 0.4f, false)},
        {"bush",        new PlacedDef("sphere", "32CD32", 0f, true)},
        {"campfire",    new PlacedDef("cone", "FF4500", 1.8f, true)},
        {"cube",        new PlacedDef("box", "CCCCCC", 0f, true)},
        {"platform",    new PlacedDef("box", "808080", 0f, false)},
        {"wall",        new PlacedDef("box", "DCDCDC", 0f, true)},
        {"pillar",      new PlacedDef("cylinder", "F5F5F5", 0f, true)},
        {"fountain",    new PlacedDef("cylinder", "87CEEB", 0.6f, true)},
        {"portal_deco", new PlacedDef("cylinder", "9400D3", 1.6f, false)}
    };

    // 相対パスの model_url を解決するためのサーバーの起点
    public static string ServerOrigin = "";

    // 円錐（cone）の配置物で共有するメッシュ
    static Mesh _coneMesh;
    /// <summary>
    /// The mesh is built once and then shared by every placed cone, so changing it changes all of
    /// them.
    /// </summary>
    public static Mesh ConeMesh()
    {
        if (_coneMesh != null) return _coneMesh;
        const int seg = 16;
        var m = new Mesh();
        // Index 0 is the apex at y=0.5 and index 1 is the base centre at y=−0.5. Indices 2 to 17
        // are the rim at radius 0.5, so the cone fits the same unit box as Unity's other
        // primitives.
        var verts = new List<Vector3> { new Vector3(0, 0.5f, 0), new Vector3(0, -0.5f, 0) };
        for (int i = 0; i < seg; i++)
        {
            float a = i * Mathf.PI * 2f / seg;
            verts.Add(new Vector3(Mathf.Cos(a) * 0.5f, -0.5f, Mathf.Sin(a) * 0.5f));
        }
        var tris = new List<int>();
        for (int i = 0; i < seg; i++)
        {
            // The modulo closes the ring: for i=15, a=17 and b wraps to 2. Each segment adds one
            // side triangle and one base triangle with opposite winding, giving 32 triangles in
            // all.
            int a = 2 + i, b = 2 + (i + 1) % seg;
            tris.AddRange(new int[] { 0, b, a });
            tris.AddRange(new int[] { 1, a, b });
        }
        m.SetVertices(verts);
        m.SetTriangles(tris, 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        _coneMesh = m;
        return m;
    }

    /// <summary>
    /// Absolute http or https URLs pass through unchanged. Relative paths are joined to
    /// ServerOrigin with exactly one slash between them, whatever slashes either side carries. Null
    /// comes back for an empty URL, or for a relative one when ServerOrigin is empty, and
    /// BuildPlacedObject then builds a primitive.
    /// </summary>
    static string ResolveModelUrl(string modelUrl)
    {
        if (string.IsNullOrEmpty(modelUrl)) return null;
        if (modelUrl.StartsWith("http://") || modelUrl.StartsWith("https://")) return modelUrl;
        if (string.IsNullOrEmpty(ServerOrigin)) return null;
        return ServerOrigin.TrimEnd('/') + "/" + modelUrl.TrimStart('/');
    }

    // url → 読み込み済みテンプレート（マテリアル・UV 保持）・処理中タスク
    static readonly Dictionary<string, GameObject> _glbTemplates = new Dictionary<string, GameObject>();
    /// <summary>
    /// An entry exists only while its download runs. It is removed after success and after failure
    /// alike.
    /// </summary>
    static readonly Dictionary<string, System.Threading.Tasks.Task<GameObject>> _glbLoading = new Dictionary<string, System.Threading.Tasks.Task<GameObject>>();

    static async System.Threading.Tasks.Task<GameObject> GetGlbTemplate(string url)
    {
        // The cached != null test also rejects templates that Unity has destroyed, which makes the
        // URL load again.
        if (_glbTemplates.TryGetValue(url, out var cached) && cached != null) return cached;
        // Requests for a URL that is already loading wait on the same task instead of starting a
        // second download. Its failure was logged by the first caller, so here it gives null.
        if (_glbLoading.TryGetValue(url, out var inFlight))
        {
            try { return await inFlight; }
            catch (Exception) { return null; }
        }
        // Failures are not cached, so a later request for the same URL tries again.
        var task = MitamaAvatarManager.LoadGlbUrl(url, null);
        _glbLoading[url] = task;
        GameObject root = null;
        try { root = await task; }
        catch (Exception ex) { Debug.LogWarning($"[GLB] 配置物の読み込み失敗: {url} / {ex.Message}"); }
        _glbLoading.Remove(url);
        if (root == null) return null;
        // テンプレートは非表示のまま保持し、配置ごとに複製する
        root.name = "__GlbTemplate";
        root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(root);
        _glbTemplates[url] = root;
        return root;
    }

    /// <summary>
    /// async void: the caller returns at once, and the model appears under the holder once loading
    /// completes.
    /// </summary>
    static async void AttachGlbAsync(GameObject holder, string url)
    {
        var template = await GetGlbTemplate(url);
        // Unity's null check is also true for a holder destroyed while the load was pending, for
        // example by a rebuilt world, so nothing is attached to a dead object.
        if (holder == null) return;
        if (template == null)
        {
            // On failure a grey cube without a collider stands in, inheriting the holder's
            // position, rotation and scale.
            var ph = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(ph.GetComponent<Collider>());
            ph.transform.SetParent(holder.transform, false);
            ph.GetComponent<MeshRenderer>().material = Mat(Hex("999999"));
            return;
        }
        // The copy is activated and its local transform reset, so the holder's placement, rotation
        // and scale decide where it appears.
        var model = UnityEngine.Object.Instantiate(template, holder.transform);
        model.SetActive(true);
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.Euler(0, 180f, 0); // +Z 前向き規約
        model.transform.localScale = Vector3.one;
        AddMeshColliders(model);
    }

    // メッシュに沿った MeshCollider。メッシュが読み取り不可なら
    // 全体を囲む BoxCollider へフォールバックする
    static void AddMeshColliders(GameObject model)
    {
        // Inactive children are included. If at least one MeshCollider is added, the method stops
        // there, and unreadable parts then get no collider at all.
        bool any = false;
        foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
        {
            var m = mf.sharedMesh;
            if (m == null || !m.isReadable) continue;
            if (mf.GetComponent<Collider>() != null) continue;
            var mc = mf.gameObject.AddComponent<MeshCollider>();
            mc.sharedMesh = m;
            any = true;
        }
        if (any) return;
        var rends = model.GetComponentsInChildren<Renderer>(true);
        if (rends.Length == 0) return;
        // Starting from the first renderer's bounds, rather than an empty Bounds, keeps the world
        // origin out of the box.
        Bounds b = rends[0].bounds;
        foreach (var r in rends) b.Encapsulate(r.bounds);
        // The combined bounds are world-space. Converting them to the model's local space can flip
        // the signs of the size components, so their absolute values are used.
        var ls = model.transform.InverseTransformVector(b.size);
        var box = model.AddComponent<BoxCollider>();
        box.center = model.transform.InverseTransformPoint(b.center);
        box.size = new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));
        Debug.LogWarning("[GLB] メッシュが読み出し不可のため、配置物の当たり判定を箱で代用しました: " + model.name);
    }

    /// <summary>
    /// With a model_url the empty holder is returned at once and filled asynchronously. Otherwise a
    /// primitive or cone is built right away. JSON rotation values are radians.
    /// </summary>
    public static GameObject BuildPlacedObject(JToken o, Transform parent)
    {
        string typ = o["object_type"]?.ToString() ?? "";
        // The default entry is a grey, solid, non-glowing box.
        PlacedDef d = PlacedDefs.TryGetValue(typ, out var pd) ? pd : new PlacedDef("box", "CCCCCC");

        var pos = o["position"];
        var rot = o["rotation"];
        var sc = o["scale"];
        // A missing position gives the world origin. A missing scale gives 1 on each axis.
        var position = new Vector3(Jf(pos, "x"), Jf(pos, "y"), Jf(pos, "z"));
        var scale = new Vector3(Jf(sc, "x", 1), Jf(sc, "y", 1), Jf(sc, "z", 1));

        string modelUrl = ResolveModelUrl(o["model_url"]?.ToString());
        if (!string.IsNullOrEmpty(modelUrl))
        {
            var holder = new GameObject("Placed_" + (o["id"]?.ToString() ?? typ));
            holder.transform.SetParent(parent, false);
            holder.transform.position = position;
            // Radians are converted to degrees. Example: y=π/2 becomes 90°.
            holder.transform.rotation = Quaternion.Euler(
                Jf(rot, "x") * Mathf.Rad2Deg, Jf(rot, "y") * Mathf.Rad2Deg, Jf(rot, "z") * Mathf.Rad2Deg);
            holder.transform.localScale = scale;
            AttachGlbAsync(holder, modelUrl);
            return holder;
        }

        GameObject go;
        // The cone is not a primitive, so a collider is added only when the entry is solid.
        if (d.Geo == "cone")
        {
            // 円錐は共有メッシュで生成コストを抑える
            go = new GameObject();
            go.AddComponent<MeshFilter>().sharedMesh = ConeMesh();
            go.AddComponent<MeshRenderer>();
            if (d.Solid) go.AddComponent<BoxCollider>();
        }
        else
        {
            var prim = d.Geo == "sphere" ? PrimitiveType.Sphere
                     : d.Geo == "cylinder" ? PrimitiveType.Cylinder : PrimitiveType.Cube;
            go = GameObject.CreatePrimitive(prim);
            // The cylinder primitive is 2 units tall, so y is halved. Example: a scale.y of 1
            // becomes 0.5, giving a height of 1.
            if (d.Geo == "cylinder") scale = new Vector3(scale.x, scale.y * 0.5f, scale.z);
            // After halving, 2×scale.y is the requested height. Example: (3, 0.2, 3) becomes y
            // 0.1, and 0.2 < 3, so the capsule becomes a box.
            if (!d.Solid) UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            else if (d.Geo == "cylinder" && 2f * scale.y < Mathf.Max(scale.x, scale.z)) DegenerateCapsule(go);
        }
        go.name = "Placed_" + (o["id"]?.ToString() ?? typ);
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.transform.rotation = Quaternion.Euler(
            Jf(rot, "x") * Mathf.Rad2Deg, Jf(rot, "y") * Mathf.Rad2Deg, Jf(rot, "z") * Mathf.Rad2Deg);
        go.transform.localScale = scale;

        // Glowing types get a black base with emission. Others get a plain lit colour.
        var mat = d.GlowPower > 0 ? Emissive(Hex(d.Col), d.GlowPower) : Mat(Hex(d.Col));
        if (d.Geo == "cone") mat.SetFloat("_Cull", 0f); // 裏面も描く
        // The cone has the MeshRenderer added above, and primitives come with one.
        go.GetComponent<MeshRenderer>().material = mat;
        return go;
    }

    /// <summary>
    /// A missing parent token or key gives def, and so does a value that cannot convert. Example:
    /// {"x":"abc"} with def 0 gives 0.
    /// </summary>
    static float Jf(JToken t, string key, float def = 0f)
    {
        var v = t != null ? t[key] : null;
        if (v == null) return def;
        // 欠損・型不正は既定値に落とす
        try { return v.Value<float>(); }
        catch { return def; }
    }

    /// <summary>
    /// Passing −1 keeps the base material's own smoothness.
    /// </summary>
    static Material Mat(Color c) { return Mat(c, -1f, 0f); }

    // LitBase.mat を土台にする。見つからなければ URP/Lit → Standard の順に退避する。
    // smoothness<0 は土台の既定値のままにする。
    static Material _litBase;
    /// <summary>
    /// The base material is loaded once and copied for each call. Without it, each call searches
    /// URP Lit, then Standard, then an internal shader, and builds from the first one found.
    /// Metallic is written only when above 0.
    /// </summary>
    static Material Mat(Color c, float smoothness, float metallic = 0f)
    {
        if (_litBase == null) _litBase = Resources.Load<Material>("BuildShaders/LitBase");
        Material m;
        if (_litBase != null) m = new Material(_litBase);
        else
        {
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = Shader.Find("Standard");
            if (sh == null) sh = Shader.Find("Hidden/Internal-Colored");
            m = new Material(sh);
        }
        m.color = c;
        if (smoothness >= 0f) m.SetFloat("_Smoothness", smoothness);
        if (metallic > 0f) m.SetFloat("_Metallic", metallic);
        return m;
    }

    static Material _litEmissiveBase;
    /// <summary>
    /// Emission is c×intensity, and the multiply scales alpha too. Values above 1 are HDR. Example:
    /// a channel of 0.9 at 1.6 becomes 1.44, above the forest's bloom threshold of 0.9.
    /// </summary>
    static Material Emissive(Color c, float intensity)
    {
        if (_litEmissiveBase == null) _litEmissiveBase = Resources.Load<Material>("BuildShaders/LitEmissive");
        if (_litEmissiveBase != null)
        {
            // 配色（base=black・emission=color*intensity）はここで決める
            var m = new Material(_litEmissiveBase) { color = Color.black };
            m.SetColor("_EmissionColor", c * intensity);
            return m;
        }
        // The fallback needs the _EMISSION keyword enabled for Lit or Standard shaders to use the
        // emission colour.
        var m2 = Mat(Color.black);
        m2.EnableKeyword("_EMISSION");
        m2.SetColor("_EmissionColor", c * intensity);
        return m2;
    }
    /// <summary>
    /// The string must begin with six hex digits, with no leading "#"; later characters are ignored
    /// and alpha is always 1. Example: "FF8000" gives (1, ≈0.502, 0).
    /// </summary>
    static Color Hex(string hex)
    {
        int r = int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
        int g = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
        int b = int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
        return new Color(r / 255f, g / 255f, b / 255f);
    }
}
