using FenteBex.MAUI.Shared.Data;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>
/// Cykliczne odświeżanie katalogu POS w tle, żeby pozycja skasowana w sklepie znikała z
/// Kasy bez ręcznego klikania "Pobierz". Co <see cref="Interval"/> sprawdza
/// <see cref="PosSettingsEntity.CatalogSource"/>; gdy wybrany jest sklep ściąga
/// katalog dokładnie tą samą drogą co przycisk — <see cref="PosCatalogSyncService.BackgroundSyncAsync"/>.
///
/// Gdy <c>CatalogSource</c> to <see cref="PosCatalogSource.None"/>, usługa nie robi nic — dzięki temu
/// wystarczy ją zawsze zarejestrować. Błąd pobierania nie zatrzymuje pętli.
/// </summary>
[LogSource("Kasa")]
public sealed class PosCatalogSyncHostedService : BackgroundService
{
    /// <summary>Jak często sprawdzić katalog.</summary>
    internal static TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>Opóźnienie po starcie zanim zrobiona zostanie pierwsza próba.</summary>
    internal static TimeSpan StartDelay { get; set; } = TimeSpan.FromSeconds(60);

    private readonly PosCatalogSyncService _sync;
    private readonly PosSettingsService _posSettings;
    private readonly ILogger<PosCatalogSyncHostedService> _log;

    public PosCatalogSyncHostedService(
        PosCatalogSyncService sync, PosSettingsService posSettings, ILogger<PosCatalogSyncHostedService> log)
    { _sync = sync; _posSettings = posSettings; _log = log; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Waiting before the first attempt keeps the fetch out of app start-up; cancellation
            // here jumps straight to the outer catch and ends the service quietly.
            await Task.Delay(StartDelay, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Settings are read again on every pass, so switching the catalog source takes
                    // effect at the next interval without a restart.
                    PosSettings settings = await _posSettings.GetAsync(stoppingToken).ConfigureAwait(false);
                    if (settings.CatalogSource != PosCatalogSource.None)
                        await _sync.BackgroundSyncAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                catch (Exception ex) { _log.LogError(ex, "Kasa|Błąd pobierania katalogu ze sklepu w tle"); }

                // The wait runs after both success and failure, so a failing shop is retried no
                // more often than once per Interval.
                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* zamykanie hosta */ }
    }
}
