/*
 * Releases the app's resources once, in a fixed order: hosted services, the EF Core connection,
 * SQLite connection pools, then Serilog. Each step has its own catch, so a failure is logged as a
 * warning and the remaining steps still run.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Services;

public class AppCleanupService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;
    /// <summary>
    /// Set before any step runs, so a cleanup that fails partway is never retried.
    /// </summary>
    private bool _isCleanedUp = false;
    private readonly object _cleanupLock = new object();

    public AppCleanupService(
        IServiceProvider serviceProvider,
        IDbContextFactory<ApplicationDbContext> dbContextFactory)
    {
        _serviceProvider = serviceProvider;
        _dbContextFactory = dbContextFactory;
    }

    public async Task CleanupAsync()
    {
        // The lock guards only the flag. The first caller does the work, and any later or
        // concurrent caller returns at once, even while that work is still running.
        lock (_cleanupLock)
        {
            if (_isCleanedUp)
                return;
            _isCleanedUp = true;
        }

        // Stop hosted services
        try
        {
            await StopHostedServicesAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error stopping hosted services");
        }

        // Close database connections
        try
        {
            using var context = _dbContextFactory.CreateDbContext();
            await context.Database.CloseConnectionAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error closing database context");
        }

        // Force close all pooled SQLite connections
        try
        {
            // Closing one context leaves pooled connections open. Clearing every pool releases the
            // connections that still hold the database file.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error clearing SQLite connection pools");
        }

        // Close and flush all Serilog sinks (must be last)
        try
        {
            await Log.CloseAndFlushAsync();
        }
        catch
        {
            // Nothing we can do at this point
        }
    }

    private async Task StopHostedServicesAsync()
    {
        // GetService returns null when no executor is registered, and then this step is skipped.
        var hostedServiceExecutor = _serviceProvider.GetService<HostedServiceExecutor>();
        if (hostedServiceExecutor != null)
        {
            // Stopping gets a five-second budget. If the token fires, any exception from StopAsync
            // is caught and logged by the caller.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await hostedServiceExecutor.StopAsync(cts.Token);
        }
    }
}
