/*
 * Turns daily fiscal report replies from three printer protocols into DailyReportData. Elzab RDR
 * arrives as strings split on GS and RS separators, Posnet fmrecrd as two-letter key fields, and
 * Novitus as text replies, fiscal-memory records and JPK JSON documents. The Elzab, Posnet and
 * Novitus text parsers read the report number first and return null when it is missing or fails
 * DailyReportPointer.IsValidNumber. They then fill the dates, the per-letter rate lines A..G, the
 * totals and the counters. Integer grosze are divided by 100, and FillComputedVat derives VAT and
 * net for lines that lack them. DecodeNovitusJpk turns the compressed Base64-url payload into the
 * JSON that ParseNovitusJpkReport reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenteBex.Printers.Models;

namespace FenteBex.Printers.Printers
{
    /// <summary>
    /// Decoders for the daily (fiscal) report in the three vendor protocols: Elzab RDR,
    /// Posnet <c>fmrecrd</c> and the Novitus replies and JPK documents.
    /// </summary>
    public static class DailyReportParsers
    {
        private const char Gs = '\u001d';   // Elzab field separator
        private const char Rs = '\u001e';   // Elzab sub-field separator
        /// <summary>
        /// Rate slot letters, in the order every parser emits its rate lines.
        /// </summary>
        private static readonly string[] Letters = { "A", "B", "C", "D", "E", "F", "G" };
        /// <summary>
        /// Captures a slot letter and a signed amount with an optional comma or dot fraction, so
        /// "A12,50B3" yields A = 12,50 and B = 3 as two matches.
        /// </summary>
        private static readonly Regex LetterAmount = new(@"([A-G])(-?\d+(?:[,.]\d+)?)", RegexOptions.Compiled);

        /// <summary>
        /// Registers the code-page provider once per process so that
        /// Encoding.GetEncoding("windows-1250") works on .NET Core; NovitusCrc and Inflate both
        /// need it.
        /// </summary>
        static DailyReportParsers()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>The VAT carried inside a gross, where the vendor did not send it: gross * rate / (100 + rate).</summary>
        public static decimal VatFromGross(decimal gross, decimal rate) =>
            rate <= 0 ? 0 : Math.Round(gross * rate / (100 + rate), 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Fills VAT and net out of the gross for every line the printer did not report them for
        /// (net = gross - vat). Returns whether anything was filled in.
        /// </summary>
        public static bool FillComputedVat(IEnumerable<DailyReportRate> rates)
        {
            // Stays false when every line already carries both VAT and net, so callers can tell
            // whether any value was derived.
            var filled = false;
            foreach (var rate in rates)
            {
                // A line is kept as reported only when both values are present; if just one of
                // them is missing, both are recomputed and overwritten.
                if (rate.Vat != null && rate.Net != null)
                {
                    continue;
                }
                // Exempt lines and lines without a rate get zero VAT. For example, gross 123.00 at
                // rate 23 gives VAT 123 * 23 / 123 = 23.00 and net 100.00.
                var vat = rate.Exempt || rate.Rate == null ? 0 : VatFromGross(rate.Gross, rate.Rate.Value);
                rate.Vat = vat;
                rate.Net = rate.Gross - vat;
                rate.Computed = true;
                filled = true;
            }
            return filled;
        }

        // --- Elzab RDR ------------------------------------------------------

        /// <summary>
        /// Elzab RDR: GS-separated fields keyed A..I — the report number, rate / sales / VAT names,
        /// rate values, ranges, counters and currency.
        /// </summary>
        public static DailyReportData? ParseElzabRdr(string? data, string uniqueNumber)
        {
            // Null or empty input means no report; the same result as an unreadable report number.
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }
            // Each GS-separated field is keyed by its first character, and only the first field
            // with a given key is kept.
            var fields = SplitElzabFields(data);
            // Field A must hold an invariant-culture integer that passes
            // DailyReportPointer.IsValidNumber, otherwise nothing is parsed.
            if (!fields.TryGetValue('A', out var noField) || !int.TryParse(noField, NumberStyles.Integer, CultureInfo.InvariantCulture, out var no) || !DailyReportPointer.IsValidNumber(no))
            {
                return null;
            }

            var report = new DailyReportData
            {
                Protocol = PrinterProtocol.ELZAB,
                PrinterUniqueNumber = uniqueNumber,
                ReportNumber = no,
                RawResponse = data,
            };

            // Rate definitions from field E keyed by slot letter; Valid is false for slots the
            // printer marks unavailable. This table must be complete before sales and invoice
            // lines are built from it.
            var rates = new Dictionary<string, (decimal? Rate, bool Exempt, bool Valid)>();
            if (fields.TryGetValue('E', out var rateField))
            {
                // Each RS sub-field is a slot letter followed by its value. Sub-fields shorter
                // than two characters have no value and are skipped, and a repeated letter
                // overwrites the earlier one.
                foreach (var sub in rateField.Split(Rs))
                {
                    if (sub.Length < 2)
                    {
                        continue;
                    }
                    var id = sub.Substring(0, 1);
                    var value = sub.Substring(1);
                    if (value == "=")
                    {
                        rates[id] = (null, true, true);       // exempt
                    }
                    else if (value == "?")
                    {
                        rates[id] = (null, false, false);     // unavailable
                    }
                    else
                    {
                        // Any other value is read as a number; text that does not parse becomes
                        // rate 0, not an unknown rate.
                        rates[id] = (ParseDecimal(value), false, true);
                    }
                }
            }

            if (fields.TryGetValue('B', out var sales))
            {
                // Field B holds receipt sales, and the only tax total the report carries comes
                // from it.
                var (list, tax, gross) = ParseElzabSales(sales, rates);
                report.Rates = list;
                report.TaxTotal = tax;
                report.GrossTotal = gross;
            }
            if (fields.TryGetValue('C', out var invoice))
            {
                // Field C holds invoice sales with the same layout as B; its tax total is
                // discarded.
                var (list, _, gross) = ParseElzabSales(invoice, rates);
                report.InvoiceRates = list;
                report.InvoiceGross = gross;
            }
            if (fields.TryGetValue('F', out var range))
            {
                var sub = range.Split(Rs);
                report.SalesFrom = ParseElzabDate(Sub(sub, 'A'));
                report.SalesTo = ParseElzabDate(Sub(sub, 'B'));
                // Sub-field C is the report time; without it the end of sales is used, and failing
                // that DateTime's default value.
                report.ReportAt = ParseElzabDate(Sub(sub, 'C')) ?? report.SalesTo ?? default;
            }
            if (fields.TryGetValue('G', out var counters))
            {
                var sub = counters.Split(Rs);
                report.ReceiptCount = ParseInt(Sub(sub, 'A'));
                report.InvoiceCount = ParseInt(Sub(sub, 'B'));
                report.NonFiscalCount = ParseInt(Sub(sub, 'C'));
                // Sub-field D is parsed as an amount while the other counters are integers;
                // anything missing or unparsable reads as 0.
                report.CancelledAmount = ParseDecimal(Sub(sub, 'D'));
                report.CancelledCount = ParseInt(Sub(sub, 'E'));
            }
            if (fields.TryGetValue('I', out var currency) && !string.IsNullOrWhiteSpace(currency))
            {
                report.Currency = currency.Trim();
            }
            return report;
        }

        /// <summary>
        /// Reads one sales field: sub-field A holds gross, B net and C VAT, each as letter-prefixed
        /// amounts, while D holds the tax total and E the gross total. It returns one line per slot
        /// A..G that has a usable rate or a nonzero gross.
        /// </summary>
        private static (List<DailyReportRate> Rates, decimal Tax, decimal Gross) ParseElzabSales(string field, Dictionary<string, (decimal? Rate, bool Exempt, bool Valid)> rates)
        {
            var sub = field.Split(Rs);
            var gross = LetterAmounts(Sub(sub, 'A'));
            var net = LetterAmounts(Sub(sub, 'B'));
            var vats = LetterAmounts(Sub(sub, 'C'));
            var list = new List<DailyReportRate>();
            foreach (var id in Letters)
            {
                // A letter missing from sub-field A leaves the amount at 0.
                gross.TryGetValue(id, out var amount);
                var known = rates.TryGetValue(id, out var rate);
                // A slot is dropped only when it has no usable rate and no turnover; an unknown or
                // unavailable slot with sales still produces a line, but without a rate.
                if ((!known || !rate.Valid) && amount == 0)
                {
                    continue;
                }
                list.Add(new DailyReportRate
                {
                    Id = id,
                    Rate = known ? rate.Rate : null,
                    Exempt = known && rate.Exempt,
                    Gross = amount,
                    Net = net.TryGetValue(id, out var n) ? n : null,
                    Vat = vats.TryGetValue(id, out var v) ? v : null,
                });
            }
            var tax = ParseDecimal(Sub(sub, 'D'));
            var grossText = Sub(sub, 'E');
            // Without sub-field E the gross total is the sum of the emitted lines; for example, A
            // 10.00 plus B 5.50 gives 15.50.
            var total = grossText != null ? ParseDecimal(grossText) : list.Sum(r => r.Gross);
            return (list, tax, total);
        }

        /// <summary>
        /// Maps each slot letter to its first amount in the text. A repeated letter keeps its first
        /// value because TryAdd does not overwrite.
        /// </summary>
        private static Dictionary<string, decimal> LetterAmounts(string? text)
        {
            var dict = new Dictionary<string, decimal>();
            if (string.IsNullOrEmpty(text))
            {
                return dict;
            }
            foreach (Match match in LetterAmount.Matches(text))
            {
                dict.TryAdd(match.Groups[1].Value, ParseDecimal(match.Groups[2].Value));
            }
            return dict;
        }

        /// <summary>
        /// Empty segments, such as those produced by consecutive separators, are ignored; for a
        /// duplicate key the first occurrence wins.
        /// </summary>
        private static Dictionary<char, string> SplitElzabFields(string data)
        {
            var fields = new Dictionary<char, string>();
            foreach (var field in data.Split(Gs))
            {
                if (field.Length > 0)
                {
                    fields.TryAdd(field[0], field.Substring(1));
                }
            }
            return fields;
        }

        /// <summary>
        /// Linear search returning the text after the first sub-field whose leading character
        /// matches; null when no sub-field matches, which the Parse helpers turn into 0.
        /// </summary>
        private static string? Sub(string[] subs, char descriptor)
        {
            foreach (var sub in subs)
            {
                if (sub.Length > 0 && sub[0] == descriptor)
                {
                    return sub.Substring(1);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the first ten characters as two-digit year, month, day, hour and minute; extra
        /// characters are ignored, and shorter or invalid text gives null.
        /// </summary>
        internal static DateTime? ParseElzabDate(string? v)
        {
            if (string.IsNullOrEmpty(v) || v.Length < 10)
            {
                return null;
            }
            return DateTime.TryParseExact(v.Substring(0, 10), "yyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        }

        // --- Posnet fmrecrd -------------------------------------------------

        /// <summary>
        /// Posnet <c>fmrecrd</c>: the report number, the dates, the totalizers per PTU slot and the
        /// invoice counters.
        /// </summary>
        public static DailyReportData? ParsePosnetFmrecrd(IEnumerable<string> fields, IReadOnlyDictionary<string, decimal> ptuRates, string uniqueNumber)
        {
            // Each accepted field is a two-character key followed by its value; the first field
            // with a key wins.
            var f = new Dictionary<string, string>();
            var raw = new StringBuilder();
            foreach (var field in fields)
            {
                // Fields shorter than two characters or starting with '#' are neither parsed nor
                // kept in the raw copy.
                if (field.Length >= 2 && !field.StartsWith('#'))
                {
                    f.TryAdd(field.Substring(0, 2), field.Substring(2));
                    // The raw response is rebuilt from accepted fields only, tab-separated, and
                    // its trailing tab is trimmed below.
                    raw.Append(field).Append('\t');
                }
            }
            if (!f.TryGetValue("no", out var noText) || !int.TryParse(noText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var no) || !DailyReportPointer.IsValidNumber(no))
            {
                return null;
            }

            var report = new DailyReportData
            {
                Protocol = PrinterProtocol.POSNET,
                PrinterUniqueNumber = uniqueNumber,
                ReportNumber = no,
                RawResponse = raw.ToString().TrimEnd('\t'),
            };
            // The ISO "tm" timestamp is preferred, then the "da" date, then DateTime's default
            // value.
            report.ReportAt = ParsePosnetIso(f.GetValueOrDefault("tm")) ?? ParsePosnetDate(f.GetValueOrDefault("da")) ?? default;
            report.SalesFrom = ParsePosnetDate(f.GetValueOrDefault("ss"));
            report.SalesTo = ParsePosnetDate(f.GetValueOrDefault("se"));

            // Receipt slots use keys "pa".."pg" and invoice slots use "fa".."fg"; values are
            // integer grosze.
            report.Rates = PosnetRates("p", f, ptuRates);
            report.InvoiceRates = PosnetRates("f", f, ptuRates);
            // The gross totals are sums over the emitted lines, since no total field is read here.
            report.GrossTotal = report.Rates.Sum(r => r.Gross);
            report.InvoiceGross = report.InvoiceRates.Sum(r => r.Gross);
            // The archive carries the gross only, so the VAT is computed from it.
            FillComputedVat(report.Rates);
            FillComputedVat(report.InvoiceRates);
            // The tax total covers receipt lines only; invoice VAT is computed but not added in.
            report.TaxTotal = report.Rates.Sum(r => r.Vat ?? 0);
            report.TaxComputed = true;
            report.ReceiptCount = ParseInt(f.GetValueOrDefault("pn"));
            report.InvoiceCount = ParseInt(f.GetValueOrDefault("fn"));
            // "ct" is in grosze like the slot totals, so "12345" becomes 123.45.
            report.CancelledAmount = Grosze(f.GetValueOrDefault("ct"));
            report.CancelledCount = ParseInt(f.GetValueOrDefault("cn"));
            report.NonFiscalCount = ParseInt(f.GetValueOrDefault("nn"));
            if (f.TryGetValue("si", out var signature) && !string.IsNullOrWhiteSpace(signature))
            {
                report.Signature = signature.Trim();
            }
            return report;
        }

        /// <summary>
        /// Builds the rate lines of one prefix from grosze totals and the PTU table. A letter
        /// absent from ptuRates reads as rate 0 through TryGetValue, which is why ContainsKey is
        /// checked separately.
        /// </summary>
        private static List<DailyReportRate> PosnetRates(string prefix, Dictionary<string, string> f, IReadOnlyDictionary<string, decimal> ptuRates)
        {
            var list = new List<DailyReportRate>();
            foreach (var letter in Letters)
            {
                var key = prefix + letter.ToLowerInvariant();
                var value = Grosze(f.GetValueOrDefault(key));
                ptuRates.TryGetValue(letter, out var rate);
                // True when the PTU value is 101 or the letter has no PTU entry; zero-valued lines
                // for such slots are dropped.
                var slotDefined = rate == 101 || !ptuRates.ContainsKey(letter);
                if (value == 0 && slotDefined)
                {
                    continue;
                }
                // Invoice lines are emitted only for nonzero slots, while receipt lines with zero
                // value stay listed for slots with a real PTU rate.
                if (value == 0 && prefix == "f")
                {
                    continue;
                }
                list.Add(new DailyReportRate
                {
                    Id = letter,
                    Rate = rate is 100 or 101 ? null : (ptuRates.ContainsKey(letter) ? rate : null),
                    Exempt = rate == 100,
                    Gross = value,
                });
            }
            return list;
        }

        /// <summary>
        /// Parses an integer count of grosze and scales it to currency units; null or non-integer
        /// text gives 0.
        /// </summary>
        private static decimal Grosze(string? v) =>
            long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var g) ? g / 100m : 0;

        internal static DateTime? ParsePosnetDate(string? v)
        {
            if (string.IsNullOrEmpty(v))
            {
                return null;
            }
            // Only the exact "yyyy-MM-dd;HH:mm" form, after trimming, is accepted.
            return DateTime.TryParseExact(v.Trim(), "yyyy-MM-dd;HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        }

        internal static DateTime? ParsePosnetIso(string? v)
        {
            if (string.IsNullOrEmpty(v))
            {
                return null;
            }
            // Returns the clock time as written and drops any offset without converting it to
            // local time.
            return DateTimeOffset.TryParse(v.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.DateTime : null;
        }

        // --- Novitus --------------------------------------------------------

        /// <summary>
        /// Novitus: the `#X`-delimited report — the unique number, the report date, the totals
        /// line and the sales range on the lines after it.
        /// </summary>
        public static DailyReportData? ParseNovitus101(string resp)
        {
            // A valid two-hex-digit checksum suffix is removed first, so it cannot end up in the
            // last line's date text.
            resp = StripNovitusCrc(resp);
            var x = resp.IndexOf("#X", StringComparison.Ordinal);
            if (x < 0)
            {
                return null;
            }
            // The lines after "#X" hold, in order, the unique number, the report date, the
            // '/'-separated totals and the sales start and end.
            var lines = resp.Substring(x + 2).Split('\r');
            if (lines.Length < 3)
            {
                return null;
            }
            var f = lines[2].Split('/');
            // The totals line needs at least 12 fields: f[0] is the report number, f[1]..f[7] are
            // the slot amounts A..G, f[8] the gross total, f[9] receipts and f[11] cancelled
            // receipts.
            if (f.Length < 12 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var no) || !DailyReportPointer.IsValidNumber(no))
            {
                return null;
            }

            var report = new DailyReportData
            {
                Protocol = PrinterProtocol.NOVITUS,
                PrinterUniqueNumber = lines[0].Trim(),
                ReportNumber = no,
                ReportAt = ParseNovitusDate(lines[1]) ?? default,
                SalesFrom = lines.Length > 3 ? ParseNovitusDate(lines[3]) : null,
                SalesTo = lines.Length > 4 ? ParseNovitusDate(lines[4]) : null,
                GrossTotal = ParseDecimal(f[8]),
                ReceiptCount = ParseInt(f[9]),
                NonFiscalCount = 0,
                CancelledCount = ParseInt(f[11]),
                RawResponse = resp,
            };

            // The seven fields before the currency code hold the rates of A..G.
            var cur = Array.FindLastIndex(f, s => s.Length > 0 && s.All(char.IsLetter));
            decimal[]? gross = null;
            // With fewer than seven fields before the currency code, no rates are read and every
            // slot rate stays null.
            if (cur >= 7)
            {
                report.Currency = f[cur];
                gross = f.Skip(cur - 7).Take(7).Select(ParseDecimal).ToArray();
            }
            for (var i = 0; i < 7; i++)
            {
                var tax = ParseDecimal(f[1 + i]);
                var rate = gross?[i];
                // Slots whose rate is 99.99, 101 or missing are dropped when their amount is zero;
                // all other slots are listed even at zero.
                if (rate is 99.99m or 101 || rate == null)
                {
                    if (tax == 0)
                    {
                        continue;
                    }
                }
                report.Rates.Add(new DailyReportRate
                {
                    Id = Letters[i],
                    Rate = rate is 98.99m or 99.99m or 100 or 101 ? null : rate,
                    Exempt = rate is 98.99m or 100,
                    Gross = tax,
                });
            }
            return report;
        }

        /// <summary>
        /// A record of a Novitus fiscal memory: id, report number, date, receipt count, gross,
        /// VAT and the totalizers.
        /// </summary>
        public sealed record NovitusFiscalRecord(
            int RecordId, int ReportNumber, DateTime? ReportAt, int ReceiptCount,
            int CancelledCount, decimal Gross, decimal Vat, int Prints, decimal CancelledAmount, decimal[] Totalizers, string Raw,
            DateTime? SalesFrom = null, DateTime? SalesTo = null);

        /// <summary>
        /// Parses one Novitus fiscal-memory record. Returns a bare record for types other than the
        /// daily-report ones, and null when the record does not parse. <c>SalesFrom</c>/<c>SalesTo</c>
        /// are the sales window the record carries.
        /// </summary>
        public static NovitusFiscalRecord? ParseNovitusFiscalRecord(string resp)
        {
            var x = resp.IndexOf("#X", StringComparison.Ordinal);
            if (x < 0)
            {
                return null;
            }
            // The record type is the leading integer before "#X", after any leading 'P' characters
            // and before the first ';'.
            var first = resp.Substring(0, x).TrimStart('P').Split(';')[0];
            if (!int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rtype))
            {
                return null;
            }
            // Other record types carry no report.
            if (rtype is not (37 or 32))
            {
                // Other types get a placeholder with the record type and the raw text, zero values
                // and no dates.
                return new NovitusFiscalRecord(rtype, 0, null, 0, 0, 0, 0, 0, 0, Array.Empty<decimal>(), resp);
            }
            // Splits the whole remainder, all lines included, on ';', '/' and CR, so field
            // positions run across line breaks.
            var f = resp.Substring(x + 2).Split(';', '/', '\r');
            if (f.Length < 12)
            {
                return null;
            }
            DateTime? at = null;
            // Fields 0..5 are two-digit year, month, day, hour, minute and second; the year is
            // offset by 2000, and an impossible date is left null instead of throwing.
            if (int.TryParse(f[0], out var yy) && int.TryParse(f[1], out var mm) && int.TryParse(f[2], out var dd)
                && int.TryParse(f[3], out var hh) && int.TryParse(f[4], out var mi) && int.TryParse(f[5], out var ss))
            {
                try { at = new DateTime(2000 + yy, mm, dd, hh, mi, ss); }
                catch (ArgumentOutOfRangeException) { }
            }
            var totalizers = new decimal[7];
            // The seven totalizers sit at fields 19..25; those past the end of the record stay 0.
            for (var i = 0; i < 7 && 19 + i < f.Length; i++)
            {
                totalizers[i] = ParseDecimal(f[19 + i]);
            }
            // The sales window is the first later line that carries two valid dates.
            DateTime? salesFrom = null, salesTo = null;
            // Searches the lines after the first one; each must split into at least 12 ';' parts,
            // so NovitusDate can read parts 0..5 and 6..11.
            foreach (var line in resp.Substring(x + 2).Split('\r').Skip(1))
            {
                var part = line.Split(';');
                if (part.Length < 12)
                {
                    continue;
                }
                var from = NovitusDate(part, 0);
                var to = NovitusDate(part, 6);
                if (from != null && to != null)
                {
                    salesFrom = from;
                    salesTo = to;
                    break;
                }
            }
            // Arguments follow the record's order: report number f[9], receipts f[6], cancelled
            // receipts f[7], gross f[10], VAT f[11], prints f[12] and cancelled amount f[17].
            return new NovitusFiscalRecord(
                rtype,
                ParseInt(f[9]),
                at,
                ParseInt(f[6]),
                ParseInt(f[7]),
                ParseDecimal(f[10]),
                ParseDecimal(f[11]),
                f.Length > 12 ? ParseInt(f[12]) : 0,
                f.Length > 17 ? ParseDecimal(f[17]) : 0,
                totalizers,
                resp,
                salesFrom,
                salesTo);
        }

        /// <summary>
        /// Reads six consecutive integers from index i as year offset by 2000, month, day, hour,
        /// minute and second; any non-integer or impossible value gives null.
        /// </summary>
        private static DateTime? NovitusDate(string[] f, int i)
        {
            var v = new int[6];
            for (var j = 0; j < 6; j++)
            {
                if (!int.TryParse(f[i + j], NumberStyles.Integer, CultureInfo.InvariantCulture, out v[j]))
                {
                    return null;
                }
            }
            try { return new DateTime(2000 + v[0], v[1], v[2], v[3], v[4], v[5]); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        /// <summary>
        /// The JPK catalogue number of the last closed report.
        /// </summary>
        public static long? ParseNovitusLastJpkId(string resp)
        {
            // The catalogue number is the part before the first ';' on the second line after "#X";
            // the reply gives null when it has fewer than two lines or that part is not an
            // integer.
            var x = resp.IndexOf("#X", StringComparison.Ordinal);
            if (x < 0)
            {
                return null;
            }
            var lines = resp.Substring(x + 2).Split('\r');
            if (lines.Length < 2)
            {
                return null;
            }
            return long.TryParse(lines[1].Split(';')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
        }

        /// <summary>`@PMD` reply: status/document type on the first line, then the Base64-url report payload.</summary>
        public sealed record NovitusPmd(int Status, int DocumentType, string Data);

        public static NovitusPmd? ParseNovitusPmd(string resp)
        {
            var start = resp.IndexOf("@PMD", StringComparison.Ordinal);
            if (start < 0)
            {
                return null;
            }
            resp = StripNovitusCrc(resp);
            var lines = resp.Substring(start + 4).Split('\r');
            var f = lines[0].Split('/');
            if (f.Length < 1 || !int.TryParse(f[0], out var status))
            {
                return null;
            }
            // A missing or non-integer document type reads as 0, while a non-integer status
            // rejects the reply.
            var type = f.Length > 1 && int.TryParse(f[1], out var dt) ? dt : 0;
            // The payload is taken to be the longest line after the header line, so shorter
            // trailing lines are ignored.
            var payload = lines.Skip(1).OrderByDescending(s => s.Length).FirstOrDefault() ?? "";
            // When no later line has content, the payload is whatever follows the first space on
            // the header line.
            if (payload.Length == 0 && lines[0].Contains(' '))
            {
                payload = lines[0].Substring(lines[0].IndexOf(' ') + 1);
            }
            return new NovitusPmd(status, type, payload.Trim());
        }

        /// <summary>Decodes a Novitus JPK payload: Base64-url, then raw DEFLATE or zlib, then windows-1250 text.</summary>
        public static string? DecodeNovitusJpk(string base64Url)
        {
            if (string.IsNullOrWhiteSpace(base64Url))
            {
                return null;
            }
            // Base64-url text can itself end in two hex-looking characters, so the text is tried
            // both whole and without a possible trailing checksum.
            List<string> candidates = [base64Url];
            if (base64Url.Length > 2 && IsHex(base64Url.Substring(base64Url.Length - 2)))
            {
                candidates.Add(base64Url.Substring(0, base64Url.Length - 2));
            }
            foreach (var data in candidates)
            {
                var bytes = Base64UrlDecode(data);
                if (bytes == null || bytes.Length == 0)
                {
                    continue;
                }
                // 0x78 marks a zlib header; the other framing is tried as well.
                var json = Inflate(bytes, bytes[0] == 0x78) ?? Inflate(bytes, bytes[0] != 0x78);
                if (json == null)
                {
                    continue;
                }
                try
                {
                    // Parsing only checks that the text is JSON; the document is disposed and the
                    // original string returned, and the first candidate that parses wins.
                    using var _ = JsonDocument.Parse(json);
                    return json;
                }
                catch (JsonException) { }
            }
            return null;
        }

        /// <summary>JPK report: `JPK/content` array containing the `rapDob` element.</summary>
        public static DailyReportData? ParseNovitusJpkReport(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The report may sit under a "JPK" wrapper or at the root; either way "content"
                // must be an array.
                if (root.TryGetProperty("JPK", out var jpk))
                {
                    root = jpk;
                }
                if (!root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }
                JsonElement rap = default;
                var found = false;
                // Only the first content item with a "rapDob" property is used.
                foreach (var item in content.EnumerateArray())
                {
                    if (item.TryGetProperty("rapDob", out rap))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    return null;
                }
                var report = new DailyReportData
                {
                    Protocol = PrinterProtocol.NOVITUS,
                    ReportNumber = GetInt(rap, "nrRap"),
                    SalesFrom = GetUtcAsLocal(rap, "rozpSprzed"),
                    SalesTo = GetUtcAsLocal(rap, "zakSprzed"),
                    ReportAt = GetUtcAsLocal(rap, "zakRap") ?? default,
                    GrossTotal = GetGrosze(rap, "sprzedBrutto"),
                    TaxTotal = GetGrosze(rap, "podatekNal"),
                    Currency = rap.TryGetProperty("waluta", out var cur) && cur.ValueKind == JsonValueKind.String ? cur.GetString() ?? "PLN" : "PLN",
                    ReceiptCount = GetInt(rap, "liczbaPar"),
                    InvoiceCount = GetInt(rap, "liczbaFa"),
                    CancelledCount = GetInt(rap, "liczbaParAnul"),
                    CancelledAmount = GetGrosze(rap, "wartParAnul"),
                    NonFiscalCount = GetInt(rap, "dokNiefisk"),
                    // The JPK document as received.
                    OriginalDocument = json,
                };
                if (root.TryGetProperty("podmiot1", out var owner) && owner.TryGetProperty("nrUnik", out var uniq) && uniq.ValueKind == JsonValueKind.String)
                {
                    // The unique number comes from "podmiot1"/"nrUnik" and is left unset when
                    // absent or not a string.
                    report.PrinterUniqueNumber = uniq.GetString() ?? "";
                }
                // stPTU: a numeric `wart` is the rate in hundredths of a percent; any other value
                // marks the slot exempt.
                var ptu = new Dictionary<string, (decimal? Rate, bool Exempt)>();
                if (rap.TryGetProperty("stPTU", out var slots) && slots.ValueKind == JsonValueKind.Array)
                {
                    foreach (var slot in slots.EnumerateArray())
                    {
                        var id = slot.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                        if (slot.TryGetProperty("wart", out var w))
                        {
                            // For example, a "wart" of 2300 becomes rate 23. A slot without "wart"
                            // is left out of the table, and its sales lines then get no rate and
                            // no exemption.
                            ptu[id] = w.ValueKind == JsonValueKind.Number ? (w.GetDecimal() / 100, false) : (null, true);
                        }
                    }
                }
                report.Rates = JpkSales(rap, "sprzedPar", ptu);
                report.InvoiceRates = JpkSales(rap, "sprzedFa", ptu);
                report.InvoiceGross = report.InvoiceRates.Sum(r => r.Gross);
                // When "sprzedBrutto" is absent or zero, the receipt section's "sumaBrutto" is
                // used instead.
                if (report.GrossTotal == 0 && rap.TryGetProperty("sprzedPar", out var sales))
                {
                    report.GrossTotal = GetGrosze(sales, "sumaBrutto");
                }
                if (rap.TryGetProperty("podpis", out var sig) && sig.TryGetProperty("RSA", out var rsa) && rsa.ValueKind == JsonValueKind.String)
                {
                    report.Signature = rsa.GetString();
                }
                return report;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Each "wartWgPTU" row becomes one line carrying the row's net and VAT, so FillComputedVat
        /// leaves these lines unchanged.
        /// </summary>
        private static List<DailyReportRate> JpkSales(JsonElement rap, string name, Dictionary<string, (decimal? Rate, bool Exempt)> rates)
        {
            var list = new List<DailyReportRate>();
            if (!rap.TryGetProperty(name, out var sales) || !sales.TryGetProperty("wartWgPTU", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return list;
            }
            foreach (var row in arr.EnumerateArray())
            {
                var idStPTU = row.TryGetProperty("idStPTU", out var idEl) ? idEl.GetString() ?? "" : "";
                var net = GetGrosze(row, "netto");
                var vat = GetGrosze(row, "vat");
                // An explicit brutto wins over net + vat.
                var gross = row.TryGetProperty("brutto", out _) ? GetGrosze(row, "brutto") : net + vat;
                // An id without a stPTU entry gets the default tuple: no rate and not exempt.
                rates.TryGetValue(idStPTU, out var rate);
                list.Add(new DailyReportRate
                {
                    Id = idStPTU,
                    Rate = rate.Rate,
                    Exempt = rate.Exempt,
                    Gross = gross,
                    Net = net,
                    Vat = vat,
                });
            }
            return list;
        }

        /// <summary>
        /// Returns 0 when the property is missing, is not a number or does not fit in an int.
        /// </summary>
        private static int GetInt(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

        private static decimal GetGrosze(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var g) ? g / 100m : 0;

        /// <summary>
        /// Timestamps without an offset are read as UTC, then converted to this machine's local
        /// zone and returned as a plain local clock time.
        /// </summary>
        private static DateTime? GetUtcAsLocal(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return DateTimeOffset.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
                ? TimeZoneInfo.ConvertTime(d, TimeZoneInfo.Local).DateTime
                : null;
        }

        internal static DateTime? ParseNovitusDate(string v)
        {
            if (string.IsNullOrEmpty(v) || v.Length < 16)
            {
                return null;
            }
            // Uses the first sixteen characters in the "yyyy-MM-dd HH:mm" form, so trailing text
            // on the line is ignored.
            return DateTime.TryParseExact(v.Substring(0, 16), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        }

        private static bool IsHex(string s) => s.All(Uri.IsHexDigit);

        internal static string StripNovitusCrc(string content)
        {
            // Content is returned unchanged unless it ends in two hex digits that match the
            // checksum of the rest.
            if (content.Length < 3 || !IsHex(content.Substring(content.Length - 2)))
            {
                return content;
            }
            var crc = content.Substring(content.Length - 2).ToUpperInvariant();
            var body = content.Substring(0, content.Length - 2);
            // The checksum may cover the body with or without a leading 'P'; if neither matches,
            // the hex ending is treated as data and kept.
            return NovitusCrc(body) == crc || (body.StartsWith('P') && NovitusCrc(body.Substring(1)) == crc) ? body : content;
        }

        /// <summary>
        /// XORs the windows-1250 bytes into a start value of 0xFF and returns two uppercase hex
        /// digits; for example, "AB" gives 0xFF ^ 0x41 ^ 0x42 = 0xFC, or "FC".
        /// </summary>
        internal static string NovitusCrc(string s)
        {
            byte c = 0xff;
            foreach (var b in Encoding.GetEncoding("windows-1250").GetBytes(s))
            {
                c ^= b;
            }
            return c.ToString("X2");
        }

        internal static byte[]? Base64UrlDecode(string s)
        {
            // Maps the URL alphabet back to standard Base64 and restores the padding.
            var t = s.Trim().Replace('-', '+').Replace('_', '/');
            switch (t.Length % 4)
            {
                // Length 2 mod 4 needs "==" and 3 mod 4 needs "=", so a six-character input
                // becomes eight characters; length 1 mod 4 cannot be valid Base64.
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

        private static string? Inflate(byte[] bytes, bool zlib)
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                using Stream stream = zlib ? new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionMode.Decompress)
                                           : new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress);
                using var output = new MemoryStream();
                // Reads in 8 KiB chunks and abandons the stream as soon as the total would pass
                // MaxInflated.
                var buffer = new byte[8192];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + n > MaxInflated)
                    {
                        return null;
                    }
                    output.Write(buffer, 0, n);
                }
                if (output.Length == 0)
                {
                    return null;
                }
                var text = Encoding.GetEncoding("windows-1250").GetString(output.ToArray());
                // Decoded text must start with '{' after leading whitespace; other output is taken
                // to be a wrong framing and returns null.
                return text.TrimStart().StartsWith('{') ? text : null;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// A comma decimal separator is turned into a dot, so "12,50" parses as 12.50. Blank or
        /// unparsable text gives 0.
        /// </summary>
        internal static decimal ParseDecimal(string v) =>
            string.IsNullOrWhiteSpace(v) ? 0 : (decimal.TryParse(v.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0);

        /// <summary>
        /// Trims before parsing; null, blank or non-integer text gives 0.
        /// </summary>
        internal static int ParseInt(string? v) =>
            int.TryParse(v?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;

        // Cap on inflated JPK responses, a decompression-bomb safety limit (4 MiB).
        private const int MaxInflated = 4 * 1024 * 1024;
    }
}
