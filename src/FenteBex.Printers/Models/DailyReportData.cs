namespace FenteBex.Printers.Models;

/// <summary>
/// Wynik odczytu raportu dobowego z drukarki.
/// </summary>
public sealed class DailyReportData
{
    public PrinterProtocol Protocol { get; set; }

    public string PrinterUniqueNumber { get; set; } = "";

    /// <summary>Nr zet.</summary>
    public int ReportNumber { get; set; }

    public DateTime ReportAt { get; set; }
    public DateTime? SalesFrom { get; set; }
    public DateTime? SalesTo { get; set; }
    public decimal GrossTotal { get; set; }
    public decimal TaxTotal { get; set; }

    /// <summary>
    /// Stawki faktur (p. <see cref="DailyReport.InvoiceRatesJson"/>).
    /// </summary>
    public List<DailyReportRate> InvoiceRates { get; set; } = [];
    /// <summary>
    /// Serialized as is into DailyReport.RatesJson; keep property names stable or stored rows will
    /// no longer deserialize.
    /// </summary>
    public List<DailyReportRate> Rates { get; set; } = [];

    /// <summary>`true` = kwota podatku wyliczona, a nie podana przez drukarkę.</summary>
    public bool TaxComputed { get; set; }

    public int ReceiptCount { get; set; }
    public int CancelledCount { get; set; }
    public decimal CancelledAmount { get; set; }
    public int InvoiceCount { get; set; }
    public decimal InvoiceGross { get; set; }

    /// <summary>Liczba dokumentów niefiskalnych.</summary>
    public int NonFiscalCount { get; set; }

    /// <summary>Podpis elektroniczny raportu.</summary>
    public string? Signature { get; set; }
    /// <summary>
    /// Empty or whitespace is replaced with PLN when mapped to DailyReport.
    /// </summary>
    public string Currency { get; set; } = "PLN";
    public string RawResponse { get; set; } = "";

    /// <summary>Oryginał dokumentu po odczycie drukarki.</summary>
    public string? OriginalDocument { get; set; }
}

/// <summary>Jedna pozycja raportu/koszyka faktur.</summary>
public sealed class DailyReportRate
{
    /// <summary>
    /// Oznaczenie stawki lub grupy podatkowej.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Null when the printer gives no percentage, for example for an exempt rate.
    /// </summary>
    public decimal? Rate { get; set; }

    /// <summary>Stawka zwolniona z VAT.</summary>
    public bool Exempt { get; set; }

    /// <summary>
    /// Gross is always present; Net and Vat may be null and may be derived when Computed is true.
    /// </summary>
    public decimal Gross { get; set; }

    /// <summary>Netto; null, gdy nie jest znane.</summary>
    public decimal? Net { get; set; }
    public decimal? Vat { get; set; }

    /// <summary>`true` = wartości wyliczone, a nie podane przez drukarkę.</summary>
    public bool Computed { get; set; }
}
