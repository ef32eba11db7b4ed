'use strict';
// Shared by the customer page and the technician page: API calls, signalling and the clipboard
// messages on the control channel.
window.fernwartung = (() => {
  const imagePartCharacters = 60000;

  // The host hands over base URLs with a trailing slash; without one, the page's own origin is used.
  const apiBase = url => (url || window.location.origin).replace(/\/+$/, '');

  async function call(base, path, token, method = 'GET', body = undefined) {
    const headers = {};
    if (token) headers.Authorization = 'Bearer ' + token;
    if (body !== undefined) headers['Content-Type'] = 'application/json';
    const response = await fetch(base + path, {
      method, headers, cache: 'no-store', body: body === undefined ? undefined : JSON.stringify(body)
    });
    const text = await response.text();
    let data = null;
    try { data = text ? JSON.parse(text) : null; } catch { data = null; }
    if (!response.ok) throw new Error((data && data.error) || 'http-' + response.status);
    return data;
  }

  const signal = (base, token, kind, payload) => call(base, '/api/signals', token, 'POST', { kind, payload });

  // Polls /api/signals every 500 ms and hands each message, in order, to handle. Returns a stop
  // function.
  function pollSignals(base, token, handle) {
    let after = 0;
    let busy = false;
    const timer = setInterval(async () => {
      if (busy) return;
      busy = true;
      try {
        const { signals } = await call(base, '/api/signals?after=' + after, token);
        for (const message of signals) {
          after = message.sequence;
          await handle(message);
        }
      } catch (error) {
        console.warn('Signaling', error);
      } finally {
        busy = false;
      }
    }, 500);
    return () => clearInterval(timer);
  }

  // Holds local ICE candidates until the description they belong to has been signalled, so the
  // other page never gets a candidate before the offer or answer.
  function candidateQueue(send) {
    let pending = [];
    return {
      add(candidate) { if (pending) pending.push(candidate); else send(candidate); },
      release() { const held = pending || []; pending = null; held.forEach(send); }
    };
  }

  const parse = data => {
    try { const message = JSON.parse(data); return message && typeof message.type === 'string' ? message : null; } catch { return null; }
  };

  const sendOn = (channel, message) => {
    if (channel && channel.readyState === 'open') channel.send(JSON.stringify(message));
  };

  // An image goes in parts that fit a data channel message, joined in order on arrival.
  function sendImage(channel, base64) {
    const parts = Math.max(1, Math.ceil(base64.length / imagePartCharacters));
    for (let part = 0; part < parts; part++) {
      sendOn(channel, { type: 'clipboard-image', part, parts, data: base64.slice(part * imagePartCharacters, (part + 1) * imagePartCharacters) });
    }
  }

  // Posts clipboard content from the other page to this page's host; false for any other message.
  function clipboardReceiver(post) {
    let pieces = [];
    return message => {
      if (message.type === 'clipboard' && typeof message.text === 'string') {
        post({ type: 'clipboard-write', text: message.text });
      } else if (message.type === 'clipboard-image') {
        if (message.part === 0) pieces = [];
        if (message.part !== pieces.length || typeof message.data !== 'string') { pieces = []; return true; }
        pieces.push(message.data);
        if (pieces.length === message.parts) { post({ type: 'clipboard-image-write', base64: pieces.join('') }); pieces = []; }
      } else {
        return false;
      }
      return true;
    };
  }

  const host = window.chrome && window.chrome.webview;
  const post = message => { if (host) host.postMessage(message); };

  return { apiBase, call, signal, pollSignals, candidateQueue, parse, sendOn, sendImage, clipboardReceiver, host, post };
})();
