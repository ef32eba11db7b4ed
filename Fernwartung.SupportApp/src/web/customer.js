'use strict';
// Customer page in the transport window: draws the frames that the host captures on a canvas and
// sends the canvas to the technician over WebRTC; control messages go back to the host.
(() => {
  const { apiBase, call, signal, pollSignals, candidateQueue, parse, sendOn, sendImage, clipboardReceiver, host, post } = window.fernwartung;
  const canvas = document.getElementById('screen');
  const context = canvas.getContext('2d');
  const statusText = document.getElementById('status');
  const receiveClipboard = clipboardReceiver(post);
  let session = null;
  let base = '';
  let displayConfiguration = null;
  let peer = null;
  let channel = null;
  let stopSignals = null;
  let capturing = false;
  let firstFrameDrawn = false;
  let activeReported = false;

  const setStatus = text => { statusText.textContent = text; };
  const displayConfigurationOf = message => ({ type: 'display-configuration', displays: message.displays, selectedDisplayId: message.selectedDisplayId });
  const diagnostic = (eventName, detail) => post({ type: 'diagnostic', eventName, detail: detail === undefined ? undefined : String(detail) });

  async function drawFrame(blob, width, height) {
    if (!capturing) return;
    const bitmap = await createImageBitmap(blob);
    if (canvas.width !== width || canvas.height !== height) {
      canvas.width = width;
      canvas.height = height;
    }
    context.drawImage(bitmap, 0, 0, width, height);
    bitmap.close();
    if (!firstFrameDrawn) {
      firstFrameDrawn = true;
      diagnostic('first-frame-drawn', width + 'x' + height);
    }
  }

  function initialize(message) {
    closeConnection();
    session = message;
    base = apiBase(message.policyServerUrl);
    displayConfiguration = displayConfigurationOf(message);
    firstFrameDrawn = false;
    activeReported = false;
    setStatus('Bereit. Ihre Adresse kann an den Techniker weitergegeben werden.');
  }

  function handleChannelMessage(event) {
    const message = parse(event.data);
    if (!message || receiveClipboard(message)) return;
    if (message.type === 'clipboard-read-request') post({ type: 'clipboard-read-request' });
    else post({ type: 'control', payload: message });
  }

  function onConnectionStateChange() {
    const state = peer.connectionState;
    if (state === 'connected') {
      post({ type: 'input-resume' });
      if (activeReported) return;
      activeReported = true;
      diagnostic('peer-connected');
      setStatus('Verbunden. Ihr Bildschirm wird übertragen.');
      call(base, '/api/session/active', session.customerToken, 'POST').catch(error => console.warn(error));
    } else if (state === 'disconnected') {
      post({ type: 'input-suspend' });
    } else if (state === 'failed') {
      fail('Die direkte Verbindung zum Techniker ist fehlgeschlagen.');
    }
  }

  async function acceptNativeCapture() {
    if (!session || capturing) return;
    capturing = true;
    diagnostic('capture-requested');
    post({ type: 'capture-ready' });
    setStatus('Verbindung zum Techniker wird aufgebaut …');
    const token = session.customerToken;
    try {
      const ice = await call(base, '/api/ice', token);
      diagnostic('ice-config', ice.mode);
      if (!capturing) return;
      peer = new RTCPeerConnection({ iceServers: ice.iceServers });
      const stream = canvas.captureStream(15);
      stream.getTracks().forEach(track => peer.addTrack(track, stream));
      channel = peer.createDataChannel('control');
      channel.onopen = () => { post({ type: 'input-resume' }); sendOn(channel, displayConfiguration); };
      channel.onclose = () => post({ type: 'input-suspend' });
      channel.onmessage = handleChannelMessage;
      const candidates = candidateQueue(candidate => signal(base, token, 'ice', candidate).catch(error => console.warn(error)));
      peer.onicecandidate = event => {
        if (!event.candidate) return;
        diagnostic('ice-candidate', event.candidate.type);
        candidates.add(event.candidate.toJSON());
      };
      peer.oniceconnectionstatechange = () => diagnostic('ice-state', peer.iceConnectionState);
      peer.onicecandidateerror = event => diagnostic('ice-error', event.errorCode);
      peer.onconnectionstatechange = onConnectionStateChange;
      await call(base, '/api/session/connecting', token, 'POST');
      await peer.setLocalDescription(await peer.createOffer());
      await signal(base, token, 'offer', peer.localDescription.toJSON());
      diagnostic('offer-sent');
      candidates.release();
      stopSignals = pollSignals(base, token, async message => {
        if (message.kind === 'answer') await peer.setRemoteDescription(message.payload);
        else if (message.kind === 'ice') await peer.addIceCandidate(message.payload);
      });
    } catch (error) {
      if (capturing) fail('Die Verbindung zum Techniker konnte nicht aufgebaut werden.');
    }
  }

  // Closes the connection; the page then waits for the host's next step.
  function closeConnection() {
    capturing = false;
    if (stopSignals) stopSignals();
    stopSignals = null;
    if (channel) channel.close();
    if (peer) peer.close();
    channel = null;
    peer = null;
  }

  async function fail(message) {
    const token = session && session.customerToken;
    closeConnection();
    setStatus(message);
    if (token) await call(base, '/api/session/fail', token, 'POST', { errorCode: 'connection-failed', message }).catch(error => console.warn(error));
    post({ type: 'connection-error', message });
  }

  function stop(reason, notifyServer) {
    const token = session && session.customerToken;
    closeConnection();
    setStatus('Die Sitzung wurde beendet.');
    if (notifyServer && token) call(base, '/api/session/end', token, 'POST').catch(error => console.warn(error));
  }

  if (host) {
    host.addEventListener('message', event => {
      const message = event.data;
      if (!message) return;
      if (message.type === 'initialize') {
        initialize(message);
      } else if (message.type === 'display-configuration') {
        displayConfiguration = displayConfigurationOf(message);
        sendOn(channel, displayConfiguration);
      } else if (message.type === 'screen-frame') {
        drawFrame(new Blob([Uint8Array.from(atob(message.jpegBase64), character => character.charCodeAt(0))], { type: 'image/jpeg' }), message.width, message.height);
      }
    });
    host.addEventListener('sharedbufferreceived', event => {
      const buffer = event.getBuffer();
      const blob = new Blob([new Uint8Array(buffer)], { type: 'image/jpeg' });
      host.releaseBuffer(buffer);
      const data = event.additionalData || {};
      if (data.type === 'screen-frame-binary') drawFrame(blob, data.width, data.height);
    });
  }

  window.customerSession = {
    acceptNativeCapture,
    reject() { closeConnection(); setStatus('Die Anfrage wurde abgelehnt.'); },
    stop,
    reset() { closeConnection(); session = null; setStatus('Warte auf die nächste Sitzung …'); },
    sendClipboardText(text) { sendOn(channel, { type: 'clipboard', text }); },
    sendClipboardImage(base64) { sendImage(channel, base64); }
  };
})();
