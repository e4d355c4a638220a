/*
 * Runs the order queue in the background. It waits 20 seconds after start, then calls
 * RunOnceAsync, pauses for Interval (15 seconds by default) and repeats until the host stops.
 */
using MidaDex;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>Cykliczne uruchamianie kolejki zamówień z kasy do sklepu.</summary>
[LogSource("Kasa")]
public sealed class PosOmsOrderHostedService : BackgroundService
{
    private readonly PosOmsOrderService _service; private readonly ILogger<PosOmsOrderHostedService> _log;
    internal static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(15);
    public PosOmsOrderHostedService(PosOmsOrderService service, ILogger<PosOmsOrderHostedService> log)
    { _service = service; _log = log; }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            // A cancellation ends the loop only when the stopping token fired. Any other
            // exception, including a cancellation from another source, is logged, and the next
            // pass still runs.
            try { await _service.RunOnceAsync(stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "Kasa|Błąd kolejki zamówień z kasy do sklepu"); }
            // Interval is read again on every pass, so a change to it applies from the next pause
            // onward.
            try { await Task.Delay(Interval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
}
