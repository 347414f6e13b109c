/*
 * Animates a bird model's named bones from how far the object's own transform moves, without
 * reading input. Setup has to run first: it indexes bones by name, records their rest rotations,
 * collects blink blend shapes, and only then lets Update run. Each frame Update derives a smoothed
 * horizontal speed, turns it into a 0–1 run factor, and drives breathing and bob, mirrored wing
 * flaps, head glances and foot swings as offsets multiplied onto the rest poses, then advances a
 * blink timer. Missing head, wing or foot bones are skipped by SetRot.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// metasora.glb（鳥）のボーンだけを動かすアニメータ。
/// 入力（WASD・ジャンプ・ダッシュ）は変更しない。
///
/// 動かすボーン名：
///   body / head / wing_L / wing_R / foot_L / foot_R
///
/// 移動量はプレイヤーの Transform から取る。body と羽が無い時はアニメできないので、
/// このスクリプトを無効にする。親子・座標系は触らない。
/// </summary>
public class BirdGlbAnimator : MonoBehaviour
{
    // ---- 既定値（設定 UI を出さず、全員この値で動かす）-------------------------------------------
    const float BreathHz    = 1.6f;  // 呼吸（胴体・頭の ふくらみ／ゆれ）の回数
    const float BreathDeg   = 1.6f;  // 呼吸の傾き。ごく小さく
    const float WingIdleDeg = 3.5f;  // 止まっている時の羽の動き
    const float WingFlapDeg = 34f;   // 走っている時の羽ばたきの大きさ
    const float FlapsPerMeter = 1.1f; // 1m進むあいだの羽ばたきの回数
    const float FootSwingDeg  = 18f;  // 足のブロックが蹴る角度
    const float FullSpeed   = 6f;    // これより速ければ「全速」
    const float BobHeight   = 0.02f; // はねる時の、上下のずれ（控えめ）

    Transform _body, _head, _wingL, _wingR, _footL, _footR;
    Quaternion _iBody, _iHead, _iWingL, _iWingR, _iFootL, _iFootR;
    Vector3    _iBodyPos;

    Vector3 _lastPos;
    float _speed;                 // なめらかにした速さ
    float _flapPhase;             // 羽ばたき（距離で進む）
    float _phase;                 // 呼吸など（時間で進む）
    bool _ready;

    // 首ふり
    float _headYaw, _headYawTarget;
    float _headYawVel;
    float _headNext;            // 次の首ふりまで
    float _blinkNext;           // 次のまばたきまで

    // まばたき
    readonly List<KeyValuePair<SkinnedMeshRenderer, int>> _blinks = new List<KeyValuePair<SkinnedMeshRenderer, int>>();
    float _blinkT = -1f;       // -1 = 閉じていない

    /// <summary>モデルのボーンを探し、初期姿勢を覚える。足りないボーンはその部分だけ動かさない。</summary>
    public bool Setup(GameObject model)
    {
        if(model == null) { enabled = false; return false; }

        var byName = new Dictionary<string, Transform>();
        foreach(var tr in model.GetComponentsInChildren<Transform>(true))
            if(!byName.ContainsKey(tr.name)) byName.Add(tr.name, tr);
        Transform Get(string s) { Transform t; return byName.TryGetValue(s, out t) ? t : null; }

        _body  = Get("body");   _head = Get("head");
        _wingL = Get("wing_L"); _wingR = Get("wing_R");
        _footL = Get("foot_L"); _footR = Get("foot_R");

        // body が無いか、羽が両方とも無ければアニメしない
        if(_body == null || (_wingL == null && _wingR == null)) { enabled = false; return false; }
        // Rest poses are stored so each frame sets rest × offset instead of piling offsets up.
        _iBody = _body.localRotation;   _iBodyPos = _body.localPosition;
        _iHead  = InitOf(_head);
        _iWingL = InitOf(_wingL);  _iWingR = InitOf(_wingR);
        _iFootL = InitOf(_footL);  _iFootR = InitOf(_footR);
        // まばたきの目玉（モデル内の SkinnedMeshRenderer から blink を持つもの）を集める
        foreach(var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)){
            var m = smr.sharedMesh; if(m == null) continue;
            for(int i = 0; i < m.blendShapeCount; i++){
                // Case-insensitive match; only the first blink shape per renderer is used.
                if(m.GetBlendShapeName(i).ToLowerInvariant() != "blink") continue;
                _blinks.Add(new KeyValuePair<SkinnedMeshRenderer,int>(smr, i));
                break;
            }
        }
        // 6.28 is about 2π, one full breathing cycle of random offset.
        _phase = Random.Range(0f, 6.28f);          // 複数羽でも揃いすぎない
        _headNext = Random.Range(1.5f, 4f);       // 最初の首ふりも散らす
        _blinkNext = Random.Range(1.5f, 5f);
        _lastPos = transform.position;
        _ready = true;
        Debug.Log($"[鳥アニメ] 有効 body={_body.name} head={_head != null} " +
                  $"wingL={_wingL != null} wingR={_wingR != null} blink={_blinks.Count}");
        return true;
    }

    void Update()
    {
        if(!_ready) return;
        float dt = Time.deltaTime;
        if(dt <= 0f) return;

        float t = Time.time + _phase;

        // --- 移動量（プレイヤーの Transform から。入力は読まないのでWASD操作は変わらない）
        Vector3 pos = transform.position;
        Vector3 d = pos - _lastPos; d.y = 0f;          // 上下の移動は速さに数えない
        _lastPos = pos;
        // Example: 0.1 m moved in 0.016 s gives 6.25 m/s; anything above 12 counts as 12.
        float instSpeed = Mathf.Min(d.magnitude / dt, 12f);   // 瞬間移動などでのスパイクだけ抑える
        // Lerp by 10·dt per frame, about 0.17 at 60 fps, so the speed settles within a few tenths
        // of a second.
        _speed = Mathf.Lerp(_speed, instSpeed, Mathf.Clamp01(10f * dt));
        // At 3 m/s a is 0.5; at 6 m/s or more it is 1.
        float a = Mathf.Clamp01(_speed / FullSpeed);

        // Flaps per second times 2π: at rest the phase still turns at 0.55 Hz for a slight
        // flutter; at 6 m/s it is 6 × 1.1 + 0.55 = 7.15 Hz.
        _flapPhase += (_speed * FlapsPerMeter + 0.55f) * dt * 2f * Mathf.PI;

        float flap = Mathf.Sin(_flapPhase);

        // ---------------- body ／ 呼吸
        float bodyPitch = Mathf.Sin(t * BreathHz) * BreathDeg * (1f - 0.6f * a);   // 走っている時は呼吸を控えめに
        _body.localRotation = _iBody * Quaternion.Euler(bodyPitch, 0f, 0f);
        // |flap| peaks twice per flap cycle, so the body bobs twice per flap, only while moving.
        _body.localPosition = _iBodyPos + new Vector3(0f, BobHeight * a * Mathf.Abs(flap)   // はねる時 上下する
                                                         + 0.004f * Mathf.Sin(t * BreathHz), 0f);

        // ---------------- 羽（横方向に ふるふる。left/right は反対の方向に開く）
        float wingDeg = (WingIdleDeg + WingFlapDeg * a) * flap;
        SetRot(_wingL, _iWingL, 0f,  0f, wingDeg);
        SetRot(_wingR, _iWingR, 0f,  0f, -wingDeg);  // 右はその逆

        // ---------------- 頭（ほぼ正面に向いて、思い出したよう少し横を見る）
        _headNext -= dt;
        if(_headNext <= 0f)
        {
            _headYawTarget = Random.value < .35f ? 0f : Random.Range(-60f, 60f);   // 35% は正面、それ以外は-60°〜60°
            _headNext = Random.Range(2f, 5f);                                      // 2〜5秒ごとに変える
        }
        // The target is scaled by 1 − a, so at full speed the head turns back to face forward.
        _headYaw = Mathf.SmoothDampAngle(_headYaw, _headYawTarget * (1f - a), ref _headYawVel, .35f);  // 0.35秒かけて なめらかに
        float headSway = 2f * Mathf.Sin(t * BreathHz * 0.5f);                      // 常にゆったり縦にゆれる
        SetRot(_head, _iHead, headSway, _headYaw, 0f);

        // ---------------- 足（前後にぶらぶら＝「走り」）
        float footDeg = FootSwingDeg * a * Mathf.Sin(_flapPhase * 0.5f);
        SetRot(_footL, _iFootL, footDeg, 0f, 0f);
        SetRot(_footR, _iFootR, -footDeg, 0f, 0f);

        // ---------------- 目パチ
        UpdateBlink(dt);
    }

    /// <summary>まばたき。おおむね 2〜6 秒ごとに両目が閉じて開く（カーブの全長 0.12 秒、close 100）。</summary>
    void UpdateBlink(float dt)
    {
        if(_blinks.Count == 0) return;
        if(_blinkT < 0f)                            // 閉じていない時：次のまばたきまで待つ
        {
            _blinkNext -= dt;
            if(_blinkNext > 0f) return;
            _blinkT = 0f;
            // The next countdown resumes only after this blink ends, so 2–6 s pass between the end
            // of one blink and the start of the next.
            _blinkNext = Random.Range(2f, 6f);
        }
        _blinkT += dt;
        // 閉じる(0→)0.06秒 → 開く(→0)0.06秒
        float c = _blinkT < 0.06f ? _blinkT / 0.06f : Mathf.Max(0f, (0.12f - _blinkT) / 0.06f);
        c = Mathf.Clamp01(c) * 100f;
        foreach(var e in _blinks)
            if(e.Key != null) e.Key.SetBlendShapeWeight(e.Value, c);
        if(_blinkT >= 0.12f) _blinkT = -1f;
    }

    static Quaternion InitOf(Transform tr) { return tr != null ? tr.localRotation : Quaternion.identity; }

    /// <summary>ボーンを「初期姿勢 × ずれ」にする。null（ボーンが無い）なら何もしない。</summary>
    static void SetRot(Transform bone, Quaternion init, float x, float y, float z)
    { if(bone != null) bone.localRotation = init * Quaternion.Euler(x, y, z); }
}
