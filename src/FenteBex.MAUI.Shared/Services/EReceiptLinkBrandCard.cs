using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using CalmeZa.Shared.Eparagon;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Karta marki wysyłana do serwera linków — dokładnie te bajty, z których wyliczany jest <see cref="Hash"/>.
/// Kolejność kluczy i brak białych znaków muszą pozostać stałe, inaczej hash się rozjedzie.
/// </summary>
/// <param name="Json">Dokładne bajty karty (UTF-8) jako tekst.</param>
/// <param name="Bytes">Ta sama zawartość; gotowa do ustawienia jako <c>HttpContent</c>.</param>
/// <param name="Hash">Heksadecymalny SHA-256 bajtów karty.</param>
/// <param name="LogoDropped">Czy logo odrzucono, bo karta z nim przekroczyłaby limit rozmiaru.</param>
/// <param name="BytesWithLogo">Rozmiar karty <b>razem z logo</b>, gdy <see cref="LogoDropped"/> = true;
/// 0, gdy logo nie odrzucono.</param>
public sealed record EReceiptLinkBrandCard(string Json, byte[] Bytes, string Hash, bool LogoDropped, int BytesWithLogo = 0)
{
    /// <summary>Kolor akcentu — nie ma osobnego pola w ustawieniach.</summary>
    public const string Color = "#009244";

    /// <summary>Maksymalna długość nazwy.</summary>
    public const int MaxNameLength = 120;

    /// <summary>
    /// Shared by every Serialize call, so the card with and without the logo is written with the
    /// same escaping and byte layout the hash depends on.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        // Bez ucieczek znaków spoza ASCII — nazwa z ogonkami trafia do karty dosłownie.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Nazwa sprzedającego: podana <paramref name="sellerName"/>, a gdy jej brak — <c>EmailFromName</c>
    /// z ustawień; białe znaki wewnątrz ściągane do jednej spacji, brzegi przycięte, długość ucięta do
    /// <see cref="MaxNameLength"/>.</summary>
    public static string ResolveName(FiscalUserSettings s, string? sellerName)
    {
        var raw = string.IsNullOrWhiteSpace(sellerName) ? s.EmailFromName : sellerName;
        // szablony potrafią dokładać końcowe spacje do pól podmiotu — ściągamy je tu, przy wysyłce
        var name = Regex.Replace((raw ?? "").Trim(), @"\s+", " ");
        // Cutting to MaxNameLength can leave a trailing space at the cut point, so it is trimmed
        // again and the result may be shorter than 120 characters.
        return name.Length <= MaxNameLength ? name : name[..MaxNameLength].TrimEnd();
    }

    /// <summary>Nazwa sprzedającego (<c>NazwaPod</c> podmiotu 1) odczytana z JWS zawartego w odpowiedzi drukarki;
    /// próbuje podanego protokołu albo kolejno kilku znanych. Brak pola lub błąd odczytu → <c>null</c>.</summary>
    public static string? SellerNameFromPrinterJson(string? printerJson, PrinterProtocol? protocol = null)
    {
        if (string.IsNullOrWhiteSpace(printerJson)) return null;

        // bez wskazanego protokołu próbujemy kolejno znanych formatów
        foreach (var candidate in protocol is { } forced
                     ? [forced]
                     : new[] { PrinterProtocol.POSNET, PrinterProtocol.NOVITUS, PrinterProtocol.ELZAB })
        {
            try
            {
                // Receipt is built only to reach GetJWS for this protocol; the empty ReceiptId is
                // not read by anything shown here.
                var jws = new Receipt { ReceiptId = "", PrinterEreceiptResponse = printerJson }.GetJWS(candidate);
                if (string.IsNullOrWhiteSpace(jws)) continue;
                // Only subject 1's NazwaPod is used; any null along the path moves on to the next
                // candidate format.
                var name = FiscalJwsDecoder.DecodeJws(jws)?.Dokument?.Podmiot1?.NazwaPod;
                // The first format that yields a non-blank name wins, so the order of the
                // candidate list decides which format is preferred.
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            }
            catch { /* uszkodzony/nierozpoznany JWS — kolejny format */ }
        }
        return null;
    }

    public static EReceiptLinkBrandCard Build(FiscalUserSettings s, string? sellerName)
    {
        var name = ResolveName(s, sellerName);
        var color = Color; // kolor stały w kodzie — nie ma go w ustawieniach

        // logo linku, a gdy go brak — logo firmy; do karty trafia jako data URI
        var logo = ToDataUri(string.IsNullOrWhiteSpace(s.EReceiptLinkLogoBase64) ? s.CompanyLogoBase64 : s.EReceiptLinkLogoBase64);

        var bytes = Serialize(name, color, logo);
        var bytesWithLogo = 0;
        // The card with the logo is serialized first and rebuilt without it only when it exceeds 1
        // MiB (1,048,576 bytes); a card over the limit with no logo is sent as it is.
        if (bytes.Length > 1048576 && logo is not null)
        {
            // The oversized length is recorded before the retry, so LogoDropped can be derived as
            // bytesWithLogo greater than zero.
            bytesWithLogo = bytes.Length;
            bytes = Serialize(name, color, null); // karta z logo przekracza 1 MB — wysyłamy bez logo
        }
        // The hash is computed over the exact bytes sent, e.g. the no-logo card when the logo was
        // dropped, and is uppercase hex with 64 characters.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        return new EReceiptLinkBrandCard(Encoding.UTF8.GetString(bytes), bytes, hash, LogoDropped: bytesWithLogo > 0, BytesWithLogo: bytesWithLogo);
    }

    private static byte[] Serialize(string name, string color, string? logo)
    {
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer, WriterOptions))
        {
            w.WriteStartObject();
            // Key order v, name, color, logo is part of the hashed form; reordering or adding keys
            // changes every hash.
            w.WriteNumber("v", 1);
            w.WriteString("name", name);
            w.WriteString("color", color);
            // The logo key is always present and written as JSON null when absent, so the card
            // shape stays fixed.
            if (logo is null) w.WriteNull("logo"); else w.WriteString("logo", logo);
            w.WriteEndObject();
        }
        // ToArray runs after the writer is disposed, which flushes its pending output into the
        // buffer.
        return buffer.ToArray();
    }

    /// <summary>Goły Base64 + znany MIME → data URI; nierozpoznany format → null (logo pominięte).</summary>
    public static string? ToDataUri(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64.Trim()); }
        catch (FormatException) { return null; } // bajty niedekodowalne — bez logo
        var mime = DetectMime(bytes);
        // The logo is re-encoded from the decoded bytes, so whitespace or line breaks in the
        // stored Base64 do not reach the card.
        return mime is null ? null : $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }

    private static string? DetectMime(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        // Only the first 256 bytes are checked for SVG, after a BOM and leading whitespace are
        // skipped, so an XML prolog longer than that is not recognized.
        var text = Encoding.UTF8.GetString(b[..Math.Min(b.Length, 256)]).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        return text.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
               || (text.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
                   && text.Contains("<svg", StringComparison.OrdinalIgnoreCase))
            ? "image/svg+xml"
            : null;
    }
}
