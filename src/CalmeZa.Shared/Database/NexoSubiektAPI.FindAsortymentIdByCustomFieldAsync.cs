/*
 * Looks up a product Id by an exact match on a named custom-field column. It first checks the
 * inputs, then uses the SQL Server catalog to confirm the column exists in
 * Asortymenty_PolaWlasneAsortyment, then builds a query with the column name in brackets and reads
 * the first Id. Configuration and missing-column problems come back as a message in the tuple. A
 * null Id with a null message means the value was blank or no row matched.
 */
using Microsoft.Data.SqlClient;
using Dapper;

namespace CalmeZa.Shared.Database;

public partial class NexoSubiektAPI
{
    /// <summary>
    /// Znajduje ID asortymentu na podstawie wartości z pola własnego (Asortymenty_PolaWlasneAsortyment).
    /// </summary>
    public async Task<(int? ProductId, string? ErrorMessage)> FindAsortymentIdByCustomFieldAsync(string customFieldColumnName, string value)
    {
        if (string.IsNullOrWhiteSpace(customFieldColumnName))
            return (null, "Brak nazwy pola własnego w konfiguracji NEXO.");
        if (string.IsNullOrWhiteSpace(value))
            return (null, null);

        var connectionString = await _appConfig.GetNexoConnectionStringAsync();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // Wymagamy, aby kolumna-pole wlasne istniała w tabeli Asortymenty_PolaWlasneAsortyment.
        const string colCountSql = @"SELECT TOP (1) 1
FROM sys.columns c
JOIN sys.tables t ON t.object_id = c.object_id
JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE s.name = 'ModelDanychContainer'
  AND t.name = 'Asortymenty_PolaWlasneAsortyment'
  AND c.name = @ColumnName";

        // The catalog check runs before the dynamic query is built, so an unknown column gives a
        // readable message instead of an SQL error. The name is trimmed here exactly as it is when
        // the query is built below.
        var colExists = await conn.QueryFirstOrDefaultAsync<int?>(colCountSql, new { ColumnName = customFieldColumnName.Trim() });
        if (colExists is null)
            return (null, $"Nie znaleziono kolumny '{customFieldColumnName}' w NEXO.");

        // Porównanie exact po wartości.
        // Nazwa kolumny jest escapowana i wstawiana jako [Name].
        var safeName = customFieldColumnName.Trim().Replace("]", "]]");
        var sql = $@"SELECT TOP (1) [Id]
FROM {Schema}.[Asortymenty_PolaWlasneAsortyment]
WHERE [{safeName}] = @Value";

        var id = await conn.QueryFirstOrDefaultAsync<int?>(sql, new { Value = value.Trim() });
        return (id, null);
    }
}
