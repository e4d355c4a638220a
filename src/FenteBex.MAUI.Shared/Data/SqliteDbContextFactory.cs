using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Fabryka używana przez <c>dotnet ef</c> (migracje, generowanie kodu) do utworzenia
/// <see cref="ApplicationDbContext"/> bez budowania hosta aplikacji. Wskazuje SQLite z dummy connection string,
/// bo dotnet ef nie wymaga dostępu do prawdziwej bazy — używa statycznego modelu.
///
/// Usage: dotnet ef migrations add Foo --context ApplicationDbContext --output-dir Migrations/SQLite
/// </summary>
public class SqliteDbContextFactory : IDesignTimeDbContextFactory<ApplicationDbContext>
{
    /// <summary>
    /// Called only by the EF Core tools at design time; args are ignored, so options cannot be
    /// passed from the command line.
    /// </summary>
    public ApplicationDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
        // The file name is only used if a tool actually opens a connection; generating migrations
        // reads the model and needs no existing database.
        optionsBuilder.UseSqlite("Data Source=design_time.db");
        return new ApplicationDbContext(optionsBuilder.Options);
    }
}
