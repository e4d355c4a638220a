/*
 * Builds the manager-mode home page as a hand-written render tree: a greeting, a link with today's
 * sales, one tile per navigation entry after the first, and two exit buttons. On initialization it
 * loads today's shift report and summaries from the catalog, category, modifier, discount, user,
 * settings and import services into TileHints, which replace tile hints where a value exists.
 * After the first render it re-reads the stored device settings to refresh the run-as-kasa flag,
 * which decides which buttons the exit modal shows. The modal calls ExitAsync, which may switch
 * that setting off, leaves kiosk mode, writes an audit entry, locks the session and navigates to
 * the root. One CancellationTokenSource, cancelled on disposal, is shared by every load and the
 * exit flow.
 */
using FenteBex.MAUI.Shared.Components.KasaManager;
using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Pages.Kasa.Kierownik;

/// <summary>
/// Strona główna trybu kierownika: dzisiejsza sprzedaż, kafle wejść i osobne
/// wyjście do pełnego programu lub z trybu kasy — wyjście z kasy idzie przez
/// modal z potwierdzeniem.
/// </summary>
[Route("/kasa/kierownik")]
[Layout(typeof(KasaManagerLayout))]
public class ManagerHome : ComponentBase, IDisposable
{
    [Inject] private ILogger<ManagerHome> Log { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IKioskMode Kiosk { get; set; } = default!;
    [Inject] private IPosDeviceSettings Device { get; set; } = default!;
    [Inject] private PosAuditService Audit { get; set; } = default!;
    [Inject] private PosShiftReportService Report { get; set; } = default!;
    [Inject] private PosImportService Import { get; set; } = default!;
    [Inject] private PosSettingsService PosSettings { get; set; } = default!;
    [Inject] private PosUserService Users { get; set; } = default!;
    [Inject] private PosDiscountPresetService Discounts { get; set; } = default!;
    [Inject] private PosModifierService Modifiers { get; set; } = default!;
    [Inject] private PosCategoryService Categories { get; set; } = default!;
    [Inject] private PosCatalogService Catalog { get; set; } = default!;
    [Inject] private PosManagerSession Session { get; set; } = default!;

    /// <summary>
    /// Shared by OnInitializedAsync, OnAfterRenderAsync and ExitAsync; Dispose cancels it so
    /// pending awaits stop once the page is gone.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Stays null until the report loads, and stays null if that load fails, so the today link
    /// keeps its loading text.
    /// </summary>
    private PosShiftReport? _report;

    /// <summary>Podpowiedzi kafli według adresu; brak wpisu zostawia domyślną podpowiedź kafla.</summary>
    private Dictionary<string, string?> TileHints { get; } = new();

    /// <summary>
    /// Set by the exit button and cleared by Cancel or the modal's OnClose; while true the
    /// confirmation modal is rendered.
    /// </summary>
    private bool _confirmExit;
    /// <summary>
    /// True while ExitAsync runs; every modal footer button binds its disabled attribute to it so
    /// an exit cannot be started twice.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Starts from the in-memory Device.Current and may be corrected after the first render from
    /// the stored settings.
    /// </summary>
    private bool _runAsKasa;
    /// <summary>
    /// Shown in the modal after a failed exit and reset at the start of each new attempt.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Sequence numbers are fixed literals, and each branch uses its own range, so the renderer can
    /// match elements between renders even when branches switch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Tryb kierownika - AB eParagon")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "km-page km-home");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "km-home-hello");

        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "km-title");
        // A null ManagerName falls back to the generic title instead of a greeting.
        builder.AddContent(9, Session.ManagerName is { } name ? "Dzień dobry, " + name : "Tryb kierownika");
        builder.CloseElement();

        builder.OpenElement(10, "a");
        builder.AddAttribute(11, "class", "km-today");
        builder.AddAttribute(12, "href", "kasa/kierownik/raport");
        builder.AddAttribute(13, "id", "km-today");
        // Three states: report not loaded yet, loaded with zero receipts, or loaded with sales,
        // which shows the formatted total and the receipt count.
        if (_report is null)
        {
            builder.AddMarkupContent(14, "<span>Wczytuję dzisiejszą sprzedaż…</span>");
        }
        else if (_report.Receipts == 0)
        {
            builder.AddMarkupContent(15, "<span>Dziś jeszcze bez sprzedaży w kasie.</span>");
        }
        else
        {
            builder.AddMarkupContent(16, "<span>Dziś w kasie</span>");
            builder.OpenElement(17, "strong");
            builder.AddAttribute(18, "class", "km-money");
            builder.AddContent(19, PosFormat.Money(_report.Total));
            builder.CloseElement();
            builder.OpenElement(20, "span");
            builder.AddContent(21, "z ");
            builder.AddContent(22, KmSession.Plural(_report.Receipts, "paragonu", "paragonów", "paragonów"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenComponent<KasaStartSteps>(23);
        builder.CloseComponent();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "km-tiles");
        // The first entry of KmNav.Items gets no tile; each remaining entry becomes a link to its
        // Route.
        foreach (var item in KmNav.Items.Skip(1))
        {
            builder.OpenElement(26, "a");
            builder.AddAttribute(27, "class", "km-tile");
            builder.AddAttribute(28, "href", item.Route);

            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "km-tile-icon");
            builder.OpenComponent<KmIcon>(31);
            builder.AddComponentParameter(32, "Name", item.Icon);
            builder.AddComponentParameter(33, "Size", 26);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "km-tile-title");
            builder.AddContent(36, item.Title);
            builder.CloseElement();

            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "km-tile-hint");
            // GetValueOrDefault returns null both for a missing key and for a stored null, so
            // either case shows the item's default Hint; for example an empty category list stores
            // null and the tile keeps its own hint.
            builder.AddContent(39, TileHints.GetValueOrDefault(item.Route) ?? item.Hint);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "km-home-exits");

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "type", "button");
        builder.AddAttribute(44, "class", "km-exit");
        builder.AddAttribute(45, "id", "km-full-program");
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FullProgram));
        builder.OpenComponent<KmIcon>(47);
        builder.AddComponentParameter(48, "Name", "monitor");
        builder.CloseComponent();
        builder.AddMarkupContent(49, "<span><strong>Pełny program</strong><small>Ustawienia programu, paragony, drukarka</small></span>");
        builder.CloseElement();

        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", "km-exit km-exit-danger");
        builder.AddAttribute(53, "id", "km-exit-kiosk");
        // Only raises the flag; the re-render that follows the event handler opens the modal.
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmExit = true; }));
        builder.OpenComponent<KmIcon>(55);
        builder.AddComponentParameter(56, "Name", "exit");
        builder.CloseComponent();
        builder.OpenElement(57, "span");
        builder.AddMarkupContent(58, "<strong>Wyjdź z trybu kasy</strong>");
        builder.OpenElement(59, "small");
        builder.AddContent(60, _runAsKasa ? "To urządzenie uruchamia się teraz jako kasa" : "Zamknij kasę na tym urządzeniu");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        if (_confirmExit)
        {
            builder.OpenComponent<KmModal>(61);
            builder.AddComponentParameter(62, "Title", "Wyjść z trybu kasy?");
            builder.AddComponentParameter(63, "TitleId", "km-exit-title");
            builder.AddComponentParameter(64, "Busy", _busy);
            builder.AddComponentParameter(65, "Error", _error);
            // Closing the modal only hides it; it does not reset _error, which is cleared on the
            // next exit attempt.
            builder.AddComponentParameter(66, "OnClose", EventCallback.Factory.Create(this, () => { _confirmExit = false; }));
            builder.AddAttribute(67, "ChildContent", (RenderFragment)(body =>
            {
                body.AddMarkupContent(68, "<p class=\"km-lead\">Kasa zamknie się na tym urządzeniu i otworzy się pełny program.</p>");
                if (_runAsKasa)
                {
                    body.AddMarkupContent(69, "<p class=\"km-muted\">Możesz też wyłączyć uruchamianie jako kasa — wtedy po ponownym otwarciu programu zobaczysz stronę główną, a nie kasę.</p>");
                }
            }));
            builder.AddAttribute(70, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(71, "button");
                footer.AddAttribute(72, "type", "button");
                footer.AddAttribute(73, "class", "modern-btn btn-gradient-secondary");
                footer.AddAttribute(74, "disabled", _busy);
                footer.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmExit = false; }));
                footer.AddContent(76, "Anuluj");
                footer.CloseElement();

                // With run-as-kasa on, the footer offers two exits, one that keeps the setting and
                // one that switches it off; otherwise a single exit button that keeps settings
                // untouched.
                if (_runAsKasa)
                {
                    footer.OpenElement(77, "button");
                    footer.AddAttribute(78, "type", "button");
                    footer.AddAttribute(79, "class", "modern-btn btn-gradient-primary");
                    footer.AddAttribute(80, "id", "km-exit-now");
                    footer.AddAttribute(81, "disabled", _busy);
                    footer.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExitAsync(false)));
                    footer.AddContent(83, "Tylko teraz");
                    footer.CloseElement();

                    footer.OpenElement(84, "button");
                    footer.AddAttribute(85, "type", "button");
                    footer.AddAttribute(86, "class", "modern-btn btn-gradient-warning");
                    footer.AddAttribute(87, "id", "km-exit-off");
                    footer.AddAttribute(88, "disabled", _busy);
                    footer.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExitAsync(true)));
                    footer.AddContent(90, "Wyłącz uruchamianie jako kasa");
                    footer.CloseElement();
                }
                else
                {
                    footer.OpenElement(91, "button");
                    footer.AddAttribute(92, "type", "button");
                    footer.AddAttribute(93, "class", "modern-btn btn-gradient-warning");
                    footer.AddAttribute(94, "id", "km-exit-now");
                    footer.AddAttribute(95, "disabled", _busy);
                    footer.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExitAsync(false)));
                    footer.AddContent(97, "Wyjdź z kasy");
                    footer.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Current may be null; comparing with true treats that as false.
        _runAsKasa = Device.Current?.RunAsKasa == true;
        try
        {
            var ct = _cts.Token;
            // The report is assigned before the other loads, so if a later call fails the sales
            // summary still shows while only the hints set so far remain.
            _report = await Report.ForDayAsync(Report.Today, ct);

            var products = await Catalog.ListAsync(false, ct);
            var categories = await Categories.ListAsync(false, ct);
            var groups = await Modifiers.ListGroupsAsync(ct);
            var presets = await Discounts.ListAsync(null, ct);
            var users = await Users.ListAsync(false, ct);
            var settings = await PosSettings.GetAsync(ct);
            var lastImport = await Import.LastImportAsync(ct);

            // No products gives a fixed prompt; otherwise the hint joins the product count and the
            // count of favourites, each worded by KmSession.Plural.
            TileHints["kasa/kierownik/towary"] = products.Count == 0
                ? "Jeszcze pusto — dodaj pierwszy towar"
                : $"{KmSession.Plural(products.Count, "towar", "towary", "towarów")}, {KmSession.Plural(products.Count(p => p.IsFavorite), "ulubiony", "ulubione", "ulubionych")}";
            // Shows up to four names plus an ellipsis only when more exist: six categories give
            // four names and "…", exactly four give no ellipsis.
            TileHints["kasa/kierownik/kategorie"] = categories.Count == 0
                ? null
                : string.Join(", ", categories.Take(4).Select(c => c.Name)) + (categories.Count > 4 ? "…" : "");
            TileHints["kasa/kierownik/dodatki"] = groups.Count == 0
                ? null
                : string.Join(", ", groups.Take(4).Select(g => g.Name)) + (groups.Count > 4 ? "…" : "");
            // Same pattern as categories but capped at three names.
            TileHints["kasa/kierownik/rabaty"] = presets.Count == 0
                ? null
                : string.Join(", ", presets.Take(3).Select(p => p.Name)) + (presets.Count > 3 ? "…" : "");
            // With users present, the hint adds whether cashier PIN login is on, read from the
            // settings loaded above.
            TileHints["kasa/kierownik/kasjerzy"] = users.Count == 0
                ? "Jeszcze bez kierownika i kasjerów"
                : $"{KmSession.Plural(users.Count, "osoba", "osoby", "osób")}, logowanie PIN-em {(settings.CashiersEnabled ? "włączone" : "wyłączone")}";
            // No previous import stores null, leaving the tile's default hint.
            TileHints["kasa/kierownik/import"] = lastImport is null ? null : $"Ostatnio: {lastImport.FileName}";
            // With zero receipts the report tile keeps its default hint; otherwise
            // KmSession.CashiersSummary builds it from the report.
            TileHints["kasa/kierownik/raport"] = _report.Receipts == 0 ? null : KmSession.CashiersSummary(_report);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is only logged; the page still renders with whatever was loaded
            // before the exception.
            Log.LogWarning(ex, "Kasa|Nie udało się wczytać podsumowań kafli");
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The device settings are read only once, after the first render.
        if (!firstRender)
        {
            return;
        }

        try
        {
            // Reads the stored settings, which can differ from Device.Current; StateHasChanged is
            // needed because nothing else triggers a render from here, and it is called only when
            // the flag actually changed.
            var current = await Device.GetAsync(_cts.Token);
            if (current.RunAsKasa != _runAsKasa)
            {
                _runAsKasa = current.RunAsKasa;
                StateHasChanged();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure keeps the value taken from Device.Current; cancellation is excluded by the
            // filter and propagates.
            Log.LogDebug(ex, "Kasa|Ustawienia urządzenia niedostępne");
        }
    }

    /// <summary>
    /// Locks the manager session before navigating to the root, without leaving kiosk mode.
    /// </summary>
    private void FullProgram()
    {
        Session.Lock();
        Nav.NavigateTo("");
    }

    /// <summary>
    /// Steps run in order: optionally persist RunAsKasa = false, leave kiosk mode, audit, log, lock
    /// and navigate. If any step throws, the later steps are skipped and the modal stays open with
    /// the error.
    /// </summary>
    private async Task ExitAsync(bool turnOff)
    {
        _busy = true;
        _error = null;
        try
        {
            if (turnOff)
            {
                var device = await Device.GetAsync(_cts.Token);
                // The with expression copies the loaded settings with only RunAsKasa changed
                // before saving them.
                await Device.SaveAsync(device with { RunAsKasa = false }, _cts.Token);
            }
            // Runs after the save, so a failed save leaves the device in kiosk mode.
            await Kiosk.ExitAsync(_cts.Token);

            await Audit.LogAsync("Zmiana ustawień", KmSession.Actor(Session),
                turnOff ? "Wyjście z trybu kasy, wyłączone uruchamianie jako kasa" : "Wyjście z trybu kasy", null, _cts.Token);
            Log.LogInformation("Kasa|Wyjście z trybu kasy ({Who}), uruchamianie jako kasa wyłączone: {TurnOff}", Session.ManagerName, turnOff);

            // Lock and navigation happen only after every earlier step succeeded.
            Session.Lock();
            Nav.NavigateTo("");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Kasa|Wyjście z trybu kasy nie powiodło się");
            // The exception message is appended to the user-facing text shown in the modal.
            _error = "Nie udało się wyjść z trybu kasy: " + ex.Message;
        }
        finally
        {
            // Runs on every path, including cancellation, so the buttons are enabled again.
            _busy = false;
        }
    }

    public void Dispose()
    {
        // Cancel comes before Dispose so in-flight awaits see cancellation; the handlers above
        // swallow the resulting OperationCanceledException.
        _cts.Cancel();
        _cts.Dispose();
    }
}
