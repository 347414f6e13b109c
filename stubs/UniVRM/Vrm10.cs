// glTF/VRM インポーターの代役: VRM (1.0 / 0.x) を読み、ヒューマノイドのボーン対応を渡す
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using UniGLTF;
using UnityEngine;

namespace UniVRM10
{
    public enum ControlRigGenerationOption
    {
        None,
        Generate,
    }

    public static class Vrm10
    {
        /// <summary>
        /// Loads a VRM 1.0 GLB (or 0.x when canLoadVrm0X). A GLB with neither extension throws.
        /// </summary>
        public static async Task<Vrm10Instance> LoadBytesAsync(byte[] bytes, bool canLoadVrm0X = false,
            ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate,
            bool showMeshes = true)
        {
            using (var data = new GlbLowLevelParser("vrm", bytes).Parse())
            {
                // The bone map is read before any object is built so a non-VRM leaves nothing behind.
                var boneNodes = ReadHumanBones(data, canLoadVrm0X);
                using (var ctx = new ImporterContext(data))
                {
                    var gltf = await ctx.LoadAsync(new ImmediateCaller());
                    var bones = new Dictionary<HumanBodyBones, Vrm10ControlBone>();
                    foreach (var kv in boneNodes)
                    {
                        var t = kv.Value >= 0 && kv.Value < gltf._nodes.Length ? gltf._nodes[kv.Value] : null;
                        if (t != null) bones[kv.Key] = new Vrm10ControlBone(t);
                    }
                    var instance = gltf.Root.AddComponent<Vrm10Instance>();
                    instance.Runtime = new Vrm10Runtime(
                        controlRigGenerationOption == ControlRigGenerationOption.Generate ? new Vrm10RuntimeControlRig(bones) : null);
                    if (showMeshes) gltf.ShowMeshes();
                    return instance;
                }
            }
        }

        /// <summary>Bone → glTF node index, from VRMC_vrm or (when allowed) the 0.x VRM extension.</summary>
        private static Dictionary<HumanBodyBones, int> ReadHumanBones(GltfData data, bool canLoadVrm0X)
        {
            var map = new Dictionary<HumanBodyBones, int>();
            var vrm1 = data.GetExtension("VRMC_vrm");
            var vrm0 = data.GetExtension("VRM");
            if (vrm1.HasValue)
            {
                // 1.0: humanoid.humanBones is an object { boneName: { node } }.
                if (TryGet(vrm1.Value, "humanoid", out var h) && TryGet(h, "humanBones", out var hb)
                    && hb.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in hb.EnumerateObject())
                    {
                        // 1.0 counts thumbs from the metacarpal; the engine from the proximal.
                        var name = p.Name.Replace("ThumbProximal", "ThumbIntermediate").Replace("ThumbMetacarpal", "ThumbProximal");
                        Add(map, name, p.Value);
                    }
                }
            }
            else if (vrm0.HasValue && canLoadVrm0X)
            {
                // 0.x: humanoid.humanBones is an array of { bone, node }.
                if (TryGet(vrm0.Value, "humanoid", out var h) && TryGet(h, "humanBones", out var hb)
                    && hb.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in hb.EnumerateArray())
                    {
                        if (e.ValueKind == JsonValueKind.Object && TryGet(e, "bone", out var b) && b.ValueKind == JsonValueKind.String)
                            Add(map, b.GetString(), e);
                    }
                }
            }
            else
            {
                throw new NotSupportedException(vrm0.HasValue ? "VRM 0.x is not allowed here" : "not a VRM (no VRMC_vrm extension)");
            }
            return map;
        }

        private static void Add(Dictionary<HumanBodyBones, int> map, string name, JsonElement holder)
        {
            // Names are lowerCamelCase forms of the enum names; unknown or numeric names are skipped.
            if (string.IsNullOrEmpty(name) || !char.IsLetter(name[0])) return;
            if (!Enum.TryParse<HumanBodyBones>(name, true, out var bone)) return;
            if (TryGet(holder, "node", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var index))
                map[bone] = index;
        }

        private static bool TryGet(JsonElement e, string name, out JsonElement value)
        {
            value = default;
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out value);
        }
    }

    /// <summary>Sits on a loaded VRM's root.</summary>
    public class Vrm10Instance : MonoBehaviour
    {
        public enum UpdateTypes
        {
            None,
            Update,
            LateUpdate,
        }

        public UpdateTypes UpdateType = UpdateTypes.LateUpdate;

        public Vrm10Runtime Runtime { get; internal set; }
    }

    public class Vrm10Runtime
    {
        internal Vrm10Runtime(Vrm10RuntimeControlRig controlRig)
        {
            ControlRig = controlRig;
        }

        /// <summary>Null when loaded with ControlRigGenerationOption.None.</summary>
        public Vrm10RuntimeControlRig ControlRig { get; }
    }

    /// <summary>The stand-in's control rig hands out the model's own bone transforms.</summary>
    public class Vrm10RuntimeControlRig
    {
        private readonly Dictionary<HumanBodyBones, Vrm10ControlBone> _bones;

        internal Vrm10RuntimeControlRig(Dictionary<HumanBodyBones, Vrm10ControlBone> bones)
        {
            _bones = bones;
        }

        public IReadOnlyDictionary<HumanBodyBones, Vrm10ControlBone> Bones => _bones;

        /// <summary>The bone's transform, or null when the model does not map it.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            return _bones.TryGetValue(bone, out var b) ? b.ControlTarget : null;
        }
    }

    public class Vrm10ControlBone
    {
        internal Vrm10ControlBone(Transform target)
        {
            ControlTarget = target;
        }

        /// <summary>The model's real bone.</summary>
        public Transform ControlTarget { get; }
    }
}
