// Funkcje globalne wołane z Blazora przez IJSRuntime: szukanie i przewijanie na stronie ustawień,
// zapamiętane zwinięte karty i wczytanie ikon (sprite SVG) do dokumentu.
(function () {
    const SPRITE_URL = "_content/FenteBex.MAUI.Shared/img/sprite.svg";
    const COLLAPSED_KEY = "fentebex.collapsedSections";

    // Ikony <use href="#..."> odwołują się do symboli w dokumencie, więc sprite trafia do body raz.
    function loadSprite() {
        if (document.getElementById("fb-sprite")) return;
        fetch(SPRITE_URL).then(r => r.ok ? r.text() : "").then(text => {
            if (!text || document.getElementById("fb-sprite")) return;
            const holder = document.createElement("div");
            holder.id = "fb-sprite";
            holder.setAttribute("aria-hidden", "true");
            holder.style.display = "none";
            holder.innerHTML = text;
            document.body.insertBefore(holder, document.body.firstChild);
        }).catch(() => { });
    }
    if (document.readyState === "loading") document.addEventListener("DOMContentLoaded", loadSprite);
    else loadSprite();

    function text(el, selector) {
        const found = el.querySelector(selector);
        return found ? found.textContent.trim() : "";
    }

    function scrollToY(el, offset, behavior) {
        const top = el.getBoundingClientRect().top + window.scrollY - (offset || 0);
        window.scrollTo({ top: Math.max(0, top), behavior: behavior });
    }

    window.scrollToElementSmooth = function (id, offset) {
        const el = document.getElementById(id);
        if (el) scrollToY(el, offset, "smooth");
    };

    // Czeka, aż rozwinięta karta przestanie zmieniać położenie (kilka klatek bez ruchu), i dopiero przewija.
    window.scrollToElementWhenSettled = function (id, offset) {
        return new Promise(resolve => {
            let last = null, still = 0, frames = 0;
            function step() {
                const el = document.getElementById(id);
                frames++;
                if (el) {
                    const top = el.getBoundingClientRect().top + window.scrollY;
                    still = last !== null && Math.abs(top - last) < 1 ? still + 1 : 0;
                    last = top;
                    if (still >= 3 || frames > 90) { scrollToY(el, offset, "smooth"); resolve(); return; }
                } else if (frames > 90) { resolve(); return; }
                requestAnimationFrame(step);
            }
            requestAnimationFrame(step);
        });
    };

    window.fentebexSettingsV1 = {
        // Wiersze ustawień z data-keys; każde słowo szukanego tekstu musi wystąpić w etykiecie, opisie albo kluczach.
        search: function (term, max) {
            const words = String(term || "").toLocaleLowerCase("pl").split(/\s+/).filter(w => w.length > 0);
            const hits = [];
            if (words.length === 0) return hits;
            const seen = new Set();
            for (const el of document.querySelectorAll(".settings-page [data-keys][id]")) {
                if (seen.has(el.id)) continue;
                const isExp = el.classList.contains("sv-exp");
                const label = el.dataset.label || text(el, isExp ? ".sv-exp-head .sv-label" : ".sv-label") || el.id;
                const desc = isExp ? text(el, ".sv-exp-sum") : text(el, ".sv-desc");
                const hay = (label + " " + desc + " " + el.dataset.keys).toLocaleLowerCase("pl");
                if (!words.every(w => hay.includes(w))) continue;
                seen.add(el.id);
                const cat = el.closest("[data-cat]");
                const parentExp = el.parentElement ? el.parentElement.closest(".sv-exp[id]") : null;
                hits.push({
                    id: el.id,
                    cat: cat ? cat.dataset.cat : "",
                    category: cat ? cat.dataset.category : "",
                    label: label,
                    desc: desc,
                    exp: parentExp ? parentExp.id : "",
                    isExp: isExp
                });
                if (hits.length >= (max || 12)) break;
            }
            return hits;
        },
        // Najbliższy zwinięty blok nad wskazanym elementem (pusty tekst, gdy wszystkie rozwinięte).
        closedExpOf: function (id) {
            const el = document.getElementById(id);
            let parent = el && el.parentElement ? el.parentElement.closest(".sv-exp[id]") : null;
            while (parent) {
                if (!parent.classList.contains("is-open")) return parent.id;
                parent = parent.parentElement ? parent.parentElement.closest(".sv-exp[id]") : null;
            }
            return "";
        },
        reveal: function (id) {
            const el = document.getElementById(id);
            if (!el) return;
            el.scrollIntoView({ behavior: "smooth", block: "center" });
            el.classList.remove("is-revealed");
            void el.offsetWidth;
            el.classList.add("is-revealed");
            setTimeout(() => el.classList.remove("is-revealed"), 2100);
        },
        top: function () {
            window.scrollTo({ top: 0, behavior: "smooth" });
        }
    };

    window.fentebexCollapsedSections = {
        load: function () {
            try {
                const saved = JSON.parse(localStorage.getItem(COLLAPSED_KEY) || "[]");
                return Array.isArray(saved) ? saved.filter(x => typeof x === "string") : [];
            } catch { return []; }
        },
        save: function (ids) {
            try { localStorage.setItem(COLLAPSED_KEY, JSON.stringify(ids || [])); } catch { }
        }
    };
})();
