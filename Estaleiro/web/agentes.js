// The agents page hosted by AgentsPage: agent cards with an avatar, model/effort pickers and a
// body editor. The host sends with "v", the page answers with "t". Agent text is untrusted: it
// goes into the DOM only through textContent.
'use strict';
const host = window.chrome.webview;
const post = m => host.postMessage(m);

function el(tag, cls, text) {
  const e = document.createElement(tag);
  if (cls) e.className = cls;
  if (text != null) e.textContent = text;
  return e;
}

// ------------------------------------------------------------------ avatar (Agents/AvatarView.cs)
function svg(tag, attrs) {
  const e = document.createElementNS('http://www.w3.org/2000/svg', tag);
  for (const [k, v] of Object.entries(attrs)) if (v != null) e.setAttribute(k, v);
  return e;
}

/** AvatarView.OnRender in SVG: same shapes, coordinates and paths in a 100x100 box that clips. */
function avatar(t) {
  const h = ((t.h % 360) + 360) % 360;
  const body = `hsl(${h},68%,66%)`, line = `hsl(${h},42%,28%)`, dark = `hsl(${h},40%,14%)`;
  const accent = `hsl(${(h + 180) % 360},75%,58%)`, white = '#fff';
  const s = svg('svg', { viewBox: '0 0 100 100', width: 56, height: 56, 'stroke-linejoin': 'round' });
  const ellipse = (cx, cy, rx, ry, fill, stroke, w) =>
    s.append(svg('ellipse', { cx, cy, rx, ry, fill: fill ?? 'none', stroke, 'stroke-width': w }));
  const rect = (x, y, width, height, rx, fill, stroke, w) =>
    s.append(svg('rect', { x, y, width, height, rx, fill, stroke, 'stroke-width': w }));
  const path = (d, fill, stroke, w, round) =>
    s.append(svg('path', { d, fill: fill ?? 'none', stroke, 'stroke-width': w, 'stroke-linecap': round ? 'round' : null }));

  switch (t.shape) {
    case 1: rect(18, 22, 64, 64, 18, body, line, 3); break;
    case 2: ellipse(50, 54, 28, 33, body, line, 3); break;
    case 3: rect(12, 28, 76, 58, 29, body, line, 3); break;
    case 4: path('M50,20 81,37 81,72 50,89 19,72 19,37Z', body, line, 3); break;
    case 5:
      path('M20 42 L20 12 L45 25 Z M80 42 L80 12 L55 25 Z', body, line, 3);
      ellipse(50, 56, 32, 32, body, line, 3);
      break;
    default: ellipse(50, 54, 33, 33, body, line, 3);
  }
  ellipse(29, 64, 5.5, 5.5, 'rgba(255,107,139,.28)');
  ellipse(71, 64, 5.5, 5.5, 'rgba(255,107,139,.28)');

  switch (t.eyes) {
    case 1:
      ellipse(37, 50, 8.5, 8.5, white, dark, 2.4); ellipse(63, 50, 8.5, 8.5, white, dark, 2.4);
      ellipse(39, 51, 4, 4, dark); ellipse(65, 51, 4, 4, dark);
      ellipse(40.5, 49, 1.4, 1.4, white); ellipse(66.5, 49, 1.4, 1.4, white);
      break;
    case 2: path('M31 53 Q37 44 43 53 M57 53 Q63 44 69 53', null, dark, 3.2, true); break;
    case 3:
      path('M30.5 50 A6.5,6.5 0 0 0 43.5,50 Z', dark);
      path('M56.5 50 A6.5,6.5 0 0 0 69.5,50 Z', dark);
      break;
    case 4:
      ellipse(37, 50, 6.5, 6.5, dark); ellipse(63, 51, 3.6, 3.6, dark); ellipse(38.8, 48, 1.7, 1.7, white);
      break;
    default: ellipse(37, 50, 4.6, 4.6, dark); ellipse(63, 50, 4.6, 4.6, dark);
  }

  switch (t.mouth) {
    case 1:
      path('M39 65 Q50 84 61 65 Z', dark);
      path('M44 74 Q50 79 56 74 Q50 71 44 74Z', 'rgb(255,122,138)');
      break;
    case 2: ellipse(50, 71, 4.2, 5.2, dark); break;
    case 3: path('M42 70 Q53 73 61 64', null, dark, 3.2, true); break;
    case 4: path('M39 66 Q44.5 75 50 66 Q55.5 75 61 66', null, dark, 3.2, true); break;
    default: path('M39 66 Q50 77 61 66', null, dark, 3.2, true);
  }

  switch (t.acc) {
    case 1:
      ellipse(37, 50, 10.5, 10.5, 'rgba(255,255,255,.25)', dark, 3);
      ellipse(63, 50, 10.5, 10.5, 'rgba(255,255,255,.25)', dark, 3);
      path('M47.5 49 Q50 46 52.5 49', null, dark, 3);
      break;
    case 2:
      path('M35 27 L50 -2 L65 27 Z', accent, dark, 3);
      ellipse(50, -3, 4.5, 4.5, white, dark, 2.5);
      break;
    case 3:
      path('M50 22 L50 8', null, dark, 3, true);
      ellipse(50, 6, 5, 5, accent, dark, 2.5);
      break;
    case 4:
      path('M72 24 L58 15 L58 33 Z', accent, dark, 2.6);
      path('M72 24 L86 15 L86 33 Z', accent, dark, 2.6);
      ellipse(72, 24, 4.5, 4.5, accent, dark, 2.6);
      break;
    case 5:
      path('M19 56 A31,34 0 0 1 81,56', null, dark, 4.5, true);
      rect(10, 46, 11, 19, 5, accent, dark, 2.6);
      rect(79, 46, 11, 19, 5, accent, dark, 2.6);
      break;
  }
  return s;
}

/** AgentAvatar.NewSeed's rule: 6 to 8 characters of a-z0-9. */
function newSeed() {
  const r = crypto.getRandomValues(new Uint8Array(9)), abc = 'abcdefghijklmnopqrstuvwxyz0123456789';
  return [...r.subarray(1, 7 + r[0] % 3)].map(b => abc[b % abc.length]).join('');
}

// ------------------------------------------------------------------ cards
let models = [], efforts = [];
// Only the cards of the last listing: the host ignores any other path.
const cards = new Map(), editing = new Map(), shown = new Map();

function picker(list, pos, raw, path, key) {
  const s = el('select');
  list.forEach((o, n) => { const op = el('option', null, o.label); op.value = n; s.append(op); });
  // A value outside the list: one disabled option shows what the file says.
  if (pos < 0) { const op = el('option', null, raw); op.value = -1; op.disabled = true; s.append(op); }
  s.value = pos;
  s.onchange = () => post({ t: 'set', path, key, value: list[s.value].value });
  return s;
}

function button(text, click) {
  const b = el('button', null, text);
  b.onclick = click;
  return b;
}

function card(c, status) {
  const e = el('div', 'cartao'), head = el('div'), controls = el('div', 'controles'), p = c.path;
  head.append(el('span', 'nome', c.name), el('span', 'papel muted', c.kind), el('div', 'muted', c.desc));
  controls.append(el('span', 'muted', 'Modelo'), picker(models, c.modelPos, c.model, p, 'model'),
    el('span', 'muted', 'Esforço'), picker(efforts, c.effortPos, c.effort, p, 'effort'),
    button('Outro avatar', () => post({ t: 'set', path: p, key: 'avatar', value: newSeed() })));
  if (c.avatar != null) controls.append(button('Avatar automático', () => post({ t: 'set', path: p, key: 'avatar', value: null })));
  controls.append(button('Instruções', () => {
    if (editing.has(p)) editing.delete(p);
    else { editing.set(p, null); post({ t: 'body', path: p }); }
    draw(p);
  }));
  e.append(avatar(c.auto), head, controls);
  if (editing.has(p)) {
    // Until the host sends the body the editor stays shut to typing, so an empty box is never saved.
    const ed = el('div', 'editor'), text = el('textarea'), save = button('Salvar', () => post({ t: 'saveBody', path: p, body: text.value }));
    text.value = editing.get(p) ?? '';
    text.disabled = save.disabled = editing.get(p) == null;
    text.oninput = () => editing.set(p, text.value);
    ed.append(text, save, button('Cancelar', () => { editing.delete(p); draw(p); }));
    e.append(ed);
  }
  if (status) e.append(el('div', 'status ' + status.kind, status.text));
  return e;
}

function draw(path, status) {
  const fresh = card(cards.get(path), status);
  shown.get(path).replaceWith(fresh);
  shown.set(path, fresh);
}

function agents(m) {
  models = m.models;
  efforts = m.efforts;
  cards.clear(); editing.clear(); shown.clear();
  const top = document.getElementById('topo');
  top.replaceChildren(el('div', 'muted', m.warning));
  if (m.aviso) top.append(el('div', 'aviso', m.aviso));
  document.getElementById('secoes').replaceChildren(...m.sections.map(s => {
    const sec = el('section');
    sec.append(el('h2', null, s.title));
    if (s.note) sec.append(el('div', 'muted', s.note));
    for (const c of s.agents) {
      const e = card(c);
      cards.set(c.path, c);
      shown.set(c.path, e);
      sec.append(e);
    }
    return sec;
  }));
}

host.addEventListener('message', e => {
  const m = e.data;
  switch (m.v) {
    case 'theme': document.documentElement.classList.toggle('light', !!m.light); break;
    case 'agents': agents(m); break;
    case 'body':
      if (!cards.has(m.path)) break;
      editing.set(m.path, m.body);
      draw(m.path);
      break;
    case 'result':
      if (!cards.has(m.path)) break;
      cards.set(m.path, m.card);
      if (m.op === 'saveBody' && m.ok) editing.delete(m.path);
      draw(m.path, m.status);
      break;
  }
});
post({ t: 'ready' });
