/*
 * Builds a blocky humanoid out of an empty bone hierarchy with collider-less primitive shapes
 * attached to it. Build first places bones relative to their parents, then hangs sized and
 * coloured primitives on them, and finally calls BuildHair to add a hair shape chosen by style.
 * All materials come from WorldBuilder.Lit. The class keeps no state, so every call returns a new,
 * independent model.
 */
using UnityEngine;

/// <summary>
/// 人型モデルの骨と肉を組み立てる道具箱（状態を持たないビルダー）。
///
/// 骨は空の GameObject、肉はコライダーを外したプリミティブ（箱・球・円柱）で組む。
/// </summary>
public static class HumanoidBuilder
{
    static readonly Color Skin = new Color(1f, 0.88f, 0.74f);
    static readonly Color Shoe = new Color(0.23f, 0.23f, 0.25f);
    static readonly Color Eye = new Color(0.15f, 0.12f, 0.12f);

    /// <summary>
    /// The caller fills every field. Unset colours are the default Color, which is zero in all four
    /// channels.
    /// </summary>
    public class HumanoidConfig
    {
        public bool IsGirl;
        /// <summary>
        /// Any value other than 1, 2 or 3 builds the short style, including 0 and values out of
        /// range.
        /// </summary>
        public int HairStyle; // 0 短髪 1 男側ロング 2 女側ロング 3 ツインテール
        public Color Hair, Shirt, Pants;
    }

    /// <summary>骨と箱・球で人型モデルを組み立てる。</summary>
    public static GameObject Build(HumanoidConfig cfg)
    {
        float sx = cfg.IsGirl ? 0.20f : 0.23f; // 肩幅
        float hx = cfg.IsGirl ? 0.09f : 0.11f; // 腰幅

        var model = new GameObject("HumanoidModel");
        // The leg chain runs 0.92 − 0.44 − 0.40 = 0.08, so the foot bones sit at y 0.08. The shoe
        // box centred 0.04 lower, with half-height 0.04, puts the soles exactly at y 0.
        var hips = Bone(model.transform, "hips", new Vector3(0f, 0.92f, 0f));
        var spine = Bone(hips, "spine", new Vector3(0f, 0.10f, 0f));
        var chest = Bone(spine, "chest", new Vector3(0f, 0.22f, 0f));
        var neck = Bone(chest, "neck", new Vector3(0f, 0.24f, 0f));
        // Head bone height is 0.92 + 0.10 + 0.22 + 0.24 + 0.10 = 1.58. The head sphere centred
        // 0.11 higher with radius 0.13 tops out at 1.82.
        var head = Bone(neck, "head", new Vector3(0f, 0.10f, 0f));
        // Left-side bones sit at +x and right-side bones at −x, with the face toward −z, as the
        // eye and shoe offsets below show.
        var sl = Bone(chest, "shoulder_L", new Vector3(sx, 0.20f, 0f));
        var el = Bone(sl, "elbow_L", new Vector3(0f, -0.26f, 0f));
        var hl = Bone(el, "hand_L", new Vector3(0f, -0.24f, 0f));
        var sr = Bone(chest, "shoulder_R", new Vector3(-sx, 0.20f, 0f));
        var er = Bone(sr, "elbow_R", new Vector3(0f, -0.26f, 0f));
        var hr = Bone(er, "hand_R", new Vector3(0f, -0.24f, 0f));
        var jl = Bone(hips, "hip_L", new Vector3(hx, 0f, 0f));
        var kl = Bone(jl, "knee_L", new Vector3(0f, -0.44f, 0f));
        var fl = Bone(kl, "foot_L", new Vector3(0f, -0.40f, 0f));
        var jr = Bone(hips, "hip_R", new Vector3(-hx, 0f, 0f));
        var kr = Bone(jr, "knee_R", new Vector3(0f, -0.44f, 0f));
        var fr = Bone(kr, "foot_R", new Vector3(0f, -0.40f, 0f));

        // 腰・シャツ・首・頭
        Box(hips, new Vector3(0f, 0.02f, 0f), new Vector3(0.30f, 0.18f, 0.19f), cfg.Pants);
        if (cfg.IsGirl)
            Box(hips, new Vector3(0f, -0.08f, 0f), new Vector3(0.36f, 0.12f, 0.24f), cfg.Pants);
        Box(chest, new Vector3(0f, 0.10f, 0f), new Vector3(0.32f, 0.30f, 0.20f), cfg.Shirt);
        Cyl(neck, new Vector3(0f, 0.03f, 0f), 0.05f, 0.10f, Skin);
        Sph(head, new Vector3(0f, 0.11f, 0f), 0.13f, Skin);
        // The eyes sit at z −0.105, just inside the 0.13 radius of the head sphere, so they poke
        // out of the −z face.
        Sph(head, new Vector3(-0.05f, 0.13f, -0.105f), 0.019f, Eye);
        Sph(head, new Vector3(0.05f, 0.13f, -0.105f), 0.019f, Eye);
        BuildHair(head, cfg);

        // 腕・手
        Box(sl, new Vector3(0f, -0.13f, 0f), new Vector3(0.095f, 0.26f, 0.095f), cfg.Shirt);
        Box(sr, new Vector3(0f, -0.13f, 0f), new Vector3(0.095f, 0.26f, 0.095f), cfg.Shirt);
        Box(el, new Vector3(0f, -0.11f, 0f), new Vector3(0.08f, 0.22f, 0.08f), Skin);
        Box(er, new Vector3(0f, -0.11f, 0f), new Vector3(0.08f, 0.22f, 0.08f), Skin);
        Sph(hl, Vector3.zero, 0.05f, Skin);
        Sph(hr, Vector3.zero, 0.05f, Skin);

        // 脚・靴（足底が y=0）
        Box(jl, new Vector3(0f, -0.22f, 0f), new Vector3(0.13f, 0.44f, 0.13f), cfg.Pants);
        Box(jr, new Vector3(0f, -0.22f, 0f), new Vector3(0.13f, 0.44f, 0.13f), cfg.Pants);
        Box(kl, new Vector3(0f, -0.20f, 0f), new Vector3(0.11f, 0.40f, 0.11f), cfg.Pants);
        Box(kr, new Vector3(0f, -0.20f, 0f), new Vector3(0.11f, 0.40f, 0.11f), cfg.Pants);
        Box(fl, new Vector3(0f, -0.04f, -0.04f), new Vector3(0.12f, 0.08f, 0.20f), Shoe);
        Box(fr, new Vector3(0f, -0.04f, -0.04f), new Vector3(0.12f, 0.08f, 0.20f), Shoe);

        return model;
    }

    static void BuildHair(Transform head, HumanoidConfig cfg)
    {
        var c = cfg.Hair;
        switch (cfg.HairStyle)
        {
            case 1: // 男側ロング
                // Each long and twin-tail style flattens the head-top sphere to 75% height. The
                // boxes at +z hang behind the head.
                Sph(head, new Vector3(0f, 0.17f, 0.02f), 0.135f, c, new Vector3(1f, 0.75f, 1f));
                Box(head, new Vector3(0f, 0.06f, 0.045f), new Vector3(0.27f, 0.17f, 0.22f), c);
                break;
            case 2: // 女側ロング
                Sph(head, new Vector3(0f, 0.17f, 0.02f), 0.135f, c, new Vector3(1f, 0.75f, 1f));
                Box(head, new Vector3(0f, 0.06f, 0.05f), new Vector3(0.27f, 0.16f, 0.21f), c);
                Box(head, new Vector3(0f, -0.14f, 0.12f), new Vector3(0.22f, 0.36f, 0.08f), c);
                break;
            case 3: // ツインテール
                Sph(head, new Vector3(0f, 0.17f, 0.02f), 0.135f, c, new Vector3(1f, 0.75f, 1f));
                // The two tails use opposite z tilts so that they mirror each other across the
                // head.
                TiltBox(head, new Vector3(-0.16f, -0.03f, 0.05f), new Vector3(0.07f, 0.30f, 0.07f), c, -14f);
                TiltBox(head, new Vector3(0.16f, -0.03f, 0.05f), new Vector3(0.07f, 0.30f, 0.07f), c, 14f);
                break;
            default: // 短髪
                Sph(head, new Vector3(0f, 0.165f, 0.025f), 0.135f, c, new Vector3(1f, 0.72f, 1f));
                Box(head, new Vector3(0f, 0.09f, 0.09f), new Vector3(0.25f, 0.14f, 0.10f), c);
                break;
        }
    }

    static Transform Bone(Transform parent, string name, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        return go.transform;
    }

    static void Box(Transform p, Vector3 pos, Vector3 size, Color c)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Object.Destroy removes the collider at the end of the current frame, not immediately.
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(p, false);
        go.transform.localPosition = pos;
        // Unity's cube primitive is one unit on each side, so the scale equals the box size.
        go.transform.localScale = size;
        go.GetComponent<Renderer>().material = WorldBuilder.Lit(c);
    }

    static void TiltBox(Transform p, Vector3 pos, Vector3 size, Color c, float tiltZ)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(p, false);
        go.transform.localPosition = pos;
        go.transform.localScale = size;
        go.transform.localRotation = Quaternion.Euler(0f, 0f, tiltZ);
        go.GetComponent<Renderer>().material = WorldBuilder.Lit(c);
    }

    static void Sph(Transform p, Vector3 pos, float r, Color c, Vector3? stretch = null)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(p, false);
        go.transform.localPosition = pos;
        var s = stretch ?? Vector3.one;
        // Unity's sphere primitive has diameter 1, so the scale is twice the radius on each axis,
        // times the optional stretch.
        go.transform.localScale = new Vector3(r * 2f * s.x, r * 2f * s.y, r * 2f * s.z);
        go.GetComponent<Renderer>().material = WorldBuilder.Lit(c);
    }

    static void Cyl(Transform p, Vector3 pos, float r, float h, Color c)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(p, false);
        go.transform.localPosition = pos;
        // Unity's cylinder primitive is 2 units tall and 1 wide, so its height is halved and its
        // radius doubled.
        go.transform.localScale = new Vector3(r * 2f, h / 2f, r * 2f);
        go.GetComponent<Renderer>().material = WorldBuilder.Lit(c);
    }
}
