/*
 * Immutable summary of one daily report for display in a list, with its totals, receipt counts,
 * source and printer details.
 */
using FenteBex.Printers;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Record equality compares all twelve values, and PaperPrinted and PrinterUniqueNumber may be
/// null.
/// </summary>
public sealed record DailyReportListItem(
    int Id,
    int ReportNumber,
    DateTime ReportAt,
    decimal GrossTotal,
    decimal TaxTotal,
    bool TaxComputed,
    int ReceiptCount,
    int CancelledCount,
    DailyReportSource Source,
    bool? PaperPrinted,
    PrinterProtocol Protocol,
    string? PrinterUniqueNumber);
