// Kopiowanie klucza API do schowka; bez bezpiecznego kontekstu (http po adresie w sieci) przez zaznaczenie tekstu.
export async function copyKey(key) {
    if (navigator.clipboard && window.isSecureContext) {
        await navigator.clipboard.writeText(key);
        return;
    }
    const area = document.createElement("textarea");
    area.value = key;
    area.setAttribute("readonly", "");
    area.style.position = "fixed";
    area.style.opacity = "0";
    document.body.appendChild(area);
    area.select();
    try {
        if (!document.execCommand("copy")) throw new Error("Nie udało się skopiować klucza.");
    } finally {
        area.remove();
    }
}
