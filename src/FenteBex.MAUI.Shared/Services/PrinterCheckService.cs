/*
 * Diagnoses a fiscal printer setup and applies repairs on request. RunAsync starts a server clock
 * check without awaiting it, counts stale ELZAB retry receipts, lists network adapters and reads
 * the printer's diagnostics, probing serial ports or ping only when the printer did not answer.
 * The clock result is awaited last, then BuildContext and PrinterCheckEvaluator turn everything
 * into findings that Finish logs and renders as plain text. A busy printer cuts this short into a
 * single warning. RunConnectionTestAsync and FixAsync each attach a connector to the settings'
 * connection details and issue one printer command.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers;
using FenteBex.Printers.Diagnostics;
using FenteBex.Printers.Models;
using FenteBex.Printers.Printers;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Runs the end-to-end printer check ("Sprawdź drukarkę") and the small connection test, and
/// applies one fix on demand.
/// </summary>
[LogSource("Sprawdź drukarkę")]
public sealed class PrinterCheckService
{
    /// <summary>Named HTTP client used for the clock check.</summary>
    public const string HttpClientName = "PrinterCheck";

    /// <summary>
    /// Falls back to a default-constructed options object when none is injected, so timeouts and
    /// the clock-check URL are always read from a non-null instance.
    /// </summary>
    private readonly PrinterCheckOptions _options;
    private readonly FiscalLicenseMode _licenseMode;
    private readonly EparagonServerOptions _servers;
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IHostNetworkProbe _probe;
    private readonly TimeProvider _time;
    private readonly ILogger<PrinterCheckService> _log;
    private readonly ILogger<PrinterConnector> _printerLogger;
    /// <summary>
    /// Optional; when absent, the context reports no program-side e-receipt link state (null
    /// connected flag, last-connected time and last error).
    /// </summary>
    private readonly ReceiptWebSocketListener? _listener;

    public PrinterCheckService(
        FiscalLicenseMode licenseMode,
        EparagonServerOptions servers,
        IDbContextFactory<ApplicationDbContext> dbFactory,
        IHttpClientFactory httpFactory,
        IHostNetworkProbe probe,
        TimeProvider time,
        ILogger<PrinterCheckService> log,
        ILogger<PrinterConnector> printerLogger,
        PrinterCheckOptions? options = null,
        ReceiptWebSocketListener? listener = null)
    {
        _licenseMode = licenseMode;
        _servers = servers;
        _dbFactory = dbFactory;
        _httpFactory = httpFactory;
        _probe = probe;
        _time = time;
        _log = log;
        _printerLogger = printerLogger;
        _listener = listener;
        _options = options ?? new PrinterCheckOptions();
    }

    /// <summary>Runs the full check against the given settings; every finding is a line in the result.</summary>
    public async Task<PrinterCheckRun> RunAsync(FiscalUserSettings settings, IProgress<string>? progress, CancellationToken ct)
    {
        // One token bounds the whole run: the caller's token plus the configured overall timeout,
        // and every awaited step below uses it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_options.Timeout);
        var token = cts.Token;

        // The monotonic timestamp measures elapsed time for Finish, while the wall-clock time is
        // what the report shows as the moment the check ran.
        var started = _time.GetTimestamp();
        var at = _time.GetLocalNow();
        var pcd = settings.PrinterConnectionDetails;

        progress?.Report("Sprawdzam zegar komputera i ustawienia programu…");
        // Started but not awaited, so the HTTP round trip overlaps the database count and the
        // printer read; it is awaited on both exit paths below.
        var clockTask = PcClockSkewAsync(token);
        var pending = await PendingElzabJwsAsync(pcd, token).ConfigureAwait(false);

        // Adapter listing cannot fail the run, because SafeAdapters turns any error into an empty
        // list.
        var host = new HostNetworkInfo { Adapters = [.. SafeAdapters()] };

        progress?.Report("Pytam drukarkę o jej stan…");
        // The connector is attached, with the printer logger, before PrinterConnector is read; the
        // other two entry points do the same.
        pcd.SetPrinterConnector(_printerLogger);
        PrinterDiagnosticsSnapshot snap;
        try
        {
            snap = await pcd.PrinterConnector.ReadDiagnostics(token).ConfigureAwait(false);
        }
        catch (PrinterBusyException)
        {
            // The clock task is still awaited here so the busy result carries the clock skew like
            // a normal run.
            var skewBusy = await clockTask.ConfigureAwait(false);
            var ctxBusy = BuildContext(settings, pending, skewBusy);
            var busy = new CheckResult("K00", "Połączenie", "Drukarka zajęta",
                CheckSeverity.Warning, "Drukarka jest zajęta (trwa wystawianie paragonu albo raport). Spróbuj za chwilę.");
            // With no reply there are no reads; the snapshot only records which protocol and
            // connection were attempted so the report can show them.
            var snapBusy = new PrinterDiagnosticsSnapshot
            {
                Protocol = pcd.PrinterProtocol,
                Connection = pcd.ConnectionType
            };
            return Finish([busy], snapBusy, ctxBusy, at, started);
        }

        if (!snap.Responded)
        {
            // Only a dead link explains a channel check: ports are listed and opened only now.
            progress?.Report("Drukarka nie odpowiada — sprawdzam, co widzi komputer…");
            if (pcd.ConnectionType == ConnectionType.SerialPort)
            {
                // Trimmed so stray spaces in settings don't stop the case-insensitive match, e.g.
                // "com3 " matches a listed "COM3"; the port is opened only if the system lists it.
                var serialPort = (pcd.SerialPort ?? "").Trim();
                host.ComPorts = _probe.GetSerialPorts();
                if (host.ComPorts.Contains(serialPort, StringComparer.OrdinalIgnoreCase))
                {
                    host.ComOpenError = _probe.TryOpenSerialPort(serialPort);
                }
            }
            else
            {
                // Network connections get a one-second ping instead; ComPorts is not filled for
                // network links and PingOk is not filled for serial ones.
                host.PingOk = await _probe.PingAsync(pcd.IpAddress, TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
            }
        }

        var skew = await clockTask.ConfigureAwait(false);
        var ctx = BuildContext(settings, pending, skew);
        // Evaluation is stamped with a fresh local time taken after all probing, not with the
        // start time held in at.
        var results = PrinterCheckEvaluator.Evaluate(snap, host, ctx, _time.GetLocalNow());
        return Finish(results, snap, ctx, at, started);
    }

    /// <summary>Small connection test: asks the printer to test its link to the e-receipt server.</summary>
    public async Task<CheckResult> RunConnectionTestAsync(FiscalUserSettings settings)
    {
        var pcd = settings.PrinterConnectionDetails;
        pcd.SetPrinterConnector(_printerLogger);
        try
        {
            var result = await pcd.PrinterConnector.TestEparagonConnection().ConfigureAwait(false);
            var evaluated = PrinterCheckEvaluator.EvaluateConnectionTest(result);
            LogResult(evaluated);
            return evaluated;
        }
        catch (PrinterBusyException)
        {
            // Busy is reported as a warning, not an error, and keeps the K16 id and titles of the
            // normal test result.
            return new CheckResult("K16", "E-paragony", "Połączenie drukarki z serwerem e-paragonów",
                CheckSeverity.Warning, "Drukarka jest zajęta (trwa wystawianie paragonu albo raport). Spróbuj za chwilę.");
        }
        catch (Exception ex)
        {
            // Any other failure becomes an error result with the exception message in Details
            // instead of propagating to the caller.
            _log.LogWarning(ex, "Sprawdź drukarkę: test łącza e-paragonu nie powiódł się: {Message}", ex.Message);
            return new CheckResult("K16", "E-paragony", "Połączenie drukarki z serwerem e-paragonów",
                CheckSeverity.Error, "Nie udało się wykonać testu połączenia drukarki z serwerem e-paragonów.",
                Hint: "Sprawdź połączenie z drukarką i spróbuj ponownie.", Details: ex.Message);
        }
    }

    /// <summary>Applies one named fix through the printer connector.</summary>
    public async Task<string> FixAsync(string action, FiscalUserSettings settings)
    {
        var pcd = settings.PrinterConnectionDetails;
        pcd.SetPrinterConnector(_printerLogger);
        _log.LogInformation("Sprawdź drukarkę: naprawa {Action} ({Protocol})", action, pcd.PrinterProtocol);
        // Cases match top to bottom, so the guarded send-settings case must stay above the plain
        // one: in paper-only mode send-settings only sets the encoding, otherwise it also sends
        // the e-receipt server settings. Unknown action names throw.
        switch (action)
        {
            case "cancel-transaction":
                await pcd.PrinterConnector.CancelTransaction().ConfigureAwait(false);
                return "Transakcja została anulowana.";
            case "send-settings" when _licenseMode.IsPaperOnly:
                await pcd.PrinterConnector.SetEncoding().ConfigureAwait(false);
                return "Kodowanie polskich znaków zostało ustawione.";
            case "set-encoding":
                await pcd.PrinterConnector.SetEncoding().ConfigureAwait(false);
                return "Kodowanie polskich znaków zostało ustawione.";
            case "send-settings":
                // The base URL handed to the printer is chosen by EparagonBackupRouting from the
                // settings and the configured servers.
                await PrinterSetupHelper.SendSettingsAndEncodingAsync(
                    settings, _printerLogger, EparagonBackupRouting.ResolvePrinterDefaultBaseUrl(settings, _servers)).ConfigureAwait(false);
                return "Ustawienia e-paragonu i kodowanie zostały wysłane do drukarki.";
            default:
                throw new InvalidOperationException("Nieznana naprawa: " + action);
        }
    }

    private PrinterCheckRun Finish(
        IReadOnlyList<CheckResult> results,
        PrinterDiagnosticsSnapshot snap,
        PrinterCheckContext ctx,
        DateTimeOffset at,
        long started)
    {
        // The cast truncates, e.g. 1234.9 ms is reported as 1234.
        var elapsedMs = (long)_time.GetElapsedTime(started).TotalMilliseconds;
        // Null when the assembly carries no version; the report receives it as is.
        var version = typeof(PrinterCheckService).Assembly.GetName().Version?.ToString();
        var plain = PrinterCheckReport.ToPlainText(results, snap, ctx, at, version, InstanceInfo.Name, elapsedMs);

        var errors = results.Count(x => x.Severity == CheckSeverity.Error);
        var warnings = results.Count(x => x.Severity == CheckSeverity.Warning);
        // The logged target is the serial port name for serial links and ip:port otherwise.
        _log.LogInformation("Sprawdź drukarkę: {Protocol} {Connection} — {Errors} błędów, {Warnings} ostrzeżeń, {ElapsedMs} ms",
            ctx.Protocol, ctx.Connection == ConnectionType.SerialPort ? ctx.SerialPort : $"{ctx.IpAddress}:{ctx.IpPort}", errors, warnings, elapsedMs);
        // LogResult writes only errors and warnings, at warning level; other severities are
        // dropped from the log.
        foreach (var x in results)
        {
            LogResult(x);
        }
        foreach (var read in snap.Reads)
        {
            // Each raw printer read is logged at debug level, with its response passed through
            // MaskUrl first.
            _log.LogDebug("Sprawdź drukarkę odczyt {Command}: {Response} {Error} ({Ms} ms)",
                read.Command, PrinterCheckEvaluator.MaskUrl(read.Response), read.Error, read.Ms);
        }
        return new PrinterCheckRun(results, snap, ctx, at, elapsedMs, plain);
    }

    private void LogResult(CheckResult x)
    {
        if (x.Severity is CheckSeverity.Error or CheckSeverity.Warning)
        {
            _log.LogWarning("Sprawdź drukarkę {CheckId}: {Message}", x.Id, x.Message);
        }
    }

    private PrinterCheckContext BuildContext(FiscalUserSettings settings, int? pendingElzab, TimeSpan? clockSkew)
    {
        var pcd = settings.PrinterConnectionDetails;
        var paperOnly = _licenseMode.IsPaperOnly;
        // Whitespace-only keys count as unlicensed, so no server addresses are computed and
        // expected and alternative both stay null.
        var licensed = !string.IsNullOrWhiteSpace(settings.LicenseKey);

        string? expected = null;
        string? alternative = null;
        if (licensed)
        {
            expected = EparagonBackupRouting.ResolvePrinterDefaultServer(settings, _servers);
            var hash = FiscalTools.GetLicenseHash(settings.LicenseKey);
            var main = EparagonServers.PrinterUrl(_servers.MainBaseUrl, hash);
            var backup = _servers.BackupBaseUrl is null ? null : EparagonServers.PrinterUrl(_servers.BackupBaseUrl, hash);
            // The alternative is whichever of main and backup is not expected: if expected equals
            // the main URL (case-insensitive) it is the backup URL, or null when no backup base is
            // configured; any other expected value yields the main URL.
            alternative = string.Equals(expected, main, StringComparison.OrdinalIgnoreCase) ? backup : main;
        }

        // Paper-only mode forces e-receipts off whatever the printer's own setting says.
        var eparagonActive = pcd.eParagonActive && !paperOnly;
        // Link state is read only when a listener exists and e-receipts are active; otherwise the
        // three link fields below are null.
        var link = _listener is null || !eparagonActive ? null : _listener.MainLink;
        // Program connection is null without a link, true when backup listening is switched on and
        // the backup is connected, and otherwise the main link's Receiving flag.
        return new PrinterCheckContext
        {
            Protocol = pcd.PrinterProtocol,
            Connection = pcd.ConnectionType,
            IpAddress = pcd.IpAddress ?? "",
            IpPort = pcd.IpPort,
            SerialPort = pcd.SerialPort ?? "",
            SerialSpeed = pcd.SerialPortSpeed,
            PaperOnly = paperOnly,
            LicenseKeyPresent = licensed,
            EparagonActiveInProgram = eparagonActive,
            ExpectedEparagonServer = expected,
            AlternativeEparagonServer = alternative,
            BackupServerSwitchOn = EparagonBackupRouting.ShouldListenOnBackup(settings, _servers),
            ProgramConnectedToEparagonServer = link is null ? null : (EparagonBackupRouting.ShouldListenOnBackup(settings, _servers) && _listener!.IsBackupConnected ? true : link.Receiving),
            EparagonServerLastConnected = link?.LastConnectedUtc,
            EparagonServerLastError = link?.LastFailure,
            PendingElzabJwsCount = pendingElzab,
            PcClockSkewVsServer = clockSkew
        };
    }

    /// <summary>Lists the network adapters; a failure gives an empty list.</summary>
    private IReadOnlyList<HostAdapter> SafeAdapters()
    {
        try
        {
            return _probe.GetAdapters();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Sprawdź drukarkę: brak listy kart sieciowych");
            return [];
        }
    }

    /// <summary>Counts ELZAB receipts that have been waiting for a retry for more than ten minutes.</summary>
    private async Task<int?> PendingElzabJwsAsync(PrinterConnectionDetails pcd, CancellationToken ct)
    {
        // The count only applies to ELZAB; other protocols get null rather than zero.
        if (pcd.PrinterProtocol != PrinterProtocol.ELZAB)
        {
            return null;
        }

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // Cutoff example: at 12:00 UTC before is 11:50, so a receipt first pending at 11:45
            // counts and one at 11:55 does not; receipts with no next retry or already expired are
            // excluded.
            var before = _time.GetUtcNow().UtcDateTime - TimeSpan.FromMinutes(10);
            return await db.Receipts.AsNoTracking().CountAsync(r =>
                r.ElzabNextRetryAt != null &&
                r.ElzabExpiredAt == null &&
                r.ElzabFirstPendingAt != null &&
                r.ElzabFirstPendingAt <= before, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the run; any other database failure turns into null so
            // the check continues without the count.
            _log.LogDebug(ex, "Sprawdź drukarkę: nie odczytałem kolejki e-paragonów ELZAB");
            return null;
        }
    }

    /// <summary>How far from the server clock the computer clock is. Null when the server cannot be asked.</summary>
    private async Task<TimeSpan?> PcClockSkewAsync(CancellationToken ct)
    {
        // No configured URL disables the clock check.
        if (string.IsNullOrWhiteSpace(_options.ClockCheckUrl))
        {
            return null;
        }
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A separate timeout for this request alone; when it fires, ct itself is not
            // cancelled, so the catch returns null instead of rethrowing.
            cts.CancelAfter(_options.ClockCheckTimeout);
            var http = _httpFactory.CreateClient(HttpClientName);
            // HEAD fetches only headers, and ResponseHeadersRead returns as soon as they arrive;
            // only the Date header is used.
            using var request = new HttpRequestMessage(HttpMethod.Head, _options.ClockCheckUrl);
            var sent = _time.GetUtcNow();
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            var returned = _time.GetUtcNow();
            if (response.Headers.Date is not { } serverNow)
            {
                return null;
            }
            // The server is assumed to stamp Date halfway through the round trip. Example: sent
            // 10:00:00.000, returned 10:00:00.400, estimated 10:00:00.200; with Date 10:00:00 the
            // result is +0.2 s, positive meaning the computer clock is ahead. Date has
            // whole-second resolution, so the result is only that precise.
            var estimatedServerNow = sent + (returned - sent) / 2;
            return estimatedServerNow - serverNow;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // The token passed in carries the caller's cancellation and the run's overall timeout,
            // and those propagate; this request's own timeout or an HTTP failure gives null.
            if (ct.IsCancellationRequested)
            {
                throw;
            }
            _log.LogDebug("Sprawdź drukarkę: serwer nie odpowiedział na sprawdzenie zegara ({Message})", ex.Message);
            return null;
        }
    }
}
