/*
 * Tests the parts that need no server: the procedural humanoid and its accessories, the ember
 * effect, world themes, stages, portals, mood and placed objects, and the animators on built rigs
 * and on a VRM made in memory. It also covers the onboarding guide and the stored aid. Frames are
 * treated as 1/60 s: Walk moves speed/60 per frame and emote lengths are converted at 60 frames
 * per second. Stage scenes are registered by name with a builder that makes one root object, so
 * whether a stage is shown can be read from that root's active flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UniVRM10;
using Xunit;
using Object = UnityEngine.Object;

public class OfflineJobTests
{
    /// <summary>
    /// The index of each stage is the stage number used in WorldThemesUseTheirStageAndGroundRule.
    /// </summary>
    static readonly string[] Stages = { "EnvironmentResort", "EnvironmentCity", "EnvironmentFuture", "EnvironmentMuseum" };
    /// <summary>
    /// This order fixes the node indices in LoadVrm: hips is node 0 and the other bones are nodes 1
    /// to 4.
    /// </summary>
    static readonly string[] VrmBones = { "hips", "leftUpperLeg", "rightUpperLeg", "leftUpperArm", "rightUpperArm" };

    static Transform Find(GameObject root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>
    /// The local rotation's angle from identity is 2·acos(|w|); for example, 90 degrees about x has
    /// w ≈ 0.7071, giving acos 45 and 90 degrees.
    /// </summary>
    static float Deg(Transform t) => 2f * (float)Math.Acos(Math.Min(1f, Math.Abs(t.localRotation.w))) * Mathf.Rad2Deg;

    static void Walk(GameObject holder, float speed, int frames, Action each = null)
    {
        for (int i = 0; i < frames; i++)
        {
            // Speed is in units per second, so 3 moves 0.05 per frame, as in the server-side
            // tests.
            holder.transform.position += Vector3.forward * (speed / 60f);
            PlayerLoop.Frame();
            each?.Invoke();
        }
    }

    static void RegisterStages()
    {
        // The foreach variable is fresh on every pass, so each builder names its root after its
        // own stage.
        foreach (var n in Stages) SceneManager.AddToBuildSettings(n, () => new GameObject(n));
    }

    static bool StageShown(string name) => SceneManager.GetSceneByName(name).GetRootGameObjects()[0].activeSelf;

    static GameObject Place(string json) => WorldBuilder.BuildPlacedObject(JObject.Parse(json), null);

    static Material Mat(GameObject g) => g.GetComponent<Renderer>().material;

    static GameObject World(string theme) => WorldBuilder.Build(theme, null, null, out _);

    static GameObject Humanoid(out MitamaGlbAnimator anim)
    {
        var model = HumanoidBuilder.Build(new HumanoidBuilder.HumanoidConfig());
        var holder = new GameObject("Agent");
        model.transform.SetParent(holder.transform, false);
        // The model is turned 180 degrees inside the holder before Setup.
        model.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        anim = holder.AddComponent<MitamaGlbAnimator>();
        anim.Setup(model);
        return holder;
    }

    static GameObject BirdRig(params string[] names)
    {
        var model = new GameObject("bird");
        // An "eye" child is always added, with a three-vertex mesh carrying a "blink" shape, so
        // the bird always has something to blink.
        foreach (var n in names.Append("eye")) new GameObject(n).transform.SetParent(model.transform, false);
        var mesh = new Mesh { vertices = new Vector3[3] };
        mesh.AddBlendShapeFrame("blink", 100f, new Vector3[3], null, null);
        Find(model, "eye").gameObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
        return model;
    }

    // A node-only GLB; with bones it carries a VRMC_vrm humanoid map of those nodes.
    static GameObject LoadVrm(params string[] bones)
    {
        // Each bone maps to its node index, for example 'hips':{'node':0}; single quotes are
        // swapped for double quotes after the JSON is built.
        var map = string.Join(",", bones.Select(b => $"'{b}':{{'node':{Array.IndexOf(VrmBones, b)}}}"));
        // With no bones the VRMC_vrm extension is left out, and the file becomes a plain GLB.
        var ext = bones.Length > 0 ? ",'extensions':{'VRMC_vrm':{'humanoid':{'humanBones':{" + map + "}}}}" : "";
        var json = ("{'asset':{'version':'2.0'},'scene':0,'scenes':[{'nodes':[0]}],'nodes':[{'name':'hips','children':[1,2,3,4]}"
            + string.Concat(VrmBones.Skip(1).Select(b => $",{{'name':'{b}'}}")) + "]" + ext + "}").Replace('\'', '"');
        // The JSON is padded with spaces to a multiple of 4 bytes; a length of 201 becomes
        // (201+3)/4*4 = 204.
        var body = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The five 4-byte header words are written before the body; 20 in the total length is
        // those 20 bytes.
        foreach (var u in new uint[] { 0x46546C67u, 2u, (uint)(20 + body.Length), (uint)body.Length, 0x4E4F534Au }) w.Write(u);
        w.Write(body);
        return Engine.Wait(MitamaAvatarManager.LoadVrmBytes(ms.ToArray()));
    }

    static VrmHumanoidAnimator AnimateVrm(GameObject vrm)
    {
        var player = new GameObject("Player");
        vrm.transform.SetParent(player.transform, false);
        var anim = player.AddComponent<VrmHumanoidAnimator>();
        anim.Setup(vrm.GetComponent<Vrm10Instance>());
        return anim;
    }

    static string Show()
    {
        PlayerLoop.Frame();
        return HostInput.ScreenText();
    }

    [Fact] // Bone rig, soles at y = 0, no colliders left.
    public void HumanoidBuildsBonedModelStandingOnGround()
    {
        Engine.Reset();
        var m = HumanoidBuilder.Build(new HumanoidBuilder.HumanoidConfig());
        PlayerLoop.Frame();
        foreach (var b in "hips spine chest neck head shoulder_L elbow_L hand_L shoulder_R elbow_R hand_R hip_L knee_L foot_L hip_R knee_R foot_R".Split(' '))
            Assert.NotNull(Find(m, b));
        // The lowest renderer bound is 0 to four places, so the soles rest on y = 0.
        Assert.Equal(0f, m.GetComponentsInChildren<Renderer>().Min(r => r.bounds.min.y), 4);
        Assert.Empty(m.GetComponentsInChildren<Collider>());
    }

    [Fact] // Girl hip box; own parts per hair style, unknown style is short.
    public void HumanoidGirlAndHairStylesVaryParts()
    {
        Engine.Reset();
        Func<int, bool, GameObject> build = (s, g) =>
            HumanoidBuilder.Build(new HumanoidBuilder.HumanoidConfig { HairStyle = s, IsGirl = g });
        Func<GameObject, string> head = m =>
            string.Join(";", Find(m, "head").Cast<Transform>().Select(t => t.localScale + "" + t.localRotation));
        // The girl build adds one extra child under hips.
        Assert.Equal(Find(build(0, false), "hips").childCount + 1, Find(build(0, true), "hips").childCount);
        var styles = new[] { 0, 1, 2, 3 }.Select(s => build(s, true)).ToArray();
        // Styles 0 and 1 give 5 head children, and styles 2 and 3 give 6.
        Assert.Equal(new[] { 5, 5, 6, 6 }, styles.Select(m => Find(m, "head").childCount));
        // Each head signature joins its children's scales and rotations, so four distinct strings
        // mean four different hair shapes, and style 9 matches style 0.
        Assert.Equal(4, styles.Select(head).Distinct().Count());
        Assert.Equal(head(styles[0]), head(build(9, true)));
    }

    [Fact] // Each slot builds; a later Apply replaces, null empties.
    public void AccessoriesBuildEachSlotReplaceAndClear()
    {
        Engine.Reset();
        var m = HumanoidBuilder.Build(new HumanoidBuilder.HumanoidConfig()).transform;
        // Only direct children named Accessories are counted, so Single also proves that Apply
        // never leaves a second host.
        Func<Transform[]> hosts = () => m.Cast<Transform>().Where(t => t.name == "Accessories").ToArray();
        AccessoryBuilder.Apply(m, JObject.Parse(
            "{'head_accessory':'hat_crown','face_accessory':'glasses','back_accessory':'wings_angel','effect':'flame'}"));
        // Object.Destroy takes effect at the end of a frame, so a frame runs before children are
        // counted.
        PlayerLoop.Frame();
        // The total of 11 is the sum of the parts from the four slots.
        Assert.Equal(5 + 3 + 2 + 1, hosts().Single().childCount);
        Assert.Empty(hosts()[0].GetComponentsInChildren<Collider>());
        AccessoryBuilder.Apply(m, JObject.Parse("{'head_accessory':'beret','effect':'aura'}"));
        PlayerLoop.Frame();
        // The later Apply removes all earlier parts; only one part remains from the new set.
        Assert.Equal(1, hosts().Single().childCount);
        AccessoryBuilder.Apply(m, null);
        PlayerLoop.Frame();
        Assert.Equal(0, hosts().Single().childCount);
    }

    [Fact] // Embers drift up and shrink; gone after 1.8 s.
    public void EmberBurstDriftsUpAndVanishes()
    {
        Engine.Reset();
        EmberBurst.Play(new Vector3(1f, 2f, 3f));
        PlayerLoop.RunFrames(60);
        var burst = Object.FindObjectsOfType<EmberBurst>().Single();
        // After 60 frames the burst sits where it was played with 16 embers.
        Assert.Equal((new Vector3(1f, 2f, 3f), 16), (burst.transform.position, burst.transform.childCount));
        // Every ember has risen above 1.5 and shrunk below 0.06 in x.
        Assert.All(burst.transform.Cast<Transform>(), t => Assert.True(t.localPosition.y > 1.5f && t.localScale.x < 0.06f));
        PlayerLoop.RunFrames(42);
        // After 102 frames (1.7 s) the burst still exists; 10 more frames (about 1.87 s) pass the
        // 1.8 s mark, and Unity's == null reports the destroyed object.
        Assert.True(burst != null);
        PlayerLoop.RunFrames(10);
        Assert.True(burst == null);
    }

    [Fact] // Each theme shows only its stage; stageless themes get a Ground.
    public void WorldThemesUseTheirStageAndGroundRule()
    {
        Engine.Reset();
        RegisterStages();
        GameObject root = null;
        // A stage of -1 means the theme has no stage and must build a Ground instead.
        var themes = new[] { ("default", 0), ("city", 1), ("cyber", 2), ("museum", 3), ("forest", -1), ("japanese", -1) };
        foreach (var (theme, stage) in themes)
        {
            // The previous root is destroyed so its Ground cannot be found under the next one.
            if (root != null) Object.Destroy(root);
            root = World(theme);
            PlayerLoop.Frame();
            Assert.Equal(stage < 0, root.transform.Find("Ground") != null);
            for (int i = 0; i < Stages.Length; i++)
                if (i <= stage || stage < 0) Assert.Equal(i == stage, StageShown(Stages[i]));
        }
    }

    [Fact] // Portals face the centre, museum ones frameless; infos match.
    public void WorldPortalsAndTheirInfos()
    {
        Engine.Reset();
        // The second portal has no name and no x, so its name falls back to target_world and x to
        // 0.
        var portals = JArray.Parse("[{'target_world':'lobby','name':'ロビー','x':20,'z':0},{'target_world':'museum','z':-20}]");
        var root = WorldBuilder.Build("forest", portals, null, out var infos);
        Assert.Equal(new Vector3(20f, 0f, 0f), infos[0].Position);
        Assert.Equal(("lobby", "ロビー"), (infos[0].TargetWorld, infos[0].Name));
        Assert.Equal(("museum", "museum"), (infos[1].TargetWorld, infos[1].Name));
        var lobby = root.transform.Find("Portal_lobby");
        // The lobby portal at (20,0,0) faces -x, toward the centre at the origin.
        Assert.True(Vector3.Distance(-Vector3.right, lobby.forward) < 1e-4f);
        // The lobby portal has 6 children and the museum one 3, since the museum portal has no
        // frame.
        Assert.Equal((6, 3), (lobby.childCount, root.transform.Find("Portal_museum").childCount));
    }

    [Fact] // ApplyMood: sun from the hour, fog from the sky.
    public void WorldMoodSetsSunAndFog()
    {
        Engine.Reset();
        var root = World("forest");
        WorldBuilder.ApplyMood(root, "overcast", "night");
        var sun = root.transform.Find("Sun");
        // Night sets the sun to intensity 0.45 and rotation (28,-140,0), and overcast sets fog
        // from 25 to 120.
        Assert.Equal(0.45f, sun.GetComponent<Light>().intensity);
        Assert.True(sun.rotation == Quaternion.Euler(28f, -140f, 0f));
        Assert.Equal((25f, 120f), (RenderSettings.fogStartDistance, RenderSettings.fogEndDistance));
    }

    [Fact] // Box, cone, cylinder and unknown type: shape, collider, colour.
    public void WorldPlacedObjectPerGeometry()
    {
        Engine.Reset();
        var box = Place("{'id':'sofa1','object_type':'sofa','position':{'x':9,'y':0.4,'z':2},'scale':{'x':2,'y':1,'z':1}}");
        // The cone's y of 0.75 is half its 1.5 height, and its bounds start at 0, so the base sits
        // on the ground.
        var cone = Place("{'object_type':'plant','position':{'y':0.75},'scale':{'x':1,'y':1.5,'z':1}}");
        var cyl = Place("{'object_type':'statue','position':{'y':1},'scale':{'x':0.8,'y':2,'z':0.8}}");
        var odd = Place("{'object_type':'spaceship'}");
        PlayerLoop.Frame();
        Assert.Equal(("Placed_sofa1", new Vector3(9f, 0.4f, 2f)), (box.name, box.transform.position));
        Assert.Equal(WorldBuilder.FromHex("4169E1"), Mat(box).color);
        Assert.NotNull(box.GetComponent<BoxCollider>());
        Assert.Same(WorldBuilder.ConeMesh(), cone.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal(0f, cone.GetComponent<Renderer>().bounds.min.y, 4);
        // A _Cull value of 0 turns face culling off, so both sides of the cone draw.
        Assert.Equal(0f, Mat(cone).GetFloat("_Cull"));
        // With a y scale of 2 the cylinder ends up exactly 2 tall.
        Assert.Equal(2f, cyl.GetComponent<Renderer>().bounds.size.y, 4);
        Assert.NotNull(cyl.GetComponent<CapsuleCollider>());
        // An unknown type falls back to a unit cube in colour CCCCCC.
        Assert.Equal(("Cube", Vector3.one), (odd.GetComponent<MeshFilter>().sharedMesh.name, odd.transform.localScale));
        Assert.Equal(WorldBuilder.FromHex("CCCCCC"), Mat(odd).color);
    }

    [Fact] // A stage arriving after Build is hidden by TickStage.
    public void WorldTickStageHidesLateStage()
    {
        Engine.Reset();
        RegisterStages();
        World("city");
        PlayerLoop.Frame();
        SceneManager.LoadScene("EnvironmentMuseum", LoadSceneMode.Additive);
        PlayerLoop.Frame();
        // TickStage is called by hand after the late scene load, and it hides the stage that does
        // not belong to the city theme.
        WorldBuilder.TickStage();
        Assert.False(StageShown("EnvironmentMuseum"));
        Assert.True(StageShown("EnvironmentCity"));
    }

    [Fact] // Null theme, SuppressGround both ways, ApplyMood empty/unknown/null.
    public void WorldBuildAndMoodBranches()
    {
        Engine.Reset();
        // A null theme builds the default world.
        Assert.Equal("World_default", World(null).name);
        try
        {
            WorldBuilder.SuppressGround = false;
            Assert.NotNull(World("city").transform.Find("Ground"));
            WorldBuilder.SuppressGround = true;
            Assert.Null(World("forest").transform.Find("Ground"));
        }
        finally { WorldBuilder.SuppressGround = null; }
        var root = World("forest");
        var sun = root.transform.Find("Sun");
        WorldBuilder.ApplyMood(root, "", null);
        // An empty sky and a null hour fall back to intensity 0.65 and fog starting at 8.
        Assert.Equal((0.65f, 8f), (sun.GetComponent<Light>().intensity, RenderSettings.fogStartDistance));
        WorldBuilder.ApplyMood(root, "storm", "noon");
        Assert.Equal((1.25f, 190f), (sun.GetComponent<Light>().intensity, RenderSettings.fogEndDistance));
        Assert.True(sun.rotation == Quaternion.Euler(50f, -30f, 0f));
        // A null root must not throw.
        WorldBuilder.ApplyMood(null, "dusk", "evening");
    }

    [Fact] // Radians, colliders, glow, bad values, relative URL.
    public void WorldPlacedObjectRules()
    {
        Engine.Reset();
        WorldBuilder.ServerOrigin = "";
        // Rotation is in radians, so 1.570796 ≈ π/2 gives 90 degrees; the non-numeric x falls back
        // to 0.
        var chair = Place("{'object_type':'chair','rotation':{'y':1.570796},'position':{'x':'far','z':2}}");
        var rug = Place("{'object_type':'rug'}");
        var fountain = Place("{'object_type':'fountain','scale':{'x':3,'y':0.6,'z':3}}");
        var url = Place("{'object_type':'lantern','model_url':'/models/lantern.glb'}");
        PlayerLoop.Frame();
        Assert.Equal(90f, chair.transform.eulerAngles.y, 2);
        Assert.Equal(new Vector3(0f, 0f, 2f), chair.transform.position);
        Assert.Null(rug.GetComponent<Collider>());
        Assert.IsType<BoxCollider>(fountain.GetComponent<Collider>());
        // The emission colour is the object's colour scaled by 0.6.
        Assert.Equal(WorldBuilder.FromHex("87CEEB") * 0.6f, Mat(fountain).GetColor("_EmissionColor"));
        // With an empty origin the relative model URL is not loaded, and a primitive mesh is built
        // instead.
        Assert.NotNull(url.GetComponent<MeshFilter>());
    }

    [Fact] // Walking swings legs in opposite phase; stopping fades it.
    public void MitamaWalkingSwingsLegs()
    {
        Engine.Reset();
        var holder = Humanoid(out _);
        Transform l = Find(holder, "hip_L"), r = Find(holder, "hip_R");
        float max = 0f;
        Walk(holder, 3f, 60, () => max = Mathf.Max(max, Deg(l)));
        Assert.True(max > 15f);
        // The two thighs have x rotations of opposite sign, so the legs swing in opposite phase.
        Assert.True(l.localRotation.x * r.localRotation.x < 0f);
        PlayerLoop.RunFrames(120);
        // After 120 still frames the swing has faded below 1 degree.
        Assert.True(Deg(l) < 1f);
    }

    [Fact] // Each emote lasts its duration; an unknown one poses nothing.
    public void MitamaEmotesLastTheirDurations()
    {
        Engine.Reset();
        var holder = Humanoid(out var anim);
        Func<bool> posed = () => Deg(Find(holder, "shoulder_R")) > 1f || Deg(Find(holder, "hip_L")) > 1f;
        foreach (var (type, secs) in new[] { ("wave", 2.6f), ("dance", 4f), ("sit", 8f), ("jump", 0.7f) })
        {
            anim.PlayEmote(type);
            // The test runs to 0.1 s before the end, so for the wave that is round(2.5·60) = 150
            // frames, and then 12 more frames (0.2 s) must clear the pose.
            PlayerLoop.RunFrames((int)Math.Round((secs - 0.1f) * 60));
            Assert.True(posed(), type);
            PlayerLoop.RunFrames(12);
            Assert.False(posed(), type);
        }
        anim.PlayEmote("bow");
        PlayerLoop.RunFrames(20);
        // An unknown emote poses neither the shoulder nor the hip.
        Assert.False(posed());
    }

    [Fact] // Mirrored wings, feet swing only when moving, blinks.
    public void BirdFlapsStepsAndBlinks()
    {
        Engine.Reset();
        var model = BirdRig("body", "head", "wing_L", "wing_R", "foot_L", "foot_R");
        var holder = new GameObject("Player");
        model.transform.SetParent(holder.transform, false);
        Assert.True(holder.AddComponent<BirdGlbAnimator>().Setup(model));
        var eye = Find(model, "eye").GetComponent<SkinnedMeshRenderer>();
        float blink = 0f;
        // With a speed of 0 the bird stands for 6 s, long enough for a blink above weight 50.
        Walk(holder, 0f, 360, () => blink = Mathf.Max(blink, eye.GetBlendShapeWeight(0)));
        Assert.True(blink > 50f);
        Assert.Equal(0f, Deg(Find(model, "foot_L")), 3);
        // The right wing's z rotation is the negative of the left's, so the flap is mirrored.
        Assert.Equal(-Find(model, "wing_L").localRotation.z, Find(model, "wing_R").localRotation.z, 5);
        float feet = 0f, wings = 0f;
        Transform foot = Find(model, "foot_L"), wing = Find(model, "wing_L");
        // Only while moving do the feet pass 5 degrees and the wings 15 degrees.
        Walk(holder, 5f, 60, () => { feet = Mathf.Max(feet, Deg(foot)); wings = Mathf.Max(wings, Deg(wing)); });
        Assert.True(feet > 5f && wings > 15f);
    }

    [Fact] // Loaded VRM lowers its arms and swings thighs when walking.
    public void VrmAnimatorLowersArmsAndWalks()
    {
        Engine.Reset();
        var vrm = LoadVrm(VrmBones);
        var anim = AnimateVrm(vrm);
        PlayerLoop.RunFrames(10);
        Transform la = Find(vrm, "leftUpperArm"), ra = Find(vrm, "rightUpperArm"), ll = Find(vrm, "leftUpperLeg");
        // The upper arm has been lowered by about 72 degrees, and the arms' z rotations have
        // opposite signs.
        Assert.InRange(Deg(la), 68f, 76f);
        Assert.True(la.localRotation.z * ra.localRotation.z < 0f);
        float max = 0f;
        Walk(anim.gameObject, 3f, 60, () => max = Mathf.Max(max, Deg(ll)));
        Assert.True(max > 10f);
    }

    [Fact] // Missing bones disable the animators; non-VRM bytes load as null.
    public void AnimatorsDisableWhenBonesMissing()
    {
        Engine.Reset();
        var holder = Humanoid(out var mitama);
        Assert.True(mitama.enabled);
        Find(holder, "hip_R").name = "thigh_R";
        // The same model run through Setup again after a rename must disable an animator that was
        // enabled.
        mitama.Setup(holder.transform.GetChild(0).gameObject);
        Assert.False(mitama.enabled);
        Func<GameObject, bool> bird = rig => new GameObject("b").AddComponent<BirdGlbAnimator>().Setup(rig);
        // Without a body Setup fails; without a wing it fails too, and one wing is enough.
        Assert.False(bird(BirdRig("head", "wing_L", "wing_R")));
        Assert.False(bird(BirdRig("body", "head", "foot_L")));
        Assert.True(bird(BirdRig("body", "wing_R")));
        // Take(4) drops rightUpperArm, and the missing bone disables the VRM animator.
        Assert.False(AnimateVrm(LoadVrm(VrmBones.Take(4).ToArray())).enabled);
        // No bones means no VRMC_vrm extension, so the file is not a VRM.
        Assert.Null(LoadVrm());
        Assert.Null(Engine.Wait(MitamaAvatarManager.LoadVrmBytes(new byte[] { 1, 2, 3 })));
    }

    [Fact] // Fault: walking off must end a sit emote within 0.3 s.
    public void SitEndsWhenWalkingStarts()
    {
        Engine.Reset();
        var holder = Humanoid(out var mitama);
        var vrm = LoadVrm(VrmBones);
        var vrmAnim = AnimateVrm(vrm);
        mitama.PlayEmote("sit");
        vrmAnim.PlayEmote("sit");
        PlayerLoop.RunFrames(30);
        // After 30 frames both rigs are seated, with thighs past 80 degrees.
        Assert.True(Deg(Find(holder, "hip_L")) > 80f && Deg(Find(vrm, "leftUpperLeg")) > 80f);
        var both = new GameObject("pair");
        // worldPositionStays true keeps both holders where they are, so moving the pair moves both
        // rigs.
        holder.transform.SetParent(both.transform, true);
        vrmAnim.transform.SetParent(both.transform, true);
        Walk(both, 3f, 60);
        Assert.True(Deg(Find(holder, "hip_L")) < 45f, "mitama still sitting");
        Assert.True(Deg(Find(vrm, "leftUpperLeg")) < 45f, "vrm still sitting");
    }

    [Fact] // Marks tick items, advance after 1.1 s, state survives reload.
    public void GuideMarksAdvancesAndPersists()
    {
        Engine.Reset();
        var guide = new OnboardingGuide();
        // GuiProbe calls the guide's draw every frame, and Show runs one frame before reading the
        // screen text.
        new GameObject("gui").AddComponent<GuiProbe>().Draw = () => guide.Draw(false);
        guide.Tick(0.02f, false);
        guide.Mark("move.fwd");
        // One marked movement key ticks its item, shown by the filled bullet, while the step stays
        // 1 of 6.
        Assert.Contains("（1 / 6）", Show());
        Assert.Contains("● W / ↑", HostInput.ScreenText());
        foreach (var id in new[] { "move.back", "move.left", "move.right" }) guide.Mark(id);
        guide.Tick(1f, false);
        // All four movement marks are done, but after 1.0 s the step has not advanced; the 0.2 s
        // more passes the 1.1 s wait.
        Assert.Contains("（1 / 6）", Show());
        guide.Tick(0.2f, false);
        Assert.Contains("（2 / 6）", Show());
        guide.Mark("look.turn");
        // Reassigning FilePath and building a new guide checks that the step and the marked item
        // come back from the stored prefs.
        PlayerPrefs.FilePath = PlayerPrefs.FilePath;
        guide = new OnboardingGuide();
        Assert.Contains("（2 / 6）", Show());
        Assert.Contains("● 画面をクリック", HostInput.ScreenText());
    }

    [Fact] // Login-only steps and items count only when logged in.
    public void GuideLoginOnlyStepsAndItems()
    {
        Engine.Reset();
        var guide = new OnboardingGuide();
        bool auth = true;
        new GameObject("gui").AddComponent<GuiProbe>().Draw = () => guide.Draw(auth);
        // Logged in, there are 7 steps; five skips reach step 6.
        Assert.Contains("（1 / 7）", Show());
        for (int i = 0; i < 5; i++)
        {
            HostInput.Click("スキップ");
            PlayerLoop.Frame();
        }
        Assert.Contains("（6 / 7）", Show());
        auth = false;
        guide.Tick(0.02f, false);
        // Logging out drops the login-only step, so step 6 becomes the last of 6 and the shop item
        // is hidden.
        Assert.Contains("（6 / 6）", Show());
        Assert.DoesNotContain("ショップ", HostInput.ScreenText());
        guide.Mark("town.bulletin");
        guide.Mark("town.emote");
        auth = true;
        guide.Tick(1.2f, true);
        // Back in, the shop item is shown unticked, so the step does not complete on the other two
        // marks alone.
        Assert.Contains("○ 「ショップ/装備」", Show());
        auth = false;
        guide.Tick(1.2f, false);
        // Logged out, the marked items complete the guide, and the finish text adds a hint to log
        // in.
        Assert.Contains("ひととおり終わりました", Show());
        Assert.Contains("ログインすると", HostInput.ScreenText());
    }

    [Fact] // The aid is made once and kept; SaveAid replaces it.
    public void AidCreatedOnceAndReplacedBySaveAid()
    {
        Engine.Reset();
        var aid = MitamaAvatarManager.GetOrCreateAid();
        // A new aid is "mm_" followed by 12 lowercase hex characters.
        Assert.Matches("^mm_[0-9a-f]{12}$", aid);
        PlayerPrefs.FilePath = PlayerPrefs.FilePath;
        Assert.Equal(aid, MitamaAvatarManager.GetOrCreateAid());
        MitamaAvatarManager.SaveAid("mm_fromlogin01");
        PlayerPrefs.FilePath = PlayerPrefs.FilePath;
        // After SaveAid, the reloaded value is the saved aid, not a new one.
        Assert.Equal("mm_fromlogin01", MitamaAvatarManager.GetOrCreateAid());
    }
}
