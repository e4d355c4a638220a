/*
 * Runs read-only SQL Server queries through Dapper against the ModelDanychContainer schema of an
 * ERP database. Most methods read the connection string from _appConfig, use their own
 * SqlConnection (disposed when the method returns), run parameterized queries and map the rows to
 * strings, numbers, tuples or DTOs. Two methods read the schema at run time from sys.tables and
 * sys.columns: one reports it for diagnostics, and the kit lookup builds its query from whichever
 * candidate table has the columns it needs. The document total and the VAT breakdown round each
 * position the same way, so their figures agree. The three reference-data readers at the end catch
 * every error, log it and return an empty list.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalmeZa.Shared.Interfaces;

namespace CalmeZa.Shared.Database
{
    public partial class NexoSubiektAPI : IErpStockAPI
    {
        /// <summary>
        /// Collects schema facts for troubleshooting: the Asortymenty columns in declaration order,
        /// all tables in the schema whose names start with Rodzaj, one sample Asortymenty row and
        /// the column list of each Rodzaj table. The queries run one after another on the same open
        /// connection.
        /// </summary>
        public async Task<SchemaDiagnosticResult> DiagnoseAsortymentySchemaAsync()
        {
            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            const string asortColumnsSql = @"SELECT c.name
FROM sys.columns c
INNER JOIN sys.objects o ON o.object_id = c.object_id
INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE s.name = 'ModelDanychContainer' AND o.name = 'Asortymenty'
ORDER BY c.column_id";
            var asortCols = (await db.QueryAsync<string>(asortColumnsSql)).ToList();

            const string rodzajTablesSql = @"SELECT t.name
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE s.name = 'ModelDanychContainer' AND t.name LIKE 'Rodzaj%'
ORDER BY t.name";
            var rodzajTables = (await db.QueryAsync<string>(rodzajTablesSql)).ToList();

            const string sampleSql = "SELECT TOP 1 * FROM [ModelDanychContainer].[Asortymenty] WITH (NOLOCK) WHERE IsInRecycleBin = 0";
            Dictionary<string, object> sampleRow = null;
            // Only the sample row is guarded. If it fails, a warning is logged and
            // SampleAsortymentyRow stays null. The column queries above and below are not guarded,
            // and a failure in any of them fails the whole call.
            try
            {
                // An untyped Dapper query returns a row that can be viewed as IDictionary<string,
                // object>. Copying it with an ordinal comparer keeps column names case-sensitive.
                // When no row comes back, sampleRow stays null.
                var row = (await db.QueryFirstOrDefaultAsync(sampleSql)) as IDictionary<string, object>;
                if (row != null)
                {
                    sampleRow = row.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DiagnoseAsortymentySchemaAsync: nie udało się pobrać sample row.");
            }

            const string tableColumnsSql = @"SELECT c.name
FROM sys.columns c
INNER JOIN sys.objects o ON o.object_id = c.object_id
INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE s.name = 'ModelDanychContainer' AND o.name = @TableName
ORDER BY c.column_id";
            var rodzajTableColumns = new Dictionary<string, List<string>>();
            // Runs one query per Rodzaj table. An empty rodzajTables gives an empty dictionary.
            foreach (var table in rodzajTables)
            {
                var columns = (await db.QueryAsync<string>(tableColumnsSql, new { TableName = table })).ToList();
                rodzajTableColumns[table] = columns;
            }

            return new SchemaDiagnosticResult
            {
                AsortymentyColumns = asortCols,
                RodzajTables = rodzajTables,
                RodzajTableColumns = rodzajTableColumns,
                SampleAsortymentyRow = sampleRow
            };
        }

        /// <summary>
        /// Returns the short name of the Podmioty row with the given Id, or null when no such row
        /// exists.
        /// </summary>
        public async Task<string> GetClientNameAsync(int podmiotId)
        {
            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            const string sql = @"SELECT TOP 1 NazwaSkrocona
FROM [ModelDanychContainer].[Podmioty]
WHERE Id = @Id";
            return await db.QueryFirstOrDefaultAsync<string>(sql, new { Id = podmiotId });
        }

        /// <summary>
        /// Picks a column name for a keyword. It first looks for a column that starts with "Adres"
        /// and contains the keyword, then for the first column that contains it anywhere, and
        /// returns null if neither exists. Both tests ignore case. With cols ["Miasto",
        /// "AdresMiasto"] and keyword "miasto", the first test yields "AdresMiasto".
        /// </summary>
        private static string PickAddrCol(List<string> cols, string keyword)
        {
            return cols.FirstOrDefault(c => c.StartsWith("Adres", StringComparison.OrdinalIgnoreCase) && c.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                ?? cols.FirstOrDefault(c => c.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tries three lookups in order and returns the first hit: FindClientIdBySymbolAsync, then
        /// FindClientIdByPhoneLegacy9DigitsAsync, then contact matching. The contact step counts
        /// only when it yields exactly one Id. Zero or several candidates give null rather than a
        /// guess.
        /// </summary>
        public async Task<int?> FindClientIdByPhoneAsync(string phoneDigits)
        {
            var bySymbol = await FindClientIdBySymbolAsync(phoneDigits);
            if (bySymbol.HasValue)
                return bySymbol.Value;

            var byLegacy = await FindClientIdByPhoneLegacy9DigitsAsync(phoneDigits);
            if (byLegacy.HasValue)
                return byLegacy.Value;

            var byContact = await FindClientIdsByPhoneContactAsync(phoneDigits);
            return byContact.Count == 1 ? byContact[0] : null;
        }

        /// <summary>
        /// Counts the distinct clients the phone digits could belong to. Null, empty or whitespace
        /// input returns 0 without opening a connection.
        /// </summary>
        public async Task<int> CountClientsByPhoneAsync(string phoneDigits)
        {
            if (string.IsNullOrWhiteSpace(phoneDigits))
                return 0;

            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            // Keeps the last nine digits, so "48123456789" becomes "123456789". Input of nine
            // digits or fewer is used unchanged.
            var phone9 = phoneDigits.Length >= 9 ? phoneDigits.Substring(phoneDigits.Length - 9) : phoneDigits;
            // UNION together with COUNT(DISTINCT) counts a client once, even when both the
            // signature and a contact match. Contacts are compared only with the full digit
            // string, not with phone9.
            const string sql = @"SELECT COUNT(DISTINCT Podmiot_Id)
FROM
(
    SELECT P.Id AS Podmiot_Id
    FROM [ModelDanychContainer].[Podmioty] AS P
    WHERE P.Sygnatura_PelnaSygnatura = @Phone OR P.Sygnatura_PelnaSygnatura = @Phone9

    UNION

    SELECT K.Podmiot_Id
    FROM [ModelDanychContainer].[Kontakty] AS K
    WHERE K.Rodzaj_Id = 1
      AND K.OczyszczonaWartosc = @Phone
) AS X";
            return await db.QuerySingleAsync<int>(sql, new { Phone = phoneDigits, Phone9 = phone9 });
        }

        /// <summary>
        /// Returns the available stock of a SKU in one warehouse: available quantity minus disposed
        /// quantity minus both reserved quantities.
        /// </summary>
        public async Task<decimal> GetStockBySkuAsync(string sku, int warehouseId)
        {
            if (string.IsNullOrWhiteSpace(sku))
                return 0m;

            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            const string sql = @"SELECT
    ISNULL(
        S.IloscDostepna
        - S.IloscZadysponowana
        - S.IloscZarezerwowanaIlosciowo
        - S.IloscZarezerwowanaDostawowo,
        0
    ) AS StanDostepny
FROM [ModelDanychContainer].[Asortymenty] AS A WITH (NOLOCK)
LEFT JOIN [ModelDanychContainer].[StanyMagazynowe] AS S WITH (NOLOCK)
    ON S.Asortyment_Id = A.Id
    AND S.Magazyn_Id = @WarehouseId
WHERE A.Symbol = @Sku
  AND A.IsInRecycleBin = 0";
            // Example: 10 available, 2 disposed, 1 and 0 reserved gives 7. The LEFT JOIN keeps the
            // item when it has no stock row for the warehouse. ISNULL then turns that NULL, or a
            // NULL in any of the four columns, into 0. When no live item has the symbol, no row
            // comes back and the decimal default 0 is returned.
            return await db.QueryFirstOrDefaultAsync<decimal>(sql, new { Sku = sku, WarehouseId = warehouseId });
        }

        /// <summary>
        /// Resolves a kit's component SKUs and quantities by finding, at run time, a table that
        /// links kits to components. A blank kitSku returns an empty list.
        /// </summary>
        public async Task<List<(string, decimal)>> GetKitComponentsAsync(string kitSku)
        {
            if (string.IsNullOrWhiteSpace(kitSku))
                return new List<(string, decimal)>();

            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            // Candidates are tables named Skladnik*, *Komplet* or *KompletyAsort*. Names matching
            // Skladnik%Komplet% sort first and the rest follow alphabetically, which sets the
            // order the loop tries them in.
            const string tablesSql = @"SELECT t.name
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE s.name = 'ModelDanychContainer'
  AND (t.name LIKE 'Skladnik%' OR t.name LIKE '%Komplet%' OR t.name LIKE '%KompletyAsort%')
ORDER BY
  CASE WHEN t.name LIKE 'Skladnik%Komplet%' THEN 0 ELSE 1 END,
  t.name";
            var candidateTables = (await db.QueryAsync<string>(tablesSql)).ToList();

            const string columnsSql = @"SELECT c.name
FROM sys.columns c
INNER JOIN sys.objects o ON o.object_id = c.object_id
INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE s.name = 'ModelDanychContainer' AND o.name = @TableName";

            foreach (var tableName in candidateTables)
            {
                var columns = (await db.QueryAsync<string>(columnsSql, new { TableName = tableName }))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // A table qualifies only if it has a Komplet_Id column and a component column. The
                // column set ignores case.
                var hasKit = columns.Contains("Komplet_Id");
                var hasComponent = columns.Contains("Skladnik_Id") || columns.Contains("Asortyment_Id");
                if (!hasKit || !hasComponent)
                    continue;

                // Skladnik_Id is preferred over Asortyment_Id. The quantity comes from Ilosc, else
                // Liczba, else the literal 1 for every component.
                var skladnikCol = columns.Contains("Skladnik_Id") ? "Skladnik_Id" : "Asortyment_Id";
                var iloscCol = columns.Contains("Ilosc") ? "Ilosc" : columns.Contains("Liczba") ? "Liczba" : null;
                // Table and column names come from the catalog and cannot be parameters. Each is
                // bracket-quoted with every ] doubled so the identifier stays intact in the
                // generated SQL. The kit symbol stays a parameter.
                var safeTable = tableName.Replace("]", "]]");
                var safeSkladnik = skladnikCol.Replace("]", "]]");
                var quantityExpr = iloscCol == null ? "1" : "sk.[" + iloscCol.Replace("]", "]]") + "]";
                var sql = $@"SELECT skl.Symbol AS ComponentSku, {quantityExpr} AS Quantity
FROM {Schema}.[{safeTable}] sk WITH (NOLOCK)
JOIN {Schema}.[Asortymenty] kit  WITH (NOLOCK) ON kit.Id = sk.Komplet_Id
JOIN {Schema}.[Asortymenty] skl  WITH (NOLOCK) ON skl.Id = sk.[{safeSkladnik}]
WHERE kit.Symbol = @KitSku
  AND kit.IsInRecycleBin = 0";

                // The first table that returns at least one row wins. A SqlException is logged at
                // debug level and the loop moves on. A table that runs but returns nothing is also
                // skipped, so an empty list after the loop covers both a kit without components
                // and the case where no table fits.
                try
                {
                    var components = (await db.QueryAsync<KitComponentRow>(sql, new { KitSku = kitSku }))
                        .Select(r => (r.ComponentSku, r.Quantity))
                        .ToList();
                    if (components.Count > 0)
                    {
                        _logger.LogDebug("GetKitComponentsAsync: użyto tabeli {Table} (skladnikCol={Sk}, iloscCol={Il})",
                            tableName, skladnikCol, iloscCol ?? "<brak,1>");
                        return components;
                    }
                }
                catch (SqlException ex)
                {
                    _logger.LogDebug(ex, "GetKitComponentsAsync: tabela {Table} nie pasuje (próba SQL nieudana)", tableName);
                }
            }

            _logger.LogWarning("GetKitComponentsAsync: żadna z tabel-kandydatów ({Cands}) nie zwróciła składników dla {KitSku}. Sprawdź schemat bazy.",
                string.Join(",", candidateTables), kitSku);
            return new List<(string, decimal)>();
        }

        /// <summary>
        /// Returns the symbols of a document's positions in LP order. The inner join drops
        /// positions whose current item row is missing. An item appears once per position that uses
        /// it.
        /// </summary>
        public async Task<List<string>> GetDocumentPositionSymbolsAsync(int docId)
        {
            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            const string sql = @"SELECT a.Symbol
FROM [ModelDanychContainer].[PozycjeDokumentu] p WITH (NOLOCK)
INNER JOIN [ModelDanychContainer].[Asortymenty] a WITH (NOLOCK)
    ON a.Id = p.AsortymentAktualnyId
WHERE p.Dokument_Id = @DocId
ORDER BY p.LP";
            var symbols = await db.QueryAsync<string>(sql, new { DocId = docId });
            return symbols.ToList();
        }

        /// <summary>
        /// Rounds each position's gross (price after discount times quantity) to two decimals
        /// before summing. Two positions of 3.333 therefore give 3.33 + 3.33 = 6.66, not the 6.67
        /// from rounding the raw sum. A document without positions yields 0 through ISNULL.
        /// </summary>
        public async Task<decimal> GetDocumentGrossTotalAsync(int docId)
        {
            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            const string sql = @"SELECT ISNULL(ROUND(SUM(ROUND(p.[Cena_BruttoPoRabacie] * p.[Ilosc], 2)), 2), 0)
FROM [ModelDanychContainer].[PozycjeDokumentu] p WITH (NOLOCK)
WHERE p.[Dokument_Id] = @DocId";
            return await db.QuerySingleAsync<decimal>(sql, new { DocId = docId });
        }

        public async Task<List<DocPositionVatRow>> GetDocumentPositionVatBreakdownAsync(int docId)
        {
            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            // Uses the same per-position rounding as GetDocumentGrossTotalAsync, so the Gross
            // values here add up to that method's total for the same document.
            const string sql = @"SELECT p.[AsortymentAktualnyId] AS AsortymentId,
       p.[StawkaVatId]          AS StawkaVatId,
       ROUND(p.[Cena_BruttoPoRabacie] * p.[Ilosc], 2) AS Gross
FROM [ModelDanychContainer].[PozycjeDokumentu] p WITH (NOLOCK)
WHERE p.[Dokument_Id] = @DocId
ORDER BY p.[LP]";
            var rows = await db.QueryAsync<DocPositionVatRow>(sql, new { DocId = docId });
            return rows.ToList();
        }

        /// <summary>
        /// Finds documents of the listed symbols whose Podtytul starts with prefix, ordered by Id.
        /// A blank prefix returns an empty list. Any % or _ inside prefix acts as a LIKE wildcard.
        /// </summary>
        public async Task<List<TestDocRow>> FindTestDocsByPodtytulPrefixAsync(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix))
                return new List<TestDocRow>();

            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            const string sql = @"SELECT
    Id,
    Symbol,
    NumerWewnetrzny_PelnaSygnatura AS Numer,
    Podtytul,
    StatusDokumentuId AS StatusId
FROM [ModelDanychContainer].[Dokumenty]
WHERE Symbol IN ('ZK','FS','FV','FSd','FSu','FSZal','FM','FD','PA','PAi',
                 'KFS','KFV','KFSd','KFSu','KFSZal','KFM','ZW','ZWI','WZ','PZ','KWZ')
  AND Podtytul LIKE @Pattern
ORDER BY Id";
            var rows = await db.QueryAsync<TestDocRow>(sql, new { Pattern = prefix + "%" });
            return rows.ToList();
        }

        /// <summary>
        /// Lists clients that have a contact value ending in "@" plus the domain. DISTINCT applies
        /// to Id, name and email together, so a client with two matching addresses appears twice.
        /// </summary>
        public async Task<List<TestClientRow>> FindTestClientIdsByEmailDomainAsync(string emailDomain = "example.invalid")
        {
            if (string.IsNullOrWhiteSpace(emailDomain))
                return new List<TestClientRow>();

            var connectionString = await _appConfig.GetNexoConnectionStringAsync();
            await using var db = new SqlConnection(connectionString);
            await db.OpenAsync();

            const string sql = @"SELECT DISTINCT
    P.Id,
    P.NazwaSkrocona AS Name,
    K.Wartosc       AS Email
FROM [ModelDanychContainer].[Podmioty] P
INNER JOIN [ModelDanychContainer].[Kontakty] K ON K.Podmiot_Id = P.Id
WHERE K.Wartosc LIKE @Pattern
ORDER BY P.Id";
            var rows = await db.QueryAsync<TestClientRow>(sql, new { Pattern = "%@" + emailDomain });
            return rows.ToList();
        }

        /// <summary>
        /// The connection setup and the query both sit inside the try. A connection-string, network
        /// or SQL failure therefore ends as a logged error and an empty list, the same result as
        /// having no payment forms. The inner join returns only forms whose payment type row
        /// exists.
        /// </summary>
        public async Task<List<NexoPaymentDto>> GetNexoPaymentsAsync()
        {
            try
            {
                var connectionString = await _appConfig.GetNexoConnectionStringAsync();
                await using var db = new SqlConnection(connectionString);
                await db.OpenAsync();

                const string sql = @"SELECT 
    FP.Id, 
    FP.Nazwa AS Name, 
    FP.TypPlatnosci_Id AS PaymentTypeId,
    TP.Odroczony AS IsExpressPaymentType
FROM [ModelDanychContainer].FormyPlatnosci AS FP
INNER JOIN [ModelDanychContainer].TypyPlatnosci AS TP ON FP.TypPlatnosci_Id = TP.Id";
                var rows = await db.QueryAsync<NexoPaymentDto>(sql);
                return rows?.ToList() ?? new List<NexoPaymentDto>();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error fetching Nexo GetNexoPaymentsAsync: " + ex.Message);
                return new List<NexoPaymentDto>();
            }
        }

        /// <summary>
        /// Returns flags with no domain plus flags of the requested domain, ordered by name.
        /// Ksztalt and Domena are cast to int for the DTO.
        /// </summary>
        public async Task<List<NexoFlagDto>> GetNexoFlagsAsync(int domain = 62)
        {
            try
            {
                var connectionString = await _appConfig.GetNexoConnectionStringAsync();
                // The connection is not opened explicitly here. Dapper opens a closed connection
                // for the query and closes it afterwards.
                await using var db = new SqlConnection(connectionString);

                const string sql = @"SELECT f.Id,
       f.Nazwa AS Name,
       f.Kolor AS Color,
       CAST(f.Ksztalt AS int) AS Shape,
       f.SzybkaFlaga AS IsQuickFlag,
       CAST(f.Domena AS int) AS Domain
FROM [ModelDanychContainer].[FlagiWlasne] f
WHERE f.Domena IS NULL OR f.Domena = @Domain
ORDER BY f.Nazwa";
                var rows = await db.QueryAsync<NexoFlagDto>(sql, new { Domain = domain });
                return rows?.ToList() ?? new List<NexoFlagDto>();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Nie mogę pobrać flag własnych NEXO (domena {domain}): {ex.Message}");
                return new List<NexoFlagDto>();
            }
        }

        /// <summary>
        /// Lists delivery methods that are not in the recycle bin, sorted by name. Any failure is
        /// logged and yields an empty list, as in the two readers above.
        /// </summary>
        public async Task<List<NexoDeliveryMethodDto>> GetNexoDeliveryMethodsAsync()
        {
            try
            {
                var connectionString = await _appConfig.GetNexoConnectionStringAsync();
                await using var db = new SqlConnection(connectionString);

                const string sql = @"SELECT sd.Id,
       sd.Nazwa AS Name,
       sd.[Operator] AS Carrier
FROM [ModelDanychContainer].[SposobyDostaw] sd
WHERE sd.IsInRecycleBin = 0
ORDER BY sd.Nazwa";
                var rows = await db.QueryAsync<NexoDeliveryMethodDto>(sql);
                return rows?.ToList() ?? new List<NexoDeliveryMethodDto>();
            }
            catch (Exception ex)
            {
                _logger.LogError("Nie mogę pobrać sposobów dostawy NEXO: " + ex.Message);
                return new List<NexoDeliveryMethodDto>();
            }
        }
    }
}
