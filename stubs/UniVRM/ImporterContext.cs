// glTF/VRM インポーターの代役: glTF のノードとメッシュから GameObject を組み立てる
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using UnityEngine;
using GMesh = SharpGLTF.Schema2.Mesh;
using GNode = SharpGLTF.Schema2.Node;

namespace UniGLTF
{
    /// <summary>Lets a loader spread its steps over frames.</summary>
    public interface IAwaitCaller
    {
        Task NextFrame();
    }

    /// <summary>Runs every step at once on the calling thread.</summary>
    public class ImmediateCaller : IAwaitCaller
    {
        public Task NextFrame() => Task.CompletedTask;
    }

    /// <summary>Sits on the loaded model's root; its renderers stay off until ShowMeshes.</summary>
    public class RuntimeGltfInstance : MonoBehaviour
    {
        internal readonly List<Renderer> _renderers = new List<Renderer>();

        // Transform per glTF node index; null for nodes outside the scene.
        internal Transform[] _nodes = new Transform[0];

        public GameObject Root => gameObject;

        public void ShowMeshes()
        {
            foreach (var r in _renderers) r.enabled = true;
        }
    }

    /// <summary>Builds the scene objects of a parsed GLB.</summary>
    public class ImporterContext : IDisposable
    {
        private readonly GltfData _data;
        private readonly Dictionary<int, UnityEngine.Mesh> _meshes = new Dictionary<int, UnityEngine.Mesh>();
        private readonly Dictionary<int, Material> _materials = new Dictionary<int, Material>();

        public ImporterContext(GltfData data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public async Task<RuntimeGltfInstance> LoadAsync(IAwaitCaller awaitCaller)
        {
            awaitCaller = awaitCaller ?? new ImmediateCaller();
            var model = _data.Model;
            var root = new GameObject("Root");
            var instance = root.AddComponent<RuntimeGltfInstance>();
            instance._nodes = new Transform[model.LogicalNodes.Count];

            // The default scene's roots (or, without scenes, every parentless node) go under the root.
            var scene = model.DefaultScene;
            var roots = scene != null ? scene.VisualChildren : model.LogicalNodes.Where(n => n.VisualParent == null);
            foreach (var node in roots)
            {
                BuildNode(node, root.transform, instance);
                await awaitCaller.NextFrame();
            }
            return instance;
        }

        private void BuildNode(GNode node, Transform parent, RuntimeGltfInstance instance)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "node" + node.LogicalIndex : node.Name);
            var t = go.transform;
            t.SetParent(parent, false);
            // Coordinates are kept right-handed as in the file, with no axis flip.
            System.Numerics.Matrix4x4.Decompose(node.LocalMatrix, out var s, out var r, out var p);
            t.localPosition = new Vector3(p.X, p.Y, p.Z);
            t.localRotation = new Quaternion(r.X, r.Y, r.Z, r.W);
            t.localScale = new Vector3(s.X, s.Y, s.Z);
            instance._nodes[node.LogicalIndex] = t;

            if (node.Mesh != null) AttachMesh(go, node, instance);
            foreach (var child in node.VisualChildren) BuildNode(child, t, instance);
        }

        private void AttachMesh(GameObject go, GNode node, RuntimeGltfInstance instance)
        {
            if (!_meshes.TryGetValue(node.Mesh.LogicalIndex, out var mesh))
            {
                mesh = BuildMesh(node.Mesh);
                _meshes[node.Mesh.LogicalIndex] = mesh;
            }
            Renderer renderer;
            if (mesh.blendShapeCount > 0 || node.Skin != null)
            {
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                renderer = smr;
            }
            else
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = go.AddComponent<MeshRenderer>();
            }
            // Primitives are merged, so the first one's material stands for the mesh.
            var first = node.Mesh.Primitives.FirstOrDefault(p => p.Material != null);
            // Each mesh gets a single material here, whereas UniGLTF keeps one submesh and
            // material per primitive.
            renderer.sharedMaterial = first != null ? GetMaterial(first.Material.LogicalIndex) : null;
            renderer.enabled = false;
            instance._renderers.Add(renderer);
        }

        /// <summary>A lit material with the glTF base colour and emission (textures are not read).</summary>
        private Material GetMaterial(int index)
        {
            if (_materials.TryGetValue(index, out var mat)) return mat;
            // Only the base colour and emission factors are read from the material JSON.
            var src = _data.Json.GetProperty("materials")[index];
            mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            mat.name = src.TryGetProperty("name", out var n) ? n.GetString() : "material" + index;
            if (src.TryGetProperty("pbrMetallicRoughness", out var pbr) && TryColor(pbr, "baseColorFactor", out var c)) mat.color = c;
            if (TryColor(src, "emissiveFactor", out var e) && (e.r > 0f || e.g > 0f || e.b > 0f))
            {
                mat.SetColor("_EmissionColor", e);
                mat.EnableKeyword("_EMISSION");
            }
            _materials[index] = mat;
            return mat;
        }

        private static bool TryColor(JsonElement e, string name, out Color color)
        {
            color = Color.white;
            if (!e.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Array || a.GetArrayLength() < 3) return false;
            color = new Color(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle(), a.GetArrayLength() > 3 ? a[3].GetSingle() : 1f);
            return true;
        }

        /// <summary>All triangle primitives of a glTF mesh merged into one Mesh.</summary>
        private static UnityEngine.Mesh BuildMesh(GMesh src)
        {
            var prims = src.Primitives.Where(p => p.DrawPrimitiveType == SharpGLTF.Schema2.PrimitiveType.TRIANGLES
                && p.GetVertexAccessor("POSITION") != null).ToList();

            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            bool allNormals = true, anyUv = false;
            int targetCount = 0;
            foreach (var p in prims)
            {
                int baseIndex = positions.Count;
                var pos = p.GetVertexAccessor("POSITION").AsVector3Array();
                foreach (var v in pos) positions.Add(new Vector3(v.X, v.Y, v.Z));

                var nrm = p.GetVertexAccessor("NORMAL");
                if (nrm != null) foreach (var v in nrm.AsVector3Array()) normals.Add(new Vector3(v.X, v.Y, v.Z));
                else allNormals = false;

                // V is flipped as engine textures start at the bottom; primitives without uv get zeros.
                var uv = p.GetVertexAccessor("TEXCOORD_0");
                anyUv |= uv != null;
                if (uv != null) foreach (var v in uv.AsVector2Array()) uvs.Add(new Vector2(v.X, 1f - v.Y));
                else for (int i = 0; i < pos.Count; i++) uvs.Add(new Vector2(0f, 0f));

                // A primitive without indices draws its vertices in order.
                var indices = p.IndexAccessor != null ? p.GetIndices() : null;
                if (indices != null) foreach (var idx in indices) triangles.Add(baseIndex + (int)idx);
                else for (int i = 0; i < pos.Count - pos.Count % 3; i++) triangles.Add(baseIndex + i);
                targetCount = Math.Max(targetCount, p.MorphTargetsCount);
            }

            var mesh = new UnityEngine.Mesh();
            mesh.name = src.Name ?? "mesh" + src.LogicalIndex;
            mesh.vertices = positions.ToArray();
            mesh.triangles = triangles.ToArray();
            if (anyUv) mesh.uv = uvs.ToArray();
            if (allNormals && normals.Count == positions.Count) mesh.normals = normals.ToArray();
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var names = TargetNames(src);
            var used = new HashSet<string>();
            for (int t = 0; t < targetCount; t++)
            {
                var deltas = new Vector3[positions.Count];
                int offset = 0;
                foreach (var p in prims)
                {
                    int count = p.GetVertexAccessor("POSITION").Count;
                    if (t < p.MorphTargetsCount && p.GetMorphTargetAccessors(t).TryGetValue("POSITION", out var acc))
                    {
                        var d = acc.AsVector3Array();
                        for (int i = 0; i < count && i < d.Count; i++) deltas[offset + i] = new Vector3(d[i].X, d[i].Y, d[i].Z);
                    }
                    offset += count;
                }
                // Unnamed or repeated names get the target index so every name stays unique.
                string name = t < names.Count && !string.IsNullOrEmpty(names[t]) ? names[t] : t.ToString();
                if (!used.Add(name))
                {
                    name = name + "_" + t;
                    used.Add(name);
                }
                mesh.AddBlendShapeFrame(name, 100f, deltas, null, null);
            }
            return mesh;
        }

        /// <summary>extras.targetNames of the mesh, else of its first primitive.</summary>
        private static List<string> TargetNames(GMesh src)
        {
            var list = new List<string>();
            var arr = (src.Extras as JsonObject)?["targetNames"] as JsonArray;
            if (arr == null && src.Primitives.Count > 0) arr = (src.Primitives[0].Extras as JsonObject)?["targetNames"] as JsonArray;
            if (arr != null) foreach (var n in arr) list.Add(n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null);
            return list;
        }

        public void Dispose()
        {
            // The built objects belong to the caller; only the caches are dropped.
            _meshes.Clear();
            _materials.Clear();
        }
    }
}
