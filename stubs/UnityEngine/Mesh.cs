// エンジン（Unity）の代役: Mesh（頂点・法線・UV・三角形・ブレンドシェイプ）とプリミティブの形
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>メッシュのデータ。配列は出し入れのたびにコピーする。</summary>
    public sealed class Mesh : Object
    {
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[] _t = new int[0];
        Bounds _bounds;
        List<(string name, float w, Vector3[] dv, Vector3[] dn, Vector3[] dt)> _shapes = new List<(string, float, Vector3[], Vector3[], Vector3[])>();

        /// <summary>
        /// Always true in this stub, whereas in Unity a mesh imported without Read/Write enabled
        /// reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _v.Length;
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set { _v = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])_t.Clone(); set => _t = value == null ? new int[0] : (int[])value.Clone(); }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Only channel 0 is stored here, and UVs for any other channel are silently dropped; Unity
        /// keeps separate UV sets in channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored, so every call replaces the whole index list; in Unity
        /// the indices go to the given submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { _bounds = default; return; }
            Vector3 lo = _v[0], hi = _v[0];
            foreach (var p in _v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            _bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>共有頂点ごとに面の法線（面積の重み）を足して正規化する。</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            for (int i = 0; i + 2 < _t.Length; i += 3)
            {
                var f = Vector3.Cross(_v[_t[i + 1]] - _v[_t[i]], _v[_t[i + 2]] - _v[_t[i]]);
                n[_t[i]] += f; n[_t[i + 1]] += f; n[_t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }

        // ---- ブレンドシェイプ ----

        public int blendShapeCount => _shapes.Count;
        public string GetBlendShapeName(int index) => _shapes[index].name;
        public int GetBlendShapeIndex(string blendShapeName) => _shapes.FindIndex(s => s.name == blendShapeName);

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // 同じ名前の 2 フレーム目以降は形の一覧を変えない
            if (GetBlendShapeIndex(shapeName) < 0) _shapes.Add((shapeName, frameWeight, Copy(deltaVertices), Copy(deltaNormals), Copy(deltaTangents)));
        }

        internal override Object CloneObject()
        {
            var m = (Mesh)ShallowCopy();
            m._shapes = new List<(string, float, Vector3[], Vector3[], Vector3[])>(_shapes);
            return m;
        }

        static Vector3[] Copy(Vector3[] a) => a == null ? new Vector3[0] : (Vector3[])a.Clone();
    }

    /// <summary>CreatePrimitive の形（エンジンと同じ寸法）と既定マテリアル。</summary>
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> _meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material _default;

        internal static void Clear() { _meshes.Clear(); _default = null; }

        internal static Material DefaultMaterial
        {
            get
            {
                if (_default == null)
                    _default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
                return _default;
            }
        }

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        static Mesh MeshFor(PrimitiveType type)
        {
            if (_meshes.TryGetValue(type, out var m) && m != null) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Cube(); break;
                case PrimitiveType.Sphere: b.Sphere(false); break;
                case PrimitiveType.Capsule: b.Sphere(true); break;
                case PrimitiveType.Cylinder: b.Cylinder(); break;
                case PrimitiveType.Plane: b.Plane(); break;
                default: b.Quad(); break;
            }
            m = new Mesh { name = type.ToString() };
            m.SetVertices(b.V);
            m.SetNormals(b.N);
            m.SetUVs(0, b.UV);
            m.SetTriangles(b.T, 0);
            return _meshes[type] = m;
        }

        sealed class Builder
        {
            internal readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
            internal readonly List<Vector2> UV = new List<Vector2>();
            internal readonly List<int> T = new List<int>();

            int Add(Vector3 p, Vector3 n, Vector2 uv) { V.Add(p); N.Add(n); UV.Add(uv); return V.Count - 1; }

            // 表（法線側から見て時計回り）になるよう向きをそろえ、潰れた三角形は捨てる
            void Tri(int a, int b, int c)
            {
                var f = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
                if (f.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(f, N[a] + N[b] + N[c]) < 0f) { var t = b; b = c; c = t; }
                T.Add(a); T.Add(b); T.Add(c);
            }

            void QuadIdx(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

            internal void Cube()
            {
                foreach (var n in new[] { Vector3.forward, -Vector3.forward, Vector3.up, Vector3.down, Vector3.right, -Vector3.right })
                {
                    var h = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                    var u = Vector3.Cross(h, n).normalized * 0.5f;
                    var v = Vector3.Cross(n, u);
                    var c = n * 0.5f;
                    QuadIdx(Add(c - u - v, n, new Vector2(0, 0)), Add(c + u - v, n, new Vector2(1, 0)),
                        Add(c + u + v, n, new Vector2(1, 1)), Add(c - u + v, n, new Vector2(0, 1)));
                }
            }

            /// <summary>直径 1 の球。capsule なら上下の半球を ±0.5 ずらして高さ 2 にする。</summary>
            internal void Sphere(bool capsule)
            {
                const int lat = 16, lon = 24;
                var rings = new List<(float th, float off)>();
                for (int i = 0; i <= lat; i++)
                {
                    float th = Mathf.PI * i / lat;
                    if (capsule && i == lat / 2) { rings.Add((th, 0.5f)); rings.Add((th, -0.5f)); }
                    else rings.Add((th, capsule ? (i < lat / 2 ? 0.5f : -0.5f) : 0f));
                }
                int row = lon + 1;
                foreach (var (th, off) in rings)
                    for (int j = 0; j <= lon; j++)
                    {
                        float ph = 2f * Mathf.PI * j / lon;
                        var n = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                        Add(n * 0.5f + new Vector3(0, off, 0), n, new Vector2((float)j / lon, 1f - th / Mathf.PI));
                    }
                for (int i = 0; i + 1 < rings.Count; i++)
                    for (int j = 0; j < lon; j++)
                        QuadIdx(i * row + j, i * row + j + 1, (i + 1) * row + j + 1, (i + 1) * row + j);
            }

            /// <summary>高さ 2・直径 1 の円柱（蓋つき）。</summary>
            internal void Cylinder()
            {
                const int seg = 24;
                for (int j = 0; j <= seg; j++)
                {
                    float ph = 2f * Mathf.PI * j / seg;
                    var n = new Vector3(Mathf.Cos(ph), 0, Mathf.Sin(ph));
                    Add(n * 0.5f + Vector3.down, n, new Vector2((float)j / seg, 0));
                    Add(n * 0.5f + Vector3.up, n, new Vector2((float)j / seg, 1));
                }
                for (int j = 0; j < seg; j++) QuadIdx(2 * j, 2 * j + 2, 2 * j + 3, 2 * j + 1);
                foreach (var n in new[] { Vector3.up, Vector3.down })
                {
                    int c = Add(n, n, new Vector2(0.5f, 0.5f)), s = V.Count;
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * Mathf.PI * j / seg;
                        var d = new Vector3(Mathf.Cos(ph), 0, Mathf.Sin(ph)) * 0.5f;
                        Add(n + d, n, new Vector2(0.5f + d.x, 0.5f + d.z));
                    }
                    for (int j = 0; j < seg; j++) Tri(c, s + j, s + j + 1);
                }
            }

            /// <summary>y=0 に寝た 10 x 10 の板（11 x 11 頂点）。</summary>
            internal void Plane()
            {
                for (int i = 0; i <= 10; i++)
                    for (int j = 0; j <= 10; j++)
                        Add(new Vector3(5f - j, 0, 5f - i), Vector3.up, new Vector2(1f - j / 10f, 1f - i / 10f));
                for (int i = 0; i < 10; i++)
                    for (int j = 0; j < 10; j++)
                        QuadIdx(i * 11 + j, i * 11 + j + 1, (i + 1) * 11 + j + 1, (i + 1) * 11 + j);
            }

            /// <summary>XY 面の 1 x 1 の板（-Z 向き）。</summary>
            internal void Quad()
            {
                var n = -Vector3.forward;
                QuadIdx(Add(new Vector3(-0.5f, -0.5f, 0), n, new Vector2(0, 0)), Add(new Vector3(0.5f, -0.5f, 0), n, new Vector2(1, 0)),
                    Add(new Vector3(0.5f, 0.5f, 0), n, new Vector2(1, 1)), Add(new Vector3(-0.5f, 0.5f, 0), n, new Vector2(0, 1)));
            }
        }
    }
}
