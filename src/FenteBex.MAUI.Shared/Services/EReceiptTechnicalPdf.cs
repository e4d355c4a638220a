using FenteBex.MAUI.Shared.Services.Pdf;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QPage = QuestPDF.Fluent.DocumentOperation;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Plik techniczny e-paragonu: PDF z tekstem oryginału (JSON/JWS z drukarki) oraz osadzanie
/// oryginału jako załącznika w PDF wizualizacji paragonu. Przy włączonym white-label tekst
/// stopki jest pomijany.
/// </summary>
public static class EReceiptTechnicalPdf
{
    /// <summary>Nazwa załącznika z oryginałem e-paragonu w formacie JSON.</summary>
    public const string JsonAttachmentName = "e-paragon.json";

    /// <summary>Nazwa załącznika z oryginalnym JWS.</summary>
    public const string JwsAttachmentName = "e-paragon.jws";

    public const string JsonMimeType = "application/json";
    public const string JwsMimeType = "application/jose";

    /// <summary>Oryginał e-paragonu, którego treść trafia do załącznika PDF.</summary>
    public sealed record Original(string Content, string FileName, string MimeType)
    {
        /// <summary>
        /// Encoded as UTF-8 without a byte-order mark, so the attached file holds exactly the
        /// content's bytes; a null Content gives an empty array.
        /// </summary>
        public byte[] GetBytes() => new UTF8Encoding(false).GetBytes(Content ?? "");
    }

    /// <summary>
    /// Wybiera oryginał: gdy pole Printer to JSON (<c>{"eparagon": …}</c> lub <c>{"data": …}</c>),
    /// załączany jest JSON; w przeciwnym razie JWS.
    /// </summary>
    public static Original PickOriginal(string printerJson, string jws)
    {
        // Malformed or non-object JSON, or an object with neither "eparagon" nor "data", falls
        // through to the JWS.
        if (IsPrinterOriginalJson(printerJson))
            return new Original(printerJson, JsonAttachmentName, JsonMimeType);

        // A null JWS becomes an empty string, which later callers treat as "no original" and skip
        // the attachment.
        return new Original(jws ?? "", JwsAttachmentName, JwsMimeType);
    }

    /// <summary>PDF techniczny paragonu z treścią wybranego oryginału.
    /// <paramref name="printerJson"/> = pole Printer wydruku, <paramref name="jws"/> = zapasowe źródło.</summary>
    public static string BuildForReceipt(string printerJson, string jws, bool whiteLabel)
    {
        var original = PickOriginal(printerJson, jws);
        return BuildBase64(original.Content, whiteLabel);
    }

    /// <summary>PDF zawierający treść oryginału e-paragonu i opcjonalnie stopkę.</summary>
    public static string BuildBase64(string originalContent, bool whiteLabel)
    {
        // The fallback engine builds the PDF itself, so the QuestPDF license is only set on the
        // QuestPDF path.
        if (ReceiptPdf.UsesFallbackEngine)
            return Convert.ToBase64String(FallbackPdf.TechnicalText(originalContent ?? "", whiteLabel));

        QuestPDF.Settings.License = LicenseType.Community;
        return Convert.ToBase64String(RenderTextPdf(originalContent ?? "", whiteLabel));
    }

    /// <summary>
    /// Osadza oryginał e-paragonu jako załącznik w już wyrenderowanym PDF. Przy porażce zwraca
    /// PDF bez załącznika.
    /// </summary>
    public static string EmbedOriginal(string base64Pdf, Original original, ILogger? log = null)
        => TryEmbedOriginal(base64Pdf, original, log) ?? base64Pdf;

    /// <summary>
    /// PDF wizualizacji paragonu z osadzonym oryginałem e-paragonu jako załącznikiem. Gdy
    /// oryginału brak albo osadzenie się nie uda — wersja bez załącznika.
    /// </summary>
    /// <param name="renderPdf">Renderuje PDF wizualizacji paragonu (base64); argument mówi, czy z załącznikiem.</param>
    public static string BuildVisualisation(
        Func<bool, string> renderPdf,
        Original original, ILogger? log = null)
    {
        // An empty original gives nothing to attach, so the plain version is rendered once and
        // returned.
        if (original == null || string.IsNullOrEmpty(original.Content))
            return renderPdf(false);

        // The PDF rendered for an attachment is discarded if embedding fails, and a second render
        // without one is returned, so renderPdf may run twice.
        return TryEmbedOriginal(renderPdf(true), original, log)
            ?? renderPdf(false);
    }

    /// <summary>
    /// Returns null instead of throwing on any failure, including invalid base64, so callers can
    /// choose their own fallback.
    /// </summary>
    private static string? TryEmbedOriginal(string base64Pdf, Original original, ILogger? log)
    {
        if (string.IsNullOrEmpty(base64Pdf) || original == null || string.IsNullOrEmpty(original.Content))
            return null;

        try
        {
            if (!ReceiptPdf.UsesFallbackEngine)
                QuestPDF.Settings.License = LicenseType.Community;

            var pdfWithAttachment = AttachOriginal(
                Convert.FromBase64String(base64Pdf), original.Content,
                original.FileName, original.MimeType);
            return Convert.ToBase64String(pdfWithAttachment);
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "Nie udało się osadzić oryginału e-paragonu {FileName} w PDF paragonu — wysyłam PDF bez załącznika", original.FileName);
            return null;
        }
    }

    /// <summary>Czy pole Printer to obiekt JSON z właściwością <c>eparagon</c> lub <c>data</c>.</summary>
    private static bool IsPrinterOriginalJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            // Parse throws JsonException on malformed input, which the catch turns into false.
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && (doc.RootElement.TryGetProperty("eparagon", out _)
                    || doc.RootElement.TryGetProperty("data", out _));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static byte[] RenderTextPdf(string content, bool whiteLabel)
        => Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(x => x.FontSize(9));
                page.Header().Column(col =>
                {
                    col.Item().Text("Plik techniczny e-paragonu").FontSize(16).SemiBold();
                    col.Item().PaddingTop(4).Text("To dane e-paragonu zapisane przez drukarkę fiskalną online, bez zmian.")
                        .FontSize(9).FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(8).PaddingBottom(8).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
                });
                // WrapAnywhere lets long unbroken JWS or JSON tokens break mid-word instead of
                // overflowing the page width.
                page.Content().Text(content).FontFamily("Courier New").FontSize(7).WrapAnywhere();
                page.Footer().Column(col =>
                {
                    col.Item().AlignCenter().Text(t =>
                    {
                        t.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Grey.Medium));
                        t.CurrentPageNumber();
                        t.Span(" / ");
                        t.TotalPages();
                    });
                    if (!whiteLabel)
                        col.Item().AlignCenter().Text("Stworzono przy użyciu fiskalizator.example")
                            .FontSize(10).FontColor(Colors.Grey.Medium);
                });
            });
        }).GeneratePdf();

    /// <summary>Dokleja oryginał jako załącznik do PDF.</summary>
    internal static byte[] AttachOriginal(byte[] pdf, string content, string attachmentFileName, string mimeType,
        string description = "Oryginalny plik e-paragonu z drukarki fiskalnej")
    {
        if (ReceiptPdf.UsesFallbackEngine)
            return FallbackPdf.Attach(pdf, new Original(content, attachmentFileName, mimeType).GetBytes(),
                attachmentFileName, mimeType, description);

        // A fresh GUID per call keeps concurrent calls from sharing temp file names.
        var token = Guid.NewGuid().ToString("N");
        var directory = Path.GetTempPath();
        var input = Path.Combine(directory, "fentebex-tech-" + token + "-in.pdf");
        var output = Path.Combine(directory, "fentebex-tech-" + token + "-out.pdf");
        // The attachment file name is part of the temp path, so it must be a valid file name.
        var source = Path.Combine(directory, "fentebex-tech-" + token + "-" + attachmentFileName);
        try
        {
            File.WriteAllBytes(input, pdf);
            File.WriteAllBytes(source, new Original(content, attachmentFileName, mimeType).GetBytes());
            // QuestPDF's document operation works on file paths, which is why the bytes go through
            // temp files rather than staying in memory.
            QPage.LoadFile(input)
                .AddAttachment(new QPage.DocumentAttachment
                {
                    Key = attachmentFileName,
                    FilePath = source,
                    AttachmentName = attachmentFileName,
                    MimeType = mimeType,
                    Description = description,
                    Relationship = QPage.DocumentAttachmentRelationship.Alternative
                })
                .Save(output);
            return File.ReadAllBytes(output);
        }
        finally
        {
            // All three files are removed whether attaching succeeded or threw; deletion errors
            // are swallowed so they cannot hide the original exception.
            TryDelete(input);
            TryDelete(output);
            TryDelete(source);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
