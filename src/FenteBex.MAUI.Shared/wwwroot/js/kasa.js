// Kasa (/kasa): klawisze sterujące, czujnik bezczynności, sygnał skanu i fokus.
// Zdarzenia idą do komponentu Kasa: OnKasaKey(key, typing) i OnKasaIdle().

const controlKeys = new Set(["Escape", "Enter", "F2", "F3", "F4", "F6", "F7", "F8", "F9", "F10", "/"]);
const activityEvents = ["pointerdown", "keydown", "touchstart", "wheel"];

let dotNet = null;
let idleMs = 0;
let idleTimer = null;
let audio = null;

function isTyping(el) {
    if (!el) return false;
    const tag = (el.tagName || "").toLowerCase();
    return tag === "input" || tag === "textarea" || tag === "select" || el.isContentEditable === true;
}

function onKey(e) {
    if (!dotNet || !controlKeys.has(e.key)) return;
    // Klawiatura PIN i pola z własną obsługą klawiszy (data-kasa-local) działają same.
    if (e.target && e.target.closest && e.target.closest("[data-kasa-local]")) return;
    const typing = isTyping(e.target);
    // W polu tekstowym „/” i Enter należą do pola.
    if (typing && (e.key === "/" || e.key === "Enter")) return;
    if (e.key.startsWith("F") || e.key === "/") e.preventDefault();
    dotNet.invokeMethodAsync("OnKasaKey", e.key, typing).catch(() => { });
}

function armIdle() {
    if (idleTimer) clearTimeout(idleTimer);
    idleTimer = null;
    if (!dotNet || idleMs <= 0) return;
    idleTimer = setTimeout(() => {
        idleTimer = null;
        if (dotNet) dotNet.invokeMethodAsync("OnKasaIdle").catch(() => { });
    }, idleMs);
}

function onActivity() {
    if (idleMs > 0) armIdle();
}

/** Podpina klawisze i czujnik bezczynności; zwraca true na ekranie dotykowym (pointer: coarse). */
export function init(dotNetRef) {
    dotNet = dotNetRef;
    document.addEventListener("keydown", onKey, true);
    for (const ev of activityEvents) document.addEventListener(ev, onActivity, { passive: true, capture: true });
    return window.matchMedia ? window.matchMedia("(pointer: coarse)").matches : false;
}

/** Blokada po tylu minutach bez dotyku i klawiatury; 0 = wyłączona. */
export function setIdle(minutes) {
    idleMs = Math.max(0, Number(minutes) || 0) * 60000;
    armIdle();
}

export function setValue(el, value) {
    if (el) el.value = value ?? "";
}

export function focus(el) {
    if (el && el.focus) el.focus();
}

/** Krótki sygnał: wysoki po udanym skanie, niski po błędzie. */
export function beep(ok) {
    try {
        audio = audio || new (window.AudioContext || window.webkitAudioContext)();
        const osc = audio.createOscillator();
        const gain = audio.createGain();
        osc.type = "square";
        osc.frequency.value = ok ? 1760 : 220;
        gain.gain.value = 0.05;
        osc.connect(gain);
        gain.connect(audio.destination);
        const now = audio.currentTime;
        osc.start(now);
        osc.stop(now + (ok ? 0.08 : 0.25));
    } catch { /* bez dźwięku */ }
}

export function dispose() {
    document.removeEventListener("keydown", onKey, true);
    for (const ev of activityEvents) document.removeEventListener(ev, onActivity, { capture: true });
    if (idleTimer) clearTimeout(idleTimer);
    idleTimer = null;
    idleMs = 0;
    dotNet = null;
    if (audio) { audio.close().catch(() => { }); audio = null; }
}
