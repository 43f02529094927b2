// Stand-in for the Core cat AI simulation (not in this repository): one cat, deterministic from seed and scenario, fixed 0.05 s ticks.
'use strict';
const DT = 0.05, IDLE = 25, DONE = 20, HISTORY = 200;
const RISE = { hunger: .03, thirst: .035, fatigue: .02, litterNeed: .02, playNeed: .025, groomNeed: .02, exploreNeed: .015, socialNeed: .02 };
// goal: need it serves, prop shown, travel target, need drop per second while interacting, cues on arrival [delay, type]
const GOALS = {
  Idle: { target: 'None', cues: [] },
  Eat: { need: 'hunger', item: 'FoodBowl', target: 'Food', rate: 2, cues: [[0, 'Eat']] },
  Drink: { need: 'thirst', item: 'WaterBowl', target: 'Water', rate: 2, cues: [[0, 'Drink']] },
  Sleep: { need: 'fatigue', item: 'Bed', target: 'Bed', rate: 1, cues: [[0, 'Lie'], [1.5, 'Sleep']] },
  UseLitter: { need: 'litterNeed', item: 'LitterBox', target: 'Litter', rate: 4, cues: [[0, 'UseLitter']] },
  Play: { need: 'playNeed', item: 'Toy', target: 'Toy', rate: 3, cues: [[0, 'Observe'], [1, 'Play']] },
  Groom: { need: 'groomNeed', target: 'None', rate: 3, cues: [[0, 'Groom']] },
  Explore: { need: 'exploreNeed', target: 'Explore', rate: 4, cues: [[0, 'Sniff'], [1.5, 'Observe']] },
  ApproachPlayer: { need: 'socialNeed', target: 'Player', rate: 3, cues: [[0, 'LookAtPlayer'], [0, 'Meow'], [1.5, 'PossibleRub']] },
};
const BOWLS = {
  Eat: { supply: 'foodBowlGrams', full: 60, use: 1.5, empty: 'InspectEmptyFood', refilled: 'FoodRefilled' },
  Drink: { supply: 'waterBowlMl', full: 240, use: 6, empty: 'InspectEmptyWater', refilled: 'WaterRefilled' },
};
const TRAVEL = { Food: 3, Water: 3, Bed: 3, Litter: 3, Toy: 2.8, Player: 3, Explore: 3.6 };
const REACTIONS = ['PetEnjoy', 'PetNeutral', 'PetIrritated', 'PetReject'];
// starting state: needs/supplies, idle = the cat starts resting that long, warm = seconds already lived before the first answer
const SCENARIOS = {
  'autonomous': {}, 'pet': { idle: 60 }, 'pet-sit': { idle: 60, warm: 12 }, 'idle-exit': { idle: 9 },
  'normal-food': { hunger: 85 }, 'eat-pet': { hunger: 85 }, 'normal-food-exit': { hunger: 32 },
  'empty-food': { hunger: 85, foodBowlGrams: 0 }, 'empty-food-leave': { hunger: 32, foodBowlGrams: 0 },
  'normal-water': { thirst: 85 }, 'normal-water-exit': { thirst: 32 },
  'empty-water': { thirst: 85, waterBowlMl: 0 }, 'empty-water-leave': { thirst: 32, waterBowlMl: 0 },
  'sleep': { fatigue: 98 }, 'sleep-pet': { fatigue: 98 }, 'sleep-exit': { fatigue: 40, warm: 20 },
  'litter': { litterNeed: 98 }, 'litter-exit': { litterNeed: 40 }, 'play': { playNeed: 90 }, 'play-exit': { playNeed: 36 },
  'groom': { groomNeed: 90 }, 'groom-sit': { groomNeed: 90, idle: 14, warm: 12 }, 'groom-lie': { groomNeed: 90, idle: 26, warm: 24 },
  'groom-exit': { groomNeed: 36 }, 'groom-sit-exit': { groomNeed: 36, idle: 14, warm: 12 }, 'groom-lie-exit': { groomNeed: 36, idle: 26, warm: 24 },
  'explore': { exploreNeed: 90 }, 'explore-exit': { exploreNeed: 38 }, 'approach': { socialNeed: 90 }, 'approach-exit': { socialNeed: 36 },
};

function rand(s) { // mulberry32
  let t = s.rng = (s.rng + 0x6D2B79F5) >>> 0;
  t = Math.imul(t ^ t >>> 15, t | 1); t ^= t + Math.imul(t ^ t >>> 7, t | 61);
  return ((t ^ t >>> 14) >>> 0) / 4294967296;
}
const now = s => s.ticks / 20;
function emit(s, type, extra) {
  const g = s.goal;
  s.events.push({ contractVersion: 1, eventId: ++s.lastEventId, time: now(s), type, goalType: g.type, phase: g.phase, targetType: g.target, ...extra });
  if (s.events.length > HISTORY) s.events.shift();
}
function later(s, delay, ...action) {
  const plan = s.goal.plan, at = now(s) + delay;
  let i = plan.length; while (i > 0 && plan[i - 1][0] > at) i--;
  plan.splice(i, 0, [at, ...action]);
}
function phase(s, name) { s.goal.phase = name; emit(s, 'PhaseChanged'); }
function show(s, item, visible) { s.items[item] = visible; emit(s, visible ? 'ItemShow' : 'ItemHide', { itemType: item }); }

function scores(s) {
  const out = {};
  for (const type in GOALS) {
    const need = GOALS[type].need;
    out[type] = !need ? IDLE : s.emptyKnown[type] || (type === 'Sleep' && now(s) < s.sleepBlockedUntil) ? 0 : s.needs[need];
  }
  return out;
}
function best(s) { const sc = scores(s); let pick = 'Idle'; for (const type in sc) if (sc[type] > sc[pick]) pick = type; return pick; }

function start(s, type, idleFor) {
  const def = GOALS[type];
  s.goal = { type, target: def.target, phase: 'Selected', started: now(s), travel: 0, progress: 0, active: false, pets: 0, plan: [],
    idleFor: idleFor || 20 + 20 * rand(s) };
  emit(s, 'GoalStarted'); emit(s, 'PhaseChanged');
  if (def.item) show(s, def.item, true);
  later(s, .2, 'phase', 'Prepare');
  later(s, .6, def.target === 'None' ? 'interact' : 'travel');
}
function interact(s) {
  const g = s.goal, bowl = BOWLS[g.type];
  phase(s, 'Interact');
  if (bowl && s.supplies[bowl.supply] <= 0) return emptyBowl(s);
  g.active = g.type !== 'Idle';
  for (const [delay, type] of GOALS[g.type].cues) later(s, delay, 'emit', type);
}
function emptyBowl(s) {
  const g = s.goal;
  g.active = false;
  for (const [delay, type] of [[0, 'Inspect'], [1, 'Sniff'], [2, 'empty'], [3, 'LookAtPlayer'], [3, 'Meow'], [4, 'Wait']]) later(s, delay, 'emit', type);
  later(s, 4 + s.needs[GOALS[g.type].need] / 10, 'finish', 'EmptyBowl'); // a hungrier cat waits longer
}
function finish(s, reason) {
  const g = s.goal, wake = g.type === 'Sleep' ? 1.2 : 0;
  g.active = false; g.plan = [];
  if (wake) emit(s, 'Wake');
  later(s, wake, 'phase', 'Recover');
  later(s, wake + 1, 'phase', 'Leave');
  later(s, wake + 2.5, 'complete', reason);
}
function end(s, type, reason) {
  const item = GOALS[s.goal.type].item;
  if (item) show(s, item, false);
  if (type === 'GoalCompleted') phase(s, 'Complete');
  emit(s, type, { reason });
  s.recentGoals = [...s.recentGoals, s.goal.type].slice(-6);
  if (s.goal.type === 'UseLitter') s.supplies.litterWaste++;
  start(s, best(s));
}
function act(s, [, name, arg]) {
  const bowl = BOWLS[s.goal.type];
  if (name === 'phase') phase(s, arg);
  else if (name === 'interact') interact(s);
  else if (name === 'finish') finish(s, arg);
  else if (name === 'complete') end(s, 'GoalCompleted', arg);
  else if (name === 'travel') {
    const g = s.goal;
    g.travel = Math.round((TRAVEL[g.target] + .4 * rand(s) - .2) * 20) / 20; g.travelAt = now(s);
    phase(s, 'Travel');
    emit(s, 'TravelStarted', { travelDuration: g.travel });
  } else if (arg === 'empty') { s.emptyKnown[s.goal.type] = true; emit(s, bowl.empty, { itemType: GOALS[s.goal.type].item }); }
  else emit(s, arg);
}
function tick(s) {
  s.ticks++;
  const t = now(s);
  for (const n in s.needs) s.needs[n] = Math.min(100, s.needs[n] + RISE[n] * DT);
  const g = s.goal, def = GOALS[g.type], bowl = BOWLS[g.type];
  if (g.phase === 'Travel') {
    g.progress = Math.min(1, (t - g.travelAt) / g.travel);
    if (g.progress >= 1 - 1e-6) { g.progress = 1; emit(s, 'TravelCompleted'); interact(s); }
    else if (s.ticks % 5 === 0) emit(s, 'TravelProgress', { progress: g.progress });
  } else if (g.active) {
    s.needs[def.need] = Math.max(0, s.needs[def.need] - def.rate * DT);
    if (bowl && (s.supplies[bowl.supply] = Math.max(0, s.supplies[bowl.supply] - bowl.use * DT)) <= 0) emptyBowl(s);
    else if (s.needs[def.need] < DONE) finish(s, 'Satisfied');
  } else if (g.type === 'Idle' && g.phase === 'Interact' && t - g.started >= g.idleFor - 1e-6) finish(s, 'Rested');
  for (let p; (p = s.goal.plan).length && p[0][0] <= t + 1e-6;) act(s, p.shift());
}

class Core {
  constructor({ seed, scenario }) {
    const setup = SCENARIOS[scenario];
    if (!setup) throw new Error('Unknown scenario ' + scenario);
    const s = this.s = { seed, scenario, rng: seed >>> 0, ticks: 0, carry: 0, lastEventId: 0, events: [], recentGoals: [], sleepBlockedUntil: 0,
      needs: {}, supplies: { foodBowlGrams: 60, waterBowlMl: 240, litterWaste: 0 }, emptyKnown: {},
      items: { FoodBowl: false, WaterBowl: false, Bed: false, LitterBox: false, Toy: false } };
    for (const n in RISE) s.needs[n] = setup[n] ?? (scenario === 'autonomous' ? 5 + 50 * rand(s) : 10);
    for (const n in s.supplies) if (n in setup) s.supplies[n] = setup[n];
    start(s, setup.idle ? 'Idle' : best(s), setup.idle);
    this.step(setup.warm || 0);
  }
  get scenario() { return this.s.scenario; }
  get seed() { return this.s.seed; }
  get lastEventId() { return this.s.lastEventId; }
  step(seconds) {
    const s = this.s, n = Math.floor((s.carry + seconds) / DT + 1e-6);
    s.carry = Math.max(0, s.carry + seconds - n * DT);
    for (let i = 0; i < n; i++) tick(s);
  }
  pet() {
    const s = this.s, g = s.goal;
    if (g.type === 'UseLitter' && g.phase === 'Interact') { emit(s, 'PlayerPet'); return emit(s, 'PetIgnored'); }
    const reaction = REACTIONS[Math.min(++g.pets, 4) - 1];
    emit(s, 'PlayerPet'); emit(s, reaction);
    if (g.type === 'Sleep' && g.phase === 'Interact' && g.pets >= 6) { // a sleeping cat tolerates a few touches, then wakes
      emit(s, 'Wake'); s.sleepBlockedUntil = now(s) + 60; end(s, 'GoalInterrupted', 'RepeatedPetting');
    }
  }
  refill(goalType) {
    const s = this.s, g = s.goal, bowl = BOWLS[goalType];
    s.supplies[bowl.supply] = bowl.full; s.emptyKnown[goalType] = false;
    emit(s, bowl.refilled, { itemType: GOALS[goalType].item });
    if (g.type === goalType && g.phase === 'Interact' && !g.active) { g.plan = []; g.active = true; emit(s, goalType); }
    else if (g.type === 'Idle' && best(s) !== 'Idle') g.idleFor = 0; // the sound of the bowl ends a rest
  }
  refillFood() { this.refill('Eat'); }
  refillWater() { this.refill('Drink'); }
  cleanLitter() { const s = this.s; emit(s, 'LitterCleaned', { itemType: 'LitterBox' }); s.supplies.litterWaste = 0; }
  save() { return JSON.stringify(this.s); }
  load(snapshot) { this.s = JSON.parse(snapshot); }
  frame(after) {
    const s = this.s, g = s.goal, list = o => Object.entries(o).map(([name, value]) => ({ name, value: Math.round(value * 1000) / 1000 }));
    return { contractVersion: 1, seed: s.seed, time: now(s), lastEventId: s.lastEventId, events: s.events.filter(e => e.eventId > after),
      needs: list(s.needs), scores: list(scores(s)), supplies: list(s.supplies), items: Object.entries(s.items).map(([name, visible]) => ({ name, visible })),
      recentGoals: s.recentGoals, currentGoal: g.type, currentPhase: g.phase, targetType: g.target, travelDuration: g.travel,
      travelProgress: g.progress, currentGoalDuration: now(s) - g.started };
  }
}
module.exports = { createCore: options => new Core(options) };
