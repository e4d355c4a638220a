/*
 * Runs a background cleanup of the SQLite log database. ExecuteAsync waits 30 seconds, then calls
 * CleanupAsync once per configured interval. Each pass applies three limits from the stored
 * settings in a fixed order: age (Days), row count (MaxRows) and on-disk size (MaxMegabytes).
 * Orphaned message templates are removed after deletions, and OddajMiejsceAsync checkpoints the
 * WAL and vacuums to give space back. An optional BeforeRetentionAsync delegate is asked for an Id
 * watermark before the first deletion, and entries above that watermark are never deleted.
 */
using System.Data.Common;
using MidaDex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace MidaDex.Services;

/// <summary>
/// Sprzątanie dziennika w tle. Usuwa wpisy starsze niż Days, najstarsze wpisy ponad MaxRows
/// oraz zmniejsza bazę do MaxMegabytes. Wpisy powyżej znacznika kopii zapasowej są chronione.
/// </summary>
internal sealed class LogRetentionService : BackgroundService
{
    /// <summary>
    /// Each cleanup pass creates and disposes its own context from this factory, so no context is
    /// shared between passes.
    /// </summary>
    private readonly IDbContextFactory<LogDbContext> _dbf;
    /// <summary>
    /// Read through CurrentValue on every pass, so changes to the interval or the
    /// BeforeRetentionAsync delegate apply from the next pass.
    /// </summary>
    private readonly IOptionsMonitor<MidaDexOptions> _opts;

    /// <summary>
    /// Number of checkpoint attempts in OddajMiejsceAsync; the give-up message quotes it too.
    /// </summary>
    private const int ProbOddaniaMiejsca = 20;

    public LogRetentionService(IDbContextFactory<LogDbContext> dbf,
                               IOptionsMonitor<MidaDexOptions> opts)
    {
        _dbf = dbf;
        _opts = opts;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the service is cancelled during the initial delay, it stops without running a pass.
        try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
        catch (TaskCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            await CleanupAsync(stoppingToken);
            // The interval is re-read each cycle. Zero or negative values are clamped to 1 minute.
            int min = Math.Max(1, _opts.CurrentValue.Retention.IntervalMinutes);
            try { await Task.Delay(TimeSpan.FromMinutes(min), stoppingToken); }
            catch (TaskCanceledException) { break; }
        }
    }

    internal async Task CleanupAsync(CancellationToken ct)
    {
        Func<CancellationToken, Task<long?>>? beforeRetention;
        long watermark;
        bool gateChecked;

        // Calls BeforeRetentionAsync at most once per pass. With no delegate it returns true and
        // watermark stays long.MaxValue, so no row is protected. A non-negative result becomes the
        // watermark. A null, negative or throwing result is logged and returns false, and the
        // caller then ends the pass without deleting anything.
        async Task<bool> BackupGateAsync()
        {
            ct.ThrowIfCancellationRequested();
            if (beforeRetention == null || gateChecked) return true;
            gateChecked = true;
            try
            {
                long? znacznik = await beforeRetention(ct).WaitAsync(ct);
                ct.ThrowIfCancellationRequested();
                if (znacznik.HasValue && znacznik.Value >= 0)
                {
                    watermark = znacznik.Value;
                    return true;
                }
                Console.Error.WriteLine("[MidaDex] Retention blocked: backup did not provide a valid LogEntry.Id watermark. No entries deleted.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this pass's token is rethrown. An
                // OperationCanceledException raised while ct is not cancelled falls to the general
                // catch and blocks retention.
                throw;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[MidaDex] Retention blocked: backup gate failed (" + ex.GetType().Name + "). No entries deleted.");
            }
            return false;
        }

        try
        {
            await using var db = await _dbf.CreateDbContextAsync(ct);

            var s = await db.UstawieniaAsync(ct);
            // Without a settings row, the pass does nothing.
            if (s == null) return;
            beforeRetention = _opts.CurrentValue.BeforeRetentionAsync;
            // Reset for every pass, so each pass asks the backup gate afresh.
            watermark = long.MaxValue;
            gateChecked = false;

            if (s.Days > 0)
            {
                var cutoff = DateTime.UtcNow.AddDays(-s.Days);
                // Etap kontroli jest odpalany wyłącznie wtedy, gdy realnie istnieje co usunąć.
                bool hasOld = beforeRetention == null || await db.LogEntries.AnyAsync(e => e.Timestamp < cutoff, ct);
                if (hasOld)
                {
                    if (!await BackupGateAsync()) return;
                    // Example: with Days = 30, the cutoff is 30 days before now in UTC. Older
                    // entries are deleted only if their Id is at or below the watermark.
                    await db.LogEntries.Where(e => e.Timestamp < cutoff && e.Id <= watermark).ExecuteDeleteAsync(ct);
                }
            }

            // Polityka 'MaxRows' porządkuje w kolejności 'Timestamp', a nie 'Id'.
            if (s.MaxRows > 0)
            {
                long toFit = await db.LogEntries.LongCountAsync(ct);
                if (toFit > s.MaxRows)
                {
                    if (!await BackupGateAsync()) return;
                    if (beforeRetention != null)
                        toFit = await db.LogEntries.LongCountAsync(ct);
                    long excess = Math.Max(0, toFit - s.MaxRows);
                    // Example: 1200 rows with MaxRows = 1000 gives excess = 200, so the 200 oldest
                    // entries by Timestamp with Id <= watermark are deleted.
                    int usuniete = await db.LogEntries
                        .Where(e => e.Id <= watermark)
                        .OrderBy(e => e.Timestamp)
                        .Take((int)Math.Min(excess, int.MaxValue))
                        .ExecuteDeleteAsync(ct);
                    // Deleting fewer rows than the excess can only come from the watermark filter,
                    // so the message blames protected entries.
                    if (beforeRetention != null && usuniete < Math.Min(excess, int.MaxValue))
                        Console.Error.WriteLine($"[MidaDex] Retention row limit {s.MaxRows} cannot be reached: entries above backup watermark {watermark} are protected.");
                }
            }

            // Runs on every pass that reaches here, even when nothing was deleted.
            await UsunOsieroconeSzablonyAsync(db, ct);

            if (s.MaxMegabytes > 0)
            {
                string? sciezkaBazy = SciezkaBazy(db);
                // Measures the files on disk when possible. Otherwise it uses page_count *
                // page_size. If both fail, the size is 0 and the loop below never runs.
                long rozmiarMb = RozmiarNaDyskuMb(sciezkaBazy) ?? await GetDbSizeMbAsync(db, ct);
                long mbWejscie = rozmiarMb;
                int rundy = 0;
                bool poddalem = false;
                // Runs at most 8 deletion rounds. Each round deletes a share of the oldest
                // entries, then compacts and measures again.
                while (rozmiarMb > s.MaxMegabytes && rundy++ < 8)
                {
                    long count = await db.LogEntries.LongCountAsync(ct);
                    if (count == 0) break;
                    if (!await BackupGateAsync()) return;

                    // Example: 150 MB against a 100 MB limit gives a proportion of 50/150 ≈ 0.333.
                    // Adding 0.1 gives 0.433, so 10000 rows yield ceil(4333.3) = 4334 deletions.
                    // The fraction is capped at 0.9.
                    double proporcja = (double)(rozmiarMb - s.MaxMegabytes) / rozmiarMb;
                    long toDelete = (long)Math.Ceiling(count * Math.Min(0.9, proporcja + 0.1));
                    if (toDelete <= 0) break;

                    int usuniete = await db.LogEntries
                        .Where(e => e.Id <= watermark)
                        .OrderBy(e => e.Timestamp)
                        .Take((int)Math.Min(toDelete, int.MaxValue))
                        .ExecuteDeleteAsync(ct);
                    // Stops when every remaining entry is above the watermark.
                    if (usuniete == 0) break;

                    await UsunOsieroconeSzablonyAsync(db, ct);

                    long before = rozmiarMb;
                    // If the checkpoint never succeeds or the size did not shrink, the loop stops
                    // rather than delete more without freeing space.
                    bool oddane = await OddajMiejsceAsync(db, ct);
                    rozmiarMb = RozmiarNaDyskuMb(sciezkaBazy) ?? await GetDbSizeMbAsync(db, ct);
                    if (!oddane)
                    {
                        poddalem = true;
                        break;
                    }
                    if (rozmiarMb >= before)
                    {
                        poddalem = true;
                        break;
                    }
                }

                if (poddalem)
                {
                    Console.Error.WriteLine(
                        $"[MidaDex] Dziennik zajmuje {rozmiarMb} MB przy limicie {s.MaxMegabytes} MB. " +
                        $"Przez {ProbOddaniaMiejsca} prob nie trafilem na chwile, w ktorej zaden proces " +
                        "nie czyta z bazy — przy otwartej transakcji odczytu SQLite nie skroci pliku. " +
                        "Przerywam kasowanie, zeby nie stracic dziennika bez zadnego zysku; " +
                        "nastepne sprzatanie sprobuje znowu. Wolne strony i tak zostana uzyte ponownie " +
                        "przez nowe wpisy, wiec dziennik nie bedzie rosl dalej."
                    );
                }
                else if (rozmiarMb > s.MaxMegabytes)
                {
                    Console.Error.WriteLine(
                        $"[MidaDex] Dziennik zajmuje {rozmiarMb} MB przy limicie {s.MaxMegabytes} MB " +
                        $"(na wejściu {mbWejscie} MB, {rundy} rund sprzątania). Nie schodzę niżej." +
                        (beforeRetention == null ? "" : $" Entries above backup watermark {watermark} remain protected.")
                    );
                }
            }

            // Final compaction. Passes that end early because the gate failed never reach this
            // line.
            await OddajMiejsceAsync(db, ct);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes templates that no LogEntries row references any more. Cancellation propagates, and
    /// other errors are ignored.
    /// </summary>
    internal static async Task UsunOsieroconeSzablonyAsync(LogDbContext db, CancellationToken ct)
    {
        try
        {
            await db.Database.ExecuteSqlRawAsync(
                "DELETE FROM MessageTemplates WHERE NOT EXISTS " +
                "(SELECT 1 FROM LogEntries WHERE LogEntries.TemplateId = MessageTemplates.Id)",
                ct);
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }

    /// <summary>
    /// Makes up to ProbOddaniaMiejsca attempts, 500 ms apart. Each attempt needs a clean checkpoint
    /// first, then vacuums only when HasManyFreePagesAsync agrees. A second clean checkpoint then
    /// truncates the WAL the vacuum wrote. Returns true only after that second checkpoint.
    /// Exceptions other than cancellation count as a failed attempt.
    /// </summary>
    internal static async Task<bool> OddajMiejsceAsync(LogDbContext db, CancellationToken ct)
    {
        for (int proba = 0; proba < ProbOddaniaMiejsca; proba++)
        {
            try
            {
                if (!await CheckpointCzystyAsync(db, ct))
                {
                    await Task.Delay(PrzerwaMiedzyProbami, ct);
                    continue;
                }
                if (await HasManyFreePagesAsync(db, ct)) await db.Database.ExecuteSqlRawAsync("VACUUM", ct);
                if (await CheckpointCzystyAsync(db, ct))
                {
                    return true;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            try { await Task.Delay(PrzerwaMiedzyProbami, ct); }
            catch (OperationCanceledException) { throw; }
        }
        return false;
    }

    private static readonly TimeSpan PrzerwaMiedzyProbami = TimeSpan.FromMilliseconds(500);

    private static async Task<bool> CheckpointCzystyAsync(LogDbContext db, CancellationToken ct)
    {
        var polaczenie = db.Database.GetDbConnection();
        if (polaczenie.State != System.Data.ConnectionState.Open)
            await polaczenie.OpenAsync(ct);
        await using var obs = polaczenie.CreateCommand();
        obs.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        await using var czyt = await obs.ExecuteReaderAsync(ct);
        if (!await czyt.ReadAsync(ct)) return true;            return czyt.GetInt32(0) == 0;
    }

    /// <summary>
    /// Returns the connection's DataSource as a file path, or null for blank or ":memory:" sources
    /// and on any error.
    /// </summary>
    private static string? SciezkaBazy(LogDbContext db)
    {
        try
        {
            string? ds = db.Database.GetDbConnection().DataSource;
            return string.IsNullOrWhiteSpace(ds) || ds.Contains(":memory:", StringComparison.OrdinalIgnoreCase)
                ? null : ds;
        }
        catch
        {
            return null;
        }
    }

    private static long? RozmiarNaDyskuMb(string? sciezka)
    {
        if (sciezka == null) return null;
        try
        {
            long bajty = 0;
            foreach (var p in new[] { sciezka, sciezka + "-wal", sciezka + "-shm" })
                if (File.Exists(p)) bajty += new System.IO.FileInfo(p).Length;
            return bajty == 0 ? null : bajty / 1024 / 1024;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<bool> HasManyFreePagesAsync(LogDbContext db, CancellationToken ct)
    {
        try
        {
            var polaczenie = db.Database.GetDbConnection();
            if (polaczenie.State != System.Data.ConnectionState.Open)
                await polaczenie.OpenAsync(ct);
            await using var polecenie = polaczenie.CreateCommand();
            polecenie.CommandText = "SELECT freelist_count, page_count FROM pragma_freelist_count(), pragma_page_count()";
            await using var czyt = await polecenie.ExecuteReaderAsync(ct);
            if (!await czyt.ReadAsync(ct)) return false;
            long free = czyt.GetInt64(0), total = czyt.GetInt64(1);
            
            // True when more than 2000 pages are free or more than a fifth of all pages are free.
            // Example: total 5000 and free 1001 gives 5005 > 5000, which is true.
            return free > 2000 || (total > 0 && free * 5 > total);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Size from page_count * page_size, floored to whole MB. Returns 0 on any error.
    /// </summary>
    private static async Task<long> GetDbSizeMbAsync(LogDbContext db, CancellationToken ct)
    {
        try
        {
            var polaczenie = db.Database.GetDbConnection();
            if (polaczenie.State != System.Data.ConnectionState.Open)
                await polaczenie.OpenAsync(ct);
            await using var polecenie = polaczenie.CreateCommand();
            polecenie.CommandText = "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size()";
            var bajty = Convert.ToInt64(await polecenie.ExecuteScalarAsync(ct));
            return bajty / 1024 / 1024;
        }
        catch
        {
            return 0;
        }
    }
}
