/*
 * Retextures picture frames in a separately loaded stage scene with images listed on a server. The
 * Run coroutine waits for the scene to load, then indexes objects whose names start with "Frame_"
 * and stores their centroid in _roomCenter. Next it fetches gallery.json and downloads each listed
 * image, passing each image to Apply. Apply needs _roomCenter to be set first. It swaps in an
 * unlit material, rebuilds a mesh copy's UVs and facing, and adds a caption. Every texture,
 * material and mesh created is recorded in _owned so that OnDestroy can destroy them.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// ギャラリー画像を展示に貼る。
///
/// サーバのオリジン直下の galleryPath にある gallery.json を読み、記載された
/// 額縁（名前が Frame_ で始まるオブジェクト）に、同じ置き場から取った画像を貼る。
///
/// 画像の上に薄板を重ねず、額縁自身のマテリアルを画像を貼った Unlit へ差し替え、
/// メッシュの UV を画像の縦横比に合わせて張り直す。面は部屋の中心へ向ける。
/// </summary>
public class GalleryLoader : MonoBehaviour
{
    /// <summary>
    /// Run looks up this scene by name in the loaded scenes, not by build index.
    /// </summary>
    public string stageSceneName = "EnvironmentMuseum";
    /// <summary>
    /// Appended to the origin after its trailing slashes are trimmed, and file names are then
    /// appended with no separator added, so this value needs a leading and a trailing slash.
    /// </summary>
    public string galleryPath = "/melneria-space/gallery/";

    private readonly List<Object> _owned = new List<Object>();

    /// <summary>題の TextMesh に使う日本語フォント。</summary>
    public Font jpFont;

    /// <summary>
    /// Static, so the loaded base material is shared by every instance and looked up only until it
    /// is found.
    /// </summary>
    static Material _unlitBase;

    /// <summary>額縁の重心。画像の面をこちらへ向ける。</summary>
    Vector3 _roomCenter;

    void Start()
    {
        StartCoroutine(Run());
    }

    void OnDestroy()
    {
        foreach (var t in _owned)
        {
            if (t != null) Destroy(t);
        }
        _owned.Clear();
    }

    IEnumerator Run()
    {
        var scene = default(Scene);
        // Polls once per frame for up to 300 frames, because the stage scene may still be loading
        // when Start runs.
        for (var tries = 0; tries < 300; tries++)
        {
            scene = SceneManager.GetSceneByName(stageSceneName);
            if (scene.IsValid() && scene.isLoaded) break;
            yield return null;
        }
        if (!scene.IsValid() || !scene.isLoaded)
        {
            Debug.LogWarning($"[Gallery] 舞台シーンが見つかりません: {stageSceneName}");
            yield break;
        }

        // 舞台シーンの中から額縁を名前で拾う。
        var frames = new Dictionary<string, Transform>();
        foreach (var go in scene.GetRootGameObjects())
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                // If two objects share a name, the one visited last replaces the earlier one in
                // the map.
                if (t.name.StartsWith("Frame_")) frames[t.name] = t;
            }
        }
        Debug.Log($"[Gallery] 額縁 {frames.Count} 枚を検出");
        if (frames.Count == 0) yield break;

        // 額縁の重心を部屋の中心とみなす。
        var sum = Vector3.zero; var counted = 0;
        foreach (var kv in frames)
        {
            var r = kv.Value.GetComponent<Renderer>();
            if (r != null) { sum += r.bounds.center; counted += 1; }
        }
        // Frames without a Renderer are left out of the average, and if none has one the centre
        // falls back to the origin.
        _roomCenter = counted > 0 ? sum / counted : Vector3.zero;

        var url = WorldBuilder.ServerOrigin;
        if (string.IsNullOrEmpty(url))
        {
            Debug.LogWarning("[Gallery] サーバのオリジンが未設定");
            yield break;
        }
        var galleryDir = url.TrimEnd('/') + galleryPath;

        // The current Unix time in seconds is added as a query value, so each run requests a
        // different URL and a cached older list is not reused.
        var listUrl = $"{galleryDir}gallery.json?t={System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        JArray items = null;
        using (var req = UnityWebRequest.Get(listUrl))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[Gallery] 一覧の取得に失敗: {req.error}");
                yield break;
            }
            try
            {
                // A missing or non-array "items" gives null rather than throwing, and that case
                // ends the run at the null check below.
                items = JObject.Parse(req.downloadHandler.text)["items"] as JArray;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Gallery] gallery.json の形式が不正: {e.Message}");
                yield break;
            }
        }

        if (items == null) yield break;
        Debug.Log($"[Gallery] 一覧 {items.Count} 件");

        int n = 0;
        foreach (var it in items)
        {
            string frame = it["frame"]?.ToString();
            string file = it["file"]?.ToString();
            // An entry without a frame name or file is skipped silently, while an unknown frame
            // name is logged.
            if (string.IsNullOrEmpty(frame) || string.IsNullOrEmpty(file)) continue;
            if (!frames.TryGetValue(frame, out var target))
            {
                Debug.LogWarning($"[Gallery] 額縁が無い: {frame}");
                continue;
            }

            // 絶対 URL でなければ一覧と同じ置き場から取る。
            var imageUrl = file.StartsWith("http://") || file.StartsWith("https://") ? file : galleryDir + file;
            // Passing true asks Unity for a non-readable texture, so its pixels are not kept in
            // CPU memory after upload.
            using (var req = UnityWebRequestTexture.GetTexture(imageUrl, true))
            {
                req.timeout = 30;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[Gallery] 画像の取得に失敗 {frame}: {imageUrl} / {req.error}");
                    // A failed download skips only this entry, and the loop moves on to the rest
                    // of the list.
                    continue;
                }
                var tex = DownloadHandlerTexture.GetContent(req);
                if (tex == null) continue;
                // Clamp makes UVs outside 0 to 1, which the letterboxing in Apply produces, repeat
                // the edge pixels instead of tiling the image.
                tex.wrapMode = TextureWrapMode.Clamp;
                // Textures, like the materials and meshes made in Apply, are kept here so OnDestroy
                // can free them, since nothing else holds a reference to release them.
                _owned.Add(tex);
                Apply(target, tex, it["title"]?.ToString(), it["note"]?.ToString());
                n += 1;
            }
        }
        Debug.Log($"[Gallery] 画像を貼った額縁 {n} 枚");
    }

    // ------------- ユーティリティ -------------

    void Apply(Transform frame, Texture2D tex, string title, string note)
    {
        var r = frame.GetComponent<Renderer>();
        // Without a Renderer the frame is left unchanged, though its texture is still recorded in
        // _owned.
        if (r == null) return;

        var mat = NewUnlit();
        mat.mainTexture = tex;
        _owned.Add(mat);

        var mf = frame.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
        {
            // 額縁の縦横比に合わせて画像を収める UV を張り直す。
            var mesh = Instantiate(mf.sharedMesh);
            _owned.Add(mesh);
            var b = mesh.bounds;
            var verts = mesh.vertices;
            var uvs = new Vector2[verts.Length];
            var size = b.size;
            // Takes the wider of local x and z as the image's horizontal axis, with local y as its
            // vertical axis.
            int axis = size.x >= size.z ? 0 : 2;
            float width = axis == 0 ? size.x : size.z;
            float height = size.y;
            float frameAspect = width / Mathf.Max(0.001f, height);
            float texAspect = (float)tex.width / Mathf.Max(1, tex.height);
            float scaleU = 1f;
            float scaleV = 1f;
            // For a 2×1 frame and a square image, frameAspect is 2 and texAspect is 1, so scaleU
            // becomes 0.5. In the UV loop, u 0 then maps to -0.5 and u 1 maps to 1.5, so the whole
            // image sits in the middle half of the frame.
            if (texAspect > frameAspect) scaleV = frameAspect / texAspect;
            else scaleU = texAspect / frameAspect;

            // 面が部屋の中心を向いていなければ裏返す。
            var normal = mesh.normals.Length > 0 ? mesh.normals[0] : Vector3.forward;
            var toCenter = _roomCenter - r.bounds.center;
            // Ignoring height means only the horizontal direction toward the centre decides
            // whether to flip.
            toCenter.y = 0f;
            if (Vector3.Dot(frame.TransformDirection(normal), toCenter) < 0f)
            {
                var tris = mesh.triangles;
                // Swapping two indices of each triangle reverses its winding, so the rendered
                // front side turns over. The normals are negated below to match.
                for (int k = 0; k + 2 < tris.Length; k += 3)
                {
                    var tmp = tris[k];
                    tris[k] = tris[k + 1];
                    tris[k + 1] = tmp;
                }
                mesh.triangles = tris;
                var normals = mesh.normals;
                for (int k = 0; k < normals.Length; k++) normals[k] = -normals[k];
                mesh.normals = normals;
                normal = -normal;
            }
            // Reverses u when the face points toward +z (or -x on the z axis), so the image reads
            // left to right from the side it faces.
            bool mirror = axis == 0 ? normal.z > 0f : normal.x < 0f;
            for (int k = 0; k < verts.Length; k++)
            {
                float u = (axis == 0 ? verts[k].x - b.min.x : verts[k].z - b.min.z) / Mathf.Max(0.001f, width);
                float v = (verts[k].y - b.min.y) / Mathf.Max(0.001f, height);
                if (mirror) u = 1f - u;
                uvs[k] = new Vector2((u - 0.5f) / scaleU + 0.5f, (v - 0.5f) / scaleV + 0.5f);
            }
            mesh.uv = uvs;
            mf.sharedMesh = mesh;
        }
        r.material = mat;

        if (!string.IsNullOrEmpty(title))
        {
            // 題（と注記）を額縁の下に置く。
            var label = new GameObject("Title");
            label.transform.SetParent(frame.transform, false);
            var center = r.bounds.center;
            // This reads the mesh just assigned, so after a flip the caption follows the image's
            // new facing.
            var facing = frame.TransformDirection(
                mf != null && mf.sharedMesh != null && mf.sharedMesh.normals.Length > 0
                    ? mf.sharedMesh.normals[0]
                    : Vector3.forward);
            // Places the caption 0.02 in front of the face and 1.2 units below the frame's bounds
            // centre.
            label.transform.position = center + facing * 0.02f + Vector3.down * 1.2f;
            // Points the label's forward axis into the frame, so the text reads correctly from the
            // side the image faces.
            label.transform.rotation = Quaternion.LookRotation(-facing, Vector3.up);
            var tm = label.AddComponent<TextMesh>();
            tm.text = string.IsNullOrEmpty(note) ? title : title + "\n" + note;
            tm.characterSize = 0.06f;
            tm.fontSize = 48;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.color = new Color(0.18f, 0.16f, 0.14f);
            if (jpFont != null)
            {
                tm.font = jpFont;
                // A TextMesh only draws a font's glyphs when its renderer uses that font's own
                // material.
                label.GetComponent<MeshRenderer>().material = jpFont.material;
            }
        }
    }

    /// <summary>画像用の Unlit マテリアル。Resources の UnlitBase があればそれを複製し、
    /// 無ければ URP の Unlit、それも無ければ Unlit/Texture を使う。</summary>
    static Material NewUnlit()
    {
        // Resources.Load returns null when the asset is absent, and the shader lookups below are
        // then tried on every call.
        if (_unlitBase == null)
            _unlitBase = Resources.Load<Material>("BuildShaders/UnlitBase");
        if (_unlitBase != null) return new Material(_unlitBase);

        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Texture");
        return new Material(sh);
    }
}
