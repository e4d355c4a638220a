/*
 * Maps barcodes to product Ids by joining KodyKreskowe to the units of measure and reading each
 * unit's Asortyment_Id, either for one code or for every stored code at once. Each method opens
 * its own connection from the configured connection string and reads with NOLOCK.
 */
using Microsoft.Data.SqlClient;
using Dapper;

namespace CalmeZa.Shared.Database;

public partial class NexoSubiektAPI
{
    public async Task<int?> FindAsortymentIdByEanAsync(string ean)
    {
        if (string.IsNullOrWhiteSpace(ean))
            return null;

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // KodyKreskowe -> JednostkiMiarAsortymentow -> Asortyment_Id
        // Uwaga: EAN może wystąpić na wielu jednostkach. MVP: bierzemy pierwszy.
        const string sql = @"SELECT TOP (1) jma.Asortyment_Id
FROM [ModelDanychContainer].[KodyKreskowe] kk WITH (NOLOCK)
INNER JOIN [ModelDanychContainer].[JednostkiMiarAsortymentow] jma WITH (NOLOCK)
    ON jma.Id = kk.JednostkaMiaryAsortymentu_Id
WHERE kk.Kod = @Ean
ORDER BY jma.Asortyment_Id";

        // When a code is attached to several units, the ORDER BY makes the smallest product Id the
        // one returned. The result is null when the code matches no row.
        return await conn.QueryFirstOrDefaultAsync<int?>(sql, new { Ean = ean.Trim() });
    }

    /// <summary>
    /// Bulk: wszystkie EAN-y z NEXO pogrupowane per Asortyment_Id. Jedno query dla wszystkich produktów.
    /// </summary>
    public async Task<Dictionary<int, List<string>>> GetAllEansByAsortymentIdAsync()
    {
        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        const string sql = @"SELECT jma.[Asortyment_Id] AS [AsortymentId], kk.[Kod] AS [Ean]
FROM [ModelDanychContainer].[KodyKreskowe] kk WITH (NOLOCK)
INNER JOIN [ModelDanychContainer].[JednostkiMiarAsortymentow] jma WITH (NOLOCK)
    ON jma.[Id] = kk.[JednostkaMiaryAsortymentu_Id]
WHERE kk.[Kod] IS NOT NULL AND kk.[Kod] <> ''";

        var rows = await conn.QueryAsync<(int AsortymentId, string Ean)>(sql);

        // Example: rows (5,'A'), (5,'A'), (5,'B'), (7,'A') give {5: [A, B], 7: [A]}. A product
        // appears only if it has at least one non-empty code, and duplicate codes per product are
        // kept once.
        var result = new Dictionary<int, List<string>>();
        foreach (var (asortId, ean) in rows)
        {
            if (!result.TryGetValue(asortId, out var list))
            {
                list = new List<string>();
                result[asortId] = list;
            }
            if (!list.Contains(ean))
                list.Add(ean);
        }
        return result;
    }
}
