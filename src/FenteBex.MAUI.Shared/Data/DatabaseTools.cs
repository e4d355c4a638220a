using FenteBex.Printers.Models;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Helper facade over <see cref="ApplicationDbContext"/> for printer-side operations. Every method opens
/// its own short-lived context (factory pattern) and disposes it, so background workers and the UI can
/// call these concurrently without sharing a single context.
/// </summary>
public class DatabaseTools
{
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

    public DatabaseTools(IDbContextFactory<ApplicationDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task AssignPrinterReceiptNumber(string receiptId, string receiptNumber)
    {
        using var db = _contextFactory.CreateDbContext();
        try
        {
            // The fiscal number and a local-time fiscalization date are written together in one
            // UPDATE. If no row has this id, nothing changes and no error is raised.
            await db.Receipts
                .Where(r => r.ReceiptId == receiptId)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(r => r.FiscalId, receiptNumber)
                    .SetProperty(r => r.FiscalizationDate, DateTime.Now));
        }
        catch (Exception e)
        {
            // The original exception text is embedded in the message so the printer receipt number
            // is not lost from the logs when the local save fails.
            throw new Exception($"Nie mogę ustawić numeru paragonu {receiptId} w lokalnej bazie. Numer paragonu fiskalnego: {receiptNumber}\r\n{e}");
        }
    }

    /// <summary>
    /// Persists the outcome of the last e-mail send attempt for <paramref name="receiptId"/>. A non-blank
    /// <paramref name="error"/> is the failure text; on success call it with <paramref name="sentAt"/> = now and a
    /// blank <paramref name="error"/> to clear a previously recorded failure.
    /// </summary>
    internal async Task RecordEmailSendResult(string receiptId, DateTime? sentAt, string? error)
    {
        using var db = _contextFactory.CreateDbContext();
        try
        {
            // Both columns are written on every call, so passing sentAt with a null or blank error
            // also overwrites any earlier failure text.
            await db.Receipts
                .Where(r => r.ReceiptId == receiptId)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(r => r.EmailSentAt, sentAt)
                    .SetProperty(r => r.EmailSentError, error));
        }
        catch (Exception e)
        {
            throw new Exception($"Nie mogę zapisać statusu wysylki email dla paragonu {receiptId}.\r\n{e}");
        }
    }

    internal async Task AssignPrinterEReceiptVisualizationBase64(string receiptId, string base64Image)
    {
        using var db = _contextFactory.CreateDbContext();
        try
        {
            // The image replaces any stored value. If no row has this id, the call does nothing.
            await db.Receipts
                .Where(r => r.ReceiptId == receiptId)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(r => r.PrinterEreceiptResponse, base64Image));
        }
        catch (Exception e)
        {
            throw new Exception($"Nie mogę zapisać obrazu paragonu {receiptId} w lokalnej bazie.\r\n{e}");

        }
    }

    public async Task StoreReceiptInDatabase(Receipt rp)
    {
        // rid is read before any save so the same id keys the existence check, the product
        // re-parenting and the error text, even after rp is attached to the context.
        string? rid = rp.ReceiptId;

        using var db = _contextFactory.CreateDbContext();
        try
        {
            // The existence check and the update that follows are separate statements with no
            // transaction, so two concurrent saves of a new receipt can both see "absent" and both
            // try to insert it.
            var exists = await db.Receipts
                .AsNoTracking()
                .AnyAsync(x => x.ReceiptId == rid);

            if (!exists)
            {
                // A first save inserts the header and its Products graph in one SaveChangesAsync,
                // and the replace-lines path below is skipped.
                db.Add(rp);
                await db.SaveChangesAsync();
                return;
            }

            // The delete, header update and re-insert share one transaction, so a failed save
            // rolls back and the receipt keeps its products.
            await using var transaction = await db.Database.BeginTransactionAsync();

            // delete old products
            await db.ReceiptProducts
                .Where(x => x.ReceiptId == rp.ReceiptId)
                .ExecuteDeleteAsync();

            // update header
            await db.Receipts
                .Where(x => x.ReceiptId == rp.ReceiptId)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(x => x.SeriesId, rp.SeriesId)
                    .SetProperty(x => x.ReceiptFullNr, rp.ReceiptFullNr)
                    .SetProperty(x => x.OrderNumber, rp.OrderNumber)
                    .SetProperty(x => x.DateAdd, rp.DateAdd)
                    .SetProperty(x => x.PaymentMethod, rp.PaymentMethod)
                    .SetProperty(x => x.Nip, rp.Nip)

                    .SetProperty(x => x.FiscalId, x => rp.FiscalId ?? x.FiscalId)
                    .SetProperty(x => x.PrinterEreceiptResponse, x => rp.PrinterEreceiptResponse ?? x.PrinterEreceiptResponse)
                    // per-receipt "Nie używaj eParagonu" toggle - updated so editing the receipt re-saves the choice
                    .SetProperty(x => x.BypassEParagon, rp.BypassEParagon)
                    // persist the buyer e-mail exactly (blank allowed)
                    .SetProperty(x => x.BuyerEmail, rp.BuyerEmail)
                    .SetProperty(x => x.EmailDelivery, rp.EmailDelivery)
                    // the ERP order key is refreshed too, so editing a receipt can correct or backfill it
                    .SetProperty(x => x.ErpOrderKey, rp.ErpOrderKey)
                    // cashier identity is optional, so a null value here must never wipe one captured earlier
                    .SetProperty(x => x.CashierUserId, x => rp.CashierUserId ?? x.CashierUserId)
                    .SetProperty(x => x.CashierName, x => rp.CashierName ?? x.CashierName));

            // Products are re-inserted as new rows. Id is zeroed so the database assigns fresh
            // keys in place of the ids of the rows deleted above, and ReceiptId is forced to rid
            // so every line belongs to this header.
            foreach (var p in rp.Products)
            {
                p.Id = 0;
                p.ReceiptId = rid;
            }

            // The old lines were removed by ExecuteDeleteAsync, which bypasses the change tracker,
            // so only these inserts are pending when SaveChangesAsync runs.
            db.ReceiptProducts.AddRange(rp.Products);
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (Exception e)
        {
            throw new Exception($"Nie mogę zapisać paragonu {rid} do bazy\r\n{e}");
        }
    }

    public async Task<string?> GetStoredReceiptFullNr(string receiptId)
    {
        using var db = _contextFactory.CreateDbContext();
        // FirstOrDefaultAsync gives null both for a missing row and for a row whose ReceiptFullNr
        // is null.
        return await db.Receipts
            .AsNoTracking()
            .Where(x => x.ReceiptId == receiptId)
            .Select(x => x.ReceiptFullNr)
            .FirstOrDefaultAsync();
    }

    public async Task<string?> GetPrinterReceiptNumber(string receiptId)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.Receipts
            .AsNoTracking()
            .Where(x => x.ReceiptId == receiptId)
            .Select(x => x.FiscalId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Returns the stored fiscal receipt number and printer e-receipt response for <paramref name="receiptId"/>,
    /// or <c>null</c> when the row is absent.
    /// </summary>
    public async Task<(string? FiscalId, string? PrinterEreceiptResponse)?> GetFiscalState(string receiptId)
    {
        using var db = _contextFactory.CreateDbContext();
        var state = await db.Receipts
            .AsNoTracking()
            .Where(x => x.ReceiptId == receiptId)
            .Select(x => new { x.FiscalId, x.PrinterEreceiptResponse })
            .FirstOrDefaultAsync();
        // A missing row gives null, while an existing row with both columns null gives a tuple of
        // two nulls, so callers can tell the two cases apart.
        if (state == null) return null;
        return (state.FiscalId, state.PrinterEreceiptResponse);
    }

    public async Task<Receipt?> GetReceiptWithProducts(string receiptId)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.Receipts
            .AsNoTracking()
            .Include(x => x.Products)
            .FirstOrDefaultAsync(x => x.ReceiptId == receiptId);
    }

    /// <summary>
    /// Cheap point-lookup: true iff <c>ELZAB_NextRetryAt</c>, <c>ELZAB_ExpiredAt</c> or <c>ELZAB_JwsSkippedAt</c>
    /// is non-null. Avoids a full <see cref="Receipt"/> load when the caller only needs the answer.
    /// </summary>
    public async Task<bool> IsElzabDeliveryPending(string receiptId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.Receipts
            .AsNoTracking()
            .Where(r => r.ReceiptId == receiptId)
            .AnyAsync(r => r.ElzabNextRetryAt != null || r.ElzabExpiredAt != null || r.ElzabJwsSkippedAt != null, ct);
    }

    /// <summary>
    /// All receipts with a pending, expired or JWS-skipped ELZAB delivery in one round-trip, instead of a
    /// per-row <see cref="IsElzabDeliveryPending"/> query.
    /// </summary>
    public async Task<HashSet<string>> GetElzabDeliveryPendingIds(CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var ids = await db.Receipts
            .AsNoTracking()
            .Where(r => r.ElzabNextRetryAt != null || r.ElzabExpiredAt != null || r.ElzabJwsSkippedAt != null)
            .Select(r => r.ReceiptId)
            .ToListAsync(ct);
        return new HashSet<string>(ids);
    }

    /// <summary>Flags a fiscal receipt for the MARK reconciliation worker; <paramref name="fromErp"/> also stamps
    /// the <c>Source</c>. Returns false when no db row existed for <paramref name="receiptId"/> (it was pruned),
    /// so the caller does not enter a pending state it can never clear or settle.</summary>
    internal async Task<bool> SetOutcomeUnknownMarkPending(string receiptId, DateTime utcNow, bool fromErp, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Both branches set the pending timestamp. Only the ERP branch also overwrites Source, so
        // a non-ERP call leaves any earlier Source value in place.
        var rows = fromErp
            ? await db.Receipts
                .Where(r => r.ReceiptId == receiptId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.OutcomeUnknownMarkPendingAt, utcNow)
                    .SetProperty(r => r.Source, "ERP"),
                    cancellationToken: ct)
                : await db.Receipts
                .Where(r => r.ReceiptId == receiptId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.OutcomeUnknownMarkPendingAt, utcNow),
                    cancellationToken: ct);
        // Zero affected rows means the receipt row is gone, so the method reports false.
        return rows > 0;
    }

    internal async Task ClearOutcomeUnknownMark(string receiptId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.OutcomeUnknownMarkPendingAt, (DateTime?)null), ct);
    }

    /// <summary>
    /// Pushes a mark-pending row's re-check time out again WITHOUT touching <c>Source</c>.
    /// Callers pass a time AFTER the row's existing due value - an older <paramref name="utcNow"/>
    /// would SHORTEN the deferral instead of lengthening it.
    /// </summary>
    internal async Task PostponeOutcomeUnknownMark(string receiptId, DateTime utcNow, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Only rows that are still pending are moved, so a postpone that races with
        // ClearOutcomeUnknownMark cannot bring a cleared mark back.
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId && r.OutcomeUnknownMarkPendingAt != null)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.OutcomeUnknownMarkPendingAt, utcNow), ct);
    }

    public async Task<bool> IsOutcomeUnknownMarkPending(string receiptId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.Receipts
            .AsNoTracking()
            .Where(r => r.ReceiptId == receiptId)
            .AnyAsync(r => r.OutcomeUnknownMarkPendingAt != null, ct);
    }

    /// <summary>
    /// All pending OutcomeUnknownMark ids in one round-trip, instead of a per-row
    /// <see cref="IsOutcomeUnknownMarkPending"/> query.
    /// </summary>
    public async Task<HashSet<string>> GetOutcomeUnknownMarkPendingIds(CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var ids = await db.Receipts
            .AsNoTracking()
            .Where(r => r.OutcomeUnknownMarkPendingAt != null)
            .Select(r => r.ReceiptId)
            .ToListAsync(ct);
        return new HashSet<string>(ids);
    }

    /// <summary>
    /// Pending OutcomeUnknownMark ids that are due (<c>OutcomeUnknownMarkPendingAt &lt;= dueUpToUtc</c>), oldest
    /// first, capped at <paramref name="take"/>.
    /// </summary>
    internal async Task<List<string>> GetDueOutcomeUnknownMarks(DateTime dueUpToUtc, int take, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.Receipts
            .AsNoTracking()
            .Where(r => r.OutcomeUnknownMarkPendingAt != null && r.OutcomeUnknownMarkPendingAt <= dueUpToUtc)
            .OrderBy(r => r.OutcomeUnknownMarkPendingAt)
            .Select(r => r.ReceiptId)
            .Take(take)
            .ToListAsync(ct);
    }


    // ------------------------------------------------------------------ delayed OMS delivery
    /// <summary>
    /// Schedules the delayed OMS delivery of <paramref name="receiptId"/> at <paramref name="dueUtc"/>.
    /// Returns false when no db row existed for it.
    /// </summary>
    internal async Task<bool> SetOmsMarkDue(string receiptId, DateTime dueUtc, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var rows = await db.Receipts
            .Where(r => r.ReceiptId == receiptId)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.OmsMarkDueAt, dueUtc), ct);
        // Zero affected rows means no receipt row exists for this id, so false is returned.
        return rows > 0;
    }

    internal async Task ClearOmsMarkDue(string receiptId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId && r.OmsMarkDueAt != null)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.OmsMarkDueAt, (DateTime?)null), ct);
    }

    /// <summary>Moves a still-pending delayed OMS delivery to <paramref name="dueUtc"/>.</summary>
    internal async Task PostponeOmsMark(string receiptId, DateTime dueUtc, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // The OmsMarkDueAt != null filter means a delivery already cleared or dropped as an
        // invalid key is never revived by a late postpone.
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId && r.OmsMarkDueAt != null)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.OmsMarkDueAt, dueUtc), ct);
    }

    /// <summary>
    /// The order key cannot be delivered: records <paramref name="message"/> as the mark error and drops
    /// the pending delivery.
    /// </summary>
    internal async Task RecordInvalidOmsOrderKey(string receiptId, string message, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.OmsMarkError, message)
                .SetProperty(r => r.OmsMarkDueAt, (DateTime?)null), ct);
    }

    /// <summary>
    /// Pending delayed-OMS-delivery marks that are DUE (<c>OmsMarkDueAt &lt;= nowUtc</c>), oldest first —
    /// capped at <paramref name="take"/> so one tick cannot starve the queue.
    /// </summary>
    internal async Task<List<DueOmsMark>> GetDueOmsMarks(DateTime nowUtc, int take, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.Receipts
            .AsNoTracking()
            .Where(r => r.OmsMarkDueAt != null && r.OmsMarkDueAt <= nowUtc)
            .OrderBy(r => r.OmsMarkDueAt)
            .Take(take)
            .Select(r => new DueOmsMark(r.ReceiptId, r.OrderNumber, r.FiscalId, r.ReceiptFullNr, r.ErpOrderKey))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Stamps the error stop time on an unfiscalized receipt (see <c>Receipt.ApiloErrorStopAt</c>). Idempotent.
    /// </summary>
    internal async Task SetApiloErrorStop(string receiptId, DateTime nowUtc, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // The FiscalId == null filter makes a stop stamp on an already fiscalized receipt a no-op.
        // Repeating the call only moves the timestamp to the new nowUtc.
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId && r.FiscalId == null)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.ApiloErrorStopAt, nowUtc), ct);
    }

    /// <summary>Ids of the error-stopped, unfiscalized receipts.</summary>
    internal async Task<HashSet<string>> GetApiloErrorStopIds(CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var ids = await db.Receipts
            .AsNoTracking()
            .Where(r => r.ApiloErrorStopAt != null && r.FiscalId == null)
            .Select(r => r.ReceiptId)
            .ToListAsync(ct);
        return new HashSet<string>(ids);
    }

    /// <summary>Error-stopped, unfiscalized receipts. Newest stop first.</summary>
    internal async Task<List<Receipt>> GetApiloStoppedReceipts(int take, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.Receipts
            .AsNoTracking()
            .Where(r => r.ApiloErrorStopAt != null && r.FiscalId == null)
            .OrderByDescending(r => r.ApiloErrorStopAt)
            .Take(take)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Clears a stopped mark so it is never re-offered. Also clears OmsMarkError. Idempotent.
    /// </summary>
    internal async Task ClearApiloErrorStop(string receiptId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.ApiloErrorStopAt, (DateTime?)null)
                .SetProperty(r => r.OmsMarkError, (string?)null), ct);
    }

    /// <summary>
    /// The subset of <paramref name="receiptIds"/> that carry a FiscalId in the local DB.
    /// </summary>
    internal async Task<HashSet<string>> GetFiscalizedReceiptIds(IReadOnlyCollection<string> receiptIds, CancellationToken ct = default)
    {
        var result = new HashSet<string>();
        // An empty input returns an empty set without opening a context.
        if (receiptIds.Count == 0) return result;
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Ids are queried in chunks of 200 so the IN list built from Contains stays bounded. For
        // example, 450 ids take 3 queries (200, 200, 50) whose results are merged.
        foreach (var part in receiptIds.Chunk(200))
        {
            var partList = part.ToList();
            var fiscalized = await db.Receipts
                .AsNoTracking()
                .Where(r => r.FiscalId != null && partList.Contains(r.ReceiptId))
                .Select(r => r.ReceiptId)
                .ToListAsync(ct);
            result.UnionWith(fiscalized);
        }
        return result;
    }

    /// <summary>
    /// A MARK attempt FAILED: persist the failure text and, for a fiscalized receipt, stamp
    /// ApiloMarkPendingAt.
    /// </summary>
    internal async Task SetApiloMarkFailed(string receiptId, string message, DateTime nowUtc, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.OmsMarkError, message)
                .SetProperty(r => r.ApiloMarkPendingAt,
                    r => r.FiscalId != null ? (DateTime?)nowUtc : r.ApiloMarkPendingAt), ct);
    }

    /// <summary>
    /// The MARK was confirmed: the pending marker clears and the row leaves the failed list. Also clears
    /// its file retry state.
    /// </summary>
    internal async Task SetApiloMarked(string receiptId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.ApiloMarkPendingAt, (DateTime?)null)
                .SetProperty(r => r.OmsMarkError, (string?)null)
                .SetProperty(r => r.ApiloFileNextRetryAt, (DateTime?)null)
                .SetProperty(r => r.ApiloFileFirstFailedAt, (DateTime?)null), ct);
    }

    /// <summary>
    /// The failure was about the FILE on the channel: schedule a resend at <paramref name="nextRetryUtc"/>
    /// and record <paramref name="firstFailedUtc"/>. OmsMarkError is only overwritten when no MARK is pending.
    /// nextRetryUtc == null stops the worker from ever due-querying the row.
    /// </summary>
    internal async Task SetApiloFileFailed(string receiptId, string message, DateTime? nextRetryUtc, DateTime firstFailedUtc, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.OmsMarkError,
                    r => r.ApiloMarkPendingAt != null ? r.OmsMarkError : message)
                .SetProperty(r => r.ApiloFileNextRetryAt, nextRetryUtc)
                .SetProperty(r => r.ApiloFileFirstFailedAt, firstFailedUtc), ct);
    }

    /// <summary>
    /// The file retry side is finished for this receipt: stop the worker re-queuing it and reset the
    /// budget so a later, unrelated failure starts a fresh cycle. Does NOT touch the MARK pending marker.
    /// </summary>
    internal async Task ClearApiloFileRetry(string receiptId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.ApiloFileNextRetryAt, (DateTime?)null)
                .SetProperty(r => r.ApiloFileFirstFailedAt, (DateTime?)null), ct);
    }

    /// <summary>
    /// Receipts whose file retry is due (<c>ApiloFileNextRetryAt &lt;= nowUtc</c>), oldest first, capped at
    /// <paramref name="take"/>.
    /// </summary>
    internal async Task<List<Receipt>> GetDueApiloFileRetries(DateTime nowUtc, int take, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.Receipts
            .AsNoTracking()
            .Where(r => r.ApiloFileNextRetryAt != null && r.ApiloFileNextRetryAt <= nowUtc)
            .OrderBy(r => r.ApiloFileNextRetryAt)
            .Take(take)
            .ToListAsync(ct);
    }

    public async Task<bool> ReceiptExists(string receiptId)
    {
        using var db = _contextFactory.CreateDbContext();
        try
        {
            // Despite the name, an unfiscalized row (FiscalId null) counts as not existing.
            return await db.Receipts
                .AsNoTracking()
                .AnyAsync(x => x.ReceiptId == receiptId && x.FiscalId != null);
        }
        catch (Exception e)
        {
            throw new Exception($"Nie mogę sprawdzić istnienia paragonu {receiptId} w bazie\r\n{e}");
        }
    }

    /// <summary>
    /// A DIFFERENT receipt (rid != <paramref name="excludeReceiptId"/>) already fiscalized for the SAME order
    /// number. Returns that receipt's (ReceiptId, FiscalId), or null when there is none.
    /// </summary>
    public async Task<(string ReceiptId, string FiscalId)?> FindFiscalizedReceiptForOrder(string orderNumber, string? excludeReceiptId, CancellationToken ct = default)
    {
        // A null, empty or whitespace order number never matches anything, so it returns null
        // without touching the database.
        if (string.IsNullOrWhiteSpace(orderNumber)) return null;
        var trimmed = orderNumber.Trim();
        // Both the trimmed and the untouched order number are compared, so a stored value with
        // stray spaces still matches. For example, " 123 " matches rows holding "123" or " 123 ".
        var raw = orderNumber;
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        try
        {
            // AsNoTracking: pure read.
            var rows = await db.Receipts
                .AsNoTracking()
                .Where(x => (x.OrderNumber == trimmed || x.OrderNumber == raw)
                            && x.FiscalId != null
                            && x.ReceiptId != excludeReceiptId)
                .OrderByDescending(x => x.FiscalizationDate)
                .Select(x => new { x.ReceiptId, x.FiscalId, x.ReceiptFullNr })
                .ToListAsync(ct);
            // Among orders matched by raw or trimmed number, a receipt whose ReceiptFullNr equals
            // the trimmed order number wins. Otherwise the most recently fiscalized one is
            // returned, because rows are sorted newest fiscalization first.
            var hit = rows.Where(x => x.ReceiptFullNr == trimmed).FirstOrDefault()
                      ?? rows.FirstOrDefault();
            return hit is null ? null : (hit.ReceiptId, hit.FiscalId!);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw new Exception($"Nie mogę sprawdzić, czy zamówienie {trimmed} ma już paragon w bazie\r\n{e}");
        }
    }

    internal async Task DeleteReceiptsOlderThan(DateTime cutoffDate)
    {
        using var db = _contextFactory.CreateDbContext();
        try
        {
            // A receipt is pruned only when both DateAdd and FiscalizationDate are older than the
            // cutoff and no delivery, mark or retry marker is set. Every pending-state column
            // added elsewhere in this class needs a matching null check here, or a row could be
            // deleted while work is still owed on it.
            await db.Receipts
                .Where(x => x.DateAdd < cutoffDate
                         && x.FiscalizationDate < cutoffDate
                         // Never prune a receipt whose ELZAB delivery is still pending, expired or skipped.
                         && x.ElzabNextRetryAt == null
                         && x.ElzabExpiredAt == null
                         && x.ElzabJwsSkippedAt == null
                         // Same for a fiscal receipt whose MARK outcome is still unconfirmed.
                         && x.OutcomeUnknownMarkPendingAt == null
                         // Still owes a delayed OMS delivery.
                         && x.OmsMarkDueAt == null
                         // Error-stopped mark - the diagnostic stays.
                         && x.ApiloErrorStopAt == null
                         // Failed MARK still pending - the diagnostic stays until fixed/discarded.
                         && x.ApiloMarkPendingAt == null
                         // The file retry still owes a resend of this receipt's fiscal data.
                         && x.ApiloFileNextRetryAt == null)
                .ExecuteDeleteAsync();
        }
        catch (Exception e)
        {
            throw new Exception($"Nie mogę usunąć starych paragonów z bazy. Data graniczna: {cutoffDate}\r\n{e}");
        }
    }

    /// <summary>
    /// Sprawdza, czy dzisiaj wydrukowano raport dobowy.
    /// </summary>
    public async Task<bool> WasDailyReportPrintedToday()
    {
        using var db = _contextFactory.CreateDbContext();
        // DateTime.Today is local time, so "today" follows the device clock. It covers PrintedAt
        // from local midnight up to, but not including, the next midnight.
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);
        return await db.DailyReportHistory.AnyAsync(x =>
            x.PrintedAt >= today && x.PrintedAt < tomorrow && x.Success);
    }

    public async Task<bool> WasDailyReportPrintedSince(DateTime since)
    {
        using var db = _contextFactory.CreateDbContext();
        // Only successful reports count, and the since bound is inclusive.
        return await db.DailyReportHistory.AnyAsync(x =>
            x.PrintedAt >= since && x.Success);
    }

    /// <summary>
    /// Earliest successful end-of-day report since <paramref name="since"/>.
    /// </summary>
    public async Task<DailyReportHistory?> GetFirstSuccessfulDailyReportSince(DateTime since, CancellationToken ct = default)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.DailyReportHistory.AsNoTracking()
            .Where(x => x.PrintedAt >= since && x.Success)
            .OrderBy(x => x.PrintedAt)
            .FirstOrDefaultAsync(ct);
    }

    public async Task SaveDailyReportHistory(bool success, string? errorMessage = null, string? printerSerialNumber = null)
    {
        using var db = _contextFactory.CreateDbContext();
        var history = new DailyReportHistory
        {
            PrintedAt = DateTime.Now,
            Success = success,
            ErrorMessage = errorMessage,
            PrinterSerialNumber = printerSerialNumber
        };
        db.DailyReportHistory.Add(history);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Fiscalization timestamps of fiscalized local receipts from <paramref name="since"/> on.
    /// </summary>
    public async Task<List<DateTime>> GetFiscalizationTimesSince(DateTime since, CancellationToken ct = default)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.Receipts.AsNoTracking()
            .Where(x => x.FiscalId != null && x.FiscalizationDate >= since)
            .Select(x => x.FiscalizationDate)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Pobiera datę ostatniego wydruku dobowego.
    /// </summary>
    public async Task<DateTime?> GetLastDailyReportDate()
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.DailyReportHistory
            .Where(x => x.Success)
            .OrderByDescending(x => x.PrintedAt)
            .Select(x => (DateTime?)x.PrintedAt)
            .FirstOrDefaultAsync();
    }
}
