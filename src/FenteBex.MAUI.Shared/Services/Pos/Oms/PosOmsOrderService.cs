/*
 * Pushes fiscalized till receipts into an online shop's order system as orders, one order per
 * receipt. Each run first queues recent receipts that have no order row yet. It then works through
 * the due rows for the active gateway and finally uploads e-receipt files to orders created within
 * the last day. A row that might already have produced an order is marked Unknown and is searched
 * for by its marker before any new attempt, so a lost response does not create a second order.
 * Each step opens its own database context, and the semaphore keeps passes from overlapping.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

[LogSource("Kasa")]
public sealed class PosOmsOrderService
{
    private readonly IDbContextFactory<ApplicationDbContext> _db;
    private readonly FiscalSettingsResolver _settings;
    private readonly PosSettingsService _pos;
    private readonly IPosOmsGatewayFactory _gatewayFactory;
    private readonly PosOmsGate _gate;
    private readonly ApiServiceFactory _api;
    private readonly IEReceiptPdfSource _pdf;
    private readonly TimeProvider _time;
    private readonly ILogger<PosOmsOrderService> _log;
    /// <summary>
    /// Allows one pass of RunOnceAsync at a time, so two callers cannot enqueue or create orders
    /// for the same receipts at once.
    /// </summary>
    private readonly SemaphoreSlim _run = new(1, 1);

    /// <summary>
    /// Rows created longer ago than this are no longer picked up by ProcessDueAsync or
    /// RetryNowAsync, so they stay in whatever state they last reached.
    /// </summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromDays(3);

    /// <summary>
    /// Only orders whose row was last updated within this window get their files uploaded by
    /// SendFilesAsync.
    /// </summary>
    public static readonly TimeSpan FilesWindow = TimeSpan.FromDays(1);

    /// <summary>
    /// At most this many receipts are queued per run, oldest fiscalization date first.
    /// </summary>
    internal const int EnqueueBatch = 50;

    public PosOmsOrderService(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        FiscalSettingsResolver settingsResolver,
        PosSettingsService posSettings,
        IPosOmsGatewayFactory gatewayFactory,
        PosOmsGate gate,
        ApiServiceFactory apiFactory,
        IEReceiptPdfSource pdfSource,
        TimeProvider time,
        ILogger<PosOmsOrderService> log)
    {
        _db = dbFactory;
        _settings = settingsResolver;
        _pos = posSettings;
        _gatewayFactory = gatewayFactory;
        _gate = gate;
        _api = apiFactory;
        _pdf = pdfSource;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Maps the attempt count to the wait before the next try: 0 or 1 gives 1 min, 2 gives 5 min, 3
    /// gives 15 min, and 4 or more gives 1 h. After the first create attempt, Attempts is 1, so the
    /// row is due again a minute later.
    /// </summary>
    public static TimeSpan Backoff(int attempts) => attempts switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(5),
        3 => TimeSpan.FromMinutes(15),
        _ => TimeSpan.FromHours(1)
    };

    /// <summary>
    /// Returns the number of orders confirmed as created in this pass. It returns 0 without
    /// touching the database when the feature is off, no gateway matches the fiscal settings, the
    /// marker field id is 0 or no target order status is set. BuildDraftAsync relies on that last
    /// check for its non-null StatusId.
    /// </summary>
    public async Task<int> RunOnceAsync(CancellationToken ct)
    {
        var pos = await _pos.GetAsync(ct).ConfigureAwait(false);
        if (!pos.OmsOrdersEnabled)
            return 0;

        var settings = _settings.GetFiscalUserSettings(false);
        var gateway = _gatewayFactory.Create(settings);
        if (gateway is null || pos.MarkerFieldId == 0 || string.IsNullOrWhiteSpace(pos.OmsOrderStatusId))
            return 0;

        // The order of steps matters: newly queued rows become due at once because NextAttemptAt
        // is null, and files are sent after processing so orders created in this pass are
        // included.
        await _run.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await EnqueueAsync(gateway.Kind, pos, ct).ConfigureAwait(false);

            var done = await ProcessDueAsync(gateway, settings, pos, ct).ConfigureAwait(false);

            await SendFilesAsync(settings, ct).ConfigureAwait(false);
            return done;
        }
        finally
        {
            _run.Release();
        }
    }

    /// <summary>
    /// Queues at most EnqueueBatch receipts and returns how many rows were actually saved. Nothing
    /// is queued until a start time has been configured.
    /// </summary>
    internal async Task<int> EnqueueAsync(PosOmsKind kind, PosSettings pos, CancellationToken ct)
    {
        var fromUtc = pos.OmsOrdersFromUtc;
        if (fromUtc is null)
            return 0;

        // The start time is kept in UTC, but the query compares it with FiscalizationDate. It is
        // converted to the provider's local zone first, so the comparison is between local times.
        var fromLocal = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(fromUtc.Value, DateTimeKind.Utc),
            _time.LocalTimeZone);

        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);

        // A receipt is a candidate only if it came from the till, has a fiscal id, was fiscalized
        // at or after the start time, and has no order row yet under any OMS.
        var candidates = await db.Receipts.AsNoTracking()
            .Where(r => r.Source == "KASA"
                && r.FiscalId != null
                && r.FiscalizationDate >= fromLocal
                && !db.PosOmsOrders.Any(o => o.KasaReceiptId == r.ReceiptId))
            .OrderBy(r => r.FiscalizationDate)
            .Select(r => new { r.ReceiptId, r.OrderNumber, r.FiscalId })
            .Take(EnqueueBatch)
            .ToListAsync(ct).ConfigureAwait(false);

        if (candidates.Count == 0)
            return 0;

        var now = _time.GetUtcNow().UtcDateTime;
        var oms = PosOmsKinds.Name(kind);

        var enqueued = 0;
        foreach (var r in candidates)
        {
            db.PosOmsOrders.Add(new PosOmsOrder
            {
                KasaReceiptId = r.ReceiptId,
                Oms = oms,
                State = PosOmsOrderState.Pending,
                Marker = PosOmsMarker.Build(r.ReceiptId, r.OrderNumber, r.FiscalId),
                CreatedAt = now,
                UpdatedAt = now
            });
            // Each row is saved on its own so that one rejected insert does not lose the others in
            // the batch.
            try
            {
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                enqueued++;
            }
            catch (DbUpdateException)
            {
                // The failed entity would otherwise stay tracked as Added, and every later
                // SaveChangesAsync in the loop would try it again and fail. A rejected receipt is
                // simply not counted.
                db.ChangeTracker.Clear();
            }
        }

        if (enqueued > 0)
            _log.LogInformation("Kasa|Do wysłania do sklepu: {Count} nowych paragonów kasy", enqueued);

        return enqueued;
    }

    /// <summary>
    /// Loads the ids of due rows first and then handles each one in a fresh context. A slow or
    /// failing row therefore does not hold one long-lived context. Failed rows are retried too,
    /// since only Created rows are excluded.
    /// </summary>
    private async Task<int> ProcessDueAsync(
        IPosOmsGateway gateway,
        FiscalUserSettings settings,
        PosSettings pos,
        CancellationToken ct)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var giveUp = now - GiveUpAfter;
        var oms = PosOmsKinds.Name(gateway.Kind);

        List<int> due;
        await using (var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            due = await db.PosOmsOrders.AsNoTracking()
                .Where(o => o.Oms == oms
                    && o.State != PosOmsOrderState.Created
                    && o.CreatedAt >= giveUp
                    && (o.NextAttemptAt == null || o.NextAttemptAt <= now))
                .OrderBy(o => o.Id)
                .Select(o => o.Id)
                .ToListAsync(ct).ConfigureAwait(false);
        }

        var done = 0;
        foreach (var id in due)
        {
            ct.ThrowIfCancellationRequested();
            if (await ProcessOneAsync(id, gateway, settings, pos, ct).ConfigureAwait(false))
                done++;
        }

        return done;
    }

    /// <summary>
    /// Handles one queued row and returns true when the order is known to exist in the shop. The
    /// result is true either because the row was already Created, because a marker search found the
    /// order, or because this attempt created it.
    /// </summary>
    internal async Task<bool> ProcessOneAsync(
        int id,
        IPosOmsGateway gateway,
        FiscalUserSettings settings,
        PosSettings pos,
        CancellationToken ct)
    {
        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);

        var row = await db.PosOmsOrders.FirstOrDefaultAsync(o => o.Id == id, ct).ConfigureAwait(false);
        // Returns false for a missing row and true for a row that was already created, for example
        // by a concurrent path.
        if (row is null || row.State == PosOmsOrderState.Created)
            return row is not null;

        var receipt = await db.Receipts.AsNoTracking()
            .Include(r => r.Products)
            .FirstOrDefaultAsync(r => r.ReceiptId == row.KasaReceiptId, ct).ConfigureAwait(false);

        var now = _time.GetUtcNow().UtcDateTime;

        // Without the receipt or its fiscal id, no draft can be built. The row flips Pending or
        // Failed to Unknown, and Unknown to Failed. Both states are retried after an hour until
        // GiveUpAfter passes.
        if (receipt is null || string.IsNullOrWhiteSpace(receipt.FiscalId))
        {
            row.LastError = "Nie ma tego paragonu w bazie programu (albo nie ma numeru) — zamówienie nie zostanie założone.";
            row.State = row.State == PosOmsOrderState.Unknown ? PosOmsOrderState.Failed : PosOmsOrderState.Unknown;
            row.UpdatedAt = now;
            row.NextAttemptAt = now + TimeSpan.FromHours(1);
            // CancellationToken.None makes the new state persist even if the run is being
            // cancelled.
            await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
            return false;
        }

        var markerField = pos.MarkerFieldId;
        var status = pos.OmsOrderStatusId;

        // Przy pierwszej próbie wiemy, że w sklepie tego zamówienia nie ma — bo go nie wysłaliśmy.
        // Szukanie po znaczniku ma sens dopiero przy kolejnej próbie, gdy poprzednia wyszła
        // z niewiadomym wynikiem.
        if (row.Attempts > 0 || row.State == PosOmsOrderState.Unknown)
        {
            // The search uses the marker field and status stored with the earlier attempt, falling
            // back to the current settings. If the settings change between tries, it still looks
            // where the first order would have been written.
            string? found;
            try
            {
                found = await gateway.FindOrderByMarkerAsync(
                    PosOmsMarker.SearchPrefix(row.KasaReceiptId),
                    row.MarkerFieldId ?? markerField,
                    row.OmsStatusId ?? status,
                    row.CreatedAt,
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Nie potrafię sprawdzić w sklepie, czy zamówienie już jest.
                // Bezpiecznie: nie zakładam; sprawdzę następnym razem.
                row.LastError = "Nie udało się sprawdzić w sklepie, czy zamówienie już jest: " + ex.Message;
                // Attempts is not increased here, so a lookup failure after the first attempt
                // keeps retrying every minute. No new order is created until the lookup succeeds.
                row.UpdatedAt = now;
                row.NextAttemptAt = now + Backoff(row.Attempts);
                await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);

                _log.LogWarning("Kasa|{Order}|Nie sprawdzono zamówienia w sklepie po znaczniku ({Reason}) — ponowię",
                    receipt.OrderNumber, ex.Message);
                return false;
            }

            if (found is not null)
            {
                MarkCreated(row, found, now);
                await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
                // The order was made by an earlier attempt whose response was lost, so the row is
                // closed without creating another one.
                await WakeLinkWriteAsync(db, row, settings).ConfigureAwait(false);

                _log.LogWarning("Kasa|{Order}|Zamówienie {OmsOrderId} już było w sklepie (znalezione po znaczniku) — nie zakładam drugiego",
                    receipt.OrderNumber, found);
                return true;
            }
        }

        // The draft is built before any state changes, so a failure here leaves the row as it was.
        PosOmsOrderDraft draft = await BuildDraftAsync(db, gateway.Kind, receipt, row.Marker, markerField, pos, ct).ConfigureAwait(false);

        // The row is stored as Unknown with its attempt count and backoff before the network call.
        // If the process stops during the call, the next run treats the row as possibly created
        // and searches by marker first.
        row.Attempts++;
        // Do czasu odpowiedzi z sieci wynik założenia zamówienia jest niewiadomy.
        row.State = PosOmsOrderState.Unknown;
        row.OmsStatusId = status;
        row.MarkerFieldId = markerField;
        row.UpdatedAt = now;
        row.NextAttemptAt = now + Backoff(row.Attempts);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // The create call, the recording of its outcome and the save all happen inside the gate's
        // scope.
        using (_gate.Enter())
        {
            try
            {
                var orderId = await gateway.CreateOrderAsync(draft, ct).ConfigureAwait(false);
                MarkCreated(row, orderId, _time.GetUtcNow().UtcDateTime);

                _log.LogInformation("Kasa|{Order}|Założono zamówienie {OmsOrderId} w {Oms} (paragon {FiscalId}, status {Status})",
                    receipt.OrderNumber, orderId, PosOmsKinds.Label(gateway.Kind), receipt.FiscalId, status);
            }
            catch (PosOmsRejectedException ex)
            {
                // Sklep wyraźnie odrzucił — zamówienia nie ma.
                row.State = PosOmsOrderState.Failed;
                // Failed rows stay eligible in ProcessDueAsync. Because Attempts is now above 0,
                // the next try still searches by marker before creating again. The logged minutes
                // come from the same backoff, for example 5 after the second attempt.
                row.LastError = ex.Message;

                _log.LogWarning("Kasa|{Order}|Sklep nie przyjął zamówienia (próba {Attempt}): {Reason} — ponowię za {Minutes} min",
                    receipt.OrderNumber, row.Attempts, ex.Message, (int)Backoff(row.Attempts).TotalMinutes);
            }
            catch (Exception ex)
            {
                // Nie wiemy, czy zamówienie powstało: sieć padła po drodze albo odpowiedzi nie ma.
                row.State = PosOmsOrderState.Unknown;
                // A PosOmsUncertainException already carries a message written for this case, so
                // it is stored as it is. Any other exception gets a prefix saying the outcome is
                // unknown.
                row.LastError = ex is PosOmsUncertainException ? ex.Message : "Nie wiadomo, czy zamówienie powstało: " + ex.Message;

                _log.LogWarning("Kasa|{Order}|Nie wiadomo, czy zamówienie powstało w sklepie ({Reason}) — sprawdzę po znaczniku przed kolejną próbą",
                    receipt.OrderNumber, ex.Message);
            }

            row.UpdatedAt = _time.GetUtcNow().UtcDateTime;
            // Saved without the token so that the outcome of a call that has already reached the
            // shop is never lost to cancellation.
            await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // Dopiero gdy już wiadomo, że zamówienie jest — prosimy o zapis linku.
        if (row.State == PosOmsOrderState.Created)
            await WakeLinkWriteAsync(db, row, settings).ConfigureAwait(false);

        // Cancellation is checked only after everything has been saved, so a cancelled run still
        // records what happened.
        ct.ThrowIfCancellationRequested();
        return row.State == PosOmsOrderState.Created;
    }

    /// <summary>
    /// Makes the receipt's e-receipt link due for writing to the shop order immediately by setting
    /// its retry time to now. This is done only when the link writer is configured, the link is
    /// uploaded and not revoked, and it has not been written yet.
    /// </summary>
    private async Task WakeLinkWriteAsync(ApplicationDbContext db, PosOmsOrder row, FiscalUserSettings settings)
    {
        if (!EReceiptLinkOmsWriter.IsConfigured(settings))
            return;

        var now = _time.GetUtcNow().UtcDateTime;

        // ExecuteUpdateAsync runs directly in the database and does not depend on the context's
        // tracked entities.
        await db.Receipts
            .Where(r => r.ReceiptId == row.KasaReceiptId
                && r.Source == "KASA"
                && r.LinkUploadedAt != null
                && r.LinkRevokedAt == null
                && r.LinkOmsWrittenAt == null)
            .ExecuteUpdateAsync(set => set
                .SetProperty(r => r.LinkOmsNextRetryAt, now), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Clearing NextAttemptAt and LastError takes the row out of RetryNowAsync's set and out of the
    /// summary's last issue. The id is trimmed before it is stored and later used for file uploads.
    /// </summary>
    private static void MarkCreated(PosOmsOrder row, string orderId, DateTime now)
    {
        row.State = PosOmsOrderState.Created;
        row.OmsOrderId = orderId.Trim();
        row.LastError = null;
        row.NextAttemptAt = null;
        row.UpdatedAt = now;
    }

    /// <summary>
    /// Zamówienie budowane z paragonu wraz z pozycjami: na każdą linię idzie nazwa, ilość,
    /// cena brutto i stawka VAT z paragonu.
    /// </summary>
    internal static async Task<PosOmsOrderDraft> BuildDraftAsync(
        ApplicationDbContext db,
        PosOmsKind kind,
        Receipt receipt,
        string marker,
        int markerField,
        PosSettings pos,
        CancellationToken ct)
    {
        // Catalog entries from other origins, and entries without an external id, are never
        // matched.
        var origin = PosOmsKinds.Origin(kind);

        // Pozycje dopasowujemy do katalogu sklepu: najpierw po SKU, potem po EAN, na końcu
        // po nazwie — tylko gdy dopasowanie jest jednoznaczne.
        var skus = receipt.Products.Select(p => p.Sku).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        var eans = receipt.Products.Select(p => p.Ean).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        var names = receipt.Products.Select(p => p.Name).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();

        var catalog = await db.PosProducts.AsNoTracking()
            .Where(p => p.Origin == origin
                && p.ExternalId != null
                && (p.Sku != null && skus.Contains(p.Sku)
                    || p.Ean != null && eans.Contains(p.Ean)
                    || names.Contains(p.Name)))
            .Select(p => new { p.Sku, p.Ean, p.Name, p.ExternalId, p.ExternalVariantId })
            .ToListAsync(ct).ConfigureAwait(false);

        // Returns the shop product and variant ids for a line, or two nulls. Each later key is
        // tried only if the previous one did not give exactly one match. For example, a SKU shared
        // by two catalog entries falls through to the EAN. If that is unique, its ids are used;
        // otherwise the name decides, and a tie there leaves the line unlinked.
        ValueTuple<string?, string?> Resolve(ReceiptProduct line)
        {
            // Rabat zapisany jako ujemna pozycja — nie ma takiego produktu, w katalogu
            // dopasowałby się przypadkiem produkt o tej samej nazwie, więc nie szukamy w ogóle.
            if (line.Name == "Rabat" && line.PriceBrutto < 0m)
                return (null, null);

            // Lines without a SKU start with an empty list, which sends them straight to the EAN
            // or name checks.
            var matches = !string.IsNullOrWhiteSpace(line.Sku)
                ? catalog.Where(c => c.Sku == line.Sku).ToList()
                : [];

            if (matches.Count != 1 && !string.IsNullOrWhiteSpace(line.Ean))
                matches = catalog.Where(c => c.Ean == line.Ean).ToList();

            if (matches.Count != 1)
                matches = catalog.Where(c => c.Name == line.Name).ToList();

            return matches.Count == 1
                ? (matches[0].ExternalId, matches[0].ExternalVariantId)
                : (null, null);
        }

        // Every receipt line becomes an order line, in receipt order, whether or not a catalog
        // match was found. Blank SKU and EAN values are sent as null.
        var lines = receipt.Products.Select(p =>
        {
            var (productId, variantId) = Resolve(p);
            return new PosOmsOrderLine(
                p.Name, p.Quantity, p.PriceBrutto, p.TaxRate,
                string.IsNullOrWhiteSpace(p.Sku) ? null : p.Sku,
                string.IsNullOrWhiteSpace(p.Ean) ? null : p.Ean,
                productId, variantId);
        }).ToList();

        // FiscalId and StatusId can be non-null-asserted because ProcessOneAsync and RunOnceAsync
        // have already rejected empty values. SoldAt falls back to DateAdd when FiscalizationDate
        // holds the default minimum. InventoryId is filled only for BaseLinker.
        return new PosOmsOrderDraft
        {
            KasaReceiptId = receipt.ReceiptId,
            KasaOrderNumber = receipt.OrderNumber,
            FiscalId = receipt.FiscalId!,
            Marker = marker,
            MarkerFieldId = markerField,
            StatusId = pos.OmsOrderStatusId!,
            PaymentMethod = pos.OmsOrderPaymentMethod,
            DeliveryMethod = pos.OmsOrderDeliveryMethod,
            BuyerEmail = receipt.BuyerEmail,
            Nip = string.IsNullOrWhiteSpace(receipt.Nip) ? null : receipt.Nip,
            Paper = receipt.BypassEParagon,
            SoldAt = receipt.FiscalizationDate > DateTime.MinValue ? receipt.FiscalizationDate : receipt.DateAdd,
            Lines = lines,
            InventoryId = kind == PosOmsKind.BaseLinker
                ? pos.BaseLinkerInventoryId
                : null
        };
    }

    /// <summary>
    /// Wgrywa pliki e-paragonu (JWS i wizualizację) do zamówień założonych w sklepie
    /// w ostatnim oknie czasowym.
    /// </summary>
    private async Task SendFilesAsync(FiscalUserSettings settings, CancellationToken ct)
    {
        // Nothing is uploaded when neither file field is configured.
        if (settings.FileExtraFieldIdForVisualisation <= 0 && settings.FileExtraFieldIdForJSON <= 0)
            return;

        var since = _time.GetUtcNow().UtcDateTime - FilesWindow;

        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The rows are tracked, unlike the other queries, because their FilesSentAt is changed and
        // saved at the end. Twenty rows are handled per run; the rest wait for later runs within
        // the window.
        var due = await db.PosOmsOrders
            .Where(o => o.State == PosOmsOrderState.Created
                && o.FilesSentAt == null
                && o.OmsOrderId != null
                && o.UpdatedAt >= since)
            .OrderBy(o => o.Id)
            .Take(20)
            .ToListAsync(ct).ConfigureAwait(false);

        if (due.Count == 0)
            return;

        var api = _api.GetApiService(settings.ApplicationType);

        foreach (var row in due)
        {
            var receipt = await db.Receipts.AsNoTracking()
                .Where(r => r.ReceiptId == row.KasaReceiptId)
                .Select(r => new { r.BypassEParagon, r.PrinterEreceiptResponse, r.OrderNumber })
                .FirstOrDefaultAsync(ct).ConfigureAwait(false);

            var now = _time.GetUtcNow().UtcDateTime;

            // Bez paragonu w bazie albo z pominiętym e-paragonem nie ma czego wgrywać — oznaczamy
            // jako załatwione. Bez odpowiedzi drukarki z e-paragonem czekamy na kolejny przebieg.
            if (receipt is null || receipt.BypassEParagon)
            {
                row.FilesSentAt = now;
                continue;
            }

            // No printer response yet means no files to build. FilesSentAt stays null, so later
            // runs try again until the row leaves FilesWindow.
            if (string.IsNullOrEmpty(receipt.PrinterEreceiptResponse))
                continue;

            // Each configured field is uploaded on its own, and the row is marked only after both
            // uploads succeed.
            try
            {
                var (receiptPdf, jws) = _pdf.BuildPdfs(receipt.PrinterEreceiptResponse);

                if (settings.FileExtraFieldIdForJSON > 0)
                    await api.AddOrderFileField(row.OmsOrderId!, settings.FileExtraFieldIdForJSON, jws, "jws.pdf", ct).ConfigureAwait(false);

                if (settings.FileExtraFieldIdForVisualisation > 0)
                    await api.AddOrderFileField(row.OmsOrderId!, settings.FileExtraFieldIdForVisualisation, receiptPdf, "paragon.pdf", ct).ConfigureAwait(false);

                row.FilesSentAt = now;

                _log.LogInformation("Kasa|{Order}|E-paragon wgrany do zamówienia {OmsOrderId} w sklepie",
                    receipt.OrderNumber, row.OmsOrderId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _log.LogWarning("Kasa|{Order}|Nie wgrano e-paragonu do zamówienia {OmsOrderId}: {Reason} — ponowię",
                    receipt.OrderNumber, row.OmsOrderId, ex.Message);
            }
        }

        // A single save at the end stores every FilesSentAt set in the loop. It ignores
        // cancellation, so uploads that succeeded are not sent again.
        await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the wait on every unfinished row inside the GiveUpAfter window, so the next run
    /// processes them at once. It returns the number of rows changed. Attempts is left as it is, so
    /// later backoffs continue from the same count.
    /// </summary>
    public async Task<int> RetryNowAsync(CancellationToken ct)
    {
        var giveUp = _time.GetUtcNow().UtcDateTime - GiveUpAfter;

        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);

        return await db.PosOmsOrders
            .Where(o => o.State != PosOmsOrderState.Created
                && o.CreatedAt >= giveUp
                && o.NextAttemptAt != null)
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.NextAttemptAt, (DateTime?)null), ct).ConfigureAwait(false);
    }

    public async Task<PosOmsOrdersSummary> GetSummaryAsync(CancellationToken ct)
    {
        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Counts rows per state in one grouped query. Cur turns a state with no rows into 0.
        var counts = await db.PosOmsOrders.AsNoTracking()
            .GroupBy(o => o.State)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(ct).ConfigureAwait(false);

        int Cur(PosOmsOrderState s) => counts.FirstOrDefault(c => c.Key == s)?.Count ?? 0;

        // Shows the newest error among rows that are not Created, or null if there is none.
        var lastIssue = await db.PosOmsOrders.AsNoTracking()
            .Where(o => o.State != PosOmsOrderState.Created && o.LastError != null)
            .OrderByDescending(o => o.UpdatedAt)
            .Select(o => o.LastError)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // The cast to nullable makes MaxAsync return null instead of throwing when no order has
        // been created yet.
        var lastSent = await db.PosOmsOrders.AsNoTracking()
            .Where(o => o.State == PosOmsOrderState.Created)
            .MaxAsync(o => (DateTime?)o.UpdatedAt, ct).ConfigureAwait(false);

        return new PosOmsOrdersSummary(
            Cur(PosOmsOrderState.Created),
            Cur(PosOmsOrderState.Pending),
            Cur(PosOmsOrderState.Unknown),
            Cur(PosOmsOrderState.Failed),
            lastIssue,
            lastSent);
    }
}
