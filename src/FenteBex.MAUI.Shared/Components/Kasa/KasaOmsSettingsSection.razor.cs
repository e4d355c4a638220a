using System.Globalization;

using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.MAUI.Shared.Services.Pos.Oms;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenteBex.MAUI.Shared.Components.Kasa;

/// <summary>
/// Konfiguracja kasowa zamówień internetowych: katalog towarów i wysyłka zamówień do sklepu.
/// </summary>
public class KasaOmsSettingsSection : ComponentBase, IDisposable
{
    #region Wstrzykniete zaleznosci
    /// <summary>Dostawca uslug programu. Uzyte w <see cref="OnInitializedAsync"/> do pobrania uslug sekcji.</summary>
    [Inject]
    private IServiceProvider Services { get; set; } = default!;
    #endregion

    #region Stan komponentu
    /// <summary>Anulowanie asynchronicznych wywołań komponentu.</summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Clock used only to stamp the order start date in SaveAsync; it starts as the system clock
    /// and is replaced in OnInitializedAsync when the provider registers a TimeProvider.
    /// </summary>
    private TimeProvider Time = TimeProvider.System;
    /// <summary>
    /// Discards messages until OnInitializedAsync swaps in the registered logger; that swap happens
    /// before the required services are resolved, so a missing service can still be logged through
    /// the real logger.
    /// </summary>
    private ILogger Log = NullLogger.Instance;
    /// <summary>Odczyt ustawień e-paragonu: wybrany sklep oraz statusy ustawiane przy fiskalizacji.</summary>
    private FiscalSettingsResolver SettingsResolver = default!;
    /// <summary>Ustawienia POS: tu leżą wybrany katalog sklepu, jego identyfikatory i znacznik kasy.</summary>
    private PosSettingsService PosSettingsService = default!;
    /// <summary>Ręczne odświeżenie katalogu ze sklepu (towary + zdjęcia).</summary>
    private PosCatalogSyncService CatalogSync = default!;
    /// <summary>Ręczne ponowienie wysłania zamówień do sklepu.</summary>
    private PosOmsOrderService OmsOrders = default!;
    /// <summary>Fabryka połączenia ze sklepem według ustawień e-paragonu.</summary>
    private IPosOmsGatewayFactory GatewayFactory = default!;
    /// <summary>Odczyt pól niestandardowych do wyboru znacznika kasy.</summary>
    private OmsFieldService OmsFields = default!;

    /// <summary>Wszystkie usługi sekcji są dostępne w tym programie.</summary>
    private bool _available;
    /// <summary>
    /// Shop kind from PosOmsKinds.FromSettings; null means no supported shop is set and the render
    /// shows only the connection hint. It also decides whether the Base catalog fields and the
    /// Sellasist dropdowns for payment and delivery appear.
    /// </summary>
    private PosOmsKind? _kind;
    /// <summary>
    /// Till settings bound to the form. Every change handler writes into this object directly;
    /// SaveAsync saves a clone and replaces this reference only when the save succeeds. While it is
    /// null the render shows only the heading.
    /// </summary>
    private PosSettings? _s;
    /// <summary>Zapis albo odświeżka w toku; wtedy przyciski są nieklikalne.</summary>
    private bool _busy;
    /// <summary>Formularz różni się od zapisanego.</summary>
    private bool _dirty;
    /// <summary>Odświeżka katalogu w toku.</summary>
    private bool _refreshing;
    /// <summary>Wczytywanie list ze sklepu w toku.</summary>
    private bool _listsLoading;
    /// <summary>
    /// Picks the error or success toast style; ShowToast always sets it together with _toast.
    /// </summary>
    private bool _toastError;
    /// <summary>Komunikat pokazywany w dymku.</summary>
    private string? _toast;
    /// <summary>Wynik ostatniego odświeżenia katalogu.</summary>
    private PosCatalogSyncResult? _catalogResult;
    /// <summary>
    /// Order queue counts, read at start only when _kind is set and again after RetryNowAsync; null
    /// hides the summary row.
    /// </summary>
    private PosOmsOrdersSummary? _summary;
    /// <summary>Pola tekstowe zamówień do wyboru znacznika.</summary>
    private IReadOnlyDictionary<int, string>? _textFields;
    // Statusy ustawiane przy fiskalizacji zamówień ze sklepu; zamówienia z kasy nie mogą ich dostać.
    private int _successStatus;
    /// <summary>
    /// Both statuses are read once at start; StatusWarning compares the chosen order status with
    /// them, so a later change in the e-receipt settings is not seen until the component is created
    /// again.
    /// </summary>
    private int _errorStatus;

    /// <summary>
    /// Options fetched from the shop gateway, empty until LoadListsAsync runs. An empty list also
    /// serves as a not-loaded marker: OnSourceChanged checks _inventories and OnOrdersToggled
    /// checks _statuses before deciding to load.
    /// </summary>
    private IReadOnlyList<PosOmsOption> _inventories = Array.Empty<PosOmsOption>();
    private IReadOnlyList<PosOmsOption> _warehouses = Array.Empty<PosOmsOption>();
    private IReadOnlyList<PosOmsOption> _priceGroups = Array.Empty<PosOmsOption>();
    private IReadOnlyList<PosOmsOption> _statuses = Array.Empty<PosOmsOption>();
    /// <summary>
    /// Payment and delivery lists are drawn as dropdowns only for Sellasist; any other shop kind
    /// gets free-text inputs instead.
    /// </summary>
    private IReadOnlyList<PosOmsOption> _payments = Array.Empty<PosOmsOption>();
    private IReadOnlyList<PosOmsOption> _deliveries = Array.Empty<PosOmsOption>();
    #endregion

    #region Metody komponentu
    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With _available false, because a required service is missing, nothing of the section is
        // drawn; only the toast block below sits outside this check.
        if (_available)
        {
            // Sequence numbers are constant literals because Blazor's diff matches frames by them;
            // gaps between numbers are allowed, and loop bodies reuse the same numbers while
            // SetKey tells the items apart.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "kasa-oms");
            builder.AddAttribute(2, "id", "kasa-oms");
            builder.AddAttribute(3, "style", "margin-top: 1.5rem; border-top: 1px solid var(--global-palette7, #e5e7eb); padding-top: 1rem;");
            builder.AddMarkupContent(4, "<h5 style=\"color: var(--global-palette3); margin-bottom: 0.5rem;\">🛍\uFE0F Kasa i sklep internetowy</h5>");
            // Without a shop kind only the connection hint shows. When a kind is set, the first
            // render during the await in OnInitializedAsync has _s still null, so the else-if
            // branch draws nothing yet.
            if (_kind is null)
            {
                builder.AddMarkupContent(5, "<small id=\"kasa-oms-unavailable\" style=\"color: var(--global-palette6);\">"
                    + "Towary ze sklepu i zamówienia z kasy działają z Sellasist i Base. Najpierw połącz program ze sklepem w ustawieniach "
                    + "e-paragonu (wybór sklepu i klucz) i zapisz ustawienia.</small>");
            }
            else if (_s is not null)
            {
                // One grid holds every field, the summary and the buttons that follow.
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "form-grid");
                builder.AddAttribute(8, "style", "margin-top: 0;");

                // Źródło towarów
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "form-field");
                builder.AddAttribute(11, "style", "grid-column: 1 / -1;");
                builder.AddMarkupContent(12, "<label class=\"form-label-modern\" for=\"kasa-catalog-source\">Skąd kasa bierze towary</label>");
                builder.OpenElement(13, "select");
                builder.AddAttribute(14, "id", "kasa-catalog-source");
                builder.AddAttribute(15, "class", "modern-input");
                // The select's value is the enum as an int; OnSourceChanged parses that int back,
                // and text that fails to parse becomes None.
                builder.AddAttribute(16, "value", (int)_s.CatalogSource);
                builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSourceChanged));
                builder.AddAttribute(18, "disabled", _busy);
                builder.OpenElement(19, "option");
                builder.AddAttribute(20, "value", "0");
                builder.AddAttribute(21, "selected", _s.CatalogSource == PosCatalogSource.None);
                builder.AddContent(22, "Tylko towary dodane w kasie (i z pliku)");
                builder.CloseElement();
                builder.OpenElement(24, "option");
                // The shop option's value is the catalog source PosOmsKinds maps for the current
                // kind, so this single option serves whichever shop is connected.
                builder.AddAttribute(25, "value", (int)PosOmsKinds.CatalogSource(_kind.Value));
                // Marked selected for any source other than None, not only for a match with this
                // option's value.
                builder.AddAttribute(26, "selected", _s.CatalogSource != PosCatalogSource.None);
                builder.AddContent(27, "Ze sklepu ");
                builder.AddContent(28, Label);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(30, "<small style=\"color: var(--global-palette6); margin-top: 0.5rem;\">"
                    + "Program pobiera ze sklepu nazwy, ceny, stawki VAT, kody kreskowe i zdjęcia — sam, co pół godziny. "
                    + "Cenę albo nazwę zmienioną w kasie zostawia bez zmian. Towar usunięty w sklepie trafia do archiwum kasy.</small>");
                builder.CloseElement();

                // Katalog, magazyn i grupa cenowa Base
                if (_s.CatalogSource != PosCatalogSource.None && _kind == PosOmsKind.BaseLinker)
                {
                    // Catalog, warehouse and price group fields appear only for Base with the shop
                    // catalog switched on.
                    builder.OpenElement(31, "div");
                    builder.AddAttribute(32, "class", "form-field");
                    builder.AddMarkupContent(33, "<label class=\"form-label-modern\" for=\"kasa-bl-inventory\">Katalog Base</label>");
                    builder.OpenElement(34, "select");
                    builder.AddAttribute(35, "id", "kasa-bl-inventory");
                    builder.AddAttribute(36, "class", "modern-input");
                    // Unlike the other selects, this one writes the raw option text, so the blank
                    // option stores an empty string rather than null; WithSaved treats an empty
                    // string like nothing saved.
                    builder.AddAttribute(37, "value", _s.BaseLinkerInventoryId);
                    builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                    {
                        // Changing the catalog does not reload warehouses or price groups; those
                        // lists were fetched for the inventory id held when LoadListsAsync last
                        // ran, so the load button has to be pressed again to see the new catalog's
                        // lists.
                        _s.BaseLinkerInventoryId = e.Value?.ToString();
                        _dirty = true;
                    }));
                    builder.AddAttribute(39, "disabled", _busy);
                    builder.OpenElement(40, "option");
                    // A value attribute with no text gives this option an empty value; in the
                    // selects that go through Blank, choosing it stores null.
                    builder.AddAttribute(41, "value");
                    builder.AddContent(42, "— wybierz —");
                    builder.CloseElement();
                    // WithSaved keeps a saved id in the list even when the shop did not return it,
                    // for example before any lists are loaded: with an empty list and saved id 5
                    // the only extra option reads "5 (zapisane)", so the select does not fall back
                    // to the blank option.
                    foreach (var option in WithSaved(_inventories, _s.BaseLinkerInventoryId))
                    {
                        builder.OpenElement(43, "option");
                        builder.AddAttribute(44, "value", option.Id);
                        builder.AddAttribute(45, "selected", option.Id == _s.BaseLinkerInventoryId);
                        // Keys must be unique among sibling options; WithSaved appends the saved
                        // id only when no option already has it, so it never adds a duplicate.
                        builder.SetKey(option.Id);
                        builder.AddContent(46, option.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "form-field");
                    builder.AddMarkupContent(50, "<label class=\"form-label-modern\" for=\"kasa-bl-warehouse\">Magazyn (stany)</label>");
                    builder.OpenElement(51, "select");
                    builder.AddAttribute(52, "id", "kasa-bl-warehouse");
                    builder.AddAttribute(53, "class", "modern-input");
                    // An empty value here means all warehouses together, matching the blank option
                    // below.
                    builder.AddAttribute(54, "value", _s.BaseLinkerWarehouseId ?? "");
                    builder.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                    {
                        // Blank trims the text and turns empty or whitespace into null, so
                        // choosing the blank option clears the warehouse.
                        _s.BaseLinkerWarehouseId = Blank(e.Value);
                        _dirty = true;
                    }));
                    builder.AddAttribute(56, "disabled", _busy);
                    builder.OpenElement(57, "option");
                    builder.AddAttribute(58, "value");
                    builder.AddContent(59, "Wszystkie magazyny razem");
                    builder.CloseElement();
                    foreach (var option in WithSaved(_warehouses, _s.BaseLinkerWarehouseId))
                    {
                        builder.OpenElement(60, "option");
                        builder.AddAttribute(61, "value", option.Id);
                        builder.AddAttribute(62, "selected", option.Id == _s.BaseLinkerWarehouseId);
                        builder.SetKey(option.Id);
                        builder.AddContent(63, option.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(65, "div");
                    builder.AddAttribute(66, "class", "form-field");
                    builder.AddMarkupContent(67, "<label class=\"form-label-modern\" for=\"kasa-bl-prices\">Grupa cenowa</label>");
                    builder.OpenElement(68, "select");
                    builder.AddAttribute(69, "id", "kasa-bl-prices");
                    builder.AddAttribute(70, "class", "modern-input");
                    // An empty value means the default price group, matching the blank option.
                    builder.AddAttribute(71, "value", _s.BaseLinkerPriceGroupId ?? "");
                    builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                    {
                        _s.BaseLinkerPriceGroupId = Blank(e.Value);
                        _dirty = true;
                    }));
                    builder.AddAttribute(73, "disabled", _busy);
                    builder.OpenElement(74, "option");
                    builder.AddAttribute(75, "value");
                    builder.AddContent(76, "Domyślna");
                    builder.CloseElement();
                    foreach (var option in WithSaved(_priceGroups, _s.BaseLinkerPriceGroupId))
                    {
                        builder.OpenElement(77, "option");
                        builder.AddAttribute(78, "value", option.Id);
                        builder.AddAttribute(79, "selected", option.Id == _s.BaseLinkerPriceGroupId);
                        builder.SetKey(option.Id);
                        builder.AddContent(80, option.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Odświeżenie katalogu i zdjęć
                if (_s.CatalogSource != PosCatalogSource.None)
                {
                    // Refreshing works from saved settings, so a dirty form, a save or load in
                    // progress, a refresh started here, or a sync already running in CatalogSync
                    // disables both buttons. IsRunning is only read while rendering, so the
                    // buttons follow it on the next render, not the moment it changes.
                    var refreshDisabled = _busy || _dirty || _refreshing || CatalogSync.IsRunning;
                    builder.OpenElement(81, "div");
                    builder.AddAttribute(82, "class", "form-field");
                    builder.AddAttribute(83, "style", "grid-column: 1 / -1;");
                    builder.OpenElement(84, "button");
                    builder.AddAttribute(85, "type", "button");
                    builder.AddAttribute(86, "id", "kasa-catalog-refresh");
                    builder.AddAttribute(87, "class", "modern-btn btn-gradient-info");
                    builder.AddAttribute(88, "style", "align-self: flex-start;");
                    builder.AddAttribute(89, "disabled", refreshDisabled);
                    // false refreshes goods and lets only missing images download; true also asks
                    // for stored images to be fetched again.
                    builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RefreshCatalogAsync(false)));
                    builder.AddContent(91, _refreshing ? "Pobieram towary i zdjęcia…" : "Odśwież katalog");
                    builder.CloseElement();
                    builder.OpenElement(93, "button");
                    builder.AddAttribute(94, "type", "button");
                    builder.AddAttribute(95, "id", "kasa-images-refresh");
                    builder.AddAttribute(96, "class", "modern-btn btn-gradient-secondary");
                    builder.AddAttribute(97, "style", "align-self: flex-start;");
                    builder.AddAttribute(98, "disabled", refreshDisabled);
                    builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RefreshCatalogAsync(true)));
                    builder.AddContent(100, "Pobierz zdjęcia ponownie");
                    builder.CloseElement();
                    builder.AddMarkupContent(102, "<small style=\"color: var(--global-palette6);\">Brakujące zdjęcia pobierają się w tle po odświeżeniu katalogu; zapisane zdjęcia zmienia tylko ponowne pobranie.</small>");
                    // Child component that follows the background image download; its Completed
                    // result goes to OnCatalogCompleted, and because the callback is bound to this
                    // component the section re-renders afterwards.
                    builder.OpenComponent<KasaImageProgress>(103);
                    builder.AddComponentParameter(104, "Completed", EventCallback.Factory.Create<PosCatalogSyncResult>(this, OnCatalogCompleted));
                    builder.CloseComponent();
                    if (_dirty)
                    {
                        // Matches refreshDisabled above: while _dirty is set the buttons are
                        // disabled and this hint explains why.
                        builder.AddMarkupContent(105, "<small style=\"color: var(--global-palette6); margin-top: 0.5rem;\">Najpierw zapisz zmiany — potem odśwież katalog.</small>");
                    }
                    // Shows the last result, which may come from a refresh started here, from the
                    // background image run, or from CatalogSync.LastResult read at start.
                    if (_catalogResult is { } result)
                    {
                        builder.OpenElement(106, "span");
                        builder.AddAttribute(107, "id", "kasa-catalog-result");
                        builder.AddAttribute(108, "style", "font-weight: 600; margin-top: 0.5rem; color: "
                            + (result.Ok ? "var(--global-palette1)" : "var(--global-palette5, #c0392b)") + ";");
                        builder.AddContent(109, result.Ok ? "✓ " : "⚠ ");
                        builder.AddContent(110, result.Summary);
                        builder.CloseElement();
                        // Problems lists goods the sync did not add; they are drawn collapsed
                        // inside details with their count in the summary line.
                        if (result.Problems.Count > 0)
                        {
                            builder.OpenElement(111, "details");
                            builder.AddAttribute(112, "style", "margin-top: 0.25rem;");
                            builder.OpenElement(113, "summary");
                            builder.AddAttribute(114, "style", "cursor: pointer; color: var(--global-palette6);");
                            builder.AddContent(115, "Pokaż towary, których nie dodano (");
                            builder.AddContent(116, result.Problems.Count);
                            builder.AddContent(117, ")");
                            builder.CloseElement();
                            builder.OpenElement(119, "ul");
                            builder.AddAttribute(120, "id", "kasa-catalog-problems");
                            builder.AddAttribute(121, "style", "margin: 0.5rem 0 0 1rem; color: var(--global-palette6);");
                            foreach (var problem in result.Problems)
                            {
                                builder.OpenElement(122, "li");
                                builder.AddContent(123, problem);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }

                // Wysyłka zamówień z kasy
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "form-field");
                builder.AddAttribute(126, "style", "grid-column: 1 / -1;");
                builder.AddMarkupContent(127, "<label class=\"form-label-modern\" for=\"kasa-oms-orders\">Zamówienia z kasy w sklepie</label>");
                builder.OpenElement(128, "label");
                builder.AddAttribute(129, "class", "toggle-switch");
                builder.OpenElement(130, "input");
                builder.AddAttribute(131, "id", "kasa-oms-orders");
                builder.AddAttribute(132, "type", "checkbox");
                // Checked state comes straight from _s, so the toggle shows the unsaved choice
                // until the form is saved or reloaded.
                builder.AddAttribute(133, "checked", _s.OmsOrdersEnabled);
                builder.AddAttribute(134, "disabled", _busy);
                // OnOrdersToggled may load the shop lists the first time sending is switched on.
                builder.AddAttribute(135, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnOrdersToggled));
                builder.CloseElement();
                builder.AddMarkupContent(136, "<span class=\"toggle-slider\"></span>");
                builder.CloseElement();
                builder.OpenElement(138, "span");
                builder.AddAttribute(139, "style", "font-weight: 600; color: "
                    + (_s.OmsOrdersEnabled ? "var(--global-palette1)" : "var(--global-palette6)") + "; margin-top: 0.5rem;");
                builder.AddContent(140, _s.OmsOrdersEnabled
                    ? "✓ Każda sprzedaż w kasie trafia do " + Label + " jako zamówienie"
                    : "○ Sprzedaż w kasie zostaje tylko w programie");
                builder.CloseElement();
                builder.AddMarkupContent(142, "<small style=\"color: var(--global-palette6); margin-top: 0.5rem;\">"
                    + "Najpierw kasa wystawia paragon (papierowy albo e-paragon), potem program zakłada zamówienie w sklepie — także gdy "
                    + "internet wróci później. Stany magazynowe w sklepie zmniejszą się same. <strong>Program nie wystawi do takiego "
                    + "zamówienia drugiego paragonu</strong> — rozpozna je po znaczniku kasy i oznaczy numerem paragonu z kasy.</small>");
                builder.CloseElement();

                // Status, payment and delivery are asked for only while sending is on; their
                // values stay in _s when it is turned off.
                if (_s.OmsOrdersEnabled)
                {
                    // Status zamówień z kasy
                    builder.OpenElement(143, "div");
                    builder.AddAttribute(144, "class", "form-field");
                    builder.AddMarkupContent(145, "<label class=\"form-label-modern\" for=\"kasa-oms-status\">Status zamówień z kasy</label>");
                    builder.OpenElement(146, "select");
                    builder.AddAttribute(147, "id", "kasa-oms-status");
                    builder.AddAttribute(148, "class", "modern-input");
                    builder.AddAttribute(149, "value", _s.OmsOrderStatusId ?? "");
                    builder.AddAttribute(150, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                    {
                        _s.OmsOrderStatusId = Blank(e.Value);
                        _dirty = true;
                    }));
                    builder.AddAttribute(151, "disabled", _busy);
                    builder.OpenElement(152, "option");
                    builder.AddAttribute(153, "value");
                    builder.AddContent(154, "— wybierz —");
                    builder.CloseElement();
                    // The status list comes from LoadListsAsync; before that, only the blank
                    // option and any saved id appear.
                    foreach (var option in WithSaved(_statuses, _s.OmsOrderStatusId))
                    {
                        builder.OpenElement(155, "option");
                        builder.AddAttribute(156, "value", option.Id);
                        builder.AddAttribute(157, "selected", option.Id == _s.OmsOrderStatusId);
                        builder.SetKey(option.Id);
                        builder.AddContent(158, option.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.OpenElement(160, "small");
                    builder.AddAttribute(161, "style", "color: var(--global-palette6); margin-top: 0.5rem;");
                    builder.AddContent(162, "Wybierz osobny status, np. „Sprzedaż w kasie”. W ");
                    builder.AddContent(163, Label);
                    builder.AddContent(164, " ten status nie może automatycznie wystawiać paragonu.");
                    builder.CloseElement();
                    // StatusWarning is read here for display and again in SaveAsync, where the
                    // same text blocks the save.
                    var warning = StatusWarning;
                    if (warning is not null)
                    {
                        builder.OpenElement(165, "small");
                        builder.AddAttribute(166, "id", "kasa-oms-status-warning");
                        builder.AddAttribute(167, "style", "color: var(--global-palette5, #c0392b); font-weight: 600; margin-top: 0.25rem;");
                        builder.AddContent(168, "⚠ ");
                        builder.AddContent(169, warning);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // Forma płatności
                    builder.OpenElement(170, "div");
                    builder.AddAttribute(171, "class", "form-field");
                    builder.AddMarkupContent(172, "<label class=\"form-label-modern\" for=\"kasa-oms-payment\">Forma płatności w zamówieniu</label>");
                    // Sellasist gets dropdowns from the loaded lists; other kinds get free text,
                    // stored through Blank so an empty box becomes null.
                    if (_kind == PosOmsKind.Sellasist)
                    {
                        builder.OpenElement(173, "select");
                        builder.AddAttribute(174, "id", "kasa-oms-payment");
                        builder.AddAttribute(175, "class", "modern-input");
                        builder.AddAttribute(176, "value", _s.OmsOrderPaymentMethod ?? "");
                        builder.AddAttribute(177, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                        {
                            _s.OmsOrderPaymentMethod = Blank(e.Value);
                            _dirty = true;
                        }));
                        builder.AddAttribute(178, "disabled", _busy);
                        builder.OpenElement(179, "option");
                        builder.AddAttribute(180, "value");
                        builder.AddContent(181, "Bez formy płatności");
                        builder.CloseElement();
                        foreach (var option in WithSaved(_payments, _s.OmsOrderPaymentMethod))
                        {
                            builder.OpenElement(182, "option");
                            builder.AddAttribute(183, "value", option.Id);
                            builder.AddAttribute(184, "selected", option.Id == _s.OmsOrderPaymentMethod);
                            builder.SetKey(option.Id);
                            builder.AddContent(185, option.Name);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        // Free text is stored as typed, only trimmed; the placeholder is a hint
                        // and is not saved when the box is left empty.
                        builder.OpenElement(186, "input");
                        builder.AddAttribute(187, "id", "kasa-oms-payment");
                        builder.AddAttribute(188, "type", "text");
                        builder.AddAttribute(189, "class", "modern-input");
                        builder.AddAttribute(190, "placeholder", "Kasa");
                        builder.AddAttribute(191, "value", _s.OmsOrderPaymentMethod);
                        builder.AddAttribute(192, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                        {
                            _s.OmsOrderPaymentMethod = Blank(e.Value);
                            _dirty = true;
                        }));
                        builder.AddAttribute(193, "disabled", _busy);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // Sposób dostawy
                    builder.OpenElement(194, "div");
                    builder.AddAttribute(195, "class", "form-field");
                    builder.AddMarkupContent(196, "<label class=\"form-label-modern\" for=\"kasa-oms-delivery\">Sposób dostawy w zamówieniu</label>");
                    if (_kind == PosOmsKind.Sellasist)
                    {
                        builder.OpenElement(197, "select");
                        builder.AddAttribute(198, "id", "kasa-oms-delivery");
                        builder.AddAttribute(199, "class", "modern-input");
                        builder.AddAttribute(200, "value", _s.OmsOrderDeliveryMethod ?? "");
                        builder.AddAttribute(201, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                        {
                            _s.OmsOrderDeliveryMethod = Blank(e.Value);
                            _dirty = true;
                        }));
                        builder.AddAttribute(202, "disabled", _busy);
                        builder.OpenElement(203, "option");
                        builder.AddAttribute(204, "value");
                        builder.AddContent(205, "Bez sposobu dostawy");
                        builder.CloseElement();
                        foreach (var option in WithSaved(_deliveries, _s.OmsOrderDeliveryMethod))
                        {
                            builder.OpenElement(206, "option");
                            builder.AddAttribute(207, "value", option.Id);
                            builder.AddAttribute(208, "selected", option.Id == _s.OmsOrderDeliveryMethod);
                            builder.SetKey(option.Id);
                            builder.AddContent(209, option.Name);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(210, "input");
                        builder.AddAttribute(211, "id", "kasa-oms-delivery");
                        builder.AddAttribute(212, "type", "text");
                        builder.AddAttribute(213, "class", "modern-input");
                        builder.AddAttribute(214, "placeholder", "Odbiór osobisty");
                        builder.AddAttribute(215, "value", _s.OmsOrderDeliveryMethod);
                        builder.AddAttribute(216, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                        {
                            _s.OmsOrderDeliveryMethod = Blank(e.Value);
                            _dirty = true;
                        }));
                        builder.AddAttribute(217, "disabled", _busy);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Pole na znacznik kasy
                builder.OpenElement(218, "div");
                builder.AddAttribute(219, "class", "form-field");
                builder.AddMarkupContent(220, "<label class=\"form-label-modern\" for=\"kasa-oms-marker\">Pole na znacznik kasy</label>");
                // OmsFieldSelect receives only the text fields loaded in LoadListsAsync; before
                // that load _textFields is null.
                builder.OpenComponent<OmsFieldSelect>(221);
                builder.AddComponentParameter(222, "Id", "kasa-oms-marker");
                // The shown value comes from MarkerFieldId, and ValueChanged hands the newly
                // picked numeric id to OnMarkerChanged.
                builder.AddComponentParameter(223, "Value", _s.MarkerFieldId);
                builder.AddComponentParameter(224, "ValueChanged", EventCallback.Factory.Create<int>(this, OnMarkerChanged));
                builder.AddComponentParameter(225, "Fields", _textFields);
                builder.AddComponentParameter(226, "Placeholder", "— bez znacznika —");
                builder.AddComponentParameter(227, "Disabled", _busy);
                builder.CloseComponent();
                builder.AddMarkupContent(229, "<small style=\"color: var(--global-palette6); margin-top: 0.5rem;\">"
                    + "Pole tekstowe zamówienia, w które kasa wpisuje „ABKASA” i numer paragonu. Przed wydrukiem paragonu do zamówienia "
                    + "ze sklepu program sprawdza to pole i pomija zamówienia z kasy. Jeśli zamówienia ze sklepu drukuje też inny "
                    + "komputer, wybierz tam to samo pole.</small>");
                builder.CloseElement();

                // Podsumowanie kolejki zamówień
                var summary = _summary;
                // Drawn only when the queue has any order. Example: Created 5, Waiting 1, Failed
                // 2, Unknown 0 shows "W sklepie: 5 · czeka: 3 · do sprawdzenia: 0", with waiting
                // and failed merged into one count.
                if (summary is not null && summary.Created + summary.Waiting + summary.Unknown + summary.Failed > 0)
                {
                    builder.OpenElement(230, "div");
                    builder.AddAttribute(231, "class", "form-field");
                    builder.AddAttribute(232, "style", "grid-column: 1 / -1;");
                    builder.OpenElement(233, "span");
                    builder.AddAttribute(234, "id", "kasa-oms-summary");
                    builder.AddAttribute(235, "style", "font-weight: 600;");
                    builder.AddContent(236, "W sklepie: ");
                    builder.AddContent(237, summary.Created);
                    builder.AddContent(238, " · czeka: ");
                    builder.AddContent(239, summary.Waiting + summary.Failed);
                    builder.AddContent(240, " · do sprawdzenia: ");
                    builder.AddContent(241, summary.Unknown);
                    builder.CloseElement();
                    // Comparing Created with the full total amounts to asking whether any order is
                    // waiting, failed or unknown; in the example above 3 are, so the last error
                    // and the retry button appear. With every order created, a stored LastError
                    // stays hidden.
                    if (summary.LastError is not null
                        && summary.Created < summary.Created + summary.Waiting + summary.Failed + summary.Unknown)
                    {
                        builder.OpenElement(242, "small");
                        builder.AddAttribute(243, "style", "color: var(--global-palette6); margin-top: 0.25rem;");
                        builder.AddContent(244, "Ostatni problem: ");
                        builder.AddContent(245, summary.LastError);
                        builder.CloseElement();
                        builder.OpenElement(247, "button");
                        builder.AddAttribute(248, "type", "button");
                        builder.AddAttribute(249, "id", "kasa-oms-retry");
                        builder.AddAttribute(250, "class", "modern-btn btn-gradient-secondary");
                        builder.AddAttribute(251, "style", "align-self: flex-start; margin-top: 0.5rem;");
                        builder.AddAttribute(252, "disabled", _busy);
                        // RetryNowAsync raises _busy, which disables this button and the form
                        // while the queue runs.
                        builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryNowAsync));
                        builder.AddContent(254, "Ponów teraz");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Przyciski zapisu i wczytania list
                builder.OpenElement(255, "div");
                builder.AddAttribute(256, "class", "form-field");
                builder.AddAttribute(257, "style", "grid-column: 1 / -1; flex-direction: row; gap: 0.5rem; flex-wrap: wrap;");
                builder.OpenElement(258, "button");
                builder.AddAttribute(259, "type", "button");
                builder.AddAttribute(260, "id", "kasa-oms-save");
                builder.AddAttribute(261, "class", "modern-btn btn-gradient-success");
                // Save is enabled only with unsaved changes and nothing in progress; loading lists
                // does not set _dirty, so it alone never enables saving.
                builder.AddAttribute(262, "disabled", _busy || !_dirty);
                builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                builder.AddContent(264, "Zapisz ustawienia sklepu w kasie");
                builder.CloseElement();
                builder.OpenElement(266, "button");
                builder.AddAttribute(267, "type", "button");
                builder.AddAttribute(268, "id", "kasa-oms-load");
                builder.AddAttribute(269, "class", "modern-btn btn-gradient-secondary");
                builder.AddAttribute(270, "disabled", _busy);
                builder.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadListsAsync));
                // LoadListsAsync raises _busy too, so this button is disabled while its own load
                // runs.
                builder.AddContent(272, _listsLoading ? "Wczytuję listy ze sklepu…" : "Wczytaj listy ze sklepu");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The toast is drawn outside the section markup and stays until its close button clears
        // _toast; no timer removes it.
        if (!string.IsNullOrEmpty(_toast))
        {
            builder.OpenElement(273, "div");
            builder.AddAttribute(274, "class", "toast-notification " + (_toastError ? "toast-error" : "toast-success"));
            builder.OpenElement(275, "div");
            builder.AddAttribute(276, "class", "toast-content");
            builder.OpenElement(277, "span");
            builder.AddContent(278, _toast);
            builder.CloseElement();
            builder.OpenElement(280, "button");
            builder.AddAttribute(281, "type", "button");
            builder.AddAttribute(282, "class", "toast-close-btn");
            builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _toast = null; }));
            builder.AddContent(284, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <inheritdoc/>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // GetService returns null for an unregistered service, so the logger and clock simply
            // keep their defaults.
            Log = Services.GetService<ILogger<KasaOmsSettingsSection>>() ?? Log;
            Time = Services.GetService<TimeProvider>() ?? Time;
            // GetRequiredService throws InvalidOperationException when a service is not
            // registered, and that is the only exception this catch handles; the order of these
            // lines does not matter for the outcome.
            SettingsResolver = Services.GetRequiredService<FiscalSettingsResolver>();
            PosSettingsService = Services.GetRequiredService<PosSettingsService>();
            CatalogSync = Services.GetRequiredService<PosCatalogSyncService>();
            OmsOrders = Services.GetRequiredService<PosOmsOrderService>();
            GatewayFactory = Services.GetRequiredService<IPosOmsGatewayFactory>();
            OmsFields = Services.GetRequiredService<OmsFieldService>();
        }
        catch (InvalidOperationException ex)
        {
            // Brak którejś usługi w tym programie – sekcja się nie wyświetla.
            Log.LogDebug(ex, "Kasa|Sekcja „Kasa i sklep internetowy” niedostępna w tym programie");
            // _available stays false, so the render draws nothing and none of the handlers are
            // wired.
            return;
        }

        _available = true;
        // Read synchronously before any await, so the shop kind and fiscal statuses are set before
        // the first render.
        var settings = SettingsResolver.GetFiscalUserSettings(false);
        _kind = PosOmsKinds.FromSettings(settings);
        _successStatus = settings.SuccessStatus;
        _errorStatus = settings.ErrorStatus;
        // First await: Blazor renders once here with _s still null, showing only the heading or
        // the connection hint.
        _s = await PosSettingsService.GetAsync(_cts.Token);
        // The service keeps its last result, so a sync that finished before this section opened is
        // still shown.
        _catalogResult = CatalogSync.LastResult;
        if (_kind is not null)
        {
            // Without a shop kind the summary is not needed, since it is drawn only in the branch
            // that requires _kind.
            _summary = await OmsOrders.GetSummaryAsync(_cts.Token);
        }
    }

    /// <summary>Wartość pustego pola tekstowego: puste trafia do ustawień jako „brak”, nie jako pusty napis.</summary>
    private static string? Blank(object? value) =>
        string.IsNullOrWhiteSpace(value?.ToString()) ? null : value!.ToString()!.Trim();

    /// <summary>Listę zwrócona przez sklep, a przed nią poprzednia wartość, gdy spadła z listy, aby nie zgubić ustawienia.</summary>
    private static IEnumerable<PosOmsOption> WithSaved(IReadOnlyList<PosOmsOption> list, string? saved)
        => !string.IsNullOrWhiteSpace(saved) && !list.Any(o => o.Id == saved)
            ? list.Append(new PosOmsOption(saved!, saved + " (zapisane)"))
            : list;

    /// <summary>Przełączenie źródła katalogu.</summary>
    private async Task OnSourceChanged(ChangeEventArgs e)
    {
        // A missing or unparsable value falls back to None, so bad input switches the shop catalog
        // off rather than throwing.
        _s!.CatalogSource = int.TryParse(e.Value?.ToString(), out var v) ? (PosCatalogSource)v : PosCatalogSource.None;
        _dirty = true;
        // Przy pierwszym włączeniu katalogu z bazy Base lista magazynów i cenników jest od razu pod ręką.
        if (_s.CatalogSource == PosCatalogSource.BaseLinker && _inventories.Count == 0)
        {
            // Awaited inside the change handler, so the lists arrive before the handler completes;
            // Blazor renders at the first await and again at the end.
            await LoadListsAsync();
        }
    }

    /// <summary>Przełączenie wysyłki zamówień.</summary>
    private async Task OnOrdersToggled(ChangeEventArgs e)
    {
        // Checkbox change events carry a bool; any other value counts as off.
        _s!.OmsOrdersEnabled = e.Value is bool b && b;
        _dirty = true;
        // Loads once, the first time sending is switched on while the status list is still empty.
        if (_s.OmsOrdersEnabled && _statuses.Count == 0)
        {
            await LoadListsAsync();
        }
    }

    /// <summary>Wybór znacznika kasy; wybór bez pola czyści znacznik.</summary>
    private void OnMarkerChanged(int id)
    {
        // Example: field id 7 is stored as "7", formatted with the invariant culture; 0 or a
        // negative id from the placeholder clears the setting to null.
        _s!.OmsOrderMarkerField = id > 0
            ? id.ToString(CultureInfo.InvariantCulture)
            : null;
        _dirty = true;
    }

    /// <summary>Wczytanie list statusów, płatności i wysyłek ze sklepu.</summary>
    private async Task LoadListsAsync()
    {
        // Settings and gateway are read afresh on every load, so a key or shop changed in the
        // e-receipt settings is used without recreating the section. A null gateway or null _s
        // returns quietly with no toast.
        var settings = SettingsResolver.GetFiscalUserSettings(false);
        var gateway = GatewayFactory.Create(settings);
        if (gateway is null || _s is null)
        {
            return;
        }
        // Both flags go up and StateHasChanged renders now, so the loading label and disabled
        // controls show before the first request.
        _listsLoading = _busy = true;
        StateHasChanged();
        try
        {
            // Requests run one after another; if one throws, the lists fetched before it keep
            // their new values and the later ones keep their old ones.
            _statuses = await gateway.GetStatusesAsync(_cts.Token);
            _payments = await gateway.GetPaymentMethodsAsync(_cts.Token);
            _deliveries = await gateway.GetDeliveryMethodsAsync(_cts.Token);
            // Catalog lists are fetched only for Base, judged by the gateway's own kind rather
            // than _kind.
            if (gateway.Kind == PosOmsKind.BaseLinker)
            {
                _inventories = await gateway.GetInventoriesAsync(_cts.Token);
                // Warehouses and price groups depend on the inventory id currently in _s,
                // including an unsaved choice.
                _warehouses = await gateway.GetWarehousesAsync(_s.BaseLinkerInventoryId, _cts.Token);
                _priceGroups = await gateway.GetPriceGroupsAsync(_s.BaseLinkerInventoryId, _cts.Token);
            }
            // Only fields of type text are offered for the marker; ToDictionary throws on a
            // repeated id, which the catch below reports as a failed load.
            var fields = await OmsFields.ReadAsync(settings, _cts.Token);
            _textFields = fields.Where(f => f.Type == "text")
                .ToDictionary(f => f.Id, f => f.Name);
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            // The filter lets exceptions pass uncaught once Dispose has cancelled the token, so a
            // closed section shows no toast.
            Log.LogWarning(ex, "Kasa|Nie wczytano list ze sklepu do ustawień kasy");
            ShowToast("Nie udało się wczytać list ze sklepu — sprawdź połączenie i klucz w ustawieniach e-paragonu.", error: true);
        }
        finally
        {
            // Reset in finally so the form unlocks after success and failure alike.
            _listsLoading = _busy = false;
        }
    }

    /// <summary>Walidacja, zachowanie daty startu i zapis ustawień kasy.</summary>
    private async Task SaveAsync()
    {
        // Without loaded settings there is nothing to save.
        if (_s is null)
        {
            return;
        }
        // The fiscal-status clash is reported before the settings' own ValidateOms message, and
        // either one stops the save before anything is read or written.
        var warning = StatusWarning;
        if (warning is not null)
        {
            ShowToast(warning, error: true);
            return;
        }
        if (_s.ValidateOms() is { } barrier)
        {
            ShowToast(barrier, error: true);
            return;
        }
        _busy = true;
        try
        {
            // Saved settings are read again to learn whether sending was on before this save; _s
            // cannot tell, because the toggle has already changed it.
            var current = await PosSettingsService.GetAsync(_cts.Token);
            // Work happens on a clone so a failed save leaves _s, including its start date,
            // untouched.
            var next = _s.Clone();
            // Data startu ustala się przy włączeniu wysyłki (albo gdy jej brak), aby nie wysyłać sprzedaży sprzed włączenia.
            if (next.OmsOrdersEnabled && (!current.OmsOrdersEnabled || next.OmsOrdersFromUtc is null))
            {
                // Example: saved settings have sending off and the form turns it on, so the start
                // becomes the current UTC time. With sending already saved as on and a date
                // present, the date is kept; turning sending off never changes it.
                next.OmsOrdersFromUtc = Time.GetUtcNow().UtcDateTime;
            }
            // A rejected save comes back as a message string; null means success.
            var result = await PosSettingsService.SaveAsync(next, _cts.Token);
            if (result is not null)
            {
                ShowToast(result, error: true);
                return;
            }
            // Only now does the form take the clone, so the stamped start date is carried into
            // later saves.
            _s = next;
            _dirty = false;
            ShowToast("Zapisano ustawienia sklepu w kasie.");
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            Log.LogWarning(ex, "Kasa|Zapis ustawień sklepu w kasie nie powiódł się");
            // The exception message is shown to the user as is, after the fixed prefix.
            ShowToast("Nie udało się zapisać ustawień: " + ex.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Ręczne odświeżenie katalogu: nowe i zmienione towary oraz okolicznościowe ponowne pobranie zdjęć.</summary>
    private async Task RefreshCatalogAsync(bool forceImages)
    {
        // _refreshing, not _busy, marks this run; it disables the refresh buttons and changes
        // their label, and StateHasChanged shows that before the long await.
        _refreshing = true;
        StateHasChanged();
        try
        {
            // The result is kept for the status line, and its summary also goes to the toast, in
            // the error style when Ok is false.
            _catalogResult = await CatalogSync.RefreshAsync(forceImages, _cts.Token);
            ShowToast(_catalogResult.Summary, error: !_catalogResult.Ok);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            // Once Dispose has cancelled the token, cancellation ends quietly above and other
            // exceptions are not caught here.
            Log.LogWarning(ex, "Kasa|Odświeżenie katalogu ze sklepu nie powiodło się");
            ShowToast("Nie udało się pobrać towarów: " + ex.Message, error: true);
        }
        finally
        {
            // Reset in finally so both refresh buttons become usable again whatever happened.
            _refreshing = false;
        }
    }

    /// <summary>Wynik pobierania zdjęć w tle zastępuje wynik katalogu.</summary>
    private void OnCatalogCompleted(PosCatalogSyncResult result) => _catalogResult = result;

    /// <summary>Ręczne ponowienie zamówień z kolejki.</summary>
    private async Task RetryNowAsync()
    {
        // _busy disables the retry button and the rest of the form while the queue runs.
        _busy = true;
        try
        {
            // Two queue calls run in this order, then the summary is read again so the counts
            // shown reflect the run just made.
            await OmsOrders.RetryNowAsync(_cts.Token);
            await OmsOrders.RunOnceAsync(_cts.Token);
            _summary = await OmsOrders.GetSummaryAsync(_cts.Token);
            ShowToast("Ponowiono wysyłkę zamówień z kasy.");
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            Log.LogWarning(ex, "Kasa|Ponowienie zamówień z kasy nie powiodło się");
            ShowToast("Nie udało się ponowić: " + ex.Message, error: true);
        }
        finally
        {
            // Reset in finally, so a failed retry still unlocks the form.
            _busy = false;
        }
    }

    /// <summary>Nazwa źródła zamówień do tekstów informacyjnych.</summary>
    private string Label => _kind is { } kind ? PosOmsKinds.Label(kind) : "";

    /// <summary>Ostrzeżenie, gdy wybrany status zamówień z kasy to jeden ze statusów ustawianych przy fiskalizacji.</summary>
    private string? StatusWarning
    {
        get
        {
            // Only positive numeric ids are compared. Example: with SuccessStatus 12 and the order
            // status "12" the warning appears; "0", a non-numeric id or an empty choice never
            // warns, so a zero default status never matches.
            var text = _s?.OmsOrderStatusId;
            return !string.IsNullOrEmpty(text) && int.TryParse(text, out var id) && id > 0
                && (id == _successStatus || id == _errorStatus)
                ? "Ten status program ustawia już przy fiskalizacji zamówień ze sklepu — wybierz inny."
                : null;
        }
    }

    /// <summary>Pokazuje komunikat w dymku.</summary>
    private void ShowToast(string text, bool error = false) { _toast = text; _toastError = error; }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Cancel only once, then dispose; pending calls holding the token see the cancellation,
        // and the catch filters above then stop reporting their failures.
        if (!_cts.IsCancellationRequested)
        {
            _cts.Cancel();
        }
        _cts.Dispose();
    }
    #endregion
}
