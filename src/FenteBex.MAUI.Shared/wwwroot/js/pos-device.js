// Tryb kasy w przeglądarce: pełny ekran i blokada wygaszania ekranu (Screen Wake Lock API).
let wakeLock = null;
let keepOn = false;

async function requestWakeLock() {
    if (!keepOn || !("wakeLock" in navigator) || document.visibilityState !== "visible") return;
    try { wakeLock = await navigator.wakeLock.request("screen"); } catch { wakeLock = null; }
}

// Blokada znika, gdy karta traci widoczność; po powrocie trzeba o nią poprosić ponownie.
function onVisibility() {
    if (document.visibilityState === "visible" && keepOn && wakeLock === null) requestWakeLock();
}

export async function enterKiosk(keepScreenOn) {
    keepOn = !!keepScreenOn;
    document.addEventListener("visibilitychange", onVisibility);
    const root = document.documentElement;
    if (!document.fullscreenElement && root.requestFullscreen) {
        try { await root.requestFullscreen({ navigationUI: "hide" }); } catch { }
    }
    await requestWakeLock();
}

export async function exitKiosk() {
    keepOn = false;
    document.removeEventListener("visibilitychange", onVisibility);
    if (wakeLock) { try { await wakeLock.release(); } catch { } wakeLock = null; }
    if (document.fullscreenElement && document.exitFullscreen) {
        try { await document.exitFullscreen(); } catch { }
    }
}
