using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.BackgroundServices;

/// <summary>Co minutę ponawia wgranie e-paragonów do Apilo, których wgranie się nie udało.</summary>
internal sealed class ApiloFileRetryService(
	DatabaseTools db,
	FiscalSettingsResolver settingsResolver,
	ApiServiceFactory omsFactory,
	IEReceiptPdfSource pdfSource,
	SqlQuietWindowState quietWindow,
	DatabaseStartupState dbState,
	TimeProvider time,
	ILogger<ApiloFileRetryService> log) : BackgroundService
{
	internal const int PerRun = 10;

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// Nothing runs before the database is ready; shutdown during the wait ends the service
		// without error.
		try { await dbState.WaitAsync(stoppingToken); }
		catch (OperationCanceledException) { return; }

		while (!stoppingToken.IsCancellationRequested)
		{
			// Failures other than shutdown cancellation are logged, and the run is tried again a
			// minute later.
			try
			{
				if (!quietWindow.IsActive)
					await RunOnceAsync(stoppingToken);
			}
			catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
			{
				log.LogWarning(ex, "Ponowienie wgrania e-paragonów do Apilo przerwane — ponowię za minutę.");
			}

			try { await Task.Delay(TimeSpan.FromMinutes(1), time, stoppingToken); }
			catch (OperationCanceledException) { break; }
		}
	}

	internal async Task RunOnceAsync(CancellationToken ct)
	{
		// At most PerRun receipts that are due by now are handled per minute.
		var due = await db.GetDueApiloFileRetries(time.GetUtcNow().UtcDateTime, PerRun, ct);
		if (due.Count == 0) return;

		var settings = settingsResolver.GetFiscalUserSettings();
		// Outside Apilo mode oms is null, so every due entry is cleared without an upload.
		var oms = settings.ApplicationType == ApplicationType.Apilo ? omsFactory.GetApiService(ApplicationType.Apilo) : null;
		foreach (var receipt in due)
		{
			if (oms is not IOmsOrderDocumentApi documents || string.IsNullOrEmpty(receipt.PrinterEreceiptResponse))
			{
				// nie ma już dokąd ani czego wgrać
				await db.ClearApiloFileRetry(receipt.ReceiptId, ct);
				continue;
			}

			// Only the first built PDF is uploaded.
			var (pdf, _) = pdfSource.BuildPdfs(receipt.PrinterEreceiptResponse);
			await ApiloReceiptDelivery.DeliverAsync(oms, documents, settings, receipt, pdf, false, db, time, log, ct);
		}
	}
}
