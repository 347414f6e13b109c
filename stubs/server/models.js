// ゲームサーバーの代役が配る模型と画像: GLB（glTF 2.0 バイナリ）と PNG をその場で組み立てる。
// 骨組みは入れず（skin なし）、ノードの名前と位置、箱のメッシュ、モーフだけを持たせる。
'use strict';
const zlib = require('zlib');

const ARRAY_BUFFER = 34962, ELEMENT_ARRAY_BUFFER = 34963;
// 箱の部品: 中心 c と大きさ s
const B = (c, s) => ({ c, s });

// 部品（箱）をまとめて一つのメッシュにする。面ごとに 4 頂点（法線つき）と 2 枚の三角形。
// morphs は { 名前: (頂点, 部品) → 変位 }
function mesh(color, parts, morphs, emissive) {
    const m = { pos: [], nrm: [], idx: [], tags: [], color, emissive };
    for (const part of parts) {
        for (let a = 0; a < 3; a++) {
            for (const s of [1, -1]) {
                const b = (a + 1) % 3, c = (a + 2) % 3, base = m.pos.length / 3;
                for (const [u, v] of [[-1, -1], [1, -1], [1, 1], [-1, 1]]) {
                    const p = [...part.c], n = [0, 0, 0];
                    p[a] += s * part.s[a] / 2; p[b] += u * part.s[b] / 2; p[c] += v * part.s[c] / 2;
                    n[a] = s;
                    m.pos.push(...p); m.nrm.push(...n); m.tags.push(part);
                }
                m.idx.push(...(s > 0 ? [0, 1, 2, 0, 2, 3] : [0, 2, 1, 0, 3, 2]).map(i => base + i));
            }
        }
    }
    m.targets = Object.entries(morphs || {}).map(([name, fn]) => ({
        name,
        deltas: m.tags.flatMap((part, i) => fn(m.pos.slice(i * 3, i * 3 + 3), part)),
    }));
    return m;
}

// ノード一覧（親は名前で指す）から GLB のバイト列を作る
function toGlb(nodes, extensions) {
    const json = {
        asset: { version: '2.0', generator: 'stand-in game server' },
        scene: 0, scenes: [{ nodes: [] }], nodes: [], meshes: [], materials: [],
        accessors: [], bufferViews: [], buffers: [],
    };
    const bins = [];
    let offset = 0;
    const accessor = (values, isIndex, withBounds) => {
        const arr = isIndex ? new Uint16Array(values) : new Float32Array(values);
        const buf = Buffer.from(arr.buffer);
        const pad = (4 - buf.length % 4) % 4;
        json.bufferViews.push({ buffer: 0, byteOffset: offset, byteLength: buf.length, target: isIndex ? ELEMENT_ARRAY_BUFFER : ARRAY_BUFFER });
        bins.push(buf, Buffer.alloc(pad));
        offset += buf.length + pad;
        const acc = {
            bufferView: json.bufferViews.length - 1, componentType: isIndex ? 5123 : 5126,
            count: isIndex ? arr.length : arr.length / 3, type: isIndex ? 'SCALAR' : 'VEC3',
        };
        if (withBounds) {
            acc.min = [0, 1, 2].map(k => Math.min(...arr.filter((_, i) => i % 3 === k)));
            acc.max = [0, 1, 2].map(k => Math.max(...arr.filter((_, i) => i % 3 === k)));
        }
        json.accessors.push(acc);
        return json.accessors.length - 1;
    };
    const addMesh = (name, m) => {
        const mat = { name: name + '_mat', pbrMetallicRoughness: { baseColorFactor: [...hexRgb(m.color), 1], metallicFactor: 0, roughnessFactor: 0.8 } };
        if (m.emissive) mat.emissiveFactor = hexRgb(m.emissive);
        json.materials.push(mat);
        const prim = {
            attributes: { POSITION: accessor(m.pos, false, true), NORMAL: accessor(m.nrm, false, false) },
            indices: accessor(m.idx, true, false), material: json.materials.length - 1, mode: 4,
        };
        const out = { name, primitives: [prim] };
        if (m.targets.length) {
            prim.targets = m.targets.map(t => ({ POSITION: accessor(t.deltas, false, true) }));
            out.weights = m.targets.map(() => 0);
            out.extras = { targetNames: m.targets.map(t => t.name) };
        }
        json.meshes.push(out);
        return json.meshes.length - 1;
    };
    const index = new Map(nodes.map((n, i) => [n.name, i]));
    for (const n of nodes) {
        const node = { name: n.name, translation: n.t || [0, 0, 0], rotation: n.r || [0, 0, 0, 1], scale: n.s || [1, 1, 1] };
        if (n.mesh) node.mesh = addMesh(n.name, n.mesh);
        json.nodes.push(node);
    }
    nodes.forEach((n, i) => {
        if (n.parent == null) json.scenes[0].nodes.push(i);
        else (json.nodes[index.get(n.parent)].children ||= []).push(i);
    });
    if (extensions) {
        json.extensions = extensions;
        json.extensionsUsed = Object.keys(extensions);
    }
    const bin = Buffer.concat(bins);
    json.buffers.push({ byteLength: bin.length });
    let text = Buffer.from(JSON.stringify(json));
    text = Buffer.concat([text, Buffer.alloc((4 - text.length % 4) % 4, 0x20)]);
    const head = Buffer.alloc(12);
    head.writeUInt32LE(0x46546c67, 0); head.writeUInt32LE(2, 4);
    head.writeUInt32LE(12 + 8 + text.length + 8 + bin.length, 8);
    const chunk = (type, body) => {
        const h = Buffer.alloc(8);
        h.writeUInt32LE(body.length, 0); h.writeUInt32LE(type, 4);
        return [h, body];
    };
    return Buffer.concat([head, ...chunk(0x4e4f534a, text), ...chunk(0x004e4942, bin)]);
}

function hexRgb(hex) {
    return [0, 2, 4].map(i => Math.round(parseInt(hex.slice(i, i + 2), 16) / 255 * 1000) / 1000);
}

// 箱の部品を、その部品の中心へ縦に縮める（まばたき）
const squashY = k => (p, part) => [0, (part.c[1] - p[1]) * k, 0];

// 人型: 骨の名前と位置は HumanoidBuilder に合わせ、顔は +Z（glTF の前）に向ける。
// vrmMeta があれば骨を VRM の名前にし、腕を横へ伸ばした T ポーズにして VRMC_vrm を付ける
const VRM_NAMES = { shoulder: 'UpperArm', elbow: 'LowerArm', hand: 'Hand', hip: 'UpperLeg', knee: 'LowerLeg', foot: 'Foot' };
function humanoid(look, vrmMeta) {
    const sx = look.girl ? 0.20 : 0.23, hx = look.girl ? 0.09 : 0.11;
    const eyes = [B([-0.05, 0.02, 0], [0.04, 0.04, 0.02]), B([0.05, 0.02, 0], [0.04, 0.04, 0.02])];
    eyes.forEach(e => { e.eye = true; });
    const mouth = B([0, -0.05, 0], [0.06, 0.015, 0.02]);
    const face = mesh('261E1E', [...eyes, mouth], {
        blink: (p, part) => part.eye ? squashY(0.9)(p, part) : [0, 0, 0],
        joy: (p, part) => part.eye ? [0, (part.c[1] - p[1]) * 0.6 + 0.005, 0] : [(p[0] - part.c[0]) * 0.5, 0.005, 0],
        aa: (p, part) => part.eye ? [0, 0, 0] : [0, (p[1] - part.c[1]) * 2.5, 0],
        ih: (p, part) => part.eye ? [0, 0, 0] : [(p[0] - part.c[0]) * 0.8, 0, 0],
        ou: (p, part) => part.eye ? [0, 0, 0] : [(part.c[0] - p[0]) * 0.5, (p[1] - part.c[1]) * 1.2, 0.01],
    });
    const nodes = [
        { name: 'hips', t: [0, 0.92, 0], mesh: mesh(look.pants, [B([0, 0.02, 0], look.girl ? [0.36, 0.2, 0.24] : [0.3, 0.18, 0.19])]) },
        { name: 'spine', parent: 'hips', t: [0, 0.10, 0] },
        { name: 'chest', parent: 'spine', t: [0, 0.22, 0], mesh: mesh(look.shirt, [B([0, 0.10, 0], [0.32, 0.30, 0.20])]) },
        { name: 'neck', parent: 'chest', t: [0, 0.24, 0], mesh: mesh(look.skin, [B([0, 0.03, 0], [0.1, 0.1, 0.1])]) },
        { name: 'head', parent: 'neck', t: [0, 0.10, 0], mesh: mesh(look.skin, [B([0, 0.11, 0], [0.24, 0.26, 0.24])]) },
        { name: 'hair', parent: 'head', t: [0, 0.17, -0.02], mesh: mesh(look.hair, [B([0, 0.03, 0], [0.27, 0.12, 0.27]), B([0, -0.08, -0.1], [0.27, 0.2, 0.06])]) },
        { name: 'face', parent: 'head', t: [0, 0.11, 0.125], mesh: face },
    ];
    for (const [side, sign] of [['L', 1], ['R', -1]]) {
        const N = part => vrmMeta ? (sign > 0 ? 'left' : 'right') + VRM_NAMES[part] : part + '_' + side;
        // 腕は下へ垂らす。T ポーズでは下向き (0, -y) を外向き (±y, 0) に回す
        const arm = v => vrmMeta ? [sign * -v[1], v[0], v[2]] : v;
        const armBox = (c, s) => B(arm(c), vrmMeta ? [s[1], s[0], s[2]] : s);
        nodes.push(
            { name: N('shoulder'), parent: 'chest', t: [sign * sx, 0.20, 0], mesh: mesh(look.shirt, [armBox([0, -0.13, 0], [0.095, 0.26, 0.095])]) },
            { name: N('elbow'), parent: N('shoulder'), t: arm([0, -0.26, 0]), mesh: mesh(look.skin, [armBox([0, -0.11, 0], [0.08, 0.22, 0.08])]) },
            { name: N('hand'), parent: N('elbow'), t: arm([0, -0.24, 0]), mesh: mesh(look.skin, [armBox([0, 0, 0], [0.09, 0.1, 0.09])]) },
            { name: N('hip'), parent: 'hips', t: [sign * hx, 0, 0], mesh: mesh(look.pants, [B([0, -0.22, 0], [0.13, 0.44, 0.13])]) },
            { name: N('knee'), parent: N('hip'), t: [0, -0.44, 0], mesh: mesh(look.pants, [B([0, -0.20, 0], [0.11, 0.40, 0.11])]) },
            { name: N('foot'), parent: N('knee'), t: [0, -0.40, 0], mesh: mesh(look.shoe, [B([0, -0.04, 0.04], [0.12, 0.08, 0.20])]) },
        );
    }
    if (!vrmMeta) return toGlb(nodes);
    const humanBones = {};
    nodes.forEach((n, i) => { if (n.name !== 'hair' && n.name !== 'face') humanBones[n.name] = { node: i }; });
    return toGlb(nodes, { VRMC_vrm: { specVersion: '1.0', meta: vrmMeta, humanoid: { humanBones } } });
}
const rig = look => humanoid(look);
const vrm = (meta, look) => humanoid(look, meta);

// 小鳥: body の下に頭・羽・足。目は blink のモーフを一つ持つ
function bird(col) {
    return toGlb([
        { name: 'body', t: [0, 0.25, 0], mesh: mesh(col.body, [B([0, 0, 0], [0.26, 0.22, 0.36])]) },
        { name: 'head', parent: 'body', t: [0, 0.16, 0.14], mesh: mesh(col.body, [B([0, 0.02, 0], [0.18, 0.17, 0.17])]) },
        { name: 'beak', parent: 'head', t: [0, 0.01, 0.1], mesh: mesh(col.beak, [B([0, 0, 0.02], [0.05, 0.04, 0.06])]) },
        { name: 'eye', parent: 'head', t: [0, 0.04, 0.04], mesh: mesh(col.eye, [B([0.09, 0, 0], [0.02, 0.04, 0.04]), B([-0.09, 0, 0], [0.02, 0.04, 0.04])], { blink: squashY(0.9) }) },
        { name: 'wing_L', parent: 'body', t: [0.14, 0.03, 0], mesh: mesh(col.wing, [B([0.01, -0.04, -0.02], [0.03, 0.14, 0.28])]) },
        { name: 'wing_R', parent: 'body', t: [-0.14, 0.03, 0], mesh: mesh(col.wing, [B([-0.01, -0.04, -0.02], [0.03, 0.14, 0.28])]) },
        { name: 'foot_L', parent: 'body', t: [0.06, -0.11, 0], mesh: mesh(col.beak, [B([0, -0.07, 0.02], [0.03, 0.14, 0.06])]) },
        { name: 'foot_R', parent: 'body', t: [-0.06, -0.11, 0], mesh: mesh(col.beak, [B([0, -0.07, 0.02], [0.03, 0.14, 0.06])]) },
    ]);
}

// 置き物の灯籠: 台・柱・火袋（発光）・笠。足元が原点
function lantern(col) {
    return toGlb([
        { name: 'lantern' },
        { name: 'base', parent: 'lantern', mesh: mesh(col.stone, [B([0, 0.1, 0], [0.7, 0.2, 0.7])]) },
        { name: 'post', parent: 'lantern', mesh: mesh(col.stone, [B([0, 0.6, 0], [0.22, 0.8, 0.22])]) },
        { name: 'light', parent: 'lantern', t: [0, 1.2, 0], mesh: mesh(col.light, [B([0, 0, 0], [0.45, 0.4, 0.45])], null, col.light) },
        { name: 'roof', parent: 'lantern', t: [0, 1.5, 0], mesh: mesh(col.stone, [B([0, 0, 0], [0.8, 0.14, 0.8]), B([0, 0.13, 0], [0.3, 0.12, 0.3])]) },
    ]);
}

const CRC = Array.from({ length: 256 }, (_, n) => {
    for (let k = 0; k < 8; k++) n = n & 1 ? 0xedb88320 ^ (n >>> 1) : n >>> 1;
    return n >>> 0;
});
function crc32(buf) {
    let c = 0xffffffff;
    for (const b of buf) c = CRC[(c ^ b) & 0xff] ^ (c >>> 8);
    return (c ^ 0xffffffff) >>> 0;
}

// 単色の PNG（縁を 2 px 暗くする）
function png(w, h, hex) {
    const rgb = [0, 2, 4].map(i => parseInt(hex.slice(i, i + 2), 16));
    const raw = Buffer.alloc((w * 3 + 1) * h);
    for (let y = 0; y < h; y++) {
        for (let x = 0; x < w; x++) {
            const edge = x < 2 || y < 2 || x >= w - 2 || y >= h - 2;
            rgb.forEach((v, k) => { raw[y * (w * 3 + 1) + 1 + x * 3 + k] = edge ? v >> 1 : v; });
        }
    }
    const chunk = (type, body) => {
        const len = Buffer.alloc(4), crc = Buffer.alloc(4), tb = Buffer.concat([Buffer.from(type), body]);
        len.writeUInt32BE(body.length); crc.writeUInt32BE(crc32(tb));
        return Buffer.concat([len, tb, crc]);
    };
    const ihdr = Buffer.alloc(13);
    ihdr.writeUInt32BE(w, 0); ihdr.writeUInt32BE(h, 4);
    ihdr[8] = 8; ihdr[9] = 2;
    return Buffer.concat([
        Buffer.from([0x89, 0x50, 0x4e, 0x47, 0x0d, 0x0a, 0x1a, 0x0a]),
        chunk('IHDR', ihdr), chunk('IDAT', zlib.deflateSync(raw)), chunk('IEND', Buffer.alloc(0)),
    ]);
}

module.exports = { rig, vrm, bird, lantern, png };
