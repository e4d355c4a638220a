/*
 * Waits two minutes after start, then shrinks the receipt database once every 24 hours. A failed
 * shrink is logged and retried on the next cycle, and cancellation during either delay stops the
 * service.
 */
using FenteBex.MAUI.Shared.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.BackgroundServices;

/// <summary>
/// Cykliczny shrink bazy paragonów.
/// </summary>
internal sealed class DbShrinkHostedService(
	DbMaintenanceService maint,
	ILogger<DbShrinkHostedService> log) : BackgroundService
{
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); }
		catch (TaskCanceledException) { return; } // stoppingToken wystrzelił w trakcie Delay

		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				// A cancellation thrown from inside the shrink is caught below and logged as an
				// error. The following delay then sees the cancelled token and leaves the loop.
				await maint.ShrinkReceiptsAsync(stoppingToken);
			}
			catch (Exception ex)
			{
				log.LogError(ex, "Okresowy shrink bazy paragonów nie powiódł się: {Message}", ex.Message);
			}

			try { await Task.Delay(TimeSpan.FromHours(24), stoppingToken); }
			catch (TaskCanceledException) { break; } // stoppingToken wystrzelił między wywołaniami
		}
	}
}
