/*
 * Runs a loop that, after a 15-second start delay and then about once a minute, decides whether
 * the printer's daily fiscal report is due, prints it and records the outcome. Nothing happens
 * while the SQL quiet window is active, when the report is disabled, or when no report days are
 * set. In catch-up mode the report goes out once after the last scheduled occurrence. Otherwise it
 * goes out only on a listed weekday, within two minutes after the set time, and only if it was not
 * already printed today. When configured, the printer totalizers are read first so an empty day
 * can be recorded as skipped. The reader service takes a pointer before printing and confirms the
 * report afterwards, and each outcome is written to history through DatabaseTools.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using FenteBex.Printers.Interfaces;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenteBex.Printers.Printers;

namespace FenteBex.MAUI.Shared.BackgroundServices;

[LogSource("Raport dobowy")]
internal class DailyReportBackgroundService(
    ILogger<DailyReportBackgroundService> log,
    FiscalSettingsResolver fiscalSettingsResolver,
    ILogger<PrinterConnector> printerLogger,
    DatabaseTools databaseTools,
    SqlQuietWindowState quietWindow,
    DailyReportReaderService reader) : BackgroundService
{
	private readonly ILogger<DailyReportBackgroundService> _log = log;
	private readonly FiscalSettingsResolver _fiscalSettingsResolver = fiscalSettingsResolver;
	private readonly ILogger<PrinterConnector> _printerLogger = printerLogger;
	private readonly DatabaseTools _databaseTools = databaseTools;
	private readonly SqlQuietWindowState _quietWindow = quietWindow;
	private readonly DailyReportReaderService _reader = reader;

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		_log.LogInformation("DailyReportBackgroundService uruchomiony.");

		// Krótkie opóźnienie na start aplikacji
		await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken).ConfigureAwait(false);

		// A failed check is logged and the loop carries on; cancellation thrown by either delay
		// ends ExecuteAsync instead.
		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				await CheckAndPrintDailyReport(stoppingToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				_log.LogError(ex, "Błąd w DailyReportBackgroundService: {Message}", ex.Message);
			}

			await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// The checks run cheapest first: the quiet window and settings are read before any database
	/// query, and the database is queried before the printer is touched.
	/// </summary>
	internal async Task CheckAndPrintDailyReport(CancellationToken stoppingToken)
	{
		if (_quietWindow.IsActive)
			return;

		FiscalUserSettings fiscalSettings = _fiscalSettingsResolver.GetFiscalUserSettings();

		if (!fiscalSettings.DailyReportEnabled)
			return;

		if (fiscalSettings.DailyReportDays == null || fiscalSettings.DailyReportDays.Count == 0)
			return;

		// Local time is used, so both the weekday test and the time-of-day window follow the
		// machine's clock and time zone.
		DateTime now = DateTime.Now;

		if (fiscalSettings.DailyReportPrintIfMissed)
		{
			// Tryb "drukuj gdy zaległy": dzisiejszy harmonogram nie wymaga już "tego dokładnie dnia" -
			// pilnujemy po prostu, żeby od ostatniego zaplanowanego wystąpienia raport poszedł co najwyżej raz.
			DateTime? lastOccurrence = fiscalSettings.GetLastScheduledDailyReportOccurrence(now);
			// With no previous scheduled occurrence returned, nothing is due yet.
			if (lastOccurrence == null)
				return;

			bool missedAlreadyPrinted = await _databaseTools.WasDailyReportPrintedSince(lastOccurrence.Value).ConfigureAwait(false);
			if (missedAlreadyPrinted)
				return;
		}
		else
		{
			if (!fiscalSettings.DailyReportDays.Contains(now.DayOfWeek))
				return;

			bool alreadyPrintedToday = await _databaseTools.WasDailyReportPrintedToday().ConfigureAwait(false);
			if (alreadyPrintedToday)
				return;

			// Sprawdź czy aktualny czas jest w obrębie 2 minut od zaplanowanego czasu
			TimeSpan timeDifference = now.TimeOfDay - fiscalSettings.DailyReportTime;
			if (timeDifference < TimeSpan.Zero || timeDifference > TimeSpan.FromMinutes(2))
				return;
		}

		_log.LogInformation("Rozpoczynam automatyczne drukowanie raportu dobowego...");

		// The serial number is read outside the try so that every catch can record it in history.
		string printerSerialNumber = fiscalSettings.PrinterConnectionDetails.SerialNumber;
		try
		{
			// The connector must be set before PrinterConnector is used for the totalizer read and
			// for printing below.
			fiscalSettings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
			// These defaults mean the report still prints whenever the totalizer check is off or
			// could not be done.
			bool sprawdzonoTotalizery = false;
			bool totalizeryPuste = false;
			int totalizerReceiptCount = 0;
			int totalizerInvoiceCount = 0;

			if (fiscalSettings.DailyReportOnlyIfDocumentsFiscalized)
			{
				// Only NotImplementedException is tolerated here; any other error from the
				// totalizer read reaches the outer catch and is recorded as a failure.
				try
				{
					TotalizerStatus totalizerStatus = await fiscalSettings.PrinterConnectionDetails.PrinterConnector.GetTotalizerStatus().ConfigureAwait(false);
					sprawdzonoTotalizery = true;
					totalizeryPuste = totalizerStatus.AreTotalizersEmpty;
					totalizerReceiptCount = totalizerStatus.ReceiptCount;
					totalizerInvoiceCount = totalizerStatus.InvoiceCount;
				}
				catch (NotImplementedException)
				{
					// Nie wiemy czy totalizery są puste - nie blokujemy drukowania.
					_log.LogWarning("Sprawdzanie totalizerów nie jest zaimplementowane dla tego protokołu drukarki. Drukuję raport dobowy bez sprawdzania.");
				}

				// The report is skipped only when the check actually ran and reported empty
				// totalizers.
				if (sprawdzonoTotalizery && totalizeryPuste)
				{
					_log.LogInformation("Raport dobowy pominięty - brak zafiskalizowanych dokumentów od ostatniego raportu (totalizery puste).");
					// A skip is stored with success true, so the already-printed checks treat
					// the day as done and it is not retried every minute.
					await _databaseTools.SaveDailyReportHistory(success: true, errorMessage: "Pominięty - totalizery puste", printerSerialNumber: printerSerialNumber).ConfigureAwait(false);
					return;
				}

				if (sprawdzonoTotalizery)
				{
					_log.LogInformation("Totalizery niepuste (paragony: {ReceiptCount}, faktury: {InvoiceCount}) - drukuję raport dobowy.", totalizerReceiptCount, totalizerInvoiceCount);
				}
			}

			// Czytnik raportów dobowych: pointer PRZED zdarzeniem, wynik PO.
			IPrinterConnector printer = fiscalSettings.PrinterConnectionDetails.PrinterConnector;
			// The pointer may be null. In that case an unconfirmed result below is not written as
			// a failure.
			DailyReportPointer? before = await _reader.TryGetPointerAsync(printer, stoppingToken).ConfigureAwait(false);

			await printer.PrintDailyReport().ConfigureAwait(false);
			// This success record is written right after the print command, before any
			// confirmation is read.
			await _databaseTools.SaveDailyReportHistory(success: true, errorMessage: null, printerSerialNumber: printerSerialNumber).ConfigureAwait(false);
			_log.LogInformation("Raport dobowy wydrukowany pomyślnie o {Time}", now.ToString("HH:mm:ss"));

			// The paperless flag from the connection details is passed so the reader can handle a
			// report printed without paper.
			DailyReportConfirmation result = await _reader.ReadAfterProgramReportAsync(
				printer, before, fiscalSettings.PrinterConnectionDetails.DailyReportPaperless, stoppingToken).ConfigureAwait(false);

			// Zapis "sukces" powyżej mówi "wysłaliśmy", nie "udało się".
			if (!result.Confirmed && before is not null)
				await _databaseTools.SaveDailyReportHistory(success: false, result.Message, printerSerialNumber).ConfigureAwait(false);
		}
		catch (DailyReportPaperRestoreException rex)
		{
			// Raport wykonany fiskalnie, ale nie udało się przywrócić wydruku - sekwencja wymaga sprawdzenia.
			await _databaseTools.SaveDailyReportHistory(success: true, errorMessage: null, printerSerialNumber: printerSerialNumber).ConfigureAwait(false);
			// This catch sits before the general one, so a paper-restore problem is recorded as a
			// success and only logged as an error.
			_log.LogError(rex, "Raport dobowy wykonany, ale przywrócenie wydruku wymaga sprawdzenia.");
		}
		catch (Exception ex)
		{
			// Any other failure is recorded with its message, including one from a history write
			// or the reader. If this write throws too, the error reaches the loop's catch in
			// ExecuteAsync and is logged there.
			await _databaseTools.SaveDailyReportHistory(success: false, errorMessage: ex.Message, printerSerialNumber: printerSerialNumber).ConfigureAwait(false);
			_log.LogError(ex, "Błąd podczas drukowania raportu dobowego: {Message}", ex.Message);
		}
	}
}
