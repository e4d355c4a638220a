using System.Text.Json;
using FenteBex.MAUI.Shared.Services.Pdf;
using FenteBex.Printers;
using FenteBex.Printers.Memory;
using FenteBex.Printers.Models;
using FiscalPrinterStandIn;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

namespace FenteBex.MAUI.Shared.Tests;

/// <summary>Kwoty e-paragonu (JWS w tysięcznych złotego): PDF-y, zgodność kwoty i pamięć drukarki czytają tę samą sumę.</summary>
public class EReceiptAmountTests
{
    private static string PdfText(string base64)
    {
        using var pdf = PdfReader.Open(new MemoryStream(Convert.FromBase64String(base64)), PdfDocumentOpenMode.Import);
        return string.Concat(pdf.Pages.Cast<PdfPage>().SelectMany(p => ContentReader.ReadContent(p)).OfType<COperator>()
            .Where(o => o.OpCode.Name == "Tj").Select(o => ((CString)o.Operands[0]).Value));
    }

    [Fact]
    public void Jws_from_the_printer_shows_the_receipt_amounts_in_both_pdfs_and_in_the_total_readers()
    {
        var printer = new PrinterState();
        printer.Begin();
        printer.AddLine("Koszulka M", 1, 0, 5900, null);
        printer.AddLine("Skarpety", 2, 0, 1200, null);
        var jws = printer.End(8300, Protocol.Elzab)!.Jws;

        var match = EReceiptMatcher.Check(JsonSerializer.Serialize(new { JWS = jws }),
            [new ReceiptProduct { PriceBrutto = 59m, Quantity = 1 }, new ReceiptProduct { PriceBrutto = 12m, Quantity = 2 }]);
        Assert.Equal((EReceiptMatchResult.Confirmed, 83.00m), (match.Result, match.EReceiptTotal));
        Assert.Equal(83.00m, PrinterMemoryParsers.ParseJws(jws)!.GrossTotal);

        foreach (var fallback in new[] { true, false })
        {
            string text;
            using (ReceiptPdf.ForceEngine(fallback))
                text = PdfText(ReceiptPdf.ConvertJWSPayloadToBase64PDF(jws, "Z1", ""));
            Assert.Contains("1 szt x 59.00A59.00", text);
            Assert.Contains("2 szt x 12.00A24.00", text);
            Assert.Contains("SUMA:83.00 PLN", text);
        }
    }
}
