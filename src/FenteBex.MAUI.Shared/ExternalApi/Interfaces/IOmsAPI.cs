using CalmeZa.Shared.Baselinker.Models;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.ExternalApi.Interfaces;

/// <summary>
/// Platforma sprzedażowa (OMS), z której pobieramy paragony do druku i do której odsyłamy wynik.
/// </summary>
public interface IOmsAPI
{
    void SetApiDetails(string tokenApi, int callsPerMinute, string apiName, string _baseUrl, bool extendedLogs = false);

    Task<OMSConfigurationData> GetOMSConfigurationData();

    Task<List<Receipt>> GetOMSRecepits(int seriesId, CancellationToken ct = default);

    /// <summary>Paragony do druku z pominięciem tych, które są już obsługiwane.</summary>
    Task<List<Receipt>> GetOMSRecepits(int seriesId, IReadOnlySet<string> skipReceiptIds, CancellationToken ct = default);

    Task SetOMSReceipt(string receiptId, string receiptNumber, DateTime date, bool printerError, CancellationToken ct = default);

    Task ChangeOrderStatus(string orderNumber, long errorStatus, CancellationToken ct = default);

    Task SetOrderCustomTextField(string orderNumber, int errorTextFieldId, string msg, CancellationToken ct = default);

    Task AddOrderFileField(string orderNumber, int fieldId, string base64String, string fileName, CancellationToken ct = default);
}

/// <summary>Pliki odpowiedzi fiskalnej przy paragonie/fakturze zamówienia (Baselinker).</summary>
public interface IOmsReceiptFileApi
{
    Task<BaselinkerReceiptLookup?> FindReceiptByOrderId(long orderId, CancellationToken ct = default);

    Task<bool> AddOrderReceiptFile(long receiptId, string pdfInBase64, string externalReceiptNumber, CancellationToken ct = default);

    Task<BaselinkerInvoiceLookup?> FindInvoiceByOrderId(long orderId, CancellationToken ct = default);

    Task<bool> ReplaceOrderInvoiceFile(long invoiceId, string pdfInBase64, string invoiceNumber, CancellationToken ct = default);
}

/// <summary>Dokument paragonu wgrywany do zamówienia (Apilo).</summary>
public interface IOmsOrderDocumentApi
{
    Task<OmsOrderDocumentResult> UploadReceiptDocumentAsync(Receipt receipt, string pdfBase64, CancellationToken ct = default);
}

/// <summary>Odczyt pola tekstowego zamówienia.</summary>
public interface IOmsOrderFieldReader
{
    Task<OmsOrderFieldValue> GetOrderTextField(string orderNumber, int fieldId, CancellationToken ct = default);
}

/// <summary>Platforma sama blokuje druk zamówienia, które ma już paragon.</summary>
public interface IOmsPrintBlocker
{
}
