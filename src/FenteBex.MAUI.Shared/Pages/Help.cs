/*
 * Renders a static, Polish-language help page at the /help route. It sets the browser tab title
 * through the PageTitle component, then emits the whole page body as one prebuilt markup string.
 * There are no parameters, no state and no event handlers, so every render produces the same
 * output, and the page only changes when the literals below are edited.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages;

/// <summary>
/// The route attribute lets the router match this component for the /help path; without it the
/// class could only be used as a child component.
/// </summary>
[Route("/help")]
public class Help : ComponentBase
{
    /// <summary>
    /// Builds the render tree directly rather than from a template. Each integer passed to the
    /// builder is a sequence number the renderer uses to diff successive renders. Each must stay a
    /// fixed literal unique to its call site, increasing in source order (0 to 4 here), so any
    /// added call needs a fresh number rather than a reused one.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        __builder.OpenComponent<PageTitle>(0);
        // The title text is passed as PageTitle's ChildContent fragment. It uses its own builder
        // parameter because the fragment runs later, against the child component's builder.
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 => {
            __builder2.AddContent(2, "Pomoc - AB eParagon");
        }));
        // Pairs with OpenComponent above; attributes can only be added between these two calls.
        __builder.CloseComponent();
        // Whitespace only, placed between the title component and the page body, so it adds
        // nothing visible.
        __builder.AddMarkupContent(3, "\r\n\r\n");
        // The body is added as raw markup, which the renderer inserts without HTML-encoding and
        // diffs as a single unit, so the string must stay well-formed HTML. The icons' SVG use
        // elements point at #n-help and #n-external, which resolve only if symbols with those ids
        // exist in the same document. Links that open a new tab carry rel noopener noreferrer, so
        // the opened page gets no window.opener handle and no Referer header. The contact button
        // is a mailto link handled by the user's mail client.
        __builder.AddMarkupContent(4, "<div class=\"sv sv-page\"><header class=\"sv-head\"><div class=\"sv-wrap sv-head-row\"><span class=\"sv-ph-icon\" aria-hidden=\"true\"><svg class=\"sv-i\"><use href=\"#n-help\"></use></svg></span>\r\n            <div class=\"sv-ph-title\"><h1>Pomoc</h1></div></div></header>\r\n    <div class=\"sv-wrap sv-page-body\"><div class=\"sv-group\"><div class=\"sv-row\"><div class=\"sv-row-text\"><span class=\"sv-label\">Pełna instrukcja online</span>\r\n                    <span class=\"sv-desc\">Dokumentacja krok po kroku — konfiguracja, fiskalizacja, drukarki, OMS, ERP, wysyłka mailem, rozwiązywanie problemów. Zawsze aktualna.</span></div>\r\n                <div class=\"sv-ctl\"><a class=\"sv-btn sv-btn-success\" href=\"https://docs.vendor.example/renlenix\" target=\"_blank\" rel=\"noopener noreferrer\">Otwórz instrukcję <svg class=\"sv-i\" aria-hidden=\"true\"><use href=\"#n-external\"></use></svg></a></div></div></div>\r\n\r\n    <div class=\"modern-card\"><div class=\"card-header-modern\">Szybki start</div>\r\n        <ol style=\"margin: 0 0 0 1.5rem; line-height: 2;\"><li>Wpisz <strong>klucz licencyjny</strong> i kliknij <em>Sprawdź licencję</em>.</li>\r\n            <li>Wybierz <strong>system OMS</strong> (Sellasist / Baselinker) i wpisz token API. Kliknij <em>Sprawdź połączenie</em>.</li>\r\n            <li>W sekcji <strong>Drukarka</strong> wybierz protokół i sposób połączenia (sieć albo port COM / USB), wpisz IP albo wybierz port. Kliknij <em>Wyślij ustawienia do drukarki</em>.</li>\r\n            <li>(Opcjonalnie) Skonfiguruj tryb ERP, mapowania na zwykły wydruk, wysyłkę mailem.</li>\r\n            <li>Włącz <strong>Fiskalizację</strong> i kliknij <em>Zapisz</em>.</li>\r\n            <li>Sprawdź zakładkę <strong>Paragony</strong> — powinny pojawiać się nowe e-paragony.</li></ol>\r\n        <div class=\"info-banner\" style=\"margin-top: 1rem;\">\r\n            Pełna instrukcja każdego kroku — w\r\n            <a href=\"https://docs.vendor.example/renlenix\" target=\"_blank\" rel=\"noopener noreferrer\" style=\"color: var(--global-palette1); font-weight: 600;\">\r\n                instrukcji online\r\n            </a>.\r\n        </div></div>\r\n\r\n    <div class=\"modern-card\"><div class=\"card-header-modern\">Połączenie z drukarką</div>\r\n        <p><strong>Sieć (LAN/Wi-Fi)</strong> — ustawienie domyślne. Wpisz adres IP drukarki i port (zwykle 6001).\r\n            Najlepiej nadaj drukarce stały adres IP, żeby po restarcie routera program nadal ją widział.\r\n        </p>\r\n        <p><strong>Kabel USB / port COM</strong> — gdy drukarka jest podłączona do komputera kablem USB albo szeregowym (COM).\r\n            Wybierz port z listy (po podłączeniu kabla kliknij <em>Odśwież</em>) i prędkość taką samą jak w ustawieniach\r\n            portu w drukarce — najczęściej 9600 albo 115200.\r\n        </p>\r\n        <div class=\"warning-banner\" style=\"margin-top: 1rem;\">\r\n            Po przejściu z sieci na kabel USB / port COM ustaw to także w drukarce:\r\n            <strong>ELZAB</strong> — wyłącz i włącz drukarkę (przyjmuje paragony tylko jednym połączeniem naraz);\r\n            <strong>Novitus</strong> — w menu drukarki: Ustawienia → Konfiguracja → Połączenia → Ustawienia portów → PC → Interfejs;\r\n            <strong>POSNET</strong> — w ustawieniach interfejsów drukarki przypisz PC2 (albo PC1) do USB lub COM.\r\n        </div></div>\r\n\r\n    <div class=\"modern-card\"><div class=\"card-header-modern\">Wdrożenie krok po kroku</div>\r\n        <p>W menu po lewej w sekcji <strong>Wdrożenie</strong> znajdziesz pełne, ilustrowane instrukcje wdrożenia:</p>\r\n        <ul style=\"margin: 0.5rem 0 0 1.5rem; line-height: 2;\"><li><a href=\"https://docs.vendor.example/renlenix/przygotowanie-sellasist\" target=\"_blank\" rel=\"noopener noreferrer\">Wdrożenie z Sellasist</a></li>\r\n            <li><a href=\"https://docs.vendor.example/renlenix/przygotowanie-base\" target=\"_blank\" rel=\"noopener noreferrer\">Wdrożenie z Baselinker</a></li>\r\n            <li><a href=\"https://docs.vendor.example/renlenix/konfiguracja-drukarki-fiskalnej\" target=\"_blank\" rel=\"noopener noreferrer\">Konfiguracja drukarki fiskalnej</a></li></ul></div>\r\n\r\n    <div class=\"sv-group\"><div class=\"sv-row\"><div class=\"sv-row-text\"><span class=\"sv-label\">Potrzebujesz pomocy?</span>\r\n                <span class=\"sv-desc\">Napisz do nas — pomożemy z konfiguracją, integracją lub problemem. W mailu opisz: jakiego OMS używasz, jaki masz protokół drukarki (Novitus / Posnet) i co dokładnie się dzieje. Najczęściej poprosimy też o zrzut ekranu z zakładki <strong>Logi</strong> w aplikacji.</span></div>\r\n            <div class=\"sv-ctl\"><a class=\"sv-btn sv-btn-secondary\" href=\"mailto:kontakt@vendor.example\">kontakt@vendor.example</a></div></div></div></div></div>");
    }
}
