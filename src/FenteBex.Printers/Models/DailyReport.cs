using System.Text.Json;

namespace FenteBex.Printers.Models;

/// <summary>
/// Raport dobowy odczytany z drukarki fiskalnej i zapisany w bazie.
/// </summary>
public class DailyReport
{
    [System.ComponentModel.DataAnnotations.Key]
    public int Id { get; set; }

    // Identyfikacja drukarki, z której pochodzi raport.
    [System.ComponentModel.DataAnnotations.MaxLength(32)]
    public string PrinterUniqueNumber { get; set; } = "";
    public PrinterProtocol Protocol { get; set; }

    // Nr zet.
    public int ReportNumber { get; set; }

    // Data/czas raportu.
    public DateTime ReportAt { get; set; }

    // Okres sprzedaży objętej raportem; null, gdy drukarka go nie podaje.
    public DateTime? SalesFrom { get; set; }
    public DateTime? SalesTo { get; set; }

    // Sprzedaż brutto razem.
    public decimal GrossTotal { get; set; }
    /// <summary>
    /// When TaxComputed is true this value was calculated rather than declared by the printer.
    /// </summary>
    public decimal TaxTotal { get; set; }
    // Flaga odróżnia wyliczoną kwotę podatku od kwoty zadeklarowanej przez drukarkę.
    public bool TaxComputed { get; set; }

    // Stawki zapisane jako JSON — sumy trzymane są osobno w GrossTotal/TaxTotal.
    public string RatesJson { get; set; } = "[]";
    /// <summary>
    /// Stawki faktur zapisane jako JSON.
    /// </summary>
    public string InvoiceRatesJson { get; set; } = "[]";

    public int ReceiptCount { get; set; }

    // Paragony anulowane.
    public int CancelledCount { get; set; }
    public decimal CancelledAmount { get; set; }

    public int InvoiceCount { get; set; }
    public decimal InvoiceGross { get; set; }

    /// <summary>Liczba dokumentów niefiskalnych.</summary>
    public int NonFiscalCount { get; set; }

    /// <summary>
    /// Podpis elektroniczny raportu; null, gdy drukarka go nie podaje.
    /// </summary>
    public string? Signature { get; set; }

    /// <summary>
    /// FromData falls back to PLN when the printer gives no currency and clips the code to three
    /// characters.
    /// </summary>
    [System.ComponentModel.DataAnnotations.MaxLength(3)]
    public string Currency { get; set; } = "PLN";

    /// <summary>
    /// FromData stores an empty string when the printer returned null, so this column is never
    /// null.
    /// </summary>
    public string RawResponse { get; set; } = "";

    /// <summary>Pełny surowy dokument z drukarki, jeśli jest dostępny.</summary>
    public string? OriginalDocument { get; set; }

    /// <summary>Skąd pochodzi raport.</summary>
    public DailyReportSource Source { get; set; }

    /// <summary>
    /// Czy raport został wydrukowany na papierze; null, gdy nie wiadomo.
    /// </summary>
    public bool? PaperPrinted { get; set; }

    /// <summary>
    /// Time the report was read from the printer, passed in by the caller; ReportAt is the
    /// printer's own report time.
    /// </summary>
    public DateTime ReadAt { get; set; }

    /// <summary>
    /// Both getters read the stored JSON afresh on every call, so editing the returned list does
    /// not change RatesJson or InvoiceRatesJson.
    /// </summary>
    public List<DailyReportRate> GetRates() => Deserialize(RatesJson);
    public List<DailyReportRate> GetInvoiceRates() => Deserialize(InvoiceRatesJson);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Empty, whitespace, "null" or malformed JSON all yield an empty list instead of throwing, so
    /// a damaged row still loads.
    /// </summary>
    private static List<DailyReportRate> Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<DailyReportRate>>(json, JsonOptions) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Mapuje odczytane dane raportu na wpis do tabeli.
    /// </summary>
    public static DailyReport FromData(DailyReportData d, DailyReportSource source, bool? paperPrinted, DateTime readAt) =>
        new()
        {
            PrinterUniqueNumber = Clip(d.PrinterUniqueNumber, 32),
            Protocol = d.Protocol,
            ReportNumber = d.ReportNumber,
            ReportAt = d.ReportAt,
            SalesFrom = d.SalesFrom,
            SalesTo = d.SalesTo,
            GrossTotal = d.GrossTotal,
            TaxTotal = d.TaxTotal,
            TaxComputed = d.TaxComputed,
            RatesJson = JsonSerializer.Serialize(d.Rates, JsonOptions),
            InvoiceRatesJson = JsonSerializer.Serialize(d.InvoiceRates, JsonOptions),
            ReceiptCount = d.ReceiptCount,
            CancelledCount = d.CancelledCount,
            CancelledAmount = d.CancelledAmount,
            InvoiceCount = d.InvoiceCount,
            InvoiceGross = d.InvoiceGross,
            NonFiscalCount = d.NonFiscalCount,
            Currency = Clip(string.IsNullOrWhiteSpace(d.Currency) ? "PLN" : d.Currency, 3),
            Signature = d.Signature,
            OriginalDocument = d.OriginalDocument,
            RawResponse = d.RawResponse ?? "",
            Source = source,
            PaperPrinted = paperPrinted,
            ReadAt = readAt,
        };

    /// <summary>
    /// Null becomes an empty string and longer text is cut to max characters, matching the
    /// MaxLength columns; for example a 40-character unique number keeps its first 32.
    /// </summary>
    private static string Clip(string s, int max) => s != null && s.Length > max ? s[..max] : s ?? "";
}
