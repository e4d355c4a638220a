/*
 * Carries a SQL connection test: server, database, authentication mode and credentials in, and a
 * success flag with a message out.
 */
namespace CalmeZa.Shared.Database;

public class SqlConnectionTestResultDTO
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
}

public class SqlConnectionTestRequestDTO
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public bool UseWindowsAuthentication { get; set; }
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
}
