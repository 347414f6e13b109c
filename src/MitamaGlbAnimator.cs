/*
 * Drives a loaded model's bones and blend shapes each frame without an animation controller:
 * walking is synthesized from the object's own horizontal movement, with emotes, talking and
 * blinking layered on top. Setup must run first; it finds bones and shape keys by exact name,
 * records each bone's starting local pose, and disables the component when hips or either hip
 * joint is missing. Update estimates speed, advances a gait phase, builds Euler offsets per bone,
 * lets an active emote blend them toward fixed poses, and writes each rotation as rest pose times
 * offset. PlayEmote and PlayTalk only store timestamps that Update reads.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mitama GLBのリグを簡易的な回転オフセット＋モーフで駆動する：
/// 歩行を脚・腕の前後回転と重心の上下動で合成し、移動の速さで振幅を変える。
/// 移動速度が下がると歩行の振幅はフェードアウトする。
/// 口は発声中に口形モーフを合成し、joy はエモート再生中だけ出す。
///
/// 想定ボーン（hips/hip_L/hip_R）が見つからない場合は無効化。
/// </summary>
public class MitamaGlbAnimator : MonoBehaviour
{
    private Transform _hips, _spine, _chest, _head;
    private Transform _hipL, _hipR, _kneeL, _kneeR;
    private Transform _shoulderL, _shoulderR, _elbowL, _elbowR;
    /// <summary>
    /// Rest rotations captured in Setup; offsets are applied on top of these, so the rest pose is
    /// kept across frames.
    /// </summary>
    private Quaternion _iSpine, _iChest, _iHead, _iHipsRot;
    private Quaternion _iHipL, _iHipR, _iKneeL, _iKneeR, _iShoulderL, _iShoulderR, _iElbowL, _iElbowR;
    private Vector3 _iHipsPos;

    /// <summary>
    /// Maps a shape key name to each renderer and index that has it, so one key can drive several
    /// meshes.
    /// </summary>
    private readonly Dictionary<string, List<(SkinnedMeshRenderer smr, int index)>> _morphs =
        new Dictionary<string, List<(SkinnedMeshRenderer, int)>>();
    private float _nextBlinkTime;

    // 発声中: この時刻まで口形モーフを動かす
    private float _talkUntil;

    // 移動状態
    private Vector3 _lastPos;
    private float _speed;     // 指数平滑した速度（m/s）
    private float _phase;     // 歩行位相（rad）
    private bool _ready;

    // エモート（クライアント側演出）
    private string _emote;
    private float _emoteStart, _emoteDuration;
    public void PlayEmote(string type)
    {
        _emote = type;
        _emoteStart = Time.time;
        // Seconds: dance 4, sit 8, wave 2.6, and 0.7 for jump or any other name; a name with no
        // case in Update still gets a weight but changes no pose.
        _emoteDuration = type == "dance" ? 4.0f : type == "sit" ? 8.0f : type == "wave" ? 2.6f : 0.7f;
    }

    /// <summary>
    /// Each call restarts a 1.8 s window, so repeated calls keep the mouth moving.
    /// </summary>
    public void PlayTalk() => _talkUntil = Time.time + 1.8f;

    public void Setup(GameObject model)
    {
        if (!model) { enabled = false; return; }
        Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
        Transform Get(string n) => byName.TryGetValue(n, out var tr) ? tr : null;

        // Includes inactive nodes; with duplicate names the first one met in the hierarchy walk
        // wins.
        foreach (var t in model.GetComponentsInChildren<Transform>(true))
        {
            if (!byName.ContainsKey(t.name)) byName.Add(t.name, t);
        }

        _hips = Get("hips"); _spine = Get("spine"); _chest = Get("chest"); _head = Get("head");
        _hipL = Get("hip_L"); _hipR = Get("hip_R"); _kneeL = Get("knee_L"); _kneeR = Get("knee_R");
        _shoulderL = Get("shoulder_L"); _shoulderR = Get("shoulder_R");
        _elbowL = Get("elbow_L"); _elbowR = Get("elbow_R");

        // Only these three are required; other missing bones stay null and SetRot skips them.
        if (_hips == null || _hipL == null || _hipR == null)
        {
            var names = new System.Text.StringBuilder();
            int cap = 0;
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                if (cap++ >= 40) { names.Append("..."); break; }
                if (names.Length > 0) names.Append('/');
                names.Append(t.name);
            }
            Debug.LogWarning("[Mitamaアニメ] 想定ボーン(hips/hip_L/hip_R)が見つからないため無効化します / 実際のノード名(先頭40): " + names);
            enabled = false;
            return;
        }

        _iSpine = InitOf(_spine); _iChest = InitOf(_chest); _iHead = InitOf(_head);
        _iHipsRot = _hips.localRotation;
        _iHipL = InitOf(_hipL); _iHipR = InitOf(_hipR); _iKneeL = InitOf(_kneeL); _iKneeR = InitOf(_kneeR);
        _iShoulderL = InitOf(_shoulderL); _iShoulderR = InitOf(_shoulderR);
        _iElbowL = InitOf(_elbowL); _iElbowR = InitOf(_elbowR);
        _iHipsPos = _hips.localPosition;

        // Every key gets a list even with no matching mesh, so SetMorph finds it and loops over
        // nothing.
        foreach (var n in new[] { "blink", "joy", "aa", "ih", "ou" })
            _morphs[n] = new List<(SkinnedMeshRenderer, int)>();
        foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr.sharedMesh == null) continue;
            foreach (var n in new[] { "blink", "joy", "aa", "ih", "ou" })
            {
                int i = smr.sharedMesh.GetBlendShapeIndex(n);
                if (i >= 0) _morphs[n].Add((smr, i));
            }
        }

        _nextBlinkTime = Time.time + Random.Range(2f, 5f);
        // Seeds the position so the first Update does not read placement as movement.
        _lastPos = transform.position;
        _ready = true;
    }

    // 歩行骨格の振幅
    private const float LegSwingDeg = 30f;    // 股関節の前後振り
    private const float ArmSwingDeg = 18f;    // 歩行時の腕振り（逆位相）
    private const float KneeBendDeg = 38f;    // 遊脚の膝屈曲ピーク
    /// <summary>
    /// Phase grows by speed × 1.9 × π per second: at 5 m/s that is about 29.8 rad, or 4.75 sine
    /// cycles; each cycle swings both legs, giving 9.5 steps, which is 1.9 per metre.
    /// </summary>
    private const float StepsPerMeter = 1.9f;
    private const float FullSpeed = 8f;

    private void Update()
    {
        if (!_ready) return;
        float dt = Time.deltaTime;
        // A zero frame time, as when paused, would divide by zero in the speed estimate.
        if (dt <= 0f) return;

        // --- 速度を移動差分から推定（CharacterController非依存） ---
        Vector3 pos = transform.position;
        Vector3 d = pos - _lastPos;
        // Vertical motion is dropped so only ground travel drives the gait.
        d.y = 0f;
        _lastPos = pos;
        // Capped at 12 m/s so a one-frame teleport cannot spike the smoothed speed.
        float instSpeed = Mathf.Min(d.magnitude / dt, 12f);
        // Exponential smoothing: at 60 fps the factor is about 0.17, so roughly 93% of a change is
        // reached within 0.25 s.
        _speed = Mathf.Lerp(_speed, instSpeed, Mathf.Clamp01(10f * dt));

        // 歩行重み：停止時はフェードアウト
        float walk = Mathf.Clamp01(_speed / FullSpeed * 1.6f);
        _phase += _speed * dt * StepsPerMeter * Mathf.PI;

        float t = Time.time;
        float s = Mathf.Sin(_phase);

        // --- 骨格：歩行オフセット ---
        // 股関節：左右逆位相で前後に振る
        var rHL = new Vector3(LegSwingDeg * s * walk, 0f, 0f);
        var rHR = new Vector3(-LegSwingDeg * s * walk, 0f, 0f);
        // 膝：遊脚側のみ屈曲させる
        var rKL = new Vector3(-Mathf.Max(0f, Mathf.Sin(_phase + 2.2f)) * KneeBendDeg * walk, 0f, 0f);
        var rKR = new Vector3(-Mathf.Max(0f, Mathf.Sin(_phase + Mathf.PI + 2.2f)) * KneeBendDeg * walk, 0f, 0f);
        // 上腕：脚と逆位相
        var rSL = new Vector3(ArmSwingDeg * Mathf.Sin(_phase + Mathf.PI) * walk, 0f, 0f);
        var rSR = new Vector3(ArmSwingDeg * s * walk, 0f, 0f);
        // 肘：わずかに曲げ、歩行時は曲げを強める
        float armBase = 8f * walk + 2f;
        var rEL = new Vector3(armBase, 0f, 0f);
        var rER = new Vector3(armBase, 0f, 0f);
        // 脊椎：歩行時にわずかに傾ける。胸：ゆったりしたしなり。頭：停止時のゆらぎ
        float sway = 2.5f * Mathf.Sin(t * 1.8f) * (1f - 0.5f * walk);
        var rSpine = new Vector3(-4f * walk, 0f, 0f);
        var rChest = new Vector3(sway, 0f, 0f);
        var rHead = new Vector3(0f, 3f * Mathf.Sin(t * 0.7f) * (1f - walk), 0f);

        // --- 骨盤の上下（歩行は二重拍） ---
        float bob = 0f;
        // 0.5 − 0.5·cos(2φ) equals sin²φ, so the pelvis rises twice per gait cycle, once per step,
        // at most 0.025.
        float bobWalk = walk * 0.025f * (0.5f - 0.5f * Mathf.Cos(2f * _phase));
        float bobIdle = (1f - walk) * 0.004f * Mathf.Sin(t * 1.8f);
        float hipYaw = 0f;

        // --- エモート：再生中は基準姿勢を上書きする ---
        float emoteW = EmoteWeight();
        float emoteJoy = 0f;
        if (emoteW > 0f)
        {
            float te = t - _emoteStart;
            switch (_emote)
            {
                case "wave":
                    // 右腕を頭上へ掲げて左右に振る
                    rSR = Vector3.Lerp(rSR, new Vector3(0f, 0f, -125f), emoteW);
                    rER = Vector3.Lerp(rER, new Vector3(0f, 0f, -(25f + ArmSwingDeg * Mathf.Sin(t * 13f))), emoteW);
                    emoteJoy = 0.8f * emoteW;
                    break;
                case "dance":
                    {
                        float w = te * 11.3f;  // リズミカルに腕を振り、腰をひねって跳ねる
                        rSL = Vector3.Lerp(rSL, new Vector3(0f, 0f, 55f + 28f * Mathf.Sin(w)), emoteW);
                        rSR = Vector3.Lerp(rSR, new Vector3(0f, 0f, -(55f + 28f * Mathf.Sin(w + Mathf.PI))), emoteW);
                        hipYaw = 12f * Mathf.Sin(w * 0.5f) * emoteW;
                        bob += 0.05f * Mathf.Abs(Mathf.Sin(w)) * emoteW;
                        emoteJoy = emoteW;
                        break;
                    }
                case "jump":
                    {
                        float phase = Mathf.Clamp01(te / 0.7f);
                        rSL = Vector3.Lerp(rSL, new Vector3(0f, 0f, 105f), emoteW);
                        rSR = Vector3.Lerp(rSR, new Vector3(0f, 0f, -105f), emoteW);
                        // A parabola over the jump: at p = 0.5 it peaks at 1.4 × 0.25 = 0.35 and
                        // returns to zero at p = 1.
                        bob += 1.4f * phase * (1f - phase);
                        emoteJoy = 0.6f * emoteW;
                        break;
                    }
                case "sit":
                    // Setting the end 0.3 s ahead puts EmoteWeight straight into its 0.3 s
                    // fade-out; the guard stops an ending sit from being extended.
                    if (_speed > 1f && _emoteDuration > te + 0.3f) _emoteDuration = te + 0.3f;  // 歩き出したら終了
                    rHL = Vector3.Lerp(rHL, new Vector3(85f, 0f, 0f), emoteW);
                    rHR = Vector3.Lerp(rHR, new Vector3(85f, 0f, 0f), emoteW);
                    rKL = Vector3.Lerp(rKL, new Vector3(-80f, 0f, 0f), emoteW);
                    rKR = Vector3.Lerp(rKR, new Vector3(-80f, 0f, 0f), emoteW);
                    rSL = Vector3.Lerp(rSL, new Vector3(0f, 0f, 15f), emoteW);
                    rSR = Vector3.Lerp(rSR, new Vector3(0f, 0f, -15f), emoteW);
                    rSpine = Vector3.Lerp(rSpine, new Vector3(4f, 0f, 0f), emoteW);
                    bob -= 0.42f * emoteW;
                    break;
            }
        }

        SetRot(_hipL, _iHipL, rHL); SetRot(_hipR, _iHipR, rHR);
        SetRot(_kneeL, _iKneeL, rKL); SetRot(_kneeR, _iKneeR, rKR);
        SetRot(_shoulderL, _iShoulderL, rSL); SetRot(_shoulderR, _iShoulderR, rSR);
        SetRot(_elbowL, _iElbowL, rEL); SetRot(_elbowR, _iElbowR, rER);
        SetRot(_spine, _iSpine, rSpine); SetRot(_chest, _iChest, rChest); SetRot(_head, _iHead, rHead);

        // Walk offsets never rotate the hips; hipYaw is non-zero only during dance.
        _hips.localRotation = _iHipsRot * Quaternion.Euler(0f, hipYaw, 0f); // 腰はダンス時のひねりのみ
        // Only Y changes: emote, walk and idle bobs are summed onto the rest position.
        _hips.localPosition = _iHipsPos + new Vector3(0f, bob + bobWalk + bobIdle, 0f);

        // --- モーフ：口形＝発声、joy＝エモート ---
        SetMorph("joy", emoteJoy * 100f);
        UpdateTalk(t);
        UpdateBlink(t);
    }

    // 発声中は aa/ih/ou の口形を周期的に合成する
    private void UpdateTalk(float t)
    {
        bool talk = t < _talkUntil;
        // Negative sine halves clamp to zero so each shape pulses; outside the window all three
        // are written as zero, closing the mouth.
        float aa = talk ? Mathf.Max(0f, Mathf.Sin(t * 11f)) * 60f : 0f;
        float ih = talk ? Mathf.Max(0f, Mathf.Sin(t * 7f + 1.3f)) * 35f : 0f;
        float ou = talk ? Mathf.Max(0f, Mathf.Sin(t * 9f + 2.1f)) * 30f : 0f;
        SetMorph("aa", aa);
        SetMorph("ih", ih);
        SetMorph("ou", ou);
    }

    private void UpdateBlink(float t)
    {
        float w = 0f;
        if (t >= _nextBlinkTime)
        {
            float local = t - _nextBlinkTime;
            // A blink lasts 0.16 s, rising linearly to 100 at 0.08 s and falling back; once over,
            // the next is set 2.5 to 5.5 s ahead and this frame writes zero.
            if (local >= 0.16f) _nextBlinkTime = t + Random.Range(2.5f, 5.5f);
            else
            {
                float half = 0.08f;
                w = (local < half ? local / half : 1f - (local - half) / half) * 100f;
            }
        }
        SetMorph("blink", w);
    }

    private void SetMorph(string name, float weight)
    {
        if (!_morphs.TryGetValue(name, out var list)) return;
        // Unity's bool check skips renderers destroyed since Setup.
        foreach (var (smr, idx) in list) if (smr) smr.SetBlendShapeWeight(idx, weight);
    }

    // エモートの時間的重み：0.2秒でイン、終了0.3秒前からアウト
    private float EmoteWeight()
    {
        if (_emote == null) return 0f;
        float e = Time.time - _emoteStart;
        // Clears the emote when its time is up, so later calls return at the null check.
        if (e >= _emoteDuration) { _emote = null; return 0f; }
        // Example: a 2.6 s wave at 0.1 s gives min(0.5, 8.33) = 0.5, and at 2.45 s gives
        // min(12.25, 0.5) = 0.5.
        return Mathf.Clamp01(Mathf.Min(e / 0.2f, (_emoteDuration - e) / 0.3f));
    }

    private static Quaternion InitOf(Transform tr) => tr != null ? tr.localRotation : Quaternion.identity;
    private static void SetRot(Transform bone, Quaternion init, Vector3 eulerOffset)
    {
        // The offset acts in the bone's rest frame, applied after the initial rotation.
        if (bone != null) bone.localRotation = init * Quaternion.Euler(eulerOffset);
    }
}
