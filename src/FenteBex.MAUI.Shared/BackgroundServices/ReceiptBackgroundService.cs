using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.BackgroundServices;

/// <summary>
/// Główna pętla paragonów: co <c>GetReceiptsIntervalInSecconds</c> pobiera z platformy sprzedażowej
/// (albo z ERP) paragony do druku, wystawia je przez <see cref="ReceiptIssuingService"/> i odsyła wynik.
/// </summary>
[LogSource("Paragony")]
internal sealed class ReceiptBackgroundService(
	FiscalSettingsResolver settingsResolver,
	DatabaseTools db,
	ApiServiceFactory omsFactory,
	ErpApiFactory erpFactory,
	ReceiptIssuingService issuing,
	FiscalLicenseMode license,
	DailyReportPauseEvaluator pause,
	SqlQuietWindowState quietWindow,
	ApplicationLockService appLock,
	FiscalHealthTracker health,
	PendingOmsReceiptMarks pendingMarks,
	ErpBaseReceiptMarker erpBaseMarker,
	DatabaseStartupState dbState,
	TimeProvider time,
	ILogger<ReceiptBackgroundService> log) : BackgroundService
{
	/// <summary>Po tym czasie paragon o nieznanym wyniku oznaczenia jest sprawdzany ponownie.</summary>
	internal static readonly TimeSpan OutcomeUnknownRecheck = TimeSpan.FromMinutes(1);

	/// <summary>Ile zaległych oznaczeń o nieznanym wyniku sprawdzamy w jednym obiegu.</summary>
	internal const int OutcomeUnknownPerCycle = 10;

	/// <summary>
	/// MinValue lets the first successful cycle run cleanup at once.
	/// </summary>
	private DateTime _lastCleanup = DateTime.MinValue;

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try { await dbState.WaitAsync(stoppingToken); }
		catch (OperationCanceledException) { return; }

		while (!stoppingToken.IsCancellationRequested)
		{
			// This is the fallback when reading settings throws; Math.Max below turns 0 or a
			// negative value into 1 second.
			var interval = 3;
			try
			{
				var settings = settingsResolver.GetFiscalUserSettings();
				interval = settings.GetReceiptsIntervalInSecconds;
				await RunCycleAsync(settings, stoppingToken);
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
			catch (Exception ex)
			{
				// Only thrown exceptions mark the cycle failed; skipped cycles leave health as it
				// was.
				health.CycleFailed(ex.Message);
				log.LogError(ex, "Błąd pobierania paragonów: {Message}", ex.Message);
			}

			try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, interval)), time, stoppingToken); }
			catch (OperationCanceledException) { break; }
		}
	}

	/// <summary>Jeden obieg: warunki (fiskalizacja włączona, licencja, pauza, okno ciszy, blokada), potem pobranie i druk.</summary>
	internal async Task RunCycleAsync(FiscalUserSettings settings, CancellationToken ct)
	{
		if (!settings.StartFiscalization)
			return;

		if (!license.CanFiscalize)
		{
			log.LogDebug("Paragony nie są pobierane: {Reason}", license.DenyReason);
			return;
		}

		if (appLock.IsLocked || quietWindow.IsActive)
			return;

		if (await pause.GetCurrentAsync(settings, ct) is not null)
			return;

		await PullAsync(settings, issuing.IssueAsync, ct);
		// The cycle is marked healthy only after a full pull; cleanup runs afterwards, and if it
		// throws the cycle is reported as failed.
		health.CycleSucceeded();

		await CleanupAsync(settings);
	}

	/// <summary>
	/// Pobranie, druk i oznaczenie — to, co obieg robi po sprawdzeniu licencji i pozostałych warunków.
	/// </summary>
	internal async Task PullAsync(FiscalUserSettings settings,
		Func<Receipt, ReceiptIssueOptions, CancellationToken, Task<ReceiptIssueResult>> issue, CancellationToken ct)
	{
		var fromErp = settings.ErpProvider != ErpProviderType.None;
		IErpAPI? erp = fromErp ? erpFactory.GetApiService(settings.ErpProvider) : null;
		// OMS is null only for ERP without BaseLinker; with BaseLinker both ERP and OMS are used.
		IOmsAPI? oms = fromErp && !ErpBaseReceiptMarker.IsErpWithBaselinker(settings)
			? null
			: omsFactory.GetApiService(settings.ApplicationType);

		if (fromErp && erp is null)
			throw new InvalidOperationException($"Brak obsługi programu magazynowego {settings.ErpProvider}.");

		// Earlier marks are settled before the skip set is built, so a mark that fails again lands
		// in the outcome-unknown queue and is skipped below.
		await MarkPendingAsync(oms, erp, ct);

		// paragony, których wynik jeszcze się wyjaśnia — nie wolno ich pobrać i wydrukować drugi raz
		var skip = new HashSet<string>(StringComparer.Ordinal);
		// The set is passed to the source and checked again per receipt, so an id is skipped even
		// if the source returns it. A null list counts as empty.
		skip.UnionWith(await db.GetOutcomeUnknownMarkPendingIds(ct));
		skip.UnionWith(await db.GetElzabDeliveryPendingIds(ct));
		skip.UnionWith(pendingMarks.Ids);

		var receipts = fromErp
			? await erp!.GetReceipts(skip, ct)
			: await oms!.GetOMSRecepits(settings.SeriesId, skip, ct);

		foreach (var receipt in receipts ?? [])
		{
			ct.ThrowIfCancellationRequested();
			if (receipt is null || skip.Contains(receipt.ReceiptId))
				continue;

			var result = await issue(receipt, new ReceiptIssueOptions(EnsureEReceiptListener: true, LogPrefix: fromErp ? "ERP" : "OMS"), ct);
			await HandleResultAsync(settings, oms, erp, receipt, result, ct);

			// licencja, blokada albo okno ciszy — kolejne paragony tego obiegu też nie przejdą
			if (result.Status == ReceiptIssueStatus.Rejected
				&& result.RejectReason is ReceiptRejectReason.License or ReceiptRejectReason.AppLocked or ReceiptRejectReason.QuietWindow)
				break;
		}

		// This needs an OMS that also takes receipt files.
		if (oms is not null && ErpBaseReceiptMarker.IsEnabled(settings) && oms is IOmsReceiptFileApi files)
			await erpBaseMarker.ProcessDueAsync(settings, oms, files, ct);
	}

	private async Task HandleResultAsync(FiscalUserSettings settings, IOmsAPI? oms, IErpAPI? erp,
		Receipt receipt, ReceiptIssueResult result, CancellationToken ct)
	{
		var id = receipt.ReceiptId;
		// Marking timestamps use local time; retry schedules use UTC.
		var now = time.GetLocalNow().DateTime;

		switch (result.Status)
		{
			case ReceiptIssueStatus.Printed:
			case ReceiptIssueStatus.AlreadyIssued:
				if (string.IsNullOrEmpty(result.FiscalNumber))
				{
					// wydrukowany, ale bez numeru — numer przyniesie e-paragon
					await db.SetOutcomeUnknownMarkPending(id, time.GetUtcNow().UtcDateTime + OutcomeUnknownRecheck, erp is not null, ct);
					return;
				}
				await MarkPrintedAsync(settings, oms, erp, receipt, result.FiscalNumber,
					result.Status == ReceiptIssueStatus.Printed, result.ElzabEReceiptPending, ct);
				return;

			case ReceiptIssueStatus.Unknown:
				// nie wiadomo, czy paragon wyszedł — nie drukujemy ponownie, czekamy na e-paragon
				log.LogWarning("{Order}|Nie wiadomo, czy paragon {ReceiptId} został wystawiony — wstrzymuję oznaczenie do wyjaśnienia.", receipt.OrderNumber, id);
				await db.SetOutcomeUnknownMarkPending(id, time.GetUtcNow().UtcDateTime + OutcomeUnknownRecheck, erp is not null, ct);
				return;

			case ReceiptIssueStatus.Failed:
			case ReceiptIssueStatus.SameOrderReceipt:
			// Only an invalid-data rejection is marked as an error; other rejections fall to
			// default and are left unmarked.
			case ReceiptIssueStatus.Rejected when result.RejectReason == ReceiptRejectReason.InvalidData:
				log.LogError("{Order}|Paragon {ReceiptId} nie został wystawiony: {Message}", receipt.OrderNumber, id, result.Message);
				await MarkErrorAsync(settings, oms, erp, receipt, result.Message ?? "", now, ct);
				return;

			default:
				// NotPrintedRetry, InProgress, ElzabPending, odrzucenie — paragon wróci w kolejnym obiegu
				return;
		}
	}

	private async Task MarkPrintedAsync(FiscalUserSettings settings, IOmsAPI? oms, IErpAPI? erp,
		Receipt receipt, string fiscalNumber, bool justPrinted, bool elzabEReceiptPending, CancellationToken ct)
	{
		var id = receipt.ReceiptId;
		var now = time.GetLocalNow().DateTime;
		try
		{
			if (erp is not null)
			{
				// With ERP, the receipt is marked there, and the OMS mark is only scheduled, with
				// a due time, when the base marker is enabled.
				await erp.SetReceipt(id, fiscalNumber, now, false, ct);
				// e-paragon ELZAB w drodze: oznaczenie czeka, aż ElzabJwsRetryService je zwolni
				if (oms is not null && ErpBaseReceiptMarker.IsEnabled(settings))
					await db.SetOmsMarkDue(id, elzabEReceiptPending ? ErpBaseReceiptMarker.AwaitingElzabDelivery
						: ErpBaseReceiptMarker.DueAfterFiscalization(settings, receipt, !receipt.BypassEParagon, time.GetUtcNow().UtcDateTime), ct);
				return;
			}

			// BaseLinker bez ERP: oznaczenie czeka na e-paragon, który odbiór wgra do zamówienia
			if (justPrinted && !receipt.BypassEParagon && !receipt.EmailDelivery
				&& BaselinkerReceiptFileUploader.IsEnabled(settings))
			{
				pendingMarks.Add(id, fiscalNumber);
				return;
			}

			// „Nie zmieniaj numeru w OMS” — paragon oznaczamy jako wydrukowany bez numeru
			await oms!.SetOMSReceipt(id, settings.DontUpdateNumberInOms ? "" : fiscalNumber, now, false, ct);
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			// paragon jest wydrukowany — oznaczenie ponowimy, paragonu nie drukujemy drugi raz
			log.LogError(ex, "{Order}|Paragon {ReceiptId} (nr {Number}) wydrukowany, ale nie mogę go oznaczyć: {Message}",
				receipt.OrderNumber, id, fiscalNumber, ex.Message);
			// The receipt is queued as outcome unknown, so the skip set keeps it from being
			// printed again while MarkPendingAsync retries the mark.
			await db.SetOutcomeUnknownMarkPending(id, time.GetUtcNow().UtcDateTime + OutcomeUnknownRecheck, erp is not null, ct);
		}
	}

	private async Task MarkErrorAsync(FiscalUserSettings settings, IOmsAPI? oms, IErpAPI? erp,
		Receipt receipt, string message, DateTime now, CancellationToken ct)
	{
		try
		{
			if (erp is not null)
			{
				await erp.SetReceipt(receipt.ReceiptId, "", now, true, ct);
				return;
			}

			await oms!.SetOMSReceipt(receipt.ReceiptId, "", now, true, ct);
			// A value of zero or less disables the status change or the text field; the ERP path
			// does neither.
			if (settings.ErrorStatus > 0)
				await oms.ChangeOrderStatus(receipt.OrderNumber, settings.ErrorStatus, ct);
			if (settings.ErrorTextFieldId > 0)
				await oms.SetOrderCustomTextField(receipt.OrderNumber, settings.ErrorTextFieldId, message, ct);
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			// The failure is only logged; nothing here queues the error mark for retry.
			log.LogError(ex, "{Order}|Nie mogę oznaczyć błędu paragonu {ReceiptId}: {Message}", receipt.OrderNumber, receipt.ReceiptId, ex.Message);
		}
	}

	/// <summary>
	/// Zaległe oznaczenia: BaseLinker, do którego e-paragon nie dotarł w karencji, oraz paragony
	/// o nieznanym wyniku — oznaczane dopiero, gdy znamy numer paragonu.
	/// </summary>
	private async Task MarkPendingAsync(IOmsAPI? oms, IErpAPI? erp, CancellationToken ct)
	{
		// TakeExpired removes the entries, so a failed mark moves to the database queue instead.
		foreach (var (id, number) in pendingMarks.TakeExpired())
		{
			try
			{
				await oms!.SetOMSReceipt(id, number, time.GetLocalNow().DateTime, false, ct);
			}
			catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
			{
				log.LogError(ex, "Nie mogę oznaczyć paragonu {ReceiptId} (nr {Number}): {Message}", id, number, ex.Message);
				// The flag is false because pending marks are added only on the path without ERP.
				await db.SetOutcomeUnknownMarkPending(id, time.GetUtcNow().UtcDateTime + OutcomeUnknownRecheck, false, ct);
			}
		}

		var due = await db.GetDueOutcomeUnknownMarks(time.GetUtcNow().UtcDateTime, OutcomeUnknownPerCycle, ct);
		foreach (var id in due)
		{
			// The locally stored number is used first; otherwise only an AlreadyIssued recheck
			// supplies one.
			var number = await db.GetPrinterReceiptNumber(id);
			if (string.IsNullOrEmpty(number))
			{
				var recheck = await issuing.RecheckAsync(id, ct);
				number = recheck.Status == ReceiptIssueStatus.AlreadyIssued ? recheck.FiscalNumber : null;
			}

			if (string.IsNullOrEmpty(number))
			{
				// With no number yet, the mark is tried again a minute later, with no limit on
				// attempts.
				await db.PostponeOutcomeUnknownMark(id, time.GetUtcNow().UtcDateTime + OutcomeUnknownRecheck, ct);
				continue;
			}

			try
			{
				var now = time.GetLocalNow().DateTime;
				if (erp is not null)
					await erp.SetReceipt(id, number, now, false, ct);
				else
					await oms!.SetOMSReceipt(id, number, now, false, ct);
				// The mark is cleared only after it succeeded.
				await db.ClearOutcomeUnknownMark(id, ct);
				log.LogInformation("Paragon {ReceiptId} ({FullNr}) oznaczony jako wydrukowany, numer {Number}.",
					id, await db.GetStoredReceiptFullNr(id), number);
			}
			catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
			{
				log.LogWarning(ex, "Nie mogę oznaczyć paragonu {ReceiptId}: {Message}", id, ex.Message);
				await db.PostponeOutcomeUnknownMark(id, time.GetUtcNow().UtcDateTime + OutcomeUnknownRecheck, ct);
			}
		}
	}

	/// <summary>Raz na dobę usuwa paragony starsze niż <c>StoreInDatabaseForDays</c> (0 — bez usuwania).</summary>
	private async Task CleanupAsync(FiscalUserSettings settings)
	{
		var now = time.GetLocalNow().DateTime;
		// A value of 0 or less disables cleanup; otherwise it runs at most once per 24 hours, e.g.
		// 30 keeps the receipts of the last 30 days.
		if (settings.StoreInDatabaseForDays <= 0 || now - _lastCleanup < TimeSpan.FromDays(1))
			return;
		// The time is set before deleting, so a failed delete waits a day for its next try.
		_lastCleanup = now;
		await db.DeleteReceiptsOlderThan(now.AddDays(-settings.StoreInDatabaseForDays));
	}
}
