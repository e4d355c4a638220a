using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// E-paragon w PDF jako dokument zamówienia w Apilo. Nieudane wgranie ponawia
/// <see cref="ApiloFileRetryService"/> co <see cref="RetryInterval"/>, najwyżej przez <see cref="RetryWindow"/>.
/// </summary>
public static class ApiloReceiptDelivery
{
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RetryWindow = TimeSpan.FromHours(24);

    /// <summary>Termin kolejnej próby; null — minęła doba od pierwszego błędu.</summary>
    public static DateTime? NextRetryAt(DateTime firstFailedAt, DateTime now)
        => now - firstFailedAt >= RetryWindow ? null : now + RetryInterval;

    /// <param name="requireSuccess">Nieudane wgranie kończy się wyjątkiem (odbiór ma je powtórzyć).</param>
    public static async Task<OmsOrderDocumentResult> DeliverAsync(IOmsAPI oms, IOmsOrderDocumentApi documents,
        FiscalUserSettings settings, Receipt receipt, string pdfBase64, bool requireSuccess,
        DatabaseTools db, TimeProvider time, ILogger log, CancellationToken ct = default)
    {
        var result = await documents.UploadReceiptDocumentAsync(receipt, pdfBase64, ct).ConfigureAwait(false);
        switch (result.Outcome)
        {
            case OmsOrderDocumentOutcome.Uploaded:
            case OmsOrderDocumentOutcome.AlreadyThere:
                await db.ClearApiloFileRetry(receipt.ReceiptId, ct).ConfigureAwait(false);
                log.LogDebug("{Order}|E-paragon wgrany do dokumentów zamówienia w Apilo ({Outcome}).", receipt.OrderNumber, result.Outcome);
                return result;

            case OmsOrderDocumentOutcome.NoOrder:
                await db.ClearApiloFileRetry(receipt.ReceiptId, ct).ConfigureAwait(false);
                log.LogWarning("{Order}|Paragon {Id} nie ma zamówienia w Apilo — e-paragon zostaje w programie.", receipt.OrderNumber, receipt.ReceiptId);
                return result;
        }

        var now = time.GetUtcNow().UtcDateTime;
        var first = receipt.ApiloFileFirstFailedAt ?? now;
        var next = NextRetryAt(first, now);
        var message = "Nie udało się wgrać e-paragonu do Apilo: " + result.Reason;
        await db.SetApiloFileFailed(receipt.ReceiptId, message, next, first, ct).ConfigureAwait(false);
        if (next is null)
            log.LogError("{Order}|{Message} — koniec prób po dobie.", receipt.OrderNumber, message);
        else
            log.LogWarning("{Order}|{Message} — ponowię {Next:u}.", receipt.OrderNumber, message, next);

        if (requireSuccess)
            throw new InvalidOperationException(message);
        return result;
    }
}

/// <summary>Pliki e-paragonu w polach zamówienia (Sellasist, BaseLinker) według przypisań z ustawień.</summary>
public static class OmsReceiptFileDelivery
{
    /// <summary>Żadne pole na plik nie jest przypisane — plików nie wysyłamy.</summary>
    public static bool SkipUnassigned(FiscalUserSettings settings)
        => settings.FileExtraFieldIdForVisualisation <= 0 && settings.FileExtraFieldIdForJSON <= 0;

    /// <summary>Wgrywa PDF e-paragonu i plik techniczny do przypisanych pól; zwraca liczbę wgranych plików.</summary>
    public static async Task<int> UploadFieldsAsync(IOmsAPI oms, FiscalUserSettings settings, string orderNumber,
        string pdfBase64, string jwsPdfBase64, CancellationToken ct = default)
    {
        var uploaded = 0;
        if (settings.FileExtraFieldIdForVisualisation > 0 && !string.IsNullOrEmpty(pdfBase64))
        {
            await oms.AddOrderFileField(orderNumber, settings.FileExtraFieldIdForVisualisation, pdfBase64,
                $"e-paragon-{orderNumber}.pdf", ct).ConfigureAwait(false);
            uploaded++;
        }
        if (settings.FileExtraFieldIdForJSON > 0 && !string.IsNullOrEmpty(jwsPdfBase64))
        {
            await oms.AddOrderFileField(orderNumber, settings.FileExtraFieldIdForJSON, jwsPdfBase64,
                $"e-paragon-{orderNumber}-techniczny.pdf", ct).ConfigureAwait(false);
            uploaded++;
        }
        return uploaded;
    }
}
