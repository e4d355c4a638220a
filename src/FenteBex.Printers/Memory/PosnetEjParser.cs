/*
 * Reads a binary electronic-journal document and maps fiscal receipts to printer memory records.
 * Parse splits the file into length-prefixed records and decodes the fields it needs into a
 * PosnetEjDocument, which ToRecord then turns into a PrinterMemoryRecord or null. PathFor and
 * FileNo convert between a file number and its path or file name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FenteBex.Printers.Memory;

public sealed record PosnetEjDocument(
    byte DocumentType,
    bool Fiscal,
    bool Cancelled,
    DateTime? PrintedAt,
    long? PrintoutNo,
    long? ReceiptNo,
    DateTime? FinishedAt,
    string? PrinterUniqueNo,
    string? Cashier,
    decimal? Total,
    string? Currency,
    string? SystemNo,
    bool HasJws
)
{
    public bool IsReceipt => DocumentType == 1;
}

/// <summary>
/// Minimalny parser plików BIN z EJ/DOC. Odczytuje tylko pola potrzebne do identyfikacji paragonu.
/// </summary>
public static class PosnetEjParser
{
    public const int RecordD = 0x44, RecordA = 0x41, RecordS = 0x73, RecordY = 0x59, RecordJws = 0xc0;
    private static readonly DateTime Epoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly Encoding Cp1250 = CodePagesEncoding();

    /// <summary>
    /// Accepts 0–99,999,999 only. For example, 12345678 gives EJ0/DOC/2/34/56/12345678.BIN, and the
    /// first and last two digits form no directory.
    /// </summary>
    public static string PathFor(long fileNo) {
        if (fileNo is < 0 or > 99_999_999) throw new ArgumentOutOfRangeException(nameof(fileNo));
        var n = fileNo.ToString("D8", CultureInfo.InvariantCulture);
        return $"EJ0/DOC/{n[1]}/{n[2..4]}/{n[4..6]}/{n}.BIN";
    }
    /// <summary>
    /// Inverse of PathFor's file name. Only a 12-character name ending in .BIN (any case) whose
    /// first eight characters are digits passes, since NumberStyles.None forbids signs and spaces;
    /// 00000042.bin gives 42 and anything else gives null.
    /// </summary>
    public static long? FileNo(string name) =>
        name.Length == 12 && name.EndsWith(".BIN", StringComparison.OrdinalIgnoreCase) && long.TryParse(name.AsSpan(0, 8), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

    public static PosnetEjDocument? Parse(byte[] bin) {
        byte[]? recordD = null, recordA = null, recordS = null, recordY = null; var jws = false;
        // Each record has a 6-byte header whose big-endian length at bytes 4–5 includes the header
        // itself. A length that is too short or too long makes the whole file return null, and
        // trailing bytes shorter than a header are ignored. Only the first record of each type is
        // kept.
        for (var at = 0; at + 6 <= bin.Length; ) {
            var type = (bin[at + 2] << 8) | bin[at + 3]; var len = (bin[at + 4] << 8) | bin[at + 5];
            if (len < 6 || at + len > bin.Length) return null;
            var body = bin[(at + 6)..(at + len)];
            switch (type) {
                case RecordD: recordD ??= body; break;
                case RecordA: recordA ??= body; break;
                case RecordS: recordS ??= body; break;
                case RecordY: recordY ??= body; break;
                case RecordJws: jws = true; break;
            }
            at += len;
        }
        // The D body is required: byte 0 is the type, 1–4 the print time, 5–8 the printout number,
        // and the optional byte 9 the fiscal flag. An A body of 11 or more bytes overrides the
        // type and fiscal flag; its text fields past the body end come back null.
        if (recordD is not { Length: >= 9 }) return null;
        var dt = recordD[0]; var printed = Date(Be32(recordD, 1)); var no = Be32(recordD, 5);
        var fiscal = recordD.Length > 9 && recordD[9] == 1; var cancelled = false; long? receipt = null; DateTime? finished = null; string? unique = null, cashier = null;
        if (recordA is { Length: >= 11 }) { dt = recordA[0]; fiscal = recordA[1] == 1; cancelled = recordA[2] == 1; receipt = Be32(recordA, 3); finished = Date(Be32(recordA, 7)); unique = Text(recordA, 11, 14); cashier = Text(recordA, 33, 32); }
        decimal? total = null; string? currency = null;
        // Six BCD bytes give 12 digits divided by 100, so 00 00 00 01 23 45 becomes 123.45. A
        // nibble above 9 throws InvalidDataException instead of returning null.
        if (recordS is { Length: >= 6 }) { total = Bcd(recordS, 0, 6) / 100m; currency = Text(recordS, 12, 3); }
        return new(dt, fiscal, cancelled, printed, no, receipt, finished, unique, cashier, total, currency, recordY == null ? null : Text(recordY, 0, 30), jws);
    }

    /// <summary>Mapuje fiskalny paragon z EJ na rekord pamięci drukarki; dla pozostałych dokumentów zwraca null.</summary>
    public static PrinterMemoryRecord? ToRecord(PosnetEjDocument doc, string printerUniqueNo, string? label, long fileNo) {
        // The printer number comes from the caller, not from the parsed document. A receipt number
        // above int.MaxValue becomes null, the finish time is preferred over the print time, and
        // the total is kept only when the currency is missing or PLN.
        if (!doc.IsReceipt || !doc.Fiscal) return null;
        return new() { PrinterUniqueNo = printerUniqueNo, MemoryLabel = label, MemoryDocId = fileNo, DocType = doc.Cancelled ? PrinterMemoryDocType.Cancelled : PrinterMemoryDocType.Fiscal,
            IsCancelled = doc.Cancelled, PrintoutNo = doc.PrintoutNo?.ToString(CultureInfo.InvariantCulture), ReceiptNo = doc.ReceiptNo is <= int.MaxValue and var n ? (int)n : null,
            IssuedAt = doc.FinishedAt ?? doc.PrintedAt, GrossTotal = string.IsNullOrEmpty(doc.Currency) || doc.Currency == "PLN" ? doc.Total : null,
            Idz = string.IsNullOrWhiteSpace(doc.SystemNo) ? null : doc.SystemNo, Cashier = doc.Cashier, HasElectronicDocument = doc.HasJws };
    }

    /// <summary>
    /// Counts seconds after 2000-01-01 UTC and converts them to this machine's local zone; zero
    /// means no time.
    /// </summary>
    private static DateTime? Date(uint seconds) => seconds == 0 ? null : DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddSeconds(seconds), TimeZoneInfo.Local), DateTimeKind.Unspecified);
    private static uint Be32(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
    private static decimal Bcd(byte[] b, int offset, int length) { decimal v = 0; for (var i = offset; i < offset + length && i < b.Length; i++) { int hi = b[i] >> 4, lo = b[i] & 0xf; if (hi > 9 || lo > 9) throw new InvalidDataException("Nieprawidłowa kwota BCD w pliku pamięci drukarki."); v = v * 100 + hi * 10 + lo; } return v; }
    /// <summary>
    /// Decodes the window as code page 1250, cut at the first zero byte or at the body end, then
    /// trimmed; a blank or out-of-range window gives null.
    /// </summary>
    private static string? Text(byte[] b, int offset, int length) {
        if (offset >= b.Length) return null;
        var end = Math.Min(b.Length, offset + length);
        var z = Array.IndexOf(b, (byte)0, offset, end - offset);
        var t = Cp1250.GetString(b, offset, (z < 0 ? end : z) - offset).Trim();
        return t.Length == 0 ? null : t;
    }
    /// <summary>
    /// On .NET Core, code page 1250 is only available after the code-pages provider is registered,
    /// which happens once through the static field.
    /// </summary>
    private static Encoding CodePagesEncoding() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1250); }
}
