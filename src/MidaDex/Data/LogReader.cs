using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace MidaDex.Data;

public sealed class LogReader : IAsyncDisposable
{
    private readonly SqliteConnection _conn;
    private bool _initialized;
    /// <summary>
    /// Caches only a positive probe; while it is false, HasTemplatesAsync queries the schema again
    /// on every call, so a template table created later is picked up.
    /// </summary>
    private bool _hasTemplates;
    /// <summary>
    /// Single-slot lock taken by every public query method, because all of them run commands on the
    /// one _conn.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LogReader(IOptions<MidaDexOptions> opts)
    {
        _conn = new SqliteConnection(opts.Value.ConnectionString);
    }

    private async Task<bool> HasTemplatesAsync(CancellationToken ct)
    {
        if (_hasTemplates) return true;
        try
        {
            _hasTemplates = await LogSchema.HasTemplateSchemaAsync(_conn, ct);
        }
        catch (SqliteException)
        {
            // A SqliteException during the probe is treated as having no template schema instead
            // of failing the read.
            _hasTemplates = false;
        }
        return _hasTemplates;
    }

    private async Task EnsureOpenAsync(CancellationToken ct)
    {
        if (_initialized) return;
        if (_conn.State != System.Data.ConnectionState.Open)
            await _conn.OpenAsync(ct);
        await using var pragma = _conn.CreateCommand();
        // busy_timeout waits up to 5000 ms on a locked database before erroring, and a negative
        // cache_size is in KiB, so -20000 means about 20 MB of page cache.
        pragma.CommandText = """
            PRAGMA busy_timeout=5000;
            PRAGMA temp_store=MEMORY;
            PRAGMA cache_size=-20000;
        """;
        await pragma.ExecuteNonQueryAsync(ct);
        _initialized = true;
    }

    public async Task<LogPage> GetPageAsync(LogQueryParams q, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
        await EnsureOpenAsync(ct);
        var templates = await HasTemplatesAsync(ct);

        // whereBase and baseParams never contain the BeforeId cursor, so the count below covers
        // every matching row, not only those older than the cursor.
        var (whereBase, baseParams) = BuildWhere(q, templates);

        // Example: a PageSize of 0 becomes 1 and 20000 becomes 5000.
        var pageSize = Math.Clamp(q.PageSize, 1, 5_000);

        var where = whereBase;
        // Copied so that adding $beforeId does not change baseParams, which the count query
        // reuses.
        var parameters = new List<(string, object?)>(baseParams);

        // Keyset paging: rows come newest-first by Id, so passing the last Id of the previous page
        // fetches the next older page; for example, last Id 1200 returns Id 1199 and below.
        if (q.BeforeId.HasValue)
        {
            where = string.IsNullOrEmpty(where)
                ? "WHERE Id < $beforeId"
                : where + " AND Id < $beforeId";
            parameters.Add(("$beforeId", q.BeforeId.Value));
        }

        var entries = new List<LogEntry>(pageSize);
        await using (var cmd = _conn.CreateCommand())
        {
            // With templates, two columns follow App: index 9 is TemplateId and index 10 is the
            // template text from a correlated subquery, which is NULL when that template row is
            // absent.
            cmd.CommandText = $"""
                SELECT Id, Timestamp, Level, Message, Exception, SourceContext, LogSource, Properties, App{(templates ? ", TemplateId, (SELECT t.Text FROM MessageTemplates t WHERE t.Id = LogEntries.TemplateId)" : "")}
                FROM LogEntries
                {where}
                ORDER BY Id DESC
                LIMIT $limit
            """;
            foreach (var (k, v) in parameters) cmd.Parameters.AddWithValue(k, v);
            cmd.Parameters.AddWithValue("$limit", pageSize);

            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
            {
                var e = new LogEntry
                {
                    Id = rdr.GetInt64(0),
                    Timestamp = rdr.GetDateTime(1),
                    Level = rdr.GetString(2),
                    Message = rdr.GetString(3),
                    Exception = rdr.IsDBNull(4) ? null : rdr.GetString(4),
                    SourceContext = rdr.IsDBNull(5) ? null : rdr.GetString(5),
                    LogSource = rdr.IsDBNull(6) ? null : rdr.GetString(6),
                    Properties = rdr.IsDBNull(7) ? null : rdr.GetString(7),
                    App = rdr.GetString(8),
                };
                // Rows without a TemplateId keep their stored Message; if the template row is
                // missing, a placeholder with the id and the raw Properties is shown instead.
                if (templates && !rdr.IsDBNull(9))
                    e.Message = rdr.IsDBNull(10)
                        ? $"(brak szablonu wiadomości nr {rdr.GetInt64(9)}) {e.Properties}"
                        : MessageTemplateText.Render(rdr.GetString(10), e.Properties);
                entries.Add(e);
            }
        }

        // Fallback total kept if the count is cancelled: just the number of rows on this page.
        long filteredTotal = entries.Count;
        try
        {
            await using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM LogEntries " + whereBase;
            foreach (var (k, v) in baseParams) cmd.Parameters.AddWithValue(k, v);

            using var countCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caps the COUNT at 3 seconds, so a slow full scan cannot delay the page; on timeout
            // the cancellation is swallowed and the fallback total is returned.
            countCts.CancelAfter(TimeSpan.FromSeconds(3));
            var countResult = await cmd.ExecuteScalarAsync(countCts.Token);
            filteredTotal = Convert.ToInt64(countResult);
        }
        catch (OperationCanceledException)
        {
        }

        return new(entries, filteredTotal);
        }
        finally { _gate.Release(); }
    }

    public async Task<LogStats> GetStatsAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
        await EnsureOpenAsync(ct);
        // The window covers the last 24 hours, measured from DateTime.UtcNow.
        var since = DateTime.UtcNow.AddDays(-1);
        var stats = new LogStats();

        await using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT Level, COUNT(*) FROM LogEntries
                WHERE Timestamp >= $since
                GROUP BY Level
            """;
            cmd.Parameters.AddWithValue("$since", since);
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
            {
                var lvl = rdr.GetString(0);
                var cnt = rdr.GetInt64(1);
                // Error and Fatal both add to Errors24h. Matching is exact and case-sensitive, and
                // any level other than Error, Fatal, Warning and Information is not counted.
                var isError = lvl is "Error" or "Fatal";
                if (isError) stats.Errors24h += cnt;
                else if (lvl == "Warning") stats.Warnings24h += cnt;
                else if (lvl == "Information") stats.Infos24h += cnt;
            }
        }

        await using (var cmd = _conn.CreateCommand())
        {
            // Integer division truncates to whole mebibytes: 1000 pages of 4096 bytes is 4,096,000
            // bytes, reported as 3.
            cmd.CommandText = "SELECT (page_count * page_size) / 1024 / 1024 FROM pragma_page_count(), pragma_page_size()";
            stats.DbSizeMb = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
        }

        return stats;
        }
        finally { _gate.Release(); }
    }

    public async Task<LogCapacity> GetCapacityAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureOpenAsync(ct);
            var now = DateTime.UtcNow;
            var capacity = new LogCapacity { MeasuredUtc = now };

            await using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT p.page_count, f.freelist_count, s.page_size FROM pragma_page_count() p, pragma_freelist_count() f, pragma_page_size() s";
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                if (await reader.ReadAsync(ct))
                {
                    var pages = reader.GetInt64(0);
                    var freePages = reader.GetInt64(1);
                    var pageSize = reader.GetInt64(2);
                    capacity.FileBytes = pages * pageSize;
                    // DataBytes leaves out free-list pages. For example, 1000 pages with 200 free
                    // at 4096 bytes give FileBytes 4,096,000 and DataBytes 3,276,800.
                    capacity.DataBytes = Math.Max(0, pages - freePages) * pageSize;
                }
            }

            await using (var cmd = _conn.CreateCommand())
            {
                // Template texts are added once to the all-time total because templated rows share
                // them; the 7-day figure counts only per-row columns.
                var templateBytes = await HasTemplatesAsync(ct)
                    ? "(SELECT COALESCE(SUM(LENGTH(CAST(Text AS BLOB))), 0) FROM MessageTemplates)"
                    : "0";
                // CAST AS BLOB makes LENGTH count stored bytes rather than characters. On an empty
                // table COUNT is 0, both sums coalesce to 0 and MIN is NULL.
                cmd.CommandText = $"""
                    SELECT MIN(Timestamp), COUNT(*),
                           COALESCE(SUM(LENGTH(CAST(Message AS BLOB)) + COALESCE(LENGTH(CAST(Exception AS BLOB)), 0) + COALESCE(LENGTH(CAST(Properties AS BLOB)), 0)), 0)
                             + {templateBytes},
                           COALESCE(SUM(CASE WHEN Timestamp >= $since
                                             THEN LENGTH(CAST(Message AS BLOB)) + COALESCE(LENGTH(CAST(Exception AS BLOB)), 0) + COALESCE(LENGTH(CAST(Properties AS BLOB)), 0)
                                             ELSE 0 END), 0)
                    FROM LogEntries
                """;
                cmd.Parameters.AddWithValue("$since", now.AddDays(-7));

                await using var reader = await cmd.ExecuteReaderAsync(ct);
                if (await reader.ReadAsync(ct))
                {
                    // MIN(Timestamp) is read as text and parsed as UTC; if it is NULL or cannot be
                    // parsed, OldestUtc keeps its default.
                    if (!reader.IsDBNull(0) && DateTime.TryParse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var oldest))
                        capacity.OldestUtc = oldest;
                    capacity.Rows = reader.GetInt64(1);
                    capacity.ContentBytes = reader.GetInt64(2);
                    capacity.ContentBytesLast7Days = reader.GetInt64(3);
                }
            }

            await using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT MaxMegabytes FROM LogSettings WHERE Id = 1";
                try
                {
                    var value = await cmd.ExecuteScalarAsync(ct);
                    // Reported as 0 when the settings row is absent, its value is NULL, or the
                    // LogSettings table does not exist (SqliteException).
                    capacity.MaxMegabytes = value is null or DBNull ? 0 : Convert.ToInt64(value);
                }
                catch (SqliteException)
                {
                    capacity.MaxMegabytes = 0;
                }
            }

            return capacity;
        }
        finally { _gate.Release(); }
    }

    public async Task<List<string>> GetSourcesAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureOpenAsync(ct);
            var result = new List<string>(500);

            // 1) Nowe wpisy z explicit LogSource
            await using (var cmd = _conn.CreateCommand())
            {
                // Rows with an explicit LogSource contribute their values directly, at most 250
                // distinct ones.
                cmd.CommandText = """
                    SELECT DISTINCT LogSource FROM LogEntries
                    WHERE LogSource IS NOT NULL
                    ORDER BY LogSource LIMIT 250
                """;
                await using var rdr = await cmd.ExecuteReaderAsync(ct);
                while (await rdr.ReadAsync(ct))
                    if (!rdr.IsDBNull(0)) result.Add(rdr.GetString(0));
            }

            // 2) Stare wpisy (LogSource = NULL) — SourceContext może mieć friendly name
            //    lub fullname z ILogger<T>.
            await using (var cmd = _conn.CreateCommand())
            {
                // Rows without a LogSource fall back to SourceContext, mapped through
                // LogSourceRegistry.Resolve; this query is also capped at 250 before merging.
                cmd.CommandText = """
                    SELECT DISTINCT SourceContext FROM LogEntries
                    WHERE LogSource IS NULL AND SourceContext IS NOT NULL
                    ORDER BY SourceContext LIMIT 250
                """;
                await using var rdr = await cmd.ExecuteReaderAsync(ct);
                while (await rdr.ReadAsync(ct))
                {
                    if (rdr.IsDBNull(0)) continue;
                    var ctx = rdr.GetString(0);
                    // Resolve zwraca friendly name albo null (wtedy fallback na raw)
                    var resolved = LogSourceRegistry.Resolve(ctx);
                    result.Add(resolved ?? ctx);
                }
            }

            // A resolved name can equal an explicit LogSource from the first query. Distinct
            // removes such duplicates, then the merged list is sorted again and capped at 500.
            return result.Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s).Take(500).ToList();
        }
        finally { _gate.Release(); }
    }

    public async Task<List<string>> GetAppsAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await EnsureOpenAsync(ct);
            var result = new List<string>();
            await using var cmd = _conn.CreateCommand();
            // NULL and empty App values are excluded from the choice list.
            cmd.CommandText = "SELECT DISTINCT App FROM LogEntries WHERE App IS NOT NULL AND App != '' ORDER BY App";
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
                if (!rdr.IsDBNull(0)) result.Add(rdr.GetString(0));
            return result;
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Errors from closing the connection are swallowed, so the semaphore is still disposed.
        try { await _conn.DisposeAsync(); } catch { }
        _gate.Dispose();
    }

    /// <summary>
    /// Returns an empty string when no filter applies; otherwise returns WHERE with all conditions
    /// joined by AND, each value bound through a named parameter.
    /// </summary>
    private static (string where, List<(string, object?)> parameters) BuildWhere(LogQueryParams q, bool templates)
    {
        var parts = new List<string>();
        var parameters = new List<(string, object?)>();

        if (q.Since.HasValue)
        {
            parts.Add("Timestamp >= $since");
            parameters.Add(("$since", q.Since.Value));
        }

        // Only 1 to 5 levels add a condition; an empty list, or 6 or more levels, adds none, so
        // rows of every level match.
        if (q.Levels is { Count: > 0 and < 6 })
        {
            // Example: Levels [Warning, Error] produce Level IN ($lvl0,$lvl1).
            var lvlParams = string.Join(",", q.Levels.Select((_, i) => $"$lvl{i}"));
            parts.Add($"Level IN ({lvlParams})");
            for (var i = 0; i < q.Levels.Count; i++)
                parameters.Add(($"$lvl{i}", q.Levels[i]));
        }

        if (q.AppFilters is { Count: > 0 })
        {
            var appParams = string.Join(",", q.AppFilters.Select((_, i) => $"$app{i}"));
            parts.Add($"App IN ({appParams})");
            for (var i = 0; i < q.AppFilters.Count; i++)
                parameters.Add(($"$app{i}", q.AppFilters[i]));
        }

        if (q.PropertyFilters is { Count: > 0 })
        {
            var i = 0;
            foreach (var (key, value) in q.PropertyFilters)
            {
                // Skipped entries still advance i, so parameter names may have gaps but never
                // repeat.
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) { i++; continue; }
                var kp = $"$pk{i}";
                var vp = $"$pv{i}";
                // The key forms a JSON path at query time and the value matches as a prefix; key
                // UserId with value 42 gives json_extract(Properties,'$.UserId') LIKE '42%', which
                // matches 42 and 420.
                parts.Add($"json_extract(Properties,'$.' || {kp}) LIKE {vp}");
                parameters.Add((kp, key));
                parameters.Add((vp, value + "%"));
                i++;
            }
        }

        // With templates, Properties and template text are searched only for rows that have a
        // TemplateId; other rows match on Message and Exception only.
        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            // Search deliberately keeps MessageTemplate vocabulary: removing keys from
            // Properties must not make a previously searchable log disappear.
            parts.Add(templates
                ? "(Message LIKE $search OR (Exception IS NOT NULL AND Exception LIKE $search) OR (TemplateId IS NOT NULL AND (Properties LIKE $search OR EXISTS (SELECT 1 FROM MessageTemplates t WHERE t.Id = LogEntries.TemplateId AND t.Text LIKE $search))))"
                : "(Message LIKE $search OR (Exception IS NOT NULL AND Exception LIKE $search))");
            // The search text is trimmed and wrapped as a substring pattern, so " timeout "
            // becomes %timeout%.
            parameters.Add(("$search", "%" + q.Search.Trim() + "%"));
        }

        // Filtr po logical source. Dla nowych wpisów dopasowujemy exact po LogSource.
        // Dla starych filtr trafia w SourceContext stored (raw ctx) -
        // wartość filtra może być friendly name, więc potrzebujemy raw typeName(s).
        if (!string.IsNullOrWhiteSpace(q.SourceFilter))
        {
            // Friendly names known to LogSourceRegistry map to one or more raw type names, so rows
            // that only have SourceContext can match too.
            var rawCandidates = LogSourceRegistry.GetTypeNamesByFriendly(q.SourceFilter);
            if (rawCandidates.Count > 0)
            {
                var sctx = string.Join(",", rawCandidates.Select((_, i) => $"$sctx{i}"));
                // A row with a LogSource matches only on that column; its SourceContext is
                // consulted only when LogSource is NULL.
                parts.Add($"(LogSource = $sfilter OR (LogSource IS NULL AND SourceContext IN ({sctx})))");
                parameters.Add(("$sfilter", q.SourceFilter));  // dla nowych wpisów
                var j = 0;
                foreach (var tn in rawCandidates)
                    parameters.Add(($"$sctx{j++}", tn));
            }
            else
            {
                // Without a registry mapping, the filter is compared exactly against either
                // column.
                parts.Add("(LogSource = $sfilter OR SourceContext = $sfilter)");
                parameters.Add(("$sfilter", q.SourceFilter));
            }
        }

        var where = parts.Count == 0 ? "" : "WHERE " + string.Join(" AND ", parts);
        return (where, parameters);
    }
}
