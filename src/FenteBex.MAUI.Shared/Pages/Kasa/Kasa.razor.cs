/*
 * Runs the standalone point-of-sale screen as a hand-built Blazor component: a category rail,
 * product tiles, the cart and a set of dialogs. Taps, keys, barcode scans and JS callbacks are
 * turned into edits of the cart held by PosCartState. Most actions capture the current
 * PosSaleContext when they are rendered or started, then re-check it with Pos.IsCurrentSale after
 * each await, so a late reply cannot touch a sale that has since changed. Payment goes through
 * PayAsync, then possibly a cash or confirmation dialog, then IssueAsync, which hands the cart to
 * Pos.IssueAsync and maps the status to toasts and the sheet state. One page-owned
 * CancellationTokenSource stops every background loop and service call when DisposeAsync runs, and
 * DisposeAsync also removes the event subscriptions made in OnInitializedAsync.
 */
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Layout;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.MAUI.Shared.Services.Scanning;
using FenteBex.Printers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>
/// Sprzedaż bez komputera: kafelki + koszyk + TYLKO drukarka, która podpięta jest wyłącznie do
/// tego urządzenia. Ekran nie wie, czym jest towar, magazyn ani ERP — wie tylko o <see cref="PosCart"/>
/// i tym, że paragon po wystawieniu przepada (koszyk czyści się sam).
/// </summary>
[Layout(typeof(KasaLayout))]
[Route("/kasa")]
public class Kasa : ComponentBase, IAsyncDisposable
{
    // ------------------------------------------------------------ dane state

    /// <summary>Parametr „kierownik” z adresu strony.</summary>
    [SupplyParameterFromQuery(Name = "kierownik")]
    public string ManagerQuery { get; set; }

    // ----------------------------------------------------------- wstrzykiwane

    [Inject] IPaymentTerminal Terminal { get; set; }
    /// <summary>
    /// Holds the cart, its stage, the cashier, the training flag and the sale context. This page
    /// changes Pos.Cart directly and redraws when Pos raises Changed.
    /// </summary>
    [Inject] PosCartState Pos { get; set; }
    [Inject] PosCatalogService Catalog { get; set; }
    [Inject] PosCategoryService CategoryService { get; set; }
    [Inject] PosModifierService Modifiers { get; set; }
    [Inject] PosDiscountPresetService Presets { get; set; }
    [Inject] PosParkedCartService Parked { get; set; }
    [Inject] PosUserService UserService { get; set; }
    [Inject] PosAuditService Audit { get; set; }
    [Inject] PosSettingsService PosSettingsService { get; set; }
    [Inject] PosTileImages TileImages { get; set; }
    [Inject] PosManagerSession ManagerSession { get; set; }
    [Inject] FiscalSettingsResolver SettingsResolver { get; set; }
    [Inject] FiscalLicenseMode License { get; set; }
    [Inject] DailyReportPauseEvaluator PauseEvaluator { get; set; }
    [Inject] IBarcodeScanner Scanner { get; set; }
    [Inject] IPosDeviceSettings Device { get; set; }
    [Inject] NavigationManager Nav { get; set; }
    [Inject] IJSRuntime JS { get; set; }
    /// <summary>
    /// Time source for the training watchdog, the toast timers and IssuingSlow, so all three
    /// measure time the same way.
    /// </summary>
    [Inject] TimeProvider Time { get; set; }
    [Inject] ILogger<Kasa> Log { get; set; }
    /// <summary>
    /// Used only to resolve IFormFactor on demand, so the page still works when no form-factor
    /// service is registered.
    /// </summary>
    [Inject] IServiceProvider Services { get; set; }

    /// <summary>
    /// False when IFormFactor is not registered, because GetService then returns null and the
    /// pattern match fails. Otherwise it compares the reported form factor with "Phone", ignoring
    /// case.
    /// </summary>
    bool IsPhone =>
        Services.GetService(typeof(IFormFactor)) is IFormFactor ff &&
        string.Equals(ff.GetFormFactor(), "Phone", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tiles per page passed to KasaTiles. A fine pointer always gets 48. On touch, a search with
    /// more than 12 hits gets 6; without a search, more than 60 tiles gives 12, otherwise 48.
    /// Example: touch, 30 search hits → 6; touch, no search, 80 tiles → 12; touch, 40 tiles → 48.
    /// </summary>
    int TilePageSize
    {
        get
        {
            if (!_coarsePointer) return 48;
            if (Searching && _tiles.Count > 12) return 6;
            return _tiles.Count > 60 ? 12 : 48;
        }
    }

    /// <summary>
    /// Recomputed from the cart on every read. Renders and guards such as CanPay,
    /// ConfirmPaymentAsync and ApplyDiscount read it several times, so each read reflects the
    /// latest line edits.
    /// </summary>
    PosTotals Totals => PosCartCalculator.Compute(Pos.Cart);

    /// <summary>Limit długości nazwy pozycji — per drukarka, żeby pozycja mieściła się w jednej linii.</summary>
    int MaxNameLength => PosNames.MaxFor(_fiscal.PrinterConnectionDetails);

    /// <summary>
    /// Covers both a real issued receipt and a finished training sale. Tile counts, the done panel
    /// and the "tap to start a new sale" behaviour all treat the two the same.
    /// </summary>
    bool IsDone => Pos.Stage is PosCartStage.Done or PosCartStage.TrainingDone;
    bool Searching => !string.IsNullOrWhiteSpace(_query);
    bool RunAsKasa => _device?.RunAsKasa == true;
    /// <summary>
    /// Always false in training, whatever the printer and licence allow, so DocText shows the
    /// training label and the paper toggles do nothing.
    /// </summary>
    bool EReceiptAllowed => !Pos.IsTraining && Pos.EReceiptAllowed(_fiscal);
    /// <summary>
    /// E-mail needs e-receipts to be allowed, the cart not marked as paper, and an SMTP host set in
    /// the fiscal settings.
    /// </summary>
    bool EmailAllowed => EReceiptAllowed && !Pos.Cart.Paper &&
        !string.IsNullOrWhiteSpace(_fiscal.EmailSmtpHost);
    bool KidAllowed => Pos.KidAllowed(_fiscal, _pos);
    /// <summary>
    /// Null when the cart has no Kid, so the More dialog can show nothing. Otherwise the value is
    /// masked with EReceiptKid.Mask before display.
    /// </summary>
    string KidText => string.IsNullOrEmpty(Pos.Cart.Kid)
        ? null
        : EReceiptKid.Mask(Pos.Cart.Kid);
    /// <summary>
    /// While the done panel shows, tiles stay enabled because AddProductAsync starts a new sale
    /// before adding the product.
    /// </summary>
    bool CanAdd => Pos.CanEdit || IsDone;
    /// <summary>
    /// Requires a licence that allows fiscalization, an editable cart, at least one line and a
    /// positive amount to pay. A cart discounted down to zero therefore cannot be paid.
    /// </summary>
    bool CanPay => License.CanFiscalize && Pos.CanEdit && Pos.Cart.Lines.Count > 0 && Totals.ToPay > 0;
    /// <summary>
    /// True once the current issuing attempt has been running for more than 3 seconds. It is only
    /// evaluated during a render, which is why IssueAsync schedules a redraw at 3.2 seconds.
    /// </summary>
    bool IssuingSlow => Pos.IssuingSince is { } since && Time.GetUtcNow() - since > TimeSpan.FromSeconds(3);
    /// <summary>
    /// Shown only when cashiers are enabled and at least one user exists. Then it is shown either
    /// when nobody is logged in or when the screen was locked with a cashier still set.
    /// </summary>
    bool ShowLogin => _cashiersEnabled && _users.Count > 0 && (Pos.Cashier is null || _locked);

    /// <summary>
    /// Training takes priority over the paper flag. A cart is labelled paper when it is marked as
    /// paper or when e-receipts are not allowed at all.
    /// </summary>
    string DocText => Pos.IsTraining ? "Ćwiczenie" : Pos.Cart.Paper || !EReceiptAllowed ? "Papier" : "E-paragon";

    /// <summary>Dlaczego wymuszamy Paper i czym to jest. Pusty gdy e-paragon jest dostępny świadomie.</summary>
    string PaperOnlyReason => License.IsPaperOnly
        ? "Licencja obejmuje paragony drukowane — kasa drukuje na papierze."
        : "Drukarka nie wystawia e-paragonów — kasa drukuje na papierze.";

    /// <summary>
    /// Joins the buyer's NIP and e-mail with a middle dot, in that order, and skips blank parts. It
    /// returns null when both are blank.
    /// </summary>
    string BuyerText
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Pos.Cart.Nip)) parts.Add("NIP " + Pos.Cart.Nip);
            if (!string.IsNullOrWhiteSpace(Pos.Cart.Email)) parts.Add(Pos.Cart.Email);
            return parts.Count > 0 ? string.Join(" · ", parts) : null;
        }
    }

    /// <summary>Co pokazać zamiast kafelków — inaczej «spróbuj zmienić słowa» bez żadnej wskazówki, w czym masz szukać.</summary>
    string EmptyText => Searching
        ? $"Nie ma towaru „{_query.Trim()}”. Dodaj go jako własną pozycję albo w trybie kierownika."
        : _railKey == "fav"
            ? "Brak ulubionych — oznacz towary gwiazdką w trybie kierownika."
            : "Brak towarów w tej kategorii. Dodaj je w trybie kierownika (☰ → Tryb kierownika).";

    /// <summary>Stopka listy — TYLKO ostrzeżenia (ERP, pauza). Skróty klawiszowe mieszkają w headerze, raz.</summary>
    string EmptyNote
    {
        // Collects only warnings: one when an ERP provider is configured, and one when store
        // fiscalization is paused after the daily report. Null when neither applies, so the cart
        // can leave the footer out.
        get
        {
            var notes = new List<string>();
            if (_fiscal.ErpProvider != ErpProviderType.None)
                notes.Add($"Sprzedaż z kasy nie trafia do programu {ErpName} — stany magazynowe się nie zmieniają.");
            if (_paused)
                notes.Add("Fiskalizacja ze sklepu jest wstrzymana po raporcie dobowym — paragony z kasy wystawiasz normalnie.");
            return notes.Count > 0 ? string.Join(" ", notes) : null;
        }
    }

    /// <summary>Stopka sekcji menu — co zmienia wybór, poza samą kasą.</summary>
    string MenuNote => _paused
        ? "Fiskalizacja ze sklepu jest wstrzymana po raporcie dobowym — kasa działa normalnie."
        : null;

    /// <summary>Opis wybranego systemu dla komunikatu — nie techniczna nazwa enuma, tylko to, co widzi użytkownik.</summary>
    string ErpName =>
        typeof(ErpProviderType).GetField(_fiscal.ErpProvider.ToString())
            ?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault()?.Description
        ?? _fiscal.ErpProvider.ToString();

    /// <summary>
    /// Label for the printer in the rail. No connection details gives the "not set" text. Two
    /// protocols get their own names; every other protocol value falls back to the third label. IP
    /// connections show the address; the rest show the serial port in parentheses.
    /// </summary>
    string PrinterText
    {
        get
        {
            var details = _fiscal.PrinterConnectionDetails;
            if (details is null) return "Drukarka nie ustawiona";
            var name = details.PrinterProtocol switch
            {
                PrinterProtocol.POSNET => "POSNET",
                PrinterProtocol.ELZAB => "ELZAB",
                _ => "Novitus",
            };
            return "Drukarka " + (details.ConnectionType == ConnectionType.Ip
                ? $"{name} {details.IpAddress}"
                : $"{name} ({details.SerialPort})");
        }
    }

    /// <summary>Kropka przy drukarce: zielona gdy wiemy, że paragon jest wystawiony, czerwona gdy trzeba sprawdzić.</summary>
    string PrinterState => Pos.LastResult?.Status switch
    {
        ReceiptIssueStatus.Printed or ReceiptIssueStatus.AlreadyIssued or ReceiptIssueStatus.ElzabPending => "ok",
        ReceiptIssueStatus.NotPrintedRetry or ReceiptIssueStatus.Failed or ReceiptIssueStatus.Unknown => "problem",
        _ => "",
    };

    /// <summary>
    /// Pasek nad tabelą koszyka. Wszystko poniżej jest GOTOWE do wysłania: schowana sekcja z błędami
    /// zostawiała kasjera na ekranie, gdzie przycisk «Wystaw» nie reaguje, a po sekundzie pokazywało
    /// TE SAME błędy nad pustym koszykiem — bez żadnej wskazówki dlaczego.
    /// </summary>
    RenderFragment CartBanner
    {
        // Errors from the last validation win. Otherwise a message appears only while the cart is
        // back in Editing with a stored LastResult, and only for the retry, failed, rejected and
        // in-progress statuses. A null return lets KasaCart leave the banner out.
        get
        {
            string text = null; bool daily = false;
            if (_errors.Count > 0) text = string.Join(" ", _errors);
            else if (Pos.Stage == PosCartStage.Editing && Pos.LastResult is { } last)
            {
                text = last.Status switch
                {
                    ReceiptIssueStatus.NotPrintedRetry => KasaMessages.Retry(last.Message),
                    ReceiptIssueStatus.Failed => KasaMessages.Failed(last.Message),
                    ReceiptIssueStatus.Rejected => "Paragon nie został wystawiony: " + last.Message,
                    ReceiptIssueStatus.InProgress => "Ten paragon jest właśnie wystawiany (np. w innym oknie).",
                    _ => null,
                };
                // Read from the same result, so the daily-report hint is only appended when a
                // status message was chosen.
                daily = last.DailyReportRequired;
            }
            if (text is null) return null;
            // The fragment captures the local text and daily values, so it shows the state from
            // the moment the property was read, not from when it is rendered.
            return b =>
            {
                b.AddContent(0, text);
                if (daily)
                {
                    b.OpenElement(1, "span");
                    b.AddContent(2, " Najpierw zrób raport dobowy (tryb kierownika → pełny program).");
                    b.CloseElement();
                }
            };
        }
    }

    /// <summary>
    /// Quantity per product for the badges on tiles. Manual lines without a ProductId and packaging
    /// lines are left out. Example: two lines of product 5 with quantities 1 and 2 give {5: 3}.
    /// While the done panel shows, the map is empty so badges do not repeat the finished receipt.
    /// </summary>
    Dictionary<int, decimal> Counts =>
        IsDone
            ? new Dictionary<int, decimal>()
            : Pos.Cart.Lines.Where(l => l.ProductId.HasValue && !l.IsPackaging).GroupBy(l => l.ProductId!.Value).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

    /// <summary>
    /// Generation counter for the added-line highlight. Only the timer of the newest Flash may
    /// clear it.
    /// </summary>
    int _flashSeq;
    /// <summary>
    /// Set while recheck, park or restore is running. It disables the unknown-receipt buttons and
    /// stops Escape from closing the open dialog.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Quantity waiting for the next added line, set from the search box. AddLineAsync clears it
    /// only after a line is accepted, so a rejected quantity keeps it for another try.
    /// </summary>
    decimal? _multiplier;
    bool _ready;
    /// <summary>
    /// Sale captured when payment started. The cash dialog, the confirmation dialog and the Enter
    /// key hand it back, so a payment only completes for the sale it was chosen for.
    /// </summary>
    PosSaleContext _cashSale;
    /// <summary>
    /// Method and amount shown in the manual-terminal confirmation. ConfirmPaymentAsync compares
    /// the amount again with Totals.ToPay to notice a cart that changed while the dialog was open.
    /// </summary>
    PosPayment _confirmedPayment;
    decimal _confirmationAmount;
    /// <summary>
    /// Sale that was current when the open dialog started. Dialog callbacks pass it to their
    /// handlers instead of the sale at click time.
    /// </summary>
    PosSaleContext _dialogSale;
    /// <summary>
    /// Last SaleContext this page has seen. OnPosChanged compares its Mode to notice mode switches,
    /// and keyboard callbacks use it as their sale, because they have no render-time capture.
    /// </summary>
    PosSaleContext _observedSale;
    /// <summary>
    /// Bound once during init, so every render hands the same delegate to the activity event
    /// attributes.
    /// </summary>
    Action _activity;

    // ------------------------------------------------------------ inicjalizacja

    protected override async Task OnInitializedAsync()
    {
        // Wrapping the action in an ActivityHandler makes that object the receiver of the event
        // callback. Pointer, key and input events on the root element then record activity without
        // redrawing the whole page on every touch.
        _activity = new ActivityHandler(Pos.TouchActivity).Invoke;
        // Every subscription made here is removed again in DisposeAsync.
        Pos.Changed += OnPosChanged;
        // Must run before SaleContext is read on the next line, so _observedSale starts from an
        // initialized sale.
        Pos.EnsureInitialized();
        _observedSale = Pos.SaleContext;
        Nav.LocationChanged += OnLocationChanged;
        // Fire-and-forget loop that ends when _cts is cancelled on dispose.
        _ = WatchTrainingAsync();
        Scanner.Scanned += OnScanned;
        PosSettingsService.Changed += OnPosSettingsChanged;
        Device.Changed += OnDeviceChanged;

        // Runs synchronously before the first await, so the first render already has printer and
        // e-receipt settings.
        LoadFiscal();

        // Cancellation is swallowed because disposal can cancel _cts while these loads are still
        // running.
        try
        {
            // Must come before LoadUsersAsync, which reads CashiersEnabled from _pos.
            _pos = await PosSettingsService.GetAsync(_cts.Token);
            await LoadUsersAsync();
            await LoadCatalogAsync();
            _parkedCount = await Parked.CountAsync(_cts.Token);
            _presets = await Presets.ListAsync(null, _cts.Token);
            // Short-circuits: the pause evaluator is queried only when store fiscalization is on.
            // A non-null result from it means paused.
            _paused = _fiscal.StartFiscalization && await PauseEvaluator.GetCurrentAsync(_fiscal, _cts.Token) is not null;
        }
        catch (OperationCanceledException) { }
    }

    void LoadFiscal() => _fiscal = SettingsResolver.GetFiscalUserSettings(false);

    /// <summary>
    /// Refreshes the cashier switch, the manager flag and the login list. It is called on init, on
    /// settings change, when switching cashier and on logout.
    /// </summary>
    async Task LoadUsersAsync()
    {
        _cashiersEnabled = _pos.CashiersEnabled;
        _hasManager = await UserService.HasManagerAsync(_cts.Token);
        // An empty list when cashiers are off keeps ShowLogin false and makes ApplyIdleAsync send
        // zero minutes.
        _users = _cashiersEnabled ? await UserService.ListAsync(false, _cts.Token) : new List<PosUser>();
        // Gdy ktoś wyłączył kasjerów w Ustawieniach (tryb kierownika) — sesja kasjera przepada.
        if (!_cashiersEnabled && Pos.Cashier is not null)
            Pos.SetCashier(null);
    }

    /// <summary>
    /// Builds the rail from three sources in order: favourites when any exist, one entry per
    /// category keyed "c" plus its id, then "all" last. Then it loads the tiles for the chosen
    /// entry.
    /// </summary>
    async Task LoadCatalogAsync()
    {
        _categories = await CategoryService.ListAsync(false, _cts.Token);
        _catById = _categories.ToDictionary(c => c.Id);
        var hasFav = (await Catalog.FavoritesAsync(_cts.Token)).Count > 0;
        _railItems =
        [
            .. hasFav ? new[] { new KasaRailItem("fav", "Ulubione", null, "star") } : [],
            .. _categories.Select(c => new KasaRailItem("c" + c.Id, c.Name, KasaVisuals.CategoryColor(c), c.Icon ?? "")),
            new("all", "Wszystko", null, "grid"),
        ];
        // The field starts at "all", so the first load always replaces it. It is also replaced
        // when the selected entry disappeared. The new choice is favourites when present,
        // otherwise the first rail item. Example: no favourites and no categories leaves only
        // "all", which is chosen again.
        if (_railItems.All(i => i.Key != _railKey) || _railKey == "all")
            _railKey = hasFav ? "fav" : _railItems[0].Key;
        await LoadTilesAsync();
    }

    /// <summary>
    /// A search token lets each keystroke cancel the previous load. The query is snapshotted so the
    /// whole call works on one value even if _query changes during the awaits.
    /// </summary>
    async Task LoadTilesAsync(CancellationToken? searchToken = null)
    {
        var ct = searchToken ?? _cts.Token;
        var query = _query;
        _loadingTiles = true;
        try
        {
            var withModifiers = await Modifiers.ProductsWithModifiersAsync(ct);
            List<PosTile> tiles;
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Search returns at most 60 products. Packaging is dropped, and each hit becomes
                // its own tile with no variant grouping.
                var found = await Catalog.SearchAsync(query, 60, ct);
                tiles = found.Where(p => !p.IsPackaging).Select(p => new PosTile(p, null, Array.Empty<PosProduct>(), withModifiers.Contains(p.Id))).ToList();
            }
            else
            {
                // Only "c" keys carry a category id. Example: "c12" → 12. "fav" and "all" give
                // null; "fav" additionally asks for favourites, and "all" asks for every tile.
                int? catId = _railKey.StartsWith('c') && int.TryParse(_railKey[1..], out var parsed) ? parsed : null;
                tiles = await Catalog.TilesAsync(catId, _railKey == "fav", ct);
            }
            var images = await TileImages.ForAsync(tiles.Select(t => t.Product), ct);
            // Nieaktualne zapytanie nie może nadpisać kafelków nowszego.
            ct.ThrowIfCancellationRequested();
            _withModifiers = withModifiers;
            _tiles = tiles;
            _images = images;
        }
        finally
        {
            _loadingTiles = false;
        }
    }

    /// <summary>
    /// Cancels a running search first, so its results cannot land after the rail change. An empty
    /// query makes LoadTilesAsync take the rail path.
    /// </summary>
    async Task SelectRailAsync(string key)
    {
        _searchCts?.Cancel();
        _railKey = key;
        _query = "";
        try
        {
            await LoadTilesAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Pos may raise Changed off the renderer thread, so the work is marshalled through
    /// InvokeAsync.
    /// </summary>
    void OnPosChanged()
    {
        _ = InvokeAsync(() =>
        {
            // A different Mode means the sale itself switched, for example into or out of
            // training. Dialogs, sheet, selection, pending quantity, errors and toast all belong
            // to the old sale and are dropped.
            if (_observedSale.Mode != Pos.SaleContext.Mode)
            {
                CloseDialog();
                _sheetOpen = false;
                _selectedLine = null;
                _multiplier = null;
                _errors = Array.Empty<string>(); _toast = null;
            }
            _observedSale = Pos.SaleContext;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Fires for any navigation while the page is alive, so training never continues once the URL
    /// changes.
    /// </summary>
    void OnLocationChanged(object sender, LocationChangedEventArgs e) =>
        Pos.EndTraining("Tryb szkoleniowy wyłączony po opuszczeniu ekranu kasy.");

    /// <summary>
    /// Calls Pos.ExpireTraining once a second on the renderer thread. Cancellation from _cts ends
    /// the loop silently. Any other exception, including a cancellation not caused by _cts, is
    /// logged and training is ended, so training never stays on without its clock.
    /// </summary>
    async Task WatchTrainingAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), Time, _cts.Token);
                await InvokeAsync(() =>
                {
                    Pos.ExpireTraining();
                });
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Log.LogError(ex, "Kasa|Zegar trybu szkoleniowego przerwany");
            Pos.EndTraining("Tryb szkoleniowy wyłączony po błędzie zegara.");
        }
    }

    /// <summary>
    /// Scanner events can arrive on any thread; the code is handled on the renderer thread.
    /// </summary>
    void OnScanned(object sender, BarcodeScan scan)
    {
        _ = InvokeAsync(() => HandleCodeAsync(scan.Code, scan.Source));
    }

    /// <summary>
    /// Settings changes can affect the cashier list, discount presets and the idle lock, so all
    /// three are reloaded before the redraw.
    /// </summary>
    void OnPosSettingsChanged(PosSettings settings)
    {
        _ = InvokeAsync(async () =>
        {
            _pos = settings;
            try
            {
                await LoadUsersAsync();
                _presets = await Presets.ListAsync(null, _cts.Token);
                await ApplyIdleAsync();
            }
            catch (OperationCanceledException) { }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Device settings feed RunAsKasa, scan sound and continuous scanning; they are only stored
    /// here and take effect on the next use.
    /// </summary>
    void OnDeviceChanged(object sender, PosDeviceSettings settings)
    {
        _ = InvokeAsync(() =>
        {
            _device = settings;
            StateHasChanged();
        });
    }

    // ------------------------------------------------------------ koszyk

    async Task OnTileAsync(PosTile tile, PosSaleContext sale)
    {
        // The sale comes from the render that drew the tile, so a tap on a screen that belonged to
        // an earlier sale is ignored.
        if (!Pos.IsCurrentSale(sale)) return;
        // A variant group opens the picker instead of adding anything; the chosen product comes
        // back through PickVariantAsync.
        if (tile.IsVariantGroup)
        {
            _dialogSale = sale;
            _variantTile = tile;
            _dialog = KasaDialog.Variants;
            return;
        }
        await AddProductAsync(tile.Product);
    }

    async Task PickVariantAsync(PosProduct product, PosSaleContext sale)
    {
        if (!Pos.IsCurrentSale(sale)) return;
        CloseDialog();
        await AddProductAsync(product);
    }

    /// <summary>
    /// Routes one product to a cart line. Price-at-sale products first go to the price step (and
    /// then modifiers if any). Products with modifier groups open the modifier dialog. All others
    /// are added straight away with quantity and price taken from the product.
    /// </summary>
    async Task AddProductAsync(PosProduct product)
    {
        // A product picked on the done panel starts the next sale first, so one tap both clears
        // the finished receipt and begins a new one.
        if (IsDone) await NewSaleAsync();
        if (!Pos.CanEdit) return;
        // Captured after any new sale starts, so the check after the modifier lookup compares
        // against the sale this product is meant for.
        var sale = Pos.SaleContext;
        try
        {
            var groups = await Modifiers.GroupsForProductAsync(product.Id, _cts.Token);
            if (!Pos.IsCurrentSale(sale)) return;
            if (product.PriceAtSale)
            {
                // Kept for PriceEnteredAsync, which opens the modifier dialog with the typed price
                // once the price step is done.
                _modGroups = groups;
                await AskPriceAsync(product);
                return;
            }
            if (groups.Count > 0)
            {
                OpenModifiers(product, groups, null);
                return;
            }
            await AddLineAsync(PosLineBuilder.FromProduct(product, Array.Empty<PosModifierGroup>(), Array.Empty<int>(), MaxNameLength), product);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A null price means the dialog uses the product's own price; a value comes from the price
    /// dialog. _dialogSale is reset to the current sale because this can follow another dialog.
    /// </summary>
    void OpenModifiers(PosProduct product, List<PosModifierGroup> groups, decimal? price)
    {
        _dialogSale = Pos.SaleContext;
        _modProduct = product;
        _modGroups = groups;
        _modPrice = price;
        _dialog = KasaDialog.Modifiers;
    }

    async Task AddModifiedLineAsync(PosCartLine line, PosSaleContext sale)
    {
        if (!Pos.IsCurrentSale(sale)) return;
        // Read before CloseDialog, which clears _modProduct.
        var product = _modProduct;
        CloseDialog();
        await AddLineAsync(line, product);
    }

    /// <summary>Cena wpisywana przy sprzedaży — najpierw sprawdzamy, czy kasjer w ogóle może ją wpisać.</summary>
    async Task AskPriceAsync(PosProduct product)
    {
        // Training skips the permission check. Otherwise there are three outcomes: denied shows a
        // toast, needs-manager asks for a PIN first, and allowed opens the price dialog at once.
        var access = Pos.IsTraining ? PosAccess.Allowed : PosUserService.Can(Pos.Cashier, PosPermission.SetPriceAtSale, _pos);
        if (access == PosAccess.Denied)
        {
            ShowToast("Nie możesz wpisać ceny tego towaru — poproś kierownika.", true);
            return;
        }
        // Set before the PIN dialog too, so an approved PIN can open the price dialog for the same
        // product and sale.
        _priceProduct = product;
        _dialogSale = Pos.SaleContext;
        if (access == PosAccess.NeedsManager)
            AskPin(KasaPinPurpose.PriceAtSale, PosPermission.SetPriceAtSale, "Zgoda na cenę",
                $"„{product.Name}” ma cenę wpisywaną przy sprzedaży.", "Cena przy sprzedaży: " + product.Name);
        else
            _dialog = KasaDialog.Price;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Continues the price step started in AskPriceAsync. A null product means no product was
    /// waiting, and nothing is added.
    /// </summary>
    async Task PriceEnteredAsync(decimal price, PosSaleContext sale)
    {
        if (!Pos.IsCurrentSale(sale)) return;
        var product = _priceProduct;
        CloseDialog();
        if (product is null) return;
        // These are the groups loaded in AddProductAsync for this product; when present, the typed
        // price goes on into the modifier dialog.
        if (_modGroups.Count > 0)
        {
            OpenModifiers(product, _modGroups, price);
            return;
        }
        // One unit at the typed price. Example: 12.50 typed for a product without modifiers gives
        // a single line of 1 × 12.50, unless a pending quantity changes it in AddLineAsync.
        await AddLineAsync(PosLineBuilder.FromProduct(product, Array.Empty<PosModifierGroup>(), Array.Empty<int>(), MaxNameLength, 1m, price), product);
    }

    /// <summary>
    /// Opens the price dialog without a product, which KasaPriceDialog answers through OnManual
    /// with a ready line.
    /// </summary>
    void OpenManual(PosSaleContext sale)
    {
        if (!Pos.IsCurrentSale(sale)) return;
        // NewSaleAsync finishes its work before returning, so the new cart exists before the sale
        // is captured on the next line.
        if (IsDone) _ = NewSaleAsync();
        _dialogSale = Pos.SaleContext;
        _priceProduct = null;
        _dialog = KasaDialog.Price;
    }

    /// <summary>Ręczna pozycja — bez towaru: nie trafia w historię pozycji, w wyszukiwarkę ani w rabaty.</summary>
    async Task AddManualAsync(PosCartLine line, PosSaleContext sale)
    {
        if (!Pos.IsCurrentSale(sale)) return;
        CloseDialog();
        await AddLineAsync(line, null);
    }

    /// <summary>
    /// Applies any pending quantity, merges with a matching line or appends, then adds or tops up a
    /// deposit line for products that have one. It ends with the highlight, CartChanged and a toast
    /// showing the quantity just added.
    /// </summary>
    async Task AddLineAsync(PosCartLine line, PosProduct product)
    {
        if (!Pos.CanEdit) return;
        var sale = Pos.SaleContext;
        if (_multiplier is { } m)
        {
            // Example: pending quantity 3 and a line of 1 gives 3. Packaging skips quantity
            // validation; other lines go through ValidateQuantity with the line's own fractional
            // rule.
            var qty = line.Quantity * m;
            var qtyError = line.IsPackaging ? null : PosCartCalculator.ValidateQuantity(qty, line.AllowFractionalQuantity, false);
            if (qtyError is not null)
            {
                ShowToast($"„{line.BaseName ?? line.Name}”: {qtyError}", true);
                return;
            }
            line.Quantity = qty;
        }
        var lines = Pos.Cart.Lines;
        // The quantity of this add alone. It is remembered before a merge changes the meaning of
        // line, and it drives both the deposit quantity and the toast.
        var addedQty = line.Quantity;
        // A line merges only with one for the same product, name and unit price, with no discount,
        // no note on either side and a positive quantity. Discounted, noted or manual lines always
        // stay separate.
        var existing = lines.FirstOrDefault(l =>
            l.ProductId.HasValue && l.ProductId == line.ProductId && l.Name == line.Name && l.UnitPrice == line.UnitPrice &&
            l.Discount is null && string.IsNullOrEmpty(l.Note) && string.IsNullOrEmpty(line.Note) && l.Quantity > 0);
        if (existing is not null)
        {
            // A packaging merge that would pass MaxQty is dropped without a toast, and the pending
            // quantity is kept.
            if (existing.IsPackaging && existing.Quantity + line.Quantity > MaxQty) return;
            existing.Quantity += line.Quantity;
            // From here on, line is the merged cart entry, so the highlight marks the row that
            // actually grew.
            line = existing;
        }
        else if (lines.Count >= MaxLines)
        {
            ShowToast($"Paragon może mieć najwyżej {MaxLines} pozycji.", true);
            return;
        }
        else lines.Add(line);
        // Cleared only here, after the line was accepted, so the quantity error and the MaxLines
        // rejection above keep it.
        _multiplier = null;

        if (product?.DepositProductId is { } depositId)
        {
            // The deposit product is fetched by id for each add; the await is why the sale is
            // re-checked before the deposit line is built.
            var deposit = await Catalog.GetAsync(depositId, _cts.Token);
            // If the sale changed during the lookup, the method stops without highlight, toast or
            // CartChanged.
            if (!Pos.IsCurrentSale(sale)) return;
            var depositLine = PosLineBuilder.DepositFor(line, deposit, MaxNameLength);
            if (depositLine is not null)
            {
                // Whole packages, at least one, from the absolute added quantity. Example: 2.5 →
                // 3, 0.3 → 1, −2 → 2.
                var packagingQty = Math.Max(1m, Math.Ceiling(Math.Abs(addedQty)));
                depositLine.Quantity = packagingQty;
                var existingDeposit = lines.FirstOrDefault(l => l.IsPackaging && l.ProductId == depositLine.ProductId && l.Quantity > 0);
                if (existingDeposit is not null)
                    existingDeposit.Quantity = Math.Min(MaxQty, existingDeposit.Quantity + packagingQty);
                else if (lines.Count < MaxLines)
                    lines.Add(depositLine);
            }
        }
        Flash(line, line.ProductId);
        CartChanged();
        ShowToast("Dodano: " + (line.BaseName ?? line.Name) + " ×" + PosFormat.Quantity(addedQty));
    }

    /// <summary>
    /// Highlights a line and its tile for 700 ms. Each call takes a new generation, so only the
    /// newest timer clears the highlight. Cancelled delays on dispose never redraw.
    /// </summary>
    void Flash(PosCartLine line, int? productId)
    {
        _flashLine = line.Key;
        _flashProduct = productId;
        var seq = ++_flashSeq;
        _ = Task.Delay(700, _cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled || seq != _flashSeq) return;
            // ContinueWith runs on the default scheduler, so the redraw goes back through
            // InvokeAsync to the renderer thread.
            _ = InvokeAsync(() => { _flashLine = null; _flashProduct = null; StateHasChanged(); });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Any edit makes the previous validation errors stale, so the banner drops them before Pos is
    /// touched.
    /// </summary>
    void CartChanged()
    {
        _errors = Array.Empty<string>();
        Pos.Touch();
    }

    /// <summary>Szukajka: filtruje; wpisane samą cyfrą — zapamiętuje ilość na następną pozycję.</summary>
    async Task OnQueryAsync(string query)
    {
        // A null value from the binder is treated as an empty query.
        _query = query ?? "";
        // When the whole input reads as a quantity with nothing left over, it becomes the pending
        // quantity. The box is cleared both in _query and in the DOM through the JS setValue call,
        // because the binder alone would not reset the typed text.
        if (KasaMultiplier.TryParse(_query, out var bareQty, out var rest) && rest.Length == 0)
        {
            _multiplier = bareQty;
            _query = "";
            if (_js is not null)
                try { await _js.InvokeVoidAsync("setValue", _search, ""); }
                catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException) { }
        }
        // Each keystroke cancels the previous search. The new source is linked to _cts so disposal
        // cancels it too.
        _searchCts?.Cancel();
        _searchCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var ct = _searchCts.Token;
        try
        {
            await LoadTilesAsync(ct);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Escape clears the search; Enter only acts while a query is present. Sale checks follow each
    /// await because the catalog lookups can outlast a sale change.
    /// </summary>
    async Task OnSearchKeyAsync(KeyboardEventArgs e, PosSaleContext sale)
    {
        if (!Pos.IsCurrentSale(sale)) return;
        if (e.Key == "Escape") { await ClearSearchAsync(); return; }
        if (e.Key != "Enter" || !Searching) return;
        var q = _query.Trim();
        // A query that starts with a quantity and has text after it splits into a pending quantity
        // plus the remaining search text.
        if (KasaMultiplier.TryParse(q, out var qty, out var rest) && rest.Length > 0)
        {
            _multiplier = qty;
            q = rest;
        }
        // Dokładny kod kreskowy ma pierwszeństwo przed dowolnym towarem, który zawiera cyfry kodu.
        var product = await Catalog.FindByCodeAsync(q, _cts.Token) ?? (await Catalog.SearchAsync(q, 1, _cts.Token)).FirstOrDefault(p => !p.IsPackaging);
        if (!Pos.IsCurrentSale(sale)) return;
        if (product is null)
        {
            // A query that matches no product can still be a Kid. The whole trimmed query is
            // tried, including any quantity prefix.
            if (TryApplyKid(_query.Trim()))
            {
                await ClearSearchAsync();
                return;
            }
            await BeepAsync(false);
            ShowToast($"Nie ma towaru „{q}”.", true);
            return;
        }
        // Clearing reloads tiles with an await, so the sale is checked again before adding.
        await ClearSearchAsync();
        if (!Pos.IsCurrentSale(sale)) return;
        await AddProductAsync(product);
    }

    /// <summary>
    /// Cancels any running search so its results cannot overwrite the unfiltered tiles.
    /// </summary>
    async Task ClearSearchAsync()
    {
        _searchCts?.Cancel();
        _query = "";
        try
        {
            await LoadTilesAsync();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Kod kreskowy zeskanowany w Kasie (skaner klawiaturowy albo aparat) — dodaje dokładnie ten towar.</summary>
    async Task HandleCodeAsync(string code, BarcodeSource source)
    {
        // A scan carries no render-time sale, so the current one is captured here before any
        // await.
        var sale = Pos.SaleContext;
        // Scanner input does not pass through the DOM activity handlers, so activity is recorded
        // here to keep the idle lock from firing mid-scan.
        Pos.TouchActivity();
        if (!Pos.IsCurrentSale(sale)) return;
        // Otwarte okno karty klienta przyjmuje zeskanowany numer karty.
        if (_dialog == KasaDialog.Kid && !ShowLogin)
        {
            if (Pos.CanEdit && KidAllowed && !Pos.Cart.Paper)
            {
                var kid = EReceiptKid.Normalize(code);
                if (kid is not null)
                {
                    // Codes from a keyboard-wedge scanner get no success beep here; camera and
                    // other sources do.
                    if (source != BarcodeSource.HidKeyboard) await BeepAsync(true);
                    SaveKid(kid);
                    StateHasChanged();
                    return;
                }
            }
            await BeepAsync(false);
            ShowToast("Ten numer karty jest błędny — zeskanuj go jeszcze raz.", true);
            StateHasChanged();
            return;
        }
        // Logowanie, otwarty dialog i trwająca płatność zostają zamkniętymi drzwiami dla każdego
        // czytnika. Wcześniejszy skan nie zmienia stanu, a jego echo nie może płatności powtórzyć.
        if (ShowLogin || _dialog is not (KasaDialog.None or KasaDialog.Menu or KasaDialog.More) ||
            Pos.Stage is PosCartStage.Issuing or PosCartStage.Unknown)
        {
            await BeepAsync(false);
            return;
        }
        // Menu and More are closed so the product can be added under them.
        if (_dialog != KasaDialog.None) CloseDialog();
        try
        {
            var product = await Catalog.FindByCodeAsync(code, _cts.Token);
            if (!Pos.IsCurrentSale(sale)) return;
            if (product is null)
            {
                // A code that is not a product can still be a Kid when a Kid is allowed for this
                // cart.
                if (TryApplyKid(code))
                {
                    if (source != BarcodeSource.HidKeyboard) await BeepAsync(true);
                    // A scan ends any search so the full tile view shows the cart's context.
                    if (Searching) { _query = ""; await LoadTilesAsync(); }
                    StateHasChanged();
                    return;
                }
                await BeepAsync(false);
                ShowToast($"Nie znaleziono towaru o kodzie {code}. Sprawdź kod albo dodaj towar w trybie kierownika.", true);
                StateHasChanged();
                return;
            }
            if (source != BarcodeSource.HidKeyboard) await BeepAsync(true);
            if (Searching)
            {
                _query = "";
                await LoadTilesAsync();
            }
            // Clearing the search awaited a tile reload, so the sale is checked again before
            // adding.
            if (!Pos.IsCurrentSale(sale)) return;
            await AddProductAsync(product);
            StateHasChanged();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Continuous mode is used when the device asks for it or the device is a phone. In that mode
    /// this method handles no codes itself. Single mode hands its one result to HandleCodeAsync as
    /// a camera scan.
    /// </summary>
    async Task ScanCameraAsync()
    {
        try
        {
            if (_device?.ContinuousScan == true || IsPhone)
                await Scanner.ScanContinuousAsync(ScanFormats.Retail, _cts.Token);
            else
            {
                var scan = await Scanner.ScanOnceAsync(ScanFormats.Retail, _cts.Token);
                if (scan is not null) await HandleCodeAsync(scan.Code, BarcodeSource.Camera);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure, such as no camera permission, is logged and shown with the
            // exception text.
            Log.LogWarning(ex, "Kasa|Skanowanie aparatem nie powiodło się");
            ShowToast("Nie udało się włączyć aparatu: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Silent before the JS module loads and when scan sound is explicitly off. While device
    /// settings have not arrived yet, _device is null and the beep still plays.
    /// </summary>
    async Task BeepAsync(bool ok)
    {
        if (_js is null || _device?.ScanSound == false) return;
        try { await _js.InvokeVoidAsync("beep", ok); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException) { }
    }

    /// <summary>
    /// The delta comes from the cart's plus and minus buttons. A result of zero or less removes the
    /// line through RemoveLineAsync, which offers undo. Example: 1 with −1 gives 0 → removed; 0.5
    /// with −1 gives −0.5 → removed. Packaging above MaxQty is ignored.
    /// </summary>
    void ChangeQty((PosCartLine Line, int Delta) change)
    {
        if (!Pos.CanEdit) return;
        var (line, delta) = change;
        var next = line.Quantity + delta;
        if (next <= 0) _ = RemoveLineAsync(line);
        else if (line.IsPackaging && next > MaxQty) return;
        else
        {
            line.Quantity = next;
            CartChanged();
        }
    }

    /// <summary>
    /// Remembers the index and the cart object so undo can put the line back where it was. The
    /// audit entry is written after the removal and skipped in training.
    /// </summary>
    async Task RemoveLineAsync(PosCartLine line)
    {
        if (!Pos.CanEdit) return;
        var index = Pos.Cart.Lines.IndexOf(line);
        if (index < 0) return;
        var removedFrom = Pos.Cart;
        Pos.Cart.Lines.RemoveAt(index);
        _selectedLine = null;
        CartChanged();
        ShowToast("Usunięto: " + (line.BaseName ?? line.Name), false,
            undo: () =>
            {
                // Undo works only in the same cart object, while it is editable, and when the line
                // is not already back. The index is clamped, so a line removed at position 4 from
                // a cart that now has 2 lines goes in at position 2, the end.
                if (Pos.CanEdit && ReferenceEquals(Pos.Cart, removedFrom) && !Pos.Cart.Lines.Contains(line))
                {
                    Pos.Cart.Lines.Insert(Math.Min(index, Pos.Cart.Lines.Count), line);
                    CartChanged();
                }
                return Task.CompletedTask;
            });
        try
        {
            if (!Pos.IsTraining)
                await Audit.LogAsync("Usunięcie pozycji", Pos.Cashier, $"{line.Name} × {PosFormat.Quantity(line.Quantity)}, {line.Value:0.00} zł", Pos.ReceiptId, _cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Notatka do pozycji koszyka.</summary>
    void SetNote((PosCartLine Line, string Note) change)
    {
        // Whitespace-only notes are stored as null. That also lets the line merge again in
        // AddLineAsync, which only merges lines with empty notes.
        change.Line.Note = string.IsNullOrWhiteSpace(change.Note) ? null : change.Note.Trim();
        CartChanged();
    }

    /// <summary>
    /// When e-receipts are not allowed the cart is forced to paper and no toggle happens; that path
    /// returns without CartChanged.
    /// </summary>
    void TogglePaper()
    {
        if (!Pos.CanEdit) return;
        // Bez e-paragonu zostaje tylko papier.
        if (!EReceiptAllowed) { Pos.Cart.Paper = true; return; }
        Pos.Cart.Paper = !Pos.Cart.Paper;
        CartChanged();
    }

    /// <summary>Czyści rachunek — z możliwością cofnięcia, bo 20 pozycji ginie jednym kliknięciem.</summary>
    async Task ClearCartAsync()
    {
        // Does nothing for a locked or already empty cart, so undo always has something to bring
        // back.
        if (!Pos.CanEdit || Pos.Cart.Lines.Count == 0) return;
        // The old cart object is kept whole for undo, and for the audit count and total after the
        // new cart replaces it.
        var old = Pos.Cart;
        Pos.NewCart();
        _selectedLine = null;
        _errors = Array.Empty<string>();
        ShowToast("Koszyk wyczyszczony.", false, undo: () =>
        {
            // Undo restores the old cart only if the new one is still empty and editable.
            // ShowToast also requires the same sale, so a cart that received lines in the meantime
            // is never overwritten.
            if (Pos.CanEdit && Pos.Cart.Lines.Count == 0) Pos.ReplaceCart(old);
            return Task.CompletedTask;
        });
        try
        {
            if (!Pos.IsTraining)
                await Audit.LogAsync("Wyczyszczenie koszyka", Pos.Cashier,
                    $"{old.Lines.Count} poz., {PosCartCalculator.Compute(old).ToPay:0.00} zł", null, _cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Both values are stored as the dialog returns them, then CartChanged clears errors such as a
    /// rejected NIP.
    /// </summary>
    void SaveBuyer((string Nip, string Email) buyer)
    {
        Pos.Cart.Nip = buyer.Nip;
        Pos.Cart.Email = buyer.Email;
        CloseDialog();
        CartChanged();
    }

    /// <summary>
    /// Closes the dialog first on every path. A value that does not normalize clears the Kid and
    /// shows the removal toast. A valid Kid is dropped silently when Kids are not allowed or the
    /// cart is paper.
    /// </summary>
    void SaveKid(string kid)
    {
        CloseDialog();
        if (!Pos.CanEdit) return;
        var normalized = EReceiptKid.Normalize(kid);
        if (normalized is not null && (!KidAllowed || Pos.Cart.Paper)) return;
        Pos.Cart.Kid = normalized;
        CartChanged();
        ShowToast(normalized is null ? "Usunięto kartę e-Paragony klienta." : $"Dodano kartę e-Paragony klienta ({EReceiptKid.Mask(normalized)}).");
    }

    /// <summary>
    /// Fallback for codes that matched no product. It returns false without changes when the cart
    /// cannot take a Kid or the code does not normalize.
    /// </summary>
    bool TryApplyKid(string code)
    {
        if (!Pos.CanEdit || !KidAllowed || Pos.Cart.Paper) return false;
        var kid = EReceiptKid.Normalize(code);
        if (kid is null) return false;
        SaveKid(kid);
        return true;
    }

    /// <summary>
    /// Presets and the manager flag are reloaded each time, because manager mode can change them
    /// while the page stays open. A null line key means a discount for the whole cart.
    /// </summary>
    async Task OpenDiscountAsync(Guid? line)
    {
        if (!Pos.CanEdit || Pos.Cart.Lines.Count == 0) return;
        var sale = Pos.SaleContext;
        try
        {
            _presets = await Presets.ListAsync(null, _cts.Token);
            _hasManager = await UserService.HasManagerAsync(_cts.Token);
        }
        catch (OperationCanceledException) { return; }
        if (!Pos.IsCurrentSale(sale)) return;
        _dialogSale = sale;
        _discountLine = line;
        _dialog = KasaDialog.Discount;
    }

    Task OpenLineDiscountAsync(PosCartLine line) => OpenDiscountAsync(line.Key);

    /// <summary>
    /// A line key targets that line; a missing line, for example one removed while the dialog was
    /// open, is ignored. Without a key, a null discount clears the cart discount and any other
    /// value applies to the whole cart.
    /// </summary>
    void ApplyDiscount(KasaDiscountChange change, PosSaleContext sale)
    {
        if (!Pos.IsCurrentSale(sale)) return;
        CloseDialog();
        if (!Pos.CanEdit) return;
        if (change.LineKey is { } key)
        {
            var line = Pos.Cart.Lines.FirstOrDefault(l => l.Key == key);
            if (line is null) return;
            PosDiscountPresetService.ApplyToLine(line, change.Discount);
        }
        else if (change.Discount is null)
            PosDiscountPresetService.ClearCart(Pos.Cart);
        else
            PosDiscountPresetService.ApplyToCart(Pos.Cart, change.Discount);
        CartChanged();
        // The toast reads Totals after the change, so it shows the cart's total discount, not only
        // the amount just applied.
        ShowToast(change.Discount is null ? "Rabat usunięty." : "Rabat: −" + PosFormat.Money(Totals.Discount) + ".");
    }

    // ------------------------------------------------------------ płatności i wystawianie

    async Task PayAsync(PosPayment method, PosSaleContext sale)
    {
        // The sale comes from the render or key press that started payment; a changed sale gets a
        // toast telling the cashier to choose again.
        if (!Pos.IsCurrentSale(sale))
        {
            ShowToast("Tryb lub koszyk się zmienił. Wybierz płatność ponownie.", true);
            return;
        }
        // A second payment request while the confirmation is open, for example a repeated F-key,
        // is ignored.
        if (_dialog == KasaDialog.PaymentConfirmation) return;
        if (!CanPay)
        {
            // Only the empty editable cart gets a hint; the other reasons CanPay fails are already
            // visible on screen.
            if (Pos.CanEdit && Pos.Cart.Lines.Count == 0) ShowToast("Dodaj najpierw pozycję do paragonu.", true);
            return;
        }
        _selectedLine = null;
        // Stored for the cash and confirmation dialogs, which hand it back when they complete.
        _cashSale = sale;
        if (method == PosPayment.Cash)
        {
            // In Exact cash mode no amount is asked for: the receipt goes out at once with no
            // received amount recorded.
            if (_pos.CashMode == PosCashMode.Exact)
            {
                Pos.Cart.Payment = PosPayment.Cash;
                Pos.Cart.CashReceived = null;
                await IssueAsync(sale);
            }
            else _dialog = KasaDialog.Cash;
            return;
        }
        // With a manual terminal, card and BLIK need the cashier to confirm the charge first. The
        // amount is snapshotted here for comparison in ConfirmPaymentAsync.
        if ((method is PosPayment.Card or PosPayment.Blik) && Terminal.IsManual)
        {
            _confirmedPayment = method;
            _confirmationAmount = Totals.ToPay;
            _dialog = KasaDialog.PaymentConfirmation;
            return;
        }
        Pos.Cart.Payment = method;
        Pos.Cart.CashReceived = null;
        await IssueAsync(sale);
    }

    /// <summary>
    /// Guards against being called when the confirmation is no longer open; the Enter key can reach
    /// this method too.
    /// </summary>
    async Task ConfirmPaymentAsync(PosSaleContext sale)
    {
        if (_dialog != KasaDialog.PaymentConfirmation) return;
        var method = _confirmedPayment;
        CloseDialog();
        // Ekran nie był modalny, więc ten sam koszyk mógł w międzyczasie dostać pozycję, rabat lub
        // usunięcie. Wybrana w oknie płatność nie może zostać zastosowana do tej zmienionej sprzedaży.
        if (!Pos.IsCurrentSale(sale) || Totals.ToPay != _confirmationAmount)
        {
            ShowToast("Tryb lub koszyk się zmienił. Wybierz płatność ponownie.", true);
            return;
        }
        Pos.Cart.Payment = method;
        Pos.Cart.CashReceived = null;
        await IssueAsync(sale);
    }

    /// <summary>
    /// A changed sale closes the cash dialog without touching the cart. Otherwise the received
    /// amount is stored with Cash before issuing.
    /// </summary>
    async Task CashIssueAsync(decimal received, PosSaleContext sale)
    {
        if (!Pos.IsCurrentSale(sale))
        {
            CloseDialog();
            ShowToast("Tryb lub koszyk się zmienił. Wybierz płatność ponownie.", true);
            return;
        }
        Pos.Cart.Payment = PosPayment.Cash;
        Pos.Cart.CashReceived = received;
        CloseDialog();
        await IssueAsync(sale);
    }

    /// <summary>
    /// Repeats the license, editable and non-empty checks, because dialogs and keys reach this
    /// method without going through CanPay.
    /// </summary>
    async Task IssueAsync(PosSaleContext sale)
    {
        if (!License.CanFiscalize || !Pos.CanEdit || Pos.Cart.Lines.Count == 0) return;
        _errors = Array.Empty<string>();
        // Reloaded before each attempt so a printer or e-receipt change made while the page was
        // hidden is used for this receipt.
        LoadFiscal(); // ustawienia mogły się zmienić, gdy kasa była schowana
        // The page token is not passed, so leaving the screen does not abort a receipt already
        // being printed.
        var attempt = Pos.IssueAsync(sale, CancellationToken.None); // wyjście z ekranu nie przerywa wydruku
        // Started before awaiting, so the IssuingSlow hint appears about 3.2 s in, even if nothing
        // else redraws the page.
        _ = RefreshAfterAsync(TimeSpan.FromSeconds(3.2));
        var result = await attempt;
        // Validation errors mean nothing was sent; they go to the banner and the sheet opens so
        // the cashier sees them.
        if (result.Errors.Count > 0)
        {
            _errors = result.Errors;
            _sheetOpen = true;
            ShowToast("Popraw paragon — szczegóły nad sumą.", true);
            return;
        }

        // Training results carry no printer status, so only the sheet and toast are cleared.
        if (result.IsTraining)
        {
            _sheetOpen = false; _toast = null;
            return;
        }

        switch (result.Result.Status)
        {
            // Statuses that count as issued close the sheet and clear the toast, leaving the done
            // panel on screen.
            case ReceiptIssueStatus.Printed:
            case ReceiptIssueStatus.AlreadyIssued:
            case ReceiptIssueStatus.ElzabPending:
                _sheetOpen = false; _toast = null;
                break;
            case ReceiptIssueStatus.Unknown:
                ShowToast("Nie wiadomo, czy paragon został wystawiony — sprawdź w drukarce.", true);
                break;
            case ReceiptIssueStatus.InProgress:
                ShowToast("Ten paragon jest właśnie wystawiany.", true);
                break;
            // Every other status, such as retry, failed or rejected, reopens the sheet where the
            // banner explains it.
            default:
                _sheetOpen = true;
                ShowToast("Paragon nie został wystawiony.", true);
                break;
        }
    }

    /// <summary>
    /// Paragon o nieznanym wyniku — wystawienie raz jeszcze mogłoby zrobić drugi paragon,
    /// więc najpierw pytamy drukarkę, czy paragon powstał.
    /// </summary>
    async Task RecheckAsync()
    {
        // Disables both buttons of the unknown-result dialog while the printer is asked about the
        // receipt.
        _busy = true;
        try
        {
            var result = await Pos.RecheckAsync(_cts.Token);
            if (result.IsIssued)
                ShowToast(string.IsNullOrEmpty(result.FiscalNumber) ? "Paragon jest wystawiony." : "Paragon nr " + result.FiscalNumber + " jest wystawiony.");
            else ShowToast(result.Message, true);
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    /// <summary>Kasjer potwierdził, że paragonu nie ma — pozycje wracają do wystawienia jako nowy paragon.</summary>
    void ReopenAsNew()
    {
        // Resets the confirmation step before the cart goes back to editing, so the dialog does
        // not reopen already confirmed.
        _confirmReopen = false;
        Pos.ReopenAsNewReceipt();
        ShowToast("Sprawdź pozycje i wystaw paragon jako nowy.");
    }

    /// <summary>
    /// Runs fully before returning, so callers may discard the task. Fiscal settings are reloaded
    /// so the next receipt uses current printer settings.
    /// </summary>
    Task NewSaleAsync()
    {
        _errors = Array.Empty<string>();
        _sheetOpen = false;
        _selectedLine = null;
        LoadFiscal();
        Pos.NewCart();
        return Task.CompletedTask;
    }

    /// <summary>
    /// ObjectDisposedException is also swallowed, because the delay can outlive DisposeAsync, which
    /// disposes _cts.
    /// </summary>
    async Task RefreshAfterAsync(TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay, _cts.Token);
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    // ------------------------------------------------------------ parkowanie

    void OpenPark()
    {
        // Training never parks carts; an empty or locked cart cannot be parked either.
        if (Pos.IsTraining) { ShowToast("W ćwiczeniu nie odkładamy rachunków.", false); return; }
        if (!Pos.CanEdit || Pos.Cart.Lines.Count == 0) return;
        _dialog = KasaDialog.Park;
    }

    void OpenParked()
    {
        // Outside training only; in training the call does nothing.
        if (!Pos.IsTraining) _dialog = KasaDialog.Parked;
    }

    /// <summary>
    /// On success the cart is replaced with a fresh one and the parked count is read again from
    /// storage. A result without a value shows its error, or a generic message.
    /// </summary>
    async Task ParkAsync(string name)
    {
        if (Pos.IsTraining) return;
        if (!Pos.CanEdit || Pos.Cart.Lines.Count == 0) return;
        _busy = true;
        try
        {
            var result = await Parked.ParkAsync(Pos.Cart, name, Pos.Cashier, _cts.Token);
            if (result.Value is { } parked)
            {
                // Kolejny klient zaczyna od czystego koszyka.
                Pos.NewCart();
                _parkedCount = await Parked.CountAsync(_cts.Token);
                CloseDialog();
                ShowToast($"Odłożono: {parked.Name} ({PosFormat.Money(parked.Total)}).");
            }
            else ShowToast(result.Error ?? "Nie udało się odłożyć rachunku.", true);
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    /// <summary>
    /// Also allowed from the done panel, where the finished cart can simply be replaced.
    /// </summary>
    async Task RestoreAsync(KasaRestore restore)
    {
        if (Pos.IsTraining) return;
        if (!Pos.CanEdit && !IsDone) return;
        _busy = true;
        try
        {
            // Podmiana: bieżący rachunek leci do odłożonych, zanim podmienimy koszyk.
            if (restore.ParkCurrent && Pos.CanEdit && Pos.Cart.Lines.Count > 0)
            {
                var parkedCurrent = await Parked.ParkAsync(Pos.Cart, null, Pos.Cashier, _cts.Token);
                if (!parkedCurrent.Ok)
                {
                    ShowToast(parkedCurrent.Error ?? "Nie udało się odłożyć bieżącego rachunku.", true);
                    return;
                }
            }
            // Returns null when the parked cart is already gone; the count is refreshed either way
            // so the badge stays correct.
            var cart = await Parked.RestoreAsync(restore.Id, Pos.Cashier, _cts.Token);
            _parkedCount = await Parked.CountAsync(_cts.Token);
            CloseDialog();
            if (cart is null)
            {
                ShowToast("Tego rachunku już nie ma — ktoś go otworzył albo usunął.", true);
                return;
            }
            // A cart parked when e-receipts were allowed is forced to paper when they no longer
            // are.
            if (!EReceiptAllowed) cart.Paper = true;
            Pos.ReplaceCart(cart);
            ShowToast("Przywrócono rachunek (" + PosFormat.Money(Totals.ToPay) + ").");
        }
        catch (OperationCanceledException) { }
        finally { _busy = false; }
    }

    void Open(KasaDialog dialog)
    {
        // In training, the parking, recent, buyer and Kid dialogs do not open.
        if (Pos.IsTraining && dialog is KasaDialog.Park or KasaDialog.Parked or KasaDialog.Recent or KasaDialog.Buyer or KasaDialog.Kid) return;
        _dialog = dialog;
    }

    /// <summary>
    /// Clears the data the modifier and variant dialogs check, so those cases render nothing if
    /// reopened without new data.
    /// </summary>
    void CloseDialog()
    {
        _dialog = KasaDialog.None;
        _modProduct = null;
        _variantTile = null;
    }

    // ------------------------------------------------------------ menu / więcej

    async Task MenuActionAsync(KasaMenuAction action)
    {
        // Every menu action starts by closing the menu; some then open a dialog of their own.
        CloseDialog();
        switch (action)
        {
            case KasaMenuAction.Training:
                // Training toggles off if on. Otherwise it starts at once for an unlocked manager
                // session with a known manager, asks for the manager PIN when one exists, or tells
                // the cashier to set a PIN first.
                if (Pos.IsTraining)
                    Pos.EndTraining("Ćwiczenie zakończone.");
                else if (ManagerSession.IsUnlocked && ManagerSession.ManagerUserId is not null)
                    StartTraining();
                else if (await UserService.HasManagerPinAsync(_cts.Token))
                    AskPin(KasaPinPurpose.Training, PosPermission.Settings, "Tryb szkoleniowy", "Podaj PIN kierownika. Koszyk zostanie opróżniony. Ćwiczenie nie wystawia paragonów.", "Włączenie trybu szkoleniowego");
                else
                    ShowToast("Najpierw ustaw PIN kierownika w trybie kierownika → Kasjerzy.", true);
                break;
            case KasaMenuAction.Recent:
                Open(KasaDialog.Recent);
                break;
            case KasaMenuAction.Parked:
                OpenParked();
                break;
            // Switching cashier ends training, locks the manager session and refreshes users
            // before showing the login.
            case KasaMenuAction.SwitchCashier:
            {
                // Zmiana kasjera kończy ćwiczenie — kolejny kasjer nie dziedziczy trybu poprzedniego.
                Pos.EndTraining("Tryb szkoleniowy wyłączony przy zmianie kasjera.");
                ManagerSession.Lock();
                await LoadUsersAsync();
                // Locked with the cashier still set, so the login shows with that cashier
                // preselected.
                _locked = true;
                // Nowa generacja odtwarza ekran logowania nawet, gdy zablokowany został ten sam kasjer.
                _loginKey++;
                break;
            }
            case KasaMenuAction.Logout:
                await LogoutAsync();
                break;
            case KasaMenuAction.Manager:
                await OpenManagerModeAsync();
                break;
            // "" is the application root. An unlocked session or a logged-in manager go straight
            // there, while a known manager or the standalone device mode require the PIN.
            case KasaMenuAction.FullProgram:
                // Zalogowany kierownik nie podaje PIN-u drugi raz.
                if (ManagerSession.IsUnlocked)
                    Nav.NavigateTo("");
                else if (Pos.Cashier is { IsManager: true } loggedManager)
                {
                    ManagerSession.Unlock(loggedManager.Id, loggedManager.Name);
                    Nav.NavigateTo("");
                }
                else if (_hasManager || RunAsKasa)
                    AskPin(KasaPinPurpose.FullProgram, PosPermission.Settings, "Pełny program", "Podaj PIN kierownika, aby otworzyć pełny program.", "Pełny program");
                else Nav.NavigateTo("");
                break;
        }
    }

    /// <summary>
    /// Closes the More dialog first; actions that change the receipt are dropped in training.
    /// </summary>
    async Task MoreActionAsync(KasaMoreAction action)
    {
        CloseDialog();
        // W ćwiczeniu nie ma narzędzi sprzedaży, które zmieniają paragon.
        if (Pos.IsTraining && action is KasaMoreAction.Discount or KasaMoreAction.Buyer or KasaMoreAction.Kid or KasaMoreAction.Paper or KasaMoreAction.EReceipt) return;
        switch (action)
        {
            // Uses the selected line, so the discount targets that line or, with nothing selected,
            // the whole cart.
            case KasaMoreAction.Discount:
                await OpenDiscountAsync(_selectedLine);
                break;
            case KasaMoreAction.Buyer:
                _dialog = KasaDialog.Buyer;
                break;
            case KasaMoreAction.Kid:
                // Opens only when a Kid can be stored on this cart, matching the checks in
                // SaveKid.
                if (Pos.CanEdit && KidAllowed && !Pos.Cart.Paper) _dialog = KasaDialog.Kid;
                break;
            case KasaMoreAction.Park:
                OpenPark();
                break;
            case KasaMoreAction.Clear:
                await ClearCartAsync();
                break;
            case KasaMoreAction.Paper:
                if (Pos.CanEdit)
                {
                    Pos.Cart.Paper = true;
                    CartChanged();
                }
                break;
            case KasaMoreAction.EReceipt:
                if (Pos.CanEdit && EReceiptAllowed)
                {
                    Pos.Cart.Paper = false;
                    CartChanged();
                }
                break;
        }
    }

    /// <summary>
    /// The idle lock depends on cashiers and users, so it is applied again after login.
    /// </summary>
    async Task LoggedInAsync(PosUserInfo user)
    {
        Pos.SetCashier(user);
        _locked = false;
        await ApplyIdleAsync();
        ShowToast("Witaj, " + user.Name + "!");
    }

    /// <summary>
    /// Order matters: training ends and the manager session locks before the cashier is cleared, so
    /// the next person inherits neither.
    /// </summary>
    async Task LogoutAsync()
    {
        // Wylogowanie kończy ćwiczenie — kolejny kasjer nie dziedziczy trybu.
        Pos.EndTraining("Tryb szkoleniowy wyłączony po wylogowaniu kasjera.");
        ManagerSession.Lock();
        if (Pos.Cashier is { } user)
        {
            try { await UserService.LogoutAsync(user, _cts.Token); }
            catch (OperationCanceledException) { }
        }
        Pos.SetCashier(null);
        // With the cashier cleared, ShowLogin is true without the lock flag, and the new key gives
        // a fresh login component.
        _locked = false;
        _loginKey++;
        await LoadUsersAsync();
    }

    /// <summary>
    /// A logged-in manager enters directly. Otherwise the manager flag is re-read. With a manager,
    /// a PIN is asked. In standalone mode without one, the create-manager dialog opens. In any
    /// other case manager mode opens with no manager id.
    /// </summary>
    async Task OpenManagerModeAsync()
    {
        if (Pos.Cashier is { IsManager: true } current)
        {
            EnterManager(current.Id, current.Name);
            return;
        }
        try { _hasManager = await UserService.HasManagerAsync(_cts.Token); }
        catch (OperationCanceledException) { return; }
        if (_hasManager)
            AskPin(KasaPinPurpose.Manager, PosPermission.Settings, "Tryb kierownika", "Towary, kasjerzy, rabaty i ustawienia kasy — podaj PIN kierownika.", "Tryb kierownika");
        else if (RunAsKasa)
            _dialog = KasaDialog.CreateManager; // kasa bez komputera: kierownika zakłada się tutaj
        else EnterManager(null, null);
    }

    /// <summary>
    /// Unlocks the session before navigating, so the manager page finds it open.
    /// </summary>
    void EnterManager(int? id, string name)
    {
        ManagerSession.Unlock(id, name);
        Nav.NavigateTo("kasa/kierownik");
    }

    /// <summary>
    /// Stores the texts and permission the PIN dialog renders; the purpose decides what
    /// PinApprovedAsync does after approval.
    /// </summary>
    void AskPin(KasaPinPurpose purpose, PosPermission permission, string title, string message, string details)
    {
        _pinPurpose = purpose;
        _pinPermission = permission;
        _pinTitle = title;
        _pinMessage = message;
        _pinDetails = details;
        _dialog = KasaDialog.ManagerPin;
    }

    /// <summary>
    /// Ignored after disposal, so an approval that arrives late cannot navigate or start training.
    /// </summary>
    async Task PinApprovedAsync(PosApproval approval)
    {
        if (_cts.IsCancellationRequested) return;
        CloseDialog();
        switch (_pinPurpose)
        {
            case KasaPinPurpose.Training:
                // Początek ćwiczenia wymaga kierownika, który podał PIN.
                ManagerSession.Unlock(approval.Manager.Id, approval.Manager.Name);
                StartTraining();
                break;
            case KasaPinPurpose.FullProgram:
                ManagerSession.Unlock(approval.Manager.Id, approval.Manager.Name);
                Nav.NavigateTo("");
                break;
            case KasaPinPurpose.Manager:
                EnterManager(approval.Manager.Id, approval.Manager.Name);
                break;
            // The product and sale were stored in AskPriceAsync before the PIN, so the price
            // dialog continues the same step.
            case KasaPinPurpose.PriceAtSale:
                _dialog = KasaDialog.Price;
                break;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Włącza ćwiczenie tylko wtedy, gdy bieżąca strona to nadal kasa — PIN kierownika nie może
    /// przełączyć trybu, gdy ekran kasy został już opuszczony.
    /// </summary>
    void StartTraining()
    {
        // Compares the path without query or fragment and without slashes. Example: "kasa?x=1" →
        // "kasa" → training may start; "kasa/kierownik" → no match, nothing happens.
        if (_cts.IsCancellationRequested || !(Nav.ToBaseRelativePath(Nav.Uri).Split(['?', '#'])[0].Trim('/').Equals("kasa", StringComparison.OrdinalIgnoreCase))) return;
        if (!Pos.TryStartTraining())
            ShowToast("Nie można włączyć ćwiczenia. Odblokuj kierownika i zakończ bieżący paragon.", true);
    }

    /// <summary>
    /// A newly created manager enters manager mode at once, with the flag set so later visits ask
    /// for the PIN.
    /// </summary>
    Task ManagerCreatedAsync(PosUserInfo manager)
    {
        CloseDialog();
        _hasManager = true;
        EnterManager(manager.Id, manager.Name);   // świeżo utworzony kierownik od razu wchodzi w tryb kierownika
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moduł JS kasy: klawisze sterujące (<see cref="OnKasaKey"/>), czujnik bezczynności
    /// (<see cref="OnKasaIdle"/>), sygnał dźwiękowy i fokus. init zwraca, czy ekran jest dotykowy.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The module is loaded once; later renders need nothing from JS.
        if (!firstRender) return;
        try
        {
            // Lets the JS module call OnKasaKey and OnKasaIdle; the reference is disposed in
            // DisposeAsync.
            _dotNetRef = DotNetObjectReference.Create(this);
            _js = await JS.InvokeAsync<IJSObjectReference>("import", _cts.Token, "./_content/FenteBex.MAUI.Shared/js/kasa.js");
            // The returned flag replaces the default touch assumption, which changes TilePageSize.
            _coarsePointer = await _js.InvokeAsync<bool>("init", _cts.Token, _dotNetRef);
            // The idle timer can only be set once the module exists; the redraw applies the new
            // page size.
            await ApplyIdleAsync();
            StateHasChanged();
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or InvalidOperationException) { }
    }

    /// <summary>
    /// Before the JS module loads there is nothing to set; OnAfterRenderAsync applies it later.
    /// </summary>
    async Task ApplyIdleAsync()
    {
        if (_js is null) return;
        // Zero whenever there is no login to return to. Example: cashiers on with users and a
        // setting of 10 → 10; a setting of −5 → 0; cashiers off → 0.
        var minutes = _cashiersEnabled && _users.Count > 0 ? Math.Max(0, _pos.IdleLockMinutes) : 0;
        try { await _js.InvokeVoidAsync("setIdle", minutes); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException) { }
    }

    /// <summary>Callback z JS — klawisze sterujące (JS widzi okno, świat .NET nie).</summary>
    [JSInvokable]
    public Task OnKasaKey(string key, bool typing)
    {
        // JS calls arrive outside the renderer, so the work runs through InvokeAsync.
        return InvokeAsync(async () =>
        {
            // Keys have no render-time sale; the last observed one is checked against the current
            // sale.
            var sale = _observedSale;
            // Recorded before the checks, so even a blocked key counts as activity for the idle
            // lock.
            Pos.TouchActivity();
            // Bez zalogowanego kasjera klawisze sterujące nie działają.
            if (!Pos.IsCurrentSale(sale) || ShowLogin) return;
            // Escape undoes one layer at a time: a dialog (unless busy), then the search, then the
            // sheet, then the line selection.
            if (key == "Escape")
            {
                if (_dialog != KasaDialog.None && !_busy) CloseDialog();
                else if (Searching) await ClearSearchAsync();
                else if (_sheetOpen) _sheetOpen = false;
                else _selectedLine = null;
                StateHasChanged();
                return;
            }
            // Enter confirms a manual-terminal payment for the sale captured when payment started.
            if (key == "Enter" && _dialog == KasaDialog.PaymentConfirmation) { await ConfirmPaymentAsync(_cashSale); StateHasChanged(); return; }
            // All other keys need a closed dialog and a known receipt result.
            if (_dialog != KasaDialog.None || Pos.Stage == PosCartStage.Unknown) return;
            switch (key)
            {
                // Enter only starts a new sale from the done panel; in any other state it is
                // ignored without a redraw.
                case "Enter":
                    if (IsDone) await NewSaleAsync();
                    else return;
                    break;
                // Focuses the search box by its captured element reference.
                case "F2":
                case "/":
                    if (_js is not null) await _js.InvokeVoidAsync("focus", _search);
                    break;
                case "F3":
                    if (Pos.CanEdit) Open(KasaDialog.Buyer);
                    break;
                case "F4":
                    await OpenDiscountAsync(_selectedLine);
                    break;
                case "F6":
                    OpenParked();
                    break;
                case "F7":
                    OpenPark();
                    break;
                case "F8":
                    await PayAsync(PosPayment.Blik, _observedSale);
                    break;
                case "F9":
                    await PayAsync(PosPayment.Cash, _observedSale);
                    break;
                case "F10":
                    await PayAsync(PosPayment.Card, _observedSale);
                    break;
                // Unknown keys return early so they trigger no redraw.
                default:
                    return;
            }
            StateHasChanged();
        });
    }

    /// <summary>Czujnik bezczynności zgłasza callback bez wcześniejszego TouchActivity.</summary>
    [JSInvokable]
    public Task OnKasaIdle()
    {
        // Runs on the renderer through InvokeAsync, as all JS callbacks here do.
        return InvokeAsync(() =>
        {
            // Idle ends training in every case, even when the screen is not locked.
            Pos.EndTraining("Tryb szkoleniowy wyłączony po zablokowaniu kasy.");
            // No lock without cashiers or a logged-in cashier, nor during issuing or while the
            // cash dialog is open mid-payment.
            if (!_cashiersEnabled || Pos.Cashier is null || Pos.Stage == PosCartStage.Issuing || _dialog == KasaDialog.Cash) return;
            // Locking keeps the cashier, so the login offers the same person; the new key gives a
            // fresh login component.
            _locked = true;
            _loginKey++;
            CloseDialog();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Null when the tile image map has no entry for the product.
    /// </summary>
    string ImageOf(PosProduct p) => _images.TryGetValue(p.Id, out var src) ? src : null;

    /// <summary>
    /// The undo is wrapped so it runs only for the sale that was current when the toast appeared.
    /// </summary>
    void ShowToast(string text, bool error = false, Func<Task> undo = null)
    {
        var sale = Pos.SaleContext;
        var toast = new KasaToast(text, error,
            undo is null ? null : () => Pos.IsCurrentSale(sale) ? undo() : Task.CompletedTask);
        _toast = toast;
        var seq = ++_toastSeq;
        // Undo toasts stay 5 s, error toasts 6 s and others 2.5 s; undo wins, so an error with
        // undo stays 5 s.
        _ = HideToastAsync(toast, seq,
            TimeSpan.FromMilliseconds(undo is not null ? 5000 : error ? 6000 : 2500));
    }

    /// <summary>Komunikat znika po czasie — ale starszy licznik nie może zgasić nowszego komunikatu.</summary>
    async Task HideToastAsync(KasaToast toast, int seq, TimeSpan delay)
    {
        // Hides the toast after the delay unless a newer toast replaced it.
        try
        {
            await Task.Delay(delay, Time, _cts.Token);
            // A newer ShowToast raised the sequence, so this older timer must not hide that toast.
            if (seq != _toastSeq) return;
            await InvokeAsync(() =>
            {
                // Clears only this same toast object; one already closed by hand stays closed.
                if (ReferenceEquals(_toast, toast)) _toast = null;
                StateHasChanged();
            });
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex) { await DispatchExceptionAsync(ex); }
    }

    /// <summary>
    /// The toast is cleared before the undo runs, so a second tap finds no undo and cannot apply it
    /// twice.
    /// </summary>
    async Task UndoAsync()
    {
        var undo = _toast?.Undo;
        if (undo is null) return;
        _toast = null;
        await undo();
    }

    /// <summary>
    /// Event handlers are removed first so nothing calls back into a disposed page; cancelling
    /// stops the loops and timers, and _cts is disposed last, after the JS module.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Nav.LocationChanged -= OnLocationChanged;
        Pos.Changed -= OnPosChanged;
        // Leaving the screen always ends training, matching OnLocationChanged.
        Pos.EndTraining("Tryb szkoleniowy wyłączony po opuszczeniu ekranu kasy.");
        Scanner.Scanned -= OnScanned;
        PosSettingsService.Changed -= OnPosSettingsChanged;
        Device.Changed -= OnDeviceChanged;
        _searchCts?.Cancel();
        _cts.Cancel();
        if (_js is not null)
        {
            // The JS side is asked to clean up before its module reference is released.
            try { await _js.InvokeVoidAsync("dispose"); await _js.DisposeAsync(); }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException) { }
        }
        _dotNetRef?.Dispose();
        _cts.Dispose();
    }

    // ------------------------------------------------------------ widok

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per source position and must stay unique across the
        // page's render methods, so the diff can match elements between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Kasa - Vexlo eParagon")));
        builder.CloseComponent();

        // Sprzedaż, do której należą zdarzenia z tego renderu.
        var sale = Pos.SaleContext;
        // Snapshots for this render, so dialog callbacks pass the sale they belonged to when they
        // were drawn.
        var cashSale = _cashSale;
        var dialogSale = _dialogSale;

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "k-sale-screen " + (Pos.IsTraining ? "is-training" : ""));
        // These three events only record activity through the ActivityHandler delegate and do not
        // redraw.
        builder.AddAttribute(5, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, _activity));
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, _activity));
        builder.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, _activity));

        // The training banner replaces the "training ended" message; only one of the two shows.
        if (Pos.IsTraining)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "k-training-banner");
            builder.AddAttribute(10, "id", "kasa-training-banner");
            builder.AddAttribute(11, "role", "status");
            builder.AddMarkupContent(12, "<strong>TRYB SZKOLENIOWY — paragony NIE są wystawiane</strong>");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "id", "kasa-training-end");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pos.EndTraining("Ćwiczenie zakończone.")));
            builder.AddContent(17, "Zakończ ćwiczenie");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Pos.TrainingEndMessage is { } endedMessage)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "k-training-ended");
            builder.AddAttribute(20, "id", "kasa-training-ended");
            builder.AddAttribute(21, "role", "status");
            builder.OpenElement(22, "span");
            builder.AddContent(23, endedMessage);
            builder.CloseElement();
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Pos.DismissTrainingMessage));
            builder.AddAttribute(27, "aria-label", "Zamknij komunikat");
            builder.AddContent(28, "×");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "kasa " + (_sheetOpen ? "sheet-open" : "") + " " + (IsDone ? "is-done" : ""));
        builder.AddAttribute(31, "data-ready", _ready ? "1" : null);
        // The backdrop closes the sheet, but not while a receipt is being issued.
        if (_sheetOpen)
        {
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "class", "k-sheet-backdrop");
            builder.AddAttribute(35, "disabled", Pos.Stage == PosCartStage.Issuing);
            builder.AddAttribute(36, "aria-label", "Zwiń koszyk");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sheetOpen = false));
            builder.CloseElement();
        }

        // The rail gets the printer state and document labels so it can show them next to the
        // categories.
        builder.OpenComponent<KasaRail>(38);
        builder.AddComponentParameter(39, "Items", _railItems);
        builder.AddComponentParameter(40, "Selected", _railKey);
        builder.AddComponentParameter(41, "SearchActive", Searching);
        builder.AddComponentParameter(42, "OnSelect", EventCallback.Factory.Create<string>(this, SelectRailAsync));
        builder.AddComponentParameter(43, "ParkedCount", _parkedCount);
        builder.AddComponentParameter(44, "OnParked", EventCallback.Factory.Create(this, OpenParked));
        builder.AddComponentParameter(45, "OnMenu", EventCallback.Factory.Create(this, () => Open(KasaDialog.Menu)));
        builder.AddComponentParameter(46, "PrinterState", PrinterState);
        builder.AddComponentParameter(47, "PrinterText", PrinterText);
        builder.AddComponentParameter(48, "DocText", DocText);
        builder.CloseComponent();

        // Child order sets the layering in the DOM; login and toast come last so they sit above
        // the rest.
        RenderHeader(builder, sale);
        RenderMain(builder, sale);
        RenderCart(builder, sale);
        RenderDialog(builder, cashSale, dialogSale);
        RenderUnknown(builder);
        RenderLogin(builder);
        RenderToast(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the search box, pending-quantity chip, camera button, cashier button and menu button
    /// with the parked-cart badge.
    /// </summary>
    void RenderHeader(RenderTreeBuilder builder, PosSaleContext sale)
    {
        builder.OpenElement(50, "header");
        builder.AddAttribute(51, "class", "k-top");
        builder.AddMarkupContent(52, "<div class=\"k-top-brand\" aria-hidden=\"true\"><span class=\"k-brand-ab\">VX</span></div>");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "k-search " + (_multiplier.HasValue ? "with-multiplier" : ""));
        builder.OpenComponent<KasaIcon>(55);
        builder.AddComponentParameter(56, "Name", "search");
        builder.AddComponentParameter(57, "Size", 20);
        builder.AddComponentParameter(58, "Class", "k-search-ico");
        builder.CloseComponent();
        builder.OpenElement(60, "input");
        builder.AddAttribute(61, "type", "search");
        builder.AddAttribute(62, "id", "kasa-search");
        builder.AddAttribute(63, "class", "k-search-input");
        builder.AddAttribute(64, "placeholder", "Szukaj lub zeskanuj…");
        builder.AddAttribute(65, "aria-label", "Szukaj towaru albo wpisz kod");
        builder.AddAttribute(66, "autocomplete", "off");
        builder.AddAttribute(67, "enterkeyhint", "search");
        builder.AddAttribute(68, "data-kasa-enter");
        // The key handler gets this render's sale, so Enter on a stale screen does nothing.
        builder.AddAttribute(69, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnSearchKeyAsync(e, sale)));
        builder.AddAttribute(70, "value", BindConverter.FormatValue(_query));
        // A binder on oninput with an async setter, together with SetUpdatesAttributeName, gives
        // per-keystroke two-way binding of the value attribute.
        builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder(this, OnQueryAsync, _query));
        builder.SetUpdatesAttributeName("value");
        // Captured for the JS focus and setValue calls.
        builder.AddElementReferenceCapture(72, r => _search = r);
        builder.CloseElement();
        // Tapping the chip cancels the pending quantity.
        if (_multiplier is { } multiplier)
        {
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "class", "k-mult");
            builder.AddAttribute(76, "id", "kasa-multiplier");
            builder.AddAttribute(77, "title", "Następna pozycja w tej ilości — dotknij, żeby anulować");
            builder.AddAttribute(78, "aria-label", "Ilość następnej pozycji: " + PosFormat.Quantity(multiplier) + " — anuluj");
            builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _multiplier = null));
            builder.AddContent(80, "Następny towar ×");
            builder.AddContent(81, PosFormat.Quantity(multiplier));
            builder.AddContent(82, " ");
            builder.OpenComponent<KasaIcon>(83);
            builder.AddComponentParameter(84, "Name", "x");
            builder.AddComponentParameter(85, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
        }
        if (Searching)
        {
            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "type", "button");
            builder.AddAttribute(88, "class", "k-search-clear");
            builder.AddAttribute(89, "aria-label", "Wyczyść wyszukiwanie");
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearchAsync));
            builder.OpenComponent<KasaIcon>(91);
            builder.AddComponentParameter(92, "Name", "x");
            builder.AddComponentParameter(93, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.AddMarkupContent(94, "<kbd class=\"k-search-kbd\">F2</kbd>");
        builder.CloseElement();

        // Shown only when the scanner reports a usable camera.
        if (Scanner.CameraAvailable)
        {
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "type", "button");
            builder.AddAttribute(97, "class", "k-top-btn k-cam");
            builder.AddAttribute(98, "id", "kasa-camera");
            builder.AddAttribute(99, "aria-label", "Skanuj aparatem");
            builder.AddAttribute(100, "title", "Skanuj aparatem");
            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanCameraAsync));
            builder.OpenComponent<KasaIcon>(102);
            builder.AddComponentParameter(103, "Name", "scan");
            builder.AddComponentParameter(104, "Size", 24);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Shown only with cashiers enabled and someone logged in; it opens the same menu component
        // in its cashier variant.
        if (_cashiersEnabled && Pos.Cashier is { } cashier)
        {
            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "type", "button");
            builder.AddAttribute(107, "class", "k-top-btn k-top-cashier");
            builder.AddAttribute(108, "aria-label", "Kasjer: " + cashier.Name + ". Zmień kasjera");
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(KasaDialog.Cashier)));
            builder.OpenElement(110, "span");
            builder.AddAttribute(111, "class", "k-avatar");
            builder.AddContent(112, KasaVisuals.Initials(cashier.Name));
            builder.CloseElement();
            builder.OpenElement(113, "span");
            builder.AddAttribute(114, "class", "k-cashier-name");
            builder.AddContent(115, cashier.Name);
            builder.AddMarkupContent(116, "<small>Zmień kasjera</small>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "type", "button");
        builder.AddAttribute(119, "class", "k-top-btn k-top-menu");
        builder.AddAttribute(120, "aria-label", "Menu");
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(KasaDialog.Menu)));
        builder.OpenComponent<KasaIcon>(122);
        builder.AddComponentParameter(123, "Name", "menu");
        builder.AddComponentParameter(124, "Size", 24);
        builder.CloseComponent();
        // The badge shows the number of parked carts and is hidden at zero.
        if (_parkedCount > 0)
        {
            builder.OpenElement(125, "span");
            builder.AddAttribute(126, "class", "k-top-count");
            builder.AddContent(127, _parkedCount);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    void RenderMain(RenderTreeBuilder builder, PosSaleContext sale)
    {
        builder.OpenElement(129, "main");
        builder.AddAttribute(130, "class", "k-main");
        builder.AddAttribute(131, "aria-label", "Towary");
        // Without a valid licence the alert stays visible, and CanPay and IssueAsync refuse to
        // issue.
        if (!License.CanFiscalize)
        {
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "k-alert");
            builder.AddAttribute(134, "role", "alert");
            builder.AddContent(135, "Kasa wymaga ważnej licencji Vexlo eParagon. ");
            builder.AddContent(136, License.DenyReason);
            builder.CloseElement();
        }
        builder.OpenComponent<KasaImageProgress>(137);
        builder.AddComponentParameter(138, "Compact", true);
        builder.CloseComponent();
        builder.OpenComponent<KasaTiles>(140);
        builder.AddComponentParameter(141, "PageSize", TilePageSize);
        builder.AddComponentParameter(142, "Tiles", _tiles);
        builder.AddComponentParameter(143, "Images", _images);
        builder.AddComponentParameter(144, "Categories", _catById);
        builder.AddComponentParameter(145, "Counts", Counts);
        builder.AddComponentParameter(146, "FlashProductId", _flashProduct);
        // Tiles are disabled when the cart is locked and not on the done panel.
        builder.AddComponentParameter(147, "Disabled", !CanAdd);
        builder.AddComponentParameter(148, "Loading", _loadingTiles);
        builder.AddComponentParameter(149, "Searching", Searching);
        builder.AddComponentParameter(150, "EmptyText", EmptyText);
        builder.AddComponentParameter(151, "ShowManual", !Searching);
        // Each tile callback carries this render's sale, which OnTileAsync checks.
        builder.AddComponentParameter(152, "OnTile", EventCallback.Factory.Create<PosTile>(this, tile => OnTileAsync(tile, sale)));
        builder.AddComponentParameter(153, "OnManual", EventCallback.Factory.Create(this, () => OpenManual(sale)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Three states: a finished training sale, an issued receipt with its result, or the live cart.
    /// The done panel needs both a result and totals; otherwise the live cart is shown.
    /// </summary>
    void RenderCart(RenderTreeBuilder builder, PosSaleContext sale)
    {
        if (Pos.Stage == PosCartStage.TrainingDone && Pos.DoneTotals is { } trainingTotals)
        {
            builder.OpenElement(154, "section");
            builder.AddAttribute(155, "class", "k-cart k-cart-done");
            builder.AddAttribute(156, "aria-label", "Ćwiczenie zakończone");
            builder.OpenComponent<KasaTrainingDone>(157);
            builder.AddComponentParameter(158, "Totals", trainingTotals);
            builder.AddComponentParameter(159, "Payment", Pos.DonePayment);
            builder.AddComponentParameter(160, "OnNew", EventCallback.Factory.Create(this, NewSaleAsync));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }
        if (IsDone && Pos.LastResult is { } result && Pos.DoneTotals is { } doneTotals)
        {
            builder.OpenElement(161, "section");
            builder.AddAttribute(162, "class", "k-cart k-cart-done");
            builder.AddAttribute(163, "aria-label", "Paragon wystawiony");
            builder.OpenComponent<KasaDone>(164);
            builder.AddComponentParameter(165, "Result", result);
            builder.AddComponentParameter(166, "ReceiptId", Pos.ReceiptId);
            builder.AddComponentParameter(167, "OrderNumber", Pos.OrderNumber);
            builder.AddComponentParameter(168, "Totals", doneTotals);
            builder.AddComponentParameter(169, "Payment", Pos.DonePayment);
            builder.AddComponentParameter(170, "Paper", Pos.Cart.Paper);
            builder.AddComponentParameter(171, "EReceiptsStored", _fiscal.StoreImagesInDatabase);
            builder.AddComponentParameter(172, "AutoReturnSeconds", _pos.AutoReturnSeconds);
            // No details link in standalone device mode.
            builder.AddComponentParameter(173, "DetailsHref", RunAsKasa ? null : "receiptDetails/" + Pos.ReceiptId);
            builder.AddComponentParameter(174, "OnNew", EventCallback.Factory.Create(this, NewSaleAsync));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // The live cart gets every edit callback; quantity and note callbacks arrive as tuples.
        builder.OpenComponent<KasaCart>(175);
        builder.AddComponentParameter(176, "Cart", Pos.Cart);
        builder.AddComponentParameter(177, "Totals", Totals);
        builder.AddComponentParameter(178, "OrderNumber", Pos.OrderNumber);
        builder.AddComponentParameter(179, "Cashier", Pos.Cashier);
        builder.AddComponentParameter(180, "CashiersEnabled", _cashiersEnabled);
        builder.AddComponentParameter(181, "Training", Pos.IsTraining);
        builder.AddComponentParameter(182, "Editable", Pos.CanEdit);
        builder.AddComponentParameter(183, "CanPay", CanPay);
        builder.AddComponentParameter(184, "Issuing", Pos.Stage == PosCartStage.Issuing);
        builder.AddComponentParameter(185, "IssuingSlow", IssuingSlow);
        builder.AddComponentParameter(186, "EReceiptAllowed", EReceiptAllowed);
        builder.AddComponentParameter(187, "PaperOnlyReason", PaperOnlyReason);
        builder.AddComponentParameter(188, "Banner", CartBanner);
        builder.AddComponentParameter(189, "EmptyNote", EmptyNote);
        builder.AddComponentParameter(190, "SheetOpen", _sheetOpen);
        builder.AddComponentParameter(191, "Selected", _selectedLine);
        builder.AddComponentParameter(192, "Flash", _flashLine);
        builder.AddComponentParameter(193, "OnSelect", EventCallback.Factory.Create<Guid?>(this, key => _selectedLine = key));
        builder.AddComponentParameter(194, "OnQty", EventCallback.Factory.Create<(PosCartLine, int)>(this, ChangeQty));
        builder.AddComponentParameter(195, "OnRemove", EventCallback.Factory.Create<PosCartLine>(this, RemoveLineAsync));
        builder.AddComponentParameter(196, "OnLineDiscount", EventCallback.Factory.Create<PosCartLine>(this, OpenLineDiscountAsync));
        builder.AddComponentParameter(197, "OnNote", EventCallback.Factory.Create<(PosCartLine, string)>(this, SetNote));
        builder.AddComponentParameter(198, "OnPay", EventCallback.Factory.Create<PosPayment>(this, method => PayAsync(method, sale)));
        builder.AddComponentParameter(199, "OnMore", EventCallback.Factory.Create(this, () => Open(KasaDialog.More)));
        builder.AddComponentParameter(200, "OnPark", EventCallback.Factory.Create(this, OpenPark));
        builder.AddComponentParameter(201, "OnDiscount", EventCallback.Factory.Create(this, () => OpenDiscountAsync(null)));
        builder.AddComponentParameter(202, "OnTogglePaper", EventCallback.Factory.Create(this, TogglePaper));
        builder.AddComponentParameter(203, "OnCashier", EventCallback.Factory.Create(this, () => Open(KasaDialog.Cashier)));
        builder.AddComponentParameter(204, "OnToggleSheet", EventCallback.Factory.Create(this, () => _sheetOpen = !_sheetOpen));
        builder.CloseComponent();
    }

    void RenderDialog(RenderTreeBuilder builder, PosSaleContext cashSale, PosSaleContext dialogSale)
    {
        // One cancel callback shared by all dialogs, so cancelling always goes through
        // CloseDialog.
        var cancel = EventCallback.Factory.Create(this, CloseDialog);
        switch (_dialog)
        {
            case KasaDialog.Modifiers:
                // Nothing is drawn when the product was cleared, even if _dialog still names this
                // dialog.
                if (_modProduct is null) break;
                builder.OpenComponent<KasaModifierDialog>(205);
                builder.AddComponentParameter(206, "Product", _modProduct);
                builder.AddComponentParameter(207, "Groups", _modGroups);
                builder.AddComponentParameter(208, "ImageSrc", ImageOf(_modProduct));
                builder.AddComponentParameter(209, "Color", KasaVisuals.TileColor(_modProduct, _catById));
                builder.AddComponentParameter(210, "MaxNameLength", MaxNameLength);
                builder.AddComponentParameter(211, "PriceOverride", _modPrice);
                builder.AddComponentParameter(212, "OnAdd", EventCallback.Factory.Create<PosCartLine>(this, line => AddModifiedLineAsync(line, dialogSale)));
                builder.AddComponentParameter(213, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.Variants:
                if (_variantTile is null) break;
                builder.OpenComponent<KasaVariantDialog>(214);
                builder.AddComponentParameter(215, "GroupName", _variantTile.Title);
                builder.AddComponentParameter(216, "Variants", _variantTile.Variants);
                builder.AddComponentParameter(217, "OnPick", EventCallback.Factory.Create<PosProduct>(this, product => PickVariantAsync(product, dialogSale)));
                builder.AddComponentParameter(218, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            // Confirmation uses the payment's captured sale, not the dialog sale.
            case KasaDialog.PaymentConfirmation:
                builder.OpenComponent<KasaPaymentConfirmation>(219);
                builder.AddComponentParameter(220, "Payment", _confirmedPayment);
                builder.AddComponentParameter(221, "Amount", _confirmationAmount);
                builder.AddComponentParameter(222, "OnConfirm", EventCallback.Factory.Create(this, () => ConfirmPaymentAsync(cashSale)));
                builder.AddComponentParameter(223, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            // A null product makes the dialog ask for a manual line instead of a price.
            case KasaDialog.Price:
                builder.OpenComponent<KasaPriceDialog>(224);
                builder.AddComponentParameter(225, "Product", _priceProduct);
                builder.AddComponentParameter(226, "MaxNameLength", MaxNameLength);
                builder.AddComponentParameter(227, "OnPrice", EventCallback.Factory.Create<decimal>(this, price => PriceEnteredAsync(price, dialogSale)));
                builder.AddComponentParameter(228, "OnManual", EventCallback.Factory.Create<PosCartLine>(this, line => AddManualAsync(line, dialogSale)));
                builder.AddComponentParameter(229, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.Discount:
                builder.OpenComponent<KasaDiscountDialog>(230);
                builder.AddComponentParameter(231, "Training", Pos.IsTraining);
                builder.AddComponentParameter(232, "Cart", Pos.Cart);
                builder.AddComponentParameter(233, "LineKey", _discountLine);
                builder.AddComponentParameter(234, "Presets", _presets);
                builder.AddComponentParameter(235, "Settings", _pos);
                builder.AddComponentParameter(236, "Cashier", Pos.Cashier);
                builder.AddComponentParameter(237, "HasManager", _hasManager);
                builder.AddComponentParameter(238, "OnApply", EventCallback.Factory.Create<KasaDiscountChange>(this, change => ApplyDiscount(change, dialogSale)));
                builder.AddComponentParameter(239, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.Cash:
                builder.OpenComponent<KasaCashDialog>(240);
                builder.AddComponentParameter(241, "Training", Pos.IsTraining);
                builder.AddComponentParameter(242, "Retry", Pos.LastResult?.Status == ReceiptIssueStatus.NotPrintedRetry);
                builder.AddComponentParameter(243, "ToPay", Totals.ToPay);
                // The cash dialog is busy whenever the cart is locked, for example while issuing.
                builder.AddComponentParameter(244, "Busy", !Pos.CanEdit);
                builder.AddComponentParameter(245, "OnIssue", EventCallback.Factory.Create<decimal>(this, received => CashIssueAsync(received, cashSale)));
                builder.AddComponentParameter(246, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.Park:
                builder.OpenComponent<KasaParkDialog>(247);
                builder.AddComponentParameter(248, "Busy", _busy);
                builder.AddComponentParameter(249, "OnPark", EventCallback.Factory.Create<string>(this, ParkAsync));
                builder.AddComponentParameter(250, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.Parked:
                builder.OpenComponent<KasaParkedDialog>(251);
                // Tells the dialog whether a restore will swap out a non-empty editable cart.
                builder.AddComponentParameter(252, "CurrentHasLines", Pos.Cart.Lines.Count > 0 && Pos.CanEdit);
                builder.AddComponentParameter(253, "Busy", _busy);
                builder.AddComponentParameter(254, "User", Pos.Cashier);
                builder.AddComponentParameter(255, "OnRestore", EventCallback.Factory.Create<KasaRestore>(this, RestoreAsync));
                // The dialog reports its own count changes, for example after deleting a parked
                // cart, so the badge follows.
                builder.AddComponentParameter(256, "OnCountChanged", EventCallback.Factory.Create<int>(this, n => _parkedCount = n));
                builder.AddComponentParameter(257, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.Menu:
                builder.OpenComponent<KasaMenuDialog>(258);
                builder.AddComponentParameter(259, "Training", Pos.IsTraining);
                builder.AddComponentParameter(260, "Cashier", _cashiersEnabled ? Pos.Cashier : null);
                builder.AddComponentParameter(261, "ParkedCount", _parkedCount);
                builder.AddComponentParameter(262, "ManagerNeedsPin", _hasManager || RunAsKasa);
                builder.AddComponentParameter(263, "ShowFullProgram", true);
                builder.AddComponentParameter(264, "Note", MenuNote);
                builder.AddComponentParameter(265, "OnAction", EventCallback.Factory.Create<KasaMenuAction>(this, MenuActionAsync));
                builder.AddComponentParameter(266, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            // Same component as the menu, but it always passes the cashier and has no note.
            case KasaDialog.Cashier:
                builder.OpenComponent<KasaMenuDialog>(267);
                builder.AddComponentParameter(268, "Training", Pos.IsTraining);
                builder.AddComponentParameter(269, "Cashier", Pos.Cashier);
                builder.AddComponentParameter(270, "ParkedCount", _parkedCount);
                builder.AddComponentParameter(271, "ManagerNeedsPin", _hasManager || RunAsKasa);
                builder.AddComponentParameter(272, "ShowFullProgram", true);
                builder.AddComponentParameter(273, "OnAction", EventCallback.Factory.Create<KasaMenuAction>(this, MenuActionAsync));
                builder.AddComponentParameter(274, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.Recent:
                builder.OpenComponent<KasaRecentDialog>(275);
                builder.AddComponentParameter(276, "ShowDetails", !RunAsKasa);
                builder.AddComponentParameter(277, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.More:
                builder.OpenComponent<KasaMoreDialog>(278);
                builder.AddComponentParameter(279, "Training", Pos.IsTraining);
                builder.AddComponentParameter(280, "HasLines", Pos.Cart.Lines.Count > 0 && Pos.CanEdit);
                builder.AddComponentParameter(281, "Paper", Pos.Cart.Paper);
                builder.AddComponentParameter(282, "EReceiptAllowed", EReceiptAllowed);
                builder.AddComponentParameter(283, "EmailAllowed", EmailAllowed);
                builder.AddComponentParameter(284, "PaperOnlyReason", PaperOnlyReason);
                builder.AddComponentParameter(285, "BuyerText", BuyerText);
                builder.AddComponentParameter(286, "KidAllowed", KidAllowed);
                builder.AddComponentParameter(287, "KidText", KidText);
                builder.AddComponentParameter(288, "OnAction", EventCallback.Factory.Create<KasaMoreAction>(this, MoreActionAsync));
                builder.AddComponentParameter(289, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.Buyer:
                builder.OpenComponent<KasaBuyerDialog>(290);
                builder.AddComponentParameter(291, "Nip", Pos.Cart.Nip);
                builder.AddComponentParameter(292, "Email", Pos.Cart.Email);
                builder.AddComponentParameter(293, "EmailAllowed", EmailAllowed);
                builder.AddComponentParameter(294, "OnSave", EventCallback.Factory.Create<(string, string)>(this, SaveBuyer));
                builder.AddComponentParameter(295, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.Kid:
                builder.OpenComponent<KasaKidDialog>(296);
                builder.AddComponentParameter(297, "Kid", Pos.Cart.Kid);
                builder.AddComponentParameter(298, "OnSave", EventCallback.Factory.Create<string>(this, SaveKid));
                builder.AddComponentParameter(299, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.ManagerPin:
                builder.OpenComponent<PosManagerPinDialog>(300);
                builder.AddComponentParameter(301, "Title", _pinTitle);
                builder.AddComponentParameter(302, "Message", _pinMessage);
                builder.AddComponentParameter(303, "Permission", _pinPermission);
                builder.AddComponentParameter(304, "RequestedBy", Pos.Cashier);
                builder.AddComponentParameter(305, "Details", _pinDetails);
                builder.AddComponentParameter(306, "OnApproved", EventCallback.Factory.Create<PosApproval>(this, PinApprovedAsync));
                builder.AddComponentParameter(307, "OnCancel", cancel);
                builder.CloseComponent();
                break;
            case KasaDialog.CreateManager:
                builder.OpenComponent<PosCreateManagerDialog>(308);
                builder.AddComponentParameter(309, "Intro", "Tryb kierownika chroni ustawienia kasy PIN-em. Utwórz konto kierownika.");
                builder.AddComponentParameter(310, "OnCreated", EventCallback.Factory.Create<PosUserInfo>(this, ManagerCreatedAsync));
                builder.AddComponentParameter(311, "OnCancel", cancel);
                builder.CloseComponent();
                break;
        }
    }

    /// <summary>Okno paragonu o nieznanym wyniku: sprawdź ponownie albo wystaw jako nowy.</summary>
    void RenderUnknown(RenderTreeBuilder builder)
    {
        // Drawn outside the dialog switch whenever the result is unknown, so no other dialog can
        // hide it.
        if (Pos.Stage != PosCartStage.Unknown) return;
        builder.OpenComponent<PosDialog>(312);
        builder.AddComponentParameter(313, "Title", "Nie wiadomo, czy paragon został wystawiony");
        builder.AddComponentParameter(314, "Size", "md");
        builder.AddComponentParameter(315, "Id", "kasa-unknown");
        builder.AddComponentParameter(316, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(317, "p");
            b.AddContent(318, "Połączenie z drukarką przerwało się w trakcie paragonu ");
            b.AddContent(319, Pos.OrderNumber);
            b.AddContent(320, ". Sprawdź w drukarce (wydruk albo e-paragon), zanim wystawisz go ponownie.");
            b.CloseElement();
            // The printer message is added in a shortened form under the main text.
            if (Pos.LastResult is { } last && !string.IsNullOrWhiteSpace(last.Message))
            {
                b.OpenElement(321, "p");
                b.AddAttribute(322, "class", "kd-muted");
                b.AddContent(323, KasaMessages.Short(last.Message));
                b.CloseElement();
            }
            // The warning appears only on the second step, right before the cashier confirms there
            // is no receipt.
            if (_confirmReopen)
                b.AddMarkupContent(324, "<div class=\"kd-note\">Jeśli paragon jednak powstał, nowy będzie drugim paragonem za tę samą sprzedaż. Pozycje zostaną w koszyku.</div>");
        }));
        builder.AddComponentParameter(325, "Footer", (RenderFragment)(b =>
        {
            // The confirm step replaces the normal buttons until the cashier cancels or confirms.
            if (_confirmReopen)
            {
                b.OpenElement(326, "button");
                b.AddAttribute(327, "type", "button");
                b.AddAttribute(328, "class", "kd-btn kd-btn-soft");
                b.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmReopen = false));
                b.AddContent(330, "Anuluj");
                b.CloseElement();
                b.OpenElement(332, "button");
                b.AddAttribute(333, "type", "button");
                b.AddAttribute(334, "class", "kd-btn kd-btn-warn");
                b.AddAttribute(335, "id", "kasa-reopen-yes");
                b.AddAttribute(336, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReopenAsNew));
                b.AddContent(337, "Tak, paragonu nie ma");
                b.CloseElement();
                return;
            }
            b.OpenElement(338, "button");
            b.AddAttribute(339, "type", "button");
            b.AddAttribute(340, "class", "kd-btn kd-btn-soft");
            b.AddAttribute(341, "disabled", _busy);
            // The first click only asks for confirmation; nothing changes until the second button.
            b.AddAttribute(342, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmReopen = true));
            b.AddContent(343, "Paragonu nie ma — wystaw jako nowy");
            b.CloseElement();
            b.OpenElement(345, "button");
            b.AddAttribute(346, "type", "button");
            b.AddAttribute(347, "class", "kd-btn kd-btn-main");
            b.AddAttribute(348, "id", "kasa-recheck");
            b.AddAttribute(349, "disabled", _busy);
            b.AddAttribute(350, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RecheckAsync));
            b.AddContent(351, "Sprawdź jeszcze raz");
            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A new _loginKey forces a fresh KasaLogin instance, so typed PINs and selections from the
    /// previous person are discarded.
    /// </summary>
    void RenderLogin(RenderTreeBuilder builder)
    {
        if (!ShowLogin) return;
        builder.OpenComponent<KasaLogin>(352);
        builder.AddComponentParameter(353, "People", _users);
        builder.AddComponentParameter(354, "PinOnly", _pos.PinOnlyLogin);
        // When locked, the login names and preselects the cashier who was logged in.
        builder.AddComponentParameter(355, "LockedFor", _locked ? Pos.Cashier?.Name : null);
        builder.AddComponentParameter(356, "PreselectUserId", _locked ? Pos.Cashier?.Id : null);
        builder.AddComponentParameter(357, "OnLoggedIn", EventCallback.Factory.Create<PosUserInfo>(this, LoggedInAsync));
        builder.SetKey(_loginKey);
        builder.CloseComponent();
    }

    /// <summary>
    /// While a dialog is open only error toasts show; an info toast stays hidden, but its timer
    /// keeps running.
    /// </summary>
    void RenderToast(RenderTreeBuilder builder)
    {
        if (_toast is not { } toast || (_dialog != KasaDialog.None && !toast.Error)) return;
        builder.OpenElement(358, "div");
        builder.AddAttribute(359, "class", "k-toast " + (toast.Error ? "err" : ""));
        builder.AddAttribute(360, "role", "status");
        builder.AddAttribute(361, "aria-live", "polite");
        builder.OpenComponent<KasaIcon>(362);
        builder.AddComponentParameter(363, "Name", toast.Error ? "x" : "check");
        builder.AddComponentParameter(364, "Size", 20);
        builder.AddComponentParameter(365, "Stroke", "2.5");
        builder.CloseComponent();
        builder.OpenElement(367, "span");
        builder.AddContent(368, toast.Text);
        builder.CloseElement();
        // The undo button appears only when ShowToast received an undo action.
        if (toast.Undo is not null)
        {
            builder.OpenElement(369, "button");
            builder.AddAttribute(370, "type", "button");
            builder.AddAttribute(371, "class", "k-toast-undo");
            builder.AddAttribute(372, "id", "kasa-undo");
            builder.AddAttribute(373, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UndoAsync));
            builder.AddContent(374, "Cofnij");
            builder.CloseElement();
        }
        builder.OpenElement(375, "button");
        builder.AddAttribute(376, "type", "button");
        builder.AddAttribute(377, "class", "k-toast-x");
        builder.AddAttribute(378, "aria-label", "Zamknij");
        // Closing by hand clears the toast; its timer then finds a different toast object and
        // leaves it.
        builder.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _toast = null));
        builder.OpenComponent<KasaIcon>(380);
        builder.AddComponentParameter(381, "Name", "x");
        builder.AddComponentParameter(382, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    // ------------------------------------------------------------ dane stanu

    const decimal MaxQty = PosCartCalculator.MaxPackagingQuantity;
    /// <summary>
    /// Both limits come from the cart calculator, so the page rejects lines and packaging
    /// quantities the calculator would also reject.
    /// </summary>
    const int MaxLines = PosCartCalculator.MaxLines;

    /// <summary>
    /// Page-lifetime token for every service call, delay and loop; cancelled and disposed in
    /// DisposeAsync.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    IJSObjectReference _js;
    DotNetObjectReference<Kasa> _dotNetRef;
    ElementReference _search;
    /// <summary>
    /// Starts with non-null printer details so properties that read them work before settings load.
    /// </summary>
    FiscalUserSettings _fiscal = new() { PrinterConnectionDetails = new() };
    PosSettings _pos = new();
    PosDeviceSettings _device;
    List<PosUser> _users = new();
    List<PosCategory> _categories = new();
    Dictionary<int, PosCategory> _catById = new();
    List<KasaRailItem> _railItems = new();
    /// <summary>
    /// "all" as the start value makes the first catalog load choose favourites or the first rail
    /// item.
    /// </summary>
    string _railKey = "all";
    List<PosTile> _tiles = new();
    Dictionary<int, string> _images = new();
    HashSet<int> _withModifiers = new();
    /// <summary>
    /// True before the first load, so tiles show loading instead of the empty-category text.
    /// </summary>
    bool _loadingTiles = true;
    string _query = "";
    List<PosDiscountPreset> _presets = new();
    bool _paused;
    bool _cashiersEnabled;
    bool _hasManager;
    /// <summary>
    /// Assumes touch until the JS init reports the pointer type.
    /// </summary>
    bool _coarsePointer = true;
    /// <summary>
    /// Token for the current search, linked to _cts; replaced on each keystroke.
    /// </summary>
    CancellationTokenSource _searchCts;
    KasaDialog _dialog = KasaDialog.None;
    bool _sheetOpen;
    Guid? _selectedLine;
    Guid? _flashLine;
    int? _flashProduct;
    /// <summary>
    /// Validation errors from the last issue attempt; any cart edit clears them.
    /// </summary>
    IReadOnlyList<string> _errors = Array.Empty<string>();
    /// <summary>
    /// Shared by the price and modifier paths: filled in AddProductAsync and read after the price
    /// is entered.
    /// </summary>
    List<PosModifierGroup> _modGroups = new();
    PosProduct _modProduct;
    decimal? _modPrice;
    PosTile _variantTile;
    PosProduct _priceProduct;
    bool _confirmReopen;
    Guid? _discountLine;
    /// <summary>
    /// Defaults used before AskPin first fills these fields.
    /// </summary>
    KasaPinPurpose _pinPurpose = KasaPinPurpose.Manager;
    PosPermission _pinPermission = PosPermission.Settings;
    string _pinTitle = "PIN kierownika";
    string _pinMessage;
    string _pinDetails;
    /// <summary>
    /// Set by switch-cashier and idle with the cashier kept; logout and login clear it.
    /// </summary>
    bool _locked;
    int _loginKey; // rosnąca generacja ekranu logowania — stan nie przenosi się między kasjerami
    int _parkedCount;
    KasaToast _toast;
    /// <summary>
    /// Raised by every ShowToast; timers compare it to know whether their toast is still the
    /// newest.
    /// </summary>
    int _toastSeq;

    /// <summary>Cel zdarzeń aktywności: wywołuje akcję bez odświeżania widoku po każdym dotknięciu.</summary>
    sealed class ActivityHandler : IHandleEvent
    {
        /// <summary>
        /// Action run for each activity event; it comes from Pos.TouchActivity.
        /// </summary>
        readonly Action _action;

        public ActivityHandler(Action action) => _action = action;

        public void Invoke() => _action();

        /// <summary>
        /// Unlike ComponentBase, this receiver only invokes the callback and never calls
        /// StateHasChanged, so activity events cost no render.
        /// </summary>
        public Task HandleEventAsync(EventCallbackWorkItem callback, object arg) => callback.InvokeAsync(arg);
    }
}
