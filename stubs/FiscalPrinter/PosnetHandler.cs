// Stand-in for the POSNET protocol of a fiscal printer: frames "STX cmd TAB field… TAB #crc ETX",
// fields as two-letter codes, amounts in grosze, errors as "cmd TAB ?code".
using System.Globalization;
using System.Text;

namespace FiscalPrinterStandIn;

public sealed class PosnetHandler(PrinterState s, Func<int> port) : IProtocolHandler
{
    private int _handle;
    private int _bufferCursor;

    private static string Code(Fault f) => f switch
    {
        Fault.NoTransaction => "2005",
        Fault.TransactionOpen => "2038",
        Fault.BadVat => "2000",
        Fault.Blocked => "2106",
        Fault.BadTotal => "2008",
        Fault.BadDiscount => "2601",
        Fault.NoLines => "1992",
        Fault.NoReport => "384",
        Fault.IdzPending => "4258",
        Fault.DailyReportRequired => "383",
        Fault.NoDocument => "1016",
        _ => "1",
    };

    public static ushort Crc(byte[] bytes)
    {
        ushort crc = 0;
        foreach (byte b in bytes)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    private static string Frame(string cmd, IEnumerable<string> fields)
    {
        string body = cmd + "\t" + string.Concat(fields.Select(f => f + "\t"));
        return "\x02" + body + "#" + Crc(Encoding.GetEncoding("windows-1250").GetBytes(body)).ToString("x4") + "\x03";
    }

    public string? Handle(string frame)
    {
        int hash = frame.LastIndexOf('#');
        var parts = frame[1..(hash < 0 ? ^1 : hash)].Split('\t', StringSplitOptions.RemoveEmptyEntries);
        string cmd = parts[0];
        if (cmd == s.DropConnectionOn) throw new IOException("zerwane połączenie");
        var p = parts.Skip(1).Where(x => x.Length >= 2).GroupBy(x => x[..2]).ToDictionary(g => g.Key, g => g.First()[2..]);
        try
        {
            return Frame(cmd, Execute(cmd, p));
        }
        catch (PrinterException ex)
        {
            return Frame(cmd, ["?" + Code(ex.Fault)]);
        }
    }

    private static long L(Dictionary<string, string> p, string k) => long.Parse(p[k], CultureInfo.InvariantCulture);
    private static string Tf(bool v) => v ? "T" : "N";
    private static string Rate(decimal r) => r.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

    private IEnumerable<string> Execute(string cmd, Dictionary<string, string> p)
    {
        switch (cmd)
        {
            case "!sdev": return ["ds0", "qeT", "peF", "tl0"];
            case "strns": return ["to" + (s.Open != null ? 1 : 0), "ts0"];
            case "scnt": return ["bn" + s.ReceiptCount, "hn" + s.Printouts.Count, "bc0", "nu" + s.UniqueNo];
            case "dbchkplu": return ["bl" + Tf(s.IsBlocked(p["na"], int.Parse(p["vt"])))];
            case "eparagonstatusget": return ["st" + Tf(s.EReceipts)];
            case "eparagonstatusset": s.EReceipts = p.GetValueOrDefault("st") == "1"; return [];
            case "cancelledsaleprintcfgget": return ["en" + Tf(s.PrintCancelled)];
            case "cancelledsaleprintcfgset": s.PrintCancelled = p.GetValueOrDefault("en") == "1"; return [];
            case "eparagonidznext":
                if (s.PendingIdz != null) throw new PrinterException(Fault.IdzPending);
                s.PendingIdz = p["id"];
                s.PendingServer = p.GetValueOrDefault("ad");
                return ["ha" + ++_handle];
            case "eparagonidzcancel": s.PendingIdz = null; return [];
            case "eparagonbufferget":
                var last = s.EDocuments.LastOrDefault();
                return last == null ? ["st4", "di0"] : ["st" + last.DeliveryCode, "di" + last.ReceiptNo];
            case "trinit": s.Begin(); return [];
            case "trline":
                s.AddLine(p["na"], decimal.Parse(p["il"], CultureInfo.InvariantCulture), int.Parse(p["vt"]), L(p, "pr"), null);
                return [];
            case "trnipset": s.SetNip(p["ni"]); return [];
            case "trdiscntsubtot": s.SetDiscount(L(p, "rw")); return [];
            case "trpack": s.AddPackaging((p.ContainsKey("ne") ? -1 : 1) * L(p, "wa")); return [];
            case "ftrcfg":
                (s.Open ?? throw new PrinterException(Fault.NoTransaction)).Cashier = p.GetValueOrDefault("cc");
                return [];
            case "trpayment":
                if (s.Open == null) throw new PrinterException(Fault.NoTransaction);
                return [];
            case "trend": s.End(L(p, "to"), Protocol.Posnet); return [];
            case "hardprncancel": s.Cancel(); return [];
            case "dailyrep": s.DailyReport(); return [];
            case "stot":
                return [$"no{s.NextReportNo}", .. Slots("p", s.DayGross), $"pn{s.DayReceipts}", .. Slots("f", new long[7]), "fn0",
                    $"ct{s.DayCancelledAmount}", $"cn{s.DayCancelled}", "cc0", "ft0", "fl0", "nf0", "bc0", "le0", "oe0", "tf0",
                    .. PrinterState.Rates.Select((r, i) => "v" + char.ToLowerInvariant(PrinterState.Letters[i]) + Rate(r))];
            case "fmrecrd":
                var rep = s.Report(int.Parse(p["no"]));
                return [$"no{rep.Number}", $"tm{rep.At:yyyy-MM-ddTHH:mm:ss}", $"ss{rep.From:yyyy-MM-dd;HH:mm}", $"se{rep.To:yyyy-MM-dd;HH:mm}",
                    .. Slots("p", rep.Gross), $"pn{rep.Receipts}", $"ct{rep.CancelledAmount}", $"cn{rep.Cancelled}", "fn0", "nn0"];
            case "dayreportprintcfgget": return ["en" + (s.PaperDailyReport ? "1" : "0")];
            case "dayreportprintcfgset": s.PaperDailyReport = p.GetValueOrDefault("en") == "1"; return [];
            case "sid": return ["nmPOSNET (stand-in)", "vr1.00"];
            case "prnwidthget": return ["wd1"];
            case "getrealid": return ["nu" + s.UniqueNo];
            case "eparagondefaultget": return ["ad" + s.EReceiptServer, "ct0", "giF", "tdT"];
            case "eparagondefaultset": s.EReceiptServer = p.GetValueOrDefault("ad") ?? ""; return [];
            case "pccfgget":
                return p.GetValueOrDefault("pi") == "1" ? ["id4", "pr0", "cp" + (s.CodePage == "0" ? "0" : "1"), "no" + port()] : ["id1", "pr0", "cp0", "no0"];
            case "pccfgset": s.CodePage = p.GetValueOrDefault("cp") ?? s.CodePage; return [];
            case "eparagonscheduleset":
            case "eparagonbufferoverrideset": return [];
            case "eparagonconnectiontest":
                int http = s.TestEReceiptServer();
                return http == 0 ? ["cu7"] : ["ht" + http, "cu0"];
            case "tcpipcfgget":
                return ["ip" + s.Network[0], "ma" + s.Network[1], "ge" + s.Network[2], "dp" + s.Network[3], "da" + s.Network[4], "dh" + Tf(s.Dhcp)];
            case "tcpipcfgset":
                s.Dhcp = p.GetValueOrDefault("dh") == "1";
                s.Network = [p.GetValueOrDefault("ip") ?? s.Network[0], p.GetValueOrDefault("ma") ?? s.Network[1], p.GetValueOrDefault("ge") ?? s.Network[2],
                    p.GetValueOrDefault("dp") ?? "", p.GetValueOrDefault("da") ?? ""];
                return [];
            case "scomm": return ["fsT", "tdF", "nu" + s.UniqueNo];
            case "sfsk": return ["rd" + s.Reports.Count, .. s.Reports.Count > 0 ? new[] { $"tm{s.Reports[^1].At:yyyy-MM-ddTHH:mm:ss}" } : []];
            case "sprn": return ["pr0"];
            case "rtcget": return ["tm" + DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)];
            case "repositoryeventhubstate":
            case "repositorywebapistate": return ["ds" + DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture), "lrT"];
            case "usbdrvtypeget": return ["ty0"];
            case "eparagonbuffersummaryget":
                return ["ne" + s.EDocuments.Count(d => d.Delivered == null), "fi0", "ft" + s.EDocuments.Count(d => d.Delivered == false), "fr" + (500 - s.EDocuments.Count)];
            case "eparagonbuffercontextset": _bufferCursor = 0; return [];
            case "eparagonbuffercontextget":
                if (_bufferCursor >= s.EDocuments.Count) throw new PrinterException(Fault.NoDocument);
                var doc = s.EDocuments[s.EDocuments.Count - 1 - _bufferCursor++];
                return ["di" + doc.ReceiptNo, "id" + doc.Idz, $"rd{doc.At:yyyy-MM-ddTHH:mm:ss}", "st" + doc.DeliveryCode];
            default: throw new PrinterException(Fault.BadCommand);
        }
    }

    private static IEnumerable<string> Slots(string prefix, long[] values) =>
        values.Select((v, i) => prefix + char.ToLowerInvariant(PrinterState.Letters[i]) + v);
}
