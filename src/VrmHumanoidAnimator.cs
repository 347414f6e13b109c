/*
 * Animates a VRM avatar's control-rig bones procedurally each frame instead of playing clips.
 * Setup caches the humanoid bones and their rest rotations. Update then measures the object's
 * horizontal movement and smooths it into a speed that drives both a walk weight and a gait phase.
 * It builds Euler offsets that blend idle breathing with walking, overlays any emote started by
 * PlayEmote using the fade weight from EmoteWeight, and writes each offset onto its bone's rest
 * rotation. Update does nothing until Setup has succeeded.
 */
using UnityEngine;

/// <summary>
/// VRM(ランタイム)のアバターを「人型らしく」動かすアニメーター。
/// 「待機」「歩行」の2状態を、ボーンの回転で再現する。
///   ・待機: 腕下ろし + 呼吸（胸の微動）
///   ・歩行: 速度に応じた脚振り・腕振り・腰・重心の上下
/// コントロールリグのボーンへ Update で回転を書き込む。
/// </summary>
public class VrmHumanoidAnimator : MonoBehaviour
{
    /// <summary>
    /// Added on the Z axis of both upper arms, positive on the left and negative on the right.
    /// </summary>
    const float ArmDownDeg = 72f;          // 腕を下ろす角度（T字立ちからの方向）
    const float LegSwingDeg = 32f;         // 脚の振り幅
    const float ArmSwingDeg = 20f;         // 腕振りの振り幅
    const float KneeBendDeg = 40f;         // 膝の最大屈曲
    /// <summary>
    /// The phase grows by speed × dt × 1.9π, so one full 2π gait cycle covers 2 / 1.9 ≈ 1.05 m of
    /// travel.
    /// </summary>
    const float StepsPerMeter = 1.9f;      // 速度→位相の歩幅係数
    /// <summary>
    /// With the 1.6 factor in Update the walk weight reaches 1 at 8 / 1.6 = 5 m/s; 2.5 m/s gives
    /// 0.5.
    /// </summary>
    const float FullSpeed = 8f;            // 歩行強度の基準速度

    // キャッシュした人型ボーン
    Transform _hips, _spine, _chest, _lUpperLeg, _rUpperLeg, _lLowerLeg, _rLowerLeg;
    Transform _lUpperArm, _rUpperArm, _lLowerArm, _rLowerArm;
    Quaternion _iSpine, _iChest, _iHipsRot, _iLUpperLeg, _iRUpperLeg, _iLLowerLeg, _iRLowerLeg;
    Quaternion _iLUpperArm, _iRUpperArm, _iLLowerArm, _iRLowerArm;
    Vector3 _iHipsPos;

    Vector3 _lastPos;
    float _speed;              // 平滑化した速度（m/s）
    float _phase;              // 歩行位相（ラジアン）
    bool _ready;

    // 感情表現（ジェスチャー）。再生中のタイプと開始時刻
    string _emote; float _emoteStart; float _emoteDuration;

    /// <summary>感情表現を再生（wave/dance/jump/sit）。歩行中でも上書きして再生する。</summary>
    public void PlayEmote(string type)
    {
        _emote = type;
        _emoteStart = Time.time;
        // Any other type, including "jump" and unknown names, lasts 0.7 s; an unknown name matches
        // no case in Update and changes nothing.
        _emoteDuration = type == "dance" ? 4.0f : type == "sit" ? 8.0f : type == "wave" ? 2.6f : 0.7f;
    }

    // 診断ログ用
    Transform _diagRealLArm;

    public void Setup(UniVRM10.Vrm10Instance instance)
    {
        if (instance == null || instance.Runtime == null || instance.Runtime.ControlRig == null)
        {
            Debug.LogWarning("[VRMアニメ] コントロールリグが無いため待機/歩行アニメは無効です");
            enabled = false;
            return;
        }
        var rig = instance.Runtime.ControlRig;
        _hips = rig.GetBoneTransform(HumanBodyBones.Hips);
        _spine = rig.GetBoneTransform(HumanBodyBones.Spine);
        _chest = rig.GetBoneTransform(HumanBodyBones.Chest);
        _lUpperLeg = rig.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
        _rUpperLeg = rig.GetBoneTransform(HumanBodyBones.RightUpperLeg);
        _lLowerLeg = rig.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
        _rLowerLeg = rig.GetBoneTransform(HumanBodyBones.RightLowerLeg);
        _lUpperArm = rig.GetBoneTransform(HumanBodyBones.LeftUpperArm);
        _rUpperArm = rig.GetBoneTransform(HumanBodyBones.RightUpperArm);
        _lLowerArm = rig.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        _rLowerArm = rig.GetBoneTransform(HumanBodyBones.RightLowerArm);
        // Spine, chest and lower limbs may be missing; InitOf gives them identity and SetRot skips
        // them.
        if (_hips == null || _lUpperLeg == null || _rUpperLeg == null
            || _lUpperArm == null || _rUpperArm == null)
        {
            Debug.LogWarning("[VRMアニメ] 必須ボーンが見つからないため無効化します");
            enabled = false;
            return;
        }
        // Rest rotations are captured once; Update composes offsets onto these, so nothing
        // accumulates between frames.
        _iSpine = InitOf(_spine); _iChest = InitOf(_chest); _iHipsRot = _hips.localRotation;
        _iLUpperLeg = InitOf(_lUpperLeg); _iRUpperLeg = InitOf(_rUpperLeg);
        _iLLowerLeg = InitOf(_lLowerLeg); _iRLowerLeg = InitOf(_rLowerLeg);
        _iLUpperArm = InitOf(_lUpperArm); _iRUpperArm = InitOf(_rUpperArm);
        _iLLowerArm = InitOf(_lLowerArm); _iRLowerArm = InitOf(_rLowerArm);
        _iHipsPos = _hips.localPosition;
        // Starting from the current position keeps the first frame from reading a jump as speed.
        _lastPos = transform.position;
        _ready = true;
        // The bone the control rig drives for the left upper arm, kept only for the log line
        // below.
        rig.Bones.TryGetValue(HumanBodyBones.LeftUpperArm, out var ctrlLArm);
        _diagRealLArm = ctrlLArm != null ? ctrlLArm.ControlTarget : null;
        Debug.Log($"[VRMアニメ] rig={instance.Runtime.ControlRig != null} "
                + $"updateType={instance.UpdateType} instEnabled={instance.enabled} "
                + $"active={instance.gameObject.activeInHierarchy} "
                + $"ctrlLArm={_lUpperArm.name} init={_iLUpperArm.eulerAngles} "
                + $"realLArm={(_diagRealLArm != null ? _diagRealLArm.name : "null")} "
                + $"realInit={(_diagRealLArm != null ? _diagRealLArm.localRotation.eulerAngles.ToString() : "-")} "
                + $"rootChildren={ChildNames(transform)}");
    }
    static string ChildNames(Transform t)
    {
        var s = new System.Text.StringBuilder();
        foreach (Transform c in t) { if (s.Length > 0) s.Append('/'); s.Append(c.name); }
        return s.ToString();
    }

    void Update()
    {
        if (!_ready) return;
        float dt = Time.deltaTime;
        // A zero delta, as when time is paused, would divide by zero in the speed calculation.
        if (dt <= 0f) return;

        // ── 速度算出（平面移動のみ。落下は速度に含めない）──
        Vector3 pos = transform.position;
        Vector3 d = pos - _lastPos;
        d.y = 0f;
        _lastPos = pos;
        // Clamping at 12 m/s keeps teleports from spiking: a 1 m move in 0.016 s reads 62.5 m/s
        // and is cut to 12.
        float raw = Mathf.Min(d.magnitude / dt, 12f);
        // Exponential smoothing: at 60 fps the factor is about 0.17, so the speed closes about a
        // sixth of the gap each frame.
        _speed = Mathf.Lerp(_speed, raw, Mathf.Clamp01(10f * dt));
        float w = Mathf.Clamp01(_speed / FullSpeed * 1.6f); // 歩行強度 0..1

        _phase += _speed * dt * StepsPerMeter * Mathf.PI;   // 進んだ距離⇒歩幅サイクル
        float t = Time.time;
        float s = Mathf.Sin(_phase);

        // 基本ポーズ： 脚振り + 腕下ろし、呼吸は後で上乗せ
        Vector3 lThigh = new Vector3(-LegSwingDeg * s * w, 0f, 0f);
        Vector3 rThigh = new Vector3(LegSwingDeg * s * w, 0f, 0f);
        // Each knee bends only while its shifted sine is positive, half of every cycle; the right
        // knee runs half a cycle apart from the left.
        Vector3 lShin = new Vector3(Mathf.Max(0f, Mathf.Sin(_phase + 2.2f)) * KneeBendDeg * w, 0f, 0f);
        Vector3 rShin = new Vector3(Mathf.Max(0f, Mathf.Sin(_phase + Mathf.PI + 2.2f)) * KneeBendDeg * w, 0f, 0f);

        float breathe = 2.0f * Mathf.Sin(t * 1.2f) * (1f - w);
        Vector3 lArm = new Vector3(ArmSwingDeg * Mathf.Sin(_phase + Mathf.PI) * w, 0f, ArmDownDeg + breathe);
        Vector3 rArm = new Vector3(ArmSwingDeg * s * w, 0f, -(ArmDownDeg + breathe));

        // Forearms bend 6° standing and 18° at full walk weight.
        float crossBend = 12f * w + 6f;
        Vector3 lForearm = new Vector3(0f, crossBend, 0f);
        Vector3 rForearm = new Vector3(0f, -crossBend, 0f);

        Vector3 spineBend = new Vector3(6f * w, 0f, 0f);
        float breath = 2.5f * Mathf.Sin(t * 1.8f) * (1f - 0.5f * w);
        Vector3 chestBend = new Vector3(breath, 0f, 0f);

        float yaw = 0f;
        // The walk term rises from 0 to 0.025 twice per gait cycle, once per step; the idle term
        // sways by ±0.004.
        float bob = w * 0.025f * (0.5f - 0.5f * Mathf.Cos(2f * _phase)) + (1f - w) * 0.004f * Mathf.Sin(t * 1.8f);

        // ── 感情表現（上の待機/歩行と重み付き合成）──
        float ew = EmoteWeight();
        if (ew > 0f)
        {
            float et = t - _emoteStart;
            switch (_emote)
            {
                case "wave": // 右手を上げて大きく左右に振る
                    rArm = Vector3.Lerp(rArm, new Vector3(0f, 0f, +38f), ew);
                    rForearm = Vector3.Lerp(rForearm, new Vector3(0f, -(45f + 26f * Mathf.Sin(t * 13f)), 0f), ew);
                    break;
                case "dance": // 両腕を左右交互に大振り + 腰の振動
                    float dph = et * 11.3f;
                    lArm = Vector3.Lerp(lArm, new Vector3(0f, 0f, -(45f + 28f * Mathf.Sin(dph))), ew);
                    rArm = Vector3.Lerp(rArm, new Vector3(0f, 0f, +45f + 28f * Mathf.Sin(dph + Mathf.PI)), ew);
                    yaw = 12f * Mathf.Sin(dph * 0.5f) * ew;
                    bob += 0.05f * Mathf.Abs(Mathf.Sin(dph)) * ew;
                    break;
                case "jump": // 短い上下ジャンプ + 両腕を上げる
                    // jt runs 0 to 1 over 0.7 s, and 1.4·jt·(1−jt) lifts the hips by up to 0.35 at
                    // jt = 0.5.
                    float jt = Mathf.Clamp01(et / 0.7f);
                    lArm = Vector3.Lerp(lArm, new Vector3(0f, 0f, -95f), ew);
                    rArm = Vector3.Lerp(rArm, new Vector3(0f, 0f, 95f), ew);
                    bob += 1.4f * jt * (1f - jt);
                    break;
                case "sit": // 座り込む（歩き出したら終了）
                    // The second test keeps an end time already shortened, so later frames of
                    // walking do not push the end forward.
                    if (_speed > 1.0f && _emoteDuration > et + 0.3f)
                    {
                        _emoteDuration = et + 0.3f; // 残り0.3s で w=0 まで下がり歩行へ復帰
                    }
                    lThigh = Vector3.Lerp(lThigh, new Vector3(-85f, 0f, 0f), ew);
                    rThigh = Vector3.Lerp(rThigh, new Vector3(-85f, 0f, 0f), ew);
                    lShin = Vector3.Lerp(lShin, new Vector3(80f, 0f, 0f), ew);
                    rShin = Vector3.Lerp(rShin, new Vector3(80f, 0f, 0f), ew);
                    lArm = Vector3.Lerp(lArm, new Vector3(0f, 0f, 62f), ew);
                    rArm = Vector3.Lerp(rArm, new Vector3(0f, 0f, -62f), ew);
                    spineBend = Vector3.Lerp(spineBend, new Vector3(-4f, 0f, 0f), ew);
                    bob -= 0.42f * ew; // 座高を下げる
                    break;
            }
        }

        // ── 人型ボーンへ適用（初期回転は必ず init を基準にする）──
        SetRot(_lUpperLeg, _iLUpperLeg, lThigh);
        SetRot(_rUpperLeg, _iRUpperLeg, rThigh);
        SetRot(_lLowerLeg, _iLLowerLeg, lShin);
        SetRot(_rLowerLeg, _iRLowerLeg, rShin);
        SetRot(_lUpperArm, _iLUpperArm, lArm);
        SetRot(_rUpperArm, _iRUpperArm, rArm);
        SetRot(_lLowerArm, _iLLowerArm, lForearm);
        SetRot(_rLowerArm, _iRLowerArm, rForearm);
        SetRot(_spine, _iSpine, spineBend);
        SetRot(_chest, _iChest, chestBend);
        // Hips rotate only around Y and only the dance sets yaw; walking and other emotes leave it
        // at 0.
        _hips.localRotation = _iHipsRot * Quaternion.Euler(0f, yaw, 0f);
        // 重心の上下
        _hips.localPosition = _iHipsPos + new Vector3(0f, bob, 0f);
    }

    // ── 感情表現の重み：0.2秒でフェードイン、終了前0.3秒でフェードアウト ──
    float EmoteWeight()
    {
        if (_emote == null) return 0f;
        float et = Time.time - _emoteStart;
        // Clearing _emote here ends the emote for later frames without a separate timer.
        if (et >= _emoteDuration) { _emote = null; return 0f; }
        // For wave (2.6 s): at 0.1 s the weight is min(0.5, 8.3) = 0.5, in the middle it clamps to
        // 1, and at 2.45 s it is min(12.25, 0.5) = 0.5.
        return Mathf.Clamp01(Mathf.Min(et / 0.2f, (_emoteDuration - et) / 0.3f));
    }

    static Quaternion InitOf(Transform tr)
    {
        return tr != null ? tr.localRotation : Quaternion.identity;
    }

    static void SetRot(Transform bone, Quaternion init, Vector3 eulerOffset)
    {
        if (bone != null) bone.localRotation = init * Quaternion.Euler(eulerOffset);
    }
}
