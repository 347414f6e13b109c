/*
 * Exercises the world authoring components inside the engine's scene system. Each test starts with
 * Engine.Reset. RegisterEnvironment adds an "Environment" build scene whose content creates one
 * river marker, so counting markers shows whether the scene was loaded more than once. LoadScene
 * and UnloadSceneAsync only queue their work, so every step runs two frames before asserting on
 * scenes or markers.
 */
using System.Linq;
using MelneRia.WorldAuthoring;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class AuthoringTests
{
    /// <summary>
    /// The content runs while FinishLoad marks this scene as the one loading, and AddRoot sends new
    /// roots there. As a result, River belongs to Environment rather than to the active scene.
    /// </summary>
    static void RegisterEnvironment()
    {
        SceneManager.AddToBuildSettings("Environment", () =>
        {
            var river = new GameObject("River");
            river.AddComponent<WorldObjectMarker>().typeId = "river";
        });
    }

    // Start loads the environment additively; a second load stacks nothing; unload removes it; an empty name loads nothing
    [Fact]
    public void EnvironmentLoaderLoadsOnceAndUnloads()
    {
        Engine.Reset();
        RegisterEnvironment();
        var loader = new GameObject("Loader").AddComponent<EnvironmentLoader>();
        PlayerLoop.RunFrames(2);
        var env = SceneManager.GetSceneByName("Environment");
        Assert.True(env.isLoaded);
        // The two scenes are the default active scene and Environment; the DontDestroyOnLoad scene
        // is never added to the list this count reads.
        Assert.Equal(2, SceneManager.sceneCount);

        loader.LoadEnvironment();
        PlayerLoop.RunFrames(2);
        Assert.Equal(2, SceneManager.sceneCount);
        // A single marker means the repeated load queued no second copy of the scene.
        Assert.Single(Object.FindObjectsOfType<WorldObjectMarker>());

        loader.UnloadEnvironment();
        PlayerLoop.RunFrames(2);
        Assert.False(SceneManager.GetSceneByName("Environment").isLoaded);

        loader.environmentSceneName = "";
        loader.LoadEnvironment();
        PlayerLoop.RunFrames(2);
        // Only the default scene remains, so loading with an empty name added no scene.
        Assert.Equal(1, SceneManager.sceneCount);
    }

    // Only exported markers of the workspace are written, and BuildPlacedObject puts them back where they stood
    [Fact]
    public void ExportLeavesOutEnvironmentAndRebuildsInPlace()
    {
        Engine.Reset();
        RegisterEnvironment();
        new GameObject("Loader").AddComponent<EnvironmentLoader>();
        var bench = Marked("Bench", "chair", new Vector3(3f, 0.5f, 4f), Quaternion.Euler(10f, 90f, 0f));
        // Non-uniform scale on a root object, where localScale equals world scale, checks that
        // scale survives the export and rebuild round trip.
        bench.transform.localScale = new Vector3(2f, 1f, 1.5f);
        var pine = Marked("Pine", "tree", new Vector3(-5f, 0f, 8f), Quaternion.Euler(0f, 225f, 0f));
        Marked("Draft", "wall", Vector3.zero, Quaternion.identity).export = false;
        PlayerLoop.RunFrames(2);

        var objects = (JArray)JObject.Parse(WorldLayoutExporter.Export())["objects"];
        // Draft has export turned off and River lies in the environment scene, so only Bench and
        // Pine are written. Sorting the ids makes the check independent of export order.
        Assert.Equal(new[] { "Bench", "Pine" }, objects.Select(o => (string)o["id"]).OrderBy(s => s));
        Assert.Equal("prop", (string)objects.First(o => (string)o["id"] == "Bench")["category"]);

        foreach (var o in objects)
        {
            var original = (string)o["id"] == "Bench" ? bench.transform : pine.transform;
            var rebuilt = WorldBuilder.BuildPlacedObject(o, null).transform;
            Assert.Equal("Placed_" + o["id"], rebuilt.name);
            Assert.True(Vector3.Distance(original.position, rebuilt.position) < 1e-3f);
            // Comparing forward and up instead of quaternions avoids failing on q and -q, which
            // describe the same rotation. The 1e-3 tolerance absorbs float rounding from the Euler
            // conversion.
            Assert.True(Vector3.Distance(original.forward, rebuilt.forward) < 1e-3f);
            Assert.True(Vector3.Distance(original.up, rebuilt.up) < 1e-3f);
            Assert.True(Vector3.Distance(original.localScale, rebuilt.localScale) < 1e-3f);
        }
    }

    static WorldObjectMarker Marked(string name, string typeId, Vector3 position, Quaternion rotation)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.position = position;
        go.transform.rotation = rotation;
        var m = go.AddComponent<WorldObjectMarker>();
        m.typeId = typeId;
        m.category = typeId == "chair" ? "prop" : "nature";
        return m;
    }
}
