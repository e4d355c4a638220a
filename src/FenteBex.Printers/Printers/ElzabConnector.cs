using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenteBex.Printers.Diagnostics;
using FenteBex.Printers.Elzab;
using FenteBex.Printers.Interfaces;
using FenteBex.Printers.Memory;
using FenteBex.Printers.Models;
using Microsoft.Extensions.Logging;

namespace FenteBex.Printers.Printers;

/// <summary>
/// Implementacja protokołu ELZAB STX. Ramka: <c>STX</c>, nagłówek (<c>&lt;command_id&gt;</c> 4 znaki
/// szesnastkowo, <c>&lt;frame_no&gt;</c> i <c>&lt;max_frame_no&gt;</c> po 2 cyfry,
/// <c>&lt;data_transformation&gt;</c>, <c>&lt;direction&gt;</c> &gt;/&lt;, <c>&lt;sender&gt;</c> C/P),
/// rozkaz i pola rozdzielone GS (podpola RS), CRC16 (4 znaki szesnastkowo), <c>ETX</c>.
/// Błąd drukarki to odpowiedź <c>ERR</c> z polami A (kod) i B (ERROR_INFO).
/// </summary>
public class ElzabConnector(PrinterConnectionDetails printerConnectionDetails, ILogger<PrinterConnector> logger)
    : PrinterConnector(printerConnectionDetails, logger), IPrinterConnector
{
    private readonly ILogger<PrinterConnector> _logger = logger;
    internal const char GS = '\u001d';
    internal const char RS = '\u001e';
    private const char STX = '\x02';
    private const char ETX = '\x03';
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Shared by every connector instance, so connectors in one process do not reuse an id until
    /// the 16-bit wrap.
    /// </summary>
    private static int _nextId;

    /// <summary>Kody braku raportu o podanym numerze.</summary>
    internal static readonly HashSet<string> NoSuchReportErrors = ["220", "226", "503"];

    /// <summary>Ramka ELZAB z nagłówkiem, treścią i CRC16-CCITT (nagłówek + treść, windows-1250).</summary>
    internal static string Frame(int id, char direction, char sender, string payload)
    {
        // Header: id as four hex digits, frame 01 of 01, transformation character 0, then
        // direction and sender. Example: id 26, '>', 'C', payload "SER" gives body
        // "001A01010>CSER"; the CRC covers only this body, not STX or ETX.
        string body = $"{id & 0xFFFF:X4}0101" + "0" + direction + sender + payload;
        return STX + body + Crc(body) + ETX;
    }

    /// <summary>Długość nagłówka: id (4), numer ramki (2), liczba ramek (2), transformacja, kierunek, nadawca.</summary>
    internal const int HeaderLength = 11;

    internal static string Crc(string body) =>
        Crc16Ccitt.ComputeChecksum(FrameEncoding.GetBytes(body)).ToString("X4", Inv);

    /// <summary>
    /// Rozbiór ramki: identyfikator rozkazu i pola treści (pierwsze pole to nazwa rozkazu). Zła suma
    /// albo format to kod błędu ramki (SC, SE).
    /// </summary>
    internal static (int Id, string[] Fields) Parse(string frame)
    {
        // A missing ETX (-1), or one before STX, gives a negative distance and ends as SE. The
        // minimum of 16 leaves room for 11 header and 4 CRC characters, so an empty payload still
        // passes.
        int s = frame.IndexOf(STX), e = frame.LastIndexOf(ETX);
        if (s < 0 || e - s < HeaderLength + 5)
            throw new ElzabProtocolException("SE");
        // The last four characters before ETX are the CRC; the body between STX and them is what
        // it is checked against.
        string body = frame[(s + 1)..(e - 4)];
        if (!string.Equals(Crc(body), frame[(e - 4)..e], StringComparison.OrdinalIgnoreCase))
            throw new ElzabProtocolException("SC");
        // Only the four id digits are checked; frame number, direction and sender are not.
        if (!int.TryParse(body[..4], NumberStyles.HexNumber, Inv, out int id))
            throw new ElzabProtocolException("SF");
        // The first element is the command name, or "ERR"; a payload with no GS yields a single
        // element.
        return (id, body[HeaderLength..].Split(GS));
    }

    /// <summary>Wartość pola o danej literze (bez litery); null, gdy pola nie ma.</summary>
    internal static string? Field(string[] fields, char letter)
    {
        // Starts at 1 so the command name is never read as a field; empty fields are skipped, and
        // the first match wins when a letter repeats.
        for (int i = 1; i < fields.Length; i++)
            if (fields[i].Length > 0 && fields[i][0] == letter)
                return fields[i][1..];
        return null;
    }

    /// <summary>
    /// Null both when the field is missing and when it is not an integer.
    /// </summary>
    private static int? IntField(string[] fields, char letter) =>
        int.TryParse(Field(fields, letter), NumberStyles.Integer, Inv, out var v) ? v : null;

    /// <summary>
    /// Always two decimals with a dot: 12.5 gives "12.50".
    /// </summary>
    internal static string Money(decimal value) => value.ToString("0.00", Inv);

    /// <summary>Wysyła rozkaz z polami i zwraca pola odpowiedzi. Odpowiedź ERR to <see cref="ElzabProtocolException"/>.</summary>
    private async Task<string[]> Send(string command, params string[] fields)
    {
        // Masked to 16 bits to match the four hex digits in the header, even after Increment
        // overflows to a negative int, so the reply id check compares like with like.
        int id = Interlocked.Increment(ref _nextId) & 0xFFFF;
        string payload = string.Join(GS, [command, .. fields]);
        _logger?.LogDebug("[ELZAB->] {Cmd}", DiagnosticCommands.Printable(payload));
        var (replyId, reply) = Parse(await SendFrameAndGetResult(Frame(id, '>', 'C', payload), true));
        _logger?.LogDebug("[ELZAB<-] {Resp}", DiagnosticCommands.Printable(string.Join(GS, reply)));
        // ERR is checked before the command match, because an error reply carries "ERR" as its
        // name and would otherwise be reported as an answer to another command.
        if (reply[0] == "ERR")
            throw new ElzabProtocolException(Field(reply, 'A') ?? "", Field(reply, 'B'));
        // Odpowiedź na inny rozkaz nie może zostać wzięta za wynik tego rozkazu.
        if (replyId != id || reply[0] != command)
            throw new InvalidOperationException("Odpowiedź na inny rozkaz (" + reply[0] + ")");
        return reply;
    }

    /// <summary>
    /// OpenConnection sits inside try, so the connection is closed even when opening or the action
    /// throws; each call through here uses its own connection.
    /// </summary>
    private async Task<T> WithConnection<T>(Func<Task<T>> action)
    {
        try
        {
            OpenConnection();
            return await action();
        }
        finally
        {
            CloseConnection();
        }
    }

    private Task WithConnection(Func<Task> action) => WithConnection(async () => { await action(); return true; });

    /// <summary>Stan: A transakcja otwarta, B drukarka w menu, C brak papieru (1).</summary>
    private async Task EnsureReady()
    {
        // Menu and paper-out raise PrinterBusyException, which PrintReceipt reports as
        // NotPrintedRetry.
        var status = await Send("ySR", "R1");
        if (Field(status, 'B') == "1") throw new PrinterBusyException("Drukarka w menu");
        if (Field(status, 'C') == "1") throw new PrinterBusyException("Brak papieru w drukarce");
        // A transaction left open is cancelled rather than refused, so a new receipt can start;
        // whatever it held is dropped.
        if (Field(status, 'A') == "1")
        {
            _logger?.LogWarning("W drukarce została otwarta transakcja z przerwanej próby — anuluję ją");
            await Send("LCL", "RB");
        }
    }

    /// <summary>Numery: A ostatni paragon w dobie, B numer doby, C ostatni raport dobowy.</summary>
    private async Task<(int ReceiptNo, int Day, int LastReport)> Numbers()
    {
        var f = await Send("FNR");
        return (IntField(f, 'A') ?? 0, IntField(f, 'B') ?? 0, IntField(f, 'C') ?? 0);
    }

    public async Task<PrintReceiptResponse> PrintReceipt(Receipt r)
    {
        PrintReceiptResponse ret = new() { Sucess = true, Message = "" };
        // Checked before the connection is opened, so a rejected receipt sends nothing to the
        // printer.
        if (ReceiptDiscountGuard.ValidateInZloty(r) is { } discountMessage)
        {
            _logger?.LogError("{Message}", discountMessage);
            return ReceiptDiscountGuard.Rejected(discountMessage);
        }

        string lastPosition = "";
        // started and endSent pick the error path. Before LOR there is nothing to cancel, and once
        // LCL has been sent a lost connection may come after the printer closed the receipt.
        bool started = false, endSent = false;
        (int ReceiptNo, int Day, int LastReport)? baseline = null;
        bool eReceipt = _printerConnectionDetails.eParagonActive && !r.BypassEParagon;
        try
        {
            OpenConnection();
            await EnsureReady();
            // Numbers from before the receipt; ResolveAfterConnectionLoss compares against them to
            // tell whether the receipt was issued.
            baseline = await Numbers();

            var open = new List<string>();
            if (eReceipt)
            {
                var idz = PosnetConnector.EparagonIdzNextParameters(r, _logger);
                // Drops the first two characters of each parameter from the POSNET helper and
                // sends the rest as fields A and B.
                open.Add("A" + idz[0][2..]);
                if (idz.Length > 1) open.Add("B" + idz[1][2..]);
            }
            // Set before LOR, so a failure while opening the receipt still triggers the cancel in
            // the error path.
            started = true;
            await Send("LOR", [.. open]);

            decimal suma = 0, rabat = 0, opakowania = 0;
            foreach (var p in r.Products)
            {
                lastPosition = PrinterText.Clean(p.Name);
                // Packaging is left out of the item lines and the discount; it is sent later with
                // LPK and only added to the amount to pay.
                if (p.IsPackaging)
                {
                    opakowania += p.Quantity * p.PriceBrutto;
                    continue;
                }
                // Zero and negative prices are not sent as items; their absolute values add up to
                // one receipt discount. Line totals round half away from zero: 3 × 0.335 = 1.005
                // gives 1.01.
                if (p.PriceBrutto > 0)
                {
                    decimal brutto = Math.Round(p.Quantity * p.PriceBrutto, 2, MidpointRounding.AwayFromZero);
                    await Send("LIT", "A" + PrinterText.ItemName(p.Name, 40), "B" + p.Quantity.ToString("0.###", Inv),
                        "C" + p.GetPTU(PrinterProtocol.ELZAB), "D" + Money(p.PriceBrutto), "E" + Money(brutto));
                    suma += brutto;
                }
                else
                    rabat += Math.Round(p.Quantity * Math.Abs(p.PriceBrutto), 2, MidpointRounding.AwayFromZero);
            }
            if (!string.IsNullOrEmpty(r.Nip))
                await Send("LNI", "A" + r.Nip);
            // LAL is sent only when the discount leaves a positive total.
            if (rabat > 0 && rabat < suma)
                await Send("LAL", "A" + Money(rabat));
            foreach (var p in r.Products.Where(p => p.IsPackaging))
            {
                // Whole units from the absolute quantity, e.g. -1.5 gives 2 with D2. A positive
                // quantity gives D1, and one that rounds to 0 sends no LPK line.
                int ilosc = (int)Math.Round(Math.Abs(p.Quantity), MidpointRounding.AwayFromZero);
                if (ilosc > 0)
                    await Send("LPK", "A" + PrinterText.ItemName(p.Name, 40), "B" + ilosc, "C" + Money(p.PriceBrutto), "D" + (p.Quantity < 0 ? "2" : "1"));
            }

            // Example: items 10.00 and 5.50 with discount 1.50 give 14.00; packaging 0.50 makes
            // 14.50 to pay. Packaging uses the unrounded quantity times price.
            decimal wartosc = suma - rabat;
            decimal doZaplaty = wartosc + opakowania;
            // Substring match, ignoring case in the current culture. "gotówka" gives 0, otherwise
            // "karta" gives 2, anything else gives 6; a name containing both words gives 0.
            string type = r.PaymentMethod.Contains("gotówka", StringComparison.CurrentCultureIgnoreCase) ? "0"
                : r.PaymentMethod.Contains("karta", StringComparison.CurrentCultureIgnoreCase) ? "2" : "6";
            string cashier = !string.IsNullOrWhiteSpace(r.CashierName) ? PrinterText.Clean(r.CashierName) : _printerConnectionDetails.CashierName;
            // Set before LCL is sent. From here a lost connection may follow a receipt the printer
            // already closed, so it is resolved by reading the numbers instead of being reported
            // as not printed.
            endSent = true;
            // Suma do porównania z e-paragonem potrzebna także wtedy, gdy paragon potwierdzi dopiero odczyt po zerwaniu łącza.
            ret.ElzabExpectedTotal = wartosc;
            await Send("LCL", "A" + Money(wartosc), "B" + type, "C" + Money(doZaplaty), "D" + PrinterText.ItemName(r.PaymentMethod, 20),
                "E" + PrinterExtensions.Truncate(r.OrderNumber, 30), "F" + PrinterExtensions.Truncate(cashier, 32));

            // Read after LCL, so field A now holds the number of the receipt just closed.
            var (receiptNo, day, _) = await Numbers();
            ret.Outcome = PrintOutcome.Printed;
            ret.ReceiptNumber = receiptNo.ToString(Inv);
            ret.ElzabReceiptNo = receiptNo;
            ret.ElzfenteBexDay = day;
            _logger?.LogInformation("Paragon " + ret.ReceiptNumber + " (doba " + day + ") wydrukowany dla zamówienia " + r.OrderNumber);

            // Only printer error replies are absorbed here, and the receipt stays Printed. Any
            // other exception reaches the outer catch, where a lost connection is re-checked
            // against the baseline.
            if (eReceipt)
            {
                // E-paragon czytany od razu; gdy drukarka jeszcze go nie oddała, pobierze go później
                // pętla dociągania po numerze paragonu i doby.
                try
                {
                    var jws = await Send("dJR", "A" + receiptNo, "B" + day, "C0");
                    ret.ElzrenleNixJson = JsonSerializer.Serialize(new ElzrenleNix
                    {
                        ReceiptNo = receiptNo,
                        FiscalRepNo = day,
                        IDZ = Field(jws, 'A') ?? "",
                        JWS = Field(jws, 'B') ?? "",
                    });
                }
                catch (ElzabProtocolException ex)
                {
                    _logger?.LogInformation("E-paragon paragonu {No} (doba {Day}) jeszcze niedostępny w drukarce: {Reason}", receiptNo, day, Describe(ex));
                }
            }
        }
        catch (Exception ex)
        {
            string prefix = "Zamówienie " + r.OrderNumber + (string.IsNullOrEmpty(lastPosition) ? "" : ", pozycja: " + lastPosition) + " | ";
            // Searched through InnerException, so a connection error wrapped by another exception
            // is still recognised.
            if (FindInChain<PrinterConnectionException>(ex) is { } lost)
            {
                // LCL was not sent, so the receipt cannot exist and a retry is allowed.
                if (!endSent)
                    SetNotPrinted(ret, prefix + "Utracono połączenie z drukarką przed zamknięciem paragonu — paragon nie został wystawiony (" + lost.Message + ")");
                else
                    await ResolveAfterConnectionLoss(ret, prefix, baseline);
            }
            else if (FindInChain<PrinterBusyException>(ex) is { } busy)
                SetNotPrinted(ret, prefix + busy.Message);
            else
            {
                ret.Sucess = false;
                ret.Outcome = PrintOutcome.Failed;
                ret.Message = prefix + (ex is ElzabProtocolException elz ? Describe(elz) : ex.Message);
                if (DailyReportRequirement.FindCode(ex) is { } code)
                    DailyReportRequirement.Apply(ret, prefix, code);
                _logger?.LogError("{Message}", ret.Message);
                // A failed cancel is only logged, so the message of the original error is kept.
                if (started)
                {
                    try { await Send("LCL", "RB"); }
                    catch (Exception cancel) { _logger?.LogWarning("Nie udało się anulować transakcji: {Reason}", cancel.Message); }
                }
            }
        }
        finally
        {
            // Also closes the connection reopened by ResolveAfterConnectionLoss.
            CloseConnection();
        }
        return ret;
    }

    /// <summary>Opis błędu: kod, tekst z tabeli i ERROR_INFO drukarki.</summary>
    internal static string Describe(ElzabProtocolException ex) =>
        $"Błąd numer {ex.ErrorCode}" + (ElzabErrors.ErrorCodeToMessage.TryGetValue(ex.ErrorCode, out var text) ? ": " + text : "")
        + (ex.ErrorInfo is null ? "" : " (" + ex.ErrorInfo + ")");

    /// <summary>
    /// Po zerwaniu łącza przy zamykaniu: numer paragonu w tej samej dobie o jeden większy niż przed
    /// paragonem — paragon powstał; bez zmiany — nie powstał; inaczej wynik nieznany.
    /// </summary>
    private async Task ResolveAfterConnectionLoss(PrintReceiptResponse ret, string prefix, (int ReceiptNo, int Day, int LastReport)? baseline)
    {
        try
        {
            // The old connection is treated as broken and replaced before the numbers are read.
            CloseConnection();
            OpenConnection();
            var now = await Numbers();
            // Example: 41 before and 42 now in the same day means issued, and 41 means not issued.
            // A day change, 43 or a failed read ends as Unknown, because the receipt cannot be
            // told apart from another one.
            if (baseline is { } before && now.Day == before.Day)
            {
                if (now.ReceiptNo == before.ReceiptNo + 1)
                {
                    ret.Sucess = true;
                    ret.Outcome = PrintOutcome.Printed;
                    ret.ReceiptNumber = now.ReceiptNo.ToString(Inv);
                    ret.ElzabReceiptNo = now.ReceiptNo;
                    ret.ElzfenteBexDay = now.Day;
                    ret.RecoveredAfterConnectionLoss = true;
                    ret.Message = prefix + "Utracono połączenie z drukarką — sprawdzono w drukarce: paragon " + now.ReceiptNo + " został wystawiony";
                    return;
                }
                if (now.ReceiptNo == before.ReceiptNo)
                {
                    // Cancels the transaction the aborted receipt left open before a retry is
                    // offered; if this throws, the outcome becomes Unknown.
                    await EnsureReady();
                    SetNotPrinted(ret, prefix + "Utracono połączenie z drukarką w trakcie paragonu — sprawdzono w drukarce: paragon nie został wystawiony");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Weryfikacja paragonu po zerwaniu połączenia nieudana: {Reason}", ex.Message);
        }
        ret.Sucess = false;
        ret.Outcome = PrintOutcome.Unknown;
        ret.Message = prefix + "Utracono połączenie z drukarką przy zamykaniu paragonu — nie udało się sprawdzić, czy paragon został wystawiony";
    }

    private static void SetNotPrinted(PrintReceiptResponse ret, string message)
    {
        ret.Sucess = false;
        ret.Outcome = PrintOutcome.NotPrintedRetry;
        ret.Message = message;
    }

    private static T? FindInChain<T>(Exception ex) where T : Exception
    {
        // Only InnerException is followed; the other inner exceptions of an AggregateException are
        // not searched.
        for (var current = ex; current != null; current = current.InnerException)
            if (current is T typed)
                return typed;
        return null;
    }

    /// <summary>E-paragon (JWS) paragonu o numerze w dobie i numerze doby, z pamięci drukarki.</summary>
    public Task<string> ReadJws(int receiptNo, int fiscalRepNo, CancellationToken ct = default) => WithConnection(async () =>
    {
        ct.ThrowIfCancellationRequested();
        var f = await Send("dJR", "A" + receiptNo, "B" + fiscalRepNo, "C0");
        // A missing or empty field B is an error, not an empty e-receipt.
        return Field(f, 'B') is { Length: > 0 } jws ? jws : throw new InvalidOperationException("Drukarka nie oddała e-paragonu.");
    });

    /// <summary>Opis błędu o podanym kodzie, tak jak podaje go drukarka.</summary>
    public Task<string> ReadErrorText(int code, CancellationToken ct = default) => WithConnection(async () =>
    {
        ct.ThrowIfCancellationRequested();
        return Field(await Send("XCR", "A" + code), 'A') ?? "";
    });

    public Task<PrinterDetails> CheckDeviceDetails() => WithConnection(async () =>
    {
        await EnsureReady();
        string unique = Field(await Send("SER"), 'A') ?? "";
        int width = IntField(await Send("LPC"), 'A') ?? 40;
        bool eReceipts = Field(await Send("YJR", "A"), 'A') == "1";
        return new PrinterDetails
        {
            SerialNumber = unique,
            MaxLineLength = width,
            Format = EParagonFormat.Data,
            Mode = eReceipts ? EParagonMode.OnlySend : null,
        };
    });

    public Task<bool> CheckIfEParagonExists() => WithConnection(async () => Field(await Send("YJR", "A"), 'A') == "1");

    /// <summary>ELZAB wysyła e-paragony na serwer producenta — adresu się nie ustawia, tylko włącza e-paragony.</summary>
    public Task SaveEparagonDetails(string serverAddress) => WithConnection(() => Send("YJW", "A1"));

    /// <summary>Drukarka ELZAB w protokole STX przyjmuje windows-1250 — nie ma czego ustawiać.</summary>
    public Task SetEncoding() => Task.CompletedTask;

    public Task PrintDailyReport() => WithConnection(async () =>
    {
        try
        {
            await EnsureReady();
            await Send("RRP", "I13");
        }
        catch (Exception e) when (e is not PrinterConnectionException)
        {
            throw new Exception("Błąd drukowania raportu dobowego: " + (e is ElzabProtocolException elz ? Describe(elz) : e.Message), e);
        }
    });

    public Task CancelTransaction() => WithConnection(() => Send("LCL", "RB"));

    /// <summary>
    /// A letter A–G followed by an optionally signed amount with dot or comma: "A12,50B3.00" gives
    /// A → "12,50" and B → "3.00" before parsing.
    /// </summary>
    private static readonly Regex LetterAmount = new(@"([A-G])(-?\d+(?:[,.]\d+)?)", RegexOptions.CultureInvariant);

    /// <summary>Totalizery: A kwoty brutto wg stawek, B liczba paragonów, C/D anulowane, E stawki, F następny raport.</summary>
    public Task<TotalizerStatus> GetTotalizerStatus() => WithConnection(async () =>
    {
        var f = await Send("TTR");
        // A letter that appears twice makes ToDictionary throw.
        var gross = LetterAmount.Matches(Field(f, 'A') ?? "").ToDictionary(m => m.Groups[1].Value, m => DailyReportParsers.ParseDecimal(m.Groups[2].Value));
        // Stawka zwolniona „=” to 100, nieaktywna „?” to 101 — jak w totalizerach POSNET.
        var rates = (Field(f, 'E') ?? "").Split(RS).Where(x => x.Length > 1)
            .ToDictionary(x => x[..1], x => x[1..] switch { "=" => 100m, "?" => 101m, var v => DailyReportParsers.ParseDecimal(v) });
        decimal G(string l) => gross.GetValueOrDefault(l);
        // A missing amount counts as 0, and a missing rate as 101, the inactive value.
        decimal R(string l) => rates.TryGetValue(l, out var v) ? v : 101m;
        return new TotalizerStatus
        {
            UniqueNumber = Field(await Send("SER"), 'A') ?? "",
            ReceiptTotalizerA = G("A"), ReceiptTotalizerB = G("B"), ReceiptTotalizerC = G("C"), ReceiptTotalizerD = G("D"),
            ReceiptTotalizerE = G("E"), ReceiptTotalizerF = G("F"), ReceiptTotalizerG = G("G"),
            ReceiptCount = IntField(f, 'B') ?? 0,
            CancelledReceiptTotalizer = DailyReportParsers.ParseDecimal(Field(f, 'C') ?? ""),
            CancelledReceiptCount = IntField(f, 'D') ?? 0,
            NextDailyReportNumber = IntField(f, 'F') ?? 0,
            PtuRateA = R("A"), PtuRateB = R("B"), PtuRateC = R("C"), PtuRateD = R("D"),
            PtuRateE = R("E"), PtuRateF = R("F"), PtuRateG = R("G"),
        };
    });

    public Task<EparagonConnectionTestResult> TestEparagonConnection() =>
        throw new NotSupportedException("Drukarka ELZAB nie ma testu połączenia z serwerem e-paragonów.");

    public Task<NetworkConfig> GetNetworkConfig() => WithConnection(async () => ToNetworkConfig(await Send("YiR", "A1")));

    private static NetworkConfig ToNetworkConfig(string[] f) => new()
    {
        IpAddress = Field(f, 'A') ?? "",
        SubnetMask = Field(f, 'B') ?? "",
        Gateway = Field(f, 'C') ?? "",
        Dns1 = Field(f, 'D') ?? "",
        Dns2 = Field(f, 'E') ?? "",
        Dhcp = Field(f, 'F') == "1",
    };

    public Task SetNetworkConfig(NetworkConfig config) => WithConnection(async () =>
    {
        // With DHCP on, address, mask and gateway are neither validated nor sent; both DNS fields
        // are always sent and may be empty.
        var fields = new List<string> { "F" + (config.Dhcp ? "1" : "0") };
        if (!config.Dhcp)
        {
            fields.Add("A" + NetworkConfig.NormalizeAndValidateIp(config.IpAddress, "Adres IP"));
            fields.Add("B" + NetworkConfig.NormalizeAndValidateIp(config.SubnetMask, "Maska podsieci"));
            fields.Add("C" + NetworkConfig.NormalizeAndValidateIp(config.Gateway, "Brama"));
        }
        fields.Add("D" + NetworkConfig.NormalizeAndValidateIp(config.Dns1, "DNS podstawowy", allowEmpty: true));
        fields.Add("E" + NetworkConfig.NormalizeAndValidateIp(config.Dns2, "DNS alternatywny", allowEmpty: true));
        await Send("YiW", [.. fields]);
    });

    /// <summary>
    /// Any failure, including opening, gives false, and a failing close is swallowed, so Ping never
    /// throws. Menu or paper state is not checked.
    /// </summary>
    public async Task<bool> Ping()
    {
        try
        {
            OpenConnection();
            await Send("ySR", "R1");
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            try { CloseConnection(); } catch { }
        }
    }

    public Task<DailyReportPointer> GetLastDailyReportNumber(CancellationToken ct = default) => WithConnection(async () =>
    {
        var numbers = await Numbers();
        return new DailyReportPointer(numbers.LastReport, Field(await Send("SER"), 'A') ?? "");
    });

    public Task<DailyReportData?> ReadDailyReport(int number, CancellationToken ct = default)
    {
        if (!DailyReportPointer.IsValidNumber(number))
            return Task.FromResult<DailyReportData?>(null);
        return WithConnection(async () =>
        {
            string unique = Field(await Send("SER"), 'A') ?? "";
            string[] f;
            // Only the missing-report codes become null; other errors propagate.
            try { f = await Send("RDR", "A" + number.ToString(Inv)); }
            catch (ElzabProtocolException ex) when (NoSuchReportErrors.Contains(ex.ErrorCode)) { return null; }
            // Skip(1) drops the command name, so the parser gets only the fields.
            var data = DailyReportParsers.ParseElzabRdr(string.Join(GS, f.Skip(1)), unique);
            // Jak w raporcie POSNET: VAT wyliczony ze stawek daje sumę podatku, oznaczoną jako wyliczona.
            if (data != null && DailyReportParsers.FillComputedVat(data.Rates))
            {
                data.TaxTotal = data.Rates.Sum(r => r.Vat ?? 0);
                data.TaxComputed = true;
            }
            // A reply for another report number is not taken as the requested report.
            return data == null || data.ReportNumber != number ? null : data;
        });
    }

    public Task<PaperlessDailyReportState> GetPaperlessDailyReport() =>
        Task.FromResult(new PaperlessDailyReportState(false, false, "Drukarka ELZAB nie ma ustawienia raportu dobowego bez papieru."));

    public Task SetPaperlessDailyReport(bool enabled) =>
        throw new NotSupportedException("Drukarka ELZAB nie ma ustawienia raportu dobowego bez papieru.");

    public Task<PrinterDiagnosticsSnapshot> ReadDiagnostics(CancellationToken ct = default) =>
        RunDiagnostics(ReadElzabDiagnostics, ct);

    private async Task ReadElzabDiagnostics(PrinterDiagnosticsSnapshot snapshot, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        string[]? status = null;
        // When the status read fails, nothing else is read and Responded stays false.
        if (await DiagnosticRead(snapshot, "ySR" + GS + "R1", async () => string.Join(GS, status = await Send("ySR", "R1")), ct) is null)
            return;
        snapshot.Responded = true;
        snapshot.ResponseMs = sw.ElapsedMilliseconds;
        snapshot.TransactionOpen = Field(status!, 'A') == "1";
        snapshot.MenuOpen = Field(status!, 'B') == "1";
        snapshot.PaperOut = Field(status!, 'C') == "1";
        snapshot.CoverOpen = Field(status!, 'D') == "1";

        async Task<string[]?> Read(string command, params string[] fields)
        {
            string[]? reply = null;
            string key = string.Join(GS, [command, .. fields]);
            // Each later read is independent: a failed one leaves its fields null, and the next
            // still runs.
            return await DiagnosticRead(snapshot, key, async () => string.Join(GS, reply = await Send(command, fields)), ct) is null ? null : reply;
        }
        if (await Read("SER") is { } ser) snapshot.UniqueNo = Field(ser, 'A');
        if (await Read("YJR", "A") is { } epar) snapshot.EparagonEnabled = Field(epar, 'A') == "1";
        if (await Read("YiR", "A1") is { } net) snapshot.Network = ToNetworkConfig(net);
    }

    // ===== Odczyt pamięci e-dokumentów =====================================

    public const string MemoryLabel = "pamięć e-dokumentów";
    /// <summary>Numer dokumentu w pamięci: numer doby * <see cref="DayFactor"/> + numer paragonu w dobie.</summary>
    internal const long DayFactor = 1_000_000;
    /// <summary>Brak dokumentu o podanym numerze (paragon bez e-dokumentu).</summary>
    internal const string NoDocumentError = "494";

    /// <summary>
    /// Odczyt e-paragonów z pamięci drukarki: <c>SQR A6</c> podaje doby z e-dokumentami i numer ostatniego
    /// paragonu w każdej z nich, <c>dJR</c> oddaje dokument (IDZ, JWS, stan wysyłki) po numerze paragonu i doby.
    /// Najpierw dokumenty nowsze od już odczytanych, potem starsze — aż do daty „od” albo początku pamięci.
    /// </summary>
    public async Task<PrinterMemoryReadResult> ReadMemoryDocuments(PrinterMemoryQuery query, IProgress<PrinterMemoryProgress>? progress, CancellationToken ct = default)
    {
        var result = new PrinterMemoryReadResult { MemoryLabel = MemoryLabel };
        try
        {
            List<long> ids = [];
            // Each step opens and closes its own connection and re-checks for an open transaction,
            // since a sale may start between steps.
            using (await query.StepAsync(ct))
                await WithConnection(async () =>
                {
                    await EnsureNoOpenTransactionForMemory();
                    result.PrinterUniqueNo = Field(await SendMemoryCommand("SER"), 'A') ?? "";
                    ids = MemoryIds(Field(await SendMemoryCommand("SQR", "A6"), 'A'));
                });

            var cursor = query.FindCursor(result.PrinterUniqueNo, MemoryLabel)?.Clone()
                ?? new PrinterMemoryCursorState { PrinterUniqueNo = result.PrinterUniqueNo, MemoryLabel = MemoryLabel };
            result.Cursor = cursor;
            int processed = 0;

            // The inner loop breaks on MaxDocuments or ShouldYield; the outer loop then starts a
            // new step unless the limit or the end was reached.
            while (!result.Completed && processed < query.MaxDocuments)
            {
                ct.ThrowIfCancellationRequested();
                using (await query.StepAsync(ct))
                    await WithConnection(async () =>
                    {
                        await EnsureNoOpenTransactionForMemory();
                        while (true)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (NextMemoryId(cursor, ids, query.From) is not { } next) { result.Completed = true; break; }
                            var (id, forward) = next;
                            string[]? reply;
                            // Document number 123_000_045 is receipt 45 (A) of day 123 (B).
                            try { reply = await SendMemoryCommand("dJR", "A" + (id % DayFactor).ToString(Inv), "B" + (id / DayFactor).ToString(Inv), "C0"); }
                            catch (ElzabProtocolException ex) when (ex.ErrorCode == NoDocumentError) { reply = null; }
                            processed++;

                            // Najnowszy w górę, najstarszy w dół.
                            if (forward) { cursor.HighId = id; cursor.LowId ??= id; }
                            else { cursor.LowId = id; cursor.HighId ??= id; if (id == ids[0]) cursor.ReachedStart = true; }

                            var document = reply is null ? null : PrinterMemoryParsers.ParseJws(Field(reply, 'B'));
                            if (document is not null)
                            {
                                var record = PrinterMemoryParsers.ToRecord(document, result.PrinterUniqueNo, MemoryLabel, id);
                                // DayFactor allows up to 999 999 receipts in a day before numbers
                                // of adjacent days collide.
                                record.DayNo = (int)(id / DayFactor);
                                record.NoInDay = (int)(id % DayFactor);
                                record.Idz = Field(reply!, 'A') is { Length: > 0 } idz ? idz : null;
                                record.DeliveryState = Field(reply!, 'C') switch
                                {
                                    "0" => PrinterMemoryDeliveryState.Pending,
                                    "1" => PrinterMemoryDeliveryState.Sent,
                                    "2" => PrinterMemoryDeliveryState.FailedRetrying,
                                    "3" => PrinterMemoryDeliveryState.NotSent,
                                    _ => PrinterMemoryDeliveryState.Unknown,
                                };
                                result.Documents.Add(record);
                                // OldestAt is what NextMemoryId compares with the "from" date to
                                // stop going back.
                                if (record.IssuedAt is { } issued && (cursor.OldestAt is null || issued < cursor.OldestAt))
                                    cursor.OldestAt = issued;
                            }
                            progress?.Report(new PrinterMemoryProgress(result.Documents.Count,
                                document?.IssuedAt is { } documentTime ? $"Dokument z {documentTime:dd.MM.yyyy HH:mm}" : "Sprawdzam kolejny dokument"));
                            if (processed >= query.MaxDocuments || query.ShouldYield())
                                break;
                        }
                    });
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { result.Stopped = true; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Error = PrinterMemoryErrors.Describe(ex);
            _logger?.LogWarning("Odczyt pamięci e-dokumentów ELZAB przerwany po {Count} dokumentach: {Reason}", result.Documents.Count, result.Error);
        }
        // Documents read before a stop or an error are returned too; an OperationCanceledException
        // not caused by ct is not caught.
        return result;
    }

    /// <summary>
    /// <c>SQR A6</c>: doby z e-dokumentami jako <c>doba/numer ostatniego paragonu</c> rozdzielone RS —
    /// numery wszystkich dokumentów w pamięci, rosnąco.
    /// </summary>
    internal static List<long> MemoryIds(string? days)
    {
        var ids = new List<long>();
        // Example: "5/3" RS "6/2" gives 5_000_001 to 5_000_003, then 6_000_001 and 6_000_002.
        // Malformed entries are skipped, and null gives an empty list.
        foreach (var entry in (days ?? "").Split(RS))
        {
            var part = entry.Split('/');
            if (part.Length == 2 && long.TryParse(part[0], NumberStyles.Integer, Inv, out var day) && int.TryParse(part[1], NumberStyles.Integer, Inv, out var last))
                for (int no = 1; no <= last; no++)
                    ids.Add(day * DayFactor + no);
        }
        // NextMemoryId relies on ascending order for FindIndex and FindLastIndex.
        ids.Sort();
        return ids;
    }

    /// <summary>
    /// Następny dokument do odczytu: najpierw nowsze od <c>HighId</c>, potem starsze od <c>LowId</c>,
    /// dopóki najstarszy odczytany nie jest sprzed daty „od”; null — nie ma czego czytać.
    /// </summary>
    internal static (long Id, bool Forward)? NextMemoryId(PrinterMemoryCursorState cursor, List<long> ids, DateTime from)
    {
        // The first run starts at the newest document.
        if (cursor.HighId is not { } high)
            return ids.Count > 0 ? (ids[^1], true) : null;
        int newer = ids.FindIndex(i => i > high);
        if (newer >= 0)
            return (ids[newer], true);
        // A null OldestAt compares as false, so going back continues until a dated document is
        // older than the "from" date.
        if (cursor.ReachedStart || cursor.OldestAt < from)
            return null;
        // Without LowId, the backward search starts below HighId.
        int older = ids.FindLastIndex(i => i < (cursor.LowId ?? high));
        return older >= 0 ? (ids[older], false) : null;
    }

    // Odczyt pamięci nie może przerwać otwartej transakcji.
    private async Task EnsureNoOpenTransactionForMemory()
    {
        if (Field(await SendMemoryCommand("ySR", "R2"), 'A') == "1")
            throw new PrinterMemoryTransactionOpenException();
    }

    /// <summary>Każdy rozkaz odczytu pamięci przechodzi przez listę rozkazów dozwolonych dla odczytu.</summary>
    private Task<string[]> SendMemoryCommand(string command, params string[] fields)
    {
        PrinterMemoryCommands.EnsureAllowed(PrinterProtocol.ELZAB, string.Join(GS, [command, .. fields]));
        return Send(command, fields);
    }
}
