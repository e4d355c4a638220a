using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.BackgroundServices;

/// <summary>
/// Co pół minuty ustawia <see cref="SqlQuietWindowState"/> według okna wstrzymania z ustawień.
/// </summary>
internal sealed class SqlQuietWindowService(
	SqlQuietWindowState state,
	FiscalSettingsResolver settingsResolver,
	TimeProvider time,
	ILogger<SqlQuietWindowService> log) : BackgroundService
{
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// The loop runs without waiting for the database, since it needs only settings; on error
		// the flag keeps its previous value.
		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				var settings = settingsResolver.GetFiscalUserSettings();
				state.IsActive = settings.IsInSqlQuietWindow(time.GetLocalNow().DateTime);
			}
			catch (Exception ex)
			{
				log.LogWarning(ex, "Nie mogę sprawdzić okna wstrzymania połączeń z bazą: {Message}", ex.Message);
			}

			try { await Task.Delay(TimeSpan.FromSeconds(30), time, stoppingToken); }
			catch (OperationCanceledException) { break; }
		}
	}
}
