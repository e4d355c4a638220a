using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using FenteBex.Printers.Printers;

namespace FenteBex.Printers.Memory;

/// <summary>
/// Parse what a fiscal printer reports out of its memory: the JPK documents it stored, the
/// Novitus memory info and stored records, and the records of a Posnet buffer dump.
///
/// Pure functions: no I/O.
/// </summary>
public static class PrinterMemoryParsers
{
    /// <summary>
    /// One JPK as the printer stored it: which document it is, what it said and when.
    /// </summary>
    public sealed record JpkDocument(
        PrinterMemoryDocType Type,
        bool Cancelled,
        long? JpkId,
        int? MemoryNo,
        string? DocumentNo,
        int? ReceiptNo,
        DateTime? IssuedAt,
        decimal? GrossTotal,
        string? Cashier,
        string? PrinterUniqueNo);

    /// <summary>
    /// The document of a delivered JWS — its payload, decoded.
    /// </summary>
    public static JpkDocument? ParseJws(string? jws, TimeZoneInfo? zone = null)
    {
        if (string.IsNullOrWhiteSpace(jws)) return null;
        // The JWS is trimmed before decoding. A payload that cannot be decoded yields null, the
        // same as an empty input.
        return EReceiptInfo.DecodePayload(jws.Trim()) is { } payload ? ParseJpkDocument(payload, zone) : null;
    }

    /// <summary>
    /// The document out of a decoded JPK payload.
    ///
    /// The payload holds either one document under <c>dokument</c>, or a body (<c>JPK</c>, else
    /// the root itself) whose <c>content</c> array holds the documents; the first one found is used.
    ///
    /// A document is a bag of optional sections: "paragon" (receipt), a void ("...Anul"), else a
    /// sale — only the first matching section is read.
    /// </summary>
    public static JpkDocument? ParseJpkDocument(string? json, TimeZoneInfo? zone = null)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Without a zone, timestamps are shown in the machine's local time.
        zone ??= TimeZoneInfo.Local;

        try
        {
            using var doc = JsonDocument.Parse(json!);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            string? unique = null;
            JsonElement? head = null;
            (string Member, JsonElement Element)? documentEntry = null;

            // A "dokument" object takes precedence. "content" is looked at only when it is absent.
            if (root.TryGetProperty("dokument", out var receipt) && receipt.ValueKind == JsonValueKind.Object)
            {
                unique = PodmiotUnique(receipt);
                head = receipt.TryGetProperty("naglowek", out var rh) ? rh : null;
                documentEntry = FirstDocumentElement(receipt);
            }
            else
            {
                // When there is no "JPK" object, the root itself is searched for "content" and
                // "podmiot1".
                var body = root.TryGetProperty("JPK", out var jpk) && jpk.ValueKind == JsonValueKind.Object
                    ? jpk : root;
                unique = PodmiotUnique(body);
                head = body.TryGetProperty("naglowek", out var bh) ? bh : null;

                if (body.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
                    foreach (var entry in content.EnumerateArray())
                    {
                        if (entry.ValueKind != JsonValueKind.Object) continue;
                        documentEntry = FirstDocumentElement(entry);
                        if (documentEntry != null) break;
                    }
            }

            // The header date is the fallback issue time. It also decides whether a payload with
            // no document section still yields a row.
            var issued = head.HasValue ? Utc(head.Value, "dataJPK", zone) : null;

            // no JPK body at all — keep the row with what the payload says about itself
            if (documentEntry == null)
                return issued == null ? null : new JpkDocument(
                    PrinterMemoryDocType.Sale, false, null, null, null, null, issued, null, null, unique);

            var (name, e) = documentEntry.Value;
            // The cancellation flag comes from the section name only. Any "...Anul" section
            // counts, whatever it contains.
            var cancelled = name.EndsWith("Anul", StringComparison.Ordinal);

            // A cancelled section counts as a receipt cancellation only when its name starts with
            // "parag". Other voids stay typed as Sale with Cancelled set.
            var type = name == "paragon" ? PrinterMemoryDocType.Receipt
                     : cancelled && name.StartsWith("parag", StringComparison.Ordinal) ? PrinterMemoryDocType.ReceiptCancellation
                     : PrinterMemoryDocType.Sale;

            // The order matters: a sale close time wins over a report close time, then the void
            // date, then the header's dataJPK.
            var cancelledAt = Utc(e, "zakSprzed", zone) ?? Utc(e, "zakRap", zone) ?? Utc(e, "dataAnul", zone) ?? issued;

            decimal? total = null;
            // The total is taken from podsum.sumaBrutto first, then a flat sumaBrutto, then
            // wartAnul. Amounts are in thousandths of a złoty, so 123450 becomes 123.45.
            if (e.TryGetProperty("podsum", out var totals) && totals.ValueKind == JsonValueKind.Object &&
                Thousandths(totals, "sumaBrutto") is { } t) total = t;
            else if (Thousandths(e, "sumaBrutto") is { } flat) total = flat;
            else if (Thousandths(e, "wartAnul") is { } voided) total = voided;      // the positive amount it reverses

            return new JpkDocument(type, cancelled,
                JpkId:          Long(e, "JPKID"),
                MemoryNo:       Long(e, "pamiecChr") is { } m ? (int)m : null,
                DocumentNo:     Long(e, "nrDok") is { } no ? no.ToString(CultureInfo.InvariantCulture) : null,
                ReceiptNo:      Long(e, "nrParag") is { } r ? (int)r : null,
                IssuedAt:       cancelledAt,
                GrossTotal:     total,
                Cashier:        Text(e, "kasjer"),
                PrinterUniqueNo: unique);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The first child holding a document or a document number, skipping the header and party sections.</summary>
    private static (string Member, JsonElement Element)? FirstDocumentElement(JsonElement parent)
    {
        foreach (var child in parent.EnumerateObject())
        {
            if (child.Value.ValueKind != JsonValueKind.Object) continue;
            // These sections describe the header and the parties, never a document, so they are
            // skipped even when they carry an nrDok.
            if (child.Name is "naglowek" or "podmiot1" or "podmiot2" or "adresPod") continue;

            // Properties are visited in JSON order, so the first qualifying child wins when
            // several are present.
            if (child.Value.TryGetProperty("JPKID", out _) ||
                child.Value.TryGetProperty("nrDok", out _) ||
                child.Name == "paragon" || child.Name.EndsWith("Anul", StringComparison.Ordinal))
                return (child.Name, child.Value);
        }
        return null;
    }

    private static string? PodmiotUnique(JsonElement e) =>
        e.TryGetProperty("podmiot1", out var p) && p.ValueKind == JsonValueKind.Object ? Text(p, "nrUnik") : null;

    /// <summary>A timestamp of the payload, in <paramref name="zone"/>; one without an offset is taken as UTC.</summary>
    private static DateTime? Utc(JsonElement e, string name, TimeZoneInfo zone)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        // AssumeUniversal reads a time without an offset as UTC. An explicit offset is kept, and
        // the result is then shifted into the given zone.
        if (!DateTimeOffset.TryParse(v.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var t)) return null;
        // The returned DateTime is the wall-clock time in the zone. The offset is dropped.
        return TimeZoneInfo.ConvertTime(t, zone).DateTime;
    }

    private static long? Long(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        // Numbers with a fraction or beyond long range fail TryGetInt64 and read as missing.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        // Numeric strings are accepted as well, because the same field may arrive quoted.
        if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
        return null;
    }

    private static decimal? Thousandths(JsonElement e, string name) =>
        Long(e, name) is { } n ? n / 1000m : null;

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ===== Novitus =========================================================

    internal static PrinterMemoryRecord ToRecord(JpkDocument d, string unique, string label, long memoryDocId) => new()
    {
        PrinterUniqueNo   = unique,
        MemoryLabel       = label,
        MemoryDocId       = memoryDocId,
        DocType           = d.Type,
        IsCancelled       = d.Cancelled,
        PrintoutNo        = d.DocumentNo,
        ReceiptNo         = d.ReceiptNo,
        IssuedAt          = d.IssuedAt,
        GrossTotal        = d.GrossTotal,
        Cashier           = d.Cashier,
        HasElectronicDocument = true,
    };

    /// <summary>What <c>#000;X;210</c> reports: which memory the buffer is, and the newest stored JPK id.</summary>
    public sealed record NovitusMemoryInfo(string MemoryNo, string Label, string PrinterUniqueNo, long LastJpkId);

    /// <summary>
    /// <c>#000;X;210</c>: <c>X;&lt;memory&gt;\r&lt;JPK id&gt;</c>. The memory text is kept whole as the
    /// label; the part before its first dot is the printer's serial. A reading without a valid JPK id
    /// carries no identity, so it is not usable.
    /// </summary>
    public static NovitusMemoryInfo? ParseNovitus210(string? resp)
    {
        if (string.IsNullOrEmpty(resp)) return null;

        var start = resp.IndexOf("#X", StringComparison.Ordinal);
        if (start < 0) return null;

        // The part after "#X" is split on carriage returns: the first line holds the memory number
        // and memory text, the second the JPK id.
        var lines = DailyReportParsers.StripNovitusCrc(resp)[(start + 2)..].Split('\r');
        if (lines.Length < 2) return null;

        var head = lines[0].Split(';');
        if (head.Length < 2) return null;

        var memory = head[1].Trim();
        if (memory.Length == 0) return null;

        // Only the first ';' field of the second line is read as the id, so "123;0" still gives
        // 123.
        var id = lines[1].Split(';')[0];                          // allow a trailing Novitus status field
        if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var jpkId))
            return null;

        var dot   = memory.IndexOf('.');
        // A dot at position 0 is ignored, so the whole memory text becomes the serial. Example:
        // "ABC123.01" gives the serial "ABC123".
        var label = dot > 0 ? memory[..dot] : memory;             // the serial

        // The whole memory text is passed as the label and the part before the dot as the
        // printer's unique number.
        return new NovitusMemoryInfo(head[0].Trim(), memory, label, jpkId);
    }

    // ===== Novitus: one record (cmd 211/212) ===============================

    /// <summary>
    /// One fiscal document the printer stored itself.
    ///
    /// <list type="bullet">
    /// <item><see cref="Type"/> — what the printer printed: <c>1</c> receipt, <c>2</c> sale
    ///   invoice, <c>3</c> return invoice, <c>4</c>/<c>5</c> purchase invoices, <c>6</c> debit note,
    ///   <c>7</c> credit note, <c>8</c> waybill, <c>9</c> cash document.</item>
    /// <item><see cref="Size"/> — which channel of header lines <see cref="JpkId"/> must be
    ///   looked up under (see <see cref="NovitusPmdLookup"/>).</item>
    /// <item><see cref="JpkId"/> — the stored JPK id.</item>
    /// </list>
    /// </summary>
    public sealed record NovitusPmdRecord(
        int Status, int Type, int Size, int Position, long JpkId, string Buyer, string Data);

    /// <summary>
    /// <c>X;211</c> (most recent first) and <c>X;212</c> (oldest first).
    ///
    /// The records run <c>@PMD&lt;Status&gt;/&lt;Typ&gt;/&lt;Rozmiar&gt;/&lt;Pozycja w pamięci&gt;/&lt;JPKID&gt;</c>,
    /// then a line with the buyer and the data lines after it. Missing numbers read as <c>0</c>;
    /// a record without a status is not usable.
    /// </summary>
    public static NovitusPmdRecord? ParseNovitusPmdRecord(string? resp)
    {
        if (string.IsNullOrEmpty(resp)) return null;

        var start = resp.IndexOf("@PMD", StringComparison.Ordinal);
        if (start < 0) return null;

        var rest = DailyReportParsers.StripNovitusCrc(resp)[(start + "@PMD".Length)..];

        var nl   = rest.IndexOf('\r');
        // The head runs to the first carriage return, or to the end when there is none.
        var head = nl < 0 ? rest : rest[..nl];
        var data = "";
        // present only when a second line follows - otherwise the data start straight on the second line
        var note = "";

        if (nl >= 0)
        {
            var body = rest[(nl + 1)..];
            var cr   = body.IndexOf('\r');

            // With one line after the head, that line is the data and the buyer stays empty. With
            // two or more, the first is the buyer and the rest, carriage returns included, is the
            // data.
            if (cr < 0) data = body; else { note = body[..cr]; data = body[(cr + 1)..]; }
        }

        // anything after a space in the head belongs to the data
        var sp = head.IndexOf(' ');

        if (sp >= 0)
        {
            // Text after a space in the head is used as data only when no data line was found.
            // Otherwise it is dropped.
            if (data.Length == 0) data = head[(sp + 1)..];
            head = head[..sp];
        }

        var t = head.Split('/');

        // A missing or non-numeric type, size or position reads as 0 rather than failing the
        // record.
        int Int(int i) => t.Length > i && int.TryParse(t[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        // Only the status is required. "5" alone yields a record with every other number 0.
        if (t.Length < 1 || !int.TryParse(t[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var status))
            return null;

        // The JPK id is parsed as long, not int, to match the stored JPK ids.
        var jpkId = t.Length > 4 && long.TryParse(t[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0L;

        return new NovitusPmdRecord(status, Int(1), Int(2), Int(3), jpkId, note.Trim(), data.Trim());
    }

    // ===== Posnet ==========================================================

    /// <summary>
    /// One record of the buffer dump, out of its fields: <c>di</c> (record id), <c>id</c> (Idz),
    /// <c>rd</c> (print date) and <c>st</c> (delivery state). Fields starting with <c>#</c> are skipped.
    /// </summary>
    public static PrinterMemoryRecord? ParsePosnetBufferRecord(
        IEnumerable<string> fields,
        string unique,
        string label)
    {
        // The first field with the given prefix wins. Prefixes are matched as written, so "id"
        // would also match a field such as "idx" if it came first.
        string? F(string code) => fields.FirstOrDefault(x => x.StartsWith(code, StringComparison.Ordinal) && !x.StartsWith('#'))?[code.Length..];

        // The record id is the only required field. Without a numeric di the whole record is
        // dropped.
        if (!long.TryParse(F("di"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var docId)) return null;

        var idz     = F("id");
        var rd      = F("rd");     // date and time the ticket was printed
        var st      = F("st");

        var receipt = new PrinterMemoryRecord
        {
            PrinterUniqueNo       = unique,
            MemoryLabel           = label,
            MemoryDocId           = docId,
            DocType               = PrinterMemoryDocType.Receipt,
            IssuedAt              = ParsePosnetBufferDate(rd),
            Idz                   = string.IsNullOrWhiteSpace(idz) ? null : idz.Trim(),
            HasElectronicDocument = true   // the buffer exists to store the JWS
        };

        // An unrecognised or missing state maps to Unknown rather than failing the record.
        receipt.DeliveryState = st switch
        {
            "0" or "4" => PrinterMemoryDeliveryState.Pending,          // nieprzesłany / w trakcie przesyłania
            "1"        => PrinterMemoryDeliveryState.Sent,
            "2"        => PrinterMemoryDeliveryState.FailedRetrying,
            "3"        => PrinterMemoryDeliveryState.NotSent,
            _          => PrinterMemoryDeliveryState.Unknown
        };

        return receipt;
    }

    /// <summary>
    /// A buffer date, whichever way the firmware keeps it: an ISO stamp (with a <c>T</c>), the
    /// Posnet date format, or one of the plain <c>yyyy-MM-dd</c> forms.
    /// </summary>
    internal static DateTime? ParsePosnetBufferDate(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim();

        // A value containing 'T' that the ISO parser rejects falls through to the other formats.
        if (v.Contains('T') && DailyReportParsers.ParsePosnetIso(v) is { } iso) return iso;

        // The Posnet format is tried before the plain yyyy-MM-dd forms. The parse uses
        // DateTimeStyles.None, so the result carries no zone.
        return DailyReportParsers.ParsePosnetDate(v) ??
               (DateTime.TryParseExact(v, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm",
                        "yyyy-MM-dd;HH:mm:ss", "yyyy-MM-dd" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null);
    }

    /// <summary>
    /// The receipt id of an Idz (<c>"&lt;orderNumber&gt;|&lt;receiptId&gt;"</c>) — everything after
    /// the LAST pipe; nothing when there is no pipe.
    /// </summary>
    public static string? ReceiptIdFromIdz(string? idz)
    {
        if (string.IsNullOrWhiteSpace(idz)) return null;
        // Splitting at the last pipe lets an order number contain pipes. "A|B|42" gives the
        // receipt "42".
        var cut = idz.LastIndexOf('|');
        // A trailing pipe means the receipt part is empty, so null is returned.
        if (cut < 0 || cut == idz.Length - 1) return null;
        var r   = idz[(cut + 1)..].Trim();
        return r.Length > 0 ? r : null;
    }

    /// <summary>
    /// The order number of an Idz (<c>"&lt;orderNumber&gt;|&lt;receiptId&gt;"</c>) — everything before
    /// the LAST pipe, or the whole Idz when there is none.
    /// </summary>
    public static string? OrderNumberFromIdz(string? idz)
    {
        if (string.IsNullOrWhiteSpace(idz)) return null;
        var cut = idz.LastIndexOf('|');
        // With no pipe, the whole trimmed Idz is taken as the order number. "A|B|42" gives "A|B".
        var n   = (cut < 0 ? idz : idz[..cut]).Trim();
        return n.Length > 0 ? n : null;
    }
}
