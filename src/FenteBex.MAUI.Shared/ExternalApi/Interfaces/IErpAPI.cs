using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.ExternalApi.Interfaces;

/// <summary>
/// Bizonylat azonosítója: `Number` = bizonylatszám, `IssueDate` = kiállítás dátuma,
/// `Total` = bruttó végösszeg.
/// </summary>
public sealed record OmsReceiptRef(string Number, DateTime IssueDate, decimal Total);

/// <summary>Egy rendeléshez tartozó bizonylat állapota.</summary>
public enum OmsOrderDocumentOutcome
{
    /// <summary>Van nyugta — nincs munka.</summary>
    AlreadyThere = 0,
    /// <summary>Feldolgozás alatt.</summary>
    Uploaded = 1,
    /// <summary>Hiba történt.</summary>
    Failed = 2,
    /// <summary>Nincs ilyen rendelés.</summary>
    NoOrder = 3
}

/// <inheritdoc cref="OmsOrderDocumentOutcome"/>
public sealed record OmsOrderDocumentResult(OmsOrderDocumentOutcome Outcome, string? Reason = null)
{
    /// <summary>Kész vagy folyamatban van.</summary>
    public bool Delivered => Outcome is OmsOrderDocumentOutcome.AlreadyThere or OmsOrderDocumentOutcome.Uploaded;
}

/// <summary>Egy rendelés bizonylatának egy mezőértéke; `OrderFound` jelzi, hogy megvan-e a rendelés.</summary>
public sealed record OmsOrderFieldValue(bool OrderFound, string? Value);

/// <summary>
/// Abstract interface for ERP API operations. 
/// Implementations can use either direct database code or external API calls.
/// </summary>
public interface IErpAPI
{
    /// <summary>
    /// Test connection to the ERP database
    /// </summary>
    /// <returns>Task representing the async operation</returns>
    Task TestConnection();

    /// <summary>
    /// List the non-system databases on a SQL Server instance, before a specific
    /// catalog is known.
    /// </summary>
    Task<List<string>> ListDatabases(string server, bool windowsAuth, string user, string password,
        CancellationToken ct = default);

    /// <summary>
    /// Receipts to be processed
    /// </summary>
    Task<List<Receipt>> GetReceipts(CancellationToken ct = default);

    /// <summary>
    /// Numbers of receipts still pending
    /// </summary>
    Task<List<string>> GetPendingReceiptNumbers(CancellationToken ct = default);

    /// <summary>
    /// Get warehouse names and ids
    /// </summary>
    /// <returns>Dictionary of warehouse ids and names</returns>
    Task<Dictionary<int, string>> GetWarehouses();

    /// <summary>
    /// Options for document creator field
    /// </summary>
    /// <returns>List of document creator names</returns>
    Task<List<string>> GetDocumentCreators();

    /// <summary>
    /// Setting receipt as sent to eKonyvtar or there are printer error.
    /// </summary>
    Task SetReceipt(string receiptId, string receiptNumber, DateTime date, bool printerError, CancellationToken ct = default);

    /// <summary>
    /// List receipts that have a fiscal printer error
    /// </summary>
    Task<List<Receipt>> GetReceiptsWithFiscalError(CancellationToken ct = default);

    /// <summary>
    /// Reset printer error flag for a receipt (mark for resend)
    /// </summary>
    Task ResetReceiptError(string receiptId, CancellationToken ct = default);

    /// <summary>
    /// Receipts to be processed, with the given receipt ids to skip
    /// </summary>
    public Task<List<Receipt>> GetReceipts(IReadOnlySet<string> skipReceiptIds, CancellationToken ct = default)
    {
        // This default ignores skipReceiptIds and returns the full list, so callers must still
        // filter, for example with OmsReceiptPick.Select.
        return GetReceipts(ct);
    }

    /// <summary>
    /// Whether the receipt is still awaiting fiscalization
    /// </summary>
    public Task<bool> IsAwaitingFiscalization(string receiptId, CancellationToken ct = default)
    {
        // This default always reports true, so an implementation that doesn't override it never
        // rules out a receipt through this check.
        return Task.FromResult(true);
    }
}
