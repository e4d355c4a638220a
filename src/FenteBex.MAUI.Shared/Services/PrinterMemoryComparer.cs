/*
 * Records holding the result of comparing a printer's memory with the program's database. Each
 * PrinterMemoryRow describes one document and its match state, and PrinterMemoryView groups the
 * rows with the printer's identity and the covered date range.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;

using FenteBex.Printers.Memory;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Jeden wiersz porównania pamięci drukarki z bazą programu.
/// </summary>
public sealed record PrinterMemoryRow(
    int? DocumentId, DateTime? Date, bool DateApproximate, string Number, int? DayNo, int? NoInDay,
    decimal? PrinterAmount, decimal? ProgramAmount, string OrderNumber, string ReceiptId,
    ProgramEReceiptState EReceipt,
    bool? HasElectronicDocument,
    PrinterMemoryDeliveryState Delivery,
    PrinterMemoryMatchState State
)
{
    /// <summary>
    /// True for exactly four states: the document exists on one side only, the amounts differ, or
    /// the receipt number does not match. Any other state counts as no difference.
    /// </summary>
    public bool IsDifference => State is PrinterMemoryMatchState.OnlyInPrinter or PrinterMemoryMatchState.OnlyInProgram
        or PrinterMemoryMatchState.AmountDiffers or PrinterMemoryMatchState.ReceiptNumberMismatch;
}

/// <summary>
/// DifferenceCount is passed in, not computed from Rows here. BufferOnly and PosnetElectronicCopy
/// are false when omitted.
/// </summary>
public sealed record PrinterMemoryView(
    PrinterProtocol Protocol,
    string PrinterUniqueNo,
    DateTime? CheckedAt,
    DateTime? CoverageFrom,
    DateTime? CoverageTo,
    IReadOnlyList<PrinterMemoryRow> Rows,
    int DifferenceCount,
    bool BufferOnly = false,
    bool PosnetElectronicCopy = false);
