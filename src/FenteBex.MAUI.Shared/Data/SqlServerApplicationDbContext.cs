/*
 * Runs the shared ApplicationDbContext model on SQL Server: the derived context converts its typed
 * options into base-context options, and a design-time factory builds it for EF Core tooling.
 */
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace FenteBex.MAUI.Shared.Data;

public class SqlServerApplicationDbContext : ApplicationDbContext
{
    public SqlServerApplicationDbContext(DbContextOptions<SqlServerApplicationDbContext> options)
        : base(ConvertOptions(options))
    {
    }

    /// <summary>
    /// The base constructor only accepts DbContextOptions&lt;ApplicationDbContext&gt;, so every
    /// configured extension, including the SQL Server provider one, is copied into a new builder of
    /// that type; otherwise the provider settings would never reach the base context.
    /// </summary>
    private static DbContextOptions<ApplicationDbContext> ConvertOptions(DbContextOptions<SqlServerApplicationDbContext> options)
    {
        var builder = new DbContextOptionsBuilder<ApplicationDbContext>();

        foreach (var extension in options.Extensions)
        {
            ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(extension);
        }

        return builder.Options;
    }
}

public class SqlServerDbContextFactory : IDesignTimeDbContextFactory<SqlServerApplicationDbContext>
{
    public SqlServerApplicationDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<SqlServerApplicationDbContext>();
        optionsBuilder.UseSqlServer("Server=.;Database=FenteBex_Design;Trusted_Connection=True;TrustServerCertificate=True;");
        return new SqlServerApplicationDbContext(optionsBuilder.Options);
    }
}
