using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Co minutę ponawia to, co przy linku do e-paragonu się nie udało: zapis pliku linku na serwerze,
/// wpis linku do zamówienia w sklepie i mail czekający na link.
/// </summary>
public sealed class EReceiptLinkRetryService(
	IDbContextFactory<ApplicationDbContext> dbFactory,
	EReceiptLinkService links,
	EReceiptLinkOmsWriter omsWriter,
	IEReceiptLinkDeferredMail deferredMail,
	SqlQuietWindowState quietWindow,
	DatabaseStartupState dbState,
	TimeProvider time,
	ILogger<EReceiptLinkRetryService> log) : BackgroundService
{
	internal const int PerRun = 20;

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try { await dbState.WaitAsync(stoppingToken); }
		catch (OperationCanceledException) { return; }

		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				if (!quietWindow.IsActive)
					await RunOnceAsync(stoppingToken);
			}
			catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
			{
				log.LogWarning(ex, "Ponowienia linków do e-paragonów przerwane — ponowię za minutę.");
			}

			try { await Task.Delay(TimeSpan.FromMinutes(1), time, stoppingToken); }
			catch (OperationCanceledException) { break; }
		}
	}

	internal async Task RunOnceAsync(CancellationToken ct)
	{
		var now = time.GetUtcNow().UtcDateTime;
		List<string> uploads, omsWrites, mails;
		// This context only reads, and it is closed before the retries run.
		await using (var db = await dbFactory.CreateDbContextAsync(ct))
		{
			// Uploads and shop writes are queued independently, each oldest-due first and capped
			// at PerRun.
			uploads = await db.Receipts.AsNoTracking()
				.Where(r => r.LinkNextRetryAt != null && r.LinkNextRetryAt <= now)
				.OrderBy(r => r.LinkNextRetryAt).Select(r => r.ReceiptId).Take(PerRun).ToListAsync(ct);
			omsWrites = await db.Receipts.AsNoTracking()
				.Where(r => r.LinkOmsNextRetryAt != null && r.LinkOmsNextRetryAt <= now)
				.OrderBy(r => r.LinkOmsNextRetryAt).Select(r => r.ReceiptId).Take(PerRun).ToListAsync(ct);
		}

		foreach (var id in uploads)
			await links.RetryUploadAsync(id, ct);

		foreach (var id in omsWrites)
			await omsWriter.WriteAsync(id, ct);

		// maile czekające na link: link gotowy — wysyłamy; ponowienia się skończyły — wysyłamy bez linku
		await using (var db = await dbFactory.CreateDbContextAsync(ct))
		{
			// This is queried after the retries, so a link uploaded in this run already releases
			// its mail.
			mails = await db.Receipts.AsNoTracking()
				.Where(r => r.LinkMailWaiting && (r.LinkUploadedAt != null || r.LinkNextRetryAt == null))
				.Select(r => r.ReceiptId).Take(PerRun).ToListAsync(ct);
		}

		foreach (var id in mails)
		{
			await using var db = await dbFactory.CreateDbContextAsync(ct);
			var receipt = await db.Receipts.FirstAsync(r => r.ReceiptId == id, ct);
			// The flag is cleared and saved before sending, and a failed send is only logged, so
			// each mail is attempted at most once.
			receipt.LinkMailWaiting = false;
			await db.SaveChangesAsync(ct);
			// Without a printer response the mail is dropped, not retried.
			if (string.IsNullOrEmpty(receipt.PrinterEreceiptResponse))
				continue;
			try
			{
				await deferredMail.SendAsync(id, receipt.PrinterEreceiptResponse, links.GetLink(receipt)!, ct);
			}
			catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
			{
				log.LogError(ex, "{Order}|Odłożony mail z e-paragonem nie został wysłany.", receipt.OrderNumber);
			}
		}
	}
}
