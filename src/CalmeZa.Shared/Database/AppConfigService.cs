/*
 * Keeps one shared UserSettings instance, hands callers the object produced by its DeepClone, and
 * copies saved settings back into that instance property by property. Connection strings for the
 * stored database are built from those settings, and GetNexoAsortymentCustomFieldColumnsAsync uses
 * one of them to read column names. The connection test and the database listing build their own
 * connection strings from the request DTO, so they work before any settings are saved.
 */
using CalmeZa.Shared.UserInfo;
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CalmeZa.Shared.Database
{
    public class AppConfigService
    {
        /// <summary>
        /// The shared instance passed in. SaveAsync changes it in place, so any other holder of the
        /// same reference sees each save.
        /// </summary>
        private readonly UserSettings _globalSettings;
        private string? _cachedSchemaName;

        public AppConfigService(UserSettings globalSettings)
        {
            _globalSettings = globalSettings;
        }

        public Task<UserSettings> GetAppConfigAsync()
        {
            // Callers get the DeepClone result, not the shared instance, so their edits reach the
            // shared settings only through SaveAsync.
            return Task.FromResult(_globalSettings.DeepClone());
        }

        public Task<bool> SaveAsync(UserSettings configuration)
        {
            // Only public instance properties that have both a getter and a setter are copied.
            // Values are assigned as they are, so reference-type properties end up shared with the
            // object passed in. A null configuration makes GetValue throw.
            var properties = typeof(UserSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var prop in properties)
            {
                if (prop.CanRead && prop.CanWrite)
                {
                    prop.SetValue(_globalSettings, prop.GetValue(configuration));
                }
            }
            return Task.FromResult(true);
        }
        public async Task<SqlConnectionTestResultDTO> TestSqlConnectionAsync(SqlConnectionTestRequestDTO requestDTO)
        {
            // A null request throws here, before the try block, so the caller gets the exception
            // rather than an Ok=false result.
            var request = requestDTO ?? throw new InvalidOperationException("Brak konfiguracji aplikacji.");
            try
            {
                if (string.IsNullOrWhiteSpace(request.Server))
                {
                    return new SqlConnectionTestResultDTO
                    {
                        Ok = false,
                        Message = "Uzupełnij SQL Server."
                    };
                }

                if (string.IsNullOrWhiteSpace(request.Database))
                {
                    return new SqlConnectionTestResultDTO
                    {
                        Ok = false,
                        Message = "Uzupełnij SQL Database."
                    };
                }

                // The 5-second connect timeout keeps a failed test short. Encryption is required,
                // but the server certificate is accepted without validation.
                var csb = new SqlConnectionStringBuilder
                {
                    DataSource = request.Server,
                    InitialCatalog = request.Database,
                    TrustServerCertificate = true,
                    Encrypt = SqlConnectionEncryptOption.Mandatory,
                    ConnectTimeout = 5
                };

                // Only a blank UserId selects Windows authentication here. Unlike
                // GetNexoDatabasesAsync, this method does not read the UseWindowsAuthentication
                // flag.
                if (string.IsNullOrWhiteSpace(request.UserId))
                {
                    csb.IntegratedSecurity = true;
                }
                else
                {
                    csb.UserID = request.UserId;
                    csb.Password = request.Password ?? "";
                    csb.IntegratedSecurity = false;
                }

                await using var conn = new SqlConnection(csb.ConnectionString);
                await conn.OpenAsync();

                await using var cmd = conn.CreateCommand();
                // Running a trivial query shows that the login can actually execute statements,
                // not just open a session.
                cmd.CommandText = "SELECT 1";
                await cmd.ExecuteScalarAsync();

                return new SqlConnectionTestResultDTO
                {
                    Ok = true,
                    Message = "Połączenie OK ✅"
                };
            }
            catch (Exception ex)
            {
                // Any failure, such as an unknown server, a failed login or a timeout, becomes
                // Ok=false with the exception text appended to the message.
                return new SqlConnectionTestResultDTO
                {
                    Ok = false,
                    Message = $"Błąd połączenia ❌: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Builds the string from a copy of the stored settings with MARS enabled. No
        /// ConnectTimeout is set, so the SqlClient default applies.
        /// </summary>
        public async Task<string> GetNexoConnectionStringAsync()
        {
            var cfg = await GetAppConfigAsync();

            var csb = new SqlConnectionStringBuilder
            {
                DataSource = cfg.Server,
                InitialCatalog = cfg.DbName,
                UserID = cfg.DbUser,
                Password = cfg.DbPassword,
                TrustServerCertificate = true,
                Encrypt = SqlConnectionEncryptOption.Mandatory,
                MultipleActiveResultSets = true
            };

            // Integrated security is forced by the WindowsAuth flag or by a blank DbUser, for
            // example WindowsAuth=false with DbUser="" still uses Windows credentials.
            if (cfg.WindowsAuth || string.IsNullOrWhiteSpace(cfg.DbUser))
            {
                csb.IntegratedSecurity = true;
            }

            return csb.ConnectionString;
        }

        /// <summary>
        /// Same rules as the parameterless overload, but it uses the given settings object directly
        /// instead of the stored copy.
        /// </summary>
        public async Task<string> GetNexoConnectionStringAsync(UserSettings cfg)
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = cfg.Server,
                InitialCatalog = cfg.DbName,
                UserID = cfg.DbUser,
                Password = cfg.DbPassword,
                TrustServerCertificate = true,
                Encrypt = SqlConnectionEncryptOption.Mandatory,
                MultipleActiveResultSets = true
            };

            if (cfg.WindowsAuth || string.IsNullOrWhiteSpace(cfg.DbUser))
            {
                csb.IntegratedSecurity = true;
            }

            return csb.ConnectionString;
        }

        public async Task<IReadOnlyList<string>> GetNexoAsortymentCustomFieldColumnsAsync()
        {
            var cs = await GetNexoConnectionStringAsync();
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();

            // Reads names of columns starting with PoleWlasne from that table in the
            // ModelDanychContainer schema, in declaration order (column_id).
            var cols = (await conn.QueryAsync<string>(@"SELECT c.name
FROM sys.columns AS c
INNER JOIN sys.objects AS o ON o.object_id = c.object_id
INNER JOIN sys.schemas AS s ON s.schema_id = o.schema_id
WHERE s.name = 'ModelDanychContainer'
  AND o.name = 'Asortymenty_PolaWlasneAsortyment'
  AND c.name LIKE 'PoleWlasne%'
ORDER BY c.column_id")).ToList();

            // An empty result, whether the table is missing or has no matching columns, gives
            // eight fixed names. Connection errors throw before this point instead.
            if (cols.Count == 0)
            {
                // Minimalny fallback, jeśli nie da się odczytać schematu.
                return new[]
                {
                    "PoleWlasne1", "PoleWlasne2", "PoleWlasne3", "PoleWlasne4",
                    "PoleWlasne5", "PoleWlasne6", "PoleWlasne7", "PoleWlasne8"
                };
            }

            return cols;
        }

        public async Task<List<string>> GetNexoDatabasesAsync(SqlConnectionTestRequestDTO requestDTO)
        {
            // Connects to master so the user can list databases before choosing one. Whether
            // '%NEXO%' matches case-insensitively depends on the server collation.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = requestDTO.Server,
                InitialCatalog = "master",
                TrustServerCertificate = true,
                Encrypt = SqlConnectionEncryptOption.Mandatory,
                ConnectTimeout = 5
            };

            // Either the flag or a blank UserId selects Windows authentication. A null password is
            // sent as an empty string.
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

            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync();

            var databases = (await conn.QueryAsync<string>(
                "SELECT name FROM sys.databases WHERE name LIKE '%NEXO%' ORDER BY name"))
                .ToList();

            return databases;
        }
    }
}
