/*
 * Shows and changes the device settings that let the program keep running with the screen off,
 * through an optional IKeepAwakeSettings service. OnInitialized resolves that service and, only if
 * it exists and reports support, reads the battery, background and unused-app states and the
 * manufacturer hint into fields, then starts a two-second poll that re-reads the three states and
 * re-renders only when one changed. BuildRenderTree draws the same fields in one of three layouts
 * (wizard form, Studio rows or collapsible card), plus the stop confirmation modal and an error
 * toast. Button handlers call the service and turn any exception into the toast text. Dispose
 * stops the poll.
 */
using FenteBex.MAUI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// Sekcja „Praca bez przerwy”: blokada oszczędzania baterii, blokada działania w tle,
/// podpowiedź producenta i zatrzymanie programu.
///
/// Ma trzy warianty. Bez parametrów jest zwijaną kartą ustawień, z <see cref="Rows"/> —
/// wierszami Studio (sv-*), z <see cref="InWizard"/> — samym formularzem przewodnika
/// pierwszego uruchomienia (bez zatrzymania programu).
/// </summary>
public class KeepAwakeSection : ComponentBase, IDisposable
{
    /// <summary>
    /// Wizard layout; checked before Rows, so it wins when both are set, and it also hides the stop
    /// block inside Content.
    /// </summary>
    [Parameter] public bool InWizard { get; set; }

    /// <summary>Stan zwinięcia karty w wariancie bez parametrów; przełącza go <see cref="Toggle"/>.</summary>
    [Parameter] public bool Collapsed { get; set; }
    /// <summary>
    /// Only the card header invokes this; the component never writes Collapsed itself, so the
    /// parent must pass the new value back for the card to change.
    /// </summary>
    [Parameter] public EventCallback Toggle { get; set; }

    /// <summary>Wiersze Studio (sv-*) z własnym nagłówkiem grupy i strefą zatrzymania programu.</summary>
    [Parameter] public bool Rows { get; set; }

    /// <summary>
    /// Used only for the warnings and debug entries written when a state read fails.
    /// </summary>
    [Inject] private ILogger<KeepAwakeSection> Log { get; set; } = default!;
    /// <summary>
    /// The provider is injected instead of the settings service so a platform without an
    /// implementation still renders: GetService then returns null and the section stays empty.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Null when no implementation is registered; BuildRenderTree then emits only the error toast,
    /// if any.
    /// </summary>
    private IKeepAwakeSettings? _settings;
    private KeepAwakeManufacturerHint? _hint;
    /// <summary>
    /// True only when the service reports battery optimization as disabled; a missing service or a
    /// failed read both count as false.
    /// </summary>
    private bool _batteryOk;
    /// <summary>
    /// Three states: null hides the background row (read threw or gave no value), true shows the
    /// warning and the settings button, false shows the green status.
    /// </summary>
    private bool? _bgRestricted;
    /// <summary>
    /// NotApplicable hides the unused-app row; Enabled adds the hint and button; Disabled shows the
    /// green status.
    /// </summary>
    private UnusedAppRestriction _unused;
    /// <summary>
    /// _confirmStop shows the modal; _stopping disables the confirm button while StopAsync runs and
    /// is cleared only when that call fails.
    /// </summary>
    private bool _confirmStop, _stopping;
    private string? _error;
    /// <summary>
    /// Filled by the element reference capture on the modal overlay and consumed by
    /// OnAfterRenderAsync to move focus.
    /// </summary>
    private ElementReference _modal;
    /// <summary>
    /// Remembers that focus was already moved for the current opening of the modal, so later
    /// renders don't steal focus again.
    /// </summary>
    private bool _focusModal;
    /// <summary>
    /// Status poll started in OnInitialized; stays null when the service is missing or unsupported,
    /// which Dispose tolerates.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>
    /// Inline colour for the card and wizard layouts; Badge below is the CSS class equivalent for
    /// the Studio rows.
    /// </summary>
    private static string StatusColor(bool ok) => ok ? "var(--global-palette1)" : "var(--global-palette6)";
    private static string Badge(bool ok) => ok ? "sv-badge-ok" : "sv-badge-warn";

    /// <summary>
    /// Sequence numbers are fixed literals, unique across this method, Content and RowsContent, so
    /// the renderer's diff can match frames between renders; keep them unique and unchanged when
    /// editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The property pattern also rules out a null service, so no layout or modal renders
        // without one.
        if (_settings is { IsSupported: true })
        {
            if (InWizard)
            {
                // Content is emitted as a nested fragment, so the wizard gets the bare form
                // without card header or wrapper.
                builder.AddContent(0, Content);
            }
            else if (Rows)
            {
                builder.AddContent(1, RowsContent);
            }
            else
            {
                builder.OpenElement(2, "div");
                // When expanded, concatenating null yields just "modern-card " with a trailing
                // space, which is still a valid class list.
                builder.AddAttribute(3, "class", "modern-card " + (Collapsed ? "is-collapsed" : null));
                builder.AddAttribute(4, "id", "sec-keep-awake");
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "type", "button");
                builder.AddAttribute(7, "class", "card-header-modern section-toggle");
                builder.AddAttribute(8, "aria-expanded", Collapsed ? "false" : "true");
                // The lambda returns the Task from Toggle.InvokeAsync, so the click handler awaits
                // the parent's callback.
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle.InvokeAsync()));
                builder.AddMarkupContent(10, "🔋 Praca bez przerwy");
                builder.CloseElement();
                builder.AddMarkupContent(11, "\n");
                builder.AddContent(12, Content);
                builder.CloseElement();
            }

            // Drawn after whichever layout was chosen; only the stop buttons set this flag, and
            // those exist in the card and Studio rows but not in the wizard form.
            if (_confirmStop)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "modal-overlay");
                // A tabindex of -1 lets FocusAsync focus the overlay without adding it to the Tab
                // order, which the Escape handler on this element needs.
                builder.AddAttribute(15, "tabindex", "-1");
                builder.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnModalKey));
                // The captured reference is the one OnAfterRenderAsync focuses once the modal
                // first appears.
                builder.AddElementReferenceCapture(17, reference => _modal = reference);

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "modal-content");

                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "modal-header");
                builder.AddAttribute(22, "style", "display: flex; justify-content: space-between; align-items: center;");
                builder.AddMarkupContent(23, "<h2>Zatrzymać program?</h2>\n");
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "class", "toast-close-btn");
                builder.AddAttribute(27, "style", "color: white;");
                // Only clears the flag; because the callback targets this component, the component
                // re-renders after the handler and the modal disappears.
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmStop = false; }));
                builder.AddMarkupContent(29, "×");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(30, "\n");
                // Static warning text, emitted as raw markup since it contains no runtime values.
                builder.AddMarkupContent(31, "<div class=\"modal-body\"><p>Paragony przestaną być wystawiane do ponownego otwarcia programu. Zatrzymać?</p></div>\n");

                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "modal-footer");
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "modern-btn btn-gradient-secondary");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmStop = false; }));
                builder.AddContent(38, "Anuluj");
                builder.CloseElement();
                builder.AddMarkupContent(39, "\n");
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "type", "button");
                builder.AddAttribute(42, "id", "keep-awake-stop-confirm");
                builder.AddAttribute(43, "class", "modern-btn btn-gradient-warning");
                // With a bool value the renderer emits the disabled attribute only while _stopping
                // is true, preventing a second stop call.
                builder.AddAttribute(44, "disabled", _stopping);
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopAsync));
                builder.AddContent(46, "Zatrzymaj");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Outside the support check, so a message set by any handler stays visible whatever layout
        // is active.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "toast-notification toast-error");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "toast-content");
            builder.OpenElement(51, "span");
            builder.AddContent(52, _error);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n");
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "class", "toast-close-btn");
            // Clearing the text removes the toast on the next render; nothing clears it
            // automatically.
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _error = null; }));
            builder.AddMarkupContent(58, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>Formularz karty i przewodnika.</summary>
    private RenderFragment Content => builder =>
    {
        // Form for the card and wizard layouts; the same state drives RowsContent, so changes to a
        // row usually need mirroring there.
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "form-grid");

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "form-field");
        builder.AddAttribute(63, "style", "grid-column: 1 / -1;");
        builder.AddMarkupContent(64, "<label class=\"form-label-modern\">Nie oszczędzaj baterii dla eParagon</label>\n");
        builder.OpenElement(65, "span");
        builder.AddAttribute(66, "id", "keep-awake-battery-status");
        // Status colour and text both follow _batteryOk, e.g. false gives the palette6 colour and
        // the "may wait" message.
        builder.AddAttribute(67, "style", "font-weight: 600; color: " + StatusColor(_batteryOk) + ";");
        builder.AddContent(68, _batteryOk ? "✓ Włączone" : "✕ Wyłączone — paragony mogą czekać");
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n");
        builder.AddMarkupContent(70, "<small style=\"color: #666; margin-top: 0.5rem;\">\n"
            + "Bez tego telefon po wygaszeniu ekranu może wstrzymać program i paragony nie będą wystawiane.\n"
            + "Po naciśnięciu system zapyta o zgodę — wybierz „Zezwól”.\n</small>");
        // The request button exists only while optimization is still on; once the poll reads true,
        // the next render drops it.
        if (!_batteryOk)
        {
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "style", "margin-top: 0.75rem;");
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "id", "keep-awake-battery-btn");
            builder.AddAttribute(76, "class", "modern-btn btn-gradient-success");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestBattery));
            builder.AddMarkupContent(78, "\nNie oszczędzaj baterii dla programu\n");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // A null value skips the whole block, so a device where the check can't be read shows no
        // background row at all.
        if (_bgRestricted.HasValue)
        {
            // Safe to compare directly here because HasValue was checked, so unrestricted is the
            // exact negation of the stored value.
            var unrestricted = _bgRestricted == false;
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "form-field");
            builder.AddAttribute(81, "style", "grid-column: 1 / -1;");
            builder.AddMarkupContent(82, "<label class=\"form-label-modern\">Działanie w tle</label>\n");
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "id", "keep-awake-background-status");
            builder.AddAttribute(85, "style", "font-weight: 600; color: " + StatusColor(unrestricted) + ";");
            builder.AddContent(86, unrestricted ? "✓ Bez ograniczeń" : "✕ Ograniczone — po wygaszeniu ekranu paragony i kasa stoją");
            builder.CloseElement();
            // Hint text and the app-details button appear only for a confirmed restriction, never
            // for the unrestricted case.
            if (_bgRestricted == true)
            {
                builder.AddMarkupContent(87, "<small style=\"color: #666; margin-top: 0.5rem;\">W ustawieniach aplikacji wybierz Bateria → „Bez ograniczeń”.</small>\n");
                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "style", "margin-top: 0.75rem;");
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "type", "button");
                builder.AddAttribute(92, "id", "keep-awake-background-btn");
                builder.AddAttribute(93, "class", "modern-btn btn-gradient-success");
                builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAppDetails));
                builder.AddMarkupContent(95, "\nOtwórz ustawienia aplikacji\n");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Green status means the pause feature is off: disabled is true only for Disabled, so the
        // label colours reversed relative to the word "Wyłączone".
        if (_unused != UnusedAppRestriction.NotApplicable)
        {
            var disabled = _unused == UnusedAppRestriction.Disabled;
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "form-field");
            builder.AddAttribute(98, "style", "grid-column: 1 / -1;");
            builder.AddMarkupContent(99, "<label class=\"form-label-modern\">Wstrzymywanie nieużywanej aplikacji</label>\n");
            builder.OpenElement(100, "span");
            builder.AddAttribute(101, "id", "keep-awake-unused-status");
            builder.AddAttribute(102, "style", "font-weight: 600; color: " + StatusColor(disabled) + ";");
            builder.AddContent(103, disabled ? "✓ Wyłączone" : "✕ Włączone — telefon może wstrzymać program, gdy długo nikt go nie otwiera");
            builder.CloseElement();
            // The advice and button appear only for Enabled, mirroring the background block above.
            if (_unused == UnusedAppRestriction.Enabled)
            {
                builder.AddMarkupContent(104, "<small style=\"color: #666; margin-top: 0.5rem;\">Wyłącz „Wstrzymaj aktywność w aplikacji, jeśli nieużywana”.</small>\n");
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "style", "margin-top: 0.75rem;");
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "type", "button");
                builder.AddAttribute(109, "id", "keep-awake-unused-btn");
                builder.AddAttribute(110, "class", "modern-btn btn-gradient-success");
                builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUnusedApp));
                builder.AddMarkupContent(112, "\nWyłącz wstrzymywanie\n");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The hint is read once at start-up and not polled, since the service gives no way to
        // confirm these manufacturer steps.
        if (_hint is not null)
        {
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "form-field");
            builder.AddAttribute(115, "style", "grid-column: 1 / -1;");
            builder.OpenElement(116, "label");
            builder.AddAttribute(117, "class", "form-label-modern");
            builder.AddMarkupContent(118, "Ustawienia urządzenia (");
            // Manufacturer and each step go through AddContent, so their text is HTML-encoded
            // rather than treated as markup.
            builder.AddContent(119, _hint.Manufacturer);
            builder.AddContent(120, ")");
            builder.CloseElement();
            builder.AddMarkupContent(121, "\n");
            builder.AddMarkupContent(122, "<small style=\"color: #666; margin-bottom: 0.25rem;\">Tego program nie sprawdzi sam — zrób to raz, krok po kroku:</small>\n");
            builder.OpenElement(123, "ol");
            builder.AddAttribute(124, "style", "margin: 0.25rem 0 0.75rem 1.25rem; padding: 0;");
            // The same sequence numbers repeat for every step; the list has no keys, so steps are
            // matched by position on re-render.
            foreach (var step in _hint.Steps)
            {
                builder.OpenElement(125, "li");
                builder.AddAttribute(126, "style", "margin-bottom: 0.35rem;");
                builder.AddContent(127, step);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(128, "\n");
            builder.OpenElement(129, "div");
            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "type", "button");
            builder.AddAttribute(132, "class", "modern-btn btn-gradient-secondary");
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPhoneSettings));
            builder.AddMarkupContent(134, "Otwórz ustawienia telefonu");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Fixed operating tips shared by card and wizard, emitted as one static markup frame.
        builder.AddMarkupContent(135, "<div class=\"form-field\" style=\"grid-column: 1 / -1;\"><div class=\"info-banner\">\n"
            + "Trzymaj urządzenie podłączone do ładowarki. Nie zamykaj programu z listy ostatnich aplikacji.\n"
            + "Jeśli urządzenie ma blokadę ekranu, po każdym ponownym uruchomieniu odblokuj je raz.\n"
            + "<strong>Nie uruchamiaj programu na dwóch urządzeniach z tym samym sklepem.</strong></div></div>");

        // The wizard omits the stop block, which also means the confirmation modal can't be opened
        // from it.
        if (!InWizard)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "form-field");
            builder.AddAttribute(138, "style", "grid-column: 1 / -1;");
            builder.AddMarkupContent(139, "<label class=\"form-label-modern\">Zatrzymanie programu</label>\n");
            builder.AddMarkupContent(140, "<small style=\"color: #666; margin-bottom: 0.5rem;\">\n"
                + "Program pracuje w tle także po zamknięciu okna (widać to w powiadomieniu „eParagon działa”).\n"
                + "Zatrzymaj go tylko, jeśli paragony mają przestać być wystawiane.\n</small>\n");
            builder.OpenElement(141, "div");
            builder.OpenElement(142, "button");
            builder.AddAttribute(143, "type", "button");
            builder.AddAttribute(144, "id", "keep-awake-stop-btn");
            builder.AddAttribute(145, "class", "modern-btn btn-gradient-warning");
            // Only opens the confirmation modal; the program is stopped by StopAsync from the
            // modal's confirm button.
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmStop = true; }));
            builder.AddMarkupContent(147, "\n⏻ Zatrzymaj program\n");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>Wiersze Studio (sv-*).</summary>
    private RenderFragment RowsContent => builder =>
    {
        // Uses the same sec-keep-awake id as the card; only one layout renders per instance, so
        // the id appears once per section.
        builder.AddMarkupContent(148, "<h3 class=\"sv-group-title\" id=\"sec-keep-awake\">Praca bez przerwy</h3>\n");
        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "sv-group");

        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "sv-row");
        builder.AddAttribute(153, "id", "r-program-battery");
        // Space-separated words attached to the row as data; this class never reads them.
        builder.AddAttribute(154, "data-keys", "bateria oszczędzanie baterii usypianie telefon tablet");
        builder.AddMarkupContent(155, "<div class=\"sv-row-text\"><span class=\"sv-label\">Nie oszczędzaj baterii dla eParagon</span>\n"
            + "<span class=\"sv-desc\">Bez tego telefon po wygaszeniu ekranu może wstrzymać program i paragony nie będą wystawiane. Po naciśnięciu system zapyta o zgodę — wybierz „Zezwól”.</span></div>\n");
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "sv-ctl");
        builder.OpenElement(158, "span");
        builder.AddAttribute(159, "id", "keep-awake-battery-status");
        // Same state as the card status, expressed as a badge class instead of an inline colour.
        builder.AddAttribute(160, "class", "sv-badge " + Badge(_batteryOk));
        builder.AddContent(161, _batteryOk ? "Włączone" : "Wyłączone — paragony mogą czekać");
        builder.CloseElement();
        // As in Content, the request button is dropped once the poll sees optimization disabled.
        if (!_batteryOk)
        {
            builder.OpenElement(162, "button");
            builder.AddAttribute(163, "type", "button");
            builder.AddAttribute(164, "id", "keep-awake-battery-btn");
            builder.AddAttribute(165, "class", "sv-btn sv-btn-success");
            builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestBattery));
            builder.AddMarkupContent(167, "Nie oszczędzaj baterii dla programu");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_bgRestricted.HasValue)
        {
            var unrestricted = _bgRestricted == false;
            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "sv-row");
            builder.AddAttribute(170, "id", "r-program-background");
            builder.AddAttribute(171, "data-keys", "działanie w tle ograniczenia bateria");
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "sv-row-text");
            builder.AddMarkupContent(174, "<span class=\"sv-label\">Działanie w tle</span>");
            // The description span is added only for a confirmed restriction, so an unrestricted
            // row shows just its label and badge.
            if (_bgRestricted == true)
                builder.AddMarkupContent(175, "<span class=\"sv-desc\">W ustawieniach aplikacji wybierz Bateria → „Bez ograniczeń”.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(176, "\n");
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "sv-ctl");
            builder.OpenElement(179, "span");
            builder.AddAttribute(180, "id", "keep-awake-background-status");
            builder.AddAttribute(181, "class", "sv-badge " + Badge(unrestricted));
            builder.AddContent(182, unrestricted ? "Bez ograniczeń" : "Ograniczone — po wygaszeniu ekranu paragony i kasa stoją");
            builder.CloseElement();
            if (_bgRestricted == true)
            {
                builder.OpenElement(183, "button");
                builder.AddAttribute(184, "type", "button");
                builder.AddAttribute(185, "id", "keep-awake-background-btn");
                builder.AddAttribute(186, "class", "sv-btn sv-btn-success");
                builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAppDetails));
                builder.AddMarkupContent(188, "Otwórz ustawienia aplikacji");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Same three-way handling of the unused-app state as in Content: NotApplicable hides the
        // row.
        if (_unused != UnusedAppRestriction.NotApplicable)
        {
            var disabled = _unused == UnusedAppRestriction.Disabled;
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "sv-row");
            builder.AddAttribute(191, "id", "r-program-unused");
            builder.AddAttribute(192, "data-keys", "wstrzymywanie nieużywanej aplikacji uśpienie");
            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "sv-row-text");
            builder.AddMarkupContent(195, "<span class=\"sv-label\">Wstrzymywanie nieużywanej aplikacji</span>");
            // Advice text only while the pause feature is still on.
            if (_unused == UnusedAppRestriction.Enabled)
                builder.AddMarkupContent(196, "<span class=\"sv-desc\">Wyłącz „Wstrzymaj aktywność w aplikacji, jeśli nieużywana”.</span>");
            builder.CloseElement();
            builder.AddMarkupContent(197, "\n");
            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "class", "sv-ctl");
            builder.OpenElement(200, "span");
            builder.AddAttribute(201, "id", "keep-awake-unused-status");
            builder.AddAttribute(202, "class", "sv-badge " + Badge(disabled));
            builder.AddContent(203, disabled ? "Wyłączone" : "Włączone — telefon może wstrzymać program, gdy długo nikt go nie otwiera");
            builder.CloseElement();
            if (_unused == UnusedAppRestriction.Enabled)
            {
                builder.OpenElement(204, "button");
                builder.AddAttribute(205, "type", "button");
                builder.AddAttribute(206, "id", "keep-awake-unused-btn");
                builder.AddAttribute(207, "class", "sv-btn sv-btn-success");
                builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUnusedApp));
                builder.AddMarkupContent(209, "Wyłącz wstrzymywanie");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Device steps row; it has no status badge because the state can't be read, only the
        // button to open phone settings.
        if (_hint is not null)
        {
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "sv-row sv-row-stack");
            builder.AddAttribute(212, "id", "r-program-device");
            builder.AddAttribute(213, "data-keys", "ustawienia urządzenia producent telefonu");
            builder.OpenElement(214, "div");
            builder.AddAttribute(215, "class", "sv-row-text");
            builder.OpenElement(216, "span");
            builder.AddAttribute(217, "class", "sv-label");
            builder.AddMarkupContent(218, "Ustawienia urządzenia (");
            builder.AddContent(219, _hint.Manufacturer);
            builder.AddContent(220, ")");
            builder.CloseElement();
            builder.AddMarkupContent(221, "\n");
            builder.AddMarkupContent(222, "<span class=\"sv-desc\">Tego program nie sprawdzi sam — zrób to raz, krok po kroku:</span>\n");
            builder.OpenElement(223, "ol");
            builder.AddAttribute(224, "class", "sv-mini");
            foreach (var step in _hint.Steps)
            {
                builder.OpenElement(225, "li");
                builder.AddContent(226, step);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(227, "\n");
            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "sv-ctl");
            builder.OpenElement(230, "button");
            builder.AddAttribute(231, "type", "button");
            builder.AddAttribute(232, "class", "sv-btn sv-btn-secondary");
            builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPhoneSettings));
            builder.AddMarkupContent(234, "Otwórz ustawienia telefonu");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Same tips as in Content, placed as a full-width row inside the group.
        builder.AddMarkupContent(235, "<div class=\"sv-row sv-row-full\" id=\"r-program-keep-awake-tips\" data-keys=\"ładowarka blokada ekranu dwa urządzenia\"><div class=\"info-banner\">\n"
            + "Trzymaj urządzenie podłączone do ładowarki. Nie zamykaj programu z listy ostatnich aplikacji.\n"
            + "Jeśli urządzenie ma blokadę ekranu, po każdym ponownym uruchomieniu odblokuj je raz.\n"
            + "<strong>Nie uruchamiaj programu na dwóch urządzeniach z tym samym sklepem.</strong></div></div>");
        // Closes the main group before the separate warning zone, so the stop row is visually set
        // apart.
        builder.CloseElement();

        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "sv-group sv-zone");
        // Zone header text states these buttons act immediately, without the page's Save action.
        builder.AddMarkupContent(238, "<div class=\"sv-zone-head\"><svg class=\"sv-i\"><use href=\"#i-alert\"></use></svg><div><strong>Strefa uwagi</strong><span>Te przyciski działają od razu, bez przycisku Zapisz.</span></div></div>\n");
        builder.OpenElement(239, "div");
        builder.AddAttribute(240, "class", "sv-row");
        builder.AddAttribute(241, "id", "r-program-stop");
        builder.AddAttribute(242, "data-keys", "zatrzymaj program zamknij wyłącz");
        builder.AddMarkupContent(243, "<div class=\"sv-row-text\"><span class=\"sv-label\">Zatrzymanie programu</span>\n"
            + "<span class=\"sv-desc\">Program pracuje w tle także po zamknięciu okna (widać to w powiadomieniu „eParagon działa”). Zatrzymaj go tylko, jeśli paragony mają przestać być wystawiane.</span></div>\n");
        builder.OpenElement(244, "div");
        builder.AddAttribute(245, "class", "sv-ctl");
        builder.OpenElement(246, "button");
        builder.AddAttribute(247, "type", "button");
        builder.AddAttribute(248, "id", "keep-awake-stop-btn");
        builder.AddAttribute(249, "class", "sv-btn sv-btn-warn");
        // Sets only the flag; BuildRenderTree then draws the confirmation modal after the rows.
        builder.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmStop = true; }));
        builder.AddContent(251, "Zatrzymaj program");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Resolves the service and takes the first readings before the first render, so initial markup
    /// already reflects the device state.
    /// </summary>
    protected override void OnInitialized()
    {
        _settings = Services.GetService<IKeepAwakeSettings>();
        // Returns before any reads or timer creation, leaving _timer null and every row hidden.
        if (_settings is null || !_settings.IsSupported) return;
        _hint = _settings.GetManufacturerHint();
        // First readings go through the same exception-swallowing wrappers the poll uses, so
        // start-up never throws from the service.
        _batteryOk = SafeBatteryOk();
        (_bgRestricted, _unused) = SafeChecks();
        // Stan dialogu ustawień systemowych nie dzwoni („już włączone”), a te dane zależą od niego —
        // trzeba je odświeżyć, nie wierzyć pierwszemu odczytowi.
        _timer = new System.Threading.Timer(_ => InvokeAsync(() =>
        {
            // The timer fires on a thread-pool thread; InvokeAsync runs this body on the
            // component's dispatcher, so field writes and StateHasChanged happen where rendering
            // expects them. The first tick comes two seconds after start-up, then every two
            // seconds.
            var ok = SafeBatteryOk();
            var (bg, unused) = SafeChecks();
            // Re-renders only on a change; e.g. after the user allows the battery exemption, ok
            // becomes true, differs from the stored false, and the request button vanishes within
            // about two seconds.
            if (ok != _batteryOk || bg != _bgRestricted || unused != _unused)
            {
                // All three fields are replaced together so one render shows a consistent set of
                // readings.
                _batteryOk = ok; _bgRestricted = bg; _unused = unused;
                StateHasChanged();
            }
        }), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Focus can only move after render, when the overlay exists in the page and the captured
    /// reference is valid.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Fokus na oknie potwierdzenia, żeby klawisz Escape je zamykał.
        if (_confirmStop && !_focusModal)
        {
            // Set before awaiting, so a render that happens while focus is pending doesn't start a
            // second focus attempt.
            _focusModal = true;
            // Focus failures, for instance when the element is already gone, are ignored; the
            // modal still works by mouse.
            try { await _modal.FocusAsync(); } catch { }
        }
        else if (!_confirmStop)
            _focusModal = false;
    }

    /// <summary>
    /// The comparison with true maps a null result from a missing service to false, and any
    /// exception is logged as a warning and also reads as not exempt.
    /// </summary>
    private bool SafeBatteryOk()
    {
        try { return _settings?.IsBatteryOptimizationDisabled() == true; }
        catch (Exception ex) { Log.LogWarning(ex, "Odczyt ustawienia baterii nie powiódł się"); return false; }
    }

    /// <summary>
    /// Each read has its own try, so a failure in one still lets the other report; the starting
    /// values null and NotApplicable hide the matching rows.
    /// </summary>
    private (bool?, UnusedAppRestriction) SafeChecks()
    {
        // tylko odczyt stanu — bez otwierania dialogów ustawień systemu
        bool? bg = null; var unused = UnusedAppRestriction.NotApplicable;
        // Failures here are logged only at debug level, unlike the battery read, since an
        // unreadable state simply hides the row.
        try { bg = _settings?.IsBackgroundRestricted(); } catch (Exception ex) { Log.LogDebug(ex, "Odczyt ograniczenia działania w tle"); }
        // The null-coalescing fallback covers a missing service, keeping the unused-app row
        // hidden.
        try { unused = _settings?.GetUnusedAppRestriction() ?? UnusedAppRestriction.NotApplicable; } catch (Exception ex) { Log.LogDebug(ex, "Odczyt wstrzymywania nieużywanej aplikacji"); }
        return (bg, unused);
    }

    /// <summary>
    /// Runs the given opener and, on failure, builds the toast text from the label in what and the
    /// exception message; the event callback then re-renders so the toast shows.
    /// </summary>
    private void Open(Action open, string what)
    {
        // błąd otwarcia pokazać w komunikacie — nie zostawić martwego przycisku
        try { open(); }
        catch (Exception ex) { _error = $"Nie udało się otworzyć ustawień ({what}): {ex.Message}"; }
    }

    /// <summary>„Działanie w tle” zmienia się w ustawieniach aplikacji.</summary>
    private void OpenAppDetails() => Open(() => _settings!.OpenAppDetails(), "aplikacja");

    /// <summary>„Wstrzymywanie nieużywanej aplikacji” wyłącza się na ekranie samej aplikacji.</summary>
    private void OpenUnusedApp() => Open(() => _settings!.OpenUnusedAppSettings(), "nieużywana aplikacja");

    /// <summary>
    /// Doesn't update _batteryOk itself; the system dialog's result is picked up by the next poll.
    /// </summary>
    private void RequestBattery()
    {
        // błąd otwarcia pokazać w komunikacie — nie zostawić martwego przycisku
        try { _settings?.RequestDisableBatteryOptimization(); }
        catch (Exception ex) { _error = $"Nie udało się otworzyć ustawień baterii: {ex.Message}"; }
    }

    /// <summary>
    /// On success nothing changes in this component; the device hint stays, since its steps can't
    /// be checked.
    /// </summary>
    private void OpenPhoneSettings()
    {
        try { _settings?.OpenPhoneSettings(); }
        catch (Exception ex) { _error = $"Nie udało się otworzyć ustawień telefonu: {ex.Message}"; }
    }

    /// <summary>
    /// Any key other than Escape is ignored; clearing the flag removes the modal on the re-render
    /// that follows the event.
    /// </summary>
    private void OnModalKey(KeyboardEventArgs e) { if (e.Key == "Escape") _confirmStop = false; }

    /// <summary>
    /// After a successful call neither flag is reset, so the modal stays open with the confirm
    /// button disabled.
    /// </summary>
    private async Task StopAsync()
    {
        _stopping = true;
        // On failure _stopping is cleared so the confirm button is enabled again for a retry, and
        // the error toast is shown over the still-open modal.
        try { await _settings!.StopProgramAsync(); }
        catch (Exception ex) { _stopping = false; _error = $"Nie udało się zatrzymać programu: {ex.Message}"; }
    }

    /// <summary>
    /// Stops the poll when the component is removed; the null-conditional call covers the case
    /// where OnInitialized returned before creating the timer.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
