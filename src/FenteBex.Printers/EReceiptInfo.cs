/*
 * Reads a document number, a gross total and a cancellation marker from a JSON response of the
 * e-receipt service. Each public method parses the response and then walks the JWS strings that
 * FindJwsCandidates yields lazily in a fixed order, stopping at the first one that gives a value.
 * DecodePayload turns the middle segment of a token into JSON text, either as plain bytes or by
 * inflating them under a size cap. The payload's dokument.paragon fields are then read, and
 * numbers go through TryReadPositiveNumber.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace FenteBex.Printers;

/// <summary>Odczytuje numer dowodu oraz końcową kwotę z odpowiedzi usługi e-paragonu.</summary>
public static class EReceiptInfo
{
    /// <summary>
    /// Numer dowodu: najpierw <c>header[].headerData.docNumber</c> odpowiedzi, a gdy go brak -
    /// <c>dokument.paragon.nrDok</c> z JWS. Brak obu pól lub nieczytelna odpowiedź daje
    /// <see langword="false"/>, a wywołujący zachowuje odczytaną wcześniej wartość.
    /// </summary>
    public static bool TryGetDocumentNumber(string eReceiptJson, out string number)
    {
        // The out value is set before any early return so that callers never see it unassigned.
        number = "";
        if (string.IsNullOrWhiteSpace(eReceiptJson))
        {
            return false;
        }

        try
        {
            // Invalid JSON makes Parse throw a JsonException, and the bare catch below turns that
            // into a false result.
            using var doc = JsonDocument.Parse(eReceiptJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Header entries are tried in order. An entry whose docNumber is missing, zero,
            // negative or non-numeric is skipped, and the next entry is tried.
            if (root.TryGetProperty("header", out var header) && header.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in header.EnumerateArray())
                {
                    if (entry.ValueKind == JsonValueKind.Object
                        && entry.TryGetProperty("headerData", out var headerData)
                        && headerData.ValueKind == JsonValueKind.Object
                        && headerData.TryGetProperty("docNumber", out var docNumber)
                        && TryReadPositiveNumber(docNumber, out number))
                    {
                        return true;
                    }
                }
            }

            // Zapasowo: numer z tokena JWS niesionego przez odpowiedź.
            foreach (var candidate in FindJwsCandidates(root))
            {
                if (TryGetNrDokFromJws(candidate, out number))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Odpowiedź nieczytelna - wywołujący zachowuje numer odczytany wcześniej.
        }

        // Clearing the number again guarantees an empty string on every false result, including
        // after an exception.
        number = "";
        return false;
    }

    /// <summary>
    /// Końcowa kwota dokumentu: <c>dokument.paragon.podsum.sumaBrutto</c> (w tysięcznych złotego) z JWS
    /// w polu <c>data</c>, <c>JWS</c> lub <c>eparagon[].JWS</c>. Brak kwoty w odpowiedzi zwraca
    /// <see langword="false"/>.
    /// </summary>
    public static bool TryGetFiscalTotal(string eReceiptJson, out decimal total)
    {
        total = 0m;
        if (string.IsNullOrWhiteSpace(eReceiptJson))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(eReceiptJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // FindJwsCandidates reads from root lazily, so it must be enumerated inside this using
            // scope, before doc is disposed.
            foreach (var candidate in FindJwsCandidates(root))
            {
                if (TryGetSumaBruttoFromJws(candidate, out var thousandths))
                {
                    // sumaBrutto is in thousandths of a złoty, so 123450 becomes 123.45.
                    total = thousandths / 1000m;
                    return true;
                }
            }
        }
        catch
        {
            // Odpowiedź nieczytelna - brak kwoty.
        }

        total = 0m;
        return false;
    }

    /// <summary>
    /// Czy ładunek JWS dokumentu niesie znacznik anulowania: klucz kończący się na "Anul"
    /// w elementach <c>JPK.content[]</c> albo w obiekcie <c>dokument</c>.
    /// </summary>
    public static bool IsCancelledDocument(string eReceiptJson)
    {
        if (string.IsNullOrWhiteSpace(eReceiptJson))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(eReceiptJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var candidate in FindJwsCandidates(root))
            {
                // A candidate that cannot be decoded is skipped rather than ending the search, so
                // a later eparagon token can still report the cancellation.
                var payload = DecodePayload(candidate);
                if (payload == null)
                {
                    continue;
                }

                try
                {
                    // The inner catch keeps one malformed payload from aborting the loop over the
                    // remaining candidates.
                    using var p = JsonDocument.Parse(payload);
                    if (PayloadIsCancelled(p.RootElement)) return true;
                }
                catch (JsonException)
                {
                    // Nieczytelny ładunek - sprawdzany jest następny kandydat.
                }
            }
        }
        catch
        {
            // Odpowiedź nieczytelna - brak znacznika anulowania.
        }

        return false;
    }

    // Znacznik szukany w JPK.content[] oraz w obiekcie dokument, tylko na pierwszym poziomie kluczy.
    private static bool PayloadIsCancelled(JsonElement p)
    {
        if (p.ValueKind != JsonValueKind.Object) return false;
        // JPK.content entries are checked first. If none of them is marked, the dokument object
        // decides the result.
        if (p.TryGetProperty("JPK", out var jpk) && jpk.ValueKind == JsonValueKind.Object
            && jpk.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in content.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Object && HasCancelledElement(e)) return true;
        }
        if (p.TryGetProperty("dokument", out var dokument) && dokument.ValueKind == JsonValueKind.Object)
            return HasCancelledElement(dokument);
        return false;
    }

    private static bool HasCancelledElement(JsonElement obj)
    {
        // The comparison is ordinal and case-sensitive. For example, "dataAnul" or plain "Anul"
        // counts as a marker, but "dataanul" does not.
        foreach (var prop in obj.EnumerateObject())
            if (prop.Name.EndsWith("Anul", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Kwota końcowa odczytana wprost z tokena JWS (bez odpowiedzi usługi).</summary>
    public static bool TryGetFiscalTotalFromJws(string jws, out decimal total)
    {
        total = 0m;
        if (string.IsNullOrWhiteSpace(jws) || !TryGetSumaBruttoFromJws(jws, out var thousandths))
        {
            return false;
        }

        // The value is scaled the same way as in TryGetFiscalTotal; for example, 5000 thousandths
        // gives 5.000 złoty.
        total = thousandths / 1000m;
        return true;
    }

    /// <summary>Numer dowodu (nrDok) odczytany wprost z tokena JWS.</summary>
    internal static bool TryGetDocumentNumberFromJws(string jws, out string number)
    {
        number = "";
        // Any false result leaves number empty, because both branches start from the empty value.
        return !string.IsNullOrWhiteSpace(jws) && TryGetNrDokFromJws(jws, out number);
    }

    /// <summary>
    /// Końcowa kwota brutto dokumentu z tokena JWS w tysięcznych złotego:
    /// <c>dokument.paragon.podsum.sumaBrutto</c>.
    /// </summary>
    private static bool TryGetSumaBruttoFromJws(string jws, out long thousandths)
    {
        thousandths = 0;
        if (string.IsNullOrWhiteSpace(jws))
        {
            return false;
        }

        // A null result here covers a malformed token, invalid Base64url, and compressed data that
        // does not inflate to JSON.
        var payloadJson = DecodePayload(jws);
        if (payloadJson == null)
        {
            return false;
        }

        try
        {
            using var payload = JsonDocument.Parse(payloadJson);
            var proot = payload.RootElement;
            if (proot.ValueKind != JsonValueKind.Object
                || !proot.TryGetProperty("dokument", out var dokument)
                || dokument.ValueKind != JsonValueKind.Object
                || !dokument.TryGetProperty("paragon", out var paragon)
                || paragon.ValueKind != JsonValueKind.Object
                || !paragon.TryGetProperty("podsum", out var podsum)
                || podsum.ValueKind != JsonValueKind.Object
                || !podsum.TryGetProperty("sumaBrutto", out var sumaBrutto))
            {
                return false;
            }

            // A JSON number must be integral and must fit in a long. For example, 12345.5 fails
            // TryGetInt64 and yields false.
            if (sumaBrutto.ValueKind == JsonValueKind.Number)
            {
                return sumaBrutto.TryGetInt64(out thousandths);
            }

            if (sumaBrutto.ValueKind == JsonValueKind.String)
            {
                // Only a leading sign is allowed in the string form. For example, "-5000" parses
                // to -5000, while " 5000" or "5 000" is rejected.
                return long.TryParse(sumaBrutto.GetString(), System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out thousandths);
            }

            return false;
        }
        catch (JsonException)
        {
            thousandths = 0;
            return false;
        }
    }

    /// <summary>Kandydaci na JWS w kolejności: pole <c>data</c>, pole <c>JWS</c>, potem pierwszy <c>eparagon[].JWS</c>.</summary>
    private static IEnumerable<string> FindJwsCandidates(JsonElement root)
    {
        // The candidates are yielded in the order data, then JWS, then eparagon. Callers stop at
        // the first one that succeeds, so an earlier field shadows the later ones.
        if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.String)
        {
            // A JSON string never gives null from GetString, but the fallback keeps the element
            // type non-nullable.
            yield return dataEl.GetString() ?? "";
        }

        if (root.TryGetProperty("JWS", out var jwsEl) && jwsEl.ValueKind == JsonValueKind.String)
        {
            yield return jwsEl.GetString() ?? "";
        }

        if (root.TryGetProperty("eparagon", out var eparagon) && eparagon.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in eparagon.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object
                    && entry.TryGetProperty("JWS", out var e) && e.ValueKind == JsonValueKind.String)
                {
                    yield return e.GetString() ?? "";
                    // Only the first eparagon entry that carries a JWS string is offered. Any
                    // later entries are ignored.
                    break;
                }
            }
        }
    }

    private static bool TryGetNrDokFromJws(string jws, out string number)
    {
        number = "";
        if (string.IsNullOrWhiteSpace(jws))
        {
            return false;
        }

        var payloadJson = DecodePayload(jws);
        if (payloadJson == null)
        {
            return false;
        }

        try
        {
            using var payload = JsonDocument.Parse(payloadJson);
            var proot = payload.RootElement;
            // The whole path must be objects down to paragon. A missing level or a non-object
            // level falls through to the final return false.
            if (proot.ValueKind == JsonValueKind.Object
                && proot.TryGetProperty("dokument", out var dokument)
                && dokument.ValueKind == JsonValueKind.Object
                && dokument.TryGetProperty("paragon", out var paragon)
                && paragon.ValueKind == JsonValueKind.Object
                && paragon.TryGetProperty("nrDok", out var nrDok)
                && TryReadPositiveNumber(nrDok, out number))
            {
                return true;
            }
        }
        catch (JsonException)
        {
            number = "";
            return false;
        }

        return false;
    }

    /// <summary>Dekoduje ładunek JWS: jawny JSON zwracany jest wprost, w przeciwnym razie ładunek jest rozpakowywany.</summary>
    internal static string? DecodePayload(string jws)
    {
        // In a compact JWS, the payload is the second dot-separated segment; the header and
        // signature are not used.
        var parts = jws.Split('.');
        if (parts.Length < 2 || parts[1].Length == 0)
        {
            return null;
        }

        var bytes = Base64UrlDecode(parts[1]);
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        int i = 0;
        while (i < bytes.Length && (bytes[i] == 10 || bytes[i] == 13 || bytes[i] == 32 || bytes[i] == 9)) i++;
        if (i < bytes.Length && bytes[i] == (byte)'{')
        {
            // Plain JSON is decoded as UTF-8 in full, including the skipped whitespace, which the
            // JSON parser ignores.
            return Encoding.UTF8.GetString(bytes);
        }

        // Ładunek skompresowany: najpierw surowy deflate, potem zlib.
        return TryInflate(bytes, zlib: false) ?? TryInflate(bytes, zlib: true);
    }

    /// <summary>
    /// Górny limit rozpakowanego ładunku - większy ładunek jest odrzucany, by nie rozpakowywać
    /// danych bez ograniczenia.
    /// </summary>
    private const int MaxInflatedPayloadBytes = 4 * 1024 * 1024;

    /// <summary>
    /// The decompressed text is returned only when it looks like a JSON object. Otherwise the
    /// result is null, so the caller can try the other format.
    /// </summary>
    private static string? TryInflate(byte[] bytes, bool zlib)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            using Stream inflate = zlib
                ? new ZLibStream(ms, CompressionMode.Decompress)
                : new DeflateStream(ms, CompressionMode.Decompress);
            using var output = new MemoryStream();
            byte[] chunk = new byte[8192];
            int read;
            while ((read = inflate.Read(chunk, 0, chunk.Length)) > 0)
            {
                // The size is checked before writing, so the output never grows past 4 MiB. For
                // example, with 4 MiB minus 100 bytes already written, the next 8192-byte chunk
                // makes the method return null.
                if (output.Length + read > MaxInflatedPayloadBytes)
                {
                    // Ładunek przekracza limit.
                    return null;
                }
                output.Write(chunk, 0, read);
            }

            // A stream that inflates to nothing is treated the same as a failure.
            if (output.Length == 0)
            {
                return null;
            }

            // Rozpakowana treść musi zaczynać się od obiektu JSON.
            string text = Encoding.UTF8.GetString(output.ToArray());
            // Leading whitespace is tolerated, but the text must open with an object. A
            // decompressed array or scalar is rejected.
            return text.TrimStart().StartsWith('{') ? text : null;
        }
        catch (InvalidDataException)
        {
            // Dane nie są skompresowane tą metodą - wywołujący próbuje drugiej.
            return null;
        }
    }

    /// <summary>Dodatnia liczba całkowita z elementu JSON - liczby albo tekstu złożonego z samych cyfr.</summary>
    private static bool TryReadPositiveNumber(JsonElement e, out string number)
    {
        number = "";
        long value;
        if (e.ValueKind == JsonValueKind.Number)
        {
            // TryGetInt64 fails for fractional values and for values outside the range of long,
            // such as 1.5 or 1e30.
            if (!e.TryGetInt64(out value))
            {
                return false;
            }
        }
        else if (e.ValueKind == JsonValueKind.String)
        {
            // Tylko cyfry - bez znaku, spacji i separatorów.
            if (!long.TryParse(e.GetString(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        // Zero and negative values are rejected here; for example, a JSON number of -3 or a string
        // "0" ends up here.
        if (value <= 0)
        {
            return false;
        }

        // The number is re-rendered from the parsed value, so "0042" becomes "42".
        number = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    private static byte[]? Base64UrlDecode(string s)
    {
        // Base64url uses '-' and '_' where standard Base64 uses '+' and '/', and the padding is
        // restored below.
        string t = s.Replace('-', '+').Replace('_', '/');
        // Padding is derived from the length. For example, "eyJ" (length 3) becomes "eyJ=" and
        // "ey" (length 2) becomes "ey==". A remainder of 1 cannot come from any byte sequence, so
        // null is returned.
        switch (t.Length % 4)
        {
            case 2: t += "=="; break;
            case 3: t += "="; break;
            case 1: return null;
        }
        try
        {
            return Convert.FromBase64String(t);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
