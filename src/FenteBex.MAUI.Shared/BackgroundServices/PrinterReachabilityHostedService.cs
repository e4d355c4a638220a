using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.BackgroundServices;

/// <summary>
/// Co minutę sprawdza łącze z drukarką (przy włączonej fiskalizacji) i zapisuje wynik w
/// <see cref="FiscalHealthTracker"/>.
/// </summary>
internal sealed class PrinterReachabilityHostedService(
	FiscalHealthTracker tracker,
	FiscalSettingsResolver settingsResolver,
	DatabaseStartupState dbState,
	ILogger<PrinterReachabilityHostedService> log) : BackgroundService
{
	internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try { await dbState.WaitAsync(stoppingToken); }
		catch (OperationCanceledException) { return; }

		while (!stoppingToken.IsCancellationRequested)
		{
			// ProbeAsync catches everything, so a failed probe never ends the loop.
			await ProbeAsync();

			try { await Task.Delay(Interval, stoppingToken); }
			catch (OperationCanceledException) { break; }
		}
	}

	internal async Task ProbeAsync()
	{
		try
		{
			var settings = settingsResolver.GetFiscalUserSettings();
			var connector = settings.PrinterConnectionDetails?.PrinterConnector;
			if (!settings.StartFiscalization || connector is null)
			{
				// With fiscalization off or no connector, any earlier unreachable state is
				// cleared.
				tracker.SetPrinterUnreachable(null);
				return;
			}

			tracker.SetPrinterUnreachable(await connector.Ping()
				? null
				: "Brak połączenia z drukarką fiskalną.");
		}
		catch (Exception ex)
		{
			log.LogWarning(ex, "Sprawdzenie drukarki nie powiodło się: {Message}", ex.Message);
			// An exception from the ping counts as unreachable, with its message attached.
			tracker.SetPrinterUnreachable("Brak połączenia z drukarką fiskalną: " + ex.Message);
		}
	}
}
