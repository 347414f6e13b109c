/*
 * Rebuilds a set of primitive shapes under a child named "Accessories" of the given root, driven
 * by four string fields of an avatar config: head, face, back and effect. Apply drops any earlier
 * host, creates a fresh one, and passes each field to a switch that places shapes at fixed local
 * offsets; a missing or unknown value places nothing for that slot. The shape helpers follow one
 * pattern: create the object, remove its collider, parent it without keeping world position, then
 * set local position, scale and material. Colours are hex strings turned into materials by
 * WorldBuilder.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class AccessoryBuilder
{
    public static void Apply(Transform root, JToken avatarConfig)
    {
        // With no root, nothing is touched, not even an existing host.
        if (root == null) return;
        Transform old = root.Find("Accessories");
        // Object.Destroy runs only at the end of the frame, so the old host is first taken off the
        // root; root.Find then never returns it if called again in the same frame.
        if (old != null) { old.SetParent(null, false); Object.Destroy(old.gameObject); }
        // The host is created even when the config is null, so a null config leaves an empty host
        // and clears earlier accessories.
        GameObject host = new GameObject("Accessories");
        // worldPositionStays false puts the host at the root's local origin, so every offset below
        // is relative to the root.
        host.transform.SetParent(root, false);
        if (avatarConfig == null) return;
        // A missing key gives null through ?., and null matches no case, so that slot stays empty.
        BuildHead(host.transform, avatarConfig["head_accessory"]?.ToString());
        BuildFace(host.transform, avatarConfig["face_accessory"]?.ToString());
        BuildBack(host.transform, avatarConfig["back_accessory"]?.ToString());
        BuildEffect(host.transform, avatarConfig["effect"]?.ToString());
    }

    private static void BuildHead(Transform p, string type)
    {
        switch (type)
        {
            case "hat_crown":
                Cyl(p, new Vector3(0, 1.92f, 0), 0.14f, 0.09f, Glow("FFD700", 0.7f));
                // Four prongs at quarter turns on a 0.11 ring: i=0 gives a=0 and position (0, 2.0,
                // 0.11); i=1 gives a=π/2 and (0.11, 2.0, 0).
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI / 2f;
                    Box(p, new Vector3(Mathf.Sin(a) * 0.11f, 2.0f, Mathf.Cos(a) * 0.11f), new Vector3(0.04f, 0.09f, 0.04f), Glow("FFD700", 0.7f));
                }
                break;
            case "hat_cap":
                // The stretch (1, 0.55, 1) flattens the sphere into a dome 0.34 wide and 0.187
                // tall; the box below is the peak in front.
                Sph(p, new Vector3(0, 1.90f, 0), 0.17f, Lit("2E5AAC"), new Vector3(1, 0.55f, 1));
                Box(p, new Vector3(0, 1.86f, 0.20f), new Vector3(0.24f, 0.03f, 0.16f), Lit("2E5AAC"));
                break;
            case "cat_ears":
                Cone(p, new Vector3(-0.10f, 2.0f, 0), new Vector3(0.12f, 0.16f, 0.08f), Lit("3A3A3A"));
                Cone(p, new Vector3(0.10f, 2.0f, 0), new Vector3(0.12f, 0.16f, 0.08f), Lit("3A3A3A"));
                break;
            case "bunny_ears":
                // Radius 0.07 with stretch (0.6, 3.2, 0.6) gives a scale of 0.084 × 0.448 × 0.084,
                // a tall thin ear.
                Sph(p, new Vector3(-0.08f, 2.12f, 0), 0.07f, Lit("F5F5F5"), new Vector3(0.6f, 3.2f, 0.6f));
                Sph(p, new Vector3(0.08f, 2.12f, 0), 0.07f, Lit("F5F5F5"), new Vector3(0.6f, 3.2f, 0.6f));
                break;
            case "halo":
                // Cyl halves the height, so 0.02 becomes a y-scale of 0.01 under a 0.34 diameter:
                // a flat glowing ring.
                Cyl(p, new Vector3(0, 2.15f, 0), 0.17f, 0.02f, Glow("FFE066", 1.6f));
                break;
        }
    }

    private static void BuildFace(Transform p, string type)
    {
        switch (type)
        {
            case "glasses":
                // Two lenses at x = ±0.07 with a thin bridge between them, all just in front of
                // the face at z 0.16.
                Box(p, new Vector3(-0.07f, 1.66f, 0.16f), new Vector3(0.09f, 0.07f, 0.02f), Lit("222222"));
                Box(p, new Vector3(0.07f, 1.66f, 0.16f), new Vector3(0.09f, 0.07f, 0.02f), Lit("222222"));
                Box(p, new Vector3(0.0f, 1.66f, 0.16f), new Vector3(0.06f, 0.015f, 0.015f), Lit("222222"));
                break;
            case "sunglasses":
                // One wide dark bar covers both eyes instead of separate lenses.
                Box(p, new Vector3(0.0f, 1.66f, 0.16f), new Vector3(0.24f, 0.07f, 0.02f), Glow("111111", 0.1f));
                break;
            case "mask":
                Box(p, new Vector3(0.0f, 1.56f, 0.15f), new Vector3(0.20f, 0.12f, 0.04f), Lit("F8F8F8"));
                break;
        }
    }

    private static void BuildBack(Transform p, string type)
    {
        switch (type)
        {
            case "wings_angel":
                // The same Wing call mirrored by side, −1 for left and 1 for right.
                Wing(p, -1, Lit("FFFFFF"));
                Wing(p, 1, Lit("FFFFFF"));
                break;
            case "wings_demon":
                Wing(p, -1, Lit("5A1030"));
                Wing(p, 1, Lit("5A1030"));
                break;
            case "cape":
                Box(p, new Vector3(0.0f, 1.15f, -0.18f), new Vector3(0.42f, 0.75f, 0.03f), Lit("B03030"));
                break;
        }
    }

    /// <summary>
    /// side flips the x offset and both the yaw and roll angles, so the left wing sits at x −0.22
    /// with rotation (0, −12, −24) and the right is its mirror.
    /// </summary>
    private static void Wing(Transform p, int side, Material m)
    {
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Removing the collider keeps the piece out of physics; Object.Destroy takes effect at the
        // end of the frame.
        Object.Destroy(body.GetComponent<Collider>());
        body.transform.SetParent(p, false);
        body.transform.localPosition = new Vector3(0.22f * side, 1.45f, -0.16f);
        body.transform.localScale = new Vector3(0.36f, 0.5f, 0.03f);
        body.transform.localRotation = Quaternion.Euler(0, 12f * side, 24f * side);
        body.GetComponent<Renderer>().material = m;
    }

    private static void BuildEffect(Transform p, string type)
    {
        switch (type)
        {
            case "sparkle":
                Sph(p, new Vector3(0.28f, 1.8f, 0.1f), 0.045f, Glow("FFF176", 2.2f));
                Sph(p, new Vector3(-0.24f, 1.5f, -0.12f), 0.04f, Glow("FFF176", 2.2f));
                Sph(p, new Vector3(0.10f, 2.1f, -0.2f), 0.035f, Glow("FFF176", 2.2f));
                break;
            case "flame":
                Cone(p, new Vector3(0, 2.12f, 0), new Vector3(0.12f, 0.22f, 0.12f), Glow("FF5722", 2.4f));
                break;
            case "aura":
                Cyl(p, new Vector3(0, 0.04f, 0), 0.5f, 0.015f, Glow("7FD4FF", 1.4f));
                break;
        }
    }

    /// <summary>
    /// Thin wrappers so the shape calls above can pass hex strings; Glow also takes an intensity.
    /// </summary>
    private static Material Lit(string hex) => WorldBuilder.Lit(WorldBuilder.FromHex(hex));
    private static Material Glow(string hex, float i) => WorldBuilder.Glow(WorldBuilder.FromHex(hex), i);

    private static void Box(Transform p, Vector3 pos, Vector3 size, Material m)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.Destroy(g.GetComponent<Collider>());
        g.transform.SetParent(p, false);
        g.transform.localPosition = pos;
        g.transform.localScale = size;
        g.GetComponent<Renderer>().material = m;
    }

    /// <summary>
    /// r is a radius, so each axis scales to the diameter 2r, multiplied by stretch; without
    /// stretch the sphere is uniform.
    /// </summary>
    private static void Sph(Transform p, Vector3 pos, float r, Material m, Vector3? stretch = null)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.Destroy(g.GetComponent<Collider>());
        g.transform.SetParent(p, false);
        g.transform.localPosition = pos;
        Vector3 s = stretch ?? Vector3.one;
        g.transform.localScale = new Vector3(r * 2f * s.x, r * 2f * s.y, r * 2f * s.z);
        g.GetComponent<Renderer>().material = m;
    }

    /// <summary>
    /// Unity's built-in cylinder is 1 unit wide and 2 units tall, so r * 2 gives diameter 2r and h
    /// / 2 gives height h.
    /// </summary>
    private static void Cyl(Transform p, Vector3 pos, float r, float h, Material m)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Object.Destroy(g.GetComponent<Collider>());
        g.transform.SetParent(p, false);
        g.transform.localPosition = pos;
        g.transform.localScale = new Vector3(r * 2f, h / 2f, r * 2f);
        g.GetComponent<Renderer>().material = m;
    }

    /// <summary>
    /// Built from WorldBuilder's cone mesh with no collider ever added, unlike the primitive-based
    /// helpers.
    /// </summary>
    private static void Cone(Transform p, Vector3 pos, Vector3 size, Material m)
    {
        GameObject g = new GameObject("cone");
        g.transform.SetParent(p, false);
        g.transform.localPosition = pos;
        g.transform.localScale = size;
        g.AddComponent<MeshFilter>().sharedMesh = WorldBuilder.ConeMesh();
        MeshRenderer mr = g.AddComponent<MeshRenderer>();
        // _Cull is set on the material passed in, before it is assigned; for a shader that reads
        // _Cull as its cull mode, 0 means no culling, so both faces draw.
        m.SetFloat("_Cull", 0f);
        mr.material = m;
    }
}
