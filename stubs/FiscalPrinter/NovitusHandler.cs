// Stand-in for the NOVITUS protocol of a fiscal printer: frames "ESC P <body> <xor checksum> ESC \",
// amounts in złoty, query replies "<ps>#X<data>", status bytes for ENQ/DLE, the last error code
// read back with "1#e".
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FiscalPrinterStandIn;

public sealed class NovitusHandler(PrinterState s) : IProtocolHandler
{
    private static readonly Regex Parts = new(@"^(?<ps>[0-9;]*)(?<cmd>@EPAR|@EPNG|@PMI|\?EPAR|\?EDB|!EDB|\?if|!if|\^c|\$[a-zA-Z]|#[a-zA-Z])(?<data>.*)$", RegexOptions.Singleline);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private string _lastError = "0";
    private string _mode = "2";
    /// <summary>Numer pamięci dokumentów (jedna pamięć chroniona).</summary>
    private const int MemoryNo = 1;

    private static string Code(Fault f) => f switch
    {
        Fault.NoTransaction => "21",
        Fault.TransactionOpen => "1002",
        Fault.BadVat => "39",
        Fault.Blocked => "18",
        Fault.BadTotal => "27",
        Fault.BadDiscount => "1004",
        Fault.NoLines => "23",
        Fault.NoReport => "1025",
        Fault.DailyReportRequired => "1116",
        Fault.IdzPending => "1031",
        Fault.BadCommand => "1022",
        Fault.NoDocument => "1046",
        _ => "4",
    };

    public static string Checksum(string body)
    {
        byte c = 0xff;
        foreach (var b in Encoding.GetEncoding("windows-1250").GetBytes(body)) c ^= b;
        return c.ToString("X2");
    }

    private static string Reply(string body) => "\x1bP" + body + Checksum(body) + "\x1b\\";
    private static long Grosze(string zl) => (long)Math.Round(decimal.Parse(zl, NumberStyles.Number, Inv) * 100);
    private static string Zl(long grosze) => (grosze / 100m).ToString("0.00", Inv);

    public string? Handle(string frame)
    {
        if (frame == "\x05")
            return ((char)(0x60 | 0x08 | (_lastError == "0" ? 0x04 : 0) | (s.Open != null ? 0x02 : 0))).ToString();
        if (frame == "\x10")
            return ((char)(0x70 | 0x04)).ToString();
        string body = frame[2..^4];
        var m = Parts.Match(body);
        string cmd = m.Success ? m.Groups["cmd"].Value : "?";
        string ps = m.Groups["ps"].Value, data = m.Groups["data"].Value;
        bool query = cmd is "#n" or "#v" or "#c" or "#s" or "?EPAR" or "?EDB" or "?if" or "@EPNG" or "@PMI" || cmd == "^c" && ps == "0";
        if (cmd == "#e")
            return Reply("1#E" + _lastError);
        _lastError = "0";
        try
        {
            string? result = Execute(ps, cmd, data);
            return query ? Reply(ps.Split(';')[0] + "#X" + result) : null;
        }
        catch (Exception ex) when (ex is PrinterException or FormatException or IndexOutOfRangeException or KeyNotFoundException)
        {
            _lastError = ex is PrinterException pe ? Code(pe.Fault) : "4";
            return query ? Reply("1#E" + _lastError) : null;
        }
    }

    private string? Execute(string ps, string cmd, string data)
    {
        var f = data.Split('/');
        switch (cmd)
        {
            case "#n": return s.UniqueNo;
            case "#v": return "NOVITUS (stand-in)/1.00/";
            case "#c":
                return string.Join('/', s.DayGross.Select(Zl)) + $"/{s.DayReceipts}/{Zl(s.DayCancelledAmount)}/{s.DayCancelled}/{s.NextReportNo}/{s.ReceiptCount}/"
                    + string.Join('/', PrinterState.Rates.Select(r => r.ToString("0.00", Inv))) + "/";
            case "$h": s.Begin(); return null;
            case "$l":
                var l = data.Split('\r');
                var v = l[2].Split('/');
                s.AddLine(l[0], decimal.Parse(l[1], Inv), PrinterState.SlotOf(v[0][0]), Grosze(v[1]), Grosze(v[2]));
                return null;
            case "$c": s.SetNip(f[0]); return null;
            case "$L": s.SetDiscount(Grosze(f[0])); return null;
            case "$o":
                var q = data.Split('\r')[1].Split('/');
                s.AddPackaging((ps == "2" ? -1 : 1) * long.Parse(q[0], Inv) * Grosze(q[1]));
                return null;
            case "$e":
                if (ps == "0") { s.Cancel(); return null; }
                var end = data.Split('\r')[^1].Split('/');
                s.End(Grosze(end[1]), Protocol.Novitus);
                return null;
            case "@EPAR" when ps == "3":
                if (s.PendingIdz != null) throw new PrinterException(Fault.IdzPending);
                var texts = data.Split('\r');
                s.PendingIdz = texts[0];
                s.PendingServer = texts.Length > 1 && texts[1].Length > 0 ? texts[1] : null;
                return null;
            case "@EPAR":
                _mode = f[0];
                s.EReceipts = _mode != "0";
                s.EReceiptServer = data.Length > f[0].Length ? data[(f[0].Length + 1)..].TrimEnd('\r') : "";
                return null;
            case "?EPAR": return $"{_mode}/{s.EReceiptServer}\r";
            case "@EPNG":
                // Próba połączenia z ustawionym serwerem: bez odpowiedzi HTTP — błąd połączenia (7).
                int http = s.TestEReceiptServer();
                return http == 0 ? "//7/" : $"0/{http}/0/";
            case "^c" when ps == "0": return s.CodePage;
            case "^c": s.CodePage = f[0]; return null;
            case "#r": s.DailyReport(); return null;
            case "#s":
                var n = ps.Split(';');
                // 210: pamięć dokumentów (numer;nazwa) i numer najnowszego JPK.
                if (n[0] == "210") return $"{MemoryNo};{s.UniqueNo}.{MemoryNo}\r{s.EDocuments.Count}\r";
                if (n[0] != "101") throw new PrinterException(Fault.BadCommand);
                if (n.Length == 1 && s.Reports.Count == 0) return "";
                return Report(n.Length > 1 ? s.Report(int.Parse(n[1], Inv)) : s.Reports[^1]);
            case "@PMI":
                // 1 — pierwszy dokument o numerze JPK nie mniejszym, 0 — nie większym od podanego.
                long from = long.Parse(f[0], Inv);
                long at = ps == "1" ? Math.Max(from, 1) - 1 : Math.Min(from, s.EDocuments.Count) - 1;
                if (at < 0 || at >= s.EDocuments.Count) throw new PrinterException(Fault.NoDocument);
                return Record(s.EDocuments[(int)at], (int)at);
            case "?if": return $"{(s.Dhcp ? 1 : 0)}/{string.Join('/', s.Network)}/";
            case "!if": s.Dhcp = f[0] == "1"; s.Network = f[1..6]; return null;
            case "?EDB": return (s.PaperDailyReport ? "1" : "0") + "/";
            case "!EDB": s.PaperDailyReport = f[2] == "1"; return null;
            default: throw new PrinterException(Fault.BadCommand);
        }
    }

    /// <summary>
    /// Rekord pamięci: status (stan wysyłki, <see cref="EDocument.DeliveryCode"/>) /
    /// typ 1 (paragon) / rozmiar / pozycja / numer JPK, wiersz nabywcy (pusty) i JWS.
    /// </summary>
    private static string Record(EDocument d, int position) =>
        $"@PMD{d.DeliveryCode}/1/{d.Jws.Length}/{position}/{position + 1}\r\r{d.Jws}";

    /// <summary>Raport dobowy: numer unikatowy, data, linia sum (numer/A..G/suma/paragony/anulowane/stawki/waluta), zakres sprzedaży.</summary>
    private string Report(DailyReport r) =>
        $"{s.UniqueNo}\r{r.At:yyyy-MM-dd HH:mm}\r{r.Number}/{string.Join('/', r.Gross.Select(Zl))}/{Zl(r.Gross.Sum())}/{r.Receipts}/{Zl(r.CancelledAmount)}/{r.Cancelled}/"
        + string.Join('/', PrinterState.Rates.Select(x => x.ToString("0.00", Inv))) + "/PLN\r"
        + $"{r.From ?? r.At:yyyy-MM-dd HH:mm}\r{r.To ?? r.At:yyyy-MM-dd HH:mm}";
}
