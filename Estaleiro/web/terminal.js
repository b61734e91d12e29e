// The terminal page hosted by TerminalView: draws the pty bytes with xterm.js and sends back
// keys, grid size, paste requests and links. Every message is an object with "t".
'use strict';
const host = window.chrome.webview;
const post = m => host.postMessage(m);
const root = document.documentElement;
const el = document.getElementById('term');
const css = name => getComputedStyle(root).getPropertyValue(name).trim();

const term = new Terminal({
  allowTransparency: true, fontFamily: '"Cascadia Mono", Consolas, monospace', fontSize: 14, scrollback: 5000,
  // OSC 8 links; the host opens http(s) ones in the system browser.
  linkHandler: { activate: (e, uri) => post({ t: 'link', url: uri }) },
});
const fit = new FitAddon.FitAddon();
term.loadAddon(fit);

/** The background stays transparent so the wallpaper layer shows through. */
function theme(light) {
  root.classList.toggle('light', !!light);
  term.options.theme = {
    background: 'rgba(0,0,0,0)', foreground: css('--text'), cursor: css('--text'), cursorAccent: css('--ground'),
    selectionBackground: css('--work') + '66',
  };
}
theme(false);

function wallpaper(m) {
  const s = document.getElementById('fundo').style;
  s.backgroundImage = m.url ? 'url("' + m.url + '")' : 'none';
  s.backgroundSize = m.size;
  s.backgroundPosition = m.position;
  s.opacity = m.opacity;
}

host.addEventListener('message', e => {
  const m = e.data;
  switch (m.t) {
    // Bytes, not a string: xterm decodes the UTF-8 itself, and a chunk can split a character.
    case 'out': term.write(Uint8Array.from(atob(m.d), c => c.charCodeAt(0))); break;
    case 'notice': term.write('\r\n\x1b[2m' + m.text + '\x1b[0m\r\n'); break;
    case 'theme': theme(m.light); break;
    case 'wallpaper': wallpaper(m); break;
    case 'focus': term.focus(); break;
    // Clipboard text the host read for a "paste"; xterm frames it as a bracketed paste when asked.
    case 'text': term.paste(m.value); break;
  }
});

function copy() {
  navigator.clipboard.writeText(term.getSelection());
  term.clearSelection();
}

term.onData(d => post({ t: 'in', d }));
// The host reads the clipboard: an image goes to claude as Ctrl+V, text comes back as "text".
term.attachCustomKeyEventHandler(e => {
  if (e.type !== 'keydown' || !e.ctrlKey || e.altKey) return true;
  const k = e.key.toLowerCase();
  if (k === 'v') { e.preventDefault(); post({ t: 'paste' }); return false; }
  // Without a selection Ctrl+C goes to claude as ^C.
  if (k === 'c' && term.hasSelection()) { e.preventDefault(); copy(); return false; }
  return true;
});
// The browser's own paste would reach xterm a second time.
el.addEventListener('paste', e => { e.preventDefault(); e.stopPropagation(); }, true);
// The host turns the browser menu off: right click copies a selection, otherwise it pastes.
el.addEventListener('contextmenu', e => {
  e.preventDefault();
  if (term.hasSelection()) copy(); else post({ t: 'paste' });
});

// Plain http(s) text, such as the sign-in URL /login prints, joined across wrapped rows.
term.registerLinkProvider({
  provideLinks(y, done) {
    const b = term.buffer.active, cols = term.cols;
    let first = y - 1, last = y - 1;
    while (first > 0 && b.getLine(first).isWrapped) first--;
    while (b.getLine(last + 1)?.isWrapped) last++;
    let text = '';
    for (let i = first; i <= last; i++) text += b.getLine(i).translateToString(i === last);
    const at = i => ({ x: i % cols + 1, y: first + Math.floor(i / cols) + 1 });
    const links = [];
    for (const found of text.matchAll(/https?:\/\/[^\s"'<>]+/g)) {
      const url = found[0].replace(/[.,;:!?)\]]+$/, '');
      const range = { start: at(found.index), end: at(found.index + url.length - 1) };
      if (range.start.y <= y && range.end.y >= y)
        links.push({ range, text: url, activate: () => post({ t: 'link', url }) });
    }
    done(links.length ? links : undefined);
  },
});

// The host wants the real grid in "ready", so the page opens and fits once the fonts are in.
document.fonts.ready.then(() => {
  term.open(el);
  fit.fit();
  term.onResize(({ cols, rows }) => post({ t: 'size', cols, rows }));
  new ResizeObserver(() => fit.fit()).observe(el);
  post({ t: 'ready', cols: term.cols, rows: term.rows });
});
