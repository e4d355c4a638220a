using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using FenteBex.Printers.Diagnostics;
using FenteBex.Printers.Interfaces;
using FenteBex.Printers.Memory;
using FenteBex.Printers.Models;
using FenteBex.Printers.Novitus;
using Microsoft.Extensions.Logging;

namespace FenteBex.Printers.Printers;

/// <summary>
/// Implementacja protokołu NOVITUS: ramki <c>ESC P &lt;treść&gt; &lt;suma&gt; ESC \</c>, suma kontrolna
/// XOR od 0xFF (dwie cyfry szesnastkowe), odpowiedzi z danymi po znaczniku <c>#X</c>.
/// Rozkazy bez odpowiedzi są potwierdzane odczytem kodu ostatniego błędu (<c>1#e</c>, 0 = brak błędu),
/// stan drukarki podaje bajt odpowiedzi na ENQ.
/// </summary>
public class NovitusConnector(PrinterConnectionDetails printerConnectionDetails, ILogger<PrinterConnector> logger)
    : PrinterConnector(printerConnectionDetails, logger), IPrinterConnector
{
    private readonly ILogger<PrinterConnector> _logger = logger;
    private const char ESC = '\x1b';
    private const char ENQ = '\x05';
    private const char DLE = '\x10';
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Regex ErrorReply = new(@"^[0-9;]*#E(\d+)", RegexOptions.CultureInvariant);

    /// <summary>ENQ: bit 3 tryb fiskalny, bit 2 ostatni rozkaz poprawny, bit 1 otwarta transakcja.</summary>
    internal const int EnqFiscal = 0x08, EnqCommandOk = 0x04, EnqTransaction = 0x02;
    /// <summary>DLE: bit 2 drukarka gotowa, bit 1 brak papieru, bit 0 błąd mechanizmu.</summary>
    internal const int DleOnline = 0x04, DlePaperOut = 0x02, DleError = 0x01;

    /// <summary>Kody braku raportu o podanym numerze (nieprawidłowy zakres, brak danych w zakresie).</summary>
    internal static readonly HashSet<string> NoSuchReportErrors = ["1024", "1025"];

    private bool _singleByteReply;

    /// <summary>
    /// A status read (ENQ/DLE) answers with a single byte. Every other reply is complete only once
    /// the trailing ESC \ has arrived.
    /// </summary>
    protected override bool IsFrameComplete(List<byte> received) => _singleByteReply
        ? received.Count >= 1
        : received.Count >= 2 && received[^2] == (byte)ESC && received[^1] == (byte)'\\';

    /// <summary>Ramka Novitus: ESC P, treść, suma kontrolna treści, ESC \.</summary>
    internal static string Frame(string body) => ESC + "P" + body + DailyReportParsers.NovitusCrc(body) + ESC + "\\";

    /// <summary>
    /// The invariant culture always gives a dot and two decimals, e.g. 12.5 becomes "12.50".
    /// </summary>
    internal static string Money(decimal value) => value.ToString("0.00", Inv);

    /// <summary>Zapytanie z odpowiedzią; odpowiedź <c>#E&lt;kod&gt;</c> to błąd drukarki.</summary>
    private async Task<string> Query(string body)
    {
        _logger?.LogDebug("[NOVITUS->] {Body}", body);
        string resp = await SendFrameAndGetResult(Frame(body), true);
        // Bez ESC P na początku i ESC \ na końcu, bez sumy kontrolnej.
        int start = resp.IndexOf(ESC + "P", StringComparison.Ordinal);
        // The slice starts after ESC P (or at 0 when it is absent) and drops the final ESC \
        // before the checksum is stripped.
        string content = DailyReportParsers.StripNovitusCrc(resp[(start < 0 ? 0 : start + 2)..^2]);
        _logger?.LogDebug("[NOVITUS<-] {Resp}", content);
        // The regex accepts optional numeric parameters before #E, e.g. "1;2#E12". Code 0 means no
        // error and the content is returned.
        if (ErrorReply.Match(content) is { Success: true } m && m.Groups[1].Value != "0")
            throw new NovitusProtocolException(m.Groups[1].Value);
        return content;
    }

    /// <summary>Rozkaz bez odpowiedzi, potwierdzony odczytem kodu ostatniego błędu.</summary>
    private async Task Command(string body)
    {
        _logger?.LogDebug("[NOVITUS->] {Body}", body);
        await SendFrameAndGetResult(Frame(body), false);
        // A command has no reply of its own, so the last-error code confirms it. A reply without
        // #E leaves the code empty and is reported as "?", so it still counts as a failure.
        string code = ErrorReply.Match(await Query("1#e")) is { Success: true } m ? m.Groups[1].Value : "";
        if (code != "0")
            throw new NovitusProtocolException(code.Length == 0 ? "?" : code);
    }

    /// <summary>Dane odpowiedzi po znaczniku #X.</summary>
    private static string Data(string reply)
    {
        int x = reply.IndexOf("#X", StringComparison.Ordinal);
        return x < 0 ? "" : reply[(x + 2)..];
    }

    private async Task<int> StatusByte(char request)
    {
        // While the flag is set, IsFrameComplete ends the read after one byte. The finally block
        // clears it so a failed status read does not cut later framed replies short.
        _singleByteReply = true;
        // Status requests go out as a bare control character, not in an ESC P frame. The first
        // reply character is the status bit field.
        try { return (await SendFrameAndGetResult(request.ToString(), true))[0]; }
        finally { _singleByteReply = false; }
    }

    /// <summary>
    /// Gotowość do paragonu: drukarka gotowa, a transakcja pozostawiona przez przerwaną próbę
    /// jest anulowana.
    /// </summary>
    private async Task EnsureReady()
    {
        // DLE is checked before ENQ. Paper-out and mechanism errors throw PrinterBusyException,
        // which PrintReceipt reports as NotPrintedRetry.
        int dle = await StatusByte(DLE);
        if ((dle & DlePaperOut) != 0) throw new PrinterBusyException("Brak papieru w drukarce");
        if ((dle & DleError) != 0) throw new PrinterBusyException("Drukarka zgłasza błąd mechanizmu");
        if ((await StatusByte(ENQ) & EnqTransaction) != 0)
        {
            _logger?.LogWarning("W drukarce została otwarta transakcja z przerwanej próby — anuluję ją");
            await Command("0$e");
        }
    }

    /// <summary>Informacje kasowe (#c): totalizery A..G, liczniki, numer ostatniego paragonu i stawki.</summary>
    private async Task<string[]> CashInfo() => Data(await Query("#c")).Split('/');

    /// <summary>
    /// Missing or unparsable fields read as 0.
    /// </summary>
    private static int Int(string[] f, int i) => i < f.Length && int.TryParse(f[i], NumberStyles.Integer, Inv, out var v) ? v : 0;
    private static decimal Dec(string[] f, int i) => i < f.Length ? DailyReportParsers.ParseDecimal(f[i]) : 0;

    public async Task<PrintReceiptResponse> PrintReceipt(Receipt r)
    {
        PrintReceiptResponse ret = new() { Sucess = true, Message = "" };
        // The rejection happens before a connection is opened, so nothing reaches the printer.
        if (ReceiptDiscountGuard.ValidateInZloty(r) is { } discountMessage)
        {
            _logger?.LogError("{Message}", discountMessage);
            return ReceiptDiscountGuard.Rejected(discountMessage);
        }

        string lastPosition = "";
        bool started = false, endSent = false;
        int? baseline = null;
        try
        {
            OpenConnection();
            await EnsureReady();
            // Field 11 of the cash info is the last receipt number. It is read before anything is
            // sent, as the reference for deciding after a connection loss whether this receipt was
            // issued. Missing or unparsable fields give 0.
            baseline = Int(await CashInfo(), 11);

            if (_printerConnectionDetails.eParagonActive && !r.BypassEParagon)
            {
                // Identyfikator e-paragonu (zamówienie|paragon) i opcjonalny serwer zapasowy.
                var idz = PosnetConnector.EparagonIdzNextParameters(r, _logger);
                // Teksty (identyfikator, adres) kończy CR — adres zawiera ukośniki.
                await Command("3@EPAR" + idz[0][2..] + "\r" + (idz.Length > 1 ? idz[1][2..] : "") + "\r");
            }

            // This is set right before 0$h opens the transaction, so the catch cancels only when a
            // transaction may be open. A failure in the e-receipt setup above does not trigger a
            // cancel.
            started = true;
            await Command("0$h");
            decimal suma = 0, rabat = 0, opakowania = 0;
            int line = 0;
            foreach (var p in r.Products)
            {
                lastPosition = PrinterText.Clean(p.Name);
                if (p.IsPackaging)
                {
                    // Packaging is not part of suma. It is sent separately after the discount and
                    // is added only to the amount to pay.
                    opakowania += p.Quantity * p.PriceBrutto;
                    continue;
                }
                if (p.PriceBrutto > 0)
                {
                    // Each line is rounded to grosze away from zero, e.g. 3 × 0.335 = 1.005 gives
                    // 1.01. The sent gross and suma therefore use the same value.
                    decimal brutto = Math.Round(p.Quantity * p.PriceBrutto, 2, MidpointRounding.AwayFromZero);
                    await Command($"{++line}$l{PrinterText.ItemName(p.Name, 40)}\r{p.Quantity.ToString("0.###", Inv)}\r{p.GetPTU(PrinterProtocol.NOVITUS)}/{Money(p.PriceBrutto)}/{Money(brutto)}/");
                    suma += brutto;
                }
                else
                    rabat += Math.Round(p.Quantity * Math.Abs(p.PriceBrutto), 2, MidpointRounding.AwayFromZero);
            }
            if (!string.IsNullOrEmpty(r.Nip))
                await Command("0$c" + r.Nip + "/");
            // The discount command is sent only when 0 < rabat < suma.
            if (rabat > 0 && rabat < suma)
                await Command("4$L" + Money(rabat) + "/");
            foreach (var p in r.Products.Where(p => p.IsPackaging))
            {
                // 1 = wydanie opakowania, 2 = zwrot.
                int ilosc = (int)Math.Round(Math.Abs(p.Quantity), MidpointRounding.AwayFromZero);
                if (ilosc > 0)
                    await Command($"{(p.Quantity < 0 ? 2 : 1)}$o{PrinterText.ItemName(p.Name, 40)}\r{ilosc}/{Money(p.PriceBrutto)}/");
            }

            decimal wartosc = suma - rabat;
            decimal doZaplaty = wartosc + opakowania;
            // Rodzaj płatności jak w POSNET: 0 gotówka, 2 karta, 6 inna (z nazwą).
            string type = r.PaymentMethod.Contains("gotówka", StringComparison.CurrentCultureIgnoreCase) ? "0"
                : r.PaymentMethod.Contains("karta", StringComparison.CurrentCultureIgnoreCase) ? "2" : "6";
            string cashier = !string.IsNullOrWhiteSpace(r.CashierName) ? PrinterText.Clean(r.CashierName) : _printerConnectionDetails.CashierName;
            // The flag is set before the closing command is sent, so a connection lost during or
            // after it is never treated as a safe retry. ResolveAfterConnectionLoss checks the
            // printer instead, because the receipt may already exist.
            endSent = true;
            // The order number is cut to 30 characters, the cashier to 32 and the payment name to
            // 20.
            await Command($"1;{type}$e{PrinterExtensions.Truncate(r.OrderNumber, 30)}\r{PrinterExtensions.Truncate(cashier, 32)}\r{PrinterText.ItemName(r.PaymentMethod, 20)}\r{Money(doZaplaty)}/{Money(wartosc)}/");

            // After closing, field 11 holds this receipt's number.
            int number = Int(await CashInfo(), 11);
            ret.ReceiptNumber = number.ToString(Inv);
            ret.Outcome = PrintOutcome.Printed;
            _logger?.LogInformation("Paragon " + ret.ReceiptNumber + " wydrukowany dla zamówienia " + r.OrderNumber);
        }
        catch (Exception ex)
        {
            string prefix = "Zamówienie " + r.OrderNumber + (string.IsNullOrEmpty(lastPosition) ? "" : ", pozycja: " + lastPosition) + " | ";
            // The exception types are searched through the InnerException chain, because they may
            // arrive wrapped.
            if (FindInChain<PrinterConnectionException>(ex) is { } lost)
            {
                if (!endSent)
                {
                    // Nothing was closed, so the receipt can be retried. The open transaction is
                    // cancelled by EnsureReady at the start of the next attempt.
                    SetNotPrinted(ret, prefix + "Utracono połączenie z drukarką przed zamknięciem paragonu — paragon nie został wystawiony (" + lost.Message + ")");
                    // Niedokończona transakcja zostaje anulowana przed kolejnym paragonem (EnsureReady).
                }
                else
                    await ResolveAfterConnectionLoss(ret, prefix, baseline);
            }
            else if (FindInChain<PrinterBusyException>(ex) is { } busy)
                SetNotPrinted(ret, prefix + busy.Message);
            else
            {
                ret.Sucess = false;
                ret.Outcome = PrintOutcome.Failed;
                ret.Message = prefix + ex.Message;
                if (DailyReportRequirement.FindCode(ex) is { } code)
                    DailyReportRequirement.Apply(ret, prefix, code);
                _logger?.LogError("{Message}", ret.Message);
                // The cancel failure is only logged, so the message and outcome set above are what
                // the caller gets.
                if (started)
                {
                    try { await Command("0$e"); }
                    catch (Exception cancel) { _logger?.LogWarning("Nie udało się anulować transakcji: {Reason}", cancel.Message); }
                }
            }
        }
        finally
        {
            CloseConnection();
        }
        return ret;
    }

    /// <summary>
    /// Po zerwaniu łącza w trakcie zamykania paragonu: numer ostatniego paragonu większy od tego sprzed
    /// paragonu oznacza, że paragon powstał; bez odczytu wynik jest nieznany i nie jest ponawiany.
    /// </summary>
    private async Task ResolveAfterConnectionLoss(PrintReceiptResponse ret, string prefix, int? baseline)
    {
        try
        {
            // The connection is reopened, because the one that failed cannot be reused for the
            // check.
            CloseConnection();
            OpenConnection();
            int last = Int(await CashInfo(), 11);
            // Only a last receipt number exactly one above the baseline counts as printed. For
            // example, baseline 57 and a reading of 58 means printed. Any other difference falls
            // through to Unknown.
            if (baseline is { } before && last == before + 1)
            {
                ret.Sucess = true;
                ret.Outcome = PrintOutcome.Printed;
                ret.ReceiptNumber = last.ToString(Inv);
                ret.RecoveredAfterConnectionLoss = true;
                ret.Message = prefix + "Utracono połączenie z drukarką — sprawdzono w drukarce: paragon " + last + " został wystawiony";
                return;
            }
            // An unchanged number means the receipt was not closed. A transaction still open from
            // the lost attempt is cancelled before reporting a retryable outcome.
            if (baseline is { } same && last == same)
            {
                if ((await StatusByte(ENQ) & EnqTransaction) != 0)
                    await Command("0$e");
                SetNotPrinted(ret, prefix + "Utracono połączenie z drukarką w trakcie paragonu — sprawdzono w drukarce: paragon nie został wystawiony");
                return;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Weryfikacja paragonu po zerwaniu połączenia nieudana: {Reason}", ex.Message);
        }
        // This is reached when verification threw, when the baseline is missing, or when the
        // number moved by something other than 0 or 1. The outcome is left Unknown so the receipt
        // is not reissued automatically.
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
        for (var current = ex; current != null; current = current.InnerException)
            if (current is T typed)
                return typed;
        return null;
    }

    /// <summary>Otwiera połączenie, wykonuje operację i zawsze zamyka połączenie.</summary>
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

    /// <summary>Tryb e-paragonu (0 papier, 1 tylko wysyłka, 2 papier i wysyłka) i adres serwera.</summary>
    private async Task<(string Mode, string Address)> EparagonConfig() => ParseEparagonConfig(await Query("2?EPAR"));

    private static (string Mode, string Address) ParseEparagonConfig(string reply)
    {
        string data = Data(reply);
        int slash = data.IndexOf('/');
        // Splitting happens at the first slash only, because the address itself may contain
        // slashes. For example, "1/host/path\r" gives mode "1" and address "host/path". Data
        // without a slash is taken whole as the mode.
        return slash < 0 ? (data, "") : (data[..slash], data[(slash + 1)..].TrimEnd('\r'));
    }

    public Task<PrinterDetails> CheckDeviceDetails() => WithConnection(async () =>
    {
        await EnsureReady();
        string unique = Data(await Query("#n")).Trim();
        var (mode, address) = await EparagonConfig();
        return new PrinterDetails
        {
            SerialNumber = unique,
            MaxLineLength = 40,
            EReceiptServer = address,
            Cipher = CipherOption.Yes,
            Format = EParagonFormat.Data,
            Mode = mode == "1" ? EParagonMode.OnlySend : null,
        };
    });

    public Task<bool> CheckIfEParagonExists() => WithConnection(async () => (await EparagonConfig()).Mode is "1" or "2");

    /// <summary>E-paragony w trybie „tylko wysyłka” na podany serwer.</summary>
    public Task SaveEparagonDetails(string serverAddress) => WithConnection(() => Command("1@EPAR1/" + serverAddress + "\r"));

    /// <summary>Strona kodowa drukarki ustawiana na windows-1250, gdy jest inna.</summary>
    public Task SetEncoding() => WithConnection(async () =>
    {
        if (Data(await Query("0^c")).Trim() != "1250")
            await Command("1^c1250/");
    });

    public Task PrintDailyReport() => WithConnection(async () =>
    {
        try
        {
            await EnsureReady();
            await Command("0#r");
        }
        catch (Exception e) when (e is not PrinterConnectionException)
        {
            throw new Exception("Błąd drukowania raportu dobowego: " + e.Message, e);
        }
    });

    public Task CancelTransaction() => WithConnection(() => Command("0$e"));

    public Task<TotalizerStatus> GetTotalizerStatus() => WithConnection(async () =>
    {
        // Field order: 0–6 totalizers A..G, 7 receipt count, 8–9 cancelled value and count, 10
        // next daily report number, 12–18 PTU rates. Field 11, the last receipt number, is not
        // mapped here.
        var f = await CashInfo();
        return new TotalizerStatus
        {
            UniqueNumber = Data(await Query("#n")).Trim(),
            ReceiptTotalizerA = Dec(f, 0), ReceiptTotalizerB = Dec(f, 1), ReceiptTotalizerC = Dec(f, 2), ReceiptTotalizerD = Dec(f, 3),
            ReceiptTotalizerE = Dec(f, 4), ReceiptTotalizerF = Dec(f, 5), ReceiptTotalizerG = Dec(f, 6),
            ReceiptCount = Int(f, 7),
            CancelledReceiptTotalizer = Dec(f, 8),
            CancelledReceiptCount = Int(f, 9),
            NextDailyReportNumber = Int(f, 10),
            PtuRateA = Dec(f, 12), PtuRateB = Dec(f, 13), PtuRateC = Dec(f, 14), PtuRateD = Dec(f, 15),
            PtuRateE = Dec(f, 16), PtuRateF = Dec(f, 17), PtuRateG = Dec(f, 18),
        };
    });

    /// <summary>Test łącza drukarki z serwerem e-paragonów: kody ap/ht/cu.</summary>
    public Task<EparagonConnectionTestResult> TestEparagonConnection() => WithConnection(async () =>
    {
        var sw = Stopwatch.StartNew();
        string reply = await Query("@EPNG");
        var f = Data(reply).Split('/');
        // Missing or non-numeric codes become null rather than 0.
        int? Code(int i) => i < f.Length && int.TryParse(f[i], out var v) ? v : null;
        return new EparagonConnectionTestResult
        {
            ElapsedMs = sw.ElapsedMilliseconds,
            ApplicationCode = Code(0), HttpCode = Code(1), CurlCode = Code(2),
            RawResponse = reply,
        };
    });

    public Task<NetworkConfig> GetNetworkConfig() => WithConnection(async () =>
    {
        var f = Data(await Query("0;?if")).Split('/');
        string F(int i) => i < f.Length ? f[i] : "";
        return new NetworkConfig { Dhcp = F(0) == "1", IpAddress = F(1), SubnetMask = F(2), Gateway = F(3), Dns1 = F(4), Dns2 = F(5) };
    });

    public Task SetNetworkConfig(NetworkConfig config) => WithConnection(async () =>
    {
        string ip = "", mask = "", gw = "";
        if (!config.Dhcp)
        {
            ip = NetworkConfig.NormalizeAndValidateIp(config.IpAddress, "Adres IP");
            mask = NetworkConfig.NormalizeAndValidateIp(config.SubnetMask, "Maska podsieci");
            gw = NetworkConfig.NormalizeAndValidateIp(config.Gateway, "Brama");
        }
        string dns1 = NetworkConfig.NormalizeAndValidateIp(config.Dns1, "DNS podstawowy", allowEmpty: true);
        string dns2 = NetworkConfig.NormalizeAndValidateIp(config.Dns2, "DNS alternatywny", allowEmpty: true);
        // With DHCP the address, mask and gateway are sent as empty fields. The DNS entries are
        // validated in both modes and may be empty.
        await Command($"0;!if{(config.Dhcp ? 1 : 0)}/{ip}/{mask}/{gw}/{dns1}/{dns2}/");
    });

    public async Task<bool> Ping()
    {
        try
        {
            OpenConnection();
            await StatusByte(ENQ);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Close errors are swallowed too, so Ping reports false instead of throwing.
            try { CloseConnection(); } catch { }
        }
    }

    public Task<DailyReportPointer> GetLastDailyReportNumber(CancellationToken ct = default) => WithConnection(async () =>
    {
        string unique = Data(await Query("#n")).Trim();
        // Bez raportu w pamięci drukarka oddaje pustą odpowiedź — ostatni numer to 0.
        var last = DailyReportParsers.ParseNovitus101(await Query("101#s"));
        return new DailyReportPointer(last?.ReportNumber ?? 0, unique);
    });

    public Task<DailyReportData?> ReadDailyReport(int number, CancellationToken ct = default)
    {
        // Numbers outside the valid range return null without opening a connection.
        if (!DailyReportPointer.IsValidNumber(number))
            return Task.FromResult<DailyReportData?>(null);
        return WithConnection(async () =>
        {
            DailyReportData? data;
            try { data = DailyReportParsers.ParseNovitus101(await Query("101;" + number.ToString(Inv) + "#s")); }
            catch (NovitusProtocolException ex) when (NoSuchReportErrors.Contains(ex.ErrorCode)) { return null; }
            if (data != null)
            {
                DailyReportParsers.FillComputedVat(data.Rates);
                // Raport 101 podaje tylko brutto stawek — VAT razem liczony z wierszy, jak w POSNET.
                data.TaxTotal = data.Rates.Sum(r => r.Vat ?? 0);
                data.TaxComputed = true;
            }
            // A report with a different number than requested is treated as not found.
            return data == null || data.ReportNumber != number ? null : data;
        });
    }

    /// <summary>Ustawienie 2/4 bazy ustawień (EDB): 1 = raport dobowy drukowany, 0 = bez papieru.</summary>
    public Task<PaperlessDailyReportState> GetPaperlessDailyReport() => WithConnection(ReadPaperlessState);

    public Task SetPaperlessDailyReport(bool enabled) => WithConnection(async () =>
    {
        // The value is inverted: 0 means the report is not printed, so enabling paperless writes
        // 0.
        await Command("0;!EDB2/4/" + (enabled ? "0" : "1") + "/");
        // Odczyt po zapisie potwierdza, że drukarka przyjęła ustawienie.
        if ((await ReadPaperlessState()).Enabled != enabled)
            throw new Exception("Drukarka nie przyjęła ustawienia raportu dobowego bez papieru.");
        // The local setting changes only after the printer confirmed it.
        _printerConnectionDetails.DailyReportPaperless = enabled;
    });

    private async Task<PaperlessDailyReportState> ReadPaperlessState()
    {
        // The first field always exists after Split, so an empty reply reads as "printed on
        // paper".
        bool enabled = Data(await Query("0;?EDB2/4/0/")).Split('/')[0].Trim() == "0";
        return new PaperlessDailyReportState(true, enabled,
            enabled ? "Drukarka nie drukuje raportu dobowego." : "Drukarka drukuje raport dobowy na papierze.");
    }

    public Task<PrinterDiagnosticsSnapshot> ReadDiagnostics(CancellationToken ct = default) =>
        RunDiagnostics(ReadNovitusDiagnostics, ct);

    private async Task ReadNovitusDiagnostics(PrinterDiagnosticsSnapshot snapshot, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var enq = await DiagnosticRead(snapshot, "ENQ", async () => ((int)(await StatusByte(ENQ))).ToString(Inv), ct);
        // No ENQ answer means the printer did not respond, so the remaining reads are skipped.
        if (enq is null) return;
        snapshot.Responded = true;
        snapshot.ResponseMs = sw.ElapsedMilliseconds;
        int e = int.Parse(enq, Inv);
        snapshot.FiscalMode = (e & EnqFiscal) != 0;
        snapshot.TransactionOpen = (e & EnqTransaction) != 0;

        if (await DiagnosticRead(snapshot, "DLE", async () => ((int)(await StatusByte(DLE))).ToString(Inv), ct) is { } dleText)
        {
            int d = int.Parse(dleText, Inv);
            snapshot.PaperOut = (d & DlePaperOut) != 0;
            snapshot.MechanismError = (d & DleError) != 0;
            // With the ready bit clear, the printer is taken as waiting for the operator.
            snapshot.WaitingForUser = (d & DleOnline) == 0;
        }
        if (await DiagnosticRead(snapshot, "#n", () => Query("#n"), ct) is { } unique)
            snapshot.UniqueNo = Data(unique).Trim();
        if (await DiagnosticRead(snapshot, "#v", () => Query("#v"), ct) is { } version)
        {
            var f = Data(version).Split('/');
            snapshot.Model = f[0];
            snapshot.Firmware = f.Length > 1 ? f[1] : null;
        }
        if (await DiagnosticRead(snapshot, "2?EPAR", () => Query("2?EPAR"), ct) is { } epar)
        {
            var (mode, address) = ParseEparagonConfig(epar);
            snapshot.EparagonMode = mode;
            snapshot.EparagonEnabled = mode is "1" or "2";
            snapshot.EparagonServer = address;
        }
        if (await DiagnosticRead(snapshot, "0;?if", () => Query("0;?if"), ct) is { } net)
        {
            var f = Data(net).Split('/');
            string F(int i) => i < f.Length ? f[i] : "";
            snapshot.Network = new NetworkConfig { Dhcp = F(0) == "1", IpAddress = F(1), SubnetMask = F(2), Gateway = F(3), Dns1 = F(4), Dns2 = F(5) };
        }
        if (await DiagnosticRead(snapshot, "101#s", () => Query("101#s"), ct) is { } report
            && DailyReportParsers.ParseNovitus101(report) is { } last)
            snapshot.LastDailyReportDate = last.ReportAt;
    }

    /// <summary>Błąd „Brak danych” — w pamięci nie ma dokumentu w żądanym kierunku.</summary>
    internal const string NoDocumentError = "1046";

    /// <summary>
    /// Odczyt e-dokumentów z pamięci chronionej: <c>210#s</c> podaje pamięć i numer najnowszego JPK,
    /// <c>1@PMI&lt;nr&gt;/0/0/511/</c> czyta dokument o numerze nie mniejszym, <c>0@PMI…</c> — nie
    /// większym niż podany; rekord <c>@PMD</c> niesie JWS dokumentu.
    /// </summary>
    public async Task<PrinterMemoryReadResult> ReadMemoryDocuments(PrinterMemoryQuery query, IProgress<PrinterMemoryProgress>? progress, CancellationToken ct = default)
    {
        var result = new PrinterMemoryReadResult();
        try
        {
            PrinterMemoryParsers.NovitusMemoryInfo info;
            // Numer unikatowy i stan pamięci — w osobnym kroku, gdy nie ma otwartej transakcji.
            using (await query.StepAsync(ct))
                info = await WithConnection(async () =>
                {
                    await EnsureNoOpenTransactionForMemory();
                    result.PrinterUniqueNo = Data(await MemoryQuery("#n")).Trim();
                    return PrinterMemoryParsers.ParseNovitus210(await MemoryQuery("210#s"))
                        ?? throw new InvalidDataException("Drukarka nie podała stanu pamięci dokumentów.");
                });
            result.MemoryLabel = info.Label;
            var cursor = query.FindCursor(result.PrinterUniqueNo, info.Label)?.Clone()
                ?? new PrinterMemoryCursorState { PrinterUniqueNo = result.PrinterUniqueNo, MemoryLabel = info.Label };
            result.Cursor = cursor;
            int processed = 0;

            while (!result.Completed && processed < query.MaxDocuments)
            {
                ct.ThrowIfCancellationRequested();
                using (await query.StepAsync(ct))
                    await WithConnection(async () =>
                    {
                        await EnsureNoOpenTransactionForMemory();
                        while (processed < query.MaxDocuments)
                        {
                            ct.ThrowIfCancellationRequested();
                            // Null from NextJpkId means the memory has been fully walked in both
                            // directions.
                            if (NextJpkId(cursor, info.LastJpkId, query.From) is not { } next) { result.Completed = true; break; }
                            var (id, forward) = next;
                            PrinterMemoryParsers.NovitusPmdRecord? record;
                            try { record = PrinterMemoryParsers.ParseNovitusPmdRecord(await MemoryQuery($"{(forward ? 1 : 0)}@PMI{id.ToString(Inv)}/0/0/511/")); }
                            catch (NovitusProtocolException ex) when (ex.ErrorCode == NoDocumentError) { record = null; }
                            // Empty lookups also count towards MaxDocuments, so the loop cannot
                            // run forever on gaps.
                            processed++;
                            var document = record is null ? null : PrinterMemoryParsers.ParseJws(record.Data);
                            // Drukarka oddaje najbliższy istniejący dokument, więc kursor idzie za jego numerem.
                            long found = record is { JpkId: > 0 } r ? r.JpkId : id;
                            if (forward)
                            {
                                // A forward lookup that found nothing sets HighId to the newest
                                // number, so the forward walk stops and the backward walk begins.
                                cursor.HighId = record is null ? info.LastJpkId : found;
                                // The first document found becomes the lower bound when none is
                                // set, so the backward walk starts just below it.
                                cursor.LowId ??= found;
                            }
                            else
                            {
                                cursor.LowId = found;
                                cursor.HighId ??= found;
                                if (document?.IssuedAt is { } issued)
                                    cursor.OldestAt = issued;
                                // Brak starszego dokumentu albo numer 1 — początek pamięci.
                                if (record is null || found <= 1)
                                    cursor.ReachedStart = true;
                            }
                            if (document is not null)
                                result.Documents.Add(PrinterMemoryParsers.ToRecord(document, result.PrinterUniqueNo, info.Label, found));
                            progress?.Report(new PrinterMemoryProgress(result.Documents.Count,
                                document?.IssuedAt is { } documentTime ? $"Dokument z {documentTime:dd.MM.yyyy HH:mm}" : "Sprawdzam kolejny dokument"));
                            // Yielding ends this step and releases the connection. The outer loop
                            // continues in a new step with the same cursor.
                            if (query.ShouldYield())
                                break;
                        }
                    });
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { result.Stopped = true; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Error = PrinterMemoryErrors.Describe(ex);
            _logger?.LogWarning("Odczyt pamięci dokumentów NOVITUS przerwany po {Count} dokumentach: {Reason}", result.Documents.Count, result.Error);
        }
        return result;
    }

    // Odczyt pamięci nie może przerwać otwartej transakcji.
    private async Task EnsureNoOpenTransactionForMemory()
    {
        PrinterMemoryCommands.EnsureAllowed(PrinterProtocol.NOVITUS, "ENQ");
        // An open transaction aborts the read instead of being cancelled.
        if ((await StatusByte(ENQ) & EnqTransaction) != 0) throw new PrinterMemoryTransactionOpenException();
    }

    /// <summary>Każdy rozkaz odczytu pamięci przechodzi przez listę rozkazów dozwolonych dla odczytu.</summary>
    private Task<string> MemoryQuery(string body)
    {
        // The allow-list check runs before any memory-read command is sent.
        PrinterMemoryCommands.EnsureAllowed(PrinterProtocol.NOVITUS, body);
        return Query(body);
    }

    /// <summary>
    /// Kolejny numer pliku kopii elektronicznej: najpierw w górę od najwyższego odczytanego do
    /// najnowszego, potem w dół poniżej najniższego — do początku pamięci, numeru 1 albo dokumentu
    /// starszego niż <paramref name="from"/>. Null: nie ma już czego czytać.
    /// </summary>
    public static (long Id, bool Forward)? NextJpkId(PrinterMemoryCursorState cursor, long newest, DateTime from)
    {
        // Example with newest 120: an empty cursor starts at (120, forward). HighId 118 gives
        // (119, forward). HighId 120 with LowId 115 gives (114, backward). LowId 1 gives null.
        if (cursor.HighId is not { } high)
            return newest >= 1 ? (newest, true) : null;
        if (high < newest)
            return (high + 1, true);
        if (cursor.ReachedStart)
            return null;
        long low = cursor.LowId ?? high;
        // The backward walk stops at number 1 or once a document older than from has been read.
        if (low <= 1 || (cursor.OldestAt is { } oldest && oldest < from))
            return null;
        return (low - 1, false);
    }
}
