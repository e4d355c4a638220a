/*
 * Looks up a client's NIP, EU NIP and EU-taxpayer flag by id, then tries to add a country code by
 * using SQL Server catalog views at run time to find which Podmioty column points at a country
 * table and which column of that table holds the code. The result is null only when no Podmioty
 * row matches the id. If any discovery step finds nothing, or the final join throws a
 * SqlException, the method logs at debug level and returns the basic values with CountryCode null.
 * A single connection serves every query and is disposed in finally.
 */
using Dapper;
using CalmeZa.Shared.Common;
using CalmeZa.Shared.Database.SubiektModels;
using CalmeZa.Shared.Interfaces;
using CalmeZa.Shared.UserInfo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace CalmeZa.Shared.Database
{
    public partial class NexoSubiektAPI : IErpStockAPI
    {
        public async Task<(string Nip, string NipUe, bool PodatnikUE, string? CountryCode)?> GetClientVatStatusAsync(int podmiotId)
        {
            // The connection is created outside the try so that finally disposes it even when
            // OpenAsync or a query throws; such exceptions still propagate to the caller.
            var conn = new SqlConnection(await _appConfig.GetNexoConnectionStringAsync());

            try
            {
                await conn.OpenAsync();

                const string baseSql =
                    "SELECT TOP 1 NIP AS Nip, NIPUE AS NipUe, PodatnikUE AS PodatnikUE\r\n" +
                    "FROM [ModelDanychContainer].[Podmioty]\r\n" +
                    "WHERE Id = @Id";
                // The basic row is read first so that every later fallback has values to return
                // without querying again.
                var basic = await conn.QueryFirstOrDefaultAsync<VatStatusRow>(baseSql, new { Id = podmiotId });

                if (basic == null)
                    return null;

                const string fkSql =
                    "SELECT c.name\r\n" +
                    "FROM sys.columns c\r\n" +
                    "INNER JOIN sys.objects o ON o.object_id = c.object_id\r\n" +
                    "INNER JOIN sys.schemas s ON s.schema_id = o.schema_id\r\n" +
                    "WHERE s.name = 'ModelDanychContainer' AND o.name = 'Podmioty'\r\n" +
                    "  AND (c.name LIKE '%Panstwo%' OR c.name LIKE '%Kraj%')";
                var columns = (await conn.QueryAsync<string>(fkSql)).ToList();
                // A column ending in _Id is preferred. For example, with columns Kraj and
                // Panstwo_Id it picks Panstwo_Id. Otherwise it takes the first returned name,
                // whose order the query does not fix.
                var fk = columns.FirstOrDefault(c => c.EndsWith("_Id", StringComparison.OrdinalIgnoreCase))
                         ?? columns.FirstOrDefault();

                if (string.IsNullOrWhiteSpace(fk))
                {
                    _logger.LogDebug("GetClientVatStatusAsync: nie znaleziono kolumny kraju w Podmioty (LIKE %Panstwo% / %Kraj%) — CountryCode=null.");
                    return (basic.Nip, basic.NipUe, basic.PodatnikUE, null);
                }

                const string tableSql =
                    "SELECT TOP 1 t.name\r\n" +
                    "FROM sys.tables t\r\n" +
                    "INNER JOIN sys.schemas s ON s.schema_id = t.schema_id\r\n" +
                    "WHERE s.name = 'ModelDanychContainer'\r\n" +
                    "  AND (t.name LIKE 'Panstw%' OR t.name LIKE 'Kraj%')\r\n" +
                    "ORDER BY t.name";
                // ORDER BY t.name makes the choice repeatable when several tables match the
                // patterns.
                var countryTable = await conn.QueryFirstOrDefaultAsync<string>(tableSql);

                if (string.IsNullOrWhiteSpace(countryTable))
                {
                    _logger.LogDebug("GetClientVatStatusAsync: nie znaleziono tabeli krajów (LIKE Panstw% / Kraj%) — CountryCode=null.");
                    return (basic.Nip, basic.NipUe, basic.PodatnikUE, null);
                }

                var colsSql =
                    "SELECT c.name\r\n" +
                    "FROM sys.columns c\r\n" +
                    "INNER JOIN sys.objects o ON o.object_id = c.object_id\r\n" +
                    "INNER JOIN sys.schemas s ON s.schema_id = o.schema_id\r\n" +
                    "WHERE s.name = 'ModelDanychContainer' AND o.name = @Table";
                // The case-insensitive set lets the candidate names below match whatever casing
                // the catalog reports.
                var krajeCols = (await conn.QueryAsync<string>(colsSql, new { Table = countryTable })).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Candidates are tried in this priority order, and the first one present wins. For
                // example, a table with both Symbol and Kod gives Symbol.
                var codeCol = (new[] { "KodPanstwaUE", "KodIsoAlpha2", "KodIso", "KodPanstwa", "Symbol", "Kod" })
                    .FirstOrDefault(krajeCols.Contains);
                if (codeCol == null)
                {
                    _logger.LogDebug("GetClientVatStatusAsync: w tabeli {Table} brak kolumny kodu (próbowane: KodPanstwaUE/KodIsoAlpha2/KodIso/KodPanstwa/Symbol/Kod) — CountryCode=null.", countryTable);
                    return (basic.Nip, basic.NipUe, basic.PodatnikUE, null);
                }

                // Names found in the catalog cannot be passed as SQL parameters, so each is put
                // inside brackets with any ] doubled; only the client id stays parameterized.
                var fkEsc = fk.Replace("]", "]]");
                var tableEsc = countryTable.Replace("]", "]]");
                var codeEsc = codeCol.Replace("]", "]]");
                // The LEFT JOIN keeps the client row when the foreign key is null or matches
                // nothing, which yields a null CountryCode instead of no row.
                var joinSql =
                    $"SELECT TOP 1\r\n" +
                    $"    p.NIP AS Nip,\r\n" +
                    $"    p.NIPUE AS NipUe,\r\n" +
                    $"    p.PodatnikUE AS PodatnikUE,\r\n" +
                    $"    ps.[{codeEsc}] AS CountryCode\r\n" +
                    $"FROM {Schema}.[Podmioty] p\r\n" +
                    $"LEFT JOIN {Schema}.[{tableEsc}] ps ON ps.Id = p.[{fkEsc}]\r\n" +
                    $"WHERE p.Id = @Id";

                // Only SqlException is caught, for example when the country table has no Id column
                // or the join types clash. Other exceptions propagate.
                try
                {
                    var withCountry = await conn.QueryFirstOrDefaultAsync<VatStatusRow>(joinSql, new { Id = podmiotId });
                    // A null row here means the client vanished after the first query, so the
                    // earlier basic values are returned.
                    return withCountry == null
                        ? (basic.Nip, basic.NipUe, basic.PodatnikUE, null)
                        : (withCountry.Nip, withCountry.NipUe, withCountry.PodatnikUE, withCountry.CountryCode);
                }
                catch (SqlException ex)
                {
                    _logger.LogDebug(ex, "GetClientVatStatusAsync: dynamiczne JOIN ({Table}.{Code} via Podmioty.{Fk}) wyrzucił SqlException — CountryCode=null.",
                        countryTable, codeCol, fk);
                    return (basic.Nip, basic.NipUe, basic.PodatnikUE, null);
                }
            }
            finally
            {
                await conn.DisposeAsync();
            }
        }
    }
}
