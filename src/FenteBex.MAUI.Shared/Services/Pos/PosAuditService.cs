/*
 * Records cashier actions in an audit table and reads them back. LogAsync first writes the event
 * to the application log and then inserts a PosAuditLog row with trimmed text fields. It catches
 * database update and invalid-operation failures, logs them as warnings and lets the caller
 * continue. ListAsync returns one time window, optionally for one user, newest first. Each call
 * opens and disposes its own context from the factory, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.Data;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Ślad operacyjny kasy: kto, kiedy i czego dokonał. Zdarzenia trafiają do <see cref="PosAuditLog"/>.
/// Błędy zapisu dziennika nie przerywają sprzedaży — są logowane i operacja idzie dalej.
/// </summary>
[LogSource("Kasa")]
public sealed class PosAuditService(IDbContextFactory<ApplicationDbContext> dbFactory, TimeProvider time,
    ILogger<PosAuditService> log)
{
    public async Task LogAsync(string action, PosUserInfo? user, string? details = null, string? receiptId = null,
        CancellationToken ct = default)
    {
        // This runs before the try, so the event reaches the application log even when the
        // database insert fails.
        log.LogInformation("Kasa|Dziennik: {Action} — {User} ({UserId}) {Details} {ReceiptId}",
            action, user?.Name, user?.Id, details, receiptId);
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // A null user leaves UserId and UserName null. A 45-character action is stored as its
            // first 40 characters.
            db.PosAuditLog.Add(new PosAuditLog
            {
                At = time.GetUtcNow().UtcDateTime,
                UserId = user?.Id,
                UserName = user?.Name,
                Action = Cut(action, 40),
                Details = Cut(details, 2000),
                ReceiptId = Cut(receiptId, 50)
            });
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
            // Only these two exception types are caught here; cancellation and any other exception
            // still reach the caller.
            log.LogWarning(ex, "Kasa|Nie zapisano zdarzenia {Action} w dzienniku kasy", action);
        }
    }

    /// <summary>Zdarzenia z przedziału czasu, nowsze najpierw; opcjonalnie zawężone do jednego kasjera.</summary>
    public async Task<List<PosAuditLog>> ListAsync(DateTime fromUtc, DateTime toUtc, int? userId, int take,
        CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The window is half-open, so adjacent windows such as 00:00–24:00 and 24:00–48:00 never
        // count the same event twice.
        var q = db.PosAuditLog.AsNoTracking().Where(x => x.At >= fromUtc && x.At < toUtc);
        if (userId is { } uid) q = q.Where(x => x.UserId == uid);
        // Id breaks ties between events with the same timestamp, so the order stays stable before
        // Take cuts the list.
        return await q.OrderByDescending(x => x.At).ThenByDescending(x => x.Id).Take(take).ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Null or short strings come back unchanged; Cut("abcdef", 4) returns "abcd".
    /// </summary>
    private static string? Cut(string? s, int max) => s is null || s.Length <= max ? s : s[..max];
}
