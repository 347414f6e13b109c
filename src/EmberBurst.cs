/*
 * Spawns a short-lived cluster of glowing spheres at a position: Play creates a host object
 * carrying this component, Start scatters Count spheres with random upward velocities, and Update
 * drifts and shrinks them linearly over time, then destroys the host and its children after Life
 * seconds.
 */
using UnityEngine;

/// <summary>
/// 当たり判定が出たときの火の粉。
/// 光る小さな球を飛び散らせ、上へ漂わせながら縮めて 1.8 秒で消える。
/// </summary>
public class EmberBurst : MonoBehaviour
{
    const int Count = 16;        // 約16個
    const float Life = 1.8f;

    Transform[] _parts;
    Vector3[]   _vel;
    float _t;

    public static void Play(Vector3 position) => new GameObject("EmberBurst") { transform = { position = position } }.AddComponent<EmberBurst>();

    void Start()
    {
        _parts = new Transform[Count];  _vel = new Vector3[Count];
        Material m = WorldBuilder.Glow(new Color(1f, 0.62f, 0.22f), 2.2f);
        for(int i = 0; i < Count; i++)
        {
            // 16個ほどの球が、上に 0.4m・左右に 0.35m の範囲に散らばる
            var o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var c = o.GetComponent<Collider>(); if(c != null) Destroy(c);
            o.transform.SetParent(transform, false);
            o.transform.localPosition = new Vector3(Random.Range(-0.35f, 0.35f),     // 左右 0.35m
                                                    Random.Range(0f, 0.40f),         // 上に 0.4m
                                                    Random.Range(-0.35f, 0.35f));
            // Update replaces this scale every frame with 0.12 × life, the same for all spheres.
            o.transform.localScale = Vector3.one * Random.Range(0.05f, 0.12f);
            o.GetComponent<Renderer>().material = m;
            _parts[i] = o.transform;
            _vel[i] = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(1.6f, 3.2f), Random.Range(-0.5f, 0.5f));
        }
    }

    void Update()
    {
        _t += Time.deltaTime;
        float life = 1f - Mathf.Clamp01(_t / Life);
        for(int i = 0; i < _parts.Length; i++)
        {
            if(_parts[i] == null) continue;
            // Sideways sway, offset by i so the spheres do not move in step.
            _vel[i].x += Mathf.Sin(Time.time * 3f + i) * 0.6f * Time.deltaTime;
            _parts[i].localPosition += _vel[i] * Time.deltaTime;
            // Example: at 0.9 s life is 0.5, so each sphere is 0.06 across.
            _parts[i].localScale = Vector3.one * (0.12f * life);
        }
        // Destroying the host also removes every sphere parented under it.
        if(_t >= Life) Destroy(gameObject);
    }
}
