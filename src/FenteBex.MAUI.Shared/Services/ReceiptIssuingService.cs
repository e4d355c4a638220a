/*
 * Issues a fiscal receipt through a single path. IssueAsync applies the app lock, quiet window and
 * licence checks, then hands over to IssueLicensedAsync, which resolves the printer details and
 * holds a per-receipt gate around IssueCoreAsync. IssueCoreAsync verifies the receipt, turns away
 * receipts already issued, recovered from a stored e-receipt, blocked for the same order or
 * waiting on ELZAB delivery, stores the receipt and prints a copy. It then records the outcome:
 * ELZAB retry scheduling, the printer number, e-receipt link marking and listener injection.
 * RecheckAsync reuses the same gate and e-receipt recovery for a receipt already in the database,
 * without printing.
 */
using FenteBex.MAUI.Shared.Services.Pos.Oms;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using FenteBex.Printers.Printers;
using MidaDex;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// KAŻDA ścieżka programu, która chce wystawić paragon, przechodzi tutaj.
/// To jedyny punkt wejścia do fiskalizacji, w którym siedzą wszystkie kontrole bezpieczeństwa.
/// </summary>
[LogSource("Kasa")]
public sealed class ReceiptIssuingService
{
    private readonly FiscalHelper.FiscalSettingsResolver _settingsResolver;
    private readonly Data.DatabaseTools _db;
    private readonly ReceiptWebSocketListener _wsListener;
    private readonly ElzabJwsRetryService _elzabRetry;
    private readonly FiscalLicenseMode _license;
    private readonly EReceiptLinkService _linkService;
    private readonly EparagonServerOptions _eparagonServers;
    /// <summary>
    /// Keyed by receipt id and entered by both IssueLicensedAsync (when InAppChecks is set) and
    /// RecheckAsync, so the two cannot run at the same time for one receipt.
    /// </summary>
    private readonly ReceiptProcessingGate _gate;
    private readonly ApplicationLockService _appLock;
    private readonly SqlQuietWindowState _quietWindow;
    private readonly ILogger<ReceiptIssuingService> _defaultLog;

    /// <summary>
    /// Kontrola zamówienia z POS-a.
    /// Opcjonalna — bez niej działa sama blokada drugiego paragonu do tego samego zamówienia.
    /// </summary>
    private readonly FenteBex.MAUI.Shared.Services.Pos.Oms.PosOmsOrderGuard? _posOmsGuard;

    /// <summary>
    /// Only stores dependencies. When posOmsGuard is left null, the POS order check in
    /// IssueCoreAsync is skipped and only SameOrderReceiptGuard applies.
    /// </summary>
    public ReceiptIssuingService(
        FiscalHelper.FiscalSettingsResolver settingsResolver,
        Data.DatabaseTools db,
        ReceiptWebSocketListener wsListener,
        ElzabJwsRetryService elzabRetry,
        FiscalLicenseMode license,
        EReceiptLinkService linkService,
        EparagonServerOptions eparagonServers,
        ReceiptProcessingGate gate,
        ApplicationLockService appLock,
        SqlQuietWindowState quietWindow,
        ILogger<ReceiptIssuingService> defaultLog,
        FenteBex.MAUI.Shared.Services.Pos.Oms.PosOmsOrderGuard? posOmsGuard = null)
    {
        _settingsResolver = settingsResolver;
        _db = db;
        _wsListener = wsListener;
        _elzabRetry = elzabRetry;
        _license = license;
        _linkService = linkService;
        _eparagonServers = eparagonServers;
        _gate = gate;
        _appLock = appLock;
        _quietWindow = quietWindow;
        _defaultLog = defaultLog;
        _posOmsGuard = posOmsGuard;
    }

    /// <summary>
    /// Null receipt or options throw; every other refusal comes back as a Rejected result, and the
    /// checks run in order: app lock, quiet window, then licence.
    /// </summary>
    public async Task<ReceiptIssueResult> IssueAsync(Receipt receipt, ReceiptIssueOptions options, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(options);

        var log = options.Logger ?? _defaultLog;
        var prefix = options.LogPrefix;
        var receiptId = receipt.ReceiptId;

        // When InAppChecks is false, the lock and quiet-window checks here are skipped, and so are
        // the gate in IssueLicensedAsync and the e-receipt recovery in IssueCoreAsync.
        if (options.InAppChecks)
        {
            if (_appLock.IsLocked)
                return Rejected(receiptId, ReceiptRejectReason.AppLocked,
                    "Program jest zablokowany: " + _appLock.LockReason);

            if (_quietWindow.IsActive)
                return Rejected(receiptId, ReceiptRejectReason.QuietWindow,
                    "Trwa zaplanowana przerwa w połączeniach z bazą — spróbuj po jej zakończeniu.");
        }

        // Runs whatever InAppChecks says, so an unlicensed install never reaches the printer.
        if (!_license.CanFiscalize)
            return Rejected(receiptId, ReceiptRejectReason.License, _license.DenyReason);

        return await IssueLicensedAsync(receipt, options, ct).ConfigureAwait(false);
    }

    /// <summary>Dalsza część <see cref="IssueAsync"/> — po sprawdzeniu licencji.</summary>
    internal async Task<ReceiptIssueResult> IssueLicensedAsync(Receipt receipt, ReceiptIssueOptions options, CancellationToken ct)
    {
        var log = options.Logger ?? _defaultLog;
        var prefix = options.LogPrefix;
        var receiptId = receipt.ReceiptId;

        var settings = _settingsResolver.GetFiscalUserSettings();
        // A PrinterOverride replaces the configured connection details entirely for this call,
        // including the protocol and the e-receipt switch.
        var details = options.PrinterOverride ?? settings.PrinterConnectionDetails;

        // licencja Paper = wydruk obowiązkowy, bez wysyłki e-paragonu
        if (_license.IsPaperOnly)
            details.eParagonActive = false;

        // BypassEParagon set here is what later gates the listener start, link marking and ELZAB
        // injection.
        if (!details.eParagonActive)
        {
            receipt.BypassEParagon = true;
            receipt.EmailDelivery = false;
        }

        var protocol = details.PrinterProtocol;

        // gateTaken makes the finally block exit only a gate this call entered. When TryEnter
        // fails, InProgress is returned and the gate is left to its holder.
        var gateTaken = false;
        if (options.InAppChecks)
        {
            if (!_gate.TryEnter(receiptId))
                return new ReceiptIssueResult(ReceiptIssueStatus.InProgress, receiptId, null,
                    "Ten paragon jest właśnie wystawiany.");
            gateTaken = true;
        }

        try
        {
            return await IssueCoreAsync(receipt, options, settings, details, protocol, log, prefix, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            if (gateTaken) _gate.Exit(receiptId);
        }
    }

    /// <summary>
    /// Runs the duplicate checks and storage inside one try, so verification or database errors
    /// become InvalidData rejections. It then prints and records the result, and a failure after
    /// printing still returns the printer's outcome.
    /// </summary>
    private async Task<ReceiptIssueResult> IssueCoreAsync(
        Receipt receipt,
        ReceiptIssueOptions options,
        FiscalUserSettings settings,
        PrinterConnectionDetails details,
        PrinterProtocol protocol,
        ILogger log,
        string prefix,
        CancellationToken ct)
    {
        var receiptId = receipt.ReceiptId;

        // Runs before the try, so an exception here reaches the caller instead of becoming an
        // InvalidData rejection.
        PackagingDetector.Apply(receipt, settings);

        try
        {
            receipt.VerifyReceipt();

            // A receipt id already in the database is never printed again; the result carries the
            // printer number stored for it.
            if (options.CheckAlreadyIssued && await _db.ReceiptExists(receiptId).ConfigureAwait(false))
            {
                var existingNumber = await _db.GetPrinterReceiptNumber(receiptId).ConfigureAwait(false);
                log.LogWarning("{Prefix}|{Order}|Paragon {ReceiptId} jest już zafiskalizowany (numer {Number}) — nie drukuję ponownie",
                    prefix, receipt.OrderNumber, receiptId, existingNumber);

                return new ReceiptIssueResult(ReceiptIssueStatus.AlreadyIssued, receiptId,
                    existingNumber,
                    "Paragon o tym identyfikatorze jest już zafiskalizowany — nie drukuję go ponownie.")
                {
                    Protocol = protocol
                };
            }

            // A recovered result has no protocol set, so it is added here with a record copy.
            if (options.InAppChecks
                && await TryRecoverFromEReceiptAsync(receiptId, log, prefix).ConfigureAwait(false) is { } recovered)
                return recovered with { Protocol = protocol };

            // The POS check comes first and returns early, so SameOrderReceiptGuard runs only when
            // the POS guard is absent, has no kind for the application type or does not block.
            if (options.CheckSameOrder)
            {
                // najpierw kontrola zamówienia z POS-a, potem blokada drugiego paragonu do tego samego zamówienia
                if (_posOmsGuard is not null
                    && PosOmsKinds.FromApplicationType(settings.ApplicationType) is { } kind)
                {
                    var hostGuard = await _posOmsGuard
                        .CheckLocalAsync(kind, receipt.OrderNumber, ct).ConfigureAwait(false);

                    // Any non-default action blocks printing. The message says whether the POS
                    // side already reported a fiscal number.
                    if (hostGuard.Action != default)
                    {
                        var u = receipt.OrderNumber.Trim();
                        var msg = hostGuard.FiscalId is null
                            ? $"Zamówienie {u} pochodzi z kasy — nie drukuję drugiego paragonu."
                            : $"Zamówienie {u} pochodzi z kasy i ma już paragon nr {hostGuard.FiscalId} — nie drukuję drugiego.";

                        log.LogWarning("{Prefix}|{Order}|Paragon {ReceiptId} NIE został wydrukowany — zamówienie pochodzi z kasy ({Layer}, paragon {Number}).",
                            prefix, receipt.OrderNumber, receiptId, hostGuard.Layer, hostGuard.FiscalId);

                        // The existing receipt id is empty, and the fiscal id becomes an empty
                        // string when unknown, because the blocking receipt comes from the POS
                        // side, not this database.
                        var hostBlock = new SameOrderReceiptBlock(u, "", hostGuard.FiscalId ?? "", msg);

                        return new ReceiptIssueResult(ReceiptIssueStatus.SameOrderReceipt, receiptId,
                            hostGuard.FiscalId, msg,
                            SameOrder: hostBlock)
                        {
                            Protocol = protocol
                        };
                    }
                }

                var sameOrderBlock = await SameOrderReceiptGuard
                    .CheckAsync(_db, settings, receipt, false, ct).ConfigureAwait(false);

                if (sameOrderBlock is not null)
                {
                    log.LogWarning("{Prefix}|{Order}|Paragon {ReceiptId} NIE został wydrukowany — zamówienie ma już paragon {ExistingNumber} (receiptId {ExistingId}). Blokada drugiego paragonu do tego samego zamówienia jest włączona.",
                        prefix, receipt.OrderNumber, receiptId, sameOrderBlock.ExistingFiscalId, sameOrderBlock.ExistingReceiptId);

                    // The guard's customer message is passed on as the result message and is
                    // expected to be set whenever a block is returned.
                    return new ReceiptIssueResult(ReceiptIssueStatus.SameOrderReceipt, receiptId,
                        sameOrderBlock.ExistingFiscalId, sameOrderBlock.CustomerMessage!,
                        SameOrder: sameOrderBlock)
                    {
                        Protocol = protocol
                    };
                }
            }

            // ELZAB: drukarka najpierw fiskalizuje i dopiero potem wysyła e-paragon. Jeżeli na ten
            // e-paragon wciąż czekamy, paragon został już wystawiony i polecenia nie wolno wykonać ponownie.
            if (protocol == PrinterProtocol.ELZAB
                && await _db.IsElzabDeliveryPending(receiptId, ct).ConfigureAwait(false))
            {
                // The pending number is returned so the caller can show it instead of retrying;
                // the command is not sent again.
                var pendingNumber = await _db.GetPrinterReceiptNumber(receiptId).ConfigureAwait(false);

                return new ReceiptIssueResult(ReceiptIssueStatus.ElzabPending, receiptId,
                    pendingNumber,
                    "Paragon został już wystawiony i czeka na e-paragon z drukarki. Nie ponawiaj fiskalizacji.")
                {
                    Protocol = protocol
                };
            }

            // Storing happens only after every duplicate check has passed, so a refused receipt
            // writes nothing, and it happens before printing.
            await _db.StoreReceiptInDatabase(receipt).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets cancellation of this call's token propagate. Any other exception,
            // including an OperationCanceledException while the token is not cancelled, becomes an
            // InvalidData rejection carrying the exception message.
            log.LogError(ex, "{Prefix}|{Order}|Błąd weryfikacji/zapisu paragonu", prefix, receipt.OrderNumber);
            return Rejected(receiptId, ReceiptRejectReason.InvalidData, ex.Message, ex);
        }

        // The listener is started only on request, with e-receipts active and not bypassed, and
        // with a licence key to hash. A start failure is only logged and printing continues.
        if (options.EnsureEReceiptListener && details.eParagonActive && !receipt.BypassEParagon
            && !string.IsNullOrWhiteSpace(settings.LicenseKey))
        {
            try
            {
                _wsListener.Start(FiscalTools.GetLicenseHash(settings.LicenseKey));
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "{Prefix}|{Order}|Nie mogę uruchomić odbioru e-paragonów", prefix, receipt.OrderNumber);
            }
        }

        // toPrint is what the connector receives; the price scaling and server override below
        // apply to it, while storage above used the receipt as it was.
        var toPrint = receipt.CopyForPrinter();

        // ten protokół oczekuje kwot w groszach
        if (protocol == default)
        {
            foreach (var product in toPrint.Products)
                product.PriceBrutto *= 100m;
        }

        log.LogInformation("{Prefix}|Wystawiam: order={Order} id={Id} protokol={Proto} ip={Ip}:{Port} pozycji={N} kasjer={CashierId}/{Cashier}",
            prefix, receipt.OrderNumber, receiptId, protocol, details.IpAddress, details.IpPort,
            toPrint.Products.Count, receipt.CashierUserId, receipt.CashierName);

        // raz, przy wystawianiu — wybór trafia w paragon, a druk odbiera go z paragonu
        // (przez port i przez ustawienia kasy idą inni drukarze i każdy decydował po swojemu)
        toPrint.EparagonServerOverride = EparagonBackupRouting.ResolveForReceipt(
            settings.EparagonUseBackupServer, _eparagonServers, details, toPrint, settings.LicenseKey);

        // A non-null override means the backup server was chosen; after printing, the same
        // override makes the listener note that this order was routed through it.
        if (toPrint.EparagonServerOverride is not null)
        {
            log.LogInformation("{Prefix}|{Order}|E-paragon pójdzie przez serwer awaryjny (włączony przełącznik).",
                prefix, receipt.OrderNumber);
        }

        // The token stops the queue watcher once the print call ends, and awaiting the watcher in
        // finally makes sure it has unsubscribed before the result is built.
        using var watchQueue = new CancellationTokenSource();

        // the "drukuję..." overlay sits on screen while the call below blocks on the printer queue,
        // otherwise the cashier cannot tell idle from waiting. No progress, no extra thread, no cost.
        var watch = options.Progress is null
            ? Task.CompletedTask : WatchPrinterQueueAsync(details, receiptId, options.Progress, watchQueue.Token);

        // Read only when earlyResult stays null, which means PrintReceipt returned normally.
        PrintReceiptResponse printResponse = null!;
        ReceiptIssueResult? earlyResult = null;

        try
        {
            try
            {
                // An exception from the connector maps to Unknown rather than Failed and returns
                // before any post-print bookkeeping, so no number is assigned and no ELZAB retry
                // is scheduled.
                printResponse = await details.PrinterConnector!.PrintReceipt(toPrint).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "{Prefix}|{Order}|PrintReceipt rzucił wyjątek, identyfikator {ErrorId}",
                    prefix, receipt.OrderNumber, options.ErrorId);

                earlyResult = new ReceiptIssueResult(ReceiptIssueStatus.Unknown, receiptId, null,
                    "Nie udało się wykonać operacji drukarki. Sprawdź dziennik programu.")
                {
                    Error = ex,
                    Protocol = protocol
                };
            }
        }
        finally
        {
            watchQueue.Cancel();
            await watch.ConfigureAwait(false);
        }

        if (earlyResult is not null) return earlyResult;

        // Printed, NotPrintedRetry and Unknown map one-to-one; any other outcome becomes Failed.
        var outcome = printResponse.EffectiveOutcome;

        var status = outcome switch
        {
            PrintOutcome.Printed => ReceiptIssueStatus.Printed,
            PrintOutcome.NotPrintedRetry => ReceiptIssueStatus.NotPrintedRetry,
            PrintOutcome.Unknown => ReceiptIssueStatus.Unknown,
            _ => ReceiptIssueStatus.Failed
        };

        // A fiscal id is reported only for a Printed outcome with a non-empty printer number.
        var fiscalId = outcome == PrintOutcome.Printed && !string.IsNullOrEmpty(printResponse.ReceiptNumber)
            ? printResponse.ReceiptNumber
            : null;

        var elzabEReceiptPending = false;
        var eReceiptStatus = (string?)null;

        try
        {
            if (toPrint.EparagonServerOverride is not null)
            {
                _wsListener.NoteRoutedViaBackup(FiscalTools.GetLicenseHash(settings.LicenseKey), receipt.OrderNumber);
            }

            // The ELZAB retry service gets a settings object holding only the connection details
            // used for this print.
            var elzabOptions = new FiscalUserSettings { PrinterConnectionDetails = details };

            // CancellationToken.None keeps a cancelled caller from interrupting the scheduling
            // once the printer has already acted. The returned flag says whether an ELZAB
            // e-receipt is still awaited.
            elzabEReceiptPending = await _elzabRetry
                .ScheduleAsync(elzabOptions, toPrint, printResponse, CancellationToken.None)
                .ConfigureAwait(false);

            // While ELZAB delivery is pending, the number is not written here; later calls detect
            // that state through IsElzabDeliveryPending instead.
            if (!elzabEReceiptPending
                && outcome == PrintOutcome.Printed
                && !string.IsNullOrEmpty(printResponse.ReceiptNumber))
            {
                await _db.AssignPrinterReceiptNumber(receiptId, printResponse.ReceiptNumber).ConfigureAwait(false);
            }

            // Unknown is included alongside Printed, so the link is marked as requested even when
            // it is unclear whether the receipt was issued.
            if ((outcome == PrintOutcome.Printed || outcome == PrintOutcome.Unknown)
                && !receipt.BypassEParagon
                && _linkService.IsActive(settings))
            {
                await _linkService.MarkRequestedAsync(receiptId).ConfigureAwait(false);
                eReceiptStatus = "Pending";
            }

            // Only for a successful ELZAB print that returned e-receipt JSON; it is fed into the
            // same listener path used for incoming e-receipts, and a failure there is only logged.
            if (protocol == PrinterProtocol.ELZAB
                && printResponse.Sucess
                && !receipt.BypassEParagon
                && !string.IsNullOrEmpty(printResponse.ElzrenleNixJson))
            {
                // E-paragon ELZAB wysyła ten sam kanał, którym odbieramy jego potwierdzenie.
                try
                {
                    await _wsListener.InjectReceiptJson(
                        printResponse.ElzrenleNixJson,
                        PrinterProtocol.ELZAB).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "{Prefix}|{Order}|Nie mogę wstrzyknąć eParagonu ELZAB", prefix, receipt.OrderNumber);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in the bookkeeping above still returns the printer's status and fiscal
            // id with the exception attached, so a printed receipt is not reported as rejected.
            log.LogError(ex, "{Prefix}|{Order}|Błąd po wydruku paragonu (wynik drukarki: {Outcome}), identyfikator {ErrorId}",
                prefix, receipt.OrderNumber, outcome, options.ErrorId);

            return new ReceiptIssueResult(status, receiptId, fiscalId, printResponse.Message, outcome,
                printResponse.DailyReportRequired, eReceiptStatus)
            {
                PrinterResponse = printResponse,
                Error = ex,
                ElzabEReceiptPending = elzabEReceiptPending,
                Protocol = protocol
            };
        }

        // Printed results are not logged here; every other status leaves a warning with the
        // printer message.
        if (status != ReceiptIssueStatus.Printed)
        {
            log.LogWarning("{Prefix}|{Order}|Paragon {ReceiptId}: wynik drukarki {Outcome}. {Message}",
                prefix, receipt.OrderNumber, receiptId, outcome, printResponse.Message);
        }

        return new ReceiptIssueResult(status, receiptId, fiscalId, printResponse.Message,
            outcome, printResponse.DailyReportRequired, eReceiptStatus)
        {
            PrinterResponse = printResponse,
            ElzabEReceiptPending = elzabEReceiptPending,
            Protocol = protocol
        };
    }

    /// <summary>
    /// Polls the printer holder every 100 ms while the print call waits. WaitingForPrinter is
    /// reported once when another id holds the printer, and Printing once when the Entered event
    /// fires for this receipt id, which also ends the loop.
    /// </summary>
    private static async Task WatchPrinterQueueAsync(
        PrinterConnectionDetails details,
        string receiptId,
        System.IProgress<ReceiptIssueStage> progress,
        CancellationToken ct)
    {
        var waitingReported = false;
        var entered = 0;

        void Entered(string holder)
        {
            // Interlocked.Exchange lets only the first matching event report Printing, even if
            // events arrive on several threads.
            if (holder == receiptId && Interlocked.Exchange(ref entered, 1) == 0)
                progress.Report(ReceiptIssueStage.Printing);
        }

        // Subscribing before the loop means an entry that happens right away is still seen. The
        // finally block removes the handler on every exit path.
        PrinterAccessGate.Entered += Entered;

        try
        {
            // Volatile.Read picks up the flag set by the event handler on another thread, so the
            // loop stops after Printing has been reported.
            while (!ct.IsCancellationRequested && Volatile.Read(ref entered) == 0)
            {
                var holder = PrinterAccessGate.CurrentHolder(details);

                if (!waitingReported && holder is not null && holder != receiptId)
                {
                    progress.Report(ReceiptIssueStage.WaitingForPrinter);
                    waitingReported = true;
                }

                // Cancelling the token makes this delay throw, which the empty catch below
                // swallows as a normal end.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // purely cosmetic — never let it break a print
        }
        finally
        {
            PrinterAccessGate.Entered -= Entered;
        }
    }

    /// <summary>
    /// Nowa próba ZNANEGO paragonu — z przycisku "nie dostałem e-paragonu" lub z odbioru eParagonu,
    /// który przyszedł po czasie. Korzysta z receiptId, więc nie wystawia drugiego paragonu.
    /// </summary>
    public async Task<ReceiptIssueResult> RecheckAsync(string receiptId, CancellationToken ct)
    {
        // Always takes the gate, whatever the options, and throws for a null, empty or whitespace
        // id.
        ArgumentException.ThrowIfNullOrWhiteSpace(receiptId);

        if (!_gate.TryEnter(receiptId))
            return new ReceiptIssueResult(ReceiptIssueStatus.InProgress, receiptId, null,
                "Ten paragon jest właśnie wystawiany.");

        try
        {
            var state = await _db.GetFiscalState(receiptId).ConfigureAwait(false);

            // A receipt id missing from the database is rejected as NotFound instead of being
            // treated as unissued.
            if (state is null)
                return Rejected(receiptId, ReceiptRejectReason.NotFound,
                    "Nie ma tego paragonu w bazie programu.");

            var (fiscalId, _) = state.Value;

            // A stored fiscal id settles the case without printing: ElzabPending while ELZAB
            // delivery is still awaited, otherwise AlreadyIssued.
            if (fiscalId is not null)
            {
                // paragon wystawiony już wcześniej — decydujemy, zanim ktoś pomyśli o dodrukowaniu
                if (await _db.IsElzabDeliveryPending(receiptId, ct).ConfigureAwait(false))
                {
                    return new ReceiptIssueResult(ReceiptIssueStatus.ElzabPending, receiptId,
                        fiscalId, "Paragon jest wystawiony, e-paragon pobierze się z drukarki automatycznie.");
                }

                return new ReceiptIssueResult(ReceiptIssueStatus.AlreadyIssued, receiptId,
                    fiscalId, "Paragon jest wystawiony.");
            }

            // Uses the default logger and a fixed prefix, since a recheck has no caller options.
            var recovered = await TryRecoverFromEReceiptAsync(receiptId, _defaultLog, "Kasa").ConfigureAwait(false);
            if (recovered is not null) return recovered;

            // Falls back to Unknown when neither a stored number nor a matching e-receipt exists;
            // a recheck never prints.
            return new ReceiptIssueResult(ReceiptIssueStatus.Unknown, receiptId, null,
                "Nadal nie wiadomo, czy paragon został wystawiony — e-paragon nie dotarł. " +
                "Sprawdź w drukarce (wydruk albo e-paragon).");
        }
        finally
        {
            _gate.Exit(receiptId);
        }
    }

    /// <summary>
    /// Jeżeli w bazie jest już e-paragon z identyfikatorem tego paragonu i zgadza się on z pozycjami
    /// oraz kwotą, drukarka paragon już wystawiła — zapisujemy jego numer i NIE drukujemy ponownie.
    /// </summary>
    private async Task<ReceiptIssueResult?> TryRecoverFromEReceiptAsync(
        string receiptId, ILogger log, string prefix)
    {
        // Returns null, so the caller carries on, when the row is missing, already has a fiscal id
        // or holds no stored e-receipt response.
        var dbReceipt = await _db.GetReceiptWithProducts(receiptId).ConfigureAwait(false);

        if (dbReceipt is null || dbReceipt.FiscalId is not null
            || string.IsNullOrEmpty(dbReceipt.PrinterEreceiptResponse))
        {
            return null;
        }

        var match = EReceiptMatcher.Check(dbReceipt.PrinterEreceiptResponse, dbReceipt.Products);

        // A mismatched or unusable e-receipt never marks the receipt. An amount mismatch alone is
        // logged as an error, because the e-receipt carries this id but belongs to another sale.
        if (!match.CanMark)
        {
            if (match.Result == EReceiptMatchResult.AmountMismatch)
            {
                log.LogError("{Prefix}|{Order}|W bazie jest e-paragon z identyfikatorem tego paragonu (dokument {Number}), ale z inną kwotą ({EReceiptTotal} zł zamiast {Expected} zł) — to nie ten paragon.",
                    prefix, dbReceipt.OrderNumber, match.Number, match.EReceiptTotal, match.ExpectedTotal);
            }

            return null;
        }

        // The number from the e-receipt becomes the receipt's fiscal id, so later already-issued
        // checks and rechecks see it.
        await _db.AssignPrinterReceiptNumber(receiptId, match.Number!).ConfigureAwait(false);

        log.LogWarning("{Prefix}|{Order}|Drukarka wystawiła już ten paragon (e-paragon, dokument {Number}) — zapisuję numer, nie drukuję ponownie.",
            prefix, dbReceipt.OrderNumber, match.Number);

        return new ReceiptIssueResult(ReceiptIssueStatus.AlreadyIssued, receiptId,
            match.Number,
            "Drukarka wystawiła już ten paragon (potwierdza to e-paragon) — nie drukuję go ponownie.");
    }

    /// <summary>
    /// Builds the common refusal: Rejected status, no fiscal id, with the reason and an optional
    /// exception attached for the caller.
    /// </summary>
    private static ReceiptIssueResult Rejected(string receiptId, ReceiptRejectReason reason, string message, Exception? ex = null)
        => new(ReceiptIssueStatus.Rejected, receiptId, null, message)
        {
            RejectReason = reason,
            Error = ex
        };
}
