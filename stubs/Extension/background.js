// Stand-in for the PelveNor browser extension's background worker (the real extension can't be
// had here). It speaks the PelveNor app's local API on this computer for the popup; it runs here
// rather than in the popup because the popup closes when the user clicks Allow in PelveNor, and
// the pairing's answer would be lost with it.

// LocalApiService.CandidatePorts: the app listens on the first of these that was free.
const PORTS = [53917, 53918, 53919];

async function findApp() {
  for (const port of PORTS) {
    try {
      if ((await fetch(`http://127.0.0.1:${port}/api/v1/health`)).ok) return port;
    } catch {
      // Nothing listens on this port; try the next.
    }
  }
  throw new Error(`PelveNor is not running (nothing answered on ports ${PORTS.join(", ")}).`);
}

// The app answers once the user allows or denies it in its pairing dialog, which gives up after
// 60 s. Chrome stops a worker whose fetch waits over 30 s, so an Allow later than that needs a
// second Pair (the app then hands out the same token).
async function pair() {
  const res = await fetch(`http://127.0.0.1:${await findApp()}/api/v1/pair`, { method: "POST" });
  const body = await res.json();
  if (!res.ok) throw new Error(body.error);
  await chrome.storage.local.set({ token: body.token, port: body.port });
  return body;
}

async function postImport(pin, { token, port }) {
  try {
    return await fetch(`http://127.0.0.1:${port}/api/v1/import`, {
      method: "POST",
      headers: { "Content-Type": "application/json", Authorization: `Bearer ${token}` },
      body: JSON.stringify(pin),
    });
  } catch {
    throw new Error(`PelveNor did not answer on port ${port}: is it running? Pair again if it moved.`);
  }
}

async function save(pin) {
  const paired = await chrome.storage.local.get(["token", "port"]);
  let res = paired.token ? await postImport(pin, paired) : null;
  // Never paired, or the app no longer knows the token (revoked): pair, then try once more.
  if (!res || res.status === 401) res = await postImport(pin, await pair());
  const body = await res.json();
  if (!res.ok) throw new Error(body.detail ? `${body.error}: ${body.detail}` : body.error);
  return `${body.status} (asset ${body.assetId})`;
}

chrome.runtime.onMessage.addListener((message, _sender, reply) => {
  const work = message.cmd === "pair" ? pair().then((body) => `Paired (port ${body.port}).`) : save(message.pin);
  work.then((text) => reply({ text }), (err) => reply({ text: `Error: ${err.message}` }));
  return true; // the reply comes later
});
