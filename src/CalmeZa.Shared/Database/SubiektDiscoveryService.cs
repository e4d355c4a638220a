/*
 * Queries a SQL Server instance for Subiekt setup choices: first the candidate databases, then the
 * operators of a chosen database. Each method opens its own connection from BuildMasterConnection,
 * which starts on master. The operator queries switch InitialCatalog to requestDTO.Database, so
 * that value must be set before they are called.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace CalmeZa.Shared.Database;

public class SubiektDiscoveryService
{
    public async Task<List<string>> GetSubiektDatabasesAsync(SqlConnectionTestRequestDTO requestDTO)
    {
        var masterBuilder = BuildMasterConnection(requestDTO);

        await using var conn = new SqlConnection(masterBuilder.ConnectionString);
        await conn.OpenAsync();

        // database_id > 4 leaves out the four system databases, and state = 0 keeps only online
        // ones, sorted by name.
        var allDatabases = (await conn.QueryAsync<string>(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name"))
            .ToList();

        // Filter to only Subiekt databases by checking for tw__Towar table
        var subiektDatabases = new List<string>();
        foreach (var db in allDatabases)
        {
            try
            {
                // OBJECT_ID with a three-part name checks each database for tw__Towar over the one
                // master connection and returns NULL when the table is absent. Any error just
                // drops that database. If nothing matches, all online user databases are returned
                // instead of an empty list.
                var result = await conn.ExecuteScalarAsync<int?>($"SELECT OBJECT_ID(@n)", new { n = $"[{db}].dbo.tw__Towar" });
                if (result.HasValue)
                    subiektDatabases.Add(db);
            }
            catch
            {
                // Skip databases that fail the check
            }
        }

        return subiektDatabases.Count > 0 ? subiektDatabases : allDatabases;
    }

    public async Task<List<string>> GetSubiektOperatorsAsync(SqlConnectionTestRequestDTO requestDTO)
    {
        var masterBuilder = BuildMasterConnection(requestDTO);
        masterBuilder.InitialCatalog = requestDTO.Database;

        await using var conn = new SqlConnection(masterBuilder.ConnectionString);
        await conn.OpenAsync();

        const string sql = """
            SELECT LTRIM(RTRIM(CONCAT(uz_Nazwisko, ' ', uz_Imie)))
            FROM pd_Uzytkownik
            ORDER BY uz_Nazwisko, uz_Imie
            """;

        // CONCAT treats NULL parts as empty; blank results are removed and the rest are trimmed.
        // Duplicate names are kept.
        var operators = (await conn.QueryAsync<string>(sql))
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .Select(o => o.Trim())
            .ToList();

        return operators;
    }

    public async Task<List<ErpOperatorOption>> GetNavireoOperatorsAsync(SqlConnectionTestRequestDTO requestDTO)
    {
        var masterBuilder = BuildMasterConnection(requestDTO);
        masterBuilder.InitialCatalog = requestDTO.Database;

        await using var conn = new SqlConnection(masterBuilder.ConnectionString);
        await conn.OpenAsync();

        const string sql = """
            SELECT uz_Id AS Id, uz_Nazwisko AS Nazwisko, uz_Imie AS Imie, uz_Identyfikator AS Symbol
            FROM pd_Uzytkownik
            ORDER BY uz_Nazwisko, uz_Imie, uz_Id
            """;

        var rows = await conn.QueryAsync<NavireoOperatorRow>(sql);
        // The title is surname plus first name, falling back to the symbol when both are empty.
        // The symbol is shown in brackets only when it is present and differs from the name:
        // Nazwisko "A", Imie "B", symbol "AB", Id 7 gives "A B [AB] (ID 7)". The option value is
        // the Id as text.
        return rows.Select(r =>
            {
                var symbol = r.Symbol?.Trim() ?? "";
                var fullName = (r.Nazwisko + " " + r.Imie).Trim();
                if (fullName.Length == 0)
                    fullName = symbol;
                var title = symbol.Length == 0 || fullName == symbol
                    ? $"{fullName} (ID {r.Id})"
                    : $"{fullName} [{symbol}] (ID {r.Id})";
                return new ErpOperatorOption(r.Id.ToString(), title);
            })
            .ToList();
    }

    private static SqlConnectionStringBuilder BuildMasterConnection(SqlConnectionTestRequestDTO requestDTO)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = requestDTO.Server,
            InitialCatalog = "master",
            TrustServerCertificate = true,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            ConnectTimeout = 5
        };

        // Windows authentication is used when requested or when no user id is given. Otherwise a
        // SQL login is used, with an empty password when none is set. The 5-second ConnectTimeout
        // makes unreachable servers fail quickly.
        if (requestDTO.UseWindowsAuthentication || string.IsNullOrWhiteSpace(requestDTO.UserId))
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = requestDTO.UserId;
            builder.Password = requestDTO.Password ?? "";
            builder.IntegratedSecurity = false;
        }

        return builder;
    }

    private sealed class NavireoOperatorRow
    {
        public int Id { get; set; }
        public string? Nazwisko { get; set; }
        public string? Imie { get; set; }
        public string? Symbol { get; set; }
    }
}
