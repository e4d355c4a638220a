using System.Text.Json;
using FenteBex.Printers;
using FenteBex.Printers.Elzab;
using FenteBex.Printers.Models;
using FenteBex.Printers.Printers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

public sealed partial class ElzabJwsRetryService
{
    /// <summary>
    /// Jedna próba pobrania e-paragonu ELZAB z drukarki: JWS z pamięci drukarki, sprawdzenie kwoty,
    /// potem ten sam odbiór co dla e-paragonu z serwera. Po nieudanej próbie — kolejna za
    /// <see cref="Interval"/>, a po dobie (<see cref="GivesUp"/>) koniec prób i zgłoszenie błędu.
    /// <paramref name="force"/> (ręczne „pobierz teraz”) nie kończy prób.
    /// </summary>
    private async Task RetryAsync(FiscalUserSettings settings, string receiptId, CancellationToken ct, bool force = false)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var r = await db.Receipts.Include(x => x.Products).SingleOrDefaultAsync(x => x.ReceiptId == receiptId, ct);
        if (r is null || r.ElzabJwsSkippedAt != null || r.ElzabReceiptNo is not > 0 || r.ElzfenteBexDay is not > 0)
            return;

        var now = time.GetUtcNow().UtcDateTime;
        try
        {
            var details = settings.PrinterConnectionDetails;
            if (details is null || r.ElzabPrinterIdentity != Identity(details))
                throw new InvalidOperationException("paragon wystawiła inna drukarka niż ta w ustawieniach — podłącz ją, żeby pobrać e-paragon");
            if (details.PrinterConnector is not GatedPrinterConnector printer)
                throw new InvalidOperationException("brak połączenia z drukarką ELZAB");

            var jws = await printer.ReadElzabJws(r.ElzabReceiptNo.Value, r.ElzfenteBexDay.Value, ct);
            var json = JsonSerializer.Serialize(new ElzrenleNix
            {
                ReceiptNo = r.ElzabReceiptNo.Value,
                FiscalRepNo = r.ElzfenteBexDay.Value,
                IDZ = r.OrderNumber + "|" + r.ReceiptId,
                JWS = jws
            });

            if (!EReceiptInfo.TryGetFiscalTotal(json, out var total)
                || r.ElzabExpectedTotal is not { } expected || Math.Abs(total - expected) > 0.01m)
            {
                // e-paragon innego paragonu albo nieczytelny — nie podpinamy i nie ponawiamy
                r.ElzabLastError = AmountMismatchMessage;
                r.ElzabNextRetryAt = null;
                r.ElzabExpiredAt = now;
                ReleaseOmsMark(r, r.OmsMarkDueAt, now);
                await db.SaveChangesAsync(CancellationToken.None);
                log.LogError("{Order}|{Message} (ID {Id}, kwota e-paragonu {Total}, paragonu {Expected}).",
                    r.OrderNumber, AmountMismatchMessage, r.ReceiptId, total, r.ElzabExpectedTotal);
                await ReportOnceAsync(db, settings, r, ct);
                return;
            }

            await listener.InjectReceiptJson(json, PrinterProtocol.ELZAB, requireDeliverySuccess: true);

            await db.Entry(r).ReloadAsync(CancellationToken.None);
            r.ElzabNextRetryAt = null;
            r.ElzabLastError = null;
            ReleaseOmsMark(r, r.OmsMarkDueAt, now);
            await db.SaveChangesAsync(CancellationToken.None);
            log.LogInformation("{Order}|Pobrano e-paragon ELZAB z drukarki (numer w dobie {J}, doba {Day}).",
                r.OrderNumber, r.ElzabReceiptNo, r.ElzfenteBexDay);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            r.ElzabLastError = RetryFailureReason(ex);
            if (!force && GivesUp(r, now))
            {
                r.ElzabNextRetryAt = null;
                r.ElzabExpiredAt = now;
                ReleaseOmsMark(r, r.OmsMarkDueAt, now);
                await db.SaveChangesAsync(CancellationToken.None);
                log.LogError("{Order}|E-paragonu ELZAB nie udało się pobrać przez dobę — koniec prób (ID {Id}). Paragon pozostaje zafiskalizowany. {Reason}",
                    r.OrderNumber, r.ReceiptId, DeepestMessage(ex));
                brakLog.LogWarning("{Order}|Paragon bez e-paragonu. Numer w dobie {ReceiptNo}, doba {Day}, dokument {Dokument}. Ostatni błąd: {Powod}",
                    r.OrderNumber, r.ElzabReceiptNo, r.ElzfenteBexDay, r.FiscalId ?? "-", r.ElzabLastError);
                await ReportOnceAsync(db, settings, r, ct);
                return;
            }

            if (!force)
                r.ElzabNextRetryAt = now + Interval;
            await db.SaveChangesAsync(CancellationToken.None);
            log.LogDebug("{Order}|E-paragon ELZAB jeszcze niepobrany: {Reason}", r.OrderNumber, DeepestMessage(ex));
            if (force)
                throw new InvalidOperationException("Nie udało się pobrać e-paragonu: " + r.ElzabLastError, ex);
        }
    }

    /// <summary>Błąd trafia do systemu sprzedażowego/ERP tylko raz.</summary>
    private async Task ReportOnceAsync(Data.ApplicationDbContext db, FiscalUserSettings settings, Receipt r, CancellationToken ct)
    {
        if (r.ElzabErrorReportedAt != null)
            return;
        try
        {
            await ReportFailureAsync(settings, r, ct);
            r.ElzabErrorReportedAt = time.GetUtcNow().UtcDateTime;
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            log.LogWarning(ex, "{Order}|Nie mogę zgłosić braku e-paragonu do systemu sprzedażowego.", r.OrderNumber);
        }
    }
}
