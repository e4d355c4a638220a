using System;
using FenteBex.Printers;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Typowany wynik emisji paragonu.
/// </summary>
/// <param name="Status">Jednoznaczny status emisji.</param>
/// <param name="ReceiptId">Numer paragonu.</param>
/// <param name="FiscalNumber">Numer fiskalny (lub null).</param>
/// <param name="Message">Opisowy tekst dla użytkownika.</param>
/// <param name="Outcome">Wynik druku, jeśli jest znany.</param>
/// <param name="DailyReportRequired">Drukarka wymaga raportu dobowego.</param>
/// <param name="LinkStatus">Dodatkowy status powiązania.</param>
/// <param name="SameOrder">Szczegóły wykrytego duplikatu zamówienia.</param>
public sealed record ReceiptIssueResult(ReceiptIssueStatus Status, string ReceiptId,
    string FiscalNumber, string Message, PrintOutcome? Outcome = null,
    bool DailyReportRequired = false, string LinkStatus = null,
    SameOrderReceiptBlock SameOrder = null)
{
    /// <summary>
    /// Left unset, this holds the enum's default value, so it carries meaning only when the status
    /// reports a rejection.
    /// </summary>
    public ReceiptRejectReason RejectReason { get; init; }

    public PrintReceiptResponse PrinterResponse { get; init; }

    /// <summary>
    /// Null unless the issuing code sets it; a failed status may come with or without an exception.
    /// </summary>
    public Exception Error { get; init; }

    /// <summary>
    /// Separate from Status, even though IsIssued already counts ElzabPending and ReceiptPending as
    /// issued.
    /// </summary>
    public bool ElzabEReceiptPending { get; init; } = false;

    /// <summary>
    /// Null means the printer protocol was not recorded.
    /// </summary>
    public PrinterProtocol? Protocol { get; init; } = null;

    /// <summary>Paragon został wydany.</summary>
    public bool IsIssued => Status is ReceiptIssueStatus.Printed
        or ReceiptIssueStatus.ReceiptPending
        or ReceiptIssueStatus.ElzabPending;
}
