/*
 * Reads a fiscal printer's internal document memory in chunks, keeps the documents and a
 * per-memory read cursor in the database, and compares them with the program's receipts. ReadAsync
 * holds a one-slot semaphore for the whole read: it purges expired data, loops printer calls with
 * the stored cursors (refreshed after every chunk), saves each chunk, and then runs the matcher
 * over the requested range. GetViewAsync and GetForReceiptAsync purge only when no read holds the
 * semaphore, then build rows from stored documents and receipt candidates. The static helpers turn
 * rows and states into search hits, labels and CSS classes.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using FenteBex.Printers.Interfaces;
using FenteBex.Printers.Memory;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Odczyt wewnętrznej pamięci drukarki fiskalnej i porównanie jej z paragonami w programie.
///
/// Odczyt dzielony jest na porcje (<see cref="ChunkSize"/>); naraz trwa najwyżej jeden odczyt.
/// Wynik ląduje w bazie razem z kursorem odczytu, a odczyty starsze niż <see cref="Retention"/> są usuwane.
/// </summary>
[LogSource("Pamięć drukarki")]
public sealed class PrinterMemoryService(
    IDbContextFactory<ApplicationDbContext> factory,
    FiscalSettingsResolver resolver,
    TimeProvider time,
    ILogger<PrinterMemoryService> log)
{
    public const int LongRangeDays = 7;

    private readonly IDbContextFactory<ApplicationDbContext> _factory = factory;
    private readonly FiscalSettingsResolver _resolver = resolver;
    private readonly TimeProvider _time = time;
    private readonly ILogger<PrinterMemoryService> _log = log;
    /// <summary>
    /// One-slot gate shared by reading and purging. Both take it with a zero timeout, so a second
    /// caller gets an immediate refusal instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _reading = new(1, 1);

    /// <summary>Ile dokumentów na jedno wywołanie.</summary>
    internal int ChunkSize { get; set; } = 50;

    /// <summary>
    /// The semaphore has one slot, so a count of zero means a read or a purge currently holds it.
    /// </summary>
    public bool IsReading => _reading.CurrentCount == 0;

    /// <summary>
    /// When the ProtocolProvider delegate is set, it fully replaces the protocol taken from the
    /// fiscal settings. A null result from it is returned as is.
    /// </summary>
    public PrinterProtocol? CurrentProtocol()
        => ProtocolProvider is not null
            ? ProtocolProvider()
            : _resolver.GetFiscalUserSettings(false).PrinterConnectionDetails?.PrinterProtocol;

    internal Func<PrinterProtocol?>? ProtocolProvider { get; set; }

    /// <summary>
    /// Converts the provider's UTC time into its local time zone and drops the offset, giving local
    /// wall-clock time. Each chunk request gets a fresh value as Now.
    /// </summary>
    private DateTime LocalNow() => TimeZoneInfo.ConvertTime(_time.GetUtcNow(), _time.LocalTimeZone).DateTime;

    /// <summary>Odczyt pamięci drukarki ustawionej w programie.</summary>
    public Task<PrinterMemoryReadSummary> ReadCurrentPrinterAsync(
        DateOnly from,
        DateOnly to,
        IProgress<PrinterMemoryProgress>? progress,
        CancellationToken ct = default)
    {
        // The connector and the protocol both come from the same settings object, so the protocol
        // passed on always belongs to the configured printer.
        var connection = _resolver.GetFiscalUserSettings(false).PrinterConnectionDetails;
        var printer = connection?.PrinterConnector;
        if (printer is null)
            return Task.FromResult(new PrinterMemoryReadSummary(0, false, false, "Drukarka nie jest skonfigurowana."));

        return ReadAsync(printer, connection!.PrinterProtocol, from, to, progress, ct);
    }

    public async Task<PrinterMemoryReadSummary> ReadAsync(
        IPrinterConnector printer,
        PrinterProtocol protocol,
        DateOnly from,
        DateOnly to,
        IProgress<PrinterMemoryProgress>? progress,
        CancellationToken ct = default)
    {
        // Both bounds are inclusive days, so from == to is a valid one-day range.
        if (from > to)
            return new PrinterMemoryReadSummary(0, false, false, "Data „Od” jest późniejsza niż „Do”.");

        // Jeden odczyt naraz.
        if (!await _reading.WaitAsync(0))
            return new PrinterMemoryReadSummary(0, false, false, "Odczyt pamięci drukarki już trwa.");

        // Running count of documents over all chunks. It feeds the progress offset and the final
        // summary.
        var total = 0;
        try
        {
            // Database steps in this method use CancellationToken.None, and only the printer call
            // gets ct. Cancelling therefore stops reading between chunks but never aborts a purge,
            // save or match that is already running.
            await PurgeCoreAsync(CancellationToken.None);

            // Stored cursors for this protocol let the printer continue from what earlier reads
            // already fetched instead of starting over.
            var cursors = await LoadCursorsAsync(protocol, CancellationToken.None);
            // The printer is asked for one extra day before the range. For a range starting on day
            // D, reading starts at midnight of day D−1.
            var fromAt = from.ToDateTime(TimeOnly.MinValue) - RangeMargin;

            string? unique = null, label = null;
            bool completed = false, stopped = false;
            string? error = null;

            _log.LogInformation("Odczyt pamięci drukarki {Protocol} od {From:yyyy-MM-dd} do {To:yyyy-MM-dd}",
                protocol, from, to);

            // Dzielony na porcje; limit porcji to tylko bezpiecznik.
            for (var chunk = 0; chunk < 10_000; chunk++)
            {
                // Snapshot of total for this chunk. The lambda captures this copy, not total, so
                // later increments don't shift this chunk's reports. With already = 100, a report
                // of 7 documents is shown as 107.
                var already = total;
                var worker = progress is null ? null : new SyncProgress(p => progress.Report(new PrinterMemoryProgress(already + p.DocumentsRead, p.Message)));
                // Each call returns at most ChunkSize documents (50 by default). For example, 120
                // new documents take three chunks of 50, 50 and 20, unless the printer reports
                // completion sooner.
                var result = await printer.ReadMemoryDocuments(new()
                {
                    From = fromAt,
                    KnownCursors = cursors,
                    MaxDocuments = ChunkSize,
                    Now = LocalNow(),
                }, worker, ct);

                // An unsupported printer ends the read right away with a zero count. Matching is
                // skipped, and documents saved by earlier chunks stay in the database.
                if (!result.Supported)
                    return new PrinterMemoryReadSummary(0, false, false, result.Error ?? "Ta drukarka nie udostępnia odczytu pamięci.");

                // Only the last chunk's printer number and memory label are kept. They select
                // which stored memory the final match runs over.
                unique = result.PrinterUniqueNo;
                label = result.MemoryLabel;

                // Each chunk is saved before the next call, so an interrupted read keeps
                // everything fetched so far together with its cursor.
                await SaveAsync(protocol, result, CancellationToken.None);
                total += result.Documents.Count;

                // Replaces the cursor with the same printer number and memory label by the fresh
                // one. The next chunk then continues from where this one ended.
                if (result.Cursor is { } c)
                    cursors = [.. cursors.Where(x => x.PrinterUniqueNo != c.PrinterUniqueNo || x.MemoryLabel != c.MemoryLabel), c];

                // Exit order matters. A stop or a cancellation wins over an error, and an error
                // wins over completion. If none of these is reported, the loop continues until the
                // 10,000-chunk cap.
                if (result.Stopped || ct.IsCancellationRequested) { stopped = true; break; }
                if (result.Error is not null) { error = result.Error; break; }
                if (result.Completed) { completed = true; break; }
            }

            // Mapujemy tylko, gdy odczyt wiąże się z konkretnym (unique, label) w pamięci drukarki.
            if (unique is not null && label is not null)
                await MatchAndStoreAsync(protocol, unique, label, from, to, CancellationToken.None);

            // The summary is built from the loop flags. Completed and stopped can't both be true,
            // because each is set on a separate break.
            _log.LogInformation("Odczyt pamięci drukarki {Protocol}: {Count} dokumentów, zakończony={Completed}, zatrzymany={Stopped}",
                protocol, total, completed, stopped);

            return new PrinterMemoryReadSummary(total, completed, stopped, error);
        }
        finally
        {
            // Released in finally, so an exception from the printer or the database can't leave
            // the service stuck reporting IsReading.
            _reading.Release();
        }
    }

    /// <summary>
    /// Usuwa stare odczyty (dłuższe niż <see cref="Retention"/>) z bazy.
    /// Zwraca liczbę usuniętych dokumentów.
    /// </summary>
    public async Task<int> PurgeExpiredAsync(CancellationToken ct = default)
    {
        // Gdy trwa odczyt, odpuszczamy zamiast czekać ― sprzątnie następny odczyt.
        if (!await _reading.WaitAsync(0)) return 0;
        // PurgeCoreAsync runs only while this caller holds the semaphore. A purge therefore never
        // runs alongside a read's own saves.
        try { return await PurgeCoreAsync(ct); }
        finally { _reading.Release(); }
    }

    /// <summary>
    /// Deletes whole memories, meaning every document and the cursor for one printer number and
    /// memory label, once they are older than Retention. Returns the number of documents deleted.
    /// </summary>
    private async Task<int> PurgeCoreAsync(CancellationToken ct)
    {
        // ReadAt and UpdatedAt are written from UTC now, so the cutoff is computed in UTC too.
        // With the 24-hour Retention, anything older than one day is dropped.
        var cutoff = _time.GetUtcNow().UtcDateTime - Retention;

        await using var db = await _factory.CreateDbContextAsync(ct);

        // A memory is stale as soon as its oldest document is past the cutoff. Newer documents of
        // the same memory are deleted with it, so no memory is kept half-expired.
        var staleDocuments = await db.PrinterMemoryDocuments.AsNoTracking()
            .GroupBy(d => new { d.PrinterUniqueNo, d.MemoryLabel })
            .Where(g => g.Min(d => d.ReadAt) < cutoff)
            .Select(g => g.Key)
            .ToListAsync(ct);

        // Cursors are checked on their own, so a cursor whose memory has no documents left still
        // expires.
        var staleCursors = await db.PrinterMemoryCursors.AsNoTracking()
            .Where(c => c.UpdatedAt < cutoff)
            .Select(c => new { c.PrinterUniqueNo, c.MemoryLabel })
            .ToListAsync(ct);

        // Merging both lists and removing duplicates means each stale memory is deleted once, even
        // when both its documents and its cursor are stale.
        var stale = staleDocuments.Select(k => (k.PrinterUniqueNo, k.MemoryLabel))
            .Concat(staleCursors.Select(k => (k.PrinterUniqueNo, k.MemoryLabel)))
            .Distinct()
            .ToList();

        var total = 0;

        // ExecuteDeleteAsync runs straight in the database and bypasses the change tracker. The
        // transaction is what ties the document delete and the cursor delete of one memory
        // together.
        foreach (var (unique, label) in stale)
        {
            // Każda pamięć (unique, label) w osobnej transakcji.
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            total += await db.PrinterMemoryDocuments
                .Where(d => d.PrinterUniqueNo == unique && d.MemoryLabel == label)
                .ExecuteDeleteAsync(ct);

            await db.PrinterMemoryCursors
                .Where(c => c.PrinterUniqueNo == unique && c.MemoryLabel == label)
                .ExecuteDeleteAsync(ct);

            await tx.CommitAsync(ct);
        }

        // Logs only when at least one memory was stale. The count is documents, not memories.
        if (stale.Count > 0)
            _log.LogInformation("Pamięć drukarki: usunięto odczyt starszy niż doba ({Count} dokumentów).", total);

        return total;
    }

    /// <summary>
    /// Cursors are filtered by protocol only. Every stored memory of that protocol is handed to the
    /// printer, and the printer side picks the one that fits.
    /// </summary>
    private async Task<List<PrinterMemoryCursorState>> LoadCursorsAsync(PrinterProtocol protocol, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.PrinterMemoryCursors.AsNoTracking()
            .Where(c => c.Protocol == protocol)
            .Select(c => new PrinterMemoryCursorState
            {
                PrinterUniqueNo = c.PrinterUniqueNo,
                MemoryLabel = c.MemoryLabel,
                HighId = c.HighId,
                LowId = c.LowId,
                OldestAt = c.OldestAt,
                ReachedStart = c.ReachedStart,
            })
            .ToListAsync(ct);
    }

    /// <summary>
    /// Upserts one chunk's documents, keyed by printer number, memory label and MemoryDocId, plus
    /// the chunk's cursor. Everything goes out in a single SaveChangesAsync.
    /// </summary>
    private async Task SaveAsync(
        PrinterProtocol protocol,
        PrinterMemoryReadResult result,
        CancellationToken ct)
    {
        // A chunk with no documents but with a cursor is still saved, so the read position moves
        // forward even when nothing new was found.
        if (result.Documents.Count == 0 && result.Cursor is null)
            return;

        await using var db = await _factory.CreateDbContextAsync(ct);
        var now = _time.GetUtcNow().UtcDateTime;

        // Duplicate ids within the chunk are removed before the lookup query, so the IN list stays
        // minimal.
        var keys = result.Documents.Select(d => d.MemoryDocId).Distinct().ToList();
        var existing = keys.Count == 0
            ? new Dictionary<long, PrinterMemoryDocument>()
            : await db.PrinterMemoryDocuments
                .Where(d => d.PrinterUniqueNo == result.PrinterUniqueNo
                         && d.MemoryLabel == result.MemoryLabel
                         && keys.Contains(d.MemoryDocId))
                .ToDictionaryAsync(d => d.MemoryDocId, ct);

        foreach (var r in result.Documents)
        {
            // New rows are put into existing at once. A MemoryDocId repeated within the same chunk
            // then updates that row instead of adding a second one.
            if (!existing.TryGetValue(r.MemoryDocId, out var row))
            {
                row = new PrinterMemoryDocument
                {
                    Protocol = protocol,
                    PrinterUniqueNo = Clip(r.PrinterUniqueNo, 64) ?? "",
                    MemoryLabel = Clip(r.MemoryLabel, 64) ?? "",
                    MemoryDocId = r.MemoryDocId,
                };
                db.PrinterMemoryDocuments.Add(row);
                existing[r.MemoryDocId] = row;
            }
            // Most fields are overwritten on every read, including with null. Only the date,
            // GrossTotal and HasElectronicDocument follow the merge rules below.
            row.DocType = r.DocType;
            row.IsCancelled = r.IsCancelled;
            row.PrintoutNo = Clip(r.PrintoutNo, 32);
            row.ReceiptNo = r.ReceiptNo;
            row.DayNo = r.DayNo;
            row.NoInDay = r.NoInDay;
            // Przybliżona data nie nadpisuje już znanej dokładnej.
            if (!(r.IssuedAtIsApproximate && row.IssuedAt is not null && !row.IssuedAtIsApproximate))
            {
                // Accepted unless the incoming date is approximate and the row already holds an
                // exact one. Exact over approximate replaces it, approximate over approximate
                // replaces it, and approximate over exact is ignored.
                row.IssuedAt = r.IssuedAt;
                row.IssuedAtIsApproximate = r.IssuedAtIsApproximate;
            }
            // A missing amount in a later read keeps the amount already stored.
            row.GrossTotal = r.GrossTotal ?? row.GrossTotal;
            row.OrderRef = Clip(r.IdzOrderNumber, 200);
            row.OrderRefSource = r.Idz is null ? null : "IDZ";
            row.IdzReceiptId = Clip(r.IdzReceiptId, 64);
            row.Cashier = Clip(r.Cashier, 64);
            // Once true, the flag stays true. A later read reporting false does not clear it.
            row.HasElectronicDocument = r.HasElectronicDocument || row.HasElectronicDocument;
            row.ElectronicDeliveryState = r.DeliveryState;
            // Every save refreshes ReadAt. Purging judges a memory by the minimum of these values.
            row.ReadAt = now;
        }

        if (result.Cursor is { } c)
        {
            // The cursor is looked up by printer number and memory label only. An existing row
            // keeps its stored Protocol.
            var cur = await db.PrinterMemoryCursors.FirstOrDefaultAsync(
                x => x.PrinterUniqueNo == c.PrinterUniqueNo && x.MemoryLabel == c.MemoryLabel, ct);

            if (cur is null)
            {
                cur = new PrinterMemoryCursor
                {
                    Protocol = protocol,
                    PrinterUniqueNo = Clip(c.PrinterUniqueNo, 64) ?? "",
                    MemoryLabel = Clip(c.MemoryLabel, 64) ?? "",
                };
                db.PrinterMemoryCursors.Add(cur);
            }

            cur.HighId = c.HighId;
            cur.LowId = c.LowId;
            cur.OldestAt = c.OldestAt;
            cur.ReachedStart = c.ReachedStart;
            cur.UpdatedAt = now;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Cuts strings to the column length and keeps null as null. A 70-character label becomes its
    /// first 64 characters.
    /// </summary>
    private static string? Clip(string? s, int max)
        => s is null ? null : s.Length > max ? s.Substring(0, max) : s;

    /// <summary>
    /// Dopasowuje dokumenty z pamięci drukarki do paragonów w programie i zapisuje wynik.
    /// Zwraca dokumenty z zakresu, kandydatów z programu, dopasowane paragony i zakres pokrycia pamięci.
    /// </summary>
    private async Task<(List<PrinterMemoryDocument> Docs, List<PrinterMemoryReceiptCandidate> Receipts, HashSet<string> Used, DateTime? CoverageFrom, DateTime? CoverageTo)> MatchAndStoreAsync(
        PrinterProtocol protocol,
        string unique,
        string label,
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        // The range is half-open, from midnight of `from` up to but excluding midnight after `to`,
        // so the whole last day is included.
        var fromAt = from.ToDateTime(TimeOnly.MinValue);
        var toAt = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        await using var db = await _factory.CreateDbContextAsync(ct);

        // Loaded with tracking, so whatever Match changes on these entities is persisted by the
        // SaveChangesAsync after it. Documents without an issue date are always included, whatever
        // the range.
        var docs = await db.PrinterMemoryDocuments
            .Where(d => d.PrinterUniqueNo == unique && d.MemoryLabel == label
                && (d.IssuedAt == null || (d.IssuedAt >= fromAt && d.IssuedAt < toAt)))
            .OrderBy(d => d.IssuedAt)
            .ThenBy(d => d.MemoryDocId)
            .ToListAsync(ct);

        // Pokrycie liczymy wyłącznie z dokładnych dat.
        var exact = db.PrinterMemoryDocuments.AsNoTracking()
            .Where(d => d.PrinterUniqueNo == unique && d.MemoryLabel == label
                && d.IssuedAt != null && !d.IssuedAtIsApproximate);

        // Coverage is the span of exact issue dates in the whole stored memory, not just in the
        // requested range. Both values are null when there are no exact dates.
        var coverageFrom = await exact.MinAsync(d => d.IssuedAt, ct);
        var coverageTo = await exact.MaxAsync(d => d.IssuedAt, ct);

        var cursor = await db.PrinterMemoryCursors.AsNoTracking()
            .FirstOrDefaultAsync(c => c.PrinterUniqueNo == unique && c.MemoryLabel == label, ct);
        // The cursor's OldestAt can only push coverage earlier. It is never used to narrow it.
        if (cursor?.OldestAt is { } oldest && (coverageFrom is null || oldest < coverageFrom))
            coverageFrom = oldest;

        // Receipt ids read from the printer documents pull in their program receipts even when
        // those fall outside the date window.
        var idzIds = docs
            .Where(d => d.IdzReceiptId != null)
            .Select(d => d.IdzReceiptId!)
            .Distinct()
            .ToList();

        // The candidate window is widened by the matcher's number-date window on both sides and by
        // one more RangeMargin before, so receipts near the edges can still be paired.
        var candFrom = fromAt - PrinterMemoryMatcher.NumberDateWindow - RangeMargin;
        var candTo = toAt + PrinterMemoryMatcher.NumberDateWindow;

        // Receipts with DateTime.MinValue as fiscalization date are excluded, including those that
        // came in only through their id.
        var rows = await db.Receipts.AsNoTracking()
            .Where(r => (r.FiscalizationDate >= candFrom && r.FiscalizationDate < candTo) || idzIds.Contains(r.ReceiptId))
            .Where(r => r.FiscalizationDate != DateTime.MinValue)
            .Select(r => new
            {
                r.ReceiptId,
                r.OrderNumber,
                r.FiscalId,
                r.FiscalizationDate,
                r.ElzabReceiptNo,
                r.ElzfenteBexDay,
                Items = r.Products.Where(p => !p.IsPackaging).Select(p => new { p.Quantity, p.PriceBrutto }).ToList(),
            })
            .ToListAsync(ct);

        // Total is the sum of quantity × gross price over non-packaging products. Two items of 3 ×
        // 2.50 and 1 × 4.00 give 11.50, with an item count of 2.
        var receipts = rows
            .Select(r => new PrinterMemoryReceiptCandidate(
                r.ReceiptId, r.OrderNumber, r.FiscalId, r.FiscalizationDate,
                r.Items.Sum(i => i.Quantity * i.PriceBrutto), r.Items.Count,
                r.ElzabReceiptNo, r.ElzfenteBexDay))
            .ToList();

        // Match returns the set of candidate receipt ids that were paired. The view uses it to
        // find receipts missing from the printer.
        var used = PrinterMemoryMatcher.Match(protocol, docs, receipts);
        await db.SaveChangesAsync(ct);

        return (docs, receipts, used, coverageFrom, coverageTo);
    }

    /// <summary>
    /// Builds the comparison for the memory of this protocol that was updated most recently. Stored
    /// data is re-matched on every call, so the shown states always follow the current receipts.
    /// </summary>
    public async Task<PrinterMemoryView> GetViewAsync(
        PrinterProtocol protocol,
        DateOnly from,
        DateOnly to,
        bool onlyDifferences,
        CancellationToken ct = default)
    {
        // Skipped silently while a read holds the semaphore, so the view may briefly still include
        // expired data.
        await PurgeExpiredAsync(ct);

        PrinterMemoryCursor? cursor;
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // Only one memory is shown, namely the cursor with the latest UpdatedAt for this
            // protocol.
            cursor = await db.PrinterMemoryCursors.AsNoTracking()
                .Where(c => c.Protocol == protocol).OrderByDescending(c => c.UpdatedAt).FirstOrDefaultAsync(ct);
        }

        // Without any stored cursor there is nothing to compare, so the view is empty with zero
        // differences.
        if (cursor is null)
            return new PrinterMemoryView(protocol, null, null, null, null, Array.Empty<PrinterMemoryRow>(), 0, false, false);

        (var docs, var receipts, var used, var covFrom, var covTo) =
            await MatchAndStoreAsync(protocol, cursor.PrinterUniqueNo, cursor.MemoryLabel, from, to, ct);

        // This id set is used only to load e-receipt states. Receipts missing from the printer are
        // added to it below.
        var matched = docs
            .Where(d => d.MatchedReceiptId is not null)
            .Select(d => d.MatchedReceiptId!)
            .ToHashSet();

        var fromAt = from.ToDateTime(TimeOnly.MinValue);
        var toAt   = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        var missingIn = new List<PrinterMemoryReceiptCandidate>();
        // For one protocol, every memory label except one fixed label counts as buffer-only. For
        // such memories the missing-in-printer search is skipped.
        var bufferOnly = IsBufferOnly(protocol, cursor.MemoryLabel);

        // Braki w drukarce szukamy tylko w zakresie, który pamięć drukarki faktycznie pokrywa.
        if (!bufferOnly && covFrom is { } cf && covTo is { } cto)
        {
            // Intersects coverage with the requested range. With coverage from 10:00 on day 2 to
            // 18:00 on day 5 and a range of days 1 to 3, the search runs from 10:00 on day 2 to
            // midnight after day 3. If the spans don't overlap, nothing is searched.
            var lo = cf > fromAt ? cf : fromAt;
            var hi = cto < toAt  ? cto : toAt;

            if (lo <= hi)
                missingIn = PrinterMemoryMatcher.MissingInPrinter(receipts, used, lo, hi);
        }

        foreach (var candidate in missingIn)
            matched.Add(candidate.ReceiptId);

        // Receipts not found in the table are missing from the result. The lookups below then fall
        // back to ProgramEReceiptState.None.
        var states = await LoadEReceiptStatesAsync(matched, ct);

        var receiptById = receipts.ToDictionary(r => r.ReceiptId, StringComparer.Ordinal);

        var rows = new List<PrinterMemoryRow>(docs.Count);
        foreach (var d in docs)
        {
            // A document without a match looks up the empty string. No candidate has that id, so r
            // stays null and the program amount is empty.
            receiptById.TryGetValue(d.MatchedReceiptId ?? "", out var r);
            rows.Add(new PrinterMemoryRow(
                d.Id, d.IssuedAt, d.IssuedAtIsApproximate,
                d.PrintoutNo, d.DayNo, d.NoInDay, d.GrossTotal,
                r?.Total, r?.OrderNumber ?? d.OrderRef, d.MatchedReceiptId,
                states.GetValueOrDefault(d.MatchedReceiptId ?? "", ProgramEReceiptState.None),
                d.HasElectronicDocument, d.ElectronicDeliveryState, d.MatchState));
        }

        // Receipts missing from the printer become rows with no document id and no printer amount.
        // The fiscal id serves as the number, and the state is always OnlyInProgram.
        foreach (var d in missingIn)
            rows.Add(new PrinterMemoryRow(
                null, d.FiscalizationDate, false,
                d.FiscalId, d.ElzfenteBexDay, d.ElzabReceiptNo, null,
                d.Total, d.OrderNumber, d.ReceiptId,
                states.GetValueOrDefault(d.ReceiptId, ProgramEReceiptState.None), null,
                default,
                PrinterMemoryMatchState.OnlyInProgram));

        // Sortowanie: najświeższe od góry; bez dat na górze.
        rows = rows.OrderByDescending(r => r.Date ?? DateTime.MaxValue).ToList();

        // Differences are counted before the filter, so the total reflects every row even when
        // only differences are shown.
        var diff = rows.Count(r => r.IsDifference);
        if (onlyDifferences)
            rows = [.. rows.Where(r => r.IsDifference)];

        // UpdatedAt was written from UTC now, so it is marked as UTC here. The last flag is true
        // only for one protocol and only when the memory is not buffer-only.
        return new PrinterMemoryView(
            protocol,
            cursor.PrinterUniqueNo,
            DateTime.SpecifyKind(cursor.UpdatedAt, DateTimeKind.Utc),
            covFrom, covTo, rows, diff, bufferOnly,
            protocol == PrinterProtocol.POSNET && !bufferOnly);
    }

    /// <summary>
    /// Wyszukiwanie wierszy po numerze, numerze zamówienia, identyfikatorze paragonu, kwotach i dacie.
    /// </summary>
    public static bool Matches(PrinterMemoryRow row, string query)
    {
        // Every word must be found, case-insensitively, in at least one field. An empty or blank
        // query matches every row.
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
            return true;

        // Each amount is added in several text forms so that both dot and comma decimals match.
        // For example, 1234.5 adds "1234.50", "1234,50" and the pl-PL grouped form.
        var zl = CultureInfo.GetCultureInfo("pl-PL");
        var haystack = new List<string?> { row.Number, row.OrderNumber, row.ReceiptId };
        foreach (var amount in new[] { row.PrinterAmount, row.ProgramAmount })
        {
            if (amount is not { } a) continue;
            haystack.Add(a.ToString("0.00", CultureInfo.InvariantCulture));
            haystack.Add(a.ToString("0.00", zl));
            haystack.Add(a.ToString("N2", zl));
        }
        // The date is added in a fixed day.month.year hour:minute form, so a query like "05.03"
        // matches by day and month.
        if (row.Date is { } d)
            haystack.Add(d.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));

        return words.All(w => haystack.Any(h => h is not null && h.Contains(w, StringComparison.OrdinalIgnoreCase)));
    }

    public static string EReceiptLabel(PrinterMemoryRow row, bool printerKnowsEReceipt)
    {
        // A known program state is shown first. The printer's own flag is used only when the
        // program state is None and the caller says the printer reports e-receipts.
        if (row.EReceipt != ProgramEReceiptState.None || !printerKnowsEReceipt)
            return EReceiptLabel(row.EReceipt);

        return row.HasElectronicDocument switch
        {
            true => "E-paragon (w drukarce)",
            false => "Papier (w drukarce)",
            null => "—",
        };
    }

    /// <summary>
    /// The memory-label comparison is ordinal and case-sensitive.
    /// </summary>
    public static bool IsBufferOnly(PrinterProtocol protocol, string memoryLabel)
        => protocol == PrinterProtocol.POSNET && memoryLabel != "kopia elektroniczna";

    /// <summary>
    /// Builds the program-side e-receipt state for each receipt id in one query. An empty id set
    /// returns an empty dictionary without opening a context.
    /// </summary>
    private async Task<Dictionary<string, ProgramEReceiptState>> LoadEReceiptStatesAsync(HashSet<string> ids, CancellationToken ct)
    {
        if (ids.Count == 0)
            return new Dictionary<string, ProgramEReceiptState>();

        var list = ids.ToList();

        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Receipts.AsNoTracking()
            .Where(r => list.Contains(r.ReceiptId))
            .Select(r => new
            {
                r.ReceiptId,
                Has = r.PrinterEreceiptResponse != null && r.PrinterEreceiptResponse != "",
                r.BypassEParagon,
                Waiting = r.ElzabNextRetryAt != null,
            })
            .ToListAsync(ct);

        // The precedence is issued response, then paper bypass, then a pending retry, and
        // otherwise missing. A receipt with a response counts as issued even if it is also marked
        // for bypass.
        return rows.ToDictionary(
            r => r.ReceiptId,
            r => r.Has ? ProgramEReceiptState.Issued
                : r.BypassEParagon ? ProgramEReceiptState.Paper
                : r.Waiting ? ProgramEReceiptState.Waiting
                : ProgramEReceiptState.Missing,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Finds documents linked to a receipt either through the matcher or through the receipt id
    /// read from the printer, newest read first. A blank id returns an empty list without querying.
    /// </summary>
    public async Task<IReadOnlyList<PrinterMemoryDocument>> GetForReceiptAsync(string receiptId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(receiptId))
            return Array.Empty<PrinterMemoryDocument>();

        await PurgeExpiredAsync(ct);

        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.PrinterMemoryDocuments.AsNoTracking()
            .Where(d => d.MatchedReceiptId == receiptId || d.IdzReceiptId == receiptId)
            .OrderByDescending(d => d.ReadAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Any state not listed here, including NotChecked, shows the not-checked text.
    /// </summary>
    public static string StateLabel(PrinterMemoryMatchState s) => s switch
    {
        PrinterMemoryMatchState.Matched => "Zgodny",
        PrinterMemoryMatchState.OnlyInPrinter => "Jest w drukarce, nie ma w programie",
        PrinterMemoryMatchState.OnlyInProgram => "Jest w programie, nie ma w drukarce",
        PrinterMemoryMatchState.AmountDiffers => "Inna kwota",
        PrinterMemoryMatchState.Uncertain => "Niepewne",
        PrinterMemoryMatchState.CancelledInPrinter => "Anulowany w drukarce",
        _ => "Nie sprawdzono",
    };

    /// <summary>
    /// Any state not listed here, including OnlyInPrinter, OnlyInProgram and AmountDiffers, gets
    /// the error class.
    /// </summary>
    public static string StateCss(PrinterMemoryMatchState s) => s switch
    {
        PrinterMemoryMatchState.Matched => "pm-state-ok",
        PrinterMemoryMatchState.NotChecked or PrinterMemoryMatchState.CancelledInPrinter => "pm-state-neutral",
        PrinterMemoryMatchState.Uncertain => "pm-state-warn",
        _ => "pm-state-bad",
    };

    public static string EReceiptLabel(ProgramEReceiptState s) => s switch
    {
        ProgramEReceiptState.Issued => "Wystawiony",
        ProgramEReceiptState.Paper => "Papier",
        ProgramEReceiptState.Waiting => "Czeka",
        ProgramEReceiptState.Missing => "Brak",
        _ => "—",
    };

    public static string DeliveryLabel(PrinterMemoryDeliveryState s) => s switch
    {
        PrinterMemoryDeliveryState.Sent => "Wysłany",
        PrinterMemoryDeliveryState.Pending => "Czeka na wysyłkę",
        PrinterMemoryDeliveryState.FailedRetrying => "Błąd — drukarka ponawia",
        PrinterMemoryDeliveryState.NotSent => "Niewysłany",
        _ => "—",
    };

    public static string ProtocolLabel(PrinterProtocol p) => p switch
    {
        PrinterProtocol.NOVITUS => "Novitus",
        PrinterProtocol.POSNET => "POSNET",
        PrinterProtocol.ELZAB => "ELZAB",
        _ => p.ToString(),
    };

    /// <summary>Margines wokół daty „od” przy odczycie i porównaniu z datą wystawienia paragonu.</summary>
    public static readonly TimeSpan RangeMargin = TimeSpan.FromDays(1);

    /// <summary>Jak długo trzymamy odczyt pamięci drukarki.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromHours(24);

    /// <summary>
    /// Passes each report straight to the wrapped delegate on the calling thread. Unlike
    /// Progress&lt;T&gt;, nothing is posted to a captured synchronization context, so the chunk
    /// offset is added at the moment of the call.
    /// </summary>
    private sealed class SyncProgress(Action<PrinterMemoryProgress> report) : IProgress<PrinterMemoryProgress>
    {
        public void Report(PrinterMemoryProgress value) => report(value);
    }
}
