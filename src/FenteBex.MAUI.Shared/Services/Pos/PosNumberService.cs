/*
 * Hands out consecutive numbers such as K000001 from one counter row with Id 1. NextAsync raises
 * the counter inside a transaction, reads the new value back and formats it, and it inserts the
 * row starting at 1 when the row is missing.
 */
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace FenteBex.MAUI.Shared.Services.Pos;

// Kolejny numer K000001: atomowy UPDATE licznika w jednej transakcji.
public sealed class PosNumberService
{
    public const string Prefix = "K";

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;

    public PosNumberService(IDbContextFactory<ApplicationDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>
    /// D6 pads to at least six digits: 42 gives "K000042", and 1234567 gives "K1234567" with
    /// nothing cut off.
    /// </summary>
    public static string Format(int number) => string.Concat(Prefix, number.ToString("D6", CultureInfo.InvariantCulture));

    // Nowy kontekst przy każdej próbie; DbUpdateException ponawiany do 3 prób.
    public async Task<string> NextAsync(CancellationToken ct)
    {
        const int attempts = 3;
        // On attempts 0 and 1 a DbUpdateException is swallowed and the loop runs again; on the
        // third the filter is false and the exception propagates. Other exceptions propagate at
        // once.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // A fresh context per attempt keeps a failed insert from carrying into the retry.
                await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
                await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
                int n;
                // ExecuteUpdateAsync returns the affected row count, so 0 means the counter row
                // does not exist yet.
                n = await db.PosNumberSequences
                    .Where(x => x.Id == 1)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.LastNumber, x => x.LastNumber + 1), ct).ConfigureAwait(false);
                // Brak wiersza licznika – zakładamy go, pierwszy numer to 1.
                if (n == 0)
                {
                    // If a concurrent call inserts this row first, the save fails with
                    // DbUpdateException and the retry takes the update path.
                    db.PosNumberSequences.Add(new PosNumberSequence { Id = 1, LastNumber = 1 });
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                    n = 1;
                }
                else
                {
                    n = await db.PosNumberSequences
                        .Where(x => x.Id == 1)
                        .Select(x => x.LastNumber)
                        .SingleAsync(ct).ConfigureAwait(false);
                }
                await tx.CommitAsync(ct).ConfigureAwait(false);
                return Format(n);
            }
            catch (DbUpdateException) when (attempt < attempts - 1)
            {
            }
        }
    }
}
