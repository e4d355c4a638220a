using MidaDex.Data;
using MidaDex.Sinks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace MidaDex.Services;

/// <summary>
/// Drains <see cref="LogQueue.Pending"/> into SQLite. Runs as its own BackgroundService.
/// </summary>
internal sealed class LogFlushService : BackgroundService
{
    private readonly IDbContextFactory<LogDbContext> _dbf;
    private readonly IOptions<MidaDexOptions> _opts;
    private readonly TimeSpan _interval;

    internal const int MaxCachedTemplates = 5000;

    // Template text -> (MessageTemplates.Id, Hash).
    private readonly Dictionary<string, (long Id, string Hash)> _templateIds = new(StringComparer.Ordinal);

    public LogFlushService(IDbContextFactory<LogDbContext> dbf, IOptions<MidaDexOptions> opts)
    {
        _dbf = dbf;
        _opts = opts;
        // The interval is clamped to at least one second so a zero or negative setting cannot spin
        // the flush loop.
        _interval = TimeSpan.FromSeconds(Math.Max(1, opts.Value.FlushIntervalSeconds));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One-time housekeeping at host start: schema creation and upgrades, then seeding or
        // adjusting the retention settings.
        try
        {
            await using (var db = await _dbf.CreateDbContextAsync(stoppingToken))
            {
                await db.Database.EnsureCreatedAsync(stoppingToken);
                await EnsureSchemaUpgradesAsync(db, stoppingToken);
                // Settings are seeded only on an empty table; later starts reconcile existing
                // values instead of overwriting them.
                if (!await db.LogSettings.AnyAsync(stoppingToken))
                {
                    var r = _opts.Value.Retention;
                    db.LogSettings.Add(new LogSettings
                    {
                        Id = 1, Days = r.Days, MaxRows = r.MaxRows, MaxMegabytes = r.MaxMegabytes, UpdatedAt = DateTime.UtcNow
                    });
                    // A failed seed is ignored so startup continues; the table stays empty and the
                    // next start tries again.
                    try
                    {
                        await db.SaveChangesAsync(stoppingToken);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    var s = await db.UstawieniaAsync(stoppingToken);
                    if (s is not null)
                    {
                        var adopted = false;
                        // App-configured size caps are authoritative. Rows is an "at least this many"
                        // floor; an app that deliberately configures a larger backlog must override a
                        // tighter value accumulated in Settings.
                        var appMegabytes = _opts.Value.Retention.MaxMegabytes;
                        // A stored cap of zero or less is treated as unset and replaced; a
                        // positive stored cap is only ever lowered to the app value, never raised.
                        if (appMegabytes > 0 && (s.MaxMegabytes <= 0 || s.MaxMegabytes > appMegabytes))
                        {
                            s.MaxMegabytes = appMegabytes;
                            adopted = true;
                        }
                        var appRows = _opts.Value.Retention.MaxRows;
                        // Rows is only raised: a stored MaxRows of zero or less stays as is, and a
                        // stored value above the app value is kept.
                        if (appRows > 0 && s.MaxRows > 0 && s.MaxRows < appRows)
                        {
                            s.MaxRows = appRows;
                            adopted = true;
                        }

                        if (adopted)
                        {
                            s.UpdatedAt = DateTime.UtcNow;
                            try { await db.SaveChangesAsync(stoppingToken); } catch { }
                        }
                    }
                }
            }
        }
        catch
        {
            // Host-start init failed (e.g. EnsureCreated against a temporarily locked file, A/V
            // holding a handle, or a briefly disk-full volume). Swallowing here keeps the host up
            // rather than tearing it down from a BackgroundService startup fault.
        }

        // Yielding lets the host finish starting other services before the backfill and flush loop
        // run on this method.
        await Task.Yield();

        // Unpack rows that older runs wrote compressed. Uses its own connection so busy_timeout
        // is applied. Cancellation-aware: when the host is stopping the backfill returns promptly.
        try
        {
            await using var db = await _dbf.CreateDbContextAsync(stoppingToken);
            var conn = db.Database.GetDbConnection();
            await conn.OpenAsync(stoppingToken);
            await using (var busy = conn.CreateCommand())
            {
                // The busy timeout of 5000 ms makes statements wait up to five seconds on a locked
                // database instead of failing at once.
                busy.CommandText = "PRAGMA busy_timeout=5000;";
                await busy.ExecuteNonQueryAsync(stoppingToken);
            }
            var unpack = await LegacyEnvelopeUnpacker.RunAsync(conn, stoppingToken, LegacyEnvelopeUnpacker.MaxBatchRows);
            if (unpack.Unpacked > 0)
            {
                Console.WriteLine($"[MidaDex] Rozpakowano {unpack.Unpacked} starych skompresowanych wpisów dziennika do zwykłego tekstu.");
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown during backfill — expected, not an error.
        }
        catch (Exception ex)
        {
            // The backfill retries at the next start.
            Console.Error.WriteLine($"[MidaDex] Rozpakowanie starych skompresowanych wpisów nie powiodło się ({ex.GetType().Name}); spróbuję przy następnym starcie.");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_interval, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // Cancellation during the delay leaves the loop without flushing; the drain after
                // the loop handles whatever is still queued.
                break;
            }
            await FlushAsync(stoppingToken);
        }

        // None is passed so the final drain is not cut short by the stopping token that has
        // already fired.
        await FlushAsync(CancellationToken.None); // final drain before exit
    }

    // Catches the schema up for databases created by older builds that EnsureCreated won't touch.
    // Idempotent — every run inspects PRAGMA table_info before ALTERing.
    private static async Task EnsureSchemaUpgradesAsync(LogDbContext db, CancellationToken ct)
    {
        // Defensive: swallow failures so the service keeps running even if the ALTER can't apply
        // (locked file, A/V scanner holding a handle, etc.).
        try
        {
            var conn = db.Database.GetDbConnection();
            // The connection is opened only if closed, because the caller may hand in a context
            // whose connection is already open.
            if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);

            await using (var wal = conn.CreateCommand())
            {
                // journal_size_limit of 67108864 bytes (64 MiB) bounds the WAL file kept after
                // checkpoints.
                wal.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA journal_size_limit=67108864;";
                await wal.ExecuteNonQueryAsync(ct);
            }
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(LogEntries);";
            var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var rdr = await cmd.ExecuteReaderAsync(ct))
            {
                while (await rdr.ReadAsync(ct))
                {
                    var name = rdr["name"]?.ToString();
                    if (!string.IsNullOrEmpty(name)) existingColumns.Add(name);
                }
            }
            // Column names are compared without regard to case, matching SQLite's case-insensitive
            // identifiers, so an existing column is never added twice.
            if (!existingColumns.Contains("LogSource"))
            {
                await using var alter = conn.CreateCommand();
                alter.CommandText = "ALTER TABLE LogEntries ADD COLUMN LogSource TEXT NULL;";
                await alter.ExecuteNonQueryAsync(ct);
            }
            await using (var idx = conn.CreateCommand())
            {
                idx.CommandText = "CREATE INDEX IF NOT EXISTS IX_LogEntries_LogSource ON LogEntries(LogSource);";
                await idx.ExecuteNonQueryAsync(ct);
            }

            // MessageTemplates dictionary + TemplateId column.
            LogSchema.EnsureTemplateSchema(conn);
        }
        catch
        {
            // Defensive: swallow failures so the service keeps running — the first flush/read
            // attempt will surface a real error if the schema is still wrong.
        }
    }

    // ---- MessageTemplates dictionary -------------------------------------------------------
    //
    // If any item in a batch carries a Template, the batch is written through the template path:
    // items whose template resolves to an id store it in TemplateId, the others keep their
    // message. If none do, or the template path fails, the plain EF insert path runs.

    internal int CachedTemplateCount => _templateIds.Count;

    internal async Task FlushAsync(CancellationToken ct)
    {
        // The IsEmpty check skips allocating a batch and opening a connection on idle ticks.
        if (LogQueue.Pending.IsEmpty) return;

        var batch = new List<QueuedLog>(64);
        while (LogQueue.Pending.TryDequeue(out var item)) batch.Add(item);
        // Another consumer may empty the queue between the IsEmpty check and the dequeue loop, so
        // an empty batch is checked again here.
        if (batch.Count == 0) return;

        await WriteAsync(batch, ct);
    }

    /// <summary>
    /// Writes a drained batch: the template path when any item carries a template, the plain
    /// insert path otherwise. A failed template path clears the template-id cache and falls back
    /// to the plain insert path.
    /// </summary>
    internal async Task WriteAsync(List<QueuedLog> batch, CancellationToken ct)
    {
        var anyTemplate = false;
        // One templated item is enough to route the whole batch through the template path.
        foreach (var q in batch)
        {
            if (q.Template is not null)
            {
                anyTemplate = true;
                break;
            }
        }

        if (anyTemplate)
        {
            try
            {
                await using var db = await _dbf.CreateDbContextAsync(ct);
                await WriteWithTemplatesAsync(db, batch, ct);
                // Returning here keeps the batch from reaching the plain insert path after a
                // committed template write, which would store every entry twice.
                return; // success — never the legacy fallback, no double inserts
            }
            catch
            {
                // Only the cache is cleared; the batch itself falls through to the plain insert
                // below, so items are still written, just without TemplateId.
                _templateIds.Clear(); // a rolled-back transaction may have staled cached ids
            }
        }

        try
        {
            await using var db = await _dbf.CreateDbContextAsync(ct);
            foreach (var e in batch) db.LogEntries.Add(e.Entry);
            // Failures on this path are swallowed, so the dequeued batch is dropped rather than
            // re-queued.
            await db.SaveChangesAsync(ct);
        }
        catch
        {
        }
    }

    private async Task WriteWithTemplatesAsync(LogDbContext db, List<QueuedLog> batch, CancellationToken ct)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);

        // Template inserts and entry inserts share one transaction, so a failure anywhere rolls
        // back both and the fallback path starts from an unchanged database.
        var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // Template ids first, so LogEntries always references existing rows.
            var ids = await ResolveTemplateIdsAsync(conn, tx, batch, ct);

            await using var insert = conn.CreateCommand();
            // The command must be enlisted in the open transaction; the connection is reused from
            // the DbContext and its statements would otherwise not join the transaction.
            insert.Transaction = tx;
            insert.CommandText =
                "INSERT INTO LogEntries (Timestamp, Level, Message, Exception, SourceContext, LogSource, Properties, App, TemplateId)\r\n" +
                "VALUES ($ts, $lvl, $msg, $ex, $ctx, $src, $props, $app, $tid)";
            var pTs = Add(insert, "$ts");
            var pLvl = Add(insert, "$lvl");
            var pMsg = Add(insert, "$msg");
            var pEx = Add(insert, "$ex");
            var pCtx = Add(insert, "$ctx");
            var pSrc = Add(insert, "$src");
            var pProps = Add(insert, "$props");
            var pApp = Add(insert, "$app");
            var pTid = Add(insert, "$tid");

            foreach (var q in batch)
            {
                var e = q.Entry;
                // Rows with a resolved template store an empty message; the others keep theirs.
                var tid = q.Template is not null && ids.TryGetValue(q.Template, out var id) ? (long?)id : null;
                pTs.Value = e.Timestamp;
                pLvl.Value = e.Level;
                // An empty Message is written only when a TemplateId is set, so every row keeps
                // either its message text or a template reference.
                pMsg.Value = tid is null ? e.Message : "";
                pEx.Value = (object?)e.Exception ?? DBNull.Value;
                pCtx.Value = (object?)e.SourceContext ?? DBNull.Value;
                pSrc.Value = (object?)e.LogSource ?? DBNull.Value;
                pProps.Value = (object?)e.Properties ?? DBNull.Value;
                pApp.Value = e.App;
                pTid.Value = (object?)tid ?? DBNull.Value;
                await insert.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        finally
        {
            // Disposing without a commit rolls the transaction back, undoing template inserts made
            // for this batch.
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Maps every distinct template in the batch to a MessageTemplates(Id). Cached ids are
    /// verified in batched reads; misses are inserted with ON CONFLICT DO NOTHING and re-read.
    /// </summary>
    private async Task<Dictionary<string, long>> ResolveTemplateIdsAsync(
        System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, List<QueuedLog> batch,
        CancellationToken ct)
    {
        var distinct = new HashSet<string>(StringComparer.Ordinal);
        foreach (var q in batch)
            if (q.Template is not null) distinct.Add(q.Template);

        // Templates missing from the result get a null TemplateId in the caller and keep their
        // message.
        var result = new Dictionary<string, long>(distinct.Count, StringComparer.Ordinal);
        var cached = new List<(string Template, long Id, string Hash)>();
        foreach (var t in distinct)
            if (_templateIds.TryGetValue(t, out var c)) cached.Add((t, c.Id, c.Hash));

        // Cached ids may point at template rows deleted since; match the row's hash to the cache
        // so a deleted template is re-inserted instead of referenced.
        for (var start = 0; start < cached.Count; start += 500)
        {
            // Ids are checked in chunks of at most 500 so the IN list keeps the parameter count
            // per statement bounded; for 1,200 cached templates this runs three queries of 500,
            // 500 and 200.
            var chunk = cached.GetRange(start, Math.Min(500, cached.Count - start));
            await using var check = conn.CreateCommand();
            check.Transaction = tx;
            check.CommandText = "SELECT Id, Hash FROM MessageTemplates WHERE Id IN (" +
                                string.Join(",", chunk.Select((_, i) => "$i" + i)) + ")";
            for (var i = 0; i < chunk.Count; i++)
                Add(check, "$i" + i).Value = chunk[i].Id;
            var inDb = new Dictionary<long, string>();
            await using (var rdr = await check.ExecuteReaderAsync(ct))
            {
                while (await rdr.ReadAsync(ct))
                    inDb[rdr.GetInt64(0)] = rdr.GetString(1);
            }

            foreach (var (t, id, hash) in chunk)
            {
                // An id counts as valid only if the row still exists and its hash equals the
                // cached one; a missing row or a changed hash both send the template back through
                // the insert path.
                if (inDb.TryGetValue(id, out var dbHash) && dbHash == hash)
                    result[t] = id;
                else
                    _templateIds.Remove(t); // deleted under us — re-insert below
            }
        }

        // Insert the misses. An id is used and cached only when the stored text matches, so a
        // hash collision never maps a template to another template's row.
        await using var upsert = conn.CreateCommand();
        upsert.Transaction = tx;
        upsert.CommandText =
            "INSERT INTO MessageTemplates (Hash, Text) VALUES ($h, $t) ON CONFLICT(Hash) DO NOTHING;\r\n" +
            "SELECT Id, Text FROM MessageTemplates WHERE Hash = $h;";
        var ph = Add(upsert, "$h");
        var pt = Add(upsert, "$t");
        foreach (var t in distinct)
        {
            if (result.ContainsKey(t)) continue; // verified cache hit
            var hash = MessageTemplateText.Hash(t);
            ph.Value = hash;
            pt.Value = t;
            // The reader covers both statements: the INSERT returns no rows, so the first row read
            // comes from the SELECT, whether the row was just inserted or already existed.
            await using var rdr = await upsert.ExecuteReaderAsync(ct);
            if (await rdr.ReadAsync(ct))
            {
                var id = rdr.GetInt64(0);
                var storedText = rdr.GetString(1);
                if (string.Equals(storedText, t, StringComparison.Ordinal))
                {
                    result[t] = id;
                    // The cache is cleared wholesale rather than trimmed once it holds
                    // MaxCachedTemplates entries, so memory stays bounded at the cost of
                    // re-verifying templates after the reset.
                    if (_templateIds.Count >= MaxCachedTemplates) _templateIds.Clear();
                    _templateIds[t] = (id, hash);
                }
                // else: hash collision with different text — no id; the row then has no
                // TemplateId and keeps its stored Message.
            }
        }

        return result;
    }

    private static System.Data.Common.DbParameter Add(System.Data.Common.DbCommand cmd, string name)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        cmd.Parameters.Add(p);
        return p;
    }
}
