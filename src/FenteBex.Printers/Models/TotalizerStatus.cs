/*
 * Holds a status snapshot read from a fiscal printer: rates A–G, per-rate receipt and invoice
 * totalizers with their counts, cancellation sums, event counters and sales dates. The class only
 * stores these values and derives checks from them, while the static helpers format and classify a
 * single rate. IsPtuRateActive counts 100.00 and 98.99 as active, even though FormatPtuRate gives
 * them text labels.
 */
using System;

namespace FenteBex.Printers.Models;

/// <summary>
/// Status totalizerów pobierany z drukarki fiskalnej.
/// </summary>
public class TotalizerStatus
{
    public string UniqueNumber { get; set; } = "";

    // Stawki PTU A..G zwrócone przez drukarkę
    public decimal PtuRateA { get; set; }
    public decimal PtuRateB { get; set; }
    public decimal PtuRateC { get; set; }
    public decimal PtuRateD { get; set; }
    public decimal PtuRateE { get; set; }
    public decimal PtuRateF { get; set; }
    public decimal PtuRateG { get; set; }

    /// <summary>
    /// Czy którakolwiek ze stawek PTU jest różna od zera.
    /// </summary>
    public bool HasPtuRates =>
        PtuRateA != 0 || PtuRateB != 0 || PtuRateC != 0 || PtuRateD != 0 || PtuRateE != 0 || PtuRateF != 0 || PtuRateG != 0;

    /// <summary>
    /// Formatuje stawkę w formacie "19.80%" lub, dla wartości specjalnych (98.99, 99.99, 100.00, 101.00),
    /// zwraca opis słowny.
    /// </summary>
    public static string FormatPtuRate(decimal rate)
    {
        // Constant patterns compare decimals by value, so 99.990m also matches. Other rates use
        // the current culture, so 23 gives 23.00% or 23,00% depending on its decimal separator.
        return rate switch
        {
            99.99m => "Stawka nieużywana",
            100.00m => "Stawka zwolniona",
            101.00m => "Stawka nieaktywna",
            98.99m => "ZW",
            _ => $"{rate:0.00}%",
        };
    }

    /// <summary>
    /// Stawka jest aktywna, jeśli nie jest oznaczona jako nieużywana (99.99) ani nieaktywna (101.00).
    /// </summary>
    public static bool IsPtuRateActive(decimal rate) => rate != 99.99m && rate != 101.00m;

    public int NextDailyReportNumber { get; set; }
    public int LastError { get; set; }
    public bool IsFiscalized { get; set; }
    public bool IsTransactionOpen { get; set; }
    public bool LastSaleSuccessful { get; set; }
    public int RamResetCount { get; set; }
    public DateTime? LastFiscalMemoryWriteDate { get; set; }
    public bool HasDetailedStatus { get; set; }
    /// <summary>
    /// Holds invoice amounts for each letter A–G, followed by their count; the receipt fields below
    /// follow the same pattern.
    /// </summary>
    public decimal InvoiceTotalizerA { get; set; }
    public decimal InvoiceTotalizerB { get; set; }
    public decimal InvoiceTotalizerC { get; set; }
    public decimal InvoiceTotalizerD { get; set; }
    public decimal InvoiceTotalizerE { get; set; }
    public decimal InvoiceTotalizerF { get; set; }
    public decimal InvoiceTotalizerG { get; set; }
    public int InvoiceCount { get; set; }
    public decimal ReceiptTotalizerA { get; set; }
    public decimal ReceiptTotalizerB { get; set; }
    public decimal ReceiptTotalizerC { get; set; }
    public decimal ReceiptTotalizerD { get; set; }
    public decimal ReceiptTotalizerE { get; set; }
    public decimal ReceiptTotalizerF { get; set; }
    public decimal ReceiptTotalizerG { get; set; }
    public int ReceiptCount { get; set; }
    /// <summary>
    /// Cancelled receipts and cancelled invoices each have one total rather than one per rate, and
    /// AreTotalizersEmpty ignores them.
    /// </summary>
    public decimal CancelledReceiptTotalizer { get; set; }
    public int CancelledReceiptCount { get; set; }
    public int ProductDatabaseChanges { get; set; }
    public decimal CancelledInvoiceTotalizer { get; set; }
    public int CancelledInvoiceCount { get; set; }
    public int NonFiscalPrintCount { get; set; }
    public int EmergencyCount { get; set; }
    public int UserEventCount { get; set; }
    public int OnlineEventCount { get; set; }
    public int FailedTransmissionCount { get; set; }
    public DateTime? SalesStartDate { get; set; }
    public DateTime? SalesEndDate { get; set; }
    public decimal CashInRegister { get; set; }
    public decimal TotalCharges { get; set; }

    /// <summary>
    /// Looks only at the receipt and invoice counts, not at amounts, so it can disagree with
    /// AreTotalizersEmpty; for example, a positive count can coexist with all totalizers at zero.
    /// </summary>
    public bool HasAnyFiscalizedDocuments => ReceiptCount > 0 || InvoiceCount > 0;

    /// <summary>
    /// True only when all fourteen per-rate receipt and invoice totalizers are zero; CashInRegister
    /// and TotalCharges are not checked.
    /// </summary>
    public bool AreTotalizersEmpty =>
        ReceiptTotalizerA == 0 && ReceiptTotalizerB == 0 && ReceiptTotalizerC == 0 && ReceiptTotalizerD == 0 && ReceiptTotalizerE == 0 && ReceiptTotalizerF == 0 && ReceiptTotalizerG == 0 &&
        InvoiceTotalizerA == 0 && InvoiceTotalizerB == 0 && InvoiceTotalizerC == 0 && InvoiceTotalizerD == 0 && InvoiceTotalizerE == 0 && InvoiceTotalizerF == 0 && InvoiceTotalizerG == 0;
}
