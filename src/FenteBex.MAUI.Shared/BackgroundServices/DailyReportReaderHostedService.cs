using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using MidaDex;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.BackgroundServices;

/// <summary>
/// Dociąga raporty dobowe drukarki: natychmiast po zmianie drukarki, poza tym raz na dobę,
/// a po błędzie po godzinie.
/// </summary>
[LogSource("Raport dobowy")]
internal sealed class DailyReportReaderHostedService : BackgroundService
{
	/// <summary>
	/// StartDelay lets the app settle; CheckEvery is only how often conditions are re-evaluated,
	/// while SyncEvery and RetryAfterError decide when a sync actually runs.
	/// </summary>
	private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(45);
	private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(5);
	private static readonly TimeSpan SyncEvery = TimeSpan.FromHours(24);
	private static readonly TimeSpan RetryAfterError = TimeSpan.FromHours(1);

	private readonly DailyReportReaderService _reader;
	private readonly FiscalSettingsResolver _resolver;
	private readonly SqlQuietWindowState _quietWindow;
	private readonly TimeProvider _time;
	private readonly ILogger<DailyReportReaderHostedService> _log;

	public DailyReportReaderHostedService(
		DailyReportReaderService reader,
		FiscalSettingsResolver resolver,
		SqlQuietWindowState quietWindow,
		TimeProvider time,
		ILogger<DailyReportReaderHostedService> log)
	{
		_reader = reader;
		_resolver = resolver;
		_quietWindow = quietWindow;
		_time = time;
		_log = log;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try
		{
			await Task.Delay(StartDelay, _time, stoppingToken);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		// Pierwszy przebieg też w pętli, nie osobno: inaczej błąd pierwszego wywołania
		// ubiłby cały serwis zamiast go odłożyć.
		string? lastPrinter = null;
		// MinValue makes the first eligible pass sync immediately.
		DateTimeOffset nextSync = DateTimeOffset.MinValue;

		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				FiscalUserSettings settings = _resolver.GetFiscalUserSettings();
				PrinterConnectionDetails? printer = settings.PrinterConnectionDetails;

				if (printer?.PrinterConnector != null && !string.IsNullOrEmpty(settings.LicenseKey) && !_quietWindow.IsActive)
				{
					// Any change of protocol, connection type, address, port or serial port counts
					// as a new printer and triggers an immediate sync regardless of nextSync.
					string key = $"{printer.PrinterProtocol}|{printer.ConnectionType}|{printer.IpAddress}|{printer.IpPort}|{printer.SerialPort}";
					DateTimeOffset now = _time.GetUtcNow();

					// Drukarka od nowa → zaciągnij natychmiast; poza tym raz na dobę, a po błędzie szybciej.
					if (key != lastPrinter || now >= nextSync)
					{
						DailyReportSyncResult sync = await _reader.SyncCurrentPrinterAsync(olderReports: false, ct: stoppingToken);
						lastPrinter = key;
						// An error reported in the result retries after an hour, but an exception
						// thrown here skips these assignments, so the next five-minute check tries
						// again.
						nextSync = now + (sync.Error == null ? SyncEvery : RetryAfterError);
					}
				}
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
			{
				break;
			}
			catch (Exception ex)
			{
				// Łapiemy każdy wyjątek, żeby jeden nieudany przebieg nie ubijał
				// serwisu do restartu aplikacji.
				_log.LogWarning("Dociąganie raportów dobowych: {Reason}", ex.Message);
			}

			try
			{
				await Task.Delay(CheckEvery, _time, stoppingToken);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}
}
