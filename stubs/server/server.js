// ゲームサーバーの代役: ようこそ。本物のゲームサーバーはここでは手に入らないので、
// クライアントのスクリプトが呼ぶ HTTP のパスと Socket.IO のイベントに、data.json と
// メモリ上の状態（ログイン、くべた悩み、フレンド申請、呼び出した分身など）から答える。
// 起動: node stubs/server/server.js（127.0.0.1、ポートは PORT、既定 8787）
'use strict';
const fs = require('fs');
const path = require('path');
const http = require('http');
const crypto = require('crypto');
const express = require('express');
const { Server } = require('socket.io');
const models = require('./models');

const data = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));
const HOST = '127.0.0.1';
const PORT = Number(process.env.PORT) || 8787;

// ── メモリ上の状態
const tokens = new Map();     // アクセストークン → ユーザー
const summoned = new Map();   // aid → { base, saved_at }
const state = new Map();      // ユーザー id → そのユーザーの状態
for (const u of data.users) {
    // requests: target_sub → 申請した時刻、trails: report_id → { events, resolution }
    const { concerns = [], released = [] } = clone(u);
    state.set(u.id, { concerns, released, consults: [], requests: new Map(), trails: {}, bootstrapped_at: null });
}
const worlds = new Map(data.worlds.map(w => [w.id, w]));
// data.json で省いた置き物の回転（ラジアン）と拡大率を補う
for (const w of worlds.values()) {
    for (const o of w.objects) {
        o.rotation = { x: 0, y: 0, z: 0, ...o.rotation };
        o.scale = { x: 1, y: 1, z: 1, ...o.scale };
    }
}
// 見た目は既定（ゲストの見た目）に重ねる。空の装飾は data.json で省いてよい
for (const who of [...data.users, ...data.worlds.flatMap(w => w.agents)]) who.look = { ...data.guest.look, ...who.look };
const residents = new Map(data.residents.map(r => [r.sub, r]));

function clone(v) { return JSON.parse(JSON.stringify(v)); }
function now() { return new Date().toISOString(); }
function today() { return now().slice(0, 10); }
function addDays(day, n) {
    const d = new Date(day + 'T00:00:00Z');
    d.setUTCDate(d.getUTCDate() + n);
    return d.toISOString().slice(0, 10);
}
function fail(res, status, error, extra) { return res.status(status).json({ error, ...extra }); }
function str(v) { return v == null ? '' : String(v).trim(); }

function bearerUser(req) {
    const m = /^Bearer\s+(\S+)$/i.exec(req.get('authorization') || '');
    return m ? tokens.get(m[1]) || null : null;
}

function findAgent(id) {
    for (const w of worlds.values()) {
        const agent = w.agents.find(a => a.id === id);
        if (agent) return { agent, world: w };
    }
    return null;
}

// ── 模型と画像（起動時に data.json から組み立てる）
function baseLook(name) {
    return data.avatar.bases[name] || data.avatar.bases[data.avatar.default_base];
}
function buildModel(spec) {
    if (spec.model === 'vrm') return models.vrm({ name: spec.name, authors: [spec.author], licenseUrl: spec.license_url || '' }, baseLook(spec.base));
    if (spec.model === 'rig') return models.rig(baseLook(spec.base));
    return models[spec.model](spec.colors);   // bird, lantern
}
const avatarFiles = new Map(data.presets.filter(p => p.file).map(p => [p.file, buildModel(p)]));
const modelFiles = new Map(Object.entries(data.models).map(([file, spec]) => [file, buildModel(spec)]));
const galleryFiles = new Map(data.gallery.map(g => [g.file, models.png(g.size[0], g.size[1], g.color)]));
const rigs = new Map(Object.keys(data.avatar.bases).map(b => [b, models.rig(baseLook(b))]));   // base → 分身の GLB

const app = express();
app.use(express.json({ limit: '64kb' }));
app.use((req, res, next) => {
    if (!req.body || typeof req.body !== 'object') req.body = {};
    next();
});

// ── ログインとプロフィール
app.post('/melneria-login/api/login', (req, res) => {
    const identifier = str(req.body.identifier);
    const password = req.body.password != null ? String(req.body.password) : '';
    if (!identifier) return res.status(400).json({ detail: 'ID を入力してください' });
    const user = data.users.find(u => u.identifier === identifier || u.handle === identifier);
    if (!user || user.password !== password) {
        return res.status(401).json({ detail: `「${identifier}」ではログインできませんでした。ID かパスワードが違います` });
    }
    const token = crypto.randomBytes(24).toString('hex');
    tokens.set(token, user);
    res.json({ access_token: token, token_type: 'bearer', aid: user.aid, nickname: user.nickname });
});

app.get('/user/profile', (req, res) => {
    const u = bearerUser(req);
    if (!u) return fail(res, 401, 'unauthorized', { detail: 'ログインが必要です' });
    res.json({ profile: { nickname: u.nickname, handle: u.handle, sub: u.sub, aid: u.aid } });
});

// ── アバターの一覧と模型
app.get('/avatars/presets.json', (req, res) => {
    res.json({
        presets: data.presets.map(p => {
            const out = { id: p.id, name: p.name, author: p.author, license: p.license };
            if (p.file) Object.assign(out, { file: p.file, sizeBytes: avatarFiles.get(p.file).length });
            return out;
        }),
    });
});
app.get('/avatars/:file', (req, res) => sendBinary(res, avatarFiles.get(req.params.file), req.params.file));
app.get('/models/:file', (req, res) => sendBinary(res, modelFiles.get(req.params.file), req.params.file));

function sendBinary(res, bytes, file) {
    if (!bytes) return fail(res, 404, 'not_found');
    const type = file.endsWith('.png') ? 'image/png' : file.endsWith('.glb') ? 'model/gltf-binary' : 'application/octet-stream';
    res.type(type).send(bytes);
}

// ── ギャラリー
app.get('/melneria-space/gallery/gallery.json', (req, res) => {
    res.json({ items: data.gallery.map(({ frame, file, title, note }) => ({ frame, file, title, note })) });
});
app.get('/melneria-space/gallery/:file', (req, res) => sendBinary(res, galleryFiles.get(req.params.file), req.params.file));

// ── 分身（3davator）: 登録は認証なし
app.post('/3davator/api/avatar/summon_save', (req, res) => {
    const aid = str(req.body.aid);
    if (!/^mm_[0-9a-f]{12}$/.test(aid)) return fail(res, 400, 'bad_aid');
    const base = rigs.has(str(req.body.base)) ? str(req.body.base) : data.avatar.default_base;
    const created = !summoned.has(aid);
    summoned.set(aid, { base, saved_at: now() });
    res.json({ ok: true, aid, base, created });
});
app.get('/3davator/api/avatar/glb', (req, res) => {
    const entry = summoned.get(str(req.query.aid));
    if (!entry) return fail(res, 404, 'not_found');
    res.type('model/gltf-binary').send(rigs.get(entry.base));
});

// ── ここから先の /api/* は Bearer が要る
app.use('/api', (req, res, next) => {
    req.user = bearerUser(req);
    if (!req.user) return fail(res, 401, 'unauthorized');
    req.st = state.get(req.user.id);
    next();
});

app.post('/api/mitama/bootstrap', (req, res) => {
    const first = !req.st.bootstrapped_at;
    if (first) req.st.bootstrapped_at = now();
    res.json({ ok: true, aid: req.user.aid, nickname: req.user.nickname, first, bootstrapped_at: req.st.bootstrapped_at });
});

// ── 焚き火の儀式
function ritualActive() {
    const env = process.env.RITUAL_ACTIVE;
    return env != null && env !== '' ? env !== '0' && env !== 'false' : !!data.ritual.active;
}
function releasedToday(st) { return st.released.filter(r => str(r.released_at).slice(0, 10) === today()).length; }

app.get('/api/night/ritual', (req, res) => {
    const r = data.ritual, active = ritualActive();
    const fire = worlds.get(r.world).objects.find(o => o.id === r.fire).position;
    const opens = active ? today() : addDays(today(), 1);
    res.json({
        active, opens_on: opens, closes_on: addDays(opens, r.open_days - 1),
        world: r.world, position: { x: fire.x, z: fire.z },
        daily_limit: r.daily_limit, released_today: releasedToday(req.st),
        concerns: req.st.concerns, released: req.st.released,
    });
});

app.post('/api/night/ritual/release', (req, res) => {
    if (!ritualActive()) return fail(res, 403, 'not_open');
    const st = req.st, id = str(req.body.concern_id);
    let index = -1, text;
    if (id) {
        index = st.concerns.findIndex(c => c.id === id);
        if (index < 0) return fail(res, 404, 'not_found');
        text = st.concerns[index].text;
    } else {
        text = str(req.body.text).slice(0, 300);
    }
    if (!text) return fail(res, 400, 'empty_concern');
    const count = releasedToday(st);
    if (count >= data.ritual.daily_limit) return fail(res, 429, 'daily_limit');
    if (index >= 0) st.concerns.splice(index, 1);
    const item = { text, released_at: now() };
    if (id) item.concern_id = id;
    st.released.unshift(item);
    res.json({ ok: true, released: item, remaining: data.ritual.daily_limit - count - 1 });
});

// ── ゆうべの軌跡
function trailState(st, id) { return st.trails[id] || (st.trails[id] = { events: [], resolution: null }); }
function trailDone(st, id) {
    const t = st.trails[id];
    return !!t && (!!t.resolution || t.events.some(e => e.event === 'completed'));
}
function trailView(t) {
    // 立ち寄り先の名前・ワールド・位置はエージェントから引く
    const stops = t.stops.map(s => {
        const { agent, world } = findAgent(s.agent_id);
        return {
            agent_id: s.agent_id, name: agent.name, world: world.id, world_name: world.name, x: agent.x, z: agent.z,
            key_idea: s.key_idea, angle_text: s.angle_text, read_by_buddy: !!s.read_by_buddy,
        };
    });
    const options = t.options.map(o => {
        const from = o.from && findAgent(o.from);
        return { title: o.title, body: o.body, first_step: o.first_step, source: from ? from.agent.name : t.buddy };
    });
    return { report_id: t.report_id, buddy: t.buddy, greeting: t.greeting, sharpened_question: t.sharpened_question, stops, options };
}
// :id の付くパスは軌跡（report_id）を指す。無ければ 404
app.param('id', (req, res, next, id) => {
    req.trail = data.trails.find(t => t.report_id === id);
    return req.trail ? next() : fail(res, 404, 'not_found');
});

app.get('/api/night/trail/pending', (req, res) => {
    const t = data.trails.find(x => !trailDone(req.st, x.report_id));
    res.json({ report: t ? { id: t.report_id, sharpened_question: t.sharpened_question } : null });
});

app.get('/api/night/trail/:id', (req, res) => res.json({ trail: trailView(req.trail) }));

app.post('/api/night/trail/:id/event', (req, res) => {
    const id = req.trail.report_id, event = str(req.body.event), stops = Number(req.body.stops) || 0;
    if (!event) return fail(res, 400, 'bad_event');
    trailState(req.st, id).events.push({ event, stops, at: now() });
    res.json({ ok: true, report_id: id, event, stops, done: trailDone(req.st, id) });
});

app.post('/api/night/report/:id/resolution', (req, res) => {
    const id = req.trail.report_id, resolution = str(req.body.resolution);
    if (!['yes', 'some', 'no'].includes(resolution)) return fail(res, 400, 'bad_resolution');
    const ts = trailState(req.st, id);
    ts.resolution = { resolution, answered_at: now() };
    res.json({ ok: true, report_id: id, ...ts.resolution });
});

// ── ワールドの住人（分身）
function residentView(r, u, st) {
    const isSelf = r.sub === u.sub;
    const isFriend = (r.friends || []).includes(u.sub);
    const canConsult = r.consented && (isSelf || isFriend || r.policy === 'open');
    return {
        sub: r.sub, nickname: r.nickname, agent_id: r.agent_id,
        can_consult: canConsult, is_friend: isFriend, is_self: isSelf, consented: r.consented,
        reason: canConsult ? '' : !r.consented ? 'not_consented' : 'friends_only',
        requested: st.requests.has(r.sub), disclosure: r.disclosure,
    };
}

app.get('/api/soul/residents', (req, res) => {
    res.json({ residents: data.residents.map(r => residentView(r, req.user, req.st)) });
});

app.post('/api/soul/friends/request', (req, res) => {
    const r = residents.get(str(req.body.target_sub));
    if (!r) return fail(res, 404, 'not_found');
    if (r.sub === req.user.sub) return fail(res, 400, 'self');
    const already = req.st.requests.has(r.sub);
    if (!already) req.st.requests.set(r.sub, now());
    const status = (r.friends || []).includes(req.user.sub) ? 'friends' : 'pending';
    res.json({ ok: true, target_sub: r.sub, status, already, requested_at: req.st.requests.get(r.sub) });
});

// 返答は、相談の文面と住人の声（data.json の voice）から組み立てる
function composeReply(r, user, concern) {
    const v = r.voice;
    const quoted = concern.length > 30 ? concern.slice(0, 30) + '…' : concern;
    let h = 0;
    for (const ch of concern) h = (h * 31 + ch.codePointAt(0)) >>> 0;
    return `${user.nickname}さん、「${quoted}」のこと、${v.listen}\n${v.tips[h % v.tips.length]}\n${v.closing}`;
}

app.post('/api/soul/consult', (req, res) => {
    const r = residents.get(str(req.body.soul_sub));
    if (!r) return fail(res, 404, 'not_found');
    const concern = str(req.body.concern).slice(0, 300);
    if (!concern) return fail(res, 400, 'empty_concern');
    const view = residentView(r, req.user, req.st);
    if (!view.consented) return fail(res, 403, 'not_consented');
    if (!view.can_consult) return fail(res, 403, 'not_friends');
    const consults = req.st.consults;
    if (consults.filter(c => c.at.slice(0, 10) === today()).length >= data.consult_daily_limit) return fail(res, 429, 'daily_limit');
    const reply = composeReply(r, req.user, concern);
    consults.push({ soul_sub: r.sub, concern, reply, at: now() });
    res.json({ ok: true, soul_sub: r.sub, nickname: r.nickname, reply });
});

app.use((req, res) => fail(res, 404, 'not_found'));
app.use((err, req, res, next) => {
    if (err.type === 'entity.parse.failed') return fail(res, 400, 'bad_json');
    console.error('[server]', err);
    fail(res, 500, 'server_error');
});

// ── Socket.IO: ワールドへの参加とチャット
function worldPayload(w, user, name) {
    return {
        id: w.id, name: w.name, theme: w.theme, sky: w.sky, hour: w.hour,
        portals: w.portals.map(p => ({
            target_world: p.target_world, name: worlds.has(p.target_world) ? worlds.get(p.target_world).name : p.target_world, x: p.x, z: p.z,
        })),
        objects: w.objects,
        agents: w.agents,
        me: { name, guest: !user, look: user ? user.look : data.guest.look },
    };
}

const server = http.createServer(app);
const io = new Server(server, { cors: { origin: '*' } });
io.on('connection', socket => {
    socket.on('join', msg => {
        msg = msg && typeof msg === 'object' ? msg : {};
        const user = tokens.get(str(msg.token)) || null;
        const w = worlds.get(str(msg.world)) || worlds.get(data.default_world);
        const name = str(msg.name).slice(0, 24) || (user ? user.nickname : data.guest.name);
        if (socket.data.world) socket.leave('world:' + socket.data.world);
        socket.data = { world: w.id, user, name };
        socket.join('world:' + w.id);
        socket.emit('world', worldPayload(w, user, name));
    });
    socket.on('chat', msg => {
        const text = str(msg && msg.text).slice(0, 300);
        if (!socket.data.world || !text) return;
        io.to('world:' + socket.data.world).emit('chat', { name: socket.data.name, text });
    });
});

server.listen(PORT, HOST, () => console.log(`[server] listening on http://${HOST}:${PORT}`));
