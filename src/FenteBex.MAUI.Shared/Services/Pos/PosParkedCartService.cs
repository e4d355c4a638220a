/*
 * Keeps parked carts in the database so every cashier shares one queue they can reopen or delete.
 * ParkAsync stores the cart as JSON together with the amount to pay computed at that moment.
 * ListAsync turns the rows into summaries, oldest first, with a line count and a stale flag.
 * RestoreAsync and DeleteAsync first read the row, then remove it with a set-based delete; zero
 * deleted rows means another cashier took it first. Each successful park, restore and delete
 * writes an audit entry. Every call opens and disposes its own context from the factory.
 */
using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using MidaDex;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Odłożone rachunki (stoliki/wynos). Odłożony rachunek ląduje w bazie, więc każdy kasjer przy
/// kasie widzi tę samą kolejkę, wraca do niej i płaci. Linie i kwota zapisane są w chwili odłożenia.
/// </summary>
[LogSource("Kasa")]
public sealed class PosParkedCartService
{
    private IDbContextFactory<ApplicationDbContext> _dbFactory;
    private PosAuditService _audit;
    private TimeProvider _time;
    private Microsoft.Extensions.Logging.ILogger<PosParkedCartService> _log;
    public PosParkedCartService(IDbContextFactory<ApplicationDbContext> dbFactory, PosAuditService audit, TimeProvider time,
                                Microsoft.Extensions.Logging.ILogger<PosParkedCartService> log)
    {
        _dbFactory = dbFactory;
        _audit = audit;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Próg "odłożony = przeciągnięty" — tylko flaga w podsumowaniu, nigdy blokada.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(24);
    /// <summary>
    /// Cap for the stored label; longer labels are cut to 60 characters and trailing spaces are
    /// trimmed.
    /// </summary>
    public const int MaxNameLength = 60;

    /// <summary>
    /// Podpowiedzi jednym tapem (UI), nie lista w bazie.
    /// </summary>
    public static readonly IReadOnlyList<string> QuickNames = ["Stolik 1", "Stolik 2", "Stolik 3", "Stolik 4", "Stolik 5", "Stolik 6", "Stolik 7", "Stolik 8", "Stolik 9", "Stolik 10", "Na wynos"];

    public async Task<PosResult<PosParkedCartSummary>> ParkAsync(PosCart cart, string name, PosUserInfo user, CancellationToken ct)
    {
        // An empty cart is rejected before any database work.
        if (cart.Lines.Count == 0)
            return PosResult<PosParkedCartSummary>.Fail("Koszyk jest pusty — nie ma czego odłożyć.");

        var now = _time.GetUtcNow().UtcDateTime;
        // A blank name falls back to the local time, e.g. "Rachunek 14:05", while CreatedAt stays
        // in UTC; "  Stolik 3 " becomes "Stolik 3".
        var label = string.IsNullOrWhiteSpace(name) ? $"Rachunek {_time.GetLocalNow():HH:mm}" : name.Trim();
        if (label.Length > MaxNameLength)
            label = label[..MaxNameLength].TrimEnd();

        // Total is frozen here; listing and restoring read the stored value and never recompute
        // it.
        var totals = PosCartCalculator.Compute(cart);
        var row = new PosParkedCart
        {
            Name = label,
            CreatedAt = now,
            UserId = user?.Id,
            UserName = user?.Name,
            Json = JsonSerializer.Serialize(PosParkedCartData.From(cart), PosJsonContext.Default.PosParkedCartData),
            Total = totals.ToPay
        };

        // Id is only assigned by SaveChanges, so the returned summary reads row.Id after saving; a
        // freshly parked cart is never stale.
        await using (var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            db.PosParkedCarts.Add(row);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        await _audit.LogAsync("Odłożenie rachunku", user, $"{label}: {cart.Lines.Count} poz., {totals.ToPay:0.00} zł", null, ct).ConfigureAwait(false);
        return PosResult<PosParkedCartSummary>.Success(new PosParkedCartSummary(row.Id, label, now, user?.Name, row.Total, cart.Lines.Count, false));
    }

    public async Task<List<PosParkedCartSummary>> ListAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var rows = await db.PosParkedCarts.AsNoTracking().OrderBy(x => x.CreatedAt).ToListAsync(ct).ConfigureAwait(false);
        var now = _time.GetUtcNow().UtcDateTime;
        // A cart counts as stale only when its age is strictly over 24 hours, e.g. parked 25 hours
        // ago gives true and exactly 24 hours gives false.
        return rows.Select(r => new PosParkedCartSummary(r.Id, r.Name, r.CreatedAt, r.UserName, r.Total, CountLines(r.Json), now - r.CreatedAt > StaleAfter)).ToList();
    }

    public async Task<int> CountAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.PosParkedCarts.CountAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Otwarcie odłożonego rachunku: wpis znika z kolejki (gdy ktoś zdążył go zabrać wcześniej,
    /// wynik to null), a koszyk wraca przypisany do kasjera, który go otworzył.
    /// </summary>
    public async Task<PosCart> RestoreAsync(int id, PosUserInfo user, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The row is read first to keep its name, JSON and total for the audit text, because the
        // delete below returns only a count.
        var row = await db.PosParkedCarts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct).ConfigureAwait(false);
        if (row == null)
            return null;

        // The delete is the claim: when two cashiers open the same cart, only the one whose delete
        // removes the row continues, and the other gets null.
        if (await db.PosParkedCarts.Where(x => x.Id == id).ExecuteDeleteAsync(ct).ConfigureAwait(false) == 0)
            return null;

        PosParkedCartData data;
        try
        {
            data = JsonSerializer.Deserialize<PosParkedCartData>(row.Json, PosJsonContext.Default.PosParkedCartData);
        }
        catch (JsonException ex)
        {
            // stary/uszkodzony wpis — nie blokujemy ekranu kasy, kasjer może zacząć nowy rachunek
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_log, ex, "Kasa|Odłożony rachunek {Id} ({Name}) jest nieczytelny", id, row.Name);
            data = null;
        }
        // Because the row is already deleted, an unreadable or JSON null entry leaves the queue
        // and the caller gets null.
        if (data == null)
            return null;

        var cart = data.ToCart();
        // The restored cart belongs to the cashier who opened it; the person who parked it appears
        // only in the audit text.
        cart.CashierUserId = user?.Id;
        cart.CashierName = user?.Name;
        await _audit.LogAsync("Przywrócenie rachunku", user, $"{row.Name}: {cart.Lines.Count} poz., {row.Total:0.00} zł (odłożył {row.UserName ?? "—"})", null, ct).ConfigureAwait(false);
        return cart;
    }

    public async Task<bool> DeleteAsync(int id, PosUserInfo user, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.PosParkedCarts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct).ConfigureAwait(false);
        if (row == null)
            return false;

        // The same race as in RestoreAsync applies; the audit entry is written only when this call
        // actually removed the row.
        var deleted = await db.PosParkedCarts.Where(x => x.Id == id).ExecuteDeleteAsync(ct).ConfigureAwait(false) > 0;
        if (deleted)
            await _audit.LogAsync("Usunięcie odłożonego", user, $"{row.Name}: {row.Total:0.00} zł", null, ct).ConfigureAwait(false);
        return deleted;
    }

    private static int CountLines(string json)
    {
        try
        {
            // A row whose JSON deserializes to null, or fails to parse, counts as 0 lines, so one
            // bad row does not break the whole list.
            return JsonSerializer.Deserialize<PosParkedCartData>(json, PosJsonContext.Default.PosParkedCartData)?.Lines.Count ?? 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }
}
