using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace CalmeZa.Shared.Database;

public partial class NexoSubiektAPI
{
    /// <summary>
    /// Bulk-sprawdza czy SKU istnieją w Nexo (Asortymenty.Symbol) i zwraca mapę SKU → Symbol typu asortymentu
    /// (z kolumny Rodzaj_Symbol albo z tabeli Rodzaj* joined przez Rodzaj_Id).
    /// Brak klucza w mapie = SKU nie istnieje (lub produkt w koszu).
    /// Wartość klucza może być "?" jeśli schema rodzaju nie została odkryta
    /// — wtedy tylko istnienie SKU sprawdzane, walidacja Typu pominięta.
    /// </summary>
    public async Task<Dictionary<string, string>> GetSkuTypesAsync(IEnumerable<string> symbols)
    {
        // Blank entries are dropped and duplicates removed before building the IN list; Distinct
        // is case-sensitive, so "ab" and "AB" both stay.
        var arr = (symbols ?? Enumerable.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct()
            .ToArray();
        // Empty input returns an empty map without opening a connection; the result is always
        // case-insensitive.
        if (arr.Length == 0)
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var db = new SqlConnection(connectionString);
        await db.OpenAsync();

        // Sprawdź jakie kolumny istnieją w Asortymenty
        const string colSql = @"SELECT c.name
FROM sys.columns c
INNER JOIN sys.objects o ON o.object_id = c.object_id
INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE s.name = 'ModelDanychContainer' AND o.name = 'Asortymenty'";
        // Column names are read at run time because the way the type is stored differs between
        // databases; the branches below try the richer forms first.
        var colRows = await db.QueryAsync<string>(colSql);
        var colSet = new HashSet<string>(colRows, StringComparer.OrdinalIgnoreCase);

        // Bezpośredni string „Rodzaj_Symbol" w Asortymenty
        if (colSet.Contains("Rodzaj_Symbol"))
        {
            // Items in the recycle bin are excluded, so they count as missing.
            const string sql = @"SELECT Symbol, Rodzaj_Symbol AS RodzajSymbol
FROM [ModelDanychContainer].[Asortymenty] WITH (NOLOCK)
WHERE Symbol IN @Symbols AND IsInRecycleBin = 0";
            var rows = await db.QueryAsync<SkuTypeRow>(sql, new { Symbols = arr });
            // A NULL type becomes "", which is different from "?", meaning the type was not
            // checked.
            return rows
                .Where(r => !string.IsNullOrWhiteSpace(r.Symbol))
                .ToDictionary(r => r.Symbol!, r => r.RodzajSymbol ?? "", StringComparer.OrdinalIgnoreCase);
        }

        // Z ID + tabela Rodzaje — znajdź nazwę tabeli Rodzaje
        if (colSet.Contains("Rodzaj_Id"))
        {
            // Takes the first table named Rodzaj* in alphabetical order; with several such tables,
            // the choice depends only on the name.
            const string tblSql = @"SELECT TOP 1 t.name
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE s.name = 'ModelDanychContainer'
  AND t.name LIKE 'Rodzaj%'
ORDER BY t.name";
            var rodzajeTable = await db.QueryFirstOrDefaultAsync<string?>(tblSql);
            if (!string.IsNullOrWhiteSpace(rodzajeTable))
            {
                // The table name is inserted as a bracketed identifier, with closing brackets
                // doubled.
                var safe = rodzajeTable.Replace("]", "]]");
                var sql = $@"SELECT a.Symbol, r.Symbol AS RodzajSymbol
FROM {Schema}.[Asortymenty] a WITH (NOLOCK)
LEFT JOIN {Schema}.[{safe}] r WITH (NOLOCK) ON r.Id = a.Rodzaj_Id
WHERE a.Symbol IN @Symbols AND a.IsInRecycleBin = 0";
                // If the join fails because that table has no Symbol or Id column, the
                // SqlException is logged and the method falls through to the existence-only query.
                try
                {
                    var rows = await db.QueryAsync<SkuTypeRow>(sql, new { Symbols = arr });
                    return rows
                        .Where(r => !string.IsNullOrWhiteSpace(r.Symbol))
                        .ToDictionary(r => r.Symbol!, r => r.RodzajSymbol ?? "", StringComparer.OrdinalIgnoreCase);
                }
                catch (SqlException ex)
                {
                    // fallback — kontynuuj do sprawdzenia samego istnienia SKU
                    _logger.LogWarning(ex, "GetSkuTypesAsync: tabela {Table} ma kolumnę Symbol nieoczekiwanie? Fallback exists-only.", rodzajeTable);
                }
            }
        }

        // Fallback: tylko istnienie SKU
        _logger.LogInformation("GetSkuTypesAsync: schema rodzaju asortymentu nie odkryta — walidacja typu pominięta (tylko istnienie SKU sprawdzone). Uruchom POST /tests/diagnose-schema żeby zobaczyć strukturę bazy.");
        // Every found SKU gets "?", so callers check only that it exists and skip the type check.
        const string fallbackSql = @"SELECT Symbol, '?' AS RodzajSymbol
FROM [ModelDanychContainer].[Asortymenty] WITH (NOLOCK)
WHERE Symbol IN @Symbols AND IsInRecycleBin = 0";
        var fallbackRows = await db.QueryAsync<SkuTypeRow>(fallbackSql, new { Symbols = arr });
        return fallbackRows
            .Where(r => !string.IsNullOrWhiteSpace(r.Symbol))
            .ToDictionary(r => r.Symbol!, r => r.RodzajSymbol ?? "?", StringComparer.OrdinalIgnoreCase);
    }
}
