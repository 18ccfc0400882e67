// Stand-in for the PelveNor browser extension's popup script (the real extension can't be had
// here). It reads the open pin page and hands the talking to background.js, which carries on when
// the popup closes, as it does when the user clicks Allow in PelveNor.
const statusText = document.getElementById("status");

// Runs inside the pin's page and returns the ImportRequest body the app's /api/v1/import takes.
function readPin() {
  const meta = (key) =>
    document.querySelector(`meta[property="${key}"], meta[name="${key}"]`)?.content ?? "";
  return {
    sourceUrl: location.href,
    // A video pin names its video in og:video and only a still frame in og:image.
    imageUrl: meta("og:video") || meta("og:image"),
    site: location.hostname,
    title: meta("og:title") || document.title,
    author: meta("author") || meta("article:author"),
  };
}

async function ask(message, waiting) {
  statusText.textContent = waiting;
  statusText.textContent = (await chrome.runtime.sendMessage(message)).text;
}

chrome.storage.local.get(["token", "port"]).then(({ token, port }) => {
  statusText.textContent = token ? `Paired with PelveNor on port ${port}.` : "Not paired yet: click Pair.";
});

document.getElementById("pair").onclick = () =>
  ask({ cmd: "pair" }, "Allow the pairing in PelveNor…");

document.getElementById("save").onclick = async () => {
  try {
    const [tab] = await chrome.tabs.query({ active: true, currentWindow: true });
    const [{ result: pin }] = await chrome.scripting.executeScript({ target: { tabId: tab.id }, func: readPin });
    if (!pin.imageUrl) {
      statusText.textContent = "This page has no og:image or og:video: open a pin.";
      return;
    }
    await ask({ cmd: "save", pin }, "Saving…");
  } catch (err) {
    // executeScript refuses pages such as chrome:// ones.
    statusText.textContent = `Error: ${err.message}`;
  }
};
