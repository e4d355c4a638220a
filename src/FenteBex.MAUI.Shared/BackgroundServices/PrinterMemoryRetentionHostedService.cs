/*
 * Waits three minutes after start, then purges expired printer memory readings once an hour. An
 * ordinary purge failure is logged as a warning and the loop continues. The exception filter lets
 * any OperationCanceledException escape ExecuteAsync, which ends the service whether or not the
 * stopping token was the cause. Cancellation during either delay returns or breaks cleanly, so a
 * stop request between purges ends the loop without an error.
 */
using FenteBex.MAUI.Shared.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.BackgroundServices;

/// <summary>
/// Co godzinę usuwa przeterminowane odczyty pamięci drukarki.
/// </summary>
internal sealed class PrinterMemoryRetentionHostedService(
    PrinterMemoryService memory,
    ILogger<PrinterMemoryRetentionHostedService> log) : BackgroundService
{
    /// <summary>Delay startowy zanim wystartuje PurgeExpiredAsync.</summary>
    private static readonly TimeSpan _startDelay = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Interwał czyszczenia odczytów starszych niż retencja.
    /// Zmiana wymaga restartu aplikacji.
    /// </summary>
    private static readonly TimeSpan _interval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(_startDelay, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The same token is passed so a stop request can interrupt a purge that is in
                // progress.
                await memory.PurgeExpiredAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogWarning("Nie udało się usunąć starego odczytu pamięci drukarki: {Message}", ex.Message);
            }

            try
            {
                // The interval is a static value, so each cycle waits one hour after the previous
                // purge finished, not on a fixed clock schedule.
                await Task.Delay(_interval, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }
}
