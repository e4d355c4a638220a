using BradeZo;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.BackgroundServices;

/// <summary>
/// Sprawdza licencję skonfigurowanego klucza co <see cref="Interval"/> przez cały czas pracy serwera.
/// </summary>
internal sealed class LicenseCheckHostedService(
	LicenseState license,
	FiscalSettingsResolver settingsResolver,
	DatabaseStartupState dbState,
	ILogger<LicenseCheckHostedService> log) : BackgroundService
{
	internal static readonly TimeSpan Interval = TimeSpan.FromHours(1);

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try { await dbState.WaitAsync(stoppingToken); }
		catch (OperationCanceledException) { return; }

		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				// The key is re-read each time, so a changed key counts from the next check; a
				// denial is only logged here.
				var decision = await license.RefreshAsync(settingsResolver.GetFiscalUserSettings().LicenseKey, stoppingToken);
				if (!decision.Granted)
					log.LogWarning("Licencja nie jest ważna: {Reason}", decision.Reason);
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
			catch (Exception ex)
			{
				log.LogError(ex, "Sprawdzenie licencji nie powiodło się: {Message}", ex.Message);
			}

			// There is one hour between checks, also after a failed check.
			try { await Task.Delay(Interval, stoppingToken); }
			catch (OperationCanceledException) { break; }
		}
	}
}
