/*
 * Mirrors an online store's product catalog into the local till's product table. A manual refresh
 * or a background call goes through SyncAsync, which lets only one run hold the lock at a time.
 * That run fetches either the items changed since the last sync or the whole catalog through the
 * gateway, merges them into PosProducts in one transaction via UpsertAsync, and then downloads
 * missing product pictures while reporting progress. Merging matches products by origin, external
 * id and variant id, gives each a receipt name that stays unique after truncation, and holds back
 * VAT rate changes that conflict with rates sold since the last daily report. In-memory timestamps
 * of the last sync and the last full pass decide whether the next background run is incremental or
 * full, and disposal cancels and awaits a pending manual refresh.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>
/// Katalog towarów z Sellasist albo BaseLinkera — lustro do kasy.
///
/// <para>Scalanie idzie po (źródło, towar, wariant), nie po nazwie. Klucz wyszukiwania nazwy
/// (<see cref="PosProduct.NameKey"/>) powstaje przy każdej zmianie nazwy. Stawki VAT idą przez
/// <see cref="PosCartCalculator.IsKnownRate"/>. Towarów sprzedanych od ostatniego raportu
/// dobowego nie przestawia się po cichu na inną stawkę (<see cref="PosPluGuard"/>).</para>
/// </summary>
[LogSource("Kasa")]
public sealed class PosCatalogSyncService : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// A background run becomes a full pass once this much time has passed since the last full one.
    /// Only a full pass whose fetch reports the catalog complete archives products missing from the
    /// store.
    /// </summary>
    public static readonly TimeSpan FullSyncEvery = TimeSpan.FromHours(6);

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly FiscalSettingsResolver _settingsResolver;
    private readonly PosSettingsService _posSettings;
    private readonly IPosOmsGatewayFactory _gatewayFactory;
    private readonly PosImageStore _images;
    private readonly PosPluGuard _pluGuard;
    private readonly TimeProvider _time;
    private readonly ILogger<PosCatalogSyncService> _log;
    /// <summary>
    /// Optional. When null, the limiter is not configured and image downloads from the API host are
    /// not throttled, although they are still counted as requests.
    /// </summary>
    private readonly PosOmsRateLimiter? _requestLimiter;
    /// <summary>
    /// Token for manual refreshes and for disposal. A caller's token only ends that caller's wait
    /// (see WaitAsync below), while this token stops the run itself when the service is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _manualTask and _disposeTask together, so a refresh cannot start after disposal has
    /// begun.
    /// </summary>
    private readonly object _manualGate = new();
    /// <summary>
    /// The shared manual run. RefreshAsync callers that arrive while it is still incomplete join it
    /// instead of starting another.
    /// </summary>
    private Task<PosCatalogSyncResult>? _manualTask;
    private Task? _disposeTask;
    /// <summary>
    /// One-slot semaphore held for the whole of SyncAsync. IsRunning is true while it is taken,
    /// whether by a manual run or a background run.
    /// </summary>
    private readonly SemaphoreSlim _run = new(1, 1);
    /// <summary>
    /// Set only after an upsert succeeds. These values live in memory, so a new instance starts
    /// with a full pass.
    /// </summary>
    private DateTime? _lastFullUtc;
    /// <summary>
    /// Start time of the last sync that reached the commit. Two minutes before this point becomes
    /// the "since" of the next incremental fetch.
    /// </summary>
    private DateTime? _lastSyncUtc;
    private readonly object _progressGate = new();
    /// <summary>
    /// Latest progress snapshot. It is written under _progressGate and read without the lock
    /// through Volatile.Read.
    /// </summary>
    private PosCatalogImageProgress _imageProgress;
    /// <summary>
    /// Starts at DateTimeOffset's default value, so the first non-forced update always notifies.
    /// </summary>
    private DateTimeOffset _lastProgressNotification;

    public PosCatalogSyncService(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        FiscalSettingsResolver settingsResolver,
        PosSettingsService posSettings,
        IPosOmsGatewayFactory gatewayFactory,
        PosImageStore images,
        PosPluGuard pluGuard,
        TimeProvider time,
        ILogger<PosCatalogSyncService> log,
        PosOmsRateLimiter? requestLimiter = null)
    {
        _dbFactory = dbFactory;
        _settingsResolver = settingsResolver;
        _posSettings = posSettings;
        _gatewayFactory = gatewayFactory;
        _images = images;
        _pluGuard = pluGuard;
        _time = time;
        _log = log;
        _requestLimiter = requestLimiter;
    }

    /// <summary>
    /// Assigned by SyncAsync after every run that got the semaphore, and by the generic failure
    /// handler of a manual refresh.
    /// </summary>
    public PosCatalogSyncResult LastResult { get; private set; }

    public PosCatalogImageProgress ImageProgress => Volatile.Read(ref _imageProgress);

    public event Action? ImageProgressChanged;

    /// <summary>
    /// Always stores the snapshot but raises the event at most once per 250 ms unless forced. For
    /// example, updates at 0, 100 and 300 ms notify at 0 and 300 ms only. The event is raised after
    /// this method's own lock block.
    /// </summary>
    private void SetImageProgress(PosCatalogImageProgress progress, bool force = false)
    {
        bool notify;
        lock (_progressGate)
        {
            Volatile.Write(ref _imageProgress, progress);
            var now = _time.GetUtcNow();
            notify = force || now - _lastProgressNotification >= TimeSpan.FromMilliseconds(250);
            if (notify)
                _lastProgressNotification = now;
        }

        if (notify)
            ImageProgressChanged?.Invoke();
    }

    public bool IsRunning => _run.CurrentCount == 0;

    /// <summary>Ręczne pobranie katalogu: pełne przejście razem ze zdjęciami.</summary>
    public Task<PosCatalogSyncResult> RefreshAsync(CancellationToken ct)
        => RefreshAsync(false, ct);

    /// <summary>
    /// Checks the caller's token first, then either starts a full manual sync on the thread pool or
    /// joins the one in progress. A joining caller's forceImages value has no effect on the run it
    /// joins.
    /// </summary>
    public Task<PosCatalogSyncResult> RefreshAsync(bool forceImages, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_manualGate)
        {
            ObjectDisposedException.ThrowIf(_disposeTask is not null, this);
            // Starts a new run when there is none or the last one has completed.
            if (_manualTask is not { IsCompleted: false })
                _manualTask = Task.Run(async () =>
                {
                    try
                    {
                        // Even here the result can be the "already running" failure, because a
                        // background sync may hold the semaphore.
                        return await SyncAsync(
                            true,
                            true,
                            _lifetime.Token,
                            forceImages).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                        when (_lifetime.IsCancellationRequested)
                    {
                        // Cancellation caused by shutdown becomes a failed result rather than an
                        // exception, so the await in DisposeCoreAsync and waiting callers complete
                        // normally.
                        return PosCatalogSyncResult.Failed(
                            "Pobieranie przerwane przy zamykaniu programu.",
                            _time.GetUtcNow().UtcDateTime);
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(
                            ex,
                            "Kasa|Błąd pobierania katalogu i zdjęć w tle");
                        // Any other error is logged and stored as a generic failure, and the
                        // returned task does not fault.
                        return LastResult = PosCatalogSyncResult.Failed(
                            "Nie udało się pobrać katalogu. Sprawdź dziennik zdarzeń.",
                            _time.GetUtcNow().UtcDateTime);
                    }
                    finally
                    {
                        // Final notification so listeners refresh after the run ends, whether it
                        // succeeded or failed.
                        ImageProgressChanged?.Invoke();
                    }
                }, CancellationToken.None);
            // The caller's token only abandons this wait. The shared run continues under
            // _lifetime.
            return _manualTask.WaitAsync(ct);
        }
    }

    /// <summary>
    /// Blocks the calling thread until the asynchronous disposal completes.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Repeated calls return the same disposal task, so disposal runs once.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_manualGate)
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Cancels first so a pending manual run stops, and only then awaits it. The CTS is
        // disposed last, after nothing reads its token any more.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        Task<PosCatalogSyncResult>? manual;
        // RefreshAsync refuses new runs once _disposeTask is set, and both are handled under this
        // lock, so this is the last manual task that can exist.
        lock (_manualGate)
            manual = _manualTask;
        if (manual is not null)
            await manual.ConfigureAwait(false);
        _lifetime.Dispose();
    }

    /// <summary>Automatyczne odświeżanie. Co <see cref="FullSyncEvery"/>
    /// przejście pełne (bierze cały sklep i wie co zniknęło), resztę przyrostowo.</summary>
    internal Task<PosCatalogSyncResult> BackgroundSyncAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        // A full pass runs when there has been none yet or six hours have elapsed. For example,
        // with the last full pass at 08:00, a run at 13:59 is incremental and a run at 14:00 is
        // full.
        var full = _lastFullUtc is not { } last || now - last >= FullSyncEvery;
        return SyncAsync(full, false, ct);
    }

    internal async Task<PosCatalogSyncResult> SyncAsync(
        bool full,
        bool manual,
        CancellationToken ct,
        bool forceImages = false)
    {
        // Captured before taking the semaphore. It is used as the failure timestamp and later as
        // the new sync mark.
        var started = _time.GetUtcNow().UtcDateTime;
        // Drugi równolegle uruchomiony sync niczego nie zyska i dałby dwa zestawy zdjęć
        if (!await _run.WaitAsync(0, ct).ConfigureAwait(false))
            return PosCatalogSyncResult.Failed(
                "Pobieranie katalogu już trwa — poczekaj chwilę.",
                started);
        // WaitAsync(0) above returns false at once when the slot is taken, so a second run gets a
        // failed result instead of queueing.
        try
        {
            var result = await SyncCoreAsync(
                full,
                manual,
                started,
                ct,
                forceImages).ConfigureAwait(false);
            // Every run that acquired the semaphore updates LastResult, whether it succeeded or
            // failed.
            LastResult = result;
            if (result.Ok)
                _log.LogInformation(
                    "Kasa|Katalog ze sklepu ({Mode}): dodano {Added}, zmieniono {Updated}, archiwum {Archived}, błędy {Errors}, zdjęcia {Images}, zapytań {Requests}",
                    result.Full ? "pełny" : "zmiany",
                    result.Added,
                    result.Updated,
                    result.Archived,
                    result.Errors,
                    result.Images,
                    result.Requests);
            else
                _log.LogWarning(
                    "Kasa|Katalog ze sklepu nie został pobrany: {Error}",
                    result.Error);
            return result;
        }
        finally
        {
            // Released in finally so an exception or cancellation cannot block later runs.
            // Listeners are notified afterwards.
            _run.Release();
            ImageProgressChanged?.Invoke();
        }
    }

    /// <summary>
    /// Steps run in order: settings, gateway check, fetch, upsert, timestamps, images.
    /// Configuration problems and fetch errors return failed results, while errors in the upsert or
    /// image steps propagate to the caller.
    /// </summary>
    private async Task<PosCatalogSyncResult> SyncCoreAsync(
        bool full,
        bool manual,
        DateTime started,
        CancellationToken ct,
        bool forceImages)
    {
        var settings = await _posSettings.GetAsync(ct).ConfigureAwait(false);
        if (settings.CatalogSource == PosCatalogSource.None)
            return PosCatalogSyncResult.Failed(
                "Wybierz w ustawieniach kasy, z którego sklepu brać towary.",
                started);

        var user = _settingsResolver.GetFiscalUserSettings();
        var gateway = _gatewayFactory.Create(user);
        // The gateway must exist and match the chosen source. For example, if the source is
        // Sellasist but the configured key produces a BaseLinker gateway, the run fails with a
        // message naming Sellasist.
        if (gateway is null
            || PosOmsKinds.CatalogSource(gateway.Kind) != settings.CatalogSource)
            return PosCatalogSyncResult.Failed(
                "Program nie ma połączenia z "
                + (settings.CatalogSource == PosCatalogSource.Sellasist
                    ? "Sellasist" : "Base")
                + " — sprawdź klucz w ustawieniach e-paragonu.",
                started);
        // Configured from the same user settings before any request is made.
        _requestLimiter?.Configure(user);

        var origin = PosOmsKinds.Origin(gateway.Kind);
        var request = new PosOmsCatalogRequest(
            settings.BaseLinkerInventoryId,
            settings.BaseLinkerWarehouseId,
            settings.BaseLinkerPriceGroupId,
            true);
        // Receipt line length for the connected printer. It caps every name produced by
        // UniqueName.
        var maxName = PosNames.MaxFor(user.PrinterConnectionDetails);

        IReadOnlyList<PosOmsCatalogItem> items;
        var complete = false;
        var requests = 0;
        try
        {
            IReadOnlyList<PosOmsCatalogItem>? fromChanges = null;
            // An incremental fetch happens only when a full pass was not asked for and an earlier
            // sync exists. The two-minute overlap re-fetches items changed near the previous
            // start, and these merge to the same values.
            if (!full && _lastSyncUtc is { } since)
                fromChanges = await gateway.GetChangedItemsAsync(
                    request,
                    since - TimeSpan.FromMinutes(2),
                    ct).ConfigureAwait(false);
            // A null result from the change query falls back to a full fetch and marks the run
            // full, so _lastFullUtc is updated too.
            if (fromChanges is not null)
            {
                items = fromChanges;
                full = false;
            }
            else
            {
                var fromScratch = await gateway.GetCatalogAsync(request, ct).ConfigureAwait(false);
                items = fromScratch.Items;
                // Only a complete catalog may archive missing products.
                complete = fromScratch.Complete;
                full = true;
            }
            // Request counts are read only from the HTTP gateway. Other gateways report 0.
            requests = (gateway as PosOmsHttpGateway)?.RequestCount ?? 0;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException
            && ct.IsCancellationRequested))
        {
            _log.LogWarning(ex, "Kasa|Błąd pobierania katalogu ze sklepu");
            return PosCatalogSyncResult.Failed(
                "Nie udało się pobrać towarów ze sklepu: " + ex.Message,
                started);
        }

        // archiveMissing needs both a full fetch and a complete one. This path always passes
        // images as included.
        var result = await UpsertAsync(
            origin,
            items,
            archiveMissing: full && complete,
            imagesIncluded: true,
            maxName,
            ct).ConfigureAwait(false);
        // Reached only after the upsert commits. If it throws, the marks stay unchanged and the
        // next run fetches the same window again.
        _lastSyncUtc = started;
        if (full)
            _lastFullUtc = started;

        // Runs after the commit, using its own database context.
        var images = await DownloadImagesAsync(origin, user, forceImages, ct).ConfigureAwait(false);
        return result with
        {
            Images = images.Downloaded,
            Full = full,
            Requests = requests + images.Requests,
            FinishedAtUtc = _time.GetUtcNow().UtcDateTime
        };
    }

    /// <summary>
    /// Loads every product and indexes them, creates unknown categories first, and then handles
    /// each item: add, update, or skip with a problem message. It then archives unseen products,
    /// saves and commits. Images and Requests are returned as 0 for the caller to fill in.
    /// </summary>
    internal async Task<PosCatalogSyncResult> UpsertAsync(
        PosProductOrigin origin,
        IReadOnlyList<PosOmsCatalogItem> items,
        bool archiveMissing,
        bool imagesIncluded,
        int maxNameLength,
        CancellationToken ct)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var problems = new List<string>();
        var added = 0;
        var updated = 0;
        var archived = 0;
        var errors = 0;

        // Stawki towarów sprzedanych od ostatniego raportu dobowego — nie wolno ich
        // przestawiać po cichu, PLU na tych liniach musi być zgodne z raportem dobowym
        var sold = await _pluGuard.SoldRatesSinceLastReportAsync(ct).ConfigureAwait(false);

        // Odczyt i zapis idą w jednej transakcji
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The transaction covers the category save and the product save, so cancellation before
        // commit keeps neither.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        var all = await db.PosProducts.ToListAsync(ct).ConfigureAwait(false);
        // Only this origin's products that have an external id. A null variant id becomes "" to
        // match the item keys, and for duplicate keys the first product wins.
        var mine = all
            .Where(p => p.Origin == origin && p.ExternalId is not null)
            .GroupBy(p => (p.ExternalId, p.ExternalVariantId ?? ""))
            .ToDictionary(g => g.Key, g => g.First());
        // Built over products of every origin, because receipt names must be distinct across the
        // whole till. ToDictionary expects every stored NameKey to be distinct.
        var keys = all.ToDictionary(p => p.NameKey, p => p, StringComparer.Ordinal);
        var categories = await db.PosCategories
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // New products are numbered after the current maximum: max+1, max+2, and so on.
        var sortOrder = all.Count == 0 ? 0 : all.Max(p => p.SortOrder);

        var seen = new HashSet<(string, string)>();
        // Category names are trimmed and cut to 60 characters, deduplicated case-insensitively,
        // and names already present are dropped. For example, "Napoje" and "napoje " yield one
        // name, or none if "NAPOJE" already exists.
        var discoveredCategories = items
            .Select(static i => CategoryName(i.Category))
            .Where(static c => c is not null)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Where(n => !categories.Any(c => string.Equals(
                c.Name,
                n,
                StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
        if (discoveredCategories.Count > 0)
        {
            // New categories are placed after the highest existing sort order.
            var nextCategoryOrder = categories.Count == 0
                ? 0
                : categories.Max(static c => c.SortOrder);
            foreach (var name in discoveredCategories)
            {
                var category = new PosCategory
                {
                    Name = name!,
                    SortOrder = ++nextCategoryOrder
                };
                categories.Add(category);
                db.PosCategories.Add(category);
            }
            // Saved before the products so the new categories get the ids that CategoryId looks
            // up.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        // Returns null for a blank name or a name with no matching category.
        int? CategoryId(string? name)
        {
            var key = CategoryName(name);
            if (key is null)
                return null;
            return categories.FirstOrDefault(c =>
                    string.Equals(c.Name, key, StringComparison.CurrentCultureIgnoreCase))
                ?.Id;
        }

        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            // Ids are trimmed, and one that is blank or longer than 64 characters becomes "". An
            // item without a usable id, or repeating a key already seen in this batch, is skipped
            // silently, so the first occurrence wins.
            var ext = Code(item.ExternalId, 64) ?? "";
            var variant = Code(item.ExternalVariantId, 64) ?? "";
            var key = (ext, variant);
            if (ext.Length == 0 || !seen.Add(key))
                continue;

            mine.TryGetValue(key, out var existing);
            // Trimmed and cut to 200 characters. A blank name ends up empty and is reported.
            var display = Text(item.Name, 200) ?? "";
            if (display.Length == 0)
            {
                errors++;
                problems.Add("Towar " + ext + " nie ma nazwy w sklepie — pominięty.");
                continue;
            }
            // Stawki spoza zestawu kasy nie przyjmujemy po cichu
            if (item.TaxRate is not { } rate || !PosCartCalculator.IsKnownRate(rate))
            {
                errors++;
                problems.Add("„" + display + "” — sklep nie podaje stawki VAT, którą zna kasa. Uzupełnij stawkę w sklepie.");
                continue;
            }

            var ean = Code(item.Ean, 20);
            var sku = Code(item.Sku, 50);
            var group = Text(item.VariantGroup, 100);
            // Null means images are not being synced. "" means the store gives no usable picture,
            // which includes a URL longer than 1000 characters.
            var imageUrl = imagesIncluded ? Code(item.ImageUrl, 1000) ?? "" : null;

            if (existing is null)
            {
                // Skipped without counting it as an error or an addition.
                if (item.Archived)
                    continue; // Archiwalnego, którego nie mamy, nie trzymamy

                // The distinguisher is the SKU if present, otherwise the EAN, otherwise the
                // variant id.
                var name = UniqueName(display, sku ?? ean ?? variant, maxNameLength, keys, null);
                if (name is null)
                {
                    errors++;
                    problems.Add("„" + display + "” — nie da się nadać unikalnej nazwy na paragonie.");
                    continue;
                }
                var nameKey = PosNames.Key(name);
                // If this receipt name was sold since the last report at another rate, adding it
                // now would pair the same name with two rates, so the addition waits.
                if (sold.TryGetValue(nameKey, out var soldRates)
                    && soldRates.Any(r => r != rate))
                {
                    errors++;
                    problems.Add("„" + name + "” — dziś sprzedany z inną stawką VAT. Dodam po raporcie dobowym.");
                    continue;
                }
                var product = new PosProduct
                {
                    Origin = origin,
                    ExternalId = ext,
                    ExternalVariantId = variant,
                    Name = name,
                    NameKey = nameKey,
                    DisplayName = display,
                    TaxRate = rate,
                    PriceBrutto = Math.Max(0, Math.Round(item.Price, 2)),
                    Sku = sku,
                    Ean = ean,
                    Stock = item.Stock,
                    ImageUrl = imagesIncluded && string.IsNullOrEmpty(imageUrl) ? "" : imageUrl,
                    CategoryId = CategoryId(item.Category),
                    VariantGroup = group,
                    SyncedAt = now,
                    CreatedAt = now,
                    UpdatedAt = now,
                    SortOrder = ++sortOrder,
                    IsArchived = item.Archived
                };
                db.PosProducts.Add(product);
                // Recorded at once so later items in the same batch see this name as taken.
                keys[nameKey] = product;
                added++;
                continue;
            }

            var changed = false;
            // Applies the value and marks the row changed only when the old and new values differ
            // under default equality.
            void Set<T>(T current, T next, Action<T> apply)
            {
                if (!EqualityComparer<T>.Default.Equals(current, next))
                {
                    apply(next);
                    changed = true;
                }
            }

            // Pozycji przejętej do ręcznego edytowania katalog nie rusza
            if (!existing.LocalOverride)
            {
                // Keeps the current receipt name while the display name is unchanged. Otherwise it
                // recomputes, passing the product as self so its own key counts as free, and falls
                // back to the old name if no unique name is found.
                var newName = existing.DisplayName == display && existing.Name.Length > 0
                    ? existing.Name
                    : UniqueName(display, sku ?? ean ?? variant, maxNameLength, keys, existing) ?? existing.Name;
                var nameKey = PosNames.Key(newName);
                // Dziś sprzedanego nie przestawiamy po cichu (PLU na paragonie)
                if (nameKey != existing.NameKey
                    && sold.TryGetValue(nameKey, out var soldRates)
                    && soldRates.Any(r => r != rate))
                    newName = existing.Name;
                // Re-keys the index so other items stop seeing the old name as taken and see the
                // new one as taken.
                if (newName != existing.Name)
                {
                    keys.Remove(existing.NameKey);
                    existing.Name = newName;
                    existing.NameKey = PosNames.Key(newName);
                    keys[existing.NameKey] = existing;
                    changed = true;
                }
                // Display name, price and variant group change only for products not taken over
                // for manual editing.
                Set(existing.DisplayName, display, v => existing.DisplayName = v);
                Set(existing.PriceBrutto, Math.Max(0, Math.Round(item.Price, 2)), v => existing.PriceBrutto = v);
                Set(existing.VariantGroup, group, v => existing.VariantGroup = v);
            }
            // Zmiana stawki towaru sprzedanego dziś z inną stawką czeka do raportu dobowego
            if (existing.TaxRate != rate)
            {
                // This check also applies to manually edited products. For example, if a product
                // was sold at 23 since the report and the store now says 8, it stays at 23 and an
                // error is reported. If all of its sold lines were already at 8, the change goes
                // through.
                if (sold.TryGetValue(existing.NameKey, out var soldRates)
                    && soldRates.Any(r => r != rate))
                {
                    errors++;
                    problems.Add("„" + existing.Name + "” — stawka VAT w sklepie zmieniła się, ale towar był dziś sprzedany ze starą. Zmienię po raporcie dobowym.");
                }
                else
                {
                    existing.TaxRate = rate;
                    changed = true;
                }
            }

            // SKU, EAN and stock always follow the store, even for manually edited products.
            Set(existing.Sku, sku, v => existing.Sku = v);
            Set(existing.Ean, ean, v => existing.Ean = v);
            Set(existing.Stock, item.Stock, v => existing.Stock = v);
            // A URL different from the stored one (null counted as "") is a change and marks the
            // row updated. A picture fetched from the old URL is dropped so the download step
            // fetches the new one; a picture set by hand (no stored URL) stays.
            if (imageUrl is not null && imageUrl != (existing.ImageUrl ?? ""))
            {
                if (!string.IsNullOrEmpty(existing.ImageUrl))
                    existing.ImagePath = null;
                existing.ImageUrl = imageUrl;
                changed = true;
            }
            else if (imageUrl is not null && existing.ImageUrl is null)
            {
                // A stored null with an incoming "" is filled in without marking the row updated.
                existing.ImageUrl = imageUrl;
            }

            // Kategoria uzupełniana ze sklepu tylko gdy kasa jej nie ma — własnego
            // urządzania sekcji nie nadpisuje
            if (existing.CategoryId is null && CategoryId(item.Category) is { } categoryId)
            {
                // The category lookup returns null for a blank or unknown name, so nothing is
                // assigned in that case.
                existing.CategoryId = categoryId;
                changed = true;
            }
            // Archiving follows the store, except that a manually edited product archived locally
            // stays archived even while the store lists it as active.
            var goArchived = item.Archived || (existing.IsArchived && existing.LocalOverride);
            Set(existing.IsArchived, goArchived, v => existing.IsArchived = v);
            // SyncedAt is stamped on every matched item. UpdatedAt and the counter change only
            // when something changed.
            existing.SyncedAt = now;
            if (changed)
            {
                existing.UpdatedAt = now;
                updated++;
            }
        }

        if (archiveMissing)
        {
            // Pusta odpowiedź sklepu nie może zarchiwizować całego katalogu
            if (seen.Count == 0 && mine.Count > 0)
                problems.Add("Sklep nie zwrócił żadnego towaru — nic nie przenoszę do archiwum. Sprawdź katalog w sklepie.");
            else
                foreach (var (key, existing) in mine)
                {
                    // Items skipped for a missing name or an unknown rate were added to seen
                    // before they were skipped, so they are not archived here.
                    if (seen.Contains(key) || existing.IsArchived)
                        continue;
                    existing.IsArchived = true;
                    existing.UpdatedAt = now;
                    archived++;
                }
        }

        // Both the category rows saved earlier and the product changes become permanent only at
        // this commit.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);

        // Problem messages are capped at 50. Full is set from archiveMissing here, and the caller
        // overwrites it.
        return new PosCatalogSyncResult(
            added,
            updated,
            archived,
            errors,
            0,
            problems.Take(50).ToList(),
            archiveMissing,
            0,
            now);
    }

    /// <summary>Nazwa naprawdę unikalna i dopasowana do linii paragonu: nazwy obcięte
    /// do tej samej długości przestają się odróżniać.</summary>
    internal static string? UniqueName(
        string displayName,
        string distinguisher,
        int maxLength,
        IReadOnlyDictionary<string, PosProduct> keys,
        PosProduct? self)
    {
        // A candidate is free when its key is non-empty and either unused or used by the product
        // being renamed.
        bool Free(string candidate)
        {
            var k = PosNames.Key(candidate);
            return k.Length > 0 && (!keys.TryGetValue(k, out var other) || ReferenceEquals(other, self));
        }

        // Cuts the base so that the base plus a space plus the suffix fits. For example, with
        // maxLength 20 and suffix "#2", there is room for 17 characters: "Kawa ziarnista Arabica
        // 1kg" becomes "Kawa ziarnista Ar #2".
        string Fit(string baseName, string suffix)
        {
            suffix = suffix.Length == 0 ? "" : " " + suffix;
            // At least one character of the base is kept, even when the suffix alone reaches
            // maxLength.
            var room = Math.Max(1, maxLength - suffix.Length);
            var head = baseName.Length > room ? baseName[..room].TrimEnd() : baseName;
            return (head + suffix).Trim();
        }

        var baseName = PosNames.Clean(displayName);
        var first = Fit(baseName, "");
        if (Free(first))
            return first;
        // Najpierw dopisek odróżniający wariant (EAN/SKU/kod), dopiero potem numer
        var extra = PosNames.Clean(distinguisher);
        // The distinguisher is used only if it is shorter than maxLength - 3. For example, at 20
        // it may be up to 16 characters.
        if (extra.Length > 0 && extra.Length < maxLength - 3)
        {
            var named = Fit(baseName, extra);
            if (Free(named))
                return named;
        }
        // Tries #2 through #999 and returns null if every one is taken.
        for (var n = 2; n < 1000; n++)
        {
            var candidate = Fit(baseName, "#" + n);
            if (Free(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>Jedno pobranie na adres zdjęcia, potem zapis do każdego towaru
    /// z tym adresem.</summary>
    private async Task<(int Downloaded, int Requests)> DownloadImagesAsync(
        PosProductOrigin origin,
        FiscalUserSettings settings,
        bool forceImages,
        CancellationToken ct)
    {
        // Groups are built in a short-lived no-tracking context that is disposed before any
        // download starts.
        List<IGrouping<string, PosProduct>> groups;
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            var products = await db.PosProducts.AsNoTracking()
                .Where(p => p.Origin == origin
                    && !p.IsArchived
                    && p.ImageUrl != null
                    && p.ImageUrl != "")
                .ToListAsync(ct)
                .ConfigureAwait(false);
            // Without forceImages, only products whose stored picture GetPath does not resolve are
            // included. Grouping by URL (ordinal) gives one download per URL.
            groups = products
                .Where(p => forceImages || _images.GetPath(p.ImagePath) is null)
                .GroupBy(p => p.ImageUrl!, StringComparer.Ordinal)
                .ToList();
        }

        var done = 0;
        var completed = 0;
        var failed = 0;
        // Progress counts products, not URLs.
        var total = groups.Sum(static g => g.Count());
        var apiRequests = 0;
        // Forced first update. The active flag is set only when there is work to do.
        SetImageProgress(new PosCatalogImageProgress(total, 0, 0, total > 0), force: true);
        try
        {
            // Up to four URLs download at once, so shared counters change under Interlocked or
            // _progressGate.
            await Parallel.ForEachAsync(
                groups,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = 4,
                    CancellationToken = ct
                },
                async (group, token) =>
            {
                var url = group.Key;
                // Only pictures served from the store API's host take a rate-limit slot and count
                // as requests.
                if (ImageUsesApiHost(settings, url))
                {
                    if (_requestLimiter is not null)
                        await _requestLimiter.WaitAsync(
                            PosOmsRateLimiter.Key(settings),
                            settings.ApiLimitPerMinute,
                            token).ConfigureAwait(false);
                    Interlocked.Increment(ref apiRequests);
                }
                var result = await _images
                    .DownloadAsync(url, token)
                    .ConfigureAwait(false);
                // A failed URL counts every product in its group as both completed and failed.
                if (!result.Ok)
                {
                    _log.LogDebug(
                        "Kasa|Nie pobrano zdjęcia towaru {Id}: {Reason}",
                        group.First().Id,
                        result.Error);
                    lock (_progressGate)
                    {
                        failed += group.Count();
                        completed += group.Count();
                        SetImageProgress(
                            new PosCatalogImageProgress(total, completed, failed, true));
                    }
                    return;
                }
                foreach (var product in group)
                {
                    // Every product with this URL gets the same downloaded file.
                    await _images.SetProductImageAsync(
                        product.Id,
                        result.FileName,
                        url,
                        token).ConfigureAwait(false);
                    Interlocked.Increment(ref done);
                    lock (_progressGate)
                    {
                        ++completed;
                        SetImageProgress(
                            new PosCatalogImageProgress(total, completed, failed, true));
                    }
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            // On cancellation or error, products not reached count as failed. For example, with
            // total 10, completed 6 and failed 1, the final report shows failed 5.
            SetImageProgress(
                new PosCatalogImageProgress(total, completed, failed + total - completed, false),
                force: true);
        }
        // Returns the products updated and the API-host requests made.
        return (done, apiRequests);
    }

    /// <summary>
    /// Compares hosts case-insensitively against the API root of the configured store type. The
    /// result is false if either URL is not absolute.
    /// </summary>
    internal static bool ImageUsesApiHost(FiscalUserSettings settings, string imageUrl)
        => Uri.TryCreate(
            PosOmsKinds.FromApplicationType(settings.ApplicationType) == PosOmsKind.BaseLinker
                ? BaseLinkerPosOmsGateway.ApiUrl(settings.ApiBaseUrl)
                : SellasistPosOmsGateway.ApiRoot(settings.ApiBaseUrl),
            UriKind.Absolute,
            out var api)
        && Uri.TryCreate(imageUrl, UriKind.Absolute, out var image)
        && string.Equals(api.Host, image.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An overlong code becomes null rather than being cut. For example, a 21-character EAN with
    /// max 20 is dropped.
    /// </summary>
    private static string? Code(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        var t = s.Trim();
        return t.Length <= max ? t : null; // za długi to nie EAN/SKU do wyszukiwania
    }

    /// <summary>
    /// Unlike Code, overlong text is truncated and then trimmed at the end.
    /// </summary>
    private static string? Text(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        var t = s.Trim();
        return t.Length <= max ? t : t[..max].TrimEnd();
    }

    /// <summary>
    /// Category creation and lookup both use this same 60-character form, so their comparisons
    /// match.
    /// </summary>
    internal static string? CategoryName(string? name) => Text(name, 60);
}
