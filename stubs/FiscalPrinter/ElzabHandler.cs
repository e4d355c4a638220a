// Stand-in for the ELZAB STX protocol of a fiscal printer: frames "STX <id><frame>/<max>
// <transformation><direction><sender> <command GS fields> <CRC16> ETX", amounts in złoty,
// errors as "ERR GS A<code> GS B<info>".
using System.Globalization;
using System.Text;

namespace FiscalPrinterStandIn;

public sealed class ElzabHandler(PrinterState s) : IProtocolHandler
{
    private const char GS = '\u001d', RS = '\u001e';
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static string Code(Fault f) => f switch
    {
        Fault.NoTransaction => "449",
        Fault.TransactionOpen or Fault.IdzPending => "448",
        Fault.BadVat => "423",
        Fault.Blocked => "440",
        Fault.BadTotal => "465",
        Fault.BadDiscount => "435",
        Fault.NoLines => "482",
        Fault.NoReport => "226",
        Fault.DailyReportRequired => "411",
        Fault.NoDocument => "494",
        _ => "1",
    };

    /// <summary>Opisy błędów, które ta drukarka zgłasza (rozkaz XCR).</summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["1"] = "Nieznany rozkaz", ["226"] = "Brak rekordu w pamięci fiskalnej", ["411"] = "Należy wykonać raport dobowy",
        ["423"] = "Brak stawki podatku dla towaru", ["435"] = "Rabat lub narzut zbyt duży", ["440"] = "Towar zablokowany",
        ["448"] = "Paragon jest już otwarty", ["449"] = "Paragon nie jest otwarty", ["465"] = "Suma końcowa niezgodna z przesłaną",
        ["482"] = "Brak pozycji na paragonie", ["494"] = "Brak elementów",
    };

    private static string Crc(string body) => PosnetHandler.Crc(Encoding.GetEncoding("windows-1250").GetBytes(body)).ToString("X4");

    private static string Frame(string id, IEnumerable<string> payload)
    {
        string body = id + "0101" + "0<P" + string.Join(GS, payload);
        return "\x02" + body + Crc(body) + "\x03";
    }

    private static long Grosze(string zl) => (long)Math.Round(decimal.Parse(zl, NumberStyles.Number, Inv) * 100);
    private static string Zl(long grosze) => (grosze / 100m).ToString("0.00", Inv);

    public string? Handle(string frame)
    {
        string body = frame[1..^5];
        string id = body.Length >= 4 ? body[..4] : "0000";
        if (!string.Equals(Crc(body), frame[^5..^1], StringComparison.OrdinalIgnoreCase))
            return Frame(id, ["ERR", "ASC"]);
        var parts = body[11..].Split(GS);
        var p = parts.Skip(1).Where(x => x.Length > 0).GroupBy(x => x[0]).ToDictionary(g => g.Key, g => g.First()[1..]);
        try
        {
            return Frame(id, [parts[0], .. Execute(parts[0], p)]);
        }
        catch (PrinterException ex)
        {
            return Frame(id, ["ERR", "A" + Code(ex.Fault), "B" + parts[0]]);
        }
    }

    private IEnumerable<string> Execute(string cmd, Dictionary<char, string> p)
    {
        switch (cmd)
        {
            case "ySR":
                return p.GetValueOrDefault('R') switch
                {
                    "1" => ["A" + (s.Open != null ? 1 : 0), "B0", "C0", "D0"],
                    // Stan pamięci e-dokumentów: A transakcja otwarta, B liczba e-dokumentów jeszcze nieprzyjętych przez serwer.
                    "2" => ["A" + (s.Open != null ? 1 : 0), "B" + s.EDocuments.Count(d => d.Delivered != true)],
                    _ => ["A0"],
                };
            case "SQR":
                if (p.GetValueOrDefault('A') != "6") throw new PrinterException(Fault.BadCommand);
                // Doby z e-dokumentami: „doba/numer ostatniego paragonu” rozdzielone RS.
                return ["A" + string.Join(RS, s.EDocuments.GroupBy(d => d.Day).OrderBy(g => g.Key).Select(g => g.Key + "/" + g.Max(d => d.NoInDay)))];
            case "FNR": return ["A" + s.ReceiptNoInDay, "B" + s.NextReportNo, "C" + (s.NextReportNo - 1)];
            case "SER": return ["A" + s.UniqueNo];
            case "LPC": return ["A40"];
            case "LOR":
                s.PendingIdz = p.GetValueOrDefault('A');
                s.PendingServer = p.GetValueOrDefault('B');
                s.Begin();
                return [];
            case "LIT":
                s.AddLine(p['A'], decimal.Parse(p['B'], Inv), PrinterState.SlotOf(p['C'][0]), Grosze(p['D']), Grosze(p['E']));
                return [];
            case "LNI": s.SetNip(p['A']); return [];
            case "LAL": s.SetDiscount(Grosze(p['A'])); return [];
            case "LPK": s.AddPackaging((p['D'] == "2" ? -1 : 1) * long.Parse(p['B'], Inv) * Grosze(p['C'])); return [];
            case "LCL":
                if (p.GetValueOrDefault('R') == "B") { s.Cancel(); return []; }
                s.End(Grosze(p['A']), Protocol.Elzab);
                return [];
            case "dJR":
                var doc = s.EDocuments.FirstOrDefault(d => d.NoInDay == int.Parse(p['A'], Inv) && d.Day == int.Parse(p['B'], Inv))
                    ?? throw new PrinterException(Fault.NoDocument);
                // C: stan wysyłki (EDocument.DeliveryCode).
                return ["A" + doc.Idz, "B" + doc.Jws, "C" + doc.DeliveryCode];
            case "XCR":
                var code = p.GetValueOrDefault('A') ?? "";
                return ["A" + (Texts.TryGetValue(code, out var text) ? text : "Błąd " + code)];
            case "RRP": s.DailyReport(); return [];
            case "RDR":
                var r = s.Report(int.Parse(p['A'], Inv));
                return ["A" + r.Number,
                    "B" + "A" + Amounts(r.Gross) + RS + "E" + Zl(r.Gross.Sum()),
                    "E" + RatesText(),
                    "F" + $"A{r.From ?? r.At:yyMMddHHmm}{RS}B{r.To ?? r.At:yyMMddHHmm}{RS}C{r.At:yyMMddHHmm}",
                    "G" + $"A{r.Receipts}{RS}B0{RS}C0{RS}D{Zl(r.CancelledAmount)}{RS}E{r.Cancelled}",
                    "IPLN"];
            case "TTR":
                return ["A" + Amounts(s.DayGross), "B" + s.DayReceipts, "C" + Zl(s.DayCancelledAmount), "D" + s.DayCancelled, "E" + RatesText(), "F" + s.NextReportNo];
            case "YJR": return ["A" + (s.EReceipts ? 1 : 0)];
            case "YJW": s.EReceipts = p.GetValueOrDefault('A') == "1"; return [];
            case "YiR": return ["A" + s.Network[0], "B" + s.Network[1], "C" + s.Network[2], "D" + s.Network[3], "E" + s.Network[4], "F" + (s.Dhcp ? 1 : 0)];
            case "YiW":
                s.Dhcp = p.GetValueOrDefault('F') == "1";
                s.Network = [p.GetValueOrDefault('A') ?? s.Network[0], p.GetValueOrDefault('B') ?? s.Network[1], p.GetValueOrDefault('C') ?? s.Network[2],
                    p.GetValueOrDefault('D') ?? "", p.GetValueOrDefault('E') ?? ""];
                return [];
            default: throw new PrinterException(Fault.BadCommand);
        }
    }

    private static string Amounts(long[] gross) =>
        string.Concat(gross.Select((g, i) => g == 0 ? "" : PrinterState.Letters[i] + Zl(g)));

    private static string RatesText() => string.Join(RS, PrinterState.Rates.Select((r, i) =>
        PrinterState.Letters[i] + (r == 100 ? "=" : r == 101 ? "?" : r.ToString("0.##", Inv))));
}
