/*
 * Razor page component where a manager edits point-of-sale settings that apply to the whole
 * company. OnInitializedAsync checks the printer connection to decide whether the e-Paragony card
 * option is offered. It then loads the settings into `_saved` and a working clone `_s`. The render
 * tree binds every input to `_s`, and the floating save button appears only while `Dirty` finds
 * one of the six tracked fields different from `_saved`. SaveAsync reads the stored settings again
 * and copies the edited fields onto them. After saving, it either shows the error in a toast, or
 * writes an audit entry and resets both snapshots. All awaits share `_cts`, which Dispose cancels.
 */
using System.Globalization;
using FenteBex.MAUI.Shared.Components.KasaDevice;
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik;

/// Ustawienia konfiguracji kasy dla całej firmy. Sprzęt i preferencje danego urządzenia są na dole
/// strony i zapisują się od razu.
[Layout(typeof(KasaManagerLayout))]
[Route("/kasa/kierownik/ustawienia")]
public class ManagerSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// Only used once in OnInitializedAsync, to get the printer connection details that decide
    /// `_kidSupported`.
    /// </summary>
    [Inject] private FiscalSettingsResolver SettingsResolver { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Used twice: as the actor passed to the audit entry, and to lock the manager session when the
    /// shop link is clicked.
    /// </summary>
    [Inject] private PosManagerSession Session { get; set; } = default!;
    [Inject] private PosAuditService Audit { get; set; } = default!;
    /// <summary>
    /// Each read through this service is preceded by `Invalidate`, both on load and before saving.
    /// </summary>
    [Inject] private PosSettingsService Settings { get; set; } = default!;

    /// <summary>
    /// `_saved` holds the last loaded or saved state and `_s` is the editable copy the inputs write
    /// into. Both stay null until loading finishes, which keeps the loading placeholder on screen.
    /// They come from separate `Clone` calls, because `Dirty` needs two distinct objects to
    /// compare.
    /// </summary>
    private PosSettings? _s, _saved;
    /// <summary>
    /// True only while SaveAsync runs. It disables the save button and switches its label to
    /// "Zapisuję…".
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Filled by the component reference capture at the end of the render tree. SaveAsync can only
    /// run from a button click, which comes after that render.
    /// </summary>
    private KmToast _toast = default!;
    /// <summary>
    /// Set once at load. It decides whether the card toggle is rendered, whether SaveAsync copies
    /// `EReceiptKidEnabled`, and whether the audit text mentions it.
    /// </summary>
    private bool _kidSupported;

    /// Zmian wymagają tylko ustawienia POS — ustawienia urządzenia (drukarka, e-paragon, sklep)
    /// zapisują się same w Ustawieniach programu i nie mogą odblokowywać przycisku „Zapisz zmiany”.
    private bool Dirty => _s is not null && _saved is not null &&
        (_s.CashMode != _saved.CashMode ||
         _s.AutoReturnSeconds != _saved.AutoReturnSeconds ||
         _s.DiscountWithoutManagerPercent != _saved.DiscountWithoutManagerPercent ||
         _s.CashierCanSetPriceAtSale != _saved.CashierCanSetPriceAtSale ||
         _s.IdleLockMinutes != _saved.IdleLockMinutes ||
         _s.EReceiptKidEnabled != _saved.EReceiptKidEnabled);

    /// <summary>
    /// Hand-written render tree. Each call site has a fixed sequence number that must stay unique
    /// and unchanged between renders, because Blazor diffs by these numbers. The numbers inside the
    /// conditional blocks follow on from those before them rather than being reused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Ustawienia kasy - AB eParagon")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "km-page km-settings");
        builder.AddMarkupContent(6, "<div class=\"km-head\"><div><h1 class=\"km-title\">Ustawienia kasy</h1>\r\n            <p class=\"km-sub\">Jak kasa sprzedaje — na wszystkich stanowiskach tej firmy.</p></div></div>");

        // While `_s` is null, only the header, the "Wczytuję…" placeholder and the toast render.
        // `Dirty` is false in that state, so no save button appears either.
        if (_s is null)
        {
            builder.AddMarkupContent(7, "<div class=\"km-empty\">Wczytuję…</div>");
        }
        else
        {
            // Płatność i po sprzedaży
            builder.OpenElement(8, "section");
            builder.AddAttribute(9, "class", "km-panel");
            builder.AddMarkupContent(10, "<h2>Płatność i po sprzedaży</h2>\r\n            ");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "km-setting");
            builder.AddMarkupContent(13, "<div><strong>Gotówka</strong>\r\n                    <p class=\"km-muted\">W kawiarni zwykle płaci się odliczoną kwotą — wtedy „Gotówka” od razu kończy sprzedaż. W sklepie kasa zapyta, ile klient dał, i policzy resztę.</p></div>\r\n                ");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "km-segmented");
            builder.AddAttribute(16, "role", "radiogroup");
            builder.AddAttribute(17, "aria-label", "Gotówka");

            // Two buttons act as a radio group over `CashMode`. A click assigns the mode directly
            // on `_s`. The event callback then re-renders the component, so `aria-checked` and the
            // `active` class move to the clicked button and `Dirty` is re-evaluated.
            var askAmount = _s.CashMode == PosCashMode.AskAmount;
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "role", "radio");
            builder.AddAttribute(21, "id", "km-cash-ask");
            builder.AddAttribute(22, "aria-checked", askAmount ? "true" : "false");
            builder.AddAttribute(23, "class", "km-segment " + (askAmount ? "active" : ""));
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _s!.CashMode = PosCashMode.AskAmount));
            builder.AddMarkupContent(25, "Pytaj o kwotę");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                    ");

            var exact = _s.CashMode == PosCashMode.Exact;
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "role", "radio");
            builder.AddAttribute(30, "id", "km-cash-exact");
            builder.AddAttribute(31, "aria-checked", exact ? "true" : "false");
            builder.AddAttribute(32, "class", "km-segment " + (exact ? "active" : ""));
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _s!.CashMode = PosCashMode.Exact));
            builder.AddContent(34, "Odliczona");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(35, "\r\n            ");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "km-setting");
            builder.AddMarkupContent(38, "<div><label for=\"km-auto-return\"><strong>Powrót do nowej sprzedaży</strong></label>\r\n                    <p class=\"km-muted\">Ekran z resztą i kodem QR e-paragonu znika sam po tylu sekundach. 0 = zostaje, aż kasjer dotknie ekranu.</p></div>\r\n                ");
            builder.OpenElement(39, "label");
            builder.AddAttribute(40, "class", "km-unit-input");
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "id", "km-auto-return");
            builder.AddAttribute(43, "type", "number");
            builder.AddAttribute(44, "class", "modern-input");
            builder.AddAttribute(45, "min", "0");
            builder.AddAttribute(46, "max", "600");
            // The value is formatted with the invariant culture, and the binder below parses it
            // with the same culture. `min` and `max` are only browser attributes; the binder
            // stores whatever int it parses.
            builder.AddAttribute(47, "value", BindConverter.FormatValue(_s.AutoReturnSeconds, CultureInfo.InvariantCulture));
            // For example, if 10 was loaded and the user types 30, `_s` differs from `_saved`, so
            // the save button appears. Typing 10 again makes `Dirty` false and hides the button.
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _s!.AutoReturnSeconds = value, _s.AutoReturnSeconds, CultureInfo.InvariantCulture));
            // Tells the renderer that this element's onchange updates `value`, so the rendered
            // attribute and the DOM value stay in step after the user types.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n                    ");
            builder.AddMarkupContent(50, "<span>s</span>");
            builder.CloseElement();
            builder.CloseElement();

            // The card toggle is shown only when the printer connection supports it. Otherwise
            // `_s.EReceiptKidEnabled` keeps its loaded value, so it cannot make `Dirty` true.
            if (_kidSupported)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "km-setting");
                builder.AddMarkupContent(53, "<div><strong>Karta e-Paragony klienta</strong>\r\n                        <p class=\"km-muted\">Działa tylko z drukarką, która sama przekazuje e-paragony do Ministerstwa Finansów — w programie to drukarki ELZAB. Klient pokazuje kod karty w aplikacji e-Paragony, kasjer go skanuje, a drukarka przekazuje e-paragon do aplikacji klienta. PDF, link i wysyłka do sklepu działają jak zawsze.</p></div>\r\n                    ");
                builder.OpenElement(54, "label");
                builder.AddAttribute(55, "class", "toggle-switch");
                builder.OpenElement(56, "input");
                builder.AddAttribute(57, "type", "checkbox");
                builder.AddAttribute(58, "id", "km-ereceipt-kid");
                builder.AddAttribute(59, "checked", BindConverter.FormatValue(_s.EReceiptKidEnabled));
                builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _s!.EReceiptKidEnabled = value, _s.EReceiptKidEnabled));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(61, "\r\n                        <span class=\"toggle-slider\"></span>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Kasjerzy i rabaty
            builder.OpenElement(62, "section");
            builder.AddAttribute(63, "class", "km-panel");
            builder.AddMarkupContent(64, "<h2>Kasjerzy i rabaty</h2>\r\n            ");

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "km-setting");
            builder.AddMarkupContent(67, "<div><label for=\"km-discount-threshold\"><strong>Rabat bez kierownika — do</strong></label>\r\n                    <p class=\"km-muted\">Większy rabat, rabat kwotą i „Gratis” wymagają PIN-u kierownika.</p></div>\r\n                ");
            builder.OpenElement(68, "label");
            builder.AddAttribute(69, "class", "km-unit-input");
            builder.OpenElement(70, "input");
            builder.AddAttribute(71, "id", "km-discount-threshold");
            builder.AddAttribute(72, "type", "number");
            builder.AddAttribute(73, "class", "modern-input");
            builder.AddAttribute(74, "min", "0");
            builder.AddAttribute(75, "max", "100");
            builder.AddAttribute(76, "step", "1");
            builder.AddAttribute(77, "value", BindConverter.FormatValue(_s.DiscountWithoutManagerPercent, CultureInfo.InvariantCulture));
            // Bound as a decimal with invariant culture, so a fractional value such as 12.5 uses a
            // dot. `step="1"` only affects the browser's spinner.
            builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) => _s!.DiscountWithoutManagerPercent = value, _s.DiscountWithoutManagerPercent, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n                    ");
            builder.AddMarkupContent(80, "<span>%</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(81, "\r\n            ");

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "km-setting");
            builder.AddMarkupContent(84, "<div><strong>Kasjer wpisuje cenę towaru „cena przy sprzedaży”</strong>\r\n                    <p class=\"km-muted\">Wyłączone — cenę takiego towaru zatwierdza kierownik.</p></div>\r\n                ");
            builder.OpenElement(85, "label");
            builder.AddAttribute(86, "class", "toggle-switch");
            builder.OpenElement(87, "input");
            builder.AddAttribute(88, "type", "checkbox");
            builder.AddAttribute(89, "id", "km-cashier-price");
            builder.AddAttribute(90, "checked", BindConverter.FormatValue(_s.CashierCanSetPriceAtSale));
            builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _s!.CashierCanSetPriceAtSale = value, _s.CashierCanSetPriceAtSale));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n                    <span class=\"toggle-slider\"></span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n            ");

            builder.OpenElement(94, "div");
            // When cashiers do not log in with a PIN, the row is dimmed, the input is disabled and
            // the help text changes. `IdleLockMinutes` still stays in `_s`, and SaveAsync still
            // copies it.
            builder.AddAttribute(95, "class", "km-setting " + (_s.CashiersEnabled ? "" : "km-setting-off"));
            builder.OpenElement(96, "div");
            builder.AddMarkupContent(97, "<label for=\"km-idle-lock\"><strong>Wyloguj kasjera po bezczynności</strong></label>\r\n                    ");
            builder.OpenElement(98, "p");
            builder.AddAttribute(99, "class", "km-muted");
            // The help text depends on `CashiersEnabled`, so this uses AddContent rather than
            // fixed markup.
            builder.AddContent(100, _s.CashiersEnabled
                ? "Po tylu minutach bez dotknięcia kasa poprosi o PIN. 0 = bez wylogowania."
                : "Działa, gdy kasjerzy logują się PIN-em (Kasjerzy).");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(101, "\r\n                ");
            builder.OpenElement(102, "label");
            builder.AddAttribute(103, "class", "km-unit-input");
            builder.OpenElement(104, "input");
            builder.AddAttribute(105, "id", "km-idle-lock");
            builder.AddAttribute(106, "type", "number");
            builder.AddAttribute(107, "class", "modern-input");
            builder.AddAttribute(108, "min", "0");
            builder.AddAttribute(109, "max", "1440");
            builder.AddAttribute(110, "disabled", !_s.CashiersEnabled);
            builder.AddAttribute(111, "value", BindConverter.FormatValue(_s.IdleLockMinutes, CultureInfo.InvariantCulture));
            builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _s!.IdleLockMinutes = value, _s.IdleLockMinutes, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(113, "\r\n                    ");
            builder.AddMarkupContent(114, "<span>min</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // To urządzenie
            builder.OpenElement(115, "section");
            builder.AddAttribute(116, "class", "km-panel");
            builder.AddMarkupContent(117, "<h2>To urządzenie</h2>\r\n            ");
            builder.AddMarkupContent(118, "<p class=\"km-muted\">Zmiany zapisują się od razu i dotyczą tylko tego tabletu, komputera albo przeglądarki.</p>\r\n            ");
            // Rendered without parameters. Its changes save on their own and are not part of
            // `Dirty`.
            builder.OpenComponent<KasaDeviceSettingsSection>(119);
            builder.CloseComponent();
            builder.CloseElement();

            // The anchor's empty href points at the app's base address, while the click locks the
            // manager session through `Session.Lock()`.
            builder.OpenElement(120, "a");
            builder.AddAttribute(121, "class", "km-panel km-link-panel");
            builder.AddAttribute(122, "href", "");
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Lock()));
            builder.OpenComponent<KmIcon>(124);
            builder.AddComponentParameter(125, "Name", "shop");
            builder.CloseComponent();
            builder.AddMarkupContent(126, "\r\n            ");
            builder.AddMarkupContent(127, "<span><strong>Sklep internetowy i katalog ze sklepu</strong>\r\n                <small class=\"km-muted\">W Ustawieniach programu (Sellasist, BaseLinker, drukarka, e-paragon)</small></span>");
            builder.CloseElement();
        }

        // Placed outside the loaded branch, but `Dirty` requires both snapshots, so the button
        // cannot show during loading.
        if (Dirty)
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "floating-save-btn km-floating-save");
            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "type", "button");
            builder.AddAttribute(132, "class", "modern-btn btn-gradient-success");
            builder.AddAttribute(133, "id", "km-settings-save");
            // Disabled while a save is running, so a second click cannot start an overlapping
            // SaveAsync.
            builder.AddAttribute(134, "disabled", _saving);
            builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddContent(136, _saving ? "Zapisuję…" : "Zapisz zmiany");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Always rendered so that `_toast` is available for both success and error messages.
        builder.OpenComponent<KmToast>(137);
        builder.AddComponentReferenceCapture(138, toast => _toast = (KmToast)toast);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Order matters: `_kidSupported` is set before the settings arrive. `_s` is assigned last, so
    /// the first full render already knows whether to show the card toggle.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var cfg = SettingsResolver.GetFiscalUserSettings(false);
            // The card option depends only on the printer connection details of the fiscal
            // settings returned here.
            _kidSupported = PosCartState.KidSupported(cfg.PrinterConnectionDetails);

            Settings.Invalidate();
            // If the page is disposed during this await, the cancellation is swallowed and `_s`
            // stays null.
            _saved = await Settings.GetAsync(_cts.Token);
            // `_s` is a clone of `_saved`, so edits to `_s` leave `_saved` intact for comparison.
            _s = _saved.Clone();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Builds the saved object from a fresh read rather than from `_saved`. Only the fields edited
    /// on this page are overwritten, and everything else keeps its currently stored value.
    /// </summary>
    private async Task SaveAsync()
    {
        // Guards the case where the settings have not loaded yet. `_saving` is not touched then.
        if (_s is null) return;
        _saving = true;
        try
        {
            Settings.Invalidate();
            // This fresh copy, not the snapshot taken when the page opened, becomes the object
            // that is saved.
            var current = await Settings.GetAsync(_cts.Token);
            current.CashMode = _s.CashMode;
            current.AutoReturnSeconds = _s.AutoReturnSeconds;
            current.DiscountWithoutManagerPercent = _s.DiscountWithoutManagerPercent;
            current.CashierCanSetPriceAtSale = _s.CashierCanSetPriceAtSale;
            current.IdleLockMinutes = _s.IdleLockMinutes;
            // EReceiptKidEnabled tylko gdy karta działa.
            if (_kidSupported) current.EReceiptKidEnabled = _s.EReceiptKidEnabled;

            // A non-null string is an error message from the save. It is shown as an error toast,
            // and the method returns before auditing.
            var err = await Settings.SaveAsync(current, _cts.Token);
            if (err is not null)
            {
                // `_saved` is left unchanged here, so `Dirty` stays true and the save button
                // remains for another attempt.
                _toast.Show(err, true);
                return;
            }

            // Written only after a successful save. The text covers cash mode, return seconds,
            // discount threshold and, when supported, the card flag. The discount uses format
            // `0.##`, so 12.50 is logged as "12.5" and 10 as "10".
            await Audit.LogAsync("Zmiana ustawień",
                KmSession.Actor(Session),
                $"Gotówka: {(current.CashMode == PosCashMode.Exact ? "odliczona" : "pytaj")}, " +
                $"powrót {current.AutoReturnSeconds} s, rabat bez kierownika do {current.DiscountWithoutManagerPercent:0.##}%" +
                (_kidSupported ? $", karta e-Paragony: {(current.EReceiptKidEnabled ? "tak" : "nie")}" : ""),
                null, _cts.Token);

            // Both snapshots are cloned from the object just saved, so `Dirty` becomes false and
            // the button disappears. They are separate clones, so further edits to `_s` again
            // differ from `_saved`.
            _saved = current.Clone();
            _s = current.Clone();
            _toast.Show("Zapisano — zmiany działają na wszystkich stanowiskach.", false);
        }
        catch (OperationCanceledException) { }
        finally { _saving = false; }
    }

    /// <summary>
    /// Shared by the load, the save and the audit call, so disposing the page cancels whichever of
    /// them is pending.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Cancels first, then disposes. A pending await then throws OperationCanceledException, which
    /// OnInitializedAsync and SaveAsync catch. SaveAsync's finally still clears `_saving`.
    /// </summary>
    public void Dispose() { _cts.Cancel(); _cts.Dispose(); }
}
