using System.Data.Common;

namespace MidaDex.Data;

/// <summary>
/// Parts of the log schema that the EF model does not map: the MessageTemplates dictionary,
/// LogEntries.TemplateId and the MidaDexState key/value table.
/// </summary>
public static class LogSchema
{
    /// <summary>
    /// Returns true only when both the MessageTemplates table and the LogEntries.TemplateId column
    /// exist. Each subquery counts 0 or 1, so only a sum of 2 means both are present. MidaDexState
    /// and the index are not checked.
    /// </summary>
    public static async Task<bool> HasTemplateSchemaAsync(DbConnection conn, CancellationToken ct = default)
    {
        // Opens a closed connection and leaves it open for the caller.
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT (SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'MessageTemplates')" +
            " + (SELECT COUNT(*) FROM pragma_table_info('LogEntries') WHERE name = 'TemplateId')";
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) == 2;
    }

    /// <summary>
    /// Each step is guarded, so a repeated run changes nothing. LogEntries must already exist, or
    /// the ALTER and the index fail.
    /// </summary>
    public static void EnsureTemplateSchema(DbConnection conn)
    {
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        Execute(conn,
            "CREATE TABLE IF NOT EXISTS MessageTemplates (Id INTEGER PRIMARY KEY, Hash TEXT NOT NULL UNIQUE, Text TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS MidaDexState (Key TEXT NOT NULL PRIMARY KEY, Value);");
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('LogEntries') WHERE name = 'TemplateId'";
            // SQLite's ADD COLUMN has no IF NOT EXISTS, and adding the column a second time would
            // throw.
            if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                Execute(conn, "ALTER TABLE LogEntries ADD COLUMN TemplateId INTEGER NULL;");
        }
        // This must run after the column check, because the index needs TemplateId.
        Execute(conn, "CREATE INDEX IF NOT EXISTS IX_LogEntries_TemplateId ON LogEntries(TemplateId);");
    }

    private static void Execute(DbConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
