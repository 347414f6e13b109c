// エンジン（Unity）の代役: 描画データ（描かずに値だけ持つ）・光源・カメラ・環境設定・文字・当たり判定
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>シェーダー。組み込みの名前だけ Find で見つかる。</summary>
    public sealed class Shader : Object
    {
        // 名前 → そのシェーダーが持つプロパティ
        static readonly Dictionary<string, string> Known = new Dictionary<string, string>
        {
            ["Universal Render Pipeline/Lit"] = "_Color _MainTex _Smoothness _Metallic _EmissionColor _Cull _Surface",
            ["Universal Render Pipeline/Unlit"] = "_Color _MainTex _Cull _Surface",
            ["Standard"] = "_Color _MainTex _Glossiness _Metallic _EmissionColor",
            ["Unlit/Texture"] = "_MainTex",
            ["Skybox/Procedural"] = "_SkyTint _GroundColor _Exposure _AtmosphereThickness _SunSize",
            ["Hidden/Internal-Colored"] = "_Color _Cull _ZWrite",
        };
        static readonly Dictionary<string, Shader> _cache = new Dictionary<string, Shader>();
        internal string[] _props;

        Shader() { }

        public static Shader Find(string name)
        {
            // Only the names listed in Known are found, and any other name gives null. Unity, by
            // contrast, also finds any shader that is included in the build or the project.
            if (name == null || !Known.TryGetValue(name, out var props)) return null;
            if (_cache.TryGetValue(name, out var s) && s != null) return s;
            return _cache[name] = new Shader { name = name, _props = props.Split(' ') };
        }

        internal static void ClearCache() => _cache.Clear();
    }

    /// <summary>マテリアル。プロパティを名前で持つ（_BaseColor は _Color、_BaseMap は _MainTex と同じ）。</summary>
    public class Material : Object
    {
        Dictionary<string, object> _props = new Dictionary<string, object>();
        HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _props = new Dictionary<string, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => Get<Texture>("_MainTex", null); set => _props["_MainTex"] = value; }

        static string Key(string n) => n == "_BaseColor" ? "_Color" : n == "_BaseMap" ? "_MainTex" : n;
        T Get<T>(string n, T def) => _props.TryGetValue(Key(n), out var v) && v is T t ? t : def;

        public void SetFloat(string n, float v) => _props[Key(n)] = v;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetColor(string n, Color v) => _props[Key(n)] = v;
        public Color GetColor(string n) => Get(n, Key(n) == "_Color" ? Color.white : Color.clear);
        /// <summary>
        /// A name counts as present once any value has been set under it, even if the shader does
        /// not list it. Unity's HasProperty checks the material's shader alone.
        /// </summary>
        public bool HasProperty(string n) => _props.ContainsKey(Key(n)) || (shader != null && Array.IndexOf(shader._props, Key(n)) >= 0);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        internal override Object CloneObject()
        {
            var m = (Material)ShallowCopy();
            m._props = new Dictionary<string, object>(_props);
            m._keywords = new HashSet<string>(_keywords);
            return m;
        }
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>画像。画素は持たず大きさだけ持つ。</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    /// <summary>描画部品の基底。material は初回アクセスで複製を作る。bounds はメッシュのワールド境界箱。</summary>
    public class Renderer : Component
    {
        Material _mat, _own;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _mat; set => _mat = value; }

        public Material material
        {
            get
            {
                if (_mat != null && !ReferenceEquals(_mat, _own)) _mat = _own = new Material(_mat) { name = _mat.name + " (Instance)" };
                return _mat;
            }
            set => _mat = value;
        }

        internal virtual Mesh RenderMesh => null;

        public Bounds bounds
        {
            get
            {
                var t = transform;
                var mesh = RenderMesh;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                var b = new Bounds(t.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh RenderMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    /// <summary>スキンつきメッシュの描画。ブレンドシェイプの重みを持つ。</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        List<float> _weights = new List<float>();

        public Mesh sharedMesh { get; set; }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            while (_weights.Count <= index) _weights.Add(0f);
            _weights[index] = value;
        }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < _weights.Count ? _weights[index] : 0f;

        internal override Mesh RenderMesh => sharedMesh;
    }

    /// <summary>メッシュの持ち手。mesh は初回アクセスで複製を作る。</summary>
    public class MeshFilter : Component
    {
        Mesh _mesh, _own;

        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }

        public Mesh mesh
        {
            get
            {
                if (_mesh != null && !ReferenceEquals(_mesh, _own))
                {
                    var name = _mesh.name;
                    _mesh = _own = Instantiate(_mesh);
                    _own.name = name + " Instance";
                }
                return _mesh;
            }
            set => _mesh = value;
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    /// <summary>カメラ。Camera.main はタグ "MainCamera" の有効なカメラ。</summary>
    public class Camera : Behaviour
    {
        internal static readonly List<Camera> _cameras = new List<Camera>();

        public static Camera main
        {
            get
            {
                foreach (var c in _cameras)
                    if (!c._destroyed && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        internal override void OnAdded(bool fresh) => _cameras.Add(this);
        internal override void OnRemoved() => _cameras.Remove(this);
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    /// <summary>空・環境光・霧の設定。</summary>
    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }

        static RenderSettings() { Reset(); }

        internal static void Reset()
        {
            skybox = null;
            ambientMode = AmbientMode.Skybox;
            ambientLight = new Color(0.212f, 0.227f, 0.259f);
            ambientIntensity = 1f;
            fog = false;
            fogMode = FogMode.ExponentialSquared;
            fogColor = new Color(0.5f, 0.5f, 0.5f);
            fogStartDistance = 0f;
            fogEndDistance = 300f;
        }
    }

    public static class DynamicGI
    {
        /// <summary>環境光の再計算（描かないので何もしない）。</summary>
        public static void UpdateEnvironment() { }
    }

    /// <summary>リソースは同梱しないので常に null。</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public Material material { get; set; }
    }

    /// <summary>3D 文字。付けると MeshRenderer も付く。</summary>
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
        public TextAnchor anchor { get; set; }
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
    }

    // ---- 当たり判定（物理演算はしない） ----

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        internal Bounds? MeshBounds(bool fresh) => fresh ? GetComponent<MeshFilter>()?.sharedMesh?.bounds : null;
    }

    /// <summary>箱。MeshFilter の横に付けるとメッシュの境界箱に合わせる。</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void OnAdded(bool fresh)
        {
            var b = MeshBounds(fresh);
            if (b.HasValue) { center = b.Value.center; size = b.Value.size; }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override void OnAdded(bool fresh)
        {
            var b = MeshBounds(fresh);
            if (b.HasValue) { center = b.Value.center; radius = Mathf.Max(b.Value.extents.x, Mathf.Max(b.Value.extents.y, b.Value.extents.z)); }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override void OnAdded(bool fresh)
        {
            var b = MeshBounds(fresh);
            if (b.HasValue) { center = b.Value.center; height = b.Value.size.y; radius = Mathf.Max(b.Value.extents.x, b.Value.extents.z); }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override void OnAdded(bool fresh) { if (fresh) sharedMesh = GetComponent<MeshFilter>()?.sharedMesh; }
    }

    /// <summary>キャラクターの当たり判定の形（移動の計算はしない）。</summary>
    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
    }

    /// <summary>人型のボーン。</summary>
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }
}
