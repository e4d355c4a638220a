// Stand-in for the memory of a fiscal printer: open transaction, receipt and daily-report
// counters, totalizers per VAT slot, the daily-report archive, settings and the e-document
// buffer. Shared by the POSNET, NOVITUS and ELZAB protocol front-ends of the stand-in printer.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FiscalPrinterStandIn;

public enum Protocol { Posnet, Novitus, Elzab }

/// <summary>Błąd stanu drukarki; każdy protokół zamienia go na swój kod.</summary>
public enum Fault { TransactionOpen, NoTransaction, BadVat, Blocked, BadTotal, BadDiscount, NoLines, NoReport, IdzPending, DailyReportRequired, BadCommand, NoDocument }

public sealed class PrinterException(Fault fault) : Exception(fault.ToString())
{
    public Fault Fault { get; } = fault;
}

public sealed record Line(string Name, decimal Quantity, int Slot, long Price, long Gross);
public sealed record DailyReport(int Number, DateTime At, DateTime? From, DateTime? To, long[] Gross, int Receipts, int Cancelled, long CancelledAmount);
public sealed record EDocument(int ReceiptNo, int NoInDay, int Day, string Idz, string Jws, DateTime At)
{
    /// <summary>Wynik wysyłki na serwer e-paragonów: null = w toku, true = przyjęty, false = nie wysłany.</summary>
    public bool? Delivered { get; set; }
    /// <summary>Stan wysyłki, jak go podają drukarki: 0 w toku, 1 przyjęty, 3 nie wysłany.</summary>
    public int DeliveryCode => Delivered switch { null => 0, true => 1, false => 3 };
}
/// <summary>Wydrukowany paragon (także anulowany) z numerem wydruku — zapis kopii elektronicznej.</summary>
public sealed record Printout(int No, int ReceiptNo, DateTime At, Transaction Receipt, long Total, bool Cancelled, EDocument? EReceipt);

public sealed class Transaction
{
    public List<Line> Lines { get; } = [];
    public long Discount;
    public long Packaging;
    public string? Nip;
    public string? Idz;
    public string? Cashier;
    public DateTime Started;
    public long Sum => Lines.Sum(l => l.Gross);
}

public sealed class PrinterState
{
    /// <summary>Stawki A..G: 100 = zwolniona, 101 = nieaktywna.</summary>
    public static readonly decimal[] Rates = [23m, 8m, 5m, 0m, 100m, 101m, 101m];
    public const string Letters = "ABCDEFG";

    public object Sync { get; } = new();
    /// <summary>Zegar drukarki.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.Now;
    public string UniqueNo { get; set; } = "ZST00012345";
    public Transaction? Open { get; private set; }
    public int ReceiptCount { get; private set; }
    public int ReceiptNoInDay { get; private set; }
    public int NextReportNo { get; private set; } = 1;
    public long[] DayGross { get; private set; } = new long[7];
    public int DayReceipts { get; private set; }
    public int DayCancelled { get; private set; }
    public long DayCancelledAmount { get; private set; }
    public DateTime? DayFrom { get; private set; }
    public DateTime? DayTo { get; private set; }
    public List<DailyReport> Reports { get; } = [];
    public List<EDocument> EDocuments { get; } = [];
    /// <summary>Kopia elektroniczna: wydruki paragonów w kolejności numerów wydruku.</summary>
    public List<Printout> Printouts { get; } = [];
    /// <summary>Nazwa towaru → stawka, pod którą był sprzedany (zmiana stawki blokuje towar).</summary>
    public Dictionary<string, int> SoldNames { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool PaperDailyReport { get; set; } = true;
    public bool EReceipts { get; set; } = true;
    public bool PrintCancelled { get; set; } = true;
    public string EReceiptServer { get; set; } = "";
    public string? EReceiptServerOverride { get; set; }
    public string CodePage { get; set; } = "852";
    public string? PendingIdz { get; set; }
    /// <summary>Komenda, przy której drukarka zrywa połączenie, nic nie wykonując (utrata łączności).</summary>
    public string? DropConnectionOn { get; set; }
    public string? PendingServer { get; set; }
    public bool Dhcp { get; set; }
    public string[] Network { get; set; } = ["127.0.0.1", "255.0.0.0", "127.0.0.1", "127.0.0.1", ""];

    public static int SlotOf(char letter) => Letters.IndexOf(char.ToUpperInvariant(letter));

    public void Begin()
    {
        if (Open != null) throw new PrinterException(Fault.TransactionOpen);
        // Sprzedaż z poprzedniego dnia bez raportu dobowego blokuje nowy paragon.
        if (DayFrom is { } from && from.Date < Clock().Date) throw new PrinterException(Fault.DailyReportRequired);
        Open = new Transaction { Idz = PendingIdz, Started = Clock() };
    }

    public bool IsBlocked(string name, int slot) => SoldNames.TryGetValue(name, out var sold) && sold != slot;

    public void AddLine(string name, decimal quantity, int slot, long price, long? gross)
    {
        var t = Open ?? throw new PrinterException(Fault.NoTransaction);
        if (slot < 0 || slot > 6 || Rates[slot] == 101) throw new PrinterException(Fault.BadVat);
        if (IsBlocked(name, slot)) throw new PrinterException(Fault.Blocked);
        long value = (long)Math.Round(quantity * price, MidpointRounding.AwayFromZero);
        if (gross is { } g && g != value) throw new PrinterException(Fault.BadTotal);
        t.Lines.Add(new Line(name, quantity, slot, price, value));
    }

    public void SetDiscount(long amount)
    {
        var t = Open ?? throw new PrinterException(Fault.NoTransaction);
        if (amount <= 0 || amount >= t.Sum) throw new PrinterException(Fault.BadDiscount);
        t.Discount = amount;
    }

    public void AddPackaging(long value)
    {
        var t = Open ?? throw new PrinterException(Fault.NoTransaction);
        t.Packaging += value;
    }

    public void SetNip(string nip) => (Open ?? throw new PrinterException(Fault.NoTransaction)).Nip = nip;

    /// <summary>Zamyka paragon; <paramref name="total"/> musi się zgadzać z sumą pozycji minus rabat.</summary>
    public EDocument? End(long total, Protocol protocol)
    {
        var t = Open ?? throw new PrinterException(Fault.NoTransaction);
        if (t.Lines.Count == 0) throw new PrinterException(Fault.NoLines);
        if (total != t.Sum - t.Discount) throw new PrinterException(Fault.BadTotal);
        Open = null;
        ReceiptCount++;
        ReceiptNoInDay++;
        DayReceipts++;
        var now = Clock();
        DayFrom ??= now;
        DayTo = now;
        // Rabat obniża stawkę największej pozycji.
        var biggest = t.Lines.MaxBy(l => l.Gross)!;
        var slotGross = new long[7];
        foreach (var l in t.Lines)
        {
            slotGross[l.Slot] += l.Gross - (ReferenceEquals(l, biggest) ? t.Discount : 0);
            SoldNames.TryAdd(l.Name, l.Slot);
        }
        for (int i = 0; i < slotGross.Length; i++)
            DayGross[i] += slotGross[i];
        PendingIdz = null;
        EDocument? doc = null;
        if (EReceipts && (protocol == Protocol.Elzab || t.Idz != null))
        {
            // Numer dokumentu e-paragonu to numer, który drukarka podaje programowi: POSNET numer wydruku, ELZAB numer paragonu w dobie.
            int number = protocol switch { Protocol.Elzab => ReceiptNoInDay, Protocol.Posnet => Printouts.Count + 1, _ => ReceiptCount };
            doc = new EDocument(ReceiptCount, ReceiptNoInDay, NextReportNo, t.Idz ?? "", Jws(t, total, slotGross, number), now);
            EDocuments.Add(doc);
            Deliver(doc, protocol);
        }
        Printouts.Add(new Printout(Printouts.Count + 1, ReceiptCount, now, t, total, false, doc));
        return doc;
    }

    public void Cancel()
    {
        if (Open is { } t)
        {
            DayCancelled++;
            DayCancelledAmount += t.Sum - t.Discount;
            if (t.Lines.Count > 0)
                Printouts.Add(new Printout(Printouts.Count + 1, 0, Clock(), t, t.Sum - t.Discount, true, null));
        }
        Open = null;
        PendingIdz = null;
    }

    public DailyReport DailyReport()
    {
        if (Open != null) throw new PrinterException(Fault.TransactionOpen);
        var report = new DailyReport(NextReportNo, Clock(), DayFrom, DayTo, DayGross, DayReceipts, DayCancelled, DayCancelledAmount);
        Reports.Add(report);
        NextReportNo++;
        ReceiptNoInDay = 0;
        DayGross = new long[7];
        DayReceipts = DayCancelled = 0;
        DayCancelledAmount = 0;
        DayFrom = DayTo = null;
        return report;
    }

    public DailyReport Report(int number) =>
        Reports.FirstOrDefault(r => r.Number == number) ?? throw new PrinterException(Fault.NoReport);

    /// <summary>E-paragon: JWS (nagłówek.ładunek.podpis) z pozycjami paragonu; kwoty w tysięcznych złotego.</summary>
    private string Jws(Transaction t, long total, long[] slotGross, int number)
    {
        // Brutto (po rabacie, z End) i VAT na każdą użytą stawkę.
        var sumaNetto = t.Lines.Select(l => l.Slot).Distinct().Select(slot =>
        {
            long gross = slotGross[slot] * 10;
            decimal rate = Rates[slot] < 100 ? Rates[slot] : 0;
            return new { idStPTU = Letters[slot].ToString(), brutto = gross, vat = (long)Math.Round(gross * rate / (100 + rate), MidpointRounding.AwayFromZero) };
        }).ToList();
        var payload = new
        {
            dokument = new
            {
                podmiot1 = new { nrUnik = UniqueNo },
                paragon = new
                {
                    nrDok = number,
                    nrParag = ReceiptCount.ToString(),
                    NIP = t.Nip,
                    zakSprzed = Clock(),
                    uwagi = t.Idz,
                    pozycja = t.Lines.Select(l => new { towar = new { nazwa = l.Name, ilosc = l.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture), cena = l.Price * 10, brutto = l.Gross * 10, idStPTU = Letters[l.Slot].ToString() } }),
                    stPTU = Rates.Select((r, i) => new { id = Letters[i].ToString(), wart = r < 100 ? (int?)(r * 1000) : null }).Where(s => s.wart != null),
                    podsum = new { sumaNetto, sumaBrutto = total * 10, sumaOpust = t.Discount * 10, waluta = "PLN" },
                },
            },
        };
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(payload));
        return head + "." + B64(HMACSHA256.HashData(Encoding.UTF8.GetBytes(UniqueNo), Encoding.ASCII.GetBytes(head)));
    }

    /// <summary>
    /// Adres serwera e-paragonów: ustawiony w drukarce (albo zapasowy z paragonu). Serwer z linii
    /// poleceń zastępuje w nim adres hosta — ścieżka z identyfikatorem licencji zostaje.
    /// </summary>
    private Uri? ServerUri(string? server)
    {
        server = string.IsNullOrWhiteSpace(server) ? EReceiptServer : server;
        if (Uri.TryCreate(EReceiptServerOverride, UriKind.Absolute, out var host))
            server = host.AbsolutePath.Length <= 1 && Uri.TryCreate(server, UriKind.Absolute, out var set)
                ? new Uri(host, set.PathAndQuery).ToString() : host.ToString();
        return Uri.TryCreate(server, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>Test połączenia z serwerem e-paragonów: kod HTTP odpowiedzi, 0 gdy serwer nie odpowiada lub brak adresu.</summary>
    public int TestEReceiptServer()
    {
        if (ServerUri(null) is not { } uri) return 0;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var response = http.Send(new HttpRequestMessage(HttpMethod.Get, uri));
            return (int)response.StatusCode;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>Wysyła e-paragon; wynik zostaje w <see cref="EDocument.Delivered"/>.</summary>
    private void Deliver(EDocument doc, Protocol protocol)
    {
        var uri = ServerUri(PendingServer);
        PendingServer = null;
        if (uri == null)
        {
            doc.Delivered = false;
            return;
        }
        object body = protocol switch
        {
            Protocol.Posnet => new { idz = doc.Idz, data = doc.Jws },
            Protocol.Novitus => new { eparagon = new[] { new { JWS = doc.Jws, IdTransakcji = new[] { doc.Idz } } } },
            _ => new { ReceiptNo = doc.NoInDay, FiscalRepNo = doc.Day, IDZ = doc.Idz, JWS = doc.Jws },
        };
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using var response = await http.PostAsync(uri, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
                Console.WriteLine($"E-paragon {doc.ReceiptNo} wysłany na {uri.Host}: {(int)response.StatusCode}");
                doc.Delivered = response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                doc.Delivered = false;
                Console.WriteLine($"E-paragon {doc.ReceiptNo} nie został wysłany: {ex.Message}");
            }
        });
    }
}
