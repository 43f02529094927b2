// Core bridge: serves the Core simulation over HTTP on 127.0.0.1:43127 to the whitebox (/cmd) and production (/core/cmd) clients.
'use strict';
const http = require('http'), fs = require('fs'), path = require('path'), crypto = require('crypto');
const { createCore } = require('../../stubs/CatCore');
const root = path.resolve(__dirname, '..', '..'), sessionId = crypto.randomUUID();
let core = null, saved = null, generation = 0;

const commands = {
  reset: b => { core = createCore({ seed: typeof b.seed === 'number' ? b.seed : core.seed, scenario: b.scenario || core.scenario }); generation++; },
  step: b => core.step(Math.max(0, b.seconds)),
  pet: () => core.pet(),
  'refill-food': () => core.refillFood(),
  'refill-water': () => core.refillWater(),
  'clean-litter': () => core.cleanLitter(),
  save: () => { saved = core.save(); },
  load: () => { if (!saved) throw new Error('Nothing saved yet'); core.load(saved); generation++; },
  feedback: b => {
    fs.mkdirSync(path.join(root, 'Reports'), { recursive: true });
    const f = core.frame(core.lastEventId);
    fs.appendFileSync(path.join(root, 'Reports', 'observer-feedback.jsonl'), JSON.stringify({ recordedAt: new Date().toISOString(), scenario: core.scenario, seed: f.seed, time: f.time, goal: f.currentGoal, observer: b.observer, answers: b.answers }) + '\n');
  },
  connect: () => {},
};

function answer(url, body) {
  const envelope = url.startsWith('/core/'), name = url.slice(envelope ? 6 : 1);
  if (!core) core = createCore({ seed: 12345, scenario: 'autonomous' });
  const before = core.lastEventId, sync = name === 'reset' || name === 'load';
  commands[name](body);
  const frame = core.frame(sync ? 0 : typeof body.after === 'number' ? body.after : before);
  return [200, envelope ? { sessionId, scenario: core.scenario, generation, requiresSynchronization: sync || name === 'connect', frame } : frame];
}

http.createServer((req, res) => {
  let text = '';
  req.on('data', chunk => text += chunk);
  req.on('end', () => {
    let status, result;
    if (req.method === 'GET' && req.url === '/health') [status, result] = [200, { ok: true }];
    else try { [status, result] = answer(req.url, JSON.parse(text || '{}')); } catch (e) { [status, result] = [400, { error: e.message }]; }
    res.writeHead(status, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(result));
  });
}).listen(43127, '127.0.0.1', () => console.log('Core bridge on http://127.0.0.1:43127, session ' + sessionId));
