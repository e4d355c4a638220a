/*
 * Gathers size statistics for the receipts database and a separate logs SQLite file, and shrinks
 * both on request. The receipts database is reached through the EF Core context factory, and only
 * when its provider is SQLite. The logs file is opened directly from the data directory. Shrinking
 * checkpoints the write-ahead log and runs VACUUM only when enough free pages exist. Every failure
 * is logged as a warning and swallowed, so callers never see exceptions from these operations.
 */
using System.Data.Common;
using FenteBex.MAUI.Shared.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Konserwacja lokalnych baz (paragony + logi): checkpoint WAL i <b>VACUUM</b>,
/// gdy w pliku jest dużo wolnych stron, oraz odczyt statystyk rozmiaru.</summary>
public sealed class DbMaintenanceService
{
    /// <summary>
    /// Directory expected to contain logs.sqlite; the receipts database path comes from the
    /// context's connection instead.
    /// </summary>
    private readonly string _dataDir;
    private readonly IDbContextFactory<ApplicationDbContext> _dbf;
    private readonly ILogger<DbMaintenanceService> _log;

    public DbMaintenanceService(string dataDir, IDbContextFactory<ApplicationDbContext> dbf,
        ILogger<DbMaintenanceService> log)
    {
        _dataDir = dataDir; _dbf = dbf; _log = log;
    }

    private string LogsDbPath => Path.Combine(_dataDir, "logs.sqlite");

    /// <summary>
    /// When Manageable is false, the file and page figures are zero and Note says why.
    /// </summary>
    public sealed record DbStat(string Label, string? FilePath, long FileBytes, long WalBytes,
        long Rows, long FreePages, long PageCount, bool Manageable, string? Note);

    /// <summary>
    /// The two databases are read in separate try blocks. A receipts failure still adds a
    /// placeholder entry, while a logs failure or a missing logs file adds nothing, so the list has
    /// one or two entries.
    /// </summary>
    public async Task<IReadOnlyList<DbStat>> GetStatsAsync(CancellationToken ct = default)
    {
        var list = new List<DbStat>();
        try
        {
            await using var db = await _dbf.CreateDbContextAsync(ct);
            var rows = await db.Receipts.LongCountAsync(ct);
            // For other providers, only the row count is reported and no file or page statistics
            // are read.
            if (db.Database.IsSqlite())
            {
                var conn = db.Database.GetDbConnection();
                var path = conn.DataSource;
                var (free, pages) = await ReadPageStatsAsync(conn, ct);
                list.Add(new DbStat("Baza paragonów", path, FileLen(path), WalLen(path), rows, free, pages, true, null));
            }
            else
            {
                list.Add(new DbStat("Baza paragonów", null, 0, 0, rows, 0, 0, false,
                    "Microsoft SQL Server — rozmiarem i konserwacją zarządza serwer SQL."));
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Nie udało się odczytać statystyk bazy paragonów.");
            list.Add(new DbStat("Baza paragonów", null, 0, 0, 0, 0, 0, false, "Brak danych: " + ex.Message));
        }
        try
        {
            if (File.Exists(LogsDbPath))
            {
                // Opened read-only because this path only reads; ShrinkLogsAsync opens the same
                // file writable.
                await using var conn = new SqliteConnection("DataSource=" + LogsDbPath + ";Cache=Shared;Mode=ReadOnly");
                await conn.OpenAsync(ct);
                var rows = await ScalarLongAsync(conn, "SELECT COUNT(*) FROM LogEntries", ct);
                var (free, pages) = await ReadPageStatsAsync(conn, ct);
                list.Add(new DbStat("Baza logów", LogsDbPath, FileLen(LogsDbPath), WalLen(LogsDbPath), rows, free, pages, true, null));
            }
        }
        catch (Exception ex) { _log.LogWarning(ex, "Nie udało się odczytać statystyk bazy logów."); }
        return list;
    }

    /// <summary>
    /// Runs one after the other. Each step catches its own errors, so the logs shrink still runs
    /// when the receipts shrink fails.
    /// </summary>
    public async Task ShrinkAllAsync(CancellationToken ct = default)
    {
        await ShrinkReceiptsAsync(ct);
        await ShrinkLogsAsync(ct);
    }

    public async Task ShrinkReceiptsAsync(CancellationToken ct = default)
    {
        try
        {
            await using var db = await _dbf.CreateDbContextAsync(ct);
            // Non-SQLite providers are skipped silently, with no log entry.
            if (!db.Database.IsSqlite()) return;
            var conn = db.Database.GetDbConnection();
            await ShrinkConnAsync(conn, "paragony", ct);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Shrink bazy paragonów nie powiódł się."); }
    }

    public async Task ShrinkLogsAsync(CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(LogsDbPath)) return;
            await using var conn = new SqliteConnection("DataSource=" + LogsDbPath + ";Cache=Shared");
            await conn.OpenAsync(ct);
            await ShrinkConnAsync(conn, "logi", ct);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Shrink bazy logów nie powiódł się."); }
    }

    /// <summary>
    /// The caller's connection may arrive closed (EF Core's), so it is opened here if needed.
    /// </summary>
    private async Task ShrinkConnAsync(DbConnection conn, string tag, CancellationToken ct)
    {
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);
        // Checkpointing first moves WAL content into the main file, so the free-page count below
        // reflects the file that VACUUM would rewrite.
        await ExecAsync(conn, "PRAGMA wal_checkpoint(TRUNCATE)", ct);
        var (free, pages) = await ReadPageStatsAsync(conn, ct);
        // && binds tighter than ||. For example, 2001 free pages always triggers VACUUM. With 1000
        // pages, 201 free pages gives 1005 > 1000 and vacuums, while 200 free pages gives 1000 and
        // does not.
        if (free > 2000 || pages > 0 && free * 5 > pages)
        {
            await ExecAsync(conn, "VACUUM", ct);
            // VACUUM writes through the WAL, so a second truncating checkpoint is needed to shrink
            // the -wal file again.
            await ExecAsync(conn, "PRAGMA wal_checkpoint(TRUNCATE)", ct);
            _log.LogInformation("Shrink ({Tag}): VACUUM wykonany (wolne strony {Free}/{Pages}).", tag, free, pages);
        }
        else
        {
            _log.LogInformation("Shrink ({Tag}): checkpoint, VACUUM pominięty (wolne strony {Free}/{Pages}).", tag, free, pages);
        }
    }

    private static async Task ExecAsync(DbConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<long> ScalarLongAsync(DbConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var v = await cmd.ExecuteScalarAsync(ct);
        // An empty or NULL result becomes 0 instead of throwing in Convert.
        return v is null || v is DBNull ? 0 : Convert.ToInt64(v);
    }

    private static async Task<(long free, long pages)> ReadPageStatsAsync(DbConnection conn, CancellationToken ct)
    {
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT freelist_count, page_count FROM pragma_freelist_count(), pragma_page_count()";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return (0, 0);
        return (r.GetInt64(0), r.GetInt64(1));
    }

    private static long FileLen(string? path)
    {
        // A null path, a missing file or any I/O error yields 0 rather than an exception.
        try { return path != null && File.Exists(path) ? new FileInfo(path).Length : 0; } catch { return 0; }
    }

    private static long WalLen(string? path)
    {
        // The WAL file sits beside the database with a "-wal" suffix. It is absent after a clean
        // close, which gives 0.
        try { return path != null && File.Exists(path + "-wal") ? new FileInfo(path + "-wal").Length : 0; } catch { return 0; }
    }
}
