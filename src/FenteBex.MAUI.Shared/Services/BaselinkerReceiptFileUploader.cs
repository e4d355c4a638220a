/*
 * Uploads a printed eParagon PDF to a BaseLinker order, trying targets in a fixed order and
 * reporting which one took the file through EparagonUploadOutcome. UploadAsync first settles the
 * order number, taking it from the ERP order key when ErpBaseOrderKey applies, and may push the
 * technical PDF to its extra field. It then resolves a BaseLinker receipt id, either from the
 * stored ReceiptId or, in ERP mode, by looking it up. A receipt upload returns early, and only a
 * lookup that reports no receipt opens the invoice path; anything left over falls back to the
 * visualisation extra field. Most API failures are logged and swallowed, but once the token is
 * cancelled they propagate.
 */
using System.Globalization;
using MidaDex;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Wgrywa eParagon wydrukowany dla zamówienia BaseLinkera.
///
/// * Plik w załączniku do PARAGONU zamówienia; w trybie ERP paragon jest
///   potem oznaczany w BaseLinkerze jako wydrukowany.
/// * Plik w załączniku do FAKTURY, tylko gdy zamówienie nie ma paragonu.
/// * Awaryjnie plik w wybranym polu dodatkowym ("paragon.pdf").
/// Plik techniczny ("jws.pdf") trafia do osobnego pola dodatkowego, o ile je wskazano.
/// </summary>
[LogSource("OMS: Baselinker")]
public sealed class BaselinkerReceiptFileUploader
{
    /// <summary>
    /// The two builders below cut longer numbers to these lengths; for example, a 25-character
    /// fiscal id keeps only its first 20 characters.
    /// </summary>
    public const int ExternalReceiptNumberMaxLength = 20;
    public const int ExternalInvoiceNumberMaxLength = 30;

    private readonly ILogger<BaselinkerReceiptFileUploader> _log;

    public BaselinkerReceiptFileUploader(ILogger<BaselinkerReceiptFileUploader> log)
    {
        _log = log;
    }

    public static String BuildExternalReceiptNumber(Receipt receipt)
    {
        // FiscalId wins, and ReceiptFullNr is used only when FiscalId is null, empty or
        // whitespace. Trimming comes before truncation, so surrounding spaces do not count toward
        // the 20-character limit. If both are blank the result is an empty string, which
        // UploadAsync treats as having no printer receipt number.
        var number = !String.IsNullOrWhiteSpace(receipt.FiscalId) ? receipt.FiscalId : receipt.ReceiptFullNr;
        number = (number ?? String.Empty).Trim();
        return number.Length > ExternalReceiptNumberMaxLength ? number[..ExternalReceiptNumberMaxLength] : number;
    }

    public static String BuildExternalInvoiceNumber(CalmeZa.Shared.Baselinker.Models.BaselinkerInvoiceLookup invoice)
    {
        // Same rule as for receipts: ExternalInvoiceNumber wins over Number, and the value is
        // trimmed and then cut to 30 characters. An empty result makes UploadAsync skip the
        // invoice.
        var number = !String.IsNullOrWhiteSpace(invoice.ExternalInvoiceNumber) ? invoice.ExternalInvoiceNumber : invoice.Number;
        number = (number ?? String.Empty).Trim();
        return number.Length > ExternalInvoiceNumberMaxLength ? number[..ExternalInvoiceNumberMaxLength] : number;
    }

    /// <summary>
    /// Czy eParagony wgrywa się do BaseLinkera.
    /// </summary>
    public static Boolean IsEnabled(FiscalUserSettings settings) =>
        settings.ApplicationType == ApplicationType.Baselinker
        && settings.BaselinkerEparagonTarget == BaselinkerEparagonTarget.Baselinker;

    /// <summary>
    /// <paramref name="oms"/> to API zamówień i pól dodatkowych, <paramref name="documents"/> to API
    /// paragonów i faktur.
    /// </summary>
    public async Task<EparagonUploadOutcome> UploadAsync(
        IOmsAPI oms,
        IOmsReceiptFileApi documents,
        FiscalUserSettings settings,
        Receipt dbReceipt,
        String orderNumber,
        String visualisationPdfBase64,
        String technicalPdfBase64,
        CancellationToken ct = default,
        Func<Task>? onErpReceiptMarked = null)
    {
        // w trybie wtyczki numer zamówienia BaseLinkera pochodzi z klucza zamówienia ERP
        if (ErpBaseOrderKey.Applies(settings, dbReceipt))
        {
            // A key that is not a BaseLinker order id stops everything, including the technical
            // file upload, with InvalidOrderKey.
            if (!ErpOrderNumber.TryGetBaseOrderId(dbReceipt.ErpOrderKey, out var baseOrderId))
            {
                _log.LogError(
                    "Dokument {ReceiptId}: pole z numerem zamówienia nie jest numerem z BaseLinkera — nic tam nie wysyłam",
                    dbReceipt.ReceiptId);
                return EparagonUploadOutcome.InvalidOrderKey;
            }

            // The caller's orderNumber is replaced with the invariant-culture id, so every later
            // call targets this order.
            orderNumber = baseOrderId.ToString(CultureInfo.InvariantCulture);
        }

        // erpMode decides how the receipt id is found: outside ERP mode it is parsed from the
        // stored ReceiptId, and in ERP mode it is looked up by order id. orderId stays 0 outside
        // ERP mode and is read only on ERP paths.
        var erpMode = settings.ErpProvider != ErpProviderType.None;
        Int64 orderId = 0;

        // w trybie ERP numer zamówienia musi być identyfikatorem zamówienia BaseLinkera
        if (erpMode)
        {
            // In ERP mode the order number must be numeric; for example, "ABC-12" returns
            // NotUploaded before any file is sent.
            if (!Int64.TryParse(orderNumber, out orderId))
            {
                _log.LogWarning(
                    "Numer zamówienia {Order} nie jest numerem zamówienia z BaseLinkera — eParagon jest zapisany tylko w aplikacji",
                    orderNumber);
                return EparagonUploadOutcome.NotUploaded;
            }
        }

        // A field id of 0 or less means there is no technical field. A failure here is only logged
        // and does not stop the eParagon upload below.
        if (settings.FileExtraFieldIdForJSON > 0)
        {
            try
            {
                await oms.AddOrderFileField(orderNumber, settings.FileExtraFieldIdForJSON, technicalPdfBase64, "jws.pdf", ct);
                _log.LogDebug(
                    "Wgrano jws.pdf do {App} dla {Order} (pole {FieldId})",
                    settings.ApplicationType,
                    orderNumber,
                    settings.FileExtraFieldIdForJSON);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Nie udało się wgrać pliku technicznego do pola dodatkowego dla zamówienia {Order}", orderNumber);
            }
        }

        // receiptMissing becomes true only when the ERP lookup reports NotFound. An error or
        // unclear result leaves it false, so a failed lookup does not lead to the invoice path.
        var receiptMissing = false;
        Int64 receiptId = 0;

        // Bez numeru paragonu z drukarki nie wgrywamy eParagonu do paragonu w BaseLinkerze.
        var externalNumber = BuildExternalReceiptNumber(dbReceipt);
        // An empty printer number skips both resolution branches and leaves receiptId at 0 and
        // receiptMissing false. Neither the receipt nor the invoice is then tried, and only the
        // extra-field fallback remains.
        if (externalNumber.Length == 0)
        {
            _log.LogWarning(
                "Brak numeru paragonu z drukarki dla zamówienia {Order} — nie wgrywam eParagonu do paragonu w BaseLinkerze",
                orderNumber);
        }
        // poza wtyczką ReceiptId ma format liczbowy z BaseLinkera
        else if (!erpMode)
        {
            // A non-numeric, zero or negative id resets receiptId to 0, which skips the receipt
            // upload; for example, "0" and "R-5" both end in the extra-field fallback.
            if (!Int64.TryParse(dbReceipt.ReceiptId, out receiptId) || receiptId <= 0)
            {
                receiptId = 0;
                _log.LogWarning(
                    "Identyfikator paragonu {ReceiptId} dla zamówienia {Order} nie jest identyfikatorem paragonu z BaseLinkera",
                    dbReceipt.ReceiptId,
                    orderNumber);
            }
        }
        else
        {
            try
            {
                var lookup = await documents.FindReceiptByOrderId(orderId, ct);
                switch (lookup.Status)
                {
                    // A Found status with a non-positive id does not match this case and falls to
                    // the default branch as a warning.
                    case CalmeZa.Shared.Baselinker.Models.BaselinkerReceiptLookupStatus.Found when lookup.ReceiptId > 0:
                        receiptId = lookup.ReceiptId;
                        break;
                    case CalmeZa.Shared.Baselinker.Models.BaselinkerReceiptLookupStatus.NotFound:
                        receiptMissing = true;
                        break;
                    default:
                        _log.LogWarning(
                            "Nie udało się sprawdzić paragonu w BaseLinkerze dla zamówienia {Order} ({ErrorCode} {ErrorMessage})",
                            orderNumber,
                            lookup.ErrorCode,
                            lookup.ErrorMessage);
                        break;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // A lookup that throws leaves receiptId at 0 and receiptMissing false, the same as
                // an unclear status.
                _log.LogWarning(ex, "Nie udało się sprawdzić paragonu w BaseLinkerze dla zamówienia {Order}", orderNumber);
            }
        }

        if (receiptId > 0)
        {
            try
            {
                // A false result or an exception falls through to the extra-field fallback and not
                // to the invoice, because receiptMissing is always false whenever receiptId is
                // positive.
                if (await documents.AddOrderReceiptFile(receiptId, visualisationPdfBase64, externalNumber, ct))
                {
                    _log.LogInformation(
                        "eParagon wgrany do paragonu {ReceiptId} w BaseLinkerze dla zamówienia {Order}",
                        receiptId,
                        orderNumber);

                    // w trybie ERP oznaczamy paragon w BaseLinkerze jako wydrukowany
                    if (erpMode)
                    {
                        // A failed mark still counts as UploadedToReceipt; it only stops the
                        // caller's callback from running.
                        var marked = true;
                        try
                        {
                            await oms.SetOMSReceipt(receiptId.ToString(), externalNumber, DateTime.Now, false, ct);
                        }
                        catch (Exception ex) when (!ct.IsCancellationRequested)
                        {
                            _log.LogWarning(
                                ex,
                                "eParagon wgrany, ale nie udało się oznaczyć paragonu {ReceiptId} w BaseLinkerze jako wydrukowany (zamówienie {Order})",
                                receiptId,
                                orderNumber);
                            marked = false;
                        }

                        // zapis w aplikacji wykonuje wywołujący, z własnym kontekstem danych
                        if (marked && !ct.IsCancellationRequested && onErpReceiptMarked != null)
                        {
                            // The callback runs only after a successful mark and before
                            // cancellation. Its exceptions are caught without a cancellation
                            // filter, so a failing callback never changes the UploadedToReceipt
                            // result.
                            try
                            {
                                await onErpReceiptMarked();
                            }
                            catch (Exception ex)
                            {
                                _log.LogWarning(
                                    ex,
                                    "Paragon {ReceiptId} oznaczony w BaseLinkerze, ale nie udało się zapisać tego w programie (zamówienie {Order})",
                                    receiptId,
                                    orderNumber);
                            }
                        }
                    }

                    return EparagonUploadOutcome.UploadedToReceipt;
                }

                // Reached when AddOrderReceiptFile returns false.
                _log.LogWarning(
                    "Nie udało się wgrać eParagonu do paragonu {ReceiptId} w BaseLinkerze dla zamówienia {Order}",
                    receiptId,
                    orderNumber);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Only the base exception's message is logged, without the exception object that
                // the other warnings pass.
                _log.LogWarning(
                    "Nie udało się wgrać eParagonu do paragonu {ReceiptId} w BaseLinkerze dla zamówienia {Order}: {Reason}",
                    receiptId,
                    orderNumber,
                    ex.GetBaseException().Message);
            }
        }

        // Faktura wgrywana tylko, gdy zamówienie nie ma paragonu.
        var noDocument = false;
        // Reached only in ERP mode after a NotFound receipt lookup, so orderId holds the parsed
        // BaseLinker order id.
        if (receiptMissing)
        {
            try
            {
                var invoice = await documents.FindInvoiceByOrderId(orderId, ct);
                if (invoice.Status == CalmeZa.Shared.Baselinker.Models.BaselinkerInvoiceLookupStatus.NotFound)
                {
                    // noDocument changes only the final warning text; the extra-field fallback
                    // still runs.
                    noDocument = true;
                }
                else if (invoice.Status != CalmeZa.Shared.Baselinker.Models.BaselinkerInvoiceLookupStatus.Found
                    || invoice.InvoiceId <= 0)
                {
                    _log.LogWarning(
                        "Nie udało się sprawdzić faktury w BaseLinkerze dla zamówienia {Order} ({ErrorCode} {ErrorMessage})",
                        orderNumber,
                        invoice.ErrorCode,
                        invoice.ErrorMessage);
                }
                else
                {
                    // An empty number skips the replace call, and the method moves on to the
                    // extra-field fallback.
                    var invoiceNumber = BuildExternalInvoiceNumber(invoice);
                    if (invoiceNumber.Length == 0)
                    {
                        _log.LogWarning(
                            "Faktura {InvoiceId} zamówienia {Order} w BaseLinkerze nie ma numeru — nie wgrywam do niej eParagonu",
                            invoice.InvoiceId,
                            orderNumber);
                    }
                    else if (await documents.ReplaceOrderInvoiceFile(invoice.InvoiceId, visualisationPdfBase64, invoiceNumber, ct))
                    {
                        _log.LogInformation(
                            "eParagon wgrany do faktury {InvoiceNumber} w BaseLinkerze dla zamówienia {Order} (zamówienie nie ma paragonu)",
                            invoiceNumber,
                            orderNumber);
                        return EparagonUploadOutcome.UploadedToInvoice;
                    }
                    else
                    {
                        _log.LogWarning(
                            "Nie udało się wgrać eParagonu do faktury {InvoiceNumber} w BaseLinkerze dla zamówienia {Order}",
                            invoiceNumber,
                            orderNumber);
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Nie udało się wgrać eParagonu do faktury w BaseLinkerze dla zamówienia {Order}", orderNumber);
            }
        }

        // Every path that has not returned yet ends here. With no visualisation field set the
        // result is NotUploaded, even if the technical file was uploaded earlier.
        if (settings.FileExtraFieldIdForVisualisation <= 0)
        {
            _log.LogWarning(
                "eParagon dla zamówienia {Order} nie trafił do BaseLinkera (nie wgrano go do paragonu ani faktury i nie wskazano pola dodatkowego) — jest zapisany w aplikacji",
                orderNumber);
            return EparagonUploadOutcome.NotUploaded;
        }

        try
        {
            // Uses the fixed file name paragon.pdf. If this call throws, the outcome is
            // NotUploaded rather than FallbackToExtraField.
            await oms.AddOrderFileField(orderNumber, settings.FileExtraFieldIdForVisualisation, visualisationPdfBase64, "paragon.pdf", ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogWarning(
                ex,
                "Nie udało się wgrać eParagonu do pola dodatkowego dla zamówienia {Order} — jest zapisany w aplikacji",
                orderNumber);
            return EparagonUploadOutcome.NotUploaded;
        }

        // Both branches log a warning and lead to the same outcome; they differ only in whether
        // BaseLinker reported that the order has neither a receipt nor an invoice.
        if (noDocument)
        {
            _log.LogWarning(
                "Zamówienie {Order} nie ma w BaseLinkerze paragonu ani faktury — eParagon wgrany awaryjnie do pola dodatkowego {FieldId} (nie trafi do Allegro)",
                orderNumber,
                settings.FileExtraFieldIdForVisualisation);
        }
        else
        {
            _log.LogWarning(
                "eParagon dla zamówienia {Order} wgrany awaryjnie do pola dodatkowego {FieldId} w BaseLinkerze (nie trafi do Allegro)",
                orderNumber,
                settings.FileExtraFieldIdForVisualisation);
        }

        return EparagonUploadOutcome.FallbackToExtraField;
    }
}
