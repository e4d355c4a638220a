/*
 * Reads per-document details from the ERP database: how many position rows a document has and a
 * client's street, postal code and city. Each method opens its own SqlConnection from the
 * configured connection string and disposes it on exit. Because table and column names differ
 * between database layouts, the code probes them at runtime. Position counting retries once on the
 * alternative table name. Address lookup tries columns on Podmioty first, then a separate address
 * table found through the system catalog, and returns null if neither yields a row.
 */
using Dapper;
using CalmeZa.Shared.Interfaces;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace CalmeZa.Shared.Database;

public partial class NexoSubiektAPI : IErpStockAPI
{
    /// <summary>
    /// Counts positions whose Dokument_Id matches. If the first query throws a SqlException, it
    /// retries once against the alternative table on the same open connection. An error from that
    /// retry reaches the caller.
    /// </summary>
    private async Task<int> CountDocumentPositionsAsync(int docId)
    {
        await using var conn = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
        await conn.OpenAsync();

        try
        {
            var sql = @"SELECT COUNT(*)
FROM [ModelDanychContainer].[Pozycje]
WHERE Dokument_Id = @DocId";

            return await conn.QuerySingleAsync<int>(sql, new { DocId = docId });
        }
        catch (SqlException ex)
        {
            // Logged only at debug level because the catch branch is a normal layout probe, not a
            // failure.
            _logger.LogDebug(ex, "CountDocumentPositionsAsync: tabela Pozycje nie pasuje, próbuję PozycjeDokumentu");

            var fallbackSql = @"SELECT COUNT(*)
FROM [ModelDanychContainer].[PozycjeDokumentu]
WHERE Dokument_Id = @DocId";

            return await conn.QuerySingleAsync<int>(fallbackSql, new { DocId = docId });
        }
    }

    /// <summary>
    /// The result is null when no layout produces a row, which is different from a tuple whose
    /// individual parts are null.
    /// </summary>
    private async Task<(string? Street, string? PostCode, string? City)?> GetClientAddressAsync(int podmiotId)
    {
        await using var conn = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());
        await conn.OpenAsync();

        // Kolumny adresowe bezpośrednio w tabeli Podmioty
        var podmiotyColsSql = @"SELECT c.name
FROM sys.columns c
INNER JOIN sys.objects o ON o.object_id = c.object_id
INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE s.name = 'ModelDanychContainer' AND o.name = 'Podmioty'
  AND (c.name LIKE '%Ulic%' OR c.name LIKE '%KodPoczt%' OR c.name LIKE '%Miejscowos%' OR c.name LIKE '%Miasto%')";

        // Only column names matching the LIKE fragments come back, so this list is also what the
        // final debug message reports.
        var podmiotyCols = (await conn.QueryAsync<string>(podmiotyColsSql)).ToList();

        var streetCol = PickAddrCol(podmiotyCols, "Ulic");
        var postCol = PickAddrCol(podmiotyCols, "KodPoczt");
        // The city column may use either naming; "Miasto" is tried only when no "Miejscowos"
        // column is found.
        var cityCol = PickAddrCol(podmiotyCols, "Miejscowos") ?? PickAddrCol(podmiotyCols, "Miasto");

        // All three columns are required; with a partial set the code moves on to the separate
        // address table.
        if (streetCol != null && postCol != null && cityCol != null)
        {
            // Column names cannot be passed as parameters, so each ']' is doubled to keep the
            // bracket-quoted identifier intact, e.g. Ul]ica becomes [Ul]]ica].
            var street = streetCol.Replace("]", "]]");
            var post = postCol.Replace("]", "]]");
            var city = cityCol.Replace("]", "]]");

            var sql = $@"SELECT TOP 1
    [{street}] AS Street,
    [{post}] AS PostCode,
    [{city}] AS City
FROM {Schema}.[Podmioty]
WHERE Id = @Id";

            var row = await conn.QueryFirstOrDefaultAsync<AddressRow>(sql, new { Id = podmiotId });
            // A missing Podmioty row also falls through to the address-table search rather than
            // returning null here.
            if (row != null)
                return (row.Street, row.PostCode, row.City);
        }

        // Osobna tabela adresów powiązana z podmiotem
        var adresTableSql = @"SELECT TOP 1 t.name
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE s.name = 'ModelDanychContainer' AND t.name LIKE '%Adres%'
ORDER BY
    CASE
        WHEN t.name = 'Adresy' THEN 0
        WHEN t.name LIKE 'Podmioty%Adres%' THEN 1
        WHEN t.name LIKE '%Adres%Podmiot%' THEN 2
        ELSE 3
    END,
    t.name";

        // Ranking picks exactly "Adresy" first, then names starting with "Podmioty" that contain
        // "Adres", then "Adres…Podmiot", then any other; ties go alphabetically. With
        // PodmiotyAdresy and AdresyDostaw present, PodmiotyAdresy wins with rank 1 against 3.
        var adresTable = await conn.QueryFirstOrDefaultAsync<string>(adresTableSql);

        if (!string.IsNullOrWhiteSpace(adresTable))
        {
            var adresColsSql = @"SELECT c.name
FROM sys.columns c
INNER JOIN sys.objects o ON o.object_id = c.object_id
INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE s.name = 'ModelDanychContainer' AND o.name = @Table";

            var adresCols = (await conn.QueryAsync<string>(adresColsSql, new { Table = adresTable })).ToList();

            // The first matching pattern wins. A column such as AdresPodmiotu_Id fails the
            // StartsWith check but is caught by the final Contains pattern.
            var fkCol = adresCols.FirstOrDefault(c =>
                            c.StartsWith("Podmiot", StringComparison.OrdinalIgnoreCase) &&
                            c.EndsWith("_Id", StringComparison.OrdinalIgnoreCase))
                        ?? adresCols.FirstOrDefault(c => c.Equals("Podmiot_Id", StringComparison.OrdinalIgnoreCase))
                        ?? adresCols.FirstOrDefault(c =>
                            c.EndsWith("_Id", StringComparison.OrdinalIgnoreCase) &&
                            c.Contains("Podmiot", StringComparison.OrdinalIgnoreCase));

            var adresStreetCol = PickAddrCol(adresCols, "Ulic");
            var adresPostCol = PickAddrCol(adresCols, "KodPoczt");
            var adresCityCol = PickAddrCol(adresCols, "Miejscowos") ?? PickAddrCol(adresCols, "Miasto");

            if (fkCol != null && adresStreetCol != null && adresPostCol != null && adresCityCol != null)
            {
                var fk = fkCol.Replace("]", "]]");
                var street = adresStreetCol.Replace("]", "]]");
                var post = adresPostCol.Replace("]", "]]");
                var city = adresCityCol.Replace("]", "]]");
                var table = adresTable.Replace("]", "]]");

                // When a subject has several addresses, ORDER BY Id makes the lowest Id the one
                // returned.
                var sql = $@"SELECT TOP 1
    [{street}] AS Street,
    [{post}] AS PostCode,
    [{city}] AS City
FROM {Schema}.[{table}]
WHERE [{fk}] = @Id
ORDER BY Id";

                var row = await conn.QueryFirstOrDefaultAsync<AddressRow>(sql, new { Id = podmiotId });
                if (row != null)
                    return (row.Street, row.PostCode, row.City);
            }

            // Reached both when columns are incomplete and when the columns were complete but no
            // row matched the id.
            _logger.LogDebug(
                "GetClientAddressAsync: tabela {Table} znaleziona, ale brak kompletu kolumn (fk={Fk}, ulica={Street}, kod={Post}, miasto={City}). Wszystkie kolumny: [{Cols}]",
                adresTable,
                fkCol,
                adresStreetCol,
                adresPostCol,
                adresCityCol,
                string.Join(",", adresCols));
        }

        _logger.LogDebug(
            "GetClientAddressAsync: nie znaleziono schemy adresu. Podmioty.Adres cols: [{Cols}], adres table: {Table}",
            string.Join(",", podmiotyCols),
            adresTable ?? "<none>");

        return null;
    }
}
