// The chat page hosted by ChatView: draws the transcript, the state row, the queue and the
// question and startup cards, and sends what the person writes, attaches and answers.
// Transcript text is untrusted plain text: it goes into the DOM only through textContent.
'use strict';
const host = window.chrome.webview;
const post = m => host.postMessage(m);
const $ = id => document.getElementById(id);
const itens = $('itens'), fila = $('fila'), cartoes = $('cartoes'), caixa = $('caixa'), chips = $('chips'), paleta = $('paleta');

function el(tag, cls, text) {
  const e = document.createElement(tag);
  if (cls) e.className = cls;
  if (text != null) e.textContent = text;
  return e;
}

/** Plain text in which only http(s) URLs become anchors; a click posts "link". */
function linked(cls, text) {
  const e = el('div', cls);
  let last = 0;
  text ??= '';
  for (const found of text.matchAll(/https?:\/\/[^\s"'<>]+/g)) {
    const url = found[0].replace(/[.,;:!?)\]]+$/, '');
    const a = el('a', null, url);
    a.dataset.url = url;
    e.append(text.slice(last, found.index), a);
    last = found.index + url.length;
  }
  e.append(text.slice(last));
  return e;
}
document.addEventListener('click', e => {
  const a = e.target.closest('a');
  if (a) { e.preventDefault(); post({ t: 'link', url: a.dataset.url }); }
});

// ------------------------------------------------------------------ transcript
let who = 'Claude';
const byId = new Map();

function render(i) {
  let e;
  switch (i.kind) {
    case 'User':
      e = el('div', 'bolha eu');
      e.append(linked('texto', i.text));
      if (i.files?.length) {
        const files = el('div', 'botoes');
        // "img:Imagem" or "doc:<name>": the chip shows what follows the colon.
        for (const f of i.files) files.append(el('span', 'chip', f.slice(f.indexOf(':') + 1)));
        e.append(files);
      }
      break;
    case 'Tool': {
      e = el('div', 'ferramenta');
      const mark = el('span', 'marca ' + (i.status ?? ''), i.status === 'ok' ? '✓' : i.status === 'erro' ? '✕' : '…');
      e.append(mark, el('span', null, i.text));
      if (i.detail) e.append(el('span', 'detalhe', i.detail));
      break;
    }
    case 'Command':
      e = el('div', 'comando');
      e.append(el('span', 'mono', i.text));
      if (i.detail) e.append(linked('detalhe', i.detail));
      break;
    case 'Divider':
      e = el('div', 'divisor', i.text);
      break;
    default: // Assistant
      e = el('div', 'bolha');
      e.append(el('div', 'quem', who), linked('texto', i.text));
  }
  if (i.at) e.title = new Date(i.at).toLocaleString();
  return e;
}

function items(m) {
  // The view sticks to the bottom while the person is at the bottom.
  const stick = itens.scrollHeight - itens.scrollTop - itens.clientHeight < 40;
  if (m.reset) { itens.replaceChildren(); byId.clear(); }
  for (const i of m.items) {
    const e = render(i), old = byId.get(i.id);
    if (old) old.replaceWith(e); else itens.append(e);
    byId.set(i.id, e);
  }
  if (stick) itens.scrollTop = itens.scrollHeight;
}

// ------------------------------------------------------------------ state row, queue, cards
const REASONS = { Permissao: 'pede permissão', Pergunta: 'fez uma pergunta', Plano: 'plano para aprovar', Informacao: 'pede uma informação' };
const STATES = {
  trabalhando: ['work', 'Trabalhando…'], concluida: ['done', 'Concluída'], pronta: [null, 'Pronta'],
  abrindo: [null, 'Abrindo o Claude…'], encerrada: [null, 'Sessão encerrada: enviar reabre'],
};

function state(m) {
  // "pending" is the last assistant reply, already shown as an item: unused here.
  if (m.who && m.who !== who) {
    who = m.who;
    for (const q of itens.querySelectorAll('.quem')) q.textContent = who;
  }
  const [tone, text] = m.status === 'aguardando' ? ['wait', REASONS[m.reason] ?? 'aguarda você'] : STATES[m.status] ?? [null, ''];
  $('ponto').style.background = tone ? 'var(--' + tone + ')' : 'none';
  $('situacao').textContent = text;
  $('parar').hidden = m.status !== 'trabalhando';
}
$('parar').onclick = () => post({ t: 'interrupt' });
$('terminal').onclick = () => post({ t: 'terminal' });

function queue(m) {
  fila.replaceChildren(...m.items.map(q => {
    const r = el('div', 'na-fila');
    r.append(el('div', 'muted', 'na fila · ' + (q.reason === 'Turno' ? 'entra depois desta resposta' : 'entra quando o Claude abrir')),
      el('div', 'texto', q.text));
    if (q.files > 0) r.append(el('div', 'muted', '+' + q.files + (q.files === 1 ? ' anexo' : ' anexos')));
    if (q.at) r.title = new Date(q.at).toLocaleString();
    return r;
  }));
}

/** One question card; a newer "ask" replaces it, and "ask" with a null id removes it. */
function ask(m) {
  $('pergunta')?.remove();
  if (m.id == null || !m.questions) return;
  const card = el('div', 'cartao');
  card.id = 'pergunta';
  const picks = m.questions.map(() => new Set());
  const reply = el('button', 'primario', 'Responder');
  reply.disabled = true;
  m.questions.forEach((q, n) => {
    if (q.header) card.append(el('span', 'etiqueta', q.header));
    card.append(el('div', 'texto', q.question));
    const opts = el('div', 'opcoes');
    for (const o of q.options ?? []) {
      const b = el('button', 'opcao');
      b.append(el('div', null, o.label));
      if (o.description) b.append(el('div', 'muted', o.description));
      b.onclick = () => {
        const p = picks[n];
        if (!q.multiSelect) p.clear();
        if (p.has(o.label)) p.delete(o.label); else p.add(o.label);
        for (const x of opts.children) x.classList.toggle('escolhida', p.has(x.firstChild.textContent));
        reply.disabled = picks.some(s => s.size === 0);
      };
      opts.append(b);
    }
    card.append(opts);
  });
  // Keyed by the question text, the key AskQuestions.Reply looks up; several picks join with ", ".
  reply.onclick = () => post({
    t: 'answer', id: m.id,
    answers: Object.fromEntries(m.questions.map((q, n) => [q.question, q.options.map(o => o.label).filter(l => picks[n].has(l)).join(', ')])),
  });
  card.append(reply);
  cartoes.append(card);
}

function startup(m) {
  $('inicio')?.remove();
  if (m.kind == null) return;
  const card = el('div', 'cartao');
  card.id = 'inicio';
  const yes = el('button', 'primario', m.yesLabel), no = el('button', null, m.noLabel), row = el('div', 'botoes');
  yes.onclick = () => post({ t: 'startup', yes: true });
  no.onclick = () => post({ t: 'startup', yes: false });
  row.append(yes, no);
  card.append(el('b', null, m.title), el('div', 'texto', m.text), row);
  cartoes.prepend(card);
}

function wallpaper(m) {
  const s = $('fundo').style;
  s.backgroundImage = m.url ? 'url("' + m.url + '")' : 'none';
  s.backgroundSize = m.size;
  s.backgroundPosition = m.position;
  s.opacity = m.opacity;
}

// ------------------------------------------------------------------ composer
const attached = new Map();
let seq = 0;

function attach(file) {
  const id = 'a' + ++seq, name = file.name || 'imagem.png';
  const chip = el('span', 'chip pendente', name), x = el('button', null, '×');
  x.onclick = () => { chip.remove(); attached.delete(id); post({ t: 'detach', id }); };
  chip.append(x);
  chips.append(chip);
  attached.set(id, chip);
  const r = new FileReader();
  r.onload = () => post({ t: 'attach', id, name, data: r.result.slice(r.result.indexOf(',') + 1) });
  r.readAsDataURL(file);
}

function send() {
  const ready = [...attached].filter(([, c]) => c.classList.contains('pronto')).map(([id]) => id);
  if (!caixa.value.trim() && ready.length === 0) return;
  post({ t: 'send', s: caixa.value, files: ready });
  caixa.value = '';
  // The host forgets the files it sent; a chip still saving stays for the next message.
  for (const [id, c] of attached) if (!c.classList.contains('pendente')) { c.remove(); attached.delete(id); }
  palette();
}

$('enviar').onclick = send;
$('anexar').onclick = () => $('arquivos').click();
$('arquivos').onchange = e => { [...e.target.files].forEach(attach); e.target.value = ''; };
for (const t of ['dragover', 'drop']) document.addEventListener(t, e => e.preventDefault());
document.addEventListener('drop', e => [...e.dataTransfer.files].forEach(attach));
caixa.addEventListener('paste', e => {
  const files = [...e.clipboardData.items].filter(i => i.kind === 'file').map(i => i.getAsFile());
  if (files.length) { e.preventDefault(); files.forEach(attach); }
});

// The "/" palette: the list is asked for once, the first time the box starts with "/".
let commands = null, asked = false, shown = [], pick = 0;

function palette() {
  const v = caixa.value, open = v.startsWith('/') && !/\s/.test(v);
  if (open && !asked) { asked = true; post({ t: 'commands' }); }
  const prefix = v.slice(1).toLowerCase();
  shown = open && commands ? commands.filter(c => c.name.toLowerCase().startsWith(prefix)) : [];
  pick = Math.min(pick, Math.max(shown.length - 1, 0));
  paleta.replaceChildren(...shown.map((c, n) => {
    const r = el('div', n === pick ? 'cmd ativo' : 'cmd');
    r.append(el('b', null, '/' + c.name), el('span', 'tipo', c.kind), el('span', 'muted', c.description));
    r.onmousedown = e => { e.preventDefault(); choose(n); };
    return r;
  }));
  paleta.hidden = shown.length === 0;
  paleta.children[pick]?.scrollIntoView({ block: 'nearest' });
}

function choose(n) {
  caixa.value = '/' + shown[n].name + ' ';
  palette();
}

caixa.addEventListener('input', () => { pick = 0; palette(); });
caixa.addEventListener('keydown', e => {
  if (e.isComposing) return;
  if (!paleta.hidden) {
    if (e.key === 'ArrowDown' || e.key === 'ArrowUp') pick = (pick + (e.key === 'ArrowDown' ? 1 : shown.length - 1)) % shown.length;
    else if (e.key === 'Enter' || e.key === 'Tab') choose(pick);
    else return;
    e.preventDefault();
    if (e.key.startsWith('Arrow')) palette();
  } else if (e.key === 'Enter' && !e.shiftKey) {
    e.preventDefault();
    send();
  }
});

// ------------------------------------------------------------------ host messages
host.addEventListener('message', e => {
  const m = e.data;
  switch (m.t) {
    case 'items': items(m); break;
    case 'state': state(m); break;
    case 'ask': ask(m); break;
    case 'queue': queue(m); break;
    case 'startup': startup(m); break;
    case 'theme': document.documentElement.classList.toggle('light', !!m.light); break;
    case 'wallpaper': wallpaper(m); break;
    case 'focus': caixa.focus(); break;
    case 'commands': commands = m.items; palette(); break;
    case 'attached': {
      const chip = attached.get(m.id);
      if (!chip) break;
      chip.classList.replace('pendente', m.ok ? 'pronto' : 'falhou');
      if (!m.ok) chip.firstChild.textContent += ' — ' + m.message;
      break;
    }
  }
});
post({ t: 'ready' });
