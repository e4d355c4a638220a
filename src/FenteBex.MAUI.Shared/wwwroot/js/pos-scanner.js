// Skaner kodów w przeglądarce: czytnik USB (klawiatura HID — szybka seria znaków zakończona Enterem)
// i aparat (BarcodeDetector). Wyniki wracają do .NET przez OnHidScan i OnCameraCode.
const MAX_GAP_MS = 50;      // jak HidScanBuffer.MaxGapMs
const MIN_LENGTH = 4;       // jak HidScanBuffer.MinLength

let hostRef = null;
let hidListening = false;
let buffer = "";
let lastKeyAt = 0;

let stream = null;
let timer = null;
let cameraRef = null;

function onKeyDown(e) {
    if (!hidListening || e.ctrlKey || e.altKey || e.metaKey) return;
    const now = performance.now();
    if (now - lastKeyAt > MAX_GAP_MS) buffer = "";
    lastKeyAt = now;
    if (e.key === "Enter") {
        const code = buffer;
        buffer = "";
        if (code.length >= MIN_LENGTH && hostRef) {
            e.preventDefault();
            hostRef.invokeMethodAsync("OnHidScan", code).catch(() => { });
        }
        return;
    }
    if (e.key.length === 1) buffer += e.key;
}

export function init(dotnetRef) {
    hostRef = dotnetRef;
    document.removeEventListener("keydown", onKeyDown, true);
    document.addEventListener("keydown", onKeyDown, true);
}

export function setHidListening(on) {
    hidListening = !!on;
    buffer = "";
}

export function dispose() {
    document.removeEventListener("keydown", onKeyDown, true);
    hidListening = false;
    hostRef = null;
    stopCamera();
}

function beep() {
    try {
        const ctx = new (window.AudioContext || window.webkitAudioContext)();
        const osc = ctx.createOscillator();
        osc.frequency.value = 1500;
        osc.connect(ctx.destination);
        osc.start();
        osc.stop(ctx.currentTime + 0.08);
        osc.onended = () => ctx.close();
    } catch { }
}

export async function startCamera(video, formats, dotnetRef, options) {
    stopCamera();
    options = options || {};
    if (!window.isSecureContext || !navigator.mediaDevices || !navigator.mediaDevices.getUserMedia)
        return { ok: false, error: "insecure", message: "", torch: false };
    if (!("BarcodeDetector" in window))
        return { ok: false, error: "unsupported", message: "przeglądarka nie rozpoznaje kodów z aparatu", torch: false };

    try {
        stream = await navigator.mediaDevices.getUserMedia({ video: { facingMode: "environment" }, audio: false });
    } catch (e) {
        const name = e && e.name;
        const error = name === "NotAllowedError" || name === "SecurityError" ? "denied"
            : name === "NotFoundError" || name === "OverconstrainedError" ? "notfound"
            : name === "NotReadableError" || name === "AbortError" ? "busy" : "other";
        return { ok: false, error: error, message: e && e.message || "", torch: false };
    }

    video.srcObject = stream;
    video.setAttribute("playsinline", "");
    try { await video.play(); } catch { }

    let detector;
    try {
        const supported = await BarcodeDetector.getSupportedFormats();
        const wanted = (formats || []).filter(f => supported.includes(f));
        detector = new BarcodeDetector(wanted.length ? { formats: wanted } : undefined);
    } catch (e) {
        stopCamera();
        return { ok: false, error: "other", message: e && e.message || "", torch: false };
    }

    cameraRef = dotnetRef;
    let lastValue = "", lastAt = 0, busy = false;
    timer = setInterval(async () => {
        if (busy || !stream || video.readyState < 2) return;
        busy = true;
        try {
            const codes = await detector.detect(video);
            if (codes.length > 0) {
                const code = codes[0];
                const now = performance.now();
                // W trybie ciągłym ten sam kod liczy się ponownie dopiero po 1,5 s.
                if (code.rawValue !== lastValue || now - lastAt > 1500) {
                    lastValue = code.rawValue;
                    lastAt = now;
                    if (options.sound) beep();
                    if (!options.continuous) clearInterval(timer);
                    if (cameraRef) await cameraRef.invokeMethodAsync("OnCameraCode", code.rawValue, code.format);
                }
            }
        } catch { }
        busy = false;
    }, 200);

    const track = stream.getVideoTracks()[0];
    const caps = track && track.getCapabilities ? track.getCapabilities() : {};
    return { ok: true, error: null, message: null, torch: !!caps.torch };
}

export async function setTorch(on) {
    const track = stream ? stream.getVideoTracks()[0] : null;
    if (!track) return false;
    try {
        await track.applyConstraints({ advanced: [{ torch: !!on }] });
        return true;
    } catch { return false; }
}

export function stopCamera() {
    if (timer) { clearInterval(timer); timer = null; }
    if (stream) { stream.getTracks().forEach(t => t.stop()); stream = null; }
    cameraRef = null;
}
