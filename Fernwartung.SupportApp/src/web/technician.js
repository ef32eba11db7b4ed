'use strict';
// Technician page: claims the session with the code from the query, shows the customer's screen
// and sends mouse, keyboard and clipboard on the control channel.
(() => {
  const { apiBase, call, signal, pollSignals, candidateQueue, parse, sendOn, sendImage, clipboardReceiver, post } = window.fernwartung;
  const query = new URLSearchParams(window.location.search);
  const base = apiBase(query.get('api'));
  const video = document.getElementById('remote');
  const statusText = document.getElementById('status');
  const displaySelect = document.getElementById('display');
  const clipboardButton = document.getElementById('clipboard');
  const endButton = document.getElementById('end');
  const receiveClipboard = clipboardReceiver(post);
  const claimErrors = {
    'invalid-code': 'Die Adresse ist ungültig.',
    expired: 'Die Adresse ist abgelaufen.',
    'already-used': 'Diese Adresse wurde bereits verwendet.',
    'no-session': 'Auf dem Gerät ist keine Sitzung offen.',
    'invalid-request': 'Die Anfrage war ungültig.'
  };
  const stateTexts = {
    Claimed: 'Warte auf die Zustimmung des Kunden …',
    Accepted: 'Verbindung wird aufgebaut …',
    Connecting: 'Verbindung wird aufgebaut …',
    Active: 'Verbunden.',
    Rejected: 'Der Kunde hat die Anfrage abgelehnt.',
    Ended: 'Die Sitzung wurde beendet.',
    Expired: 'Die Adresse ist abgelaufen.',
    Failed: 'Die Verbindung ist fehlgeschlagen.'
  };
  const mouseButtons = ['left', 'middle', 'right'];
  let token = null;
  let statusTimer = 0;
  let stopSignals = null;
  let peer = null;
  let channel = null;

  const setStatus = text => { statusText.textContent = text; };
  const send = message => sendOn(channel, message);

  function finish() {
    clearInterval(statusTimer);
    if (stopSignals) stopSignals();
    if (peer) peer.close();
    stopSignals = null;
    peer = null;
    channel = null;
    clipboardButton.disabled = endButton.disabled = displaySelect.disabled = true;
  }

  async function claim() {
    try {
      const result = await call(base, '/api/session/claim', null, 'POST', { code: query.get('code') || '' });
      token = result.technicianToken;
      setStatus(stateTexts.Claimed);
      endButton.disabled = false;
      statusTimer = setInterval(pollStatus, 1000);
    } catch (error) {
      setStatus(claimErrors[error.message] || 'Das Gerät ist nicht erreichbar.');
    }
  }

  async function pollStatus() {
    let status;
    try { status = await call(base, '/api/session/status', token); } catch { return; }
    setStatus(status.state === 'Failed' && status.errorMessage ? stateTexts.Failed + ' ' + status.errorMessage : stateTexts[status.state] || status.state);
    if (['Accepted', 'Connecting', 'Active'].includes(status.state) && !stopSignals) stopSignals = pollSignals(base, token, handleSignal);
    if (['Rejected', 'Ended', 'Expired', 'Failed'].includes(status.state)) finish();
  }

  async function handleSignal(message) {
    if (message.kind === 'offer' && !peer) {
      const ice = await call(base, '/api/ice', token);
      peer = new RTCPeerConnection({ iceServers: ice.iceServers });
      const candidates = candidateQueue(candidate => signal(base, token, 'ice', candidate).catch(error => console.warn(error)));
      peer.onicecandidate = event => { if (event.candidate) candidates.add(event.candidate.toJSON()); };
      peer.ontrack = event => { video.srcObject = event.streams[0] || new MediaStream([event.track]); };
      peer.ondatachannel = event => {
        channel = event.channel;
        channel.onopen = () => { clipboardButton.disabled = displaySelect.disabled = false; };
        channel.onmessage = handleChannelMessage;
      };
      await peer.setRemoteDescription(message.payload);
      await peer.setLocalDescription(await peer.createAnswer());
      await signal(base, token, 'answer', peer.localDescription.toJSON());
      candidates.release();
    } else if (message.kind === 'ice' && peer) {
      await peer.addIceCandidate(message.payload);
    }
  }

  function handleChannelMessage(event) {
    const message = parse(event.data);
    if (!message || receiveClipboard(message) || message.type !== 'display-configuration') return;
    displaySelect.replaceChildren(...(message.displays || []).map(display =>
      new Option(display.name, display.id, false, display.id === message.selectedDisplayId)));
  }

  // Position within the shown picture, letterboxing aside; null outside it.
  function position(event) {
    if (!video.videoWidth) return null;
    const box = video.getBoundingClientRect();
    const scale = Math.min(box.width / video.videoWidth, box.height / video.videoHeight);
    const width = video.videoWidth * scale;
    const height = video.videoHeight * scale;
    const x = (event.clientX - box.left - (box.width - width) / 2) / width;
    const y = (event.clientY - box.top - (box.height - height) / 2) / height;
    return x >= 0 && x <= 1 && y >= 0 && y <= 1 ? { type: 'mouseMove', x, y } : null;
  }

  const sendPosition = event => { const move = position(event); if (move) send(move); };
  const mouseButton = action => event => {
    event.preventDefault();
    video.focus();
    sendPosition(event);
    if (mouseButtons[event.button]) send({ type: 'mouseButton', button: mouseButtons[event.button], action });
  };
  const key = action => event => {
    event.preventDefault();
    send({ type: 'key', code: event.code, action, repeat: event.repeat });
  };
  video.addEventListener('mousemove', sendPosition);
  video.addEventListener('mousedown', mouseButton('down'));
  video.addEventListener('mouseup', mouseButton('up'));
  video.addEventListener('contextmenu', event => event.preventDefault());
  video.addEventListener('wheel', event => {
    event.preventDefault();
    // The browser's deltaY is in pixels, 100 a notch; Windows counts 120 (WHEEL_DELTA) a notch.
    send({ type: 'wheel', deltaY: Math.max(-1200, Math.min(1200, Math.round(event.deltaY * 1.2))) });
  }, { passive: false });
  video.addEventListener('keydown', key('down'));
  video.addEventListener('keyup', key('up'));
  video.addEventListener('blur', () => send({ type: 'releaseAll' }));
  displaySelect.addEventListener('change', () => send({ type: 'display-select', displayId: displaySelect.value }));
  clipboardButton.addEventListener('click', () => send({ type: 'clipboard-read-request' }));
  endButton.addEventListener('click', async () => {
    await call(base, '/api/session/end', token, 'POST').catch(error => console.warn(error));
    finish();
    setStatus(stateTexts.Ended);
  });

  window.technicianSession = {
    syncLocalClipboard(text) { send({ type: 'clipboard', text }); },
    syncLocalClipboardImage(base64) { sendImage(channel, base64); }
  };
  claim();
})();
