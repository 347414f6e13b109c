/*
 * Tests avatar and model loading against a shared test server. They cover fetching bytes from URLs
 * or local files, loading VRM and GLB rigs, the animators that drive those rigs frame by frame,
 * and placed world objects whose GLB models arrive asynchronously. Each test starts with
 * Engine.Reset, loads through MitamaAvatarManager or WorldBuilder, parents the model under a
 * holder, and then advances PlayerLoop frames while it probes bone rotations or blend-shape
 * weights. Helpers at the end find bones and morphs by name, measure the angle between two
 * rotations, and serve a local HTTP endpoint that counts requests per path.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The class fixture gives every test in this class the same running server, so _url is the same
/// base for all of them.
/// </summary>
public class ModelJobTests : IClassFixture<ServerFixture>
{
    private readonly string _url;

    public ModelJobTests(ServerFixture server)
    {
        _url = server.Url;
    }

    // The sakura preset loads as a VRM whose animator waves the arm on an emote and swings the legs when moving.
    [Fact]
    public void VrmPresetDrivesHumanoidAnimator()
    {
        Engine.Reset();
        // FetchBytes and LoadVrmBytes are chained: the raw file comes from the server and is then
        // parsed into a VRM object, which is null when parsing fails.
        var bytes = Engine.Wait(MitamaAvatarManager.FetchBytes(_url + "/avatars/sakura.vrm"));
        var vrm = Engine.Wait(MitamaAvatarManager.LoadVrmBytes(bytes));
        var holder = Holder(vrm);
        var anim = holder.AddComponent<VrmHumanoidAnimator>();
        anim.Setup(vrm.GetComponent<UniVRM10.Vrm10Instance>());
        Transform leg = Bone(vrm, "leftUpperLeg"), arm = Bone(vrm, "rightUpperArm");
        var legRest = leg.localRotation;
        // The animator lowers the arms from their loaded pose in its first frames (see
        // VrmAnimatorLowersArmsAndWalks), so the arm baseline is taken after ten frames while the
        // leg baseline is the loaded rest pose.
        PlayerLoop.RunFrames(10);
        var armIdle = arm.localRotation;
        anim.PlayEmote("wave");
        // A step of 0 keeps the holder still, so only the emote can move the arm; the peak over 30
        // frames must pass 60 degrees.
        Assert.True(Track(holder, 30, 0f, () => Deg(arm.localRotation, armIdle)) > 60f);
        PlayerLoop.RunFrames(150);
        // After 180 frames in all the wave has ended and the arm is back within 5 degrees of idle;
        // the leg stayed still because the holder never moved.
        Assert.True(Deg(arm.localRotation, armIdle) < 5f);
        Assert.True(Deg(leg.localRotation, legRest) < 0.5f);
        // Moving 0.05 per frame reads as walking, and the thigh must swing more than 10 degrees
        // from rest.
        Assert.True(Track(holder, 60, 0.05f, () => Deg(leg.localRotation, legRest)) > 10f);
    }

    // Non-VRM bytes and failed fetches give null; a local file is read; Setup without an instance disables the animator.
    [Fact]
    public void NonVrmSourcesGiveNull()
    {
        Engine.Reset();
        var bird = Engine.Wait(MitamaAvatarManager.FetchBytes(_url + "/avatars/kotori.glb"));
        // The bird file is a plain GLB with no VRM data, so it loads as null, just as the four
        // arbitrary bytes on the next line do.
        Assert.Null(Engine.Wait(MitamaAvatarManager.LoadVrmBytes(bird)));
        Assert.Null(Engine.Wait(MitamaAvatarManager.LoadVrmBytes(new byte[] { 1, 2, 3, 4 })));
        Assert.Null(Engine.Wait(MitamaAvatarManager.FetchBytes(_url + "/avatars/missing.vrm")));
        Assert.Null(Engine.Wait(MitamaAvatarManager.FetchBytes("  ")));
        // A fresh GUID name gives a path that does not exist yet, so the first fetch must give
        // null.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".glb");
        Assert.Null(Engine.Wait(MitamaAvatarManager.FetchBytes(path)));
        File.WriteAllBytes(path, bird);
        // The surrounding spaces are trimmed before the path is read, and the bytes come back
        // unchanged.
        Assert.Equal(bird, Engine.Wait(MitamaAvatarManager.FetchBytes(" " + path + " ")));
        File.Delete(path);
        var anim = new GameObject("h").AddComponent<VrmHumanoidAnimator>();
        // Setup with a null instance switches the component off instead of throwing.
        anim.Setup(null);
        Assert.False(anim.enabled);
    }

    // The summoned rig walks, talks, blinks and shows joy only while an emote plays.
    [Fact]
    public void SummonedRigAnimatesWithMorphs()
    {
        Engine.Reset();
        var mb = MitamaAvatarManager.MitamaBase(_url);
        var aid = MitamaAvatarManager.GetOrCreateAid();
        // EnsureAvatar registers the aid first; without it the avatar GLB cannot be fetched
        // (NetworkJobTests checks this directly).
        Engine.Wait(MitamaAvatarManager.EnsureAvatar(mb, aid));
        var rig = Engine.Wait(MitamaAvatarManager.LoadAvatar(mb, aid, null));
        var holder = Holder(rig);
        var anim = holder.AddComponent<MitamaGlbAnimator>();
        anim.Setup(rig);
        // With no talk and no emote, both morphs stay at exactly 0 for 30 frames, and Track's
        // floor of 0 makes the equality exact.
        Assert.Equal(0f, Track(holder, 30, 0f, () => Morph(rig, "aa") + Morph(rig, "joy")));
        anim.PlayTalk();
        Assert.True(Track(holder, 60, 0f, () => Morph(rig, "aa")) > 20f);
        PlayerLoop.RunFrames(60);
        // After 120 frames the talk has ended and every mouth shape is back to 0, not merely low.
        Assert.Equal(0f, Track(holder, 60, 0f, () => Morph(rig, "aa") + Morph(rig, "ih") + Morph(rig, "ou")));
        anim.PlayEmote("wave");
        Assert.True(Track(holder, 60, 0f, () => Morph(rig, "joy")) > 50f);
        PlayerLoop.RunFrames(100);
        // Joy returns to exactly 0 once the wave is over, so it is held only during the emote.
        Assert.Equal(0f, Morph(rig, "joy"));
        // A 300-frame idle window is long enough to catch at least one blink above weight 50.
        Assert.True(Track(holder, 300, 0f, () => Morph(rig, "blink")) > 50f);
        var hip = Bone(rig, "hip_L");
        var hipRest = hip.localRotation;
        Assert.True(Track(holder, 60, 0.05f, () => Deg(hip.localRotation, hipRest)) > 10f);
    }

    // An unregistered or empty aid, or a bad server URL, gives null; a rig without hips disables the animator.
    [Fact]
    public void UnknownAidGivesNull()
    {
        Engine.Reset();
        var mb = MitamaAvatarManager.MitamaBase(_url);
        // A well-formed but never registered aid ("mm_" plus 12 hex characters) still gives null.
        Assert.Null(Engine.Wait(MitamaAvatarManager.LoadAvatar(mb, "mm_" + Guid.NewGuid().ToString("N").Substring(0, 12), null)));
        Assert.Null(Engine.Wait(MitamaAvatarManager.LoadAvatar(mb, "", null)));
        Assert.Null(MitamaAvatarManager.MitamaBase("not a url"));
        // EnsureAvatar with a malformed aid must complete without throwing; its result is not
        // checked.
        Engine.Wait(MitamaAvatarManager.EnsureAvatar(mb, "bad-aid"));
        var anim = new GameObject("h").AddComponent<MitamaGlbAnimator>();
        anim.Setup(new GameObject("nohips"));
        Assert.False(anim.enabled);
    }

    // The bird's wings flap wider and faster when it moves, and its eyes blink.
    [Fact]
    public void BirdFlapsFasterWhenMovingAndBlinks()
    {
        Engine.Reset();
        var glb = Engine.Wait(MitamaAvatarManager.LoadGlbUrl(_url + "/avatars/kotori.glb"));
        var holder = Holder(glb);
        Assert.True(holder.AddComponent<BirdGlbAnimator>().Setup(glb));
        var wing = Bone(glb, "wing_L");
        var rest = wing.localRotation;
        // The side probe counts sign changes of the wing's z rotation relative to rest, so each
        // flip is one half-beat, while it returns the wing's angle from rest.
        int flips = 0;
        float last = 0f;
        Func<float> side = () =>
        {
            float z = (Quaternion.Inverse(rest) * wing.localRotation).z;
            if (z * last < 0f) flips++;
            last = z;
            return Deg(wing.localRotation, rest);
        };
        // Standing still, the flap stays under 4 degrees.
        Assert.True(Track(holder, 120, 0f, side) < 4f);
        int idleFlips = flips;
        flips = 0;
        Assert.True(Track(holder, 120, 0.1f, side) > 20f);
        // Math.Max(idleFlips, 1) keeps the check meaningful when idle gives no flips at all:
        // moving must then still show more than 3 flips.
        Assert.True(flips > 3 * Math.Max(idleFlips, 1), $"idle {idleFlips} moving {flips}");
        // 360 frames are allowed because a blink may come late in the cycle.
        Assert.True(Track(holder, 360, 0f, () => Morph(glb, "blink")) > 50f);
    }

    // Setup fails and disables the animator without a model, without body, or without both wings.
    [Fact]
    public void BirdSetupNeedsBodyAndAWing()
    {
        Engine.Reset();
        Assert.False(Bird(null));
        Assert.False(Bird(Model("wing_L", "wing_R")));
        Assert.False(Bird(Model("body", "head")));
        // A body plus a single wing is enough; these models are bare named transforms with no
        // meshes.
        Assert.True(Bird(Model("body", "wing_R")));
    }

    // A relative model_url is joined to ServerOrigin and the model attaches under the holder once loaded.
    [Fact]
    public void PlacedModelAttachesOnceLoaded()
    {
        Engine.Reset();
        // The origin ends with a slash and the model_url starts with one, so the join must not
        // double or drop the separator.
        WorldBuilder.ServerOrigin = _url + "/";
        // The unique query string makes this URL differ from any already downloaded, so the load
        // really is asynchronous.
        var holder = Place("/models/lantern.glb?u=" + Guid.NewGuid().ToString("N"));
        // BuildPlacedObject returns before the model arrives: there is no child yet, and the
        // position comes from x=1 and z=2, with the missing y taken as 0.
        Assert.Equal(0, holder.transform.childCount);
        Assert.Equal(new Vector3(1f, 0f, 2f), holder.transform.position);
        Engine.Until(() => holder.transform.childCount > 0);
        var model = holder.transform.GetChild(0);
        Assert.True(model.gameObject.activeSelf);
        Assert.NotNull(Bone(model.gameObject, "light"));
        // The loaded model is turned 180 degrees about y inside the holder.
        Assert.True(Deg(model.localRotation, Quaternion.Euler(0f, 180f, 0f)) < 0.1f);
        // The model gets mesh colliders once it is attached.
        Assert.NotEmpty(model.GetComponentsInChildren<MeshCollider>());
    }

    // Two objects sharing a URL download it once; a failed download leaves a grey cube and is retried next time.
    [Fact]
    public void PlacedModelsShareOneDownloadAndFallBackToCube()
    {
        Engine.Reset();
        // The real lantern bytes are fetched once from the fixture server so the local listener
        // can serve them and count each request.
        var glb = Engine.Wait(MitamaAvatarManager.FetchBytes(_url + "/models/lantern.glb"));
        var hits = new ConcurrentDictionary<string, int>();
        var listener = Serve(glb, hits, out var baseUrl);
        try
        {
            var a = Place(baseUrl + "ok.glb");
            var b = Place(baseUrl + "ok.glb");
            Engine.Until(() => a.transform.childCount > 0 && b.transform.childCount > 0);
            // A third placement after the load finished attaches its model immediately, and the
            // hit count of 1 shows that all three shared one download.
            Assert.Equal(1, Place(baseUrl + "ok.glb").transform.childCount);
            Assert.Equal(1, hits["/ok.glb"]);
            var bad = Place(baseUrl + "missing.glb");
            Engine.Until(() => bad.transform.childCount > 0);
            var cube = bad.transform.GetChild(0);
            Assert.Null(cube.GetComponent<Collider>());
            // The fallback child is a cube with no collider whose colour has a red channel of 0.6
            // to two places.
            Assert.Equal(0.6f, cube.GetComponent<MeshRenderer>().material.color.r, 2);
            var again = Place(baseUrl + "missing.glb");
            Engine.Until(() => again.transform.childCount > 0);
            // A failed URL is not remembered: a second placement requests it again, so the hit
            // count reaches 2.
            Assert.Equal(2, hits["/missing.glb"]);
            WorldBuilder.ServerOrigin = "";
            // With an empty origin a relative model_url cannot be fetched, and the holder itself
            // carries a primitive mesh.
            Assert.NotNull(Place("/models/lantern.glb").GetComponent<MeshRenderer>());
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Parenting with worldPositionStays false keeps the model's local pose; animators go on the
    /// holder, which is the object the tests move.
    /// </summary>
    private static GameObject Holder(GameObject model)
    {
        Assert.NotNull(model);
        var holder = new GameObject("Player");
        model.transform.SetParent(holder.transform, false);
        return holder;
    }

    private static GameObject Model(params string[] names)
    {
        var root = new GameObject("model");
        foreach (var n in names) new GameObject(n).transform.SetParent(root.transform, false);
        return root;
    }

    /// <summary>
    /// Asserts that Setup's return value always matches the component's enabled state.
    /// </summary>
    private static bool Bird(GameObject model)
    {
        var anim = new GameObject("h").AddComponent<BirdGlbAnimator>();
        bool ok = anim.Setup(model);
        Assert.Equal(ok, anim.enabled);
        return ok;
    }

    private static GameObject Place(string url)
    {
        // Every call uses the same id, type and position (1, 0, 2) under a new World parent, so
        // only the URL differs.
        var o = new JObject { ["id"] = "lamp", ["object_type"] = "lantern", ["model_url"] = url, ["position"] = new JObject { ["x"] = 1, ["z"] = 2 } };
        return WorldBuilder.BuildPlacedObject(o, new GameObject("World").transform);
    }

    private static Transform Bone(GameObject model, string name)
    {
        // Inactive children are included; First throws when no transform has the name.
        return model.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    }

    private static float Morph(GameObject model, string name)
    {
        // Picks the first skinned mesh that has the named blend shape, and throws when none has
        // it.
        var smr = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(s => s.sharedMesh.GetBlendShapeIndex(name) >= 0);
        return smr.GetBlendShapeWeight(smr.sharedMesh.GetBlendShapeIndex(name));
    }

    private static float Deg(Quaternion a, Quaternion b)
    {
        // Angle between two rotations is 2·acos(|dot|) in degrees: Abs treats q and -q as the same
        // rotation, and Min stops rounding above 1 from giving NaN. Example: identity against a 90
        // degree turn about y gives dot ≈ 0.7071, acos 45, times 2 = 90.
        return (float)(2.0 * Math.Acos(Math.Min(1.0, Math.Abs(Quaternion.Dot(a, b)))) * 180.0 / Math.PI);
    }

    // Moves the holder by step along x each frame and returns the largest value seen.
    private static float Track(GameObject holder, int frames, float step, Func<float> probe)
    {
        // Because max starts at 0, negative probe readings never show, and a probe that stays at 0
        // returns exactly 0.
        float max = 0f;
        for (int i = 0; i < frames; i++)
        {
            holder.transform.position += new Vector3(step, 0f, 0f);
            PlayerLoop.Frame();
            max = Math.Max(max, probe());
        }
        return max;
    }

    private static HttpListener Serve(byte[] glb, ConcurrentDictionary<string, int> hits, out string baseUrl)
    {
        // Port 0 lets the OS choose a free port; the probe is stopped so the HttpListener can take
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                string path = ctx.Request.Url.AbsolutePath;
                hits.AddOrUpdate(path, 1, (_, n) => n + 1);
                // Only /ok.glb gets a 200 with the bytes; every other path gets a 404 with no
                // body, and every path is counted first.
                ctx.Response.StatusCode = path == "/ok.glb" ? 200 : 404;
                if (path == "/ok.glb") await ctx.Response.OutputStream.WriteAsync(glb, 0, glb.Length);
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
