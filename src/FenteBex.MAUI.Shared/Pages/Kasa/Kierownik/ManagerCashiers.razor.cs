/*
 * Blazor page for the point-of-sale manager area. It lists every cashier account, adds or edits a
 * person with a PIN, switches the two cashier-login settings, unlocks locked accounts, and shows
 * an audit log filtered by period, person and action. On start it reads the settings, then the
 * users, then the audit rows. Each change calls the matching service, reloads what it affected and
 * reports through the toast. One cancellation source feeds every service call and is cancelled on
 * Dispose; every handler catches OperationCanceledException, and `_busy`/`_saving` disable
 * controls while a call is awaited.
 */
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik;

/// <summary>
/// Kasjerzy i PIN-y do kasy + ustawienie „logowanie kasjerów” + dziennik logowań i ręcznych zmian.
/// To miejsce, w którym w końcu widać, kto co zrobił.
/// </summary>
[Route("/kasa/kierownik/kasjerzy")]
[Layout(typeof(KasaManagerLayout))]
public class ManagerCashiers : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the acting manager through KmSession.Actor and is unlocked directly when the very
    /// first manager is saved.
    /// </summary>
    [Inject] private PosManagerSession Session { get; set; } = default!;
    [Inject] private PosUserService Users { get; set; } = default!;
    [Inject] private PosAuditService Audit { get; set; } = default!;
    [Inject] private PosSettingsService Settings { get; set; } = default!;
    /// <summary>
    /// Every "now" and the local time zone used here come from this provider rather than from
    /// DateTime.Now, for lock checks, displayed times and the audit range alike.
    /// </summary>
    [Inject] private TimeProvider Time { get; set; } = default!;

    /// <summary>
    /// Its token goes to every service call. Dispose cancels it, so awaits still pending after the
    /// page closes end in OperationCanceledException, which the handlers catch.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Includes inactive people, so "no users" means nobody at all, not just nobody active.
    /// </summary>
    private List<PosUser> _users = [];
    private List<PosAuditLog> _audit = [];
    private PosSettings _settings = new();
    /// <summary>
    /// Starts true and is cleared in LoadAsync's finally, so the "loading" placeholder goes away
    /// even when loading is cancelled.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// `_busy` covers settings switches and unlocking; `_saving` covers the person modal. Each
    /// disables its buttons while a call is awaited, so a second click cannot start a parallel
    /// save.
    /// </summary>
    private bool _busy, _saving;

    // Edycja: `null` = nikt edytowany; `Id == null` = nowa osoba (formularz pierwszego kierownika).
    private PosUserInput? _editing;
    private bool _changePin;              // Przy edycji PIN wpisuje się tylko, gdy chce się go zmienić.
    /// <summary>
    /// Kept apart from `_editing` and copied into it only in SaveAsync. Add and Edit clear them.
    /// SaveAsync's finally also clears them, but only after validation has passed, so a PIN error
    /// leaves the typed values in place.
    /// </summary>
    private string? _pin, _pin2;
    /// <summary>
    /// Shown by the modal. Set by PIN validation or by the service's error result, and cleared at
    /// the start of each save.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Number of days counted back including today: 7 gives today plus the six previous days (see
    /// LoadAuditAsync).
    /// </summary>
    private int _period = 1;              // 1 dzień / 7 / 30
    /// <summary>
    /// Null means "everyone". Unlike the action filter, it is sent to the service, so changing it
    /// reloads the rows.
    /// </summary>
    private int? _auditUser;
    /// <summary>
    /// Empty means all actions. Applied in memory to rows already loaded, so changing it only
    /// re-renders and makes no service call.
    /// </summary>
    private string _auditAction = "";

    /// <summary>
    /// Counts only active managers. Guards the cashier-login switch both in the markup and in
    /// SaveSettingsAsync.
    /// </summary>
    private bool HasManager => _users.Any(u => u.IsActive && u.Role == PosRole.Manager);

    /// <summary>
    /// Builds a new filtered list each time it is read, which is why the render reads it once into
    /// `rows`.
    /// </summary>
    private List<PosAuditLog> AuditRows => _auditAction.Length == 0 ? _audit : [.. _audit.Where(a => a.Action == _auditAction)];

    /// <summary>
    /// Filled by the reference capture at the end of the render. Handlers only run after a render,
    /// so they can call it.
    /// </summary>
    private KmToast _toast = null!;

    /// <summary>
    /// Forces the kind to UTC before converting, so a value stored with an unspecified kind is
    /// still read as UTC and shifted into the provider's zone.
    /// </summary>
    private DateTime Local(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Time.LocalTimeZone);

    /// <summary>
    /// Hand-written render tree. Sequence numbers are constants tied to source position and must
    /// stay unique and increasing. Inside loops the same numbers repeat each pass, and SetKey tells
    /// the items apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Kasjerzy - AB eParagon")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "km-page");

        // Nagłówek z przyciskiem dodawania.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "km-head");
        builder.AddMarkupContent(7, "<div><h1 class=\"km-title\">Kasjerzy</h1>\n<p class=\"km-sub\">Kto sprzedaje i kto może wejść w tryb kierownika.</p></div>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "km-head-actions");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "id", "km-user-add");
        builder.AddAttribute(13, "class", "modern-btn btn-gradient-success km-btn-lg");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.OpenComponent<KmIcon>(15);
        builder.AddComponentParameter(16, "Name", "plus");
        builder.CloseComponent();
        builder.AddContent(17, " ");
        // Uses the total user count, so the label says "add manager" only while there are no
        // accounts at all, matching the role Add picks.
        builder.AddContent(18, _users.Count == 0 ? "Dodaj kierownika" : "Dodaj osobę");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Ustawienia logowania.
        builder.OpenElement(19, "section");
        builder.AddAttribute(20, "class", "km-panel");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "km-switch-row");
        builder.OpenElement(23, "div");
        builder.OpenElement(24, "strong");
        builder.AddContent(25, "PIN: ");
        builder.AddContent(26, _settings.CashiersEnabled ? "włączony" : "wyłączony");
        builder.CloseElement();
        builder.AddMarkupContent(27, "<p class=\"km-muted\">Każdy paragon ma wtedy kasjera, a raport dnia pokazuje sprzedaż każdej osoby. Wyłączone — kasa sprzedaje od razu, bez logowania.</p>");
        builder.CloseElement();
        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "class", "toggle-switch");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "checkbox");
        builder.AddAttribute(32, "id", "km-cashiers-enabled");
        builder.AddAttribute(33, "aria-label", "PIN kasjerów");
        builder.AddAttribute(34, "checked", _settings.CashiersEnabled);
        // The switch can be turned off at any time but turned on only when an active manager
        // exists. For example, with no manager and the setting off it is disabled; with no manager
        // and the setting on it stays usable so it can be switched off.
        builder.AddAttribute(35, "disabled", _busy || (!HasManager && !_settings.CashiersEnabled));
        builder.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleCashiersAsync));
        builder.CloseElement();
        builder.AddMarkupContent(37, "<span class=\"toggle-slider\"></span>");
        builder.CloseElement();
        builder.CloseElement();

        if (!HasManager)
            builder.AddMarkupContent(38, "<p class=\"km-note\">Najpierw dodaj kierownika — tylko on może później zmieniać ustawienia kasy.</p>");

        // The PIN-only option matters only when cashier login is on, so the row is hidden
        // otherwise.
        if (_settings.CashiersEnabled)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "km-switch-row");
            builder.AddMarkupContent(41, "<div><strong>Logowanie samym PIN-em</strong>\n<p class=\"km-muted\">Kasjer nie wybiera swojego imienia — wpisuje tylko PIN. Każda osoba musi mieć inny PIN.</p></div>");
            builder.OpenElement(42, "label");
            builder.AddAttribute(43, "class", "toggle-switch");
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "type", "checkbox");
            builder.AddAttribute(46, "id", "km-pin-only");
            builder.AddAttribute(47, "checked", _settings.PinOnlyLogin);
            builder.AddAttribute(48, "disabled", _busy);
            builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TogglePinOnlyAsync));
            builder.CloseElement();
            builder.AddMarkupContent(50, "<span class=\"toggle-slider\"></span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Lista osób.
        if (_loading)
        {
            builder.AddMarkupContent(51, "<div class=\"km-empty\">Wczytuję…</div>");
        }
        else if (_users.Count == 0)
        {
            builder.AddMarkupContent(52, "<div class=\"km-empty\"><strong>Nikogo jeszcze nie ma.</strong>\n<span>Pierwsza osoba to kierownik — jego PIN chroni ustawienia kasy.</span></div>");
        }
        else
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "km-people");
            foreach (var u in _users)
            {
                // A lock counts only while LockedUntil is later than the current UTC time. An
                // expired lock simply shows as unlocked, with nothing written back.
                var locked = u.LockedUntil is { } until && until > Time.GetUtcNow().UtcDateTime;
                var isManager = u.Role == PosRole.Manager;

                builder.OpenElement(55, "article");
                builder.AddAttribute(56, "class", "km-person " + (u.IsActive ? "" : "archived") + " " + (locked ? "locked" : ""));
                // Keys each person row by Id so the diff keeps row identity when the list changes
                // after a reload.
                builder.SetKey(u.Id);

                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class", "km-avatar " + (isManager ? "manager" : ""));
                builder.AddAttribute(59, "aria-hidden", "true");
                builder.AddContent(60, KmThumb.Initials(u.Name));
                builder.CloseElement();

                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "km-person-text");
                builder.OpenElement(63, "strong");
                builder.AddContent(64, u.Name);
                builder.CloseElement();
                builder.OpenElement(65, "span");
                builder.AddAttribute(66, "class", "km-badges");
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "km-badge " + (isManager ? "km-badge-strong" : ""));
                builder.AddContent(69, isManager ? "Kierownik" : "Kasjer");
                builder.CloseElement();
                if (!u.IsActive)
                    builder.AddMarkupContent(70, "<span class=\"km-badge km-badge-muted\">wyłączony</span>");
                if (locked)
                {
                    builder.OpenElement(71, "span");
                    builder.AddAttribute(72, "class", "km-badge km-badge-warn");
                    builder.OpenComponent<KmIcon>(73);
                    builder.AddComponentParameter(74, "Name", "lock");
                    builder.AddComponentParameter(75, "Size", 14);
                    builder.CloseComponent();
                    builder.AddContent(76, " zablokowany do ");
                    // The `!` holds here because `locked` is true only when LockedUntil has a
                    // value.
                    builder.AddContent(77, Local(u.LockedUntil!.Value).ToString("HH:mm"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(78, "small");
                builder.AddAttribute(79, "class", "km-muted");
                builder.AddContent(80, u.LastLoginAt is { } last
                    ? $"Ostatnio: {Local(last):d MMM, HH:mm}"
                    : "Jeszcze się nie logował(a)");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "km-person-actions");
                if (locked)
                {
                    builder.OpenElement(83, "button");
                    builder.AddAttribute(84, "type", "button");
                    builder.AddAttribute(85, "class", "modern-btn btn-gradient-warning km-btn-sm km-user-unlock");
                    builder.AddAttribute(86, "disabled", _busy);
                    // The lambda captures this iteration's `u`, so each button unlocks its own
                    // person.
                    builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnlockAsync(u)));
                    builder.OpenComponent<KmIcon>(88);
                    builder.AddComponentParameter(89, "Name", "unlock");
                    builder.AddComponentParameter(90, "Size", 16);
                    builder.CloseComponent();
                    builder.AddContent(91, " Odblokuj");
                    builder.CloseElement();
                }
                builder.OpenElement(92, "button");
                builder.AddAttribute(93, "type", "button");
                builder.AddAttribute(94, "class", "modern-btn btn-gradient-primary km-btn-sm");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(u)));
                builder.AddContent(96, "Edytuj");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Dziennik zdarzeń.
        builder.OpenElement(97, "section");
        builder.AddAttribute(98, "class", "km-panel km-audit");
        builder.AddAttribute(99, "id", "km-audit");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "km-audit-head");
        builder.AddMarkupContent(102, "<h2>Dziennik zdarzeń</h2>");
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "km-audit-filters");

        builder.OpenElement(105, "select");
        builder.AddAttribute(106, "class", "modern-input");
        builder.AddAttribute(107, "aria-label", "Okres");
        builder.AddAttribute(108, "id", "km-audit-period");
        builder.AddAttribute(109, "value", _period);
        // A period change re-queries the service, since the date range is part of the query.
        builder.AddAttribute(110, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PeriodChanged));
        builder.OpenElement(111, "option");
        builder.AddAttribute(112, "value", "1");
        builder.AddMarkupContent(113, "Dziś");
        builder.CloseElement();
        builder.OpenElement(114, "option");
        builder.AddAttribute(115, "value", "7");
        builder.AddContent(116, "Ostatnie 7 dni");
        builder.CloseElement();
        builder.OpenElement(117, "option");
        builder.AddAttribute(118, "value", "30");
        builder.AddContent(119, "Ostatnie 30 dni");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(120, "select");
        builder.AddAttribute(121, "class", "modern-input");
        builder.AddAttribute(122, "aria-label", "Osoba");
        builder.AddAttribute(123, "id", "km-audit-user");
        builder.AddAttribute(124, "value", _auditUser?.ToString() ?? "");
        // The "everyone" option does not parse as an int, so UserChanged turns it into a null
        // filter.
        builder.AddAttribute(125, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, UserChanged));
        builder.OpenElement(126, "option");
        builder.AddAttribute(127, "value");
        builder.AddContent(128, "Wszyscy");
        builder.CloseElement();
        foreach (var person in _users)
        {
            builder.OpenElement(129, "option");
            // Lists inactive people too, so their past entries can still be filtered.
            builder.AddAttribute(130, "value", person.Id);
            builder.AddContent(131, person.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(132, "select");
        builder.AddAttribute(133, "class", "modern-input");
        builder.AddAttribute(134, "aria-label", "Zdarzenie");
        builder.AddAttribute(135, "id", "km-audit-action");
        builder.AddAttribute(136, "value", BindConverter.FormatValue(_auditAction));
        // Two-way binder: it only sets `_auditAction`, and the re-render after the event applies
        // the filter.
        builder.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _auditAction = value, _auditAction));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(138, "option");
        builder.AddAttribute(139, "value");
        builder.AddContent(140, "Wszystkie zdarzenia");
        builder.CloseElement();
        // Options come from the rows currently loaded, so they change with period or person while
        // `_auditAction` keeps its value.
        foreach (var action in _audit.Select(x => x.Action).Distinct().Order())
        {
            builder.OpenElement(141, "option");
            builder.AddAttribute(142, "value", action);
            builder.AddContent(143, action);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        var rows = AuditRows;
        if (rows.Count == 0)
        {
            builder.AddMarkupContent(144, "<p class=\"km-muted\">Brak zdarzeń w wybranym okresie.</p>");
        }
        else
        {
            builder.OpenElement(145, "ul");
            builder.AddAttribute(146, "class", "km-audit-list");
            foreach (var row in rows)
            {
                builder.OpenElement(147, "li");
                builder.OpenElement(148, "time");
                // For today only the time is needed; longer periods add day and month.
                builder.AddContent(149, Local(row.At).ToString(_period == 1 ? "HH:mm" : "d MMM HH:mm"));
                builder.CloseElement();
                builder.OpenElement(150, "span");
                builder.AddAttribute(151, "class", "km-audit-action");
                builder.AddContent(152, row.Action);
                builder.CloseElement();
                builder.OpenElement(153, "span");
                builder.AddAttribute(154, "class", "km-audit-who");
                // Entries with no user name show a dash.
                builder.AddContent(155, row.UserName ?? "—");
                builder.CloseElement();
                builder.OpenElement(156, "span");
                builder.AddAttribute(157, "class", "km-audit-details");
                builder.AddContent(158, row.Details);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Formularz osoby.
        if (_editing is not null)
        {
            builder.OpenComponent<KmModal>(159);
            // No Id means a new person. With no accounts at all it is the first manager.
            builder.AddComponentParameter(160, "Title", !_editing.Id.HasValue
                ? (_users.Count == 0 ? "Pierwszy kierownik" : "Nowa osoba")
                : "Edycja osoby");
            builder.AddComponentParameter(161, "TitleId", "km-user-title");
            builder.AddComponentParameter(162, "Busy", _saving);
            builder.AddComponentParameter(163, "Error", _error);
            // Closing only drops the form model; the PIN fields are reset by the next Add or Edit.
            builder.AddComponentParameter(164, "OnClose", EventCallback.Factory.Create(this, () => _editing = null));
            builder.AddAttribute(165, "ChildContent", (RenderFragment)(b =>
            {
                // The fragment runs only inside the `_editing is not null` branch, so the `!`
                // holds. The binders close over this local instance, so typed values go into that
                // PosUserInput.
                var editing = _editing!;

                b.OpenElement(166, "div");
                b.AddAttribute(167, "class", "form-field");
                b.AddMarkupContent(168, "<label class=\"form-label-modern\" for=\"km-user-name\">Imię (będzie na paragonie)</label>");
                b.OpenElement(169, "input");
                b.AddAttribute(170, "id", "km-user-name");
                b.AddAttribute(171, "class", "modern-input km-input-lg");
                // Only a browser-side limit; the service's own rules are not checked here.
                b.AddAttribute(172, "maxlength", 32);
                b.AddAttribute(173, "placeholder", "np. Anna");
                b.AddAttribute(174, "value", BindConverter.FormatValue(editing.Name));
                b.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editing.Name = value, editing.Name));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(176, "div");
                b.AddAttribute(177, "class", "form-field");
                b.AddMarkupContent(178, "<span class=\"form-label-modern\">Rola</span>");
                b.OpenElement(179, "div");
                b.AddAttribute(180, "class", "km-segmented");
                b.AddAttribute(181, "role", "radiogroup");
                b.AddAttribute(182, "aria-label", "Rola");
                b.OpenElement(183, "button");
                b.AddAttribute(184, "type", "button");
                b.AddAttribute(185, "role", "radio");
                b.AddAttribute(186, "aria-checked", editing.Role == PosRole.Cashier ? "true" : "false");
                // With no accounts the cashier choice is disabled, so the first person stays a
                // manager as Add set it.
                b.AddAttribute(187, "disabled", _users.Count == 0);
                b.AddAttribute(188, "class", "km-segment " + (editing.Role == PosRole.Cashier ? "active" : ""));
                b.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editing.Role = PosRole.Cashier));
                b.AddContent(190, "Kasjer");
                b.CloseElement();
                b.OpenElement(191, "button");
                b.AddAttribute(192, "type", "button");
                b.AddAttribute(193, "role", "radio");
                b.AddAttribute(194, "aria-checked", editing.Role == PosRole.Manager ? "true" : "false");
                b.AddAttribute(195, "class", "km-segment " + (editing.Role == PosRole.Manager ? "active" : ""));
                b.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editing.Role = PosRole.Manager));
                b.AddContent(197, "Kierownik");
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(198, "small");
                b.AddAttribute(199, "class", "km-note");
                b.AddContent(200, editing.Role == PosRole.Manager
                    ? "Kierownik sprzedaje i wchodzi w tryb kierownika (towary, kasjerzy, ustawienia), zatwierdza duże rabaty."
                    : "Kasjer sprzedaje, daje gotowe rabaty do progu i drukuje ponownie paragony.");
                b.CloseElement();
                b.CloseElement();

                // Active flag and PIN change exist only for saved people; a new person always gets
                // a PIN.
                if (editing.Id.HasValue)
                {
                    b.OpenElement(201, "label");
                    b.AddAttribute(202, "class", "km-check");
                    b.OpenElement(203, "input");
                    b.AddAttribute(204, "type", "checkbox");
                    b.AddAttribute(205, "id", "km-user-active");
                    b.AddAttribute(206, "checked", BindConverter.FormatValue(editing.IsActive));
                    b.AddAttribute(207, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => editing.IsActive = value, editing.IsActive));
                    b.SetUpdatesAttributeName("checked");
                    b.CloseElement();
                    b.AddMarkupContent(208, "<span>Konto aktywne (wyłączone nie zaloguje się; jego paragony zostają w historii)</span>");
                    b.CloseElement();

                    // Once clicked, `_changePin` stays true for this form until the next Add or
                    // Edit resets it.
                    if (!_changePin)
                    {
                        b.OpenElement(209, "button");
                        b.AddAttribute(210, "type", "button");
                        b.AddAttribute(211, "class", "km-link-btn");
                        b.AddAttribute(212, "id", "km-user-change-pin");
                        b.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _changePin = true));
                        b.AddMarkupContent(214, "Zmień PIN");
                        b.CloseElement();
                    }
                }

                // Same condition SaveAsync uses for needsPin, so the fields are shown exactly when
                // a PIN will be validated.
                if (!editing.Id.HasValue || _changePin)
                {
                    b.OpenElement(215, "div");
                    b.AddAttribute(216, "class", "km-form-row");

                    b.OpenElement(217, "div");
                    b.AddAttribute(218, "class", "form-field");
                    b.OpenElement(219, "label");
                    b.AddAttribute(220, "class", "form-label-modern");
                    b.AddAttribute(221, "for", "km-user-pin");
                    b.AddContent(222, "PIN (4–6 cyfr)");
                    b.CloseElement();
                    b.OpenElement(223, "input");
                    b.AddAttribute(224, "id", "km-user-pin");
                    b.AddAttribute(225, "class", "modern-input km-input-lg km-pin");
                    b.AddAttribute(226, "type", "password");
                    b.AddAttribute(227, "inputmode", "numeric");
                    b.AddAttribute(228, "pattern", "[0-9]*");
                    b.AddAttribute(229, "autocomplete", "new-password");
                    // maxlength, pattern and inputmode only guide the browser;
                    // PosUserService.ValidatePin in SaveAsync decides whether the PIN is accepted.
                    b.AddAttribute(230, "maxlength", 6);
                    b.AddAttribute(231, "value", BindConverter.FormatValue(_pin));
                    b.AddAttribute(232, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _pin = value, _pin));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(233, "div");
                    b.AddAttribute(234, "class", "form-field");
                    b.AddMarkupContent(235, "<label class=\"form-label-modern\" for=\"km-user-pin2\">Powtórz PIN</label>");
                    b.OpenElement(236, "input");
                    b.AddAttribute(237, "id", "km-user-pin2");
                    b.AddAttribute(238, "class", "modern-input km-input-lg km-pin");
                    b.AddAttribute(239, "type", "password");
                    b.AddAttribute(240, "inputmode", "numeric");
                    b.AddAttribute(241, "pattern", "[0-9]*");
                    b.AddAttribute(242, "autocomplete", "new-password");
                    b.AddAttribute(243, "maxlength", 6);
                    b.AddAttribute(244, "value", BindConverter.FormatValue(_pin2));
                    b.AddAttribute(245, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _pin2 = value, _pin2));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement();
                    b.CloseElement();

                    b.CloseElement();
                }
            }));
            builder.AddAttribute(246, "Footer", (RenderFragment)(b =>
            {
                b.OpenElement(247, "button");
                b.AddAttribute(248, "type", "button");
                b.AddAttribute(249, "class", "modern-btn btn-gradient-secondary");
                b.AddAttribute(250, "disabled", _saving);
                b.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editing = null));
                b.AddContent(252, "Anuluj");
                b.CloseElement();
                b.OpenElement(253, "button");
                b.AddAttribute(254, "type", "button");
                b.AddAttribute(255, "id", "km-user-save");
                b.AddAttribute(256, "class", "modern-btn btn-gradient-success");
                b.AddAttribute(257, "disabled", _saving);
                b.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                b.AddContent(259, "Zapisz");
                b.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<KmToast>(260);
        // Captures the toast instance so handlers can show messages.
        builder.AddComponentReferenceCapture(261, r => _toast = (KmToast)r);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Settings load first. If that read is cancelled the default PosSettings stays, and user
    /// loading is still attempted with the same token.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try { _settings = await Settings.GetAsync(_cts.Token); } catch (OperationCanceledException) { }
        await LoadAsync();
    }

    /// <summary>
    /// Also used after a save or unlock to refresh people and the audit log together. On
    /// cancellation it returns quietly, and the finally still clears `_loading`.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // Disabled users are listed too, so they can be turned back on. HasManager counts only
            // active managers; the "first person" checks count everyone, as the service does.
            _users = await Users.ListAsync(includeInactive: true, _cts.Token);
            await LoadAuditAsync();
        }
        catch (OperationCanceledException) { return; }
        finally { _loading = false; }
    }

    private async Task LoadAuditAsync()
    {
        var today = Time.GetLocalNow().Date;
        // Takes local midnight, goes back `_period - 1` days, marks it Unspecified so the
        // conversion reads it in the provider's zone, then converts to UTC. With `_period` 1 the
        // range starts at today's local midnight.
        var from = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(today.AddDays(1 - _period), DateTimeKind.Unspecified), Time.LocalTimeZone);
        // The range ends one minute past now, so an entry logged moments earlier, such as a
        // settings change, is included. At most 300 rows return, and the action filter works only
        // within those.
        _audit = await Audit.ListAsync(
            fromUtc: from,
            toUtc: Time.GetUtcNow().UtcDateTime.AddMinutes(1),
            userId: _auditUser,
            take: 300,
            _cts.Token);
    }

    private async Task PeriodChanged(ChangeEventArgs e)
    {
        // Any value that does not parse falls back to one day.
        _period = int.TryParse(e.Value?.ToString(), out var v) ? v : 1;
        await LoadAuditAsync();
    }

    private async Task UserChanged(ChangeEventArgs e)
    {
        _auditUser = int.TryParse(e.Value?.ToString(), out var v) ? v : null;
        await LoadAuditAsync();
    }

    /// <summary>
    /// A checkbox change carries a bool, so `is true` is false for anything else.
    /// </summary>
    private Task ToggleCashiersAsync(ChangeEventArgs e) => SaveSettingsAsync(
        s => s.CashiersEnabled = e.Value is true,
        e.Value is true ? "Logowanie kasjerów włączone — kasa zapyta o PIN." : "Logowanie kasjerów wyłączone.");

    private Task TogglePinOnlyAsync(ChangeEventArgs e) => SaveSettingsAsync(
        s => s.PinOnlyLogin = e.Value is true,
        e.Value is true ? "Kasjerzy logują się samym PIN-em." : "Kasjerzy wybierają imię i wpisują PIN.");

    /// <summary>
    /// Reads the settings fresh instead of reusing `_settings`, applies one change, checks it,
    /// saves, audits, reloads the log and confirms. `_settings` is replaced only after a successful
    /// save, and `_busy` is cleared in the finally.
    /// </summary>
    private async Task SaveSettingsAsync(Action<PosSettings> change, string message)
    {
        _busy = true;
        try
        {
            var s = await Settings.GetAsync(_cts.Token);
            change(s);
            // The check runs on the settings after the change. If login is stored as on with no
            // active manager, even turning PIN-only on is refused, while turning login off passes.
            if (s.CashiersEnabled && !HasManager)
            {
                _toast.Show("Najpierw dodaj kierownika.", true);
                return;
            }
            var err = await Settings.SaveAsync(s, _cts.Token);
            if (err is not null) { _toast.Show(err, true); return; }
            _settings = s;
            // The actor is asserted non-null here, unlike in SaveAsync and UnlockAsync.
            await Audit.LogAsync("Zmiana ustawień", KmSession.Actor(Session)!, message, null, _cts.Token);
            await LoadAuditAsync();
            _toast.Show(message);
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    /// <summary>
    /// Resets every piece of form state so nothing from the last form carries over.
    /// </summary>
    private void Add()
    {
        _error = null;
        _pin = _pin2 = null;
        _changePin = false;
        // Pierwsza osoba zawsze Kierownik.
        _editing = new PosUserInput { Role = _users.Count == 0 ? PosRole.Manager : PosRole.Cashier };
    }

    /// <summary>
    /// Copies into a new input, so edits made in the modal leave the listed PosUser unchanged until
    /// a reload.
    /// </summary>
    private void Edit(PosUser u)
    {
        _error = null;
        _pin = _pin2 = null;
        _changePin = false;
        _editing = new PosUserInput { Id = u.Id, Name = u.Name, Role = u.Role, IsActive = u.IsActive };
    }

    private async Task SaveAsync()
    {
        if (_editing is null) return;
        _error = null;

        // PIN wymagany przy nowej osobie i przy jawnej zmianie PIN-u; inaczej zostaje bieżący.
        var needsPin = !_editing.Id.HasValue || _changePin;
        // Validation errors return before `_saving` is set or the service is called.
        if (needsPin)
        {
            var pinError = PosUserService.ValidatePin(_pin);
            if (pinError is not null) { _error = pinError; return; }
            if (_pin != _pin2) { _error = "PIN-y się różnią — wpisz ten sam PIN dwa razy."; return; }
        }
        // Assigned on every save, so a PIN from an earlier attempt cannot be sent with a later
        // edit that needs none.
        _editing.Pin = needsPin ? _pin : null;

        _saving = true;
        try
        {
            // Taken before the save because LoadAsync later replaces `_users`.
            var first = _users.Count == 0;
            // The actor goes without `!` here, so it may be null, as when the first person is
            // created before anyone has unlocked the manager mode.
            var result = await Users.SaveAsync(_editing, KmSession.Actor(Session), _cts.Token);
            if (!result.Ok) { _error = result.Error; return; }

            var user = result.Value!;

            // Pierwszy kierownik od razu wchodzi w tryb kierownika — nie widać strony z pustym PIN-em.
            if (first && Session.ManagerUserId is null && user.Role == PosRole.Manager)
                Session.Unlock(user.Id, user.Name);

            // The modal is closed before the reload so the refreshed list renders without it.
            _editing = null;
            await LoadAsync();
            // The "remember PIN" message needs all three conditions; any other save just confirms
            // the name.
            _toast.Show(needsPin && _pin is not null && first
                ? $"Dodano kierownika: {user.Name}. Zapamiętaj PIN."
                : $"Zapisano: {user.Name}");
        }
        catch (OperationCanceledException) { }
        finally { _pin = _pin2 = null; _saving = false; }
    }

    /// <summary>
    /// Refuses before touching `_busy` when no manager is signed in, so nothing is disabled for a
    /// refused click.
    /// </summary>
    private async Task UnlockAsync(PosUser u)
    {
        var actor = KmSession.Actor(Session);
        if (actor is null) { _toast.Show("Odblokować może tylko kierownik zalogowany PIN-em.", true); return; }
        _busy = true;
        try
        {
            var err = await Users.UnlockAsync(u.Id, actor, _cts.Token);
            if (err is not null) { _toast.Show(err, true); return; }
            // Reloads so the lock badge and unlock button disappear and the audit log picks up the
            // change.
            await LoadAsync();
            _toast.Show($"Odblokowano: {u.Name}");
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    /// <summary>
    /// Cancel comes before Dispose so pending service calls see the cancellation; their handlers
    /// catch it.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
