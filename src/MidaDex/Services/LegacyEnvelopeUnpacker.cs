using MidaDex.Data;
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace MidaDex.Services;

/// <summary>
/// Zamienia stare opakowane wartości kolumn <c>Message</c>, <c>Exception</c> i
/// <c>Properties</c> w <c>LogEntries</c> z powrotem na czysty tekst.
/// <para>
/// Najwyższe sprawdzone <c>LogEntries.Id</c> jest zapisywane w <c>MidaDexState</c>,
/// więc kolejne przebiegi przeglądają tylko wiersze dodane od ostatniego razu.
/// Wiersze, których nie da się odczytać, zostają bez zmian.
/// </para>
/// </summary>
internal static class LegacyEnvelopeUnpacker
{
    /// <summary>Klucz w <c>MidaDexState</c>: najwyższe <c>LogEntries.Id</c> już sprawdzone.</summary>
    internal const string WatermarkKey = "LegacyEnvelopeScanId";

    /// <summary>Największa liczba wierszy w jednej partii.</summary>
    internal const int MaxBatchRows = 500;

    /// <summary>Łączna liczba znaków, po której partia jest zamykana.</summary>
    private const long MaxBatchChars = 8L * 1024 * 1024;

    /// <summary>Ile uszkodzonych wierszy jest wypisywanych pojedynczo.</summary>
    private const int MaxErrorLines = 20;

    /// <summary>
    /// Przegląda wiersze od ostatniego znacznika do bieżącego <c>MAX(Id)</c>,
    /// odpakowuje te z prefiksem i zapisuje nowy znacznik.
    /// </summary>
    internal static async Task<Result> RunAsync(DbConnection conn, CancellationToken ct, int batchRows = MaxBatchRows)
    {
        // Keeps a caller's value between 1 and 500, so a zero or negative batch size cannot stall
        // the loop.
        batchRows = Math.Clamp(batchRows, 1, MaxBatchRows);
        var maxId = Convert.ToInt64(await ScalarAsync(conn, "SELECT COALESCE(MAX(Id), 0) FROM LogEntries", ct));
        var scanned = Convert.ToInt64(
            await ScalarAsync(conn, "SELECT COALESCE((SELECT Value FROM MidaDexState WHERE Key = 'LegacyEnvelopeScanId'), 0)", ct));
        // A watermark above the current MAX(Id), e.g. after the table was emptied, restarts the
        // scan from the beginning.
        if (scanned > maxId) scanned = 0;
        // Nothing new since the last pass; the watermark is already current and is not rewritten.
        if (scanned == maxId) return new Result(0, 0, maxId);

        var unpacked = 0;
        var corrupt = 0;
        var last = scanned;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var rows = new List<(long Id, string Message, string? Exception, string? Properties)>();
            long chars = 0;
            var full = false;

            await using (var select = conn.CreateCommand())
            {
                // Prefiks porównywany bajt po bajcie przez substr(), a nie przez LIKE.
                select.CommandText =
                    """
                    SELECT Id, Message, Exception, Properties FROM LogEntries
                    WHERE Id > $last AND Id <= $max
                      AND (substr(Message, 1, 8) = $p OR substr(Exception, 1, 8) = $p OR substr(Properties, 1, 8) = $p)
                    ORDER BY Id LIMIT $n
                    """;
                Add(select, "$last", last);
                // Rows inserted after the pass starts have Id above maxId and are left for the
                // next pass.
                Add(select, "$max", maxId);
                Add(select, "$p", LegacyEnvelopeText.Prefix);
                Add(select, "$n", batchRows);
                await using var rdr = await select.ExecuteReaderAsync(ct);
                while (await rdr.ReadAsync(ct))
                {
                    var row = (
                        rdr.GetInt64(0),
                        rdr.GetString(1),
                        rdr.IsDBNull(2) ? null : rdr.GetString(2),
                        rdr.IsDBNull(3) ? null : rdr.GetString(3));
                    rows.Add(row);
                    // Counts characters of all three columns; with the 8 MiB cap a batch can end
                    // before batchRows rows.
                    chars += row.Item2.Length + (row.Item3?.Length ?? 0) + (row.Item4?.Length ?? 0);
                    // Ending here leaves the reader open on unread rows; full marks that more rows
                    // may remain beyond this batch.
                    if (rows.Count >= batchRows || chars >= MaxBatchChars) { full = true; break; }
                }
            }

            if (rows.Count > 0)
            {
                // Najpierw odczyt całej partii, potem zapis zmian w jednej transakcji.
                var changes = new List<(long Id, string Message, string? Exception, string? Properties)>(rows.Count);
                foreach (var (id, message, excEnv, propsEnv) in rows)
                {
                    // All three columns must decode; if any fails the whole row is left untouched,
                    // not partly rewritten.
                    if (LegacyEnvelopeText.TryDecode(message, out var m)
                        && TryDecodeNullable(excEnv, out var ex)
                        && TryDecodeNullable(propsEnv, out var pr))
                    {
                        changes.Add((id, m, ex, pr));
                    }
                    else if (corrupt++ < MaxErrorLines)
                    {
                        Console.Error.WriteLine($"[MidaDex] LogEntries.Id={id}: uszkodzony stary skompresowany tekst — wiersz zostaje bez zmian.");
                    }
                }

                if (changes.Count > 0)
                {
                    // Opened only after the reader is disposed, so no select is active while the
                    // updates run.
                    await using var tx = await conn.BeginTransactionAsync(ct);
                    await using var upd = conn.CreateCommand();
                    upd.Transaction = tx;
                    upd.CommandText = "UPDATE LogEntries SET Message = $m, Exception = $e, Properties = $p WHERE Id = $id";
                    var pm = Add(upd, "$m", "");
                    var pe = Add(upd, "$e", DBNull.Value);
                    var pp = Add(upd, "$p", DBNull.Value);
                    var pid = Add(upd, "$id", 0L);
                    foreach (var (id, m, e, p) in changes)
                    {
                        pm.Value = m;
                        pe.Value = (object?)e ?? DBNull.Value;
                        pp.Value = (object?)p ?? DBNull.Value;
                        pid.Value = id;
                        unpacked += await upd.ExecuteNonQueryAsync(ct);
                    }
                    await tx.CommitAsync(ct);
                }

                // Advances past corrupt rows too, so they are not selected again in this pass.
                last = rows[^1].Id;
                // A batch that was not full returned every remaining matching row, so the loop
                // ends.
                if (full) continue;
            }

            break;
        }

        if (corrupt > MaxErrorLines)
            Console.Error.WriteLine($"[MidaDex] Razem {corrupt} wierszy z uszkodzonym starym skompresowanym tekstem zostało bez zmian.");

        // Znacznik przesuwany do MAX(Id) z chwili startu przebiegu.
        await using (var mark = conn.CreateCommand())
        {
            // Upsert keeps one row per key; written after all batches, so a cancelled pass leaves
            // the old watermark and rescans from it.
            mark.CommandText =
                "INSERT INTO MidaDexState(Key, Value) VALUES ('LegacyEnvelopeScanId', $v) " +
                "ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
            Add(mark, "$v", maxId);
            await mark.ExecuteNonQueryAsync(ct);
        }

        return new Result(unpacked, corrupt, maxId);
    }

    /// <summary>
    /// <c>Exception</c> and <c>Properties</c> are nullable: a null value counts
    /// as decoded and stays null.
    /// </summary>
    private static bool TryDecodeNullable(string? value, out string? decoded)
    {
        // On a failed decode the out value is reset by TryDecode, but the result is then ignored
        // by the caller.
        decoded = value;
        return value is null || LegacyEnvelopeText.TryDecode(value, out decoded);
    }

    private static async Task<object?> ScalarAsync(DbConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return await cmd.ExecuteScalarAsync(ct);
    }

    private static DbParameter Add(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
        return p;
    }

    internal sealed record Result(int Unpacked, int Corrupt, long ScannedUpToId);
}
