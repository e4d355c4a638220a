/*
 * Builds PDF documents from fiscal printer daily reports with QuestPDF, either one per report or a
 * summary for a month or a date range. BuildSingle and BuildSummary each check
 * ReceiptPdf.UsesFallbackEngine first and hand off to FallbackPdf when it is set. Otherwise they
 * set the QuestPDF license and lay out one A4 page through StandardPage, filling tables with Row,
 * RatesTable, HeaderCell and BodyCell. Summaries get their per-rate figures from MonthTotals,
 * which adds up the rates of every report given. A single report's PDF, from either engine, then
 * goes through AttachDocument, which embeds the report's original electronic document when there
 * is one.
 */
using FenteBex.MAUI.Shared.Services.Pdf;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Raporty dobowe fiskalne jako PDF - pojedynczy i zbiorczy z okresu.
/// Do pojedynczego raportu dołączany jest oryginalny dokument elektroniczny, jeśli program go ma.
/// </summary>
public static class DailyReportPdf
{
    /// <summary>
    /// Polish culture used for every number and date format below, so amounts come out with a
    /// decimal comma and space-like group separators.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Nazwa załącznika z oryginalnym dokumentem elektronicznym raportu dołączanego do PDF-a.
    /// </summary>
    public const string DocumentAttachmentName = "raport-dobowy.json";

    /// <summary>
    /// Adnotacja przy kwotach VAT wyliczonych przez program.
    /// </summary>
    public const string ComputedVatNote =
        "VAT w stawkach wyliczony przez program ze sprzedaży brutto i stawek VAT — drukarka podaje tylko kwoty brutto.";

    /// <summary>
    /// Always two decimals with Polish grouping, e.g. 1234.5 becomes "1 234,50"; no currency sign
    /// is added, so callers append "zł" themselves.
    /// </summary>
    public static string Money(decimal v)
        => v.ToString("N2", Pl);

    /// <summary>
    /// Exempt is checked first and wins over any rate value. Otherwise the rate is printed with at
    /// most two decimals and no trailing zeros, e.g. 23 gives "23%" and 5.5 gives "5,5%". A missing
    /// rate gives a dash. MonthTotals also uses this text as part of its grouping key.
    /// </summary>
    public static string RateLabel(DailyReportRate r)
        => r.Exempt ? "zw" : r.Rate is decimal rate ? rate.ToString("0.##", Pl) + "%" : "—";

    /// <summary>
    /// Only an explicit false for paperPrinted adds the "without paper" wording, so null reads as
    /// printed. Printer and BackfilledFromPrinter share one label, and any other source value falls
    /// to the server label.
    /// </summary>
    public static string SourceLabel(DailyReportSource source, bool? paperPrinted) => source switch
    {
        DailyReportSource.SentViaProgram => paperPrinted == false ? "z programu, bez papieru" : "z programu",
        DailyReportSource.Printer or DailyReportSource.BackfilledFromPrinter => "odczytany z drukarki",
        _ => "przesłany przez serwer",
    };

    /// <summary>
    /// Protocols without a mapping fall back to the enum member name.
    /// </summary>
    public static string ProtocolLabel(PrinterProtocol p) => p switch
    {
        PrinterProtocol.POSNET => "POSNET",
        PrinterProtocol.NOVITUS => "Novitus",
        PrinterProtocol.ELZAB => "ELZAB",
        _ => p.ToString(),
    };

    /// <summary>
    /// Pojedynczy raport dobowy; oryginalny dokument elektroniczny, jeśli jest, trafia do PDF-a jako załącznik.
    /// </summary>
    public static byte[] BuildSingle(DailyReport r, string companyLabel = null)
    {
        // The fallback path skips QuestPDF entirely but still goes through AttachDocument, so the
        // original document is attached whichever engine renders the page.
        if (ReceiptPdf.UsesFallbackEngine)
        {
            return AttachDocument(r, FallbackPdf.DailyReportSingle(r, companyLabel));
        }

        // The license is set before every Document.Create, because QuestPDF needs it set before it
        // generates anything.
        QuestPDF.Settings.License = LicenseType.Community;
        // The rate lists are read once, outside the layout lambdas. They are reused for the
        // tables, the invoice section test and the computed-VAT note test.
        var rates = r.GetRates();
        var invoiceRates = r.GetInvoiceRates();

        var pdf = Document.Create(doc => doc.Page(page =>
        {
            StandardPage(page, $"Raport dobowy nr {r.ReportNumber}", companyLabel);
            page.Content().PaddingTop(10).Column(col =>
            {
                col.Spacing(8);

                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(170);
                        c.RelativeColumn();
                    });

                    Row(t, "Data raportu", r.ReportAt.ToString("dd.MM.yyyy HH:mm", Pl) + " (zegar drukarki)");
                    // The row appears when either end of the period is known. A missing end
                    // formats as an empty string in the interpolation, which leaves one side of
                    // the dash blank.
                    if (r.SalesFrom.HasValue || r.SalesTo.HasValue)
                    {
                        Row(t, "Okres sprzedaży",
                            $"{r.SalesFrom:dd.MM.yyyy HH:mm} – {r.SalesTo:dd.MM.yyyy HH:mm}");
                    }
                    Row(t, "Drukarka", ProtocolLabel(r.Protocol) + ", numer unikatowy " + r.PrinterUniqueNumber);
                    Row(t, "Skąd raport", SourceLabel(r.Source, r.PaperPrinted));
                });

                col.Item().PaddingTop(6).Text($"Sprzedaż na paragonach ({r.ReceiptCount}) w stawkach VAT")
                    .SemiBold().FontSize(11);

                // The totals row here takes the report's own GrossTotal and TaxTotal rather than
                // summing the rate rows.
                RatesTable(col, rates, r.GrossTotal, r.TaxTotal);

                // Any non-zero invoice sign is enough, so a report with invoice amounts but a zero
                // count still shows the section. Its VAT total is summed from the rates, with a
                // missing VAT counted as zero.
                if (r.InvoiceCount > 0 || r.InvoiceGross != 0 || invoiceRates.Any(x => x.Gross != 0))
                {
                    col.Item().PaddingTop(6).Text("Faktury").SemiBold().FontSize(11);
                    RatesTable(col, invoiceRates, r.InvoiceGross, invoiceRates.Sum(x => x.Vat ?? 0));
                }

                col.Item().PaddingTop(6).Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(170);
                        c.RelativeColumn();
                    });
                    Row(t, "Liczba paragonów", r.ReceiptCount.ToString(Pl));
                    Row(t, "Paragony anulowane", $"{r.CancelledCount} szt., {Money(r.CancelledAmount)} zł");
                    if (r.InvoiceCount > 0)
                    {
                        Row(t, "Liczba faktur", r.InvoiceCount.ToString(Pl));
                    }
                    if (r.NonFiscalCount > 0)
                    {
                        Row(t, "Wydruki niefiskalne", r.NonFiscalCount.ToString(Pl));
                    }
                    Row(t, "Waluta", r.Currency);
                });

                // The note appears if either the report-level flag or any single rate is marked as
                // computed.
                if (r.TaxComputed || rates.Any(x => x.Computed))
                {
                    col.Item().Text(ComputedVatNote).FontSize(8).Italic().FontColor(Colors.Grey.Darken2);
                }

                if (!string.IsNullOrWhiteSpace(r.Signature))
                {
                    col.Item().PaddingTop(6).Text("Podpis drukarki").SemiBold().FontSize(10);
                    // Small monospaced text keeps a long signature string compact and readable
                    // character by character.
                    col.Item().Text(r.Signature).FontSize(6.5f).FontFamily("Courier New");
                }

                // Same test as in AttachDocument, so this sentence appears only when a file is
                // actually attached.
                if (!string.IsNullOrEmpty(r.OriginalDocument))
                {
                    col.Item().Text(
                            "Dokument elektroniczny raportu (ten, który drukarka wysyła do Ministerstwa) " +
                            "jest dołączony do tego PDF jako plik.")
                        .FontSize(8).FontColor(Colors.Grey.Darken2);
                }

                col.Item().PaddingTop(4).Text($"Odczytano z drukarki fiskalnej {r.ReadAt:dd.MM.yyyy HH:mm}.")
                    .FontSize(8).FontColor(Colors.Grey.Darken1);
            });
        })).GeneratePdf();
        // The attachment is added to the finished PDF bytes, after generation.
        return AttachDocument(r, pdf);
    }

    /// <summary>
    /// Returns the PDF unchanged when there is no original document. Otherwise it passes the bytes
    /// on with a fixed file name, a JSON MIME type and a fixed description.
    /// </summary>
    private static byte[] AttachDocument(DailyReport r, byte[] pdf)
    {
        if (string.IsNullOrEmpty(r.OriginalDocument))
            return pdf;
        return EReceiptTechnicalPdf.AttachOriginal(
            pdf,
            r.OriginalDocument,
            DocumentAttachmentName,
            "application/json",
            "Dokument elektroniczny raportu dobowego z drukarki fiskalnej");
    }

    /// <summary>Suma okresu per stawka VAT.</summary>
    public sealed record MonthRateTotal(string Id, string Rate, decimal Gross, decimal Net, decimal Vat);

    /// <summary>
    /// Groups rates by the pair of rate id and label, so one id seen with different rates across
    /// reports stays as separate rows. TryGetValue leaves acc at zeros for a new key. A missing net
    /// is derived as gross minus VAT, with a missing VAT counted as zero: gross 123 and VAT 23 give
    /// net 100, while gross 123 with neither gives net 123 and VAT 0. No reports yield an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<MonthRateTotal> MonthTotals(IEnumerable<DailyReport> reports)
    {
        var byRate = new Dictionary<(string Id, string Label), (decimal Gross, decimal Net, decimal Vat)>();
        foreach (var report in reports)
        {
            foreach (var r in report.GetRates())
            {
                var key = (r.Id, RateLabel(r));
                byRate.TryGetValue(key, out var acc);
                byRate[key] = (
                    acc.Gross + r.Gross,
                    acc.Net + (r.Net ?? r.Gross - (r.Vat ?? 0)),
                    acc.Vat + (r.Vat ?? 0));
            }
        }
        return byRate
            .OrderBy(g => g.Key.Id)
            .ThenBy(g => g.Key.Label)
            .Select(g => new MonthRateTotal(g.Key.Id, g.Key.Label, g.Value.Gross, g.Value.Net, g.Value.Vat))
            .ToList();
    }

    /// <summary>Zbiorczy PDF z raportów dobowych miesiąca.</summary>
    public static byte[] BuildMonth(int year, int month, IReadOnlyList<DailyReport> reports, string companyLabel = null)
    {
        // The DateOnly constructor throws for a month outside 1–12. The reports are used as given,
        // with no filtering or sorting by month here.
        var monthDate = new DateOnly(year, month, 1);
        return BuildSummary(
            $"Raporty dobowe — {monthDate.ToString("MMMM yyyy", Pl)}",
            reports,
            companyLabel);
    }

    /// <summary>Zbiorczy za okres — raporty dobowe z datą raportu w zakresie.</summary>
    public static byte[] BuildRange(DateOnly from, DateOnly to, IReadOnlyList<DailyReport> reports, string companyLabel = null)
    {
        // The range is checked before filtering. The filter keeps both ends inclusively, compares
        // only the calendar date of ReportAt, and orders by report time, then by number.
        new DailyReportDateRange(from, to).Validate();
        // Zakres filtruje po dacie raportu dobowego (kiedy drukarka go zapisała),
        // nie po polu ReadAt - ono jest datą odczytu z drukarki/syncu, nie sprzedaży.
        var sorted = reports
            .Where(r => DateOnly.FromDateTime(r.ReportAt) >= from && DateOnly.FromDateTime(r.ReportAt) <= to)
            .OrderBy(r => r.ReportAt).ThenBy(r => r.ReportNumber)
            .ToList();
        return BuildSummary($"Raporty dobowe — {from:dd.MM.yyyy} – {to:dd.MM.yyyy}", sorted, companyLabel);
    }

    /// <summary>
    /// Totals and the computed flag are worked out before the engine is chosen, so both engines get
    /// the same figures.
    /// </summary>
    private static byte[] BuildSummary(string title, IReadOnlyList<DailyReport> reports, string? companyLabel)
    {
        var totals = MonthTotals(reports);
        bool anyComputed = reports.Any(r => r.TaxComputed || r.GetRates().Any(x => x.Computed));

        if (ReceiptPdf.UsesFallbackEngine)
        {
            return FallbackPdf.DailyReportSummary(title, reports, totals, anyComputed, companyLabel);
        }

        QuestPDF.Settings.License = LicenseType.Community;
        return Document.Create(doc => doc.Page(page =>
        {
            StandardPage(page, title, companyLabel);
            page.Content().PaddingTop(10).Column(col =>
            {
                col.Spacing(8);
                // The early return matters, because the Min and Max over report numbers at the end
                // would throw on an empty list.
                if (reports.Count == 0)
                {
                    col.Item().Text("W tym okresie program nie ma zapisanych raportów dobowych.");
                    return;
                }

                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(90);
                        c.ConstantColumn(40);
                        c.RelativeColumn();
                        c.RelativeColumn();
                        c.ConstantColumn(60);
                        c.ConstantColumn(60);
                    });
                    t.Header(h =>
                    {
                        foreach (var col2 in new[] { "Data", "Nr", "Sprzedaż brutto", "VAT", "Paragony", "Anulowane" })
                        {
                            h.Cell().Element(HeaderCell).Text(col2).SemiBold();
                        }
                    });
                    foreach (var r in reports)
                    {
                        t.Cell().Element(BodyCell).Text(r.ReportAt.ToString("dd.MM.yyyy HH:mm", Pl));
                        t.Cell().Element(BodyCell).Text(r.ReportNumber.ToString(Pl));
                        t.Cell().Element(BodyCell).AlignRight().Text(Money(r.GrossTotal));
                        // The asterisk marks reports whose total VAT was computed. The footnote
                        // below also covers reports where only single rates are computed.
                        t.Cell().Element(BodyCell).AlignRight().Text(Money(r.TaxTotal) + (r.TaxComputed ? " *" : ""));
                        t.Cell().Element(BodyCell).AlignRight().Text(r.ReceiptCount.ToString(Pl));
                        t.Cell().Element(BodyCell).AlignRight().Text(r.CancelledCount.ToString(Pl));
                    }
                    // The totals row spans the date and number columns, and each figure is summed
                    // straight from the report rows.
                    t.Cell().ColumnSpan(2).Element(HeaderCell).Text("Razem").SemiBold();
                    t.Cell().Element(HeaderCell).AlignRight().Text(Money(reports.Sum(r => r.GrossTotal))).SemiBold();
                    t.Cell().Element(HeaderCell).AlignRight().Text(Money(reports.Sum(r => r.TaxTotal))).SemiBold();
                    t.Cell().Element(HeaderCell).AlignRight().Text(reports.Sum(r => r.ReceiptCount).ToString(Pl)).SemiBold();
                    t.Cell().Element(HeaderCell).AlignRight().Text(reports.Sum(r => r.CancelledCount).ToString(Pl)).SemiBold();
                });

                col.Item().PaddingTop(8).Text("Suma okresu w stawkach VAT (paragony)").SemiBold().FontSize(11);
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(50);
                        c.ConstantColumn(60);
                        c.RelativeColumn();
                        c.RelativeColumn();
                        c.RelativeColumn();
                    });
                    t.Header(h =>
                    {
                        foreach (var col2 in new[] { "Stawka", "", "Brutto", "Netto", "VAT" })
                        {
                            h.Cell().Element(HeaderCell).Text(col2).SemiBold();
                        }
                    });
                    // These come from MonthTotals, where Net is always filled in, so this table
                    // never shows the dashes that the per-report table can.
                    foreach (var r in totals)
                    {
                        t.Cell().Element(BodyCell).Text(r.Id);
                        t.Cell().Element(BodyCell).Text(r.Rate);
                        t.Cell().Element(BodyCell).AlignRight().Text(Money(r.Gross));
                        t.Cell().Element(BodyCell).AlignRight().Text(Money(r.Net));
                        t.Cell().Element(BodyCell).AlignRight().Text(Money(r.Vat));
                    }
                });
                if (anyComputed)
                {
                    col.Item().Text("* " + ComputedVatNote).FontSize(8).Italic().FontColor(Colors.Grey.Darken2);
                }

                // First and last numbers are taken as the minimum and maximum report number, not
                // from list order.
                col.Item().Text(
                        $"Raportów w zestawieniu: {reports.Count}. Pierwszy nr {reports.Min(r => r.ReportNumber)}, " +
                        $"ostatni nr {reports.Max(r => r.ReportNumber)}.")
                    .FontSize(8).FontColor(Colors.Grey.Darken1);
            });
        })).GeneratePdf();
    }

    /// <summary>
    /// Shared page setup: A4, 36-point margins and a 9.5-point default text size. The header shows
    /// the title, an optional company line and a rule, and the footer shows "page / total pages".
    /// </summary>
    private static void StandardPage(PageDescriptor page, string title, string? companyLabel)
    {
        page.Size(PageSizes.A4);
        page.Margin(36);
        page.DefaultTextStyle(x => x.FontSize(9.5f));

        page.Header().Column(col =>
        {
            col.Item().Text(title).SemiBold().FontSize(16);
            if (!string.IsNullOrWhiteSpace(companyLabel))
            {
                col.Item().Text(companyLabel).FontSize(9).FontColor(Colors.Grey.Darken2);
            }
            col.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
        });

        page.Footer().AlignCenter().Text(t =>
        {
            t.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Grey.Medium));
            t.CurrentPageNumber();
            t.Span(" / ");
            t.TotalPages();
        });
    }

    /// <summary>
    /// Rate rows show a dash where net or VAT is missing, but the totals row derives net as gross
    /// minus the vat argument. For example, gross 246 and vat 46 give a net of 200 even if every
    /// row had a dash.
    /// </summary>
    private static void RatesTable(ColumnDescriptor col, List<DailyReportRate> rates, decimal gross, decimal vat)
    {
        col.Item().Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                c.ConstantColumn(50);
                c.ConstantColumn(60);
                c.RelativeColumn();
                c.RelativeColumn();
                c.RelativeColumn();
            });

            t.Header(h =>
            {
                foreach (var col2 in new[] { "Stawka", "", "Brutto", "Netto", "VAT" })
                {
                    h.Cell().Element(HeaderCell).Text(col2).SemiBold();
                }
            });

            foreach (var r in rates)
            {
                t.Cell().Element(BodyCell).Text(r.Id);
                t.Cell().Element(BodyCell).Text(RateLabel(r));
                t.Cell().Element(BodyCell).AlignRight().Text(Money(r.Gross));
                t.Cell().Element(BodyCell).AlignRight().Text(r.Net is decimal n ? Money(n) : "—");
                t.Cell().Element(BodyCell).AlignRight().Text(r.Vat is decimal tv ? Money(tv) + (r.Computed ? " *" : "") : "—");
            }

            t.Cell().ColumnSpan(2).Element(HeaderCell).Text("Razem").SemiBold();
            t.Cell().Element(HeaderCell).AlignRight().Text(Money(gross)).SemiBold();
            t.Cell().Element(HeaderCell).AlignRight().Text(Money(gross - vat)).SemiBold();
            t.Cell().Element(HeaderCell).AlignRight().Text(Money(vat)).SemiBold();
        });
    }

    /// <summary>
    /// Adds exactly two cells, a grey label and a value, so it fills one row only in the two-column
    /// tables used above.
    /// </summary>
    private static void Row(TableDescriptor t, string label, string value)
    {
        t.Cell().PaddingVertical(2).Text(label).FontColor(Colors.Grey.Darken2);
        t.Cell().PaddingVertical(2).Text(value);
    }

    /// <summary>
    /// Used for header cells and for the totals rows, giving both the same grey background.
    /// </summary>
    private static IContainer HeaderCell(IContainer c)
        => c.Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(4);

    /// <summary>
    /// Body cells are separated by a thin light bottom border instead of full grid lines.
    /// </summary>
    private static IContainer BodyCell(IContainer c)
        => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(3).PaddingHorizontal(4);
}
