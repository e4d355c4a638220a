/*
 * Drives a POSNET fiscal printer over the PrinterConnector transport, framing tab-separated
 * commands with a CRC-16 checksum and parsing tab-separated replies. PrintReceipt is the central
 * path: preflight checks, an optional e-receipt identifier, item lines, discount, packaging,
 * footer, payment and end, then a counter read for the receipt number. A ReceiptStage value
 * records how far it got, so after a lost connection ResolveAfterConnectionLoss and Decide compare
 * fresh counters and transaction state with baseline counters to tell printed from not printed.
 * Most other public operations open a connection, run a few commands and close it in finally.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Collections.Concurrent;
using FenteBex.Printers.Interfaces;
using FenteBex.Printers.Models;
using FenteBex.Printers.Memory;
using FenteBex.Printers.Posnet;
using FenteBex.Printers.Diagnostics;
using Microsoft.Extensions.Logging;

namespace FenteBex.Printers.Printers;

/// <summary>
/// Implementacja protokołu POSNET dla drukarek SMART WEB
/// </summary>
/// <remarks>
/// Konstruktor PosnetConnector
/// </remarks>
/// <param name="printerConnectionDetails">Szczegóły połączenia z drukarką</param>
/// <param name="logger">Logger</param>
public partial class PosnetConnector(PrinterConnectionDetails printerConnectionDetails, ILogger<PrinterConnector> logger) : PrinterConnector(printerConnectionDetails, logger), IPrinterConnector
{
    /// <summary>
    /// Held separately so the partial class files can log through one field.
    /// </summary>
    private readonly ILogger<PrinterConnector> _logger = logger;
    /// <summary>
    /// Connection failures allowed for the cancelled-receipt print check on one connection before
    /// that check is skipped.
    /// </summary>
    private const int MaxCancelledPrintCheckFailures = 2;
    /// <summary>
    /// Longest backup e-receipt server address that EparagonIdzNextParameters passes on.
    /// </summary>
    internal const int MaxEparagonServerAddressLength = 80;
    /// <summary>
    /// Static, so it is shared by all instances; keyed by scope plus connection, where -1 means the
    /// check is settled and 0 or 1 count connection failures.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> CancelledPrintCheck = new();
    /// <summary>
    /// Odstępy pomiędzy kolejnymi próbami weryfikacji paragonu w drukarce po zerwaniu połączenia
    /// (1., 2., 3., 4. i 5. próba). Domyślnie sumarycznie ok. 90 s — musi przeżyć restart drukarki
    /// w trakcie zamykania paragonu.
    /// </summary>
    public IReadOnlyList<TimeSpan> RecoveryDelays { get; internal set; } =
    [
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)
    ];

    /// <summary>Pauza pomiędzy kolejnymi sprawdzeniami, czy w drukarce jest otwarta transakcja</summary>
    internal TimeSpan TransactionCheckDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Prefiks klucza zapamiętanego sprawdzenia ustawienia wydruku anulowanych paragonów</summary>
    internal string CancelledPrintCheckScope { get; set; } = "";

    /// <summary>
    /// Frame start marker prepended by GetFrame and stripped by ProcessResponse.
    /// </summary>
    private static readonly char STX = '\x02';
    /// <summary>
    /// Frame end marker appended by GetFrame and stripped by ProcessResponse.
    /// </summary>
    private static readonly char ETX = '\x03';

    /// <summary>
    /// Stages are declared in receipt order; PrintReceipt compares them with &gt;=, so the order
    /// must not change.
    /// </summary>
    private enum ReceiptStage
    {
        /// <summary>
        /// Nothing sent that creates a receipt; a failure here is always safe to retry.
        /// </summary>
        Preflight,
        /// <summary>
        /// The e-receipt identifier is set, but no transaction has been opened yet.
        /// </summary>
        IdzSet,
        /// <summary>
        /// Set just before trinit, so a connection loss during trinit itself is verified with the
        /// printer.
        /// </summary>
        TransactionOpen,
        /// <summary>
        /// trend was sent but not confirmed, so the receipt may or may not exist and must be
        /// checked against the counters.
        /// </summary>
        EndSent,
        /// <summary>
        /// The printer confirmed trend; from here on the receipt is treated as printed whatever
        /// fails afterwards.
        /// </summary>
        EndAcknowledged
    }

    /// <summary>
    /// Counters from scnt: bn and hn are required and bc is optional; a bn one higher than the
    /// baseline shows a new receipt, and hn is the number reported for it.
    /// </summary>
    internal sealed record PosnetCounters(int Bn, int Hn, int? Bc);

    /// <summary>
    /// Number stays empty unless Outcome is Printed.
    /// </summary>
    private sealed record RecoveryResult(PrintOutcome Outcome, string Number = "");

    /// <summary>
    /// Runs the full receipt sequence on one connection; every failure is turned into an outcome on
    /// the response instead of an exception, with the stage deciding between retry, verification
    /// and failure.
    /// </summary>
    public async Task<PrintReceiptResponse> PrintReceipt(Receipt r)
    {
        // Starts as success; each failure branch in the catch overwrites Sucess, Outcome and
        // Message.
        PrintReceiptResponse ret = new() { Sucess = true, Message = "" };

        // Holds the name of the last product processed, so error messages can name the line where
        // the sequence stopped.
        string lastPosition = "";
        var stage = ReceiptStage.Preflight;
        // Stays null if reading the counters fails, which makes the later counter comparisons fall
        // back to weaker rules.
        PosnetCounters? baseline = null;
        // Handle returned by eparagonidznext; recovery needs it to ask the e-receipt buffer about
        // this receipt.
        string? edocHandle = null;

        // Bezpiecznik na warstwie drukarki — niezależnie od źródła paragonu:
        // paragon z rabatem znacznie ponad 100% sumy pozycji na plus przechodzi w minus i
        // nie da się go zafiskalizować. REJECTED zamyka zadanie na stałe — ponawianie go
        // nie naprawi treści.
        if (DiscountError(r) is { } discountMessage)
        {
            // Rejected before any connection is opened, so nothing reaches the printer.
            _logger?.LogError("{Message}", discountMessage);
            return ReceiptDiscountGuard.Rejected(discountMessage);
        }

        try
        {
            OpenConnection();
            await CheckConnection();
            // Read after the preflight checks and before any sale command; these counters are the
            // reference for detecting whether this receipt was created.
            baseline = await ReadBaselineCounters();

            string cmd = "";
            StringBuilder sb = new();
            // First pass asks the product database about each non-packaging line, collecting every
            // blocked name before failing.
            for (int i = 0; i < r.Products.Count; i++)
            {
                var p = r.Products[i];
                if (p.IsPackaging)
                    continue;
                cmd = "dbchkplu";
                var name = PrinterText.Clean(p.Name);
                var rsp = await SendCommand(cmd, ["vt" + p.GetPTU(PrinterProtocol.POSNET), "na" + name], true);
                if (rsp == null)
                    throw new Exception($"Brak odpowiedzi z drukarki");

                // A bl value of T marks the product as blocked.
                if (rsp.PosnetResponseFieldValue("bl") == "T")
                    sb.AppendLine($"Towar {name} jest zablokowany.");
            }

            // Any blocked product adds a line far longer than 4 characters, so the whole receipt
            // fails here while still in Preflight and nothing is printed.
            if (sb.Length > 4)
                throw new Exception($"Zamówienie {r.OrderNumber}. Towar zablokowany |\r\n" + sb);

            if (_printerConnectionDetails.eParagonActive && !r.BypassEParagon)
            {
                // Must run before the identifier is set and before trinit, so a cancelled
                // e-receipt is not printed on paper.
                await EnsureCancelledReceiptsAreNotPrinted();
                edocHandle = await SetEparagonIdz(r);
                stage = ReceiptStage.IdzSet;
            }

            // The stage is set before trinit is sent, so a connection loss during the send is
            // treated as a possibly open transaction.
            cmd = "trinit";

            stage = ReceiptStage.TransactionOpen;
            await SendCommand(cmd, ["bm0"], false);
            // suma sums positive lines and rabat the absolute value of non-positive lines, each
            // rounded to whole units away from zero; for example quantity 1.5 at 333 gives 499.5,
            // counted as 500.
            decimal suma = 0;
            decimal rabat = 0;
            // Packaging totals: sumaOpakowan is the plain quantity times price used for the
            // payment amount, and the other two split trpack values by sign for trend.
            decimal sumaOpakowan = 0;
            decimal opakDodatnie = 0;
            decimal opakUjemne = 0;
            for (int i = 0; i < r.Products.Count; i++)
            {
                var p = r.Products[i];
                // Set for every product, packaging included, so the error prefix names the line
                // being processed.
                lastPosition = PrinterText.Clean(p.Name);
                if (p.IsPackaging)
                {
                    sumaOpakowan += p.Quantity * p.PriceBrutto;
                    continue;
                }
                cmd = "trline";
                // Only positive prices become sale lines; a zero or negative price counts toward
                // the subtotal discount instead of being printed.
                if (p.PriceBrutto > 0)
                {
                    var parameters = new List<string>
                    {
                        "na" + lastPosition,
                        "il" + p.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        "vt" + p.GetPTU(PrinterProtocol.POSNET),
                        "pr" + $"{p.PriceBrutto:0}"
                    };
                    await SendCommand(cmd, parameters.ToArray(), false);
                    // Rounded the same way as in DiscountError, so the guard and the printed
                    // totals agree.
                    suma += Math.Round(p.Quantity * p.PriceBrutto, 0, MidpointRounding.AwayFromZero);
                }
                else
                    rabat += Math.Round(p.Quantity * Math.Abs(p.PriceBrutto), 0, MidpointRounding.AwayFromZero);
            }

            // The tax number is added only when the receipt carries one.
            if (!string.IsNullOrEmpty(r.Nip))
            {
                cmd = "trnipset";
                await SendCommand(cmd, ["ni" + r.Nip], false);
            }

            // The discount is sent only when it is positive and smaller than the positive total;
            // for example a total of 1000 with discounts of 200 sends rw200.
            if (rabat > 0 && rabat < suma)
            {
                cmd = "trdiscntsubtot";
                await SendCommand(cmd, ["rd1", $"rw{(int)rabat}"], false);
            }

            // Packaging is added after the discount, so the subtotal discount does not include it.
            foreach (var packaging in r.Products.Where(p => p.IsPackaging))
            {
                // A negative quantity is a return; ilosc rounds the absolute quantity away from
                // zero, so -2.5 becomes 3, and a quantity that rounds to 0 sends no line.
                bool isReturn = packaging.Quantity < 0;
                int ilosc = (int)Math.Round(Math.Abs(packaging.Quantity), MidpointRounding.AwayFromZero);

                if (ilosc > 0)
                {
                    // The line value uses the rounded count, so it can differ from the quantity
                    // times price added to sumaOpakowan earlier.
                    decimal lineValue = packaging.PriceBrutto * ilosc;
                    // The description is the name with the SKU in parentheses, or whichever of the
                    // two is present, cut to 40 characters with trailing spaces trimmed.
                    string nazwa = PrinterText.Clean(string.IsNullOrEmpty(packaging.Sku) ? packaging.Name : (string.IsNullOrEmpty(packaging.Name) ? packaging.Sku : packaging.Name + " (" + packaging.Sku + ")"));
                    if (nazwa.Length > 40)
                    {
                        nazwa = nazwa[..40];
                        nazwa = nazwa.TrimEnd();
                    }

                    var parameters = new List<string>
                    {
                        "pr" + $"{packaging.PriceBrutto:0}",
                        $"il{ilosc}",
                        "wa" + $"{lineValue:0}",
                        "de" + nazwa
                    };
                    // ne1 marks the line as a return.
                    if (isReturn)
                        parameters.Add("ne1");

                    cmd = "trpack";
                    await SendCommand(cmd, parameters.ToArray(), false);
                    // Returned values go to om and sold values to op in trend.
                    if (isReturn)
                        opakUjemne += lineValue;
                    else
                        opakDodatnie += lineValue;
                }
            }

            cmd = "ftrcfg";
            // The footer carries cashier, machine number and order number, built by
            // GetFooterParameters.
            var fParameters = GetFooterParameters(r);
            await SendCommand(cmd, fParameters, false);

            // wartosc is the net sale and doZaplaty adds packaging; for example suma 1000, rabat
            // 200 and packaging 50 give to800 and fp850.
            decimal wartosc = suma - rabat;
            decimal doZaplaty = wartosc + sumaOpakowan;

            List<string> paymentParameters = new List<string>();
            // Matching is a case-insensitive substring check on the method name: "gotówka" gives
            // type 0, "karta" type 2, and any other method type 6 with its cleaned name.
            if (r.PaymentMethod.IndexOf("gotówka", 0, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                paymentParameters.Add("ty0");
                paymentParameters.Add("wa" + $"{doZaplaty:0}");
            }
            else if (r.PaymentMethod.IndexOf("karta", 0, StringComparison.CurrentCultureIgnoreCase) != -1)
            {
                paymentParameters.Add("ty2");
                paymentParameters.Add("wa" + $"{doZaplaty:0}");
            }
            else
            {
                paymentParameters.Add("ty6");
                paymentParameters.Add("wa" + $"{doZaplaty:0}");
                paymentParameters.Add("na" + PrinterText.Clean(r.PaymentMethod));
            }

            cmd = "trpayment";
            // The wrapper keeps the original as InnerException, so FindInChain still finds a
            // connection or busy exception underneath.
            try
            {
                await SendCommand(cmd, paymentParameters.ToArray(), false);
            }
            catch (Exception e)
            {
                throw new Exception("Błąd podczas wysyłania informacji o płatności", e);
            }

            cmd = "trend";
            // fe1, the net total and the amount to pay are always sent; op and om only when there
            // are packaging values.
            var trendParams = new List<string>
            {
                "fe1",
                "to" + $"{wartosc:0}"
            };
            if (opakDodatnie > 0)
                trendParams.Add("op" + $"{opakDodatnie:0}");
            if (opakUjemne > 0)
                trendParams.Add("om" + $"{opakUjemne:0}");
            trendParams.Add("fp" + $"{doZaplaty:0}");

            // EndSent is set before the send and EndAcknowledged only after it returns, so a
            // connection loss during trend leaves the result uncertain and triggers verification.
            stage = ReceiptStage.EndSent;
            await SendCommand(cmd, trendParams.ToArray(), false);
            stage = ReceiptStage.EndAcknowledged;

            cmd = "scnt";
            string? receiptNumber = null;
            Exception? lastException = null;

            // Up to five scnt reads, one second apart after failures, wait for the printer to
            // report the new receipt number.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    var response = await SendCommand(cmd, [], true);
                    if (response == null)
                        throw new Exception("Brak odpowiedzi z drukarki przy pobieraniu numeru paragonu");
                    receiptNumber = response.PosnetResponseFieldValue("hn");
                    // An hn equal to the baseline means the counters are not yet updated, so the
                    // attempt is counted as a failure and retried.
                    if (baseline != null && receiptNumber == baseline.Hn.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    {
                        receiptNumber = null;
                        throw new Exception($"drukarka podaje jeszcze numer poprzedniego paragonu ({baseline.Hn})");
                    }
                    // An empty hn only logs a warning and moves to the next attempt without a
                    // delay.
                    if (!string.IsNullOrEmpty(receiptNumber))
                    {
                        ret.ReceiptNumber = receiptNumber;
                        _logger?.LogInformation("Paragon " + receiptNumber + " wydrukowany dla zamówienia " + r.OrderNumber);
                        break;
                    }
                    else
                    {
                        _logger?.LogWarning($"Próba {attempt}/5: Pusty numer paragonu dla zamówienia {r.OrderNumber}");
                    }
                }
                catch (Exception ex) when (FindInChain<PrinterConnectionException>(ex) == null)
                {
                    lastException = ex;
                    _logger?.LogWarning($"Próba {attempt}/5: Nie mogę pobrać numeru paragonu dla zamówienia {r.OrderNumber}: {ex.Message}");
                    if (attempt < 5)
                        await Task.Delay(1000);
                }
            }

            // Jeśli nie udało się pobrać numeru po 5 próbach, wyrzucamy wyjątek
            if (string.IsNullOrEmpty(receiptNumber) && lastException != null)
            {
                // Thrown only when no number was obtained and at least one attempt threw; the
                // outer catch then treats the receipt as printed with a derived number, because
                // the stage is EndAcknowledged.
                throw new Exception($"Nie udało się pobrać numeru paragonu po 5 próbach: " + lastException.Message);
            }

            // Reached also when all five replies had an empty hn and none threw, leaving
            // ReceiptNumber unset.
            ret.Outcome = PrintOutcome.Printed;
        }
        catch (Exception ex)
        {
            // Every failure message is prefixed with the order number and, when known, the last
            // product line.
            string prefix = "Zamówienie " + r.OrderNumber + (string.IsNullOrEmpty(lastPosition) ? "" : ", pozycja: " + lastPosition) + " | ";
            var connectionException = FindInChain<PrinterConnectionException>(ex);
            var busyException = FindInChain<PrinterBusyException>(ex);
            // Once the end was acknowledged the receipt exists, so this check comes before any
            // classification by exception type.
            if (stage == ReceiptStage.EndAcknowledged)
                await HandleFailureAfterAcknowledgedEnd(r, ret, prefix, ex, connectionException != null, baseline, edocHandle);
            else if (connectionException != null)
            {
                // Before trinit no receipt can exist, so the job is marked for a later retry
                // without asking the printer.
                if (stage is ReceiptStage.Preflight or ReceiptStage.IdzSet)
                {
                    _logger?.LogWarning("Drukarka zerwała połączenie przed rozpoczęciem paragonu dla zamówienia {OrderNumber} — paragon NIE został wystawiony, ponowię później. {Reason}", r.OrderNumber, ShortReason(connectionException));
                    SetNotPrinted(ret, prefix + "Utracono połączenie z drukarką przed rozpoczęciem paragonu — paragon nie został wystawiony (" + ShortReason(connectionException) + ")");
                }
                else
                {
                    // Only a loss at EndSent leaves the receipt uncertain; a loss while the
                    // transaction is open but before trend can only mean not printed.
                    bool cashUncertain = stage == ReceiptStage.EndSent;
                    _logger?.LogWarning("Drukarka zerwała połączenie w trakcie paragonu dla zamówienia {OrderNumber} (etap {Stage}) — sprawdzam w drukarce, czy paragon powstał. {Reason}", r.OrderNumber, stage, ShortReason(connectionException));
                    var resolved = await ResolveAfterConnectionLoss(r, baseline, edocHandle, cashUncertain);
                    ApplyResolved(ret, resolved, prefix);
                }
            }
            else if (busyException != null)
            {
                // A busy printer, such as one in its menu or with a non-empty queue, is retried
                // later rather than failed.
                _logger?.LogWarning("Drukarka nie jest gotowa do wystawienia paragonu dla zamówienia {OrderNumber}: {Reason} — ponowię później.", r.OrderNumber, busyException.Message);
                SetNotPrinted(ret, prefix + busyException.Message);
            }
            else
            {
                // Any other error fails the job; if the error carries a daily-report code,
                // DailyReportRequirement adds its handling to the response.
                string fullMessage = prefix + ex.Message;
                ret.Sucess = false;
                ret.Outcome = PrintOutcome.Failed;
                ret.Message = fullMessage;
                if (DailyReportRequirement.FindCode(ex) is { } reportCode)
                    DailyReportRequirement.Apply(ret, prefix, reportCode);
                _logger?.LogError("{Message}", ret.Message);
                // Only when a transaction may be open; a failed cancel is logged, and
                // CheckConnection cancels leftovers before the next receipt.
                if (stage >= ReceiptStage.TransactionOpen)
                {
                    try
                    {
                        _logger?.LogInformation("Próbuję anulować transakcję...");
                        await CancelTransactionOnCurrentConnection();
                    }
                    catch (Exception cancelException)
                    {
                        _logger?.LogWarning("Nie udało się anulować transakcji po błędzie dla zamówienia {OrderNumber} — zostanie anulowana przed kolejnym paragonem. {Reason}", r.OrderNumber, ShortReason(cancelException));
                    }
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
    /// Marks the job as not printed and to be retried.
    /// </summary>
    private static void SetNotPrinted(PrintReceiptResponse ret, string message)
    {
        ret.Sucess = false;
        ret.Outcome = PrintOutcome.NotPrintedRetry;
        ret.Message = message;
    }

    /// <summary>
    /// Maps a recovery result onto the response; any outcome other than Printed or NotPrintedRetry
    /// becomes Unknown, which is not retried automatically.
    /// </summary>
    private static void ApplyResolved(PrintReceiptResponse ret, RecoveryResult resolved, string prefix)
    {
        switch (resolved.Outcome)
        {
            case PrintOutcome.Printed:
                ret.Sucess = true;
                ret.Outcome = PrintOutcome.Printed;
                ret.ReceiptNumber = resolved.Number;
                ret.RecoveredAfterConnectionLoss = true;
                ret.Message = prefix + "Utracono połączenie z drukarką — sprawdzono w drukarce: paragon " + resolved.Number + " został wystawiony";
                break;
            case PrintOutcome.NotPrintedRetry:
                SetNotPrinted(ret, prefix + "Utracono połączenie z drukarką w trakcie paragonu — sprawdzono w drukarce: paragon nie został wystawiony");
                break;
            default:
                ret.Sucess = false;
                ret.Outcome = PrintOutcome.Unknown;
                ret.Message = prefix + "Utracono połączenie z drukarką przy zamykaniu paragonu — nie udało się sprawdzić, czy paragon został wystawiony";
                break;
        }
    }

    /// <summary>
    /// The end was acknowledged, so the response is always Printed; the only question is the
    /// receipt number.
    /// </summary>
    private async Task HandleFailureAfterAcknowledgedEnd(Receipt r, PrintReceiptResponse ret, string prefix, Exception ex, bool connectionLoss, PosnetCounters? baseline, string? edocHandle)
    {
        string number = "";

        if (connectionLoss)
        {
            // Zakończenie paragonu zostało przyjęte przez drukarkę — po ponownym połączeniu
            // ustalany jest tylko jego numer.
            var resolved = await ResolveAfterConnectionLoss(r, baseline, edocHandle, endSent: true, endAcknowledged: true);
            // After a lost connection the printer is asked again and only a Printed result
            // supplies a number.
            if (resolved.Outcome == PrintOutcome.Printed)
                number = resolved.Number;
        }

        if (string.IsNullOrEmpty(number))
        {
            // Drukarka przyjęła zakończenie paragonu — numer wyliczany z licznika sprzed paragonu.
            number = baseline != null ? (baseline.Hn + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            _logger?.LogWarning("Paragon dla zamówienia {OrderNumber} JEST wystawiony (drukarka potwierdziła zamknięcie), ale nie udało się odczytać jego numeru — przyjmuję {Number}. {Reason}", r.OrderNumber, number, ShortReason(ex));
        }

        ret.Sucess = true;
        ret.Outcome = PrintOutcome.Printed;
        ret.ReceiptNumber = number;
        ret.RecoveredAfterConnectionLoss = connectionLoss;
        // A failure that was not a lost connection leaves an empty message, since the receipt
        // printed normally.
        ret.Message = connectionLoss ? prefix + "Utracono połączenie z drukarką po zamknięciu paragonu — paragon " + number + " został wystawiony" : "";
    }

    /// <summary>
    /// Po zerwaniu połączenia w trakcie paragonu łączy się ponownie z drukarką i sprawdza
    /// status e-paragonu (eparagonbufferget), stan transakcji (strns) i liczniki (scnt),
    /// aby ustalić, czy paragon powstał.
    /// </summary>
    private async Task<RecoveryResult> ResolveAfterConnectionLoss(Receipt r, PosnetCounters? baseline, string? edocHandle, bool endSent, bool endAcknowledged = false)
    {
        // Each attempt waits its configured delay first, then reconnects and queries the printer;
        // with the default delays the five attempts span about 90 seconds.
        var delays = RecoveryDelays;
        for (int attempt = 1; attempt <= delays.Count; attempt++)
        {
            await Task.Delay(delays[attempt - 1]);
            try
            {
                // Połączenie po błędzie transakcji bywa zerwane, ale ten sam obiekt portu
                // nadal bywa traktowany jak otwarte. Reset portu nie wykonuje żadnej komendy
                // na drukarce, więc nie wpływa na paragony ani raporty.
                CloseConnection();
                // A fresh open after the close makes each attempt start on a new port.
                OpenConnection();
                int? eparagonStatus = null;
                int? edocDifference = null;
                // The e-receipt buffer is asked only when an identifier handle was obtained; a
                // protocol error there leaves st and di null.
                if (!string.IsNullOrEmpty(edocHandle))
                {
                    try
                    {
                        var buffer = await SendCommand("eparagonbufferget", ["hd" + edocHandle], true);
                        eparagonStatus = ParseField(buffer, "st");
                        edocDifference = ParseField(buffer, "di");
                    }
                    catch (PosnetProtocolException ex)
                    {
                        _logger?.LogDebug("eparagonbufferget niedostępny: {Reason}", ex.Message);
                    }
                }
                int? transactionState = null;
                try
                {
                    // A protocol error from strns leaves the transaction state null, which makes
                    // Decide return null and the attempt repeat.
                    var status = await SendCommand("strns", [], true);
                    transactionState = ParseField(status, "to");
                }
                catch (PosnetProtocolException ex)
                {
                    _logger?.LogDebug("strns zwrócił błąd: {Reason}", ex.Message);
                }
                // Counters may be null if scnt fails or lacks bn or hn.
                var counters = await TryReadCounters();

                _logger?.LogInformation("Weryfikacja po zerwaniu połączenia {Attempt}/{Total} dla zamówienia {OrderNumber}: to={To} st={St} di={Di} bn={Bn} (przed paragonem {BaselineBn}) hn={Hn}",
                    attempt, delays.Count, r.OrderNumber, transactionState, eparagonStatus, edocDifference, counters?.Bn, baseline?.Bn, counters?.Hn);
                var decision = Decide(baseline, counters, transactionState, eparagonStatus, edocDifference, endSent, endAcknowledged);
                // An undecided state moves on to the next attempt; the finally still closes the
                // connection.
                if (decision == null) continue;
                // Before a retry the printer is cleaned up: an open transaction is cancelled, and
                // an identifier still waiting in the buffer (st 4) is cancelled too.
                if (decision.Outcome == PrintOutcome.NotPrintedRetry)
                {
                    if (transactionState == 1)
                        await CancelTransactionOnCurrentConnection();
                    if (eparagonStatus == 4)
                    {
                        try { await SendCommand("eparagonidzcancel", [], false); }
                        catch (Exception ex) when (ex is PosnetProtocolException or PrinterConnectionException)
                        {
                            _logger?.LogDebug("eparagonidzcancel nie powiódł się: {Reason}", ShortReason(ex));
                        }
                    }
                    _logger?.LogWarning("Połączenie z drukarką zostało zerwane w trakcie paragonu dla zamówienia {OrderNumber} — sprawdzono w drukarce: paragon NIE został wystawiony.", r.OrderNumber);
                }
                else if (decision.Outcome == PrintOutcome.Printed)
                    _logger?.LogWarning("Połączenie z drukarką zostało zerwane w trakcie paragonu dla zamówienia {OrderNumber} — sprawdzono w drukarce: paragon {Number} JEST wystawiony — zapisuję jako zafiskalizowany.", r.OrderNumber, decision.Number);
                else
                    _logger?.LogError("Połączenie z drukarką zostało zerwane przy zamykaniu paragonu dla zamówienia {OrderNumber} — liczniki drukarki nie pozwalają ustalić, czy paragon powstał (bn={Bn}, przed paragonem {BaselineBn}). Nie ponawiam automatycznie.", r.OrderNumber, counters?.Bn, baseline?.Bn);
                // A decision ends recovery at once, whatever attempts remain.
                return decision;
            }
            catch (Exception verifyException)
            {
                // A failed attempt, such as no connection yet, is logged and the next delay
                // begins.
                _logger?.LogInformation("Weryfikacja po zerwaniu połączenia {Attempt}/{Total} dla zamówienia {OrderNumber} nieudana: {Reason}", attempt, delays.Count, r.OrderNumber, ShortReason(verifyException));
            }
            finally
            {
                CloseConnection();
            }
        }

        // If every attempt failed or stayed undecided: after an acknowledged end the result is
        // Unknown, before trend it is safe to retry, and after an unconfirmed trend it is Unknown.
        if (endAcknowledged)
            return new RecoveryResult(PrintOutcome.Unknown);

        if (!endSent)
        {
            _logger?.LogWarning("Nie udało się połączyć z drukarką po zerwaniu połączenia w trakcie paragonu dla zamówienia {OrderNumber}. Zamknięcie paragonu nie zostało wysłane, więc paragon NIE został wystawiony — ponowię później.", r.OrderNumber);
            return new RecoveryResult(PrintOutcome.NotPrintedRetry);
        }

        _logger?.LogError("Połączenie z drukarką zostało zerwane przy zamykaniu paragonu dla zamówienia {OrderNumber} — nie udało się ustalić, czy paragon został wystawiony. Nie ponawiam automatycznie.", r.OrderNumber);
        return new RecoveryResult(PrintOutcome.Unknown);
    }

    /// <summary>
    /// Ocena stanu drukarki po zerwaniu połączenia w trakcie paragonu na podstawie `to` (strns: 1 = transakcja
    /// otwarta, 0 = zamknięta), `st`/`di` (status e-paragonu: 0-3 przy di&gt;0 = wystawiony, 4 = w buforze)
    /// oraz licznika `bn` względem stanu sprzed paragonu. Null oznacza brak rozstrzygnięcia — kolejna próba.
    /// </summary>
    private static RecoveryResult? Decide(PosnetCounters? baseline, PosnetCounters? counters, int? to, int? st, int? di, bool endSent, bool endAcknowledged)
    {
        // Without a transaction state nothing can be decided, so null asks for another attempt.
        if (to == null) return null;
        // With the end acknowledged only Printed is returned; an open transaction waits, and
        // otherwise the e-receipt status or a bn exactly one above the baseline supplies the
        // number.
        if (endAcknowledged)
        {
            // Drukarka potwierdziła zamknięcie — paragon nie jest ponawiany, ustalany jest tylko jego numer.
            if (to != 0)
                return null;
            if (to == 0 && st is >= 0 and <= 3 && di > 0)
                return new RecoveryResult(PrintOutcome.Printed, NumberFrom(baseline, counters, di.Value));
            if (counters != null && (baseline == null || counters.Bn == baseline.Bn + 1))
                return new RecoveryResult(PrintOutcome.Printed, counters.Hn.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return null;
        }
        // An open transaction after trend was sent may still be closing, so the check waits;
        // before trend an open transaction means the receipt was not made.
        if (to == 1)
            return endSent ? null : new RecoveryResult(PrintOutcome.NotPrintedRetry);
        if (to != 0)
            return null;
        // Transaction closed and trend never sent, so the receipt does not exist.
        if (!endSent)
            return new RecoveryResult(PrintOutcome.NotPrintedRetry);
        // An e-receipt status of 0 to 3 with di above zero means the receipt was issued.
        if (st is >= 0 and <= 3 && di > 0)
            return new RecoveryResult(PrintOutcome.Printed, NumberFrom(baseline, counters, di.Value));
        // A receipt still in the e-receipt buffer is not issued unless bn moved; if it did move,
        // the state is contradictory and Unknown is returned.
        if (st == 4)
        {
            if (baseline != null && counters != null && counters.Bn != baseline.Bn)
                return new RecoveryResult(PrintOutcome.Unknown);
            return new RecoveryResult(PrintOutcome.NotPrintedRetry);
        }
        // Counter rule: with baseline bn 120, a bn of 121 means printed with the current hn, 120
        // means not printed, and anything else is Unknown.
        if (baseline != null && counters != null)
        {
            if (counters.Bn == baseline.Bn + 1)
                return new RecoveryResult(PrintOutcome.Printed, counters.Hn.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (counters.Bn == baseline.Bn)
                return new RecoveryResult(PrintOutcome.NotPrintedRetry);
            return new RecoveryResult(PrintOutcome.Unknown);
        }
        return null;
    }

    /// <summary>
    /// Prefers hn when bn moved by exactly one; otherwise di is used as the number.
    /// </summary>
    private static string NumberFrom(PosnetCounters? baseline, PosnetCounters? counters, int di)
    {
        if (baseline == null || counters == null || counters.Bn != baseline.Bn + 1)
            return di.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return counters.Hn.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Liczniki z `scnt` sprzed paragonu. Awaria odczytu nie zatrzymuje sprzedaży.</summary>
    private async Task<PosnetCounters?> ReadBaselineCounters()
    {
        // Connection errors are rethrown so PrintReceipt stops before selling; any other failure
        // only loses the baseline.
        try { return await TryReadCounters(); }
        catch (PrinterConnectionException) { throw; }
        catch (Exception ex)
        {
            _logger?.LogWarning("Nie udało się odczytać liczników drukarki przed paragonem: {Reason}", ShortReason(ex));
            return null;
        }
    }

    /// <summary>
    /// Returns null on a protocol error or when bn or hn is missing or not an integer.
    /// </summary>
    private async Task<PosnetCounters?> TryReadCounters()
    {
        try
        {
            var response = await SendCommand("scnt", [], true);
            var bn = ParseField(response, "bn");
            var hn = ParseField(response, "hn");
            return bn == null || hn == null ? null : new PosnetCounters(bn.Value, hn.Value, ParseField(response, "bc"));
        }
        catch (PosnetProtocolException) { return null; }
    }

    /// <summary>
    /// Scans from index 1 because index 0 holds the command name, skips fields starting with '#',
    /// and uses the first field starting with the code; for code "bn", "bn121" gives 121 and "bnX"
    /// gives null without checking later fields.
    /// </summary>
    private static int? ParseField(string[]? fields, string code)
    {
        if (fields == null) return null;
        for (int i = 1; i < fields.Length; i++)
        {
            string field = fields[i];
            if (field.StartsWith('#')) continue;
            if (!field.StartsWith(code, StringComparison.Ordinal)) continue;
            return int.TryParse(field.AsSpan(code.Length), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
        }
        return null;
    }

    /// <summary>
    /// Same scan as ParseField but returns the raw text; a field equal to the code with no value
    /// gives null.
    /// </summary>
    private static string? FieldOrNull(string[]? fields, string code)
    {
        if (fields == null) return null;
        for (int i = 1; i < fields.Length; i++)
        {
            string field = fields[i];
            if (!field.StartsWith('#') && field.StartsWith(code, StringComparison.Ordinal))
                return field.Length > code.Length ? field[code.Length..] : null;
        }
        return null;
    }

    /// <summary>
    /// Walks InnerException links, so exceptions wrapped in plain Exception are still recognised.
    /// </summary>
    private static T? FindInChain<T>(Exception ex) where T : Exception
    {
        for (var current = ex; current != null; current = current.InnerException)
            if (current is T typed)
                return typed;
        return null;
    }

    /// <summary>
    /// Keeps only the first line of the message and at most 200 characters for log and response
    /// text.
    /// </summary>
    private static string ShortReason(Exception ex)
    {
        string message = ex.Message ?? "";
        int lineBreak = message.IndexOfAny(['\r', '\n']);
        if (lineBreak >= 0)
            message = message[..lineBreak];
        return message.Length > 200 ? message[..200] : message;
    }

    private async Task CancelTransactionOnCurrentConnection()
    {
        // Cancels the current transaction; shouldReturnData false, so only an error reply is
        // parsed.
        await SendCommand("hardprncancel", [], false);
    }

    /// <summary>
    /// T and 1 are true, N, F and 0 are false, and any other value, including null, is null.
    /// </summary>
    internal static bool? ParsePosnetBool(string? value) => value switch
    {
        "T" or "1" => true,
        "N" or "F" or "0" => false,
        _ => null
    };

    /// <summary>
    /// Switches off paper printing of cancelled receipts once per connection when e-receipts are
    /// enabled; the static dictionary remembers a settled check so later receipts skip these
    /// commands.
    /// </summary>
    private async Task EnsureCancelledReceiptsAreNotPrinted(bool transactionOpen = false)
    {
        if (!_printerConnectionDetails.eParagonActive)
            return;

        string scope = CancelledPrintCheckScope;
        // The key joins the scope with the IP address and port, or with the serial port name, so
        // each printer connection is checked separately.
        string connection = _printerConnectionDetails.ConnectionType == ConnectionType.Ip
            ? $"{_printerConnectionDetails.IpAddress}:{_printerConnectionDetails.IpPort}"
            : _printerConnectionDetails.SerialPort ?? "";

        string key = scope + connection;
        var state = CancelledPrintCheck.GetValueOrDefault(key);
        // Settled (-1) or too many connection failures means nothing is sent.
        if (state < 0 || state >= MaxCancelledPrintCheckFailures)
            return;

        try
        {
            // When the printer reports e-receipts as not enabled, the check is settled without
            // changing anything.
            if (ParsePosnetBool(FieldOrNull(await SendCommand("eparagonstatusget", [], true), "st")) != true)
            {
                CancelledPrintCheck[key] = -1;
                return;
            }

            var current = await SendCommand("cancelledsaleprintcfgget", [], true);
            var before = FieldOrNull(current, "en");
            // An unparsable value is logged and the check is settled, so it is not asked again.
            if (ParsePosnetBool(before) is { } printCancelled)
            {
                if (printCancelled)
                {
                    // After writing en0 the setting is read back to confirm the printer accepted
                    // it.
                    await SendCommand("cancelledsaleprintcfgset", ["en0"], false);
                    var after = FieldOrNull(await SendCommand("cancelledsaleprintcfgget", [], true), "en");
                    if (ParsePosnetBool(after) is false)
                        _logger?.LogInformation("Wyłączono w drukarce wydruk paragonów anulowanych ({Before} → {After}) — anulowanie e-paragonu nie powinno iść na papier", before, after);
                    else
                    {
                        _logger?.LogWarning("Drukarka nie przyjęła wyłączenia wydruku paragonów anulowanych (odczyt po zapisie: {After}) — przywracam poprzednie ustawienie", after);
                        // If the change did not stick, the old value is restored; inside an open
                        // transaction the method returns before marking the check settled, so it
                        // is tried again later.
                        await SendCommand("cancelledsaleprintcfgset", ["en1"], false);
                        if (transactionOpen) return;
                    }
                }
            }
            else
                _logger?.LogWarning("Nie rozpoznano ustawienia wydruku paragonów anulowanych w drukarce ({Value}) — anulowanie może zostać wydrukowane na papierze", before);
            CancelledPrintCheck[key] = -1;
        }
        catch (PosnetProtocolException ex)
        {
            // Rejections while a transaction is open or with a daily-report code are treated as
            // temporary and leave the check unsettled; other protocol errors settle it.
            if (transactionOpen || DailyReportRequirement.PosnetCodes.Contains(ex.ErrorCode))
                _logger?.LogDebug("Ustawienie wydruku paragonów anulowanych chwilowo odrzucone ({Reason})", ex.Message);
            else
            {
                CancelledPrintCheck[key] = -1;
                _logger?.LogWarning("Drukarka nie obsługuje ustawienia wydruku paragonów anulowanych ({Reason}) — anulowanie może zostać wydrukowane na papierze", ex.Message);
            }
        }
        catch (PrinterConnectionException ex)
        {
            // A connection failure increments the count and reopens the port, so the receipt
            // continues on a new connection.
            CancelledPrintCheck[key] = state + 1;
            _logger?.LogWarning("Nie udało się sprawdzić ustawienia wydruku paragonów anulowanych ({Reason}) — kontynuuję paragon", ShortReason(ex));
            OpenConnection();
        }
    }

    /// <summary>
    /// Ustawia w drukarce identyfikator e-paragonu (eparagonidznext) i zwraca jego uchwyt (ha)
    /// używany później do weryfikacji paragonu.
    /// </summary>
    private async Task<string?> SetEparagonIdz(Receipt r)
    {
        // Parameters are built once and reused for the single retry.
        var parameters = EparagonIdzNextParameters(r, _logger);
        try
        {
            return FieldOrNull(await SendCommand("eparagonidznext", parameters, true), "ha");
        }
        catch (PosnetProtocolException ex) when (ex.ErrorCode == "4258")
        {
            // W drukarce został identyfikator e-paragonu z wcześniejszej, niedokończonej próby —
            // kasujemy go i ponawiamy raz.
            _logger?.LogWarning("W drukarce został identyfikator e-paragonu z wcześniejszej, niedokończonej próby — kasuję go i ponawiam dla zamówienia {OrderNumber}.", r.OrderNumber);
            await SendCommand("eparagonidzcancel", [], false);
            // Only one retry; a second 4258 propagates to PrintReceipt while the stage is still
            // Preflight.
            return FieldOrNull(await SendCommand("eparagonidznext", parameters, true), "ha");
        }
    }

    /// <summary>
    /// Parametry rozkazu eparagonidznext: identyfikator (numer zamówienia i paragonu) oraz opcjonalny
    /// adres zapasowego serwera e-paragonów. Adres pusty, dłuższy niż 80 znaków albo ze znakami
    /// sterującymi jest pomijany — e-paragon idzie wtedy na serwer główny.
    /// </summary>
    internal static string[] EparagonIdzNextParameters(Receipt r, ILogger? logger = null)
    {
        // The identifier joins order number and receipt id with a bar; order A12 with receipt 7
        // gives "idA12|7".
        string legacyRegNumber = "id" + r.OrderNumber + "|" + r.ReceiptId;
        string? serverAddress = r.EparagonServerOverride?.Trim();
        if (string.IsNullOrEmpty(serverAddress))
            return [legacyRegNumber];
        // The address is trimmed first; empty, longer than 80 characters or holding a control
        // character means only the identifier is sent.
        if (serverAddress.Length > MaxEparagonServerAddressLength || serverAddress.Any(char.IsControl))
        {
            logger?.LogWarning("Adres serwera zapasowego e-paragonów jest za długi albo niepoprawny dla drukarki — e-paragon zamówienia {OrderNumber} pójdzie na serwer główny.", r.OrderNumber);
            return [legacyRegNumber];
        }
        return [legacyRegNumber, "ad" + serverAddress];
    }

    /// <summary>
    /// Kontrola rabatu przed wysłaniem paragonu: suma pozycji na plus i rabat liczone tak samo
    /// jak w PrintReceipt. Zwraca komunikat błędu albo null.
    /// </summary>
    internal static string? DiscountError(Receipt r)
    {
        // Same per-line rounding and sign split as PrintReceipt, so both judge the same totals.
        decimal sumaPlus = 0;
        decimal rabat = 0;
        foreach (var p in r.Products ?? [])
        {
            if (p.IsPackaging)
                continue;
            if (p.PriceBrutto > 0)
                sumaPlus += Math.Round(p.Quantity * p.PriceBrutto, 0, MidpointRounding.AwayFromZero);
            else
                rabat += Math.Round(p.Quantity * Math.Abs(p.PriceBrutto), 0, MidpointRounding.AwayFromZero);
        }
        // ReceiptDiscountGuard decides whether the discount is acceptable; null means the receipt
        // may be printed.
        return ReceiptDiscountGuard.Validate(rabat, sumaPlus, r.OrderNumber, true);
    }

    private string[] GetFooterParameters(Receipt r)
    {
        var parameters = new List<string>();

        // A cashier name on the receipt is cleaned and preferred; otherwise the configured name is
        // used, and either is cut to 32 characters.
        var cashierName = !string.IsNullOrWhiteSpace(r.CashierName)
            ? PrinterText.Clean(r.CashierName)
            : _printerConnectionDetails.CashierName;
        if (!string.IsNullOrEmpty(cashierName))
        {
            var cashier = cashierName.Length > 32
                ? cashierName[..32]
                : cashierName;
            parameters.Add("cc" + cashier);
        }

        if (!string.IsNullOrEmpty(_printerConnectionDetails.MachineNumber))
        {
            // The machine number is cut to 8 characters and left out when not configured.
            var machine = _printerConnectionDetails.MachineNumber.Length > 8
                ? _printerConnectionDetails.MachineNumber[..8]
                : _printerConnectionDetails.MachineNumber;
            parameters.Add("cn" + machine);
        }

        // The order number, cut to 30 characters, is sent twice, as sn and as bc.
        var orderNumber = r.OrderNumber.Length > 30
            ? r.OrderNumber[..30]
            : r.OrderNumber;
        parameters.Add("sn" + orderNumber);
        parameters.Add("bc" + orderNumber);
        return parameters.ToArray();
    }

    /// <summary>
    /// Logs, sends one frame and turns any error reply into a PosnetProtocolException, even when
    /// the caller wants no data back.
    /// </summary>
    private async Task<string[]?> SendCommand(string cmd, string[] parameteres, bool shouldReturnData)
    {
        _logger?.LogDebug("[POSNET->] {Cmd} {Params}", cmd, string.Join(" | ", parameteres));
        var resp = await SendFrameAndGetResult(GetFrame(cmd, parameteres), true);
        if (resp != null)
        {
            _logger?.LogDebug("[POSNET<-] {Resp}", resp.Length > 200 ? resp[..200] + "..." : resp);
            // A reply containing ERR, or a field starting with '?', is parsed so ProcessResponse
            // throws with the printer's error code.
            if (resp.Contains("ERR") || resp.Length > 2 && resp.Contains("\t?"))
                return ProcessResponse(resp);
        }
        // Without requested data a successful reply returns null.
        if (!shouldReturnData)
            return null;

        return ProcessResponse(resp);
    }

    /// <summary>
    /// sdev runs once and its busy errors fail at once; strns is retried up to six times with
    /// TransactionCheckDelay between tries, about five seconds at the default.
    /// </summary>
    private async Task CheckConnection()
    {
        await Sdev();
        int tries = 0;
        while (true)
        {
            try
            {
                await Strns();
                break;
            }
            catch (PrinterConnectionException)
            {
                // Lost connections are not retried here.
                throw;
            }
            catch (Exception ex)
            {
                // After the retries, a transaction still reported open is treated as left over:
                // the cancelled-receipt print setting is checked first, so the cancel does not
                // print, then the transaction is cancelled and strns is checked once more.
                if (tries >= 5)
                {
                    if (ex is not PrinterBusyException)
                        throw new Exception($"Drukarka jest w trybie transakcji. Jeśli błąd będzie się powtarzał, wyłącz i włącz drukarkę | {ex}");
                    _logger?.LogWarning("W drukarce została otwarta transakcja z przerwanej próby — anuluję ją");
                    await EnsureCancelledReceiptsAreNotPrinted(transactionOpen: true);
                    await CancelTransactionOnCurrentConnection();
                    try { await Strns(); }
                    catch (PrinterBusyException exStrns)
                    {
                        throw new PrinterBusyException($"Drukarka jest w trybie transakcji. Jeśli błąd będzie się powtarzał, wyłącz i włącz drukarkę | {exStrns}", exStrns);
                    }
                    break;
                }
                tries++;
                await Task.Delay(TransactionCheckDelay);
            }
        }
    }

    /// <summary>
    /// Sprawdzenie stanu drukarki
    /// </summary>
    public async Task Sdev()
    {
        // Nie używamy SendCommand, ponieważ nie chcemy żeby wyrzucało wyjątek w przypadku błędu
        var resp = await SendFrameAndGetResult(GetFrame("!sdev", []), true);
        // The frame is sent directly so a missing or unexpected reply raises a plain exception.
        if (resp == null)
            throw new Exception("Brak odpowiedzi z drukarki");

        var fields = ProcessResponse(resp);
        if (fields == null)
            throw new Exception("Nieprawidłowa odpowiedź z drukarki");

        // Both ds (state) and qe (queue) must be present.
        string? ds = fields.PosnetResponseFieldValue("ds");
        if (ds == null) throw new Exception("Brak informacji o stanie drukarki (ds)");
        string? qe = fields.PosnetResponseFieldValue("qe");
        if (qe == null) throw new Exception("Brak informacji o kolejce drukarki (qe)");

        // Any state other than 0 is a PrinterBusyException, which PrintReceipt turns into a later
        // retry.
        if (ds != "0")
        {
            string message = ds switch
            {
                "1" => "Drukarka w menu",
                "2" => "Drukarka oczekuje na klawisz",
                "3" => "Drukarka oczekuje na reakcję użytkownika (wystąpił błąd)",
                _ => "Drukarka w nieoczekiwanym stanie: " + ds,
            };
            throw new PrinterBusyException(message);
        }
        // qe must be T, meaning the queue is empty.
        if (qe != "T") throw new PrinterBusyException("Kolejka drukarki nie jest pusta");
    }

    /// <summary>
    /// Sprawdzenie otwarcia transakcji
    /// </summary>
    public async Task Strns()
    {
        // Nie używamy SendCommand, ponieważ nie chcemy żeby wyrzucało wyjątek w przypadku błędu
        var resp = await SendFrameAndGetResult(GetFrame("strns", []), true);
        // Both to and ts must be present; ts is only checked for presence.
        if (resp == null)
            throw new Exception("Brak odpowiedzi z drukarki");

        var fields = ProcessResponse(resp);
        string? to = fields.PosnetResponseFieldValue("to");
        if (to == null)
            throw new Exception("Brak informacji o stanie transakcji (to)");
        string? ts = fields.PosnetResponseFieldValue("ts");
        if (ts == null)
            throw new Exception("Brak informacji o typie transakcji (ts)");

        // Any to other than 0 is reported as busy so CheckConnection can retry and, after its
        // tries, cancel.
        if (to != "0")
        {
            string message = to switch
            {
                "1" => "Transakcja jest otwarta - anuluj otwartą transakcję. Możesz do tego użyć przycisku w aplikacji",
                _ => "Nieoczekiwany stan transakcji: " + to
            };
            throw new PrinterBusyException(message);
        }
    }

    /// <summary>
    /// Pobieranie nazwy modelu drukarki
    /// </summary>
    public async Task<string> GetModel()
    {
        var resp = await SendFrameAndGetResult(GetFrame("sid", []), true);
        var r = ProcessResponse(resp);
        // Combines the nm and vr fields.
        return r.PosnetResponseFieldValue("nm") + " ver: " + r.PosnetResponseFieldValue("vr");
    }

    public async Task<string?> GetSerialNumber()
    {
        var resp = await SendFrameAndGetResult(GetFrame("getrealid", []), true);
        var r = ProcessResponse(resp);
        return r.PosnetResponseFieldValue("nu");
    }

    public async Task<int?> GetNumberOfCharsPerLine()
    {
        try
        {
            var resp = await SendFrameAndGetResult(GetFrame("prnwidthget", []), true);
            var r = ProcessResponse(resp);
            var value = r.PosnetResponseFieldValue("wd");
            if (value == null) throw new Exception("Brak informacji o szerokości papieru");

            // Width code 0 maps to 56 characters, 1 and 2 to 40, and any other code to 0; any
            // failure gives 40.
            return value switch
            {
                "0" => 56,
                "1" => 40,
                "2" => 40,
                _ => 0,
            };
        }
        catch (Exception)
        {
            return 40;
        }
    }

    /// <summary>
    /// Wysyła dowolną komendę do drukarki i zwraca surową odpowiedź
    /// </summary>
    public async Task<string> SendAny(string cmd, params string[] parameters)
    {
        // ProcessResponse is called only so error replies throw; the raw frame text is returned.
        string resp = await SendFrameAndGetResult(GetFrame(cmd, parameters), true);
        var r = ProcessResponse(resp);
        return resp;
    }

    private string[] ProcessResponse(string? response)
    {
        // Strips the first and last characters (the frame markers) and splits on tabs; an ERR
        // reply or a second field starting with '?' throws with the code after that field's first
        // character, so "?1016" gives "1016".
        response = response![1..^1];

        var r = response.Split('\t');
        if (r[0] == "ERR")
            throw new PosnetProtocolException(r[1][1..]);
        if (r[1].StartsWith('?'))
            throw new PosnetProtocolException(r[1][1..]);

        return r;
    }

    private string GetFrame(string command, params string[] parameters)
    {
        // Builds command, tab, parameters joined by tabs and a trailing tab when there are
        // parameters, so "scnt" gives "scnt\t" and ["ty0"] adds "ty0\t".
        string mainCmd = command + '\t' + String.Join('\t', parameters) + (parameters.Any() ? "\t" : "");
        // The CRC is computed over the windows-1250 bytes of the body and written as lowercase hex
        // with at least two digits.
        string checksum = Crc16Ccitt.ComputeChecksum(Encoding.GetEncoding("windows-1250").GetBytes(mainCmd)).ToString("x2");

        return STX + mainCmd + '#' + checksum + ETX;
    }

    /// <summary>
    /// Pobieranie protokołu komunikacji drukarki (Posnet lub Thermal)
    /// </summary>
    public async Task<EParagonProtocol?> GetCommunicationProtocol()
    {
        try
        {
            // The pr field of the interface matching the connection type: 0 is Posnet, 1 is
            // Thermal; anything else, or any failure, gives null.
            var interfaces = await ReadActivePcInterface();
            var prValue = interfaces.pc.PosnetResponseFieldValue("pr");
            if (prValue == null) return null;
            return prValue switch
            {
                "0" => EParagonProtocol.Posnet,
                "1" => EParagonProtocol.Thermal,
                _ => null,
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Pobieranie informacji o drukarce i parametrach eparagonu
    /// </summary>
    public async Task<PrinterDetails> CheckDeviceDetails()
    {
        // All checks share one connection; sdev or strns throws if the printer is busy, and the
        // GetModel result is not used.
        OpenConnection();

        try
        {
            await Sdev();
            await Strns();
            await GetModel();
            int? numberOfLines = await GetNumberOfCharsPerLine();
            string? sn = await GetSerialNumber();
            var ret = await GetEparagonDetailsInternal();
            ret.MaxLineLength = numberOfLines ?? 0;
            ret.SerialNumber = sn ?? "";

            return ret;
        }
        finally
        {
            CloseConnection();
        }
    }

    /// <summary>
    /// Sprawdzenie czy w drukarce jest włączony eParagon
    /// </summary>
    public async Task<bool> CheckIfEParagonExists()
    {
        OpenConnection();
        try
        {
            // True only when st parses as true.
            var r = await SendCommand("eparagonstatusget", [], true);
            var st = r.PosnetResponseFieldValue("st");
            return ParsePosnetBool(st) == true;
        }
        finally
        {
            CloseConnection();
        }
    }

    public async Task CancelTransaction()
    {
        OpenConnection();
        try
        {
            await CancelTransactionOnCurrentConnection();
        }
        finally
        {
            CloseConnection();
        }
    }

    /// <summary>
    /// Ustawienie parametrów eparagonu
    /// </summary>
    public async Task SaveEparagonDetails(string serverAddress)
    {
        OpenConnection();
        try
        {
            // Enables e-receipts, then writes the defaults with the given address, the schedule
            // and the buffer override, in that order on one connection.
            await SendCommand("eparagonstatusset", ["st1"], false);
            await SendCommand("eparagondefaultset", [
                // Adres główny
                "ad" + serverAddress,
                "ct0",
                "gi0",
                "ft1",
                "td1",
                "hd1",
                "ex0",
                "gb0",
                "ts120",
                "tt120"
            ], false);
            await SendCommand("eparagonscheduleset", [
                "sa10",
                "sb10",
                "sc10",
                "sd30",
                "se58",
                "op1200",
                "tl2592000"
            ], false);
            await SendCommand("eparagonbufferoverrideset", ["ov1"], false);
        }
        finally
        {
            CloseConnection();
        }
    }

    private async Task<(string interfaceNo, string[] pc)> ReadActivePcInterface()
    {
        // PC1 is read first and PC2 only if PC1's id does not match the connection type; a
        // protocol error on PC2 is ignored and PC1 is the fallback.
        string[] wanted = PcInterfaceTypes(_printerConnectionDetails.ConnectionType);
        string[] pc1 = ProcessResponse(await SendFrameAndGetResult(GetFrame("pccfgget", ["pi1"]), true));
        if (wanted.Contains(pc1.PosnetResponseFieldValue("id")))
            return ("1", pc1);
        try
        {
            string[] pc2 = ProcessResponse(await SendFrameAndGetResult(GetFrame("pccfgget", ["pi2"]), true));
            if (wanted.Contains(pc2.PosnetResponseFieldValue("id")))
                return ("2", pc2);
        }
        catch (PosnetProtocolException) { }
        return ("1", pc1);
    }

    /// <summary>
    /// Identyfikatory interfejsu PC odpowiadające typowi połączenia:
    /// 1 i 2 dla portu szeregowego, 4 dla TCP/IP.
    /// </summary>
    internal static string[] PcInterfaceTypes(ConnectionType type) =>
        type == ConnectionType.SerialPort ? ["1", "2"] : ["4"];

    /// <summary>
    /// Ustawienie kodowania znaków w drukarce na CP1250
    /// </summary>
    public async Task SetEncoding()
    {
        try
        {
            OpenConnection();
            var (interfaceNo, pc) = await ReadActivePcInterface();
            // Nothing is written when the interface already has cp0.
            if (pc.PosnetResponseFieldValue("cp") == "0")
                return;
            // The rewrite keeps the interface's priority (defaulting to 1), number and protocol id
            // and only changes the code page to cp0.
            string priority = pc.PosnetResponseFieldValue("pr") ?? "1";
            string? number = pc.PosnetResponseFieldValue("no");
            string? idProt = pc.PosnetResponseFieldValue("id");

            var parameters = new List<string> { "pi" + interfaceNo, "pr" + priority, "cp0" };
            if (!string.IsNullOrEmpty(number))
                parameters.Add("no" + number);
            if (!string.IsNullOrEmpty(idProt))
                parameters.Add("id" + idProt);

            await SendCommand("pccfgset", parameters.ToArray(), false);
            return;
        }
        catch (Exception e)
        {
            // All errors, including those from ReadActivePcInterface, are rewrapped with the
            // message only.
            throw new Exception("Błąd ustawiania kodowania (CP1250): " + e.Message);
        }
        finally
        {
            CloseConnection();
        }
    }

    // ──────────────────────────────────────────────────────────────────
    // NetworkConfig — POSNET (TCP/IP) — komendy tcpipcfgset/tcpipcfgget
    // ──────────────────────────────────────────────────────────────────

    public async Task<NetworkConfig?> GetNetworkConfig()
    {
        try
        {
            OpenConnection();
            // Any failure is logged and returns null instead of throwing.
            var resp = await SendFrameAndGetResult(GetFrame("tcpipcfgget", []), true);
            var r = ProcessResponse(resp);
            if (r == null) return null;

            var cfg = new NetworkConfig
            {
                IpAddress = r.PosnetResponseFieldValue("ip") ?? "",
                SubnetMask = r.PosnetResponseFieldValue("ma") ?? "",
                Gateway = r.PosnetResponseFieldValue("ge") ?? "",
                Dns1 = r.PosnetResponseFieldValue("dp") ?? "",
                Dns2 = r.PosnetResponseFieldValue("da") ?? "",
            };
            var dh = r.PosnetResponseFieldValue("dh");
            // DHCP counts as on when dh starts with T, 1 or Y, ignoring case.
            cfg.Dhcp = !string.IsNullOrEmpty(dh) && (dh.StartsWith("T", StringComparison.OrdinalIgnoreCase) || dh.StartsWith("1") || dh.StartsWith("Y", StringComparison.OrdinalIgnoreCase));
            return cfg;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Nie mogę odczytać konfiguracji sieci POSNET: " + ex.Message);
            return null;
        }
        finally
        {
            CloseConnection();
        }
    }

    public async Task SetNetworkConfig(NetworkConfig config)
    {
        try
        {
            OpenConnection();
            // Static address, mask and gateway are sent only without DHCP; DNS entries are
            // optional and validation errors throw before anything is sent.
            var parameters = new List<string> { "id4" };
            parameters.Add(config.Dhcp ? "dh1" : "dh0");
            if (!config.Dhcp)
            {
                // Walidacja (IPv4 prosty) po normalizacji — drukarka POSNET TCP/IP przyjmuje kropkowy quad dotted
                parameters.Add("ip" + NetworkConfig.NormalizeAndValidateIp(config.IpAddress, "Adres IP"));
                parameters.Add("ma" + NetworkConfig.NormalizeAndValidateIp(config.SubnetMask, "Maska podsieci"));
                parameters.Add("ge" + NetworkConfig.NormalizeAndValidateIp(config.Gateway, "Brama"));
            }
            string dns1 = NetworkConfig.NormalizeAndValidateIp(config.Dns1, "DNS podstawowy", allowEmpty: true);
            string dns2 = NetworkConfig.NormalizeAndValidateIp(config.Dns2, "DNS alternatywny", allowEmpty: true);
            if (!string.IsNullOrEmpty(dns1))
                parameters.Add("dp" + dns1);
            if (!string.IsNullOrEmpty(dns2))
                parameters.Add("da" + dns2);
            try
            {
                await SendCommand("tcpipcfgset", parameters.ToArray(), false);
            }
            catch (Exception ex) when (IsExpectedPostTcpipResetDisconnect(ex))
            {
                _logger?.LogInformation($"POSNET tcpipcfgset: drukarka zerwała połączenie (oczekiwane — restart stosu sieciowego). Konfiguracja przyjęta.");
            }
        }
        catch (Exception e)
        {
            throw new Exception("Błąd konfiguracji sieci: " + e.Message);
        }
        finally
        {
            CloseConnection();
        }
    }

    /// <summary>
    /// Drukarki POSNET TCP/IP często kończą tcpipcfgset bez odpowiedzi i dopiero potem
    /// resetują połączenie (Windows: WSAECONNRESET 10054, rzadziej wcześniej IoException).
    /// </summary>
    private static bool IsExpectedPostTcpipResetDisconnect(Exception ex)
    {
        // Walks the exception chain and accepts a connection-reset socket error or any message
        // containing one of the known disconnect phrases or the code 10054.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is SocketException { SocketErrorCode: SocketError.ConnectionReset })
                return true;
            var msg = e.Message ?? "";
            if (msg.IndexOf("transport connection", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (msg.IndexOf("10054", StringComparison.Ordinal) >= 0)
                return true;
            if (msg.IndexOf("forcibly closed", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (msg.IndexOf("Połączenie zostało zamknięte przez drukarkę", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Sprawdza czy drukarka odpowiada na proste zapytanie sdev.
    /// </summary>
    public async Task<bool> Ping()
    {
        // Any exception, including from OpenConnection, gives false; a failing close is swallowed.
        try
        {
            OpenConnection();
            await Sdev();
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

    /// <summary>
    /// Testuje połączenie z POSNET eParagon serverem.
    /// Wysyła komendę eparagonconnectiontest.
    /// </summary>
    public async Task<EparagonConnectionTestResult> TestEparagonConnection()
    {
        // Only the command round trip is timed; ap, ht and cu become null when absent or not
        // integers.
        var result = new EparagonConnectionTestResult();
        var sw = new Stopwatch();
        try
        {
            OpenConnection();
            sw.Start();
            var resp = await SendCommand("eparagonconnectiontest", [], true);
            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;
            if (resp == null)
                throw new Exception("Brak odpowiedzi z drukarki na test połączenia");
            result.RawResponse = string.Join("\t", resp);
            result.ApplicationCode = ParseResponseInt(resp, "ap");
            result.HttpCode = ParseResponseInt(resp, "ht");
            result.CurlCode = ParseResponseInt(resp, "cu");
            _logger?.LogInformation("Test łącza e-paragonu: {ElapsedMs} ms | ap={Ap} ht={Ht} cu={Cu} | {Raw}", result.ElapsedMs, result.ApplicationCode, result.HttpCode, result.CurlCode, result.RawResponse);
            return result;
        }
        finally
        {
            if (sw.IsRunning) sw.Stop();
            CloseConnection();
        }
    }

    /// <summary>
    /// Checks every field from index 0 and uses the first one starting with the code.
    /// </summary>
    private static int? ParseResponseInt(string[] fields, string code)
    {
        foreach (var field in fields)
        {
            if (field.StartsWith(code))
            {
                if (int.TryParse(field[code.Length..], out var value))
                    return value;
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Drukuje raport dobowy
    /// </summary>
    public async Task PrintDailyReport()
    {
        try
        {
            // The report date is the local date when the call starts.
            var reportDate = DateTime.Now;
            OpenConnection();
            // CheckConnection first waits out or cancels a leftover transaction.
            await CheckConnection();

            // da = data raportu w formacie yyyy-MM-dd
            string cmdName = "dailyrep";
            string[] parameters = [$"da{reportDate:yyyy-MM-dd}"];
            await SendCommand(cmdName, parameters, false);
            return;
        }
        catch (Exception e)
        {
            throw new Exception("Błąd drukowania raportu dobowego: " + e.Message);
        }
        finally
        {
            CloseConnection();
        }
    }

    /// <summary>
    /// Pobiera status totalizerów
    /// </summary>
    public async Task<TotalizerStatus> GetTotalizerStatus()
    {
        try
        {
            OpenConnection();

            // Nie wolno wykonywać stot w trakcie transakcji fiskalnej
            await Sdev();

            var resp = await SendFrameAndGetResult(GetFrame("stot", []), true);
            // Totalizer values are divided by 100, while the VAT rates va to vg are used as read;
            // missing or unreadable values become 0.
            var r = ProcessResponse(resp);

            // Parsing wartości z odpowiedzi
            return new TotalizerStatus
            {
                NextDailyReportNumber = ParseInt(r.PosnetResponseFieldValue("no")),
                InvoiceTotalizerA = ParseTotalizer(r.PosnetResponseFieldValue("fa")) / 100,
                InvoiceTotalizerB = ParseTotalizer(r.PosnetResponseFieldValue("fb")) / 100,
                InvoiceTotalizerC = ParseTotalizer(r.PosnetResponseFieldValue("fc")) / 100,
                InvoiceTotalizerD = ParseTotalizer(r.PosnetResponseFieldValue("fd")) / 100,
                InvoiceTotalizerE = ParseTotalizer(r.PosnetResponseFieldValue("fe")) / 100,
                InvoiceTotalizerF = ParseTotalizer(r.PosnetResponseFieldValue("ff")) / 100,
                InvoiceTotalizerG = ParseTotalizer(r.PosnetResponseFieldValue("fg")) / 100,
                InvoiceCount = ParseInt(r.PosnetResponseFieldValue("fn")),
                ReceiptTotalizerA = ParseTotalizer(r.PosnetResponseFieldValue("pa")) / 100,
                ReceiptTotalizerB = ParseTotalizer(r.PosnetResponseFieldValue("pb")) / 100,
                ReceiptTotalizerC = ParseTotalizer(r.PosnetResponseFieldValue("pc")) / 100,
                ReceiptTotalizerD = ParseTotalizer(r.PosnetResponseFieldValue("pd")) / 100,
                ReceiptTotalizerE = ParseTotalizer(r.PosnetResponseFieldValue("pe")) / 100,
                ReceiptTotalizerF = ParseTotalizer(r.PosnetResponseFieldValue("pf")) / 100,
                ReceiptTotalizerG = ParseTotalizer(r.PosnetResponseFieldValue("pg")) / 100,
                ReceiptCount = ParseInt(r.PosnetResponseFieldValue("pn")),
                CancelledReceiptTotalizer = ParseTotalizer(r.PosnetResponseFieldValue("ct")) / 100,
                CancelledReceiptCount = ParseInt(r.PosnetResponseFieldValue("cn")),
                ProductDatabaseChanges = ParseInt(r.PosnetResponseFieldValue("cc")),
                CancelledInvoiceTotalizer = ParseTotalizer(r.PosnetResponseFieldValue("ft")) / 100,
                CancelledInvoiceCount = ParseInt(r.PosnetResponseFieldValue("fl")),
                NonFiscalPrintCount = ParseInt(r.PosnetResponseFieldValue("nf")),
                EmergencyCount = ParseInt(r.PosnetResponseFieldValue("bc")),
                UserEventCount = ParseInt(r.PosnetResponseFieldValue("le")),
                OnlineEventCount = ParseInt(r.PosnetResponseFieldValue("oe")),
                FailedTransmissionCount = ParseInt(r.PosnetResponseFieldValue("tf")),
                PtuRateA = ParseTotalizer(r.PosnetResponseFieldValue("va")),
                PtuRateB = ParseTotalizer(r.PosnetResponseFieldValue("vb")),
                PtuRateC = ParseTotalizer(r.PosnetResponseFieldValue("vc")),
                PtuRateD = ParseTotalizer(r.PosnetResponseFieldValue("vd")),
                PtuRateE = ParseTotalizer(r.PosnetResponseFieldValue("ve")),
                PtuRateF = ParseTotalizer(r.PosnetResponseFieldValue("vf")),
                PtuRateG = ParseTotalizer(r.PosnetResponseFieldValue("vg"))
            };
        }
        catch (Exception e)
        {
            throw new Exception("Błąd pobierania statusu totalizerów: " + e.Message);
        }
        finally
        {
            CloseConnection();
        }
    }

    /// <summary>
    /// Ostatnio ukończony raport dobowy (`no` raportu następnego minus jeden) i numer unikatowy
    /// drukarki. Bez zapisu na drukarce.
    /// </summary>
    public async Task<DailyReportPointer> GetLastDailyReportNumber(CancellationToken ct = default)
    {
        try
        {
            OpenConnection();
            var totals = await SendCommand("stot", [], true) ?? [];
            // The last finished report is derived from no, the number of the next one, by
            // DailyReportPointer.LastFromNext.
            int? next = ParseField(totals, "no");
            if (next == null) throw new Exception("Drukarka nie podała numeru raportu dobowego (stot)");
            string unique = await ReadUniqueNumber();
            return new DailyReportPointer(DailyReportPointer.LastFromNext(next.Value), unique);
        }
        finally { CloseConnection(); }
    }

    /// <summary>
    /// Odczytuje raport dobowy o podanym numerze z pamięci fiskalnej drukarki (fmrecrd).
    /// Null, gdy raportu o tym numerze nie ma.
    /// </summary>
    public async Task<DailyReportData?> ReadDailyReport(int number, CancellationToken ct = default)
    {
        // Invalid numbers return null without connecting.
        if (!DailyReportPointer.IsValidNumber(number))
            return null;
        try
        {
            OpenConnection();
            string unique = await ReadUniqueNumber();

            // Stawki PTU z stot; gdy odczyt się nie uda, raport jest czytany bez nich.
            var rates = new Dictionary<string, decimal>();
            try
            {
                var totals = await SendCommand("stot", [], true) ?? [];
                // Rates are keyed A to G; a missing field is skipped, and a protocol error leaves
                // the dictionary partly filled or empty.
                foreach (string group in new[] { "a", "b", "c", "d", "e", "f", "g" })
                {
                    string? value = FieldOrNull(totals, "v" + group);
                    if (value != null)
                        rates[group.ToUpperInvariant()] = ParseTotalizer(value);
                }
            }
            catch (PosnetProtocolException ex)
            {
                _logger?.LogWarning("Nie odczytano stawek VAT przed odczytem raportu dobowego: {Reason}", ex.Message);
            }

            string[] response;
            try
            {
                response = await SendCommand("fmrecrd", ["no" + number.ToString(System.Globalization.CultureInfo.InvariantCulture)], true) ?? [];
            }
            catch (PosnetProtocolException ex) when (NoSuchReportErrors.Contains(ex.ErrorCode))
            {
                return null;
            }

            // The first field (the command name) is skipped; a report whose number differs from
            // the one requested is treated as absent.
            var data = DailyReportParsers.ParsePosnetFmrecrd(response.Skip(1), rates, unique);
            return data == null || data.ReportNumber != number ? null : data;
        }
        finally { CloseConnection(); }
    }

    /// <summary>
    /// Kody błędów fmrecrd oznaczające brak raportu o podanym numerze.
    /// </summary>
    internal static readonly HashSet<string> NoSuchReportErrors = ["383", "384", "903", "975", "1028"];

    /// <summary>
    /// A protocol error or a missing nu gives an empty string.
    /// </summary>
    private async Task<string> ReadUniqueNumber()
    {
        try
        {
            return FieldOrNull(await SendCommand("scnt", [], true) ?? [], "nu") ?? "";
        }
        catch (PosnetProtocolException) { return ""; }
    }

    /// <summary>
    /// Odczyt ustawienia raportu dobowego bez wydruku (dayreportprintcfgget).
    /// </summary>
    public async Task<PaperlessDailyReportState> GetPaperlessDailyReport()
    {
        // The shorter diagnostic timeout applies only to this read and is restored in finally.
        var oldTimeout = ResponseTimeout;
        ResponseTimeout = DiagnosticReadTimeout;
        try
        {
            OpenConnection();
            return await ReadPaperlessState();
        }
        finally
        {
            ResponseTimeout = oldTimeout;
            CloseConnection();
        }
    }

    public async Task SetPaperlessDailyReport(bool enabled)
    {
        try
        {
            OpenConnection();
            // en is the print setting, so turning paperless on sends en0 and turning it off sends
            // en1.
            await SendCommand("dayreportprintcfgset", [enabled ? "en0" : "en1"], shouldReturnData: true);

            // The setting is read back, and only a confirmed change is stored in the connection
            // details.
            if ((await ReadPaperlessState()).Enabled != enabled)
                throw new Exception("Drukarka nie przyjęła ustawienia raportu dobowego bez papieru.");

            _printerConnectionDetails.DailyReportPaperless = enabled;
        }
        finally
        {
            CloseConnection();
        }
    }

    private async Task<PaperlessDailyReportState> ReadPaperlessState()
    {
        var response = await SendCommand("dayreportprintcfgget", [], true) ?? [];
        string value = FieldOrNull(response, "en") ?? throw new Exception("Drukarka nie podała ustawienia wydruku raportu dobowego.");
        // Paperless when en is N, 0 or F; any other value counts as printing.
        bool enabled = value is "N" or "0" or "F";
        return new PaperlessDailyReportState(
            true,
            enabled,
            enabled ? "Drukarka nie drukuje raportu dobowego — dotyczy też raportu z menu drukarki." : "Drukarka drukuje raport dobowy na papierze.");
    }

    /// <summary>
    /// Empty or non-numeric text gives 0.
    /// </summary>
    private static int ParseInt(string? value)
    {
        if (string.IsNullOrEmpty(value)) return 0;
        return int.TryParse(value, out var result) ? result : 0;
    }

    private static decimal ParseTotalizer(string? value)
    {
        if (string.IsNullOrEmpty(value)) return 0;
        // A decimal comma is turned into a point, so "23,00" gives 23.00; unparsable text gives 0.
        value = value.Replace(",", ".");
        return decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : 0;
    }

    private async Task<PrinterDetails> GetEparagonDetailsInternal()
    {
        try
        {
            // A missing ad throws; every error here is rewrapped with a message prefix.
            var resp = await SendFrameAndGetResult(GetFrame("eparagondefaultget", []), true);
            var parameters = ProcessResponse(resp);
            var address = parameters.PosnetResponseFieldValue("ad");
            if (address == null) throw new Exception("Brak informacji o adresie serwera eparagonu (ad)");
            var ret = new PrinterDetails();
            var certificate = parameters.PosnetResponseFieldValue("ct");
            try
            {
                var graphics = parameters.PosnetResponseFieldValue("gi");
                var data = parameters.PosnetResponseFieldValue("td");
                // Format comes from gi and td being T: both give image and data, one gives that
                // one, and neither gives Data.
                bool sendImage = graphics == "T";
                bool sendData = data == "T";
                if (sendImage && sendData)
                    ret.Format = EParagonFormat.ImageAndData;
                else if (sendData)
                    ret.Format = EParagonFormat.Data;
                else if (sendImage)
                    ret.Format = EParagonFormat.Image;
                else
                    ret.Format = EParagonFormat.Data;
            }
            catch (Exception)
            {
            }
            ret.EReceiptServer = address;
            // Certificate code 0 means no cipher, 1 and 2 mean cipher, and any other value fails
            // the whole read.
            ret.Cipher = certificate switch
            {
                "0" => CipherOption.None,
                "1" => CipherOption.Yes,
                "2" => CipherOption.Yes,
                _ => throw new Exception("Nieznany typ certyfikatu: " + certificate)
            };
            ret.Mode = EParagonMode.OnlySend;
            var protocol = await GetCommunicationProtocol();
            // Falls back to Posnet when the protocol cannot be read.
            ret.Protocol = protocol ?? EParagonProtocol.Posnet;
            return ret;
        }
        catch (Exception e)
        {
            throw new Exception("Błąd odczytu danych eparagonu: " + e.Message);
        }
    }

    /// <summary>
    /// RunDiagnostics hosts the read; ReadPosnetDiagnostics fills the snapshot.
    /// </summary>
    public Task<PrinterDiagnosticsSnapshot> ReadDiagnostics(CancellationToken ct = default) =>
        RunDiagnostics(ReadPosnetDiagnostics, ct);

    /// <summary>
    /// Odczyt stanu drukarki do diagnostyki. Gdy drukarka nie odpowiada na !sdev,
    /// pozostałe rozkazy nie są wysyłane.
    /// </summary>
    private async Task ReadPosnetDiagnostics(PrinterDiagnosticsSnapshot snapshot, CancellationToken ct)
    {
        // Response time is measured only for the first command, sdev.
        var stopwatch = Stopwatch.StartNew();
        var sdev = await Diag(snapshot, "!sdev", ct);
        // No sdev reply means no other command is sent.
        if (sdev == null) return;
        snapshot.Responded = true;
        snapshot.ResponseMs = stopwatch.ElapsedMilliseconds;

        string? ds = FieldOrNull(sdev, "ds");
        // ds 1 means menu open, 2 or 3 waiting for the user, 3 a mechanism error; a missing ds
        // leaves all three null.
        snapshot.MenuOpen = ds == null ? null : ds == "1";
        snapshot.WaitingForUser = ds == null ? null : ds is "2" or "3";
        snapshot.MechanismError = ds == null ? null : ds == "3";
        snapshot.QueueEmpty = ParsePosnetBool(FieldOrNull(sdev, "qe"));
        snapshot.PaperNearEnd = ParsePosnetBool(FieldOrNull(sdev, "pe"));
        // tl is kept until the active interface is known below.
        string? tl = FieldOrNull(sdev, "tl");

        var strns = await Diag(snapshot, "strns", ct);
        // Open transaction when to is present and not 0; a missing to leaves the value null.
        if (strns != null) snapshot.TransactionOpen = FieldOrNull(strns, "to") is null ? null : FieldOrNull(strns, "to") != "0";

        // PC1/PC2: oba interfejsy, bo drukarka może mieć skonfigurowane dwa
        var pc1 = await Diag(snapshot, "pccfgget pi1", ct);
        var pc2 = await Diag(snapshot, "pccfgget pi2", ct);
        ApplyPcInterfaces(snapshot, _printerConnectionDetails, pc1, pc2);

        // tl = który interfejs (PC1=1/PC2=2) trzyma otwartą transakcję
        if (tl is "1" or "2" && snapshot.ActivePort is { } transactionPort)
            snapshot.OtherInterfaceHoldsTransaction = transactionPort != "PC" + tl;

        var comm = await Diag(snapshot, "scomm", ct);
        if (comm != null)
        {
            snapshot.FiscalMode = ParsePosnetBool(FieldOrNull(comm, "fs"));
            snapshot.ReadOnlyMode = ParsePosnetBool(FieldOrNull(comm, "td"));
            snapshot.UniqueNo = FieldOrNull(comm, "nu");
        }

        var daily = await Diag(snapshot, "sfsk", ct);
        // The last report date is set only when rd is above zero and tm parses as a date.
        if (daily is not null && ParseField(daily, "rd") is > 0
            && ParseIsoDate(FieldOrNull(daily, "tm")) is { } dailyDate)
            snapshot.LastDailyReportDate = dailyDate.DateTime;

        var print = await Diag(snapshot, "sprn", ct);
        if (print != null && ParseField(print, "pr") is { } stat)
        {
            // Printer status codes 1, 3 and 10 count as cover open and 5 as out of paper; any code
            // other than 0, 1, 3, 5 and 10 is stored raw.
            snapshot.CoverOpen = stat is 1 or 3 or 10;
            snapshot.PaperOut = stat == 5;

            if (stat is not (0 or 1 or 3 or 5 or 10))
                snapshot.MechanismStatusCode = stat;
        }

        var clock = await Diag(snapshot, "rtcget", ct);
        // A missing reply or an unparsable tm leaves the clock unset.
        if (ParseIsoDate(FieldOrNull(clock, "tm")) is { } clockTime)
        {
            snapshot.PrinterClock = clockTime;
            snapshot.ClockHasOffset = true; // rtcget zwraca ISO 8601 z przesunięciem
        }

        var network = await Diag(snapshot, "tcpipcfgget", ct);
        // The network block is filled from tcpipcfgget, with empty strings for missing fields.
        if (network != null) snapshot.Network = new FenteBex.Printers.Models.NetworkConfig
        {
            Dhcp = ParsePosnetBool(FieldOrNull(network, "dh")) ?? false,
            IpAddress = FieldOrNull(network, "ip") ?? "",
            SubnetMask = FieldOrNull(network, "ma") ?? "",
            Gateway = FieldOrNull(network, "ge") ?? "",
            Dns1 = FieldOrNull(network, "dp") ?? "",
            Dns2 = FieldOrNull(network, "da") ?? "",
        };

        // Both repository commands are read; the newest ds date wins and the last-result flags are
        // ANDed, so one failure makes the result false.
        foreach (var repositoryCommand in new[] { "repositoryeventhubstate", "repositorywebapistate" })
        {
            var repository = await Diag(snapshot, repositoryCommand, ct);
            if (repository == null) continue;
            if (ParseIsoDate(FieldOrNull(repository, "ds")) is { } lastOk
                && (snapshot.RepositoryLastOk is null || lastOk > snapshot.RepositoryLastOk))
                snapshot.RepositoryLastOk = lastOk;
            if (ParsePosnetBool(FieldOrNull(repository, "lr")) is { } ok)
                snapshot.RepositoryLastResultOk = (snapshot.RepositoryLastResultOk ?? true) && ok;
        }

        // The USB driver type is read only on serial connections; unknown codes are shown raw.
        if (_printerConnectionDetails.ConnectionType == ConnectionType.SerialPort)
        {
            var usb = await Diag(snapshot, "usbdrvtypeget", ct);
            snapshot.UsbDriverType = FieldOrNull(usb, "ty") switch
            {
                "0" => "automatyczny",
                "1" => "sterownik Windows",
                "2" => "sterownik Posnet",
                var raw => raw
            };
        }

        // E-receipt state and server address come from two separate commands.
        var eParagon = await Diag(snapshot, "eparagonstatusget", ct);
        if (eParagon != null) snapshot.EparagonEnabled = ParsePosnetBool(FieldOrNull(eParagon, "st"));
        var defaults = await Diag(snapshot, "eparagondefaultget", ct);
        if (defaults != null) snapshot.EparagonServer = FieldOrNull(defaults, "ad") ?? "";

        var buffer = await Diag(snapshot, "eparagonbuffersummaryget", ct);
        if (buffer != null)
        {
            // Failed e-documents sum fi and ft, treating a missing one as 0; null only when both
            // are missing.
            snapshot.EdocPending = ParseField(buffer, "ne");
            int? failedInternal = ParseField(buffer, "fi");
            int? failedNetwork = ParseField(buffer, "ft");
            snapshot.EdocFailed = failedInternal != null || failedNetwork != null
                ? (failedInternal ?? 0) + (failedNetwork ?? 0) : null;
            snapshot.EdocFree = ParseField(buffer, "fr");
        }

        // Model and firmware come from sid.
        var sid = await Diag(snapshot, "sid", ct);
        if (sid != null) { snapshot.Model = FieldOrNull(sid, "nm"); snapshot.Firmware = FieldOrNull(sid, "vr"); }
    }

    /// <summary>
    /// Ustala, który interfejs PC odpowiada bieżącemu połączeniu, i na jego podstawie
    /// uprawnienie do sprzedaży, stronę kodową i protokół portu.
    /// </summary>
    internal static void ApplyPcInterfaces(PrinterDiagnosticsSnapshot snapshot, PrinterConnectionDetails details, string[]? pc1, string[]? pc2)
    {
        // PC1 is tried before PC2; an interface matches when its id fits the connection type and,
        // for IP connections, its no field equals the configured port.
        string[] wanted = PcInterfaceTypes(details.ConnectionType);
        static bool Matches(string[]? pc, PrinterConnectionDetails details, string[] wanted) =>
            pc != null && wanted.Contains(FieldOrNull(pc, "id")) &&
            (details.ConnectionType == ConnectionType.SerialPort || FieldOrNull(pc, "no") == details.IpPort.ToString(System.Globalization.CultureInfo.InvariantCulture));

        string[]? sale = null;
        if (Matches(pc1, details, wanted)) { sale = pc1; snapshot.ActivePort = "PC1"; }
        else if (Matches(pc2, details, wanted)) { sale = pc2; snapshot.ActivePort = "PC2"; }
        // Both interfaces are described even when neither matches.
        snapshot.SalePermissionCode = $"{DescribePcInterface("PC1", pc1)}; {DescribePcInterface("PC2", pc2)}";
        // With no interface data the permission stays unset.
        if (pc1 == null && pc2 == null) return;
        snapshot.SalePermission = sale == null ? SalePermission.WrongInterface : SalePermission.Allowed;

        // Code page and protocol come from the matching interface, or from PC1 when none matches.
        string[]? current = sale ?? pc1;
        if (current != null)
        {
            string? cp = FieldOrNull(current, "cp");
            snapshot.CodePageRaw = cp == null ? null : "cp" + cp;
            snapshot.CodePageOk = cp == null ? null : cp == "0";
            string? pr = FieldOrNull(current, "pr");
            snapshot.PortProtocolRaw = pr switch { "0" => "Posnet", "1" => "Thermal", null => null, var other => other };

            // Set only when the matching interface is TCP/IP (id 4) using protocol 1.
            snapshot.ThermalOverTcp = sale != null && FieldOrNull(sale, "id") == "4" && pr == "1";
        }
    }

    /// <summary>
    /// One line per interface with id, no, pr and cp, or "brak" when it was not read.
    /// </summary>
    internal static string DescribePcInterface(string name, string[]? pc) =>
        pc == null ? name + ": brak" : $"{name}: id{FieldOrNull(pc, "id")} no{FieldOrNull(pc, "no")} pr{FieldOrNull(pc, "pr")} cp{FieldOrNull(pc, "cp")}";

    private async Task<string[]?> Diag(PrinterDiagnosticsSnapshot snapshot, string command, CancellationToken ct)
    {
        // rozkaz i jego parametry rozdzielone spacją
        string[] parts = command.Split(' ');
        string[]? fields = null;
        var response = await DiagnosticRead(snapshot, command, async () =>
        {
            // Parsing throws on a printer error, and a reply to another command is rejected too,
            // so DiagnosticRead sees both as failures.
            var resp = await SendFrameAndGetResult(GetFrame(parts[0], parts[1..]), true).ConfigureAwait(false);
            fields = ProcessResponse(resp);
            // Odpowiedź na inny rozkaz nie może zostać wzięta za wynik tego rozkazu.
            if (!ResponseMatches(parts[0], fields))
                throw new System.InvalidOperationException(
                    "Odpowiedź na inny rozkaz (" + fields.FirstOrDefault() + ")");
            return resp;
        }, ct).ConfigureAwait(false);
        // Fields are returned only when DiagnosticRead produced a response; otherwise the caller
        // gets null.
        return response == null ? null : fields;
    }

    /// <summary>
    /// Czy odpowiedź dotyczy wysłanego rozkazu — nazwa rozkazu w pierwszym polu,
    /// porównywana bez wykrzyknika.
    /// </summary>
    internal static bool ResponseMatches(string command, string[] fields) =>
        fields.Length > 0 && string.Equals(fields[0].TrimStart('!'), command.TrimStart('!'), StringComparison.Ordinal);

    /// <summary>Data ISO 8601 z odpowiedzi drukarki.</summary>
    internal static DateTimeOffset? ParseIsoDate(string? value) =>
        DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : null;
}
