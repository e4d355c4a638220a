/*
 * Runs card payments through an IPaymentTerminal, keyed by an idempotency key that the caller gets
 * from NewIdempotencyKey and reuses on retry. PayAsync first looks the key up and returns a
 * settled record without contacting the terminal. Otherwise it commits a Pending row, calls the
 * terminal, and then stores the result on that row through a second context. A terminal exception
 * other than cancellation is stored as status Unknown. AttachReceiptAsync later writes the receipt
 * id onto a payment, and ForReceiptAsync lists a receipt's payments.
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
/// Rozliczanie paragonu POS z płatnościami kartą przez zewnętrzny terminal.
/// Trzyma idempotency key per płatność i łączy wiele płatności z jednym paragonem.
/// </summary>
[LogSource("Kasa")]
public sealed class PosPaymentService(IDbContextFactory<ApplicationDbContext> dbFactory, IPaymentTerminal terminal,
    TimeProvider time, ILogger<PosPaymentService> log)
{
    public IPaymentTerminal Terminal => terminal;

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens.
    /// </summary>
    public static string NewIdempotencyKey() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Wykonuje płatność. Jeśli wpis z tym idempotency key już istnieje i nie czeka na wynik, zwraca
    /// istniejący wynik zamiast wołać terminal ponownie — reconnect nie powoduje podwójnego obciążenia.
    /// </summary>
    public async Task<PosPaymentRecord> PayAsync(string idempotencyKey, decimal amount,
        string method, string? kasaReceiptId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        // Zero or negative amounts are rejected before any row is written.
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "Kwota płatności musi być większa od zera.");

        var now = time.GetUtcNow().UtcDateTime;
        await using (var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            var existing = await db.PosPayments.AsNoTracking()
                .FirstOrDefaultAsync(p => p.IdempotencyKey == idempotencyKey, ct).ConfigureAwait(false);
            // Any status other than Pending ends the call. A Pending row left by an interrupted
            // attempt falls through, and the terminal is called again with the same key.
            if (existing != null && existing.Status != PaymentTerminalStatus.Pending)
                return existing; // już rozliczona — terminal nie jest wołany drugi raz

            // When a Pending row already exists, no new row is added, and its stored amount and
            // method are left as they were.
            if (existing == null)
            {
                db.PosPayments.Add(new PosPaymentRecord
                {
                    IdempotencyKey = idempotencyKey, KasaReceiptId = kasaReceiptId, Amount = amount,
                    Method = method, Status = PaymentTerminalStatus.Pending, Provider = terminal.Name,
                    CreatedAt = now, UpdatedAt = now
                });
                // The Pending row is committed and this first context is disposed before the
                // terminal is contacted.
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
        }

        PaymentResult result;
        // OperationCanceledException is not caught, so it propagates and the row stays Pending.
        // Any other exception becomes Unknown, which a later call with this key returns without
        // calling the terminal again.
        try
        {
            // The currency is always PLN.
            result = await terminal.StartAsync(
                new PaymentRequest(idempotencyKey, amount, "PLN", kasaReceiptId), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogError(ex, "Kasa|Płatność {Key}: terminal {Terminal} zgłosił błąd", idempotencyKey, terminal.Name);
            result = new PaymentResult(PaymentTerminalStatus.Unknown, null, null, null, ex.Message);
        }

        await using var db2 = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // FirstAsync expects the row, which exists because it was found or inserted above.
        var row = await db2.PosPayments.FirstAsync(p => p.IdempotencyKey == idempotencyKey, ct)
            .ConfigureAwait(false);
        row.Status = result.Status;
        // Terminal strings are trimmed to fixed lengths: 40, 30, 100 and 500 characters.
        row.AuthCode = Cut(result.AuthCode, 40);
        row.MaskedPan = Cut(result.MaskedPan, 30);
        row.ProviderTransactionId = Cut(result.ProviderTransactionId, 100);
        row.Message = Cut(result.Message, 500);
        row.UpdatedAt = time.GetUtcNow().UtcDateTime;
        await db2.SaveChangesAsync(ct).ConfigureAwait(false);

        log.LogInformation("Kasa|Płatność {Key}: {Method} {Amount} zł przez {Terminal} — {Status}",
            idempotencyKey, method, amount, terminal.Name, result.Status);
        // The row was loaded tracked, but its context is disposed when the method returns.
        return row;
    }

    /// <summary>Wiąże płatność z paragonem.</summary>
    public async Task AttachReceiptAsync(string idempotencyKey, string kasaReceiptId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // ExecuteUpdateAsync issues one UPDATE without loading the row. An unknown key changes
        // nothing, and an earlier receipt id is overwritten.
        await db.PosPayments.Where(p => p.IdempotencyKey == idempotencyKey)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.KasaReceiptId, kasaReceiptId), ct)
            .ConfigureAwait(false);
    }

    /// <summary>Płatności z danego paragonu w kolejności zapisu.</summary>
    public async Task<List<PosPaymentRecord>> ForReceiptAsync(string kasaReceiptId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Ordering by Id returns the payments in the order their rows were inserted.
        return await db.PosPayments.AsNoTracking()
            .Where(p => p.KasaReceiptId == kasaReceiptId).OrderBy(p => p.Id).ToListAsync(ct)
            .ConfigureAwait(false);
    }

    private static string? Cut(string? s, int max) => s is null || s.Length <= max ? s : s[..max];
}
