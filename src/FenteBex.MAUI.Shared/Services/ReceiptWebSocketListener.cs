/*
 * Listens over WebSockets for e-receipt messages on a main channel and an optional backup channel,
 * each driven by its own ListenLoop task that reconnects after a delay. Each complete text message
 * is parsed by printer protocol, which is detected from the JSON shape. HandleReceipt then stores
 * it, builds the PDFs and routes it to email, link creation or an order API, and an "OK"
 * acknowledgement follows whether or not handling succeeded. The backup channel runs only while
 * something still needs it. With a backup URL configured, deliveries are serialized and
 * deduplicated, since one receipt can arrive on both channels. Start must run before the main
 * channel listens.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers.Models;
using CalmeZa.Shared.Eparagon.EParagonResponses;
using FenteBex.Printers;
using FenteBex.MAUI.Shared.Services.Pdf;
using FenteBex.MAUI.Shared.Services.Apilo;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using MidaDex;
using FenteBex.MAUI.Shared.Services.Pos.Oms;
using System.Security.Cryptography;
using FenteBex.Printers.Elzab;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Nasłuch e-paragonów przez WebSocket. Tor główny łączy się z serwerem eParagonów,
/// tor zapasowy — z serwerem awaryjnym, tylko gdy coś na nim czeka. Odebrany e-paragon
/// jest zapisywany, zamieniany na PDF, przekazywany do OMS lub mailem do kupującego
/// i potwierdzany do serwera (ACK).
/// </summary>
[LogSource("eParagony (WebSocket)")]
public class ReceiptWebSocketListener : IDisposable, IEReceiptLinkDeferredMail, IEReceiptPdfSource
{
    private readonly ILogger<ReceiptWebSocketListener> _log;
    private readonly ApiServiceFactory _apiServiceFactory;
    private readonly FiscalSettingsResolver _fiscalSettingsResolver;
    private readonly DatabaseTools _databaseTools;
    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;
    private readonly EmailSenderService _emailSender;
    private readonly PersonalizationService _personalization;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly BaselinkerReceiptFileUploader _receiptUploader;
    /// <summary>
    /// Receipt id to fiscal number entries. An entry is taken after a BaseLinker upload and added
    /// back if marking the receipt as printed fails.
    /// </summary>
    private readonly PendingOmsReceiptMarks _pendingOmsMarks;
    private readonly EReceiptHealer _healer;
    private readonly ErpApiFactory _erpApiFactory;
    private readonly EReceiptLinkService _linkService;
    private readonly EReceiptLinkMailQueue _linkMailQueue;
    private readonly EReceiptLinkOmsWriter _linkOmsWriter;
    /// <summary>
    /// Remembers delivery keys that HandleReceipt has finished, so a receipt arriving on the second
    /// channel is skipped. A key is recorded only after handling returns without throwing.
    /// </summary>
    private readonly EparagonDeliveryDeduplicator _delivered;
    /// <summary>
    /// Backup timing, the idle watcher and the connection diagnostics read this provider. The main
    /// channel's retry wait uses the plain Task.Delay overload without it.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// Minutes between main-channel retries, also shown in the retry log message. It also caps the
    /// exponent in RetryDelay, so this number affects the backup backoff as well.
    /// </summary>
    private const int MainRetryMinutes = 10;
    /// <summary>
    /// True from StartBackupLocked until ContinueBackupLoop decides to stop. Every read and write
    /// happens under _lock.
    /// </summary>
    private bool _backupLoopActive;
    /// <summary>
    /// While true, BackupNeededLocked reports the backup channel as needed whatever is pending.
    /// </summary>
    private bool _backupMode;
    /// <summary>
    /// Covers the whole check, handle and mark sequence. Without it, two channels delivering the
    /// same receipt at once could both pass WasProcessed before either marks it.
    /// </summary>
    private readonly SemaphoreSlim _deliveryLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards _backupMode, _backupLoopActive, _pendingViaBackup, _lastRoutedViaBackup and the start
    /// fields of both channels.
    /// </summary>
    private readonly object _lock = new object();
    private readonly Channel _main = new Channel(false);
    private readonly Channel _backup = new Channel(true);
    /// <summary>
    /// Order id to the time it was routed via backup. An entry leaves on delivery (NoteDelivered)
    /// or after BackupPendingMaxAge (BackupNeededLocked). Keys are compared ordinally.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _pendingViaBackup = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    /// <summary>
    /// MinValue makes now minus this value far larger than BackupLinger, so no linger window is
    /// open until something routes via backup.
    /// </summary>
    private DateTimeOffset _lastRoutedViaBackup = DateTimeOffset.MinValue;

    /// <summary>
    /// Mutable state of one channel. Ws, Cts, ListenTask and Hash are replaced on each start or
    /// round. Connection times and failure text are written under Sync, so MainLink reads them as
    /// one consistent set.
    /// </summary>
    private sealed class Channel
    {
        public Channel(bool isBackup)
        {
            IsBackup = isBackup;
            // MinValue makes the restart-interval check in StartBackupLocked treat the first start
            // as long ago.
            LastStartUtc = DateTime.MinValue;
            Sync = new object();
        }

        public bool IsBackup { get; }
        public string ServerUrl;
        public ClientWebSocket Ws;
        public CancellationTokenSource Cts;
        public Task ListenTask;
        /// <summary>
        /// Volatile because IsConnected and IsBackupConnected read it from other threads without
        /// taking a lock.
        /// </summary>
        public volatile bool IsConnected;
        public string Hash;
        public DateTime LastStartUtc;
        /// <summary>
        /// Counts consecutive failed backup rounds. It is reset to 0 on every successful connect
        /// and is incremented only in LogBackupConnectionProblem, so it stays 0 on the main
        /// channel.
        /// </summary>
        public int Failures;
        public readonly object Sync;
        public DateTimeOffset? LastConnectedUtc;
        public DateTimeOffset? LastDisconnectedUtc;
        public DateTimeOffset? LastFailureUtc;
        public string LastFailure;
    }

    /// <summary>
    /// Diagnostyka połączenia z serwerem eParagonów.
    /// </summary>
    /// <param name="Receiving">
    /// <c>true</c> gdy połączone teraz lub rozłączone niedawno; <c>false</c> gdy ostatnia próba
    /// połączenia się nie udała albo rozłączenie trwa zbyt długo; <c>null</c> gdy brak danych.
    /// </param>
    /// <param name="LastConnectedUtc">Kiedy ostatnio połączono z serwerem eParagonów.</param>
    /// <param name="LastFailure">Opis ostatniej nieudanej próby połączenia (gdy <paramref name="Receiving"/> = false).</param>
    public sealed record EparagonServerLink(bool? Receiving, DateTimeOffset? LastConnectedUtc, string LastFailure);

    public ReceiptWebSocketListener(ILogger<ReceiptWebSocketListener> log, ApiServiceFactory apiServiceFactory,
        FiscalSettingsResolver fiscalSettingsResolver,
        DatabaseTools databaseTools, IDbContextFactory<ApplicationDbContext> dbContextFactory,
        EmailSenderService emailSender, PersonalizationService personalization,
        IHttpClientFactory httpClientFactory, BaselinkerReceiptFileUploader receiptUploader,
        PendingOmsReceiptMarks pendingOmsMarks, EReceiptHealer healer, ErpApiFactory erpApiFactory,
        EReceiptLinkService linkService, EReceiptLinkMailQueue linkMailQueue,
        EReceiptLinkOmsWriter linkOmsWriter, EparagonServerOptions eparagonServers,
        TimeProvider time)
    {
        // Without BackupBaseUrl the backup URL stays null. That disables every backup path:
        // SetBackupServerMode and NoteRoutedViaBackup return early, and HandleDeliveredReceipt
        // skips deduplication.
        _backup.ServerUrl = eparagonServers.BackupBaseUrl is { } backupServerBaseUrl
            ? EparagonServers.WebSocketUrl(backupServerBaseUrl)
            : null;
        // Only logs the configuration key. Whether a backup URL exists is decided by the
        // assignment above.
        if (eparagonServers.ConfiguredValueInvalid)
            log.LogWarning("Adres serwera awaryjnego e-paragonów w appsettings.json ({Key}) jest niepoprawny — serwer awaryjny niedostępny.",
                "EparagonServers:BackupBaseUrl");
        _mainBaseUrl = eparagonServers.MainBaseUrl;
        // The deduplicator shares the injected time provider.
        _delivered = new EparagonDeliveryDeduplicator(time);
        _time = time;
        _linkService = linkService;
        _linkMailQueue = linkMailQueue;
        _linkOmsWriter = linkOmsWriter;
        _healer = healer;
        _erpApiFactory = erpApiFactory;
        _receiptUploader = receiptUploader;
        _pendingOmsMarks = pendingOmsMarks;
        _log = log;
        _apiServiceFactory = apiServiceFactory;
        _fiscalSettingsResolver = fiscalSettingsResolver;
        _databaseTools = databaseTools;
        _dbContextFactory = dbContextFactory;
        _emailSender = emailSender;
        _personalization = personalization;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>Adres serwera e-paragonów (klucz EparagonServers:MainBaseUrl).</summary>
    private readonly string _mainBaseUrl;

    /// <summary>Testy: stały adres serwera zamiast adresu domyślnego.</summary>
    internal string MainWebSocketUrlForTests { get; set; }

    /// <summary>Testy: hash z ostatniego startu toru głównego.</summary>
    internal string MainHashForTests { get { lock (_lock) return _main.Hash; } }

    /// <summary>
    /// Both events fire only for the main channel, through SafeInvoke, on the listening task's
    /// thread.
    /// </summary>
    public event Action Connected;
    public event Action Disconnected;

    /// <summary>
    /// Reflects the main channel only. The backup channel has IsBackupConnected.
    /// </summary>
    public bool IsConnected => _main.IsConnected;

    /// <summary>
    /// Diagnostyka toru głównego.
    /// </summary>
    public EparagonServerLink MainLink
    {
        get
        {
            var ch = _main;
            lock (ch.Sync)
            {
                // Chooses true when connected. It chooses false when the last failure is newer
                // than the last connect; a missing connect time counts as MinValue, so any failure
                // before a first connect counts. Otherwise a known disconnect is true for up to 10
                // + 5 = 15 minutes: 12 minutes gives true, 16 gives false. With no failure and no
                // disconnect the result is null. A null LastFailureUtc makes the lifted comparison
                // false.
                bool? receiving = ch.IsConnected ? true :
                    ch.LastFailureUtc > (ch.LastConnectedUtc ?? DateTimeOffset.MinValue) ? false :
                    ch.LastDisconnectedUtc is { } lostAt ? _time.GetUtcNow() - lostAt <= TimeSpan.FromMinutes(MainRetryMinutes) + ReceivingGrace : null;
                // The failure text is attached only when the result is false, including the case
                // of an old disconnect.
                return new EparagonServerLink(receiving, ch.LastConnectedUtc, receiving == false ? ch.LastFailure : null);
            }
        }
    }

    /// <summary>
    /// Set and cleared by the backup ListenLoop, and read without a lock.
    /// </summary>
    public bool IsBackupConnected => _backup.IsConnected;

    /// <summary>Ile e-paragonów czeka na odbiór z serwera zapasowego (diagnostyka/testy).</summary>
    internal int PendingViaBackupCount { get { lock (_lock) return _pendingViaBackup.Count; } }

    /// <summary>Tor zapasowy ma uruchomioną pętlę nasłuchu (nie tylko zapisany adres).</summary>
    internal bool IsBackupLoopActive { get { lock (_lock) return _backupLoopActive; } }

    /// <summary>
    /// Tryb wysyłki przez serwer awaryjny: <c>true</c> = klient słucha również serwera zapasowego;
    /// <c>false</c> = powrót na serwer główny, a tor zapasowy zostaje jeszcze przez <see cref="BackupLinger"/>.
    /// </summary>
    public void SetBackupServerMode(bool enabled, string hash)
    {
        // With no backup server there is nothing to switch, and nothing is logged.
        if (_backup.ServerUrl == null)
            return;
        var changed = false;
        lock (_lock)
        {
            // Computed before the branches. Enabling with an empty hash never turns the mode on:
            // if it was already on, it falls into the disabling branch while changed stays false,
            // so no log line follows.
            changed = _backupMode != enabled;
            if (enabled && !string.IsNullOrEmpty(hash))
            {
                _backupMode = true;
                // Restarts only when the loop is stopped or the hash differs. StartBackupLocked
                // also leaves a live connection with the same hash alone.
                if (!_backupLoopActive || _backup.Hash != hash)
                    StartBackupLocked(hash);
            }
            else if (_backupMode)
            {
                _backupMode = false;
                // Disabling cancels nothing. Stamping the routing time keeps BackupNeededLocked
                // true for BackupLinger, or longer while orders are still pending.
                _lastRoutedViaBackup = _time.GetUtcNow(); // pętla zejdzie sama po BackupLinger
            }
            else
                changed = false;
        }
        // Logging happens outside the lock, and only on an actual mode change.
        if (!changed)
            return;
        if (enabled)
            _log.LogInformation("Włączono wysyłkę e-paragonów przez serwer awaryjny — łączę się z serwerem awaryjnym eParagonów");
        else
            _log.LogInformation("Wyłączono wysyłkę e-paragonów przez serwer awaryjny — połączenie z nim zostaje jeszcze {Min} min",
                (int)BackupLinger.TotalMinutes);
    }

    // ==================== Logika połączenia ====================

    /// <summary>
    /// Rozpoczyna nasłuch toru głównego. Gdy hash się nie zmienił i połączenie żyje — nic nie robi
    /// (chyba że <paramref name="force"/>).
    /// </summary>
    public void Start(string hash, bool force = false)
    {
        CancellationToken token;
        lock (_lock)
        {
            // The URL is resolved on the first Start only. The test override then replaces it.
            if (_main.ServerUrl == null)
            {
                _main.ServerUrl = EparagonServers.WebSocketUrl(_mainBaseUrl);
                if (MainWebSocketUrlForTests != null)
                    _main.ServerUrl = MainWebSocketUrlForTests;
            }
            // A loop that is currently reconnecting (not connected) with the same hash is still
            // restarted, which cuts its retry wait short.
            if (!force && _main.IsConnected && _main.Hash == hash)
                return; // to samo połączenie — nie zrywaj
            // Cancelling the previous source stops the old loop at its next cancellation check.
            // The new loop then disposes and replaces ch.Ws at the start of its first round.
            _main.Cts?.Cancel();
            _main.Cts = new CancellationTokenSource();
            _main.Hash = hash;
            // Only the backup restart check reads LastStartUtc, so this value is informational for
            // the main channel.
            _main.LastStartUtc = DateTime.UtcNow;
            token = _main.Cts.Token;
            // The lambda captures the local token rather than _main.Cts, so a later replacement of
            // Cts does not reach into this loop.
            _main.ListenTask = Task.Run(() => ListenLoop(_main, token));
        }
    }

    /// <summary>
    /// Zapamiętuje, że e-paragon zamówienia pójdzie przez serwer zapasowy, i uruchamia tor zapasowy.
    /// </summary>
    /// <param name="hash">Hash klienta, z którym łączy się tor zapasowy.</param>
    /// <param name="orderId">Numer zamówienia, na którego e-paragon czekamy.</param>
    public void NoteRoutedViaBackup(string hash, string orderId)
    {
        // Without a backup server or a hash, nothing is recorded and nothing is logged.
        if (_backup.ServerUrl == null || string.IsNullOrEmpty(hash))
            return;
        lock (_lock)
        {
            var now = _time.GetUtcNow();
            _lastRoutedViaBackup = now;
            // An empty order id still refreshes the linger window and starts the loop, but adds no
            // pending entry.
            if (!string.IsNullOrEmpty(orderId))
                _pendingViaBackup[orderId] = now;
            // StartBackupLocked may skip this if a live or freshly started loop already uses the
            // same hash.
            StartBackupLocked(hash);
        }
        _log.LogInformation("E-paragon zamówienia {OrderId} pójdzie przez serwer zapasowy — odbiorę go stamtąd", orderId);
    }

    /// <summary>Musi być wołane pod <c>_lock</c>. Start albo zmiana hashu pętli zapasowej.</summary>
    private void StartBackupLocked(string hash)
    {
        // Example: same hash and not connected, started 10 s ago, gives 10 < 30 and the loop is
        // kept. Started 40 s ago, it is restarted, which interrupts the round's retry wait.
        if (_backupLoopActive && _backup.Hash == hash &&
            (_backup.IsConnected || _time.GetUtcNow().UtcDateTime - _backup.LastStartUtc < BackupMinRestartInterval))
            return; // to samo jeszcze żywe połączenie / świeżo ruszona pętla — nie zrywaj
        _backup.Cts?.Cancel();
        _backup.Cts = new CancellationTokenSource();
        _backup.Hash = hash;
        // Uses the injected clock, so the interval check above compares times from the same
        // source.
        _backup.LastStartUtc = _time.GetUtcNow().UtcDateTime;
        // Set together with the new token under _lock. A stopping loop therefore cannot clear the
        // flag of the loop that replaced it.
        _backupLoopActive = true;
        var token = _backup.Cts.Token;
        _backup.ListenTask = Task.Run(() => ListenLoop(_backup, token));
    }

    /// <summary>
    /// Musi być wołane pod <c>_lock</c>. Czy tor zapasowy jest jeszcze potrzebny: tryb awaryjny,
    /// oczekujące e-paragony (starsze niż <see cref="BackupPendingMaxAge"/> są porzucane)
    /// lub przekierowanie sprzed mniej niż <see cref="BackupLinger"/>.
    /// </summary>
    private bool BackupNeededLocked()
    {
        var now = _time.GetUtcNow();
        // Snapshots expired entries with ToList before removing them, because the dictionary
        // cannot change while it is being enumerated.
        if (_pendingViaBackup.Count > 0)
            foreach (var (orderId, sentAt) in _pendingViaBackup.Where(p => now - p.Value >= BackupPendingMaxAge).ToList())
            {
                _pendingViaBackup.Remove(orderId);
                _log.LogWarning("E-paragon zamówienia {OrderId} nie dotarł z serwera zapasowego w ciągu doby (wysłany {SentAt:u}) — przestaję na niego czekać",
                    orderId, sentAt);
            }
        // Example: mode off and nothing pending, routed 7 minutes ago, gives 7 < 10 and true.
        // Routed 11 minutes ago gives false.
        return _backupMode || _pendingViaBackup.Count > 0 || now - _lastRoutedViaBackup < BackupLinger;
    }

    /// <summary>Wołane przez tor zapasowy przed każdą rundą: czy kontynuować pętlę.</summary>
    private bool ContinueBackupLoop(CancellationToken token)
    {
        lock (_lock)
        {
            // A cancelled token means Start or StartBackupLocked replaced this loop, so
            // _backupLoopActive is left alone; it already describes the new loop.
            if (token.IsCancellationRequested)
                return false;
            if (BackupNeededLocked())
                return true;
            // Cleared under the same lock as the check. A NoteRoutedViaBackup that comes right
            // after sees an inactive loop and starts a new one.
            _backupLoopActive = false;
        }
        _log.LogInformation("Rozłączam się z serwerem zapasowym eParagonów — nic już na nim nie czeka");
        return false;
    }

    /// <summary>Przerywa połączenie z serwerem zapasowym, gdy tor przestaje być potrzebny.</summary>
    private async Task WatchBackupIdleAsync(CancellationTokenSource connectionCts)
    {
        try
        {
            bool needed;
            do
            {
                // Polls every BackupIdleCheck on the injected clock. The delay also ends with
                // cancellation when the round's linked token is cancelled.
                await Task.Delay(BackupIdleCheck, _time, connectionCts.Token);
                lock (_lock)
                    needed = BackupNeededLocked();
            }
            while (needed);
            // Cancelling the round's token makes ReceiveAsync throw. The loop then takes the
            // standby branch and goes straight back to ContinueBackupLoop, which stops it.
            connectionCts.Cancel();
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Called for each parsed delivery from either channel when a backup server exists. Removing
    /// the order lets the backup channel go idle sooner.
    /// </summary>
    private void NoteDelivered(string orderId)
    {
        if (string.IsNullOrEmpty(orderId))
            return;
        bool waited;
        lock (_lock)
            waited = _pendingViaBackup.Remove(orderId);
        if (waited)
            _log.LogDebug("E-paragon zamówienia {OrderId} dotarł — nie czekam na niego na serwerze zapasowym", orderId);
    }

    /// <summary>
    /// One round means connect, read until close, error or cancellation, publish the disconnect,
    /// then wait. The backup channel asks ContinueBackupLoop before each round.
    /// </summary>
    private async Task ListenLoop(Channel ch, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            if (ch.IsBackup && !ContinueBackupLoop(token))
                break;
            var connected = false;
            var standbyMode = false;
            // Linked to the loop token, so Start or Dispose ends the round. The backup idle
            // watcher cancels only this round.
            var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                var connectionToken = connectionCts.Token;
                try
                {
                    try
                    {
                        // Disposes the previous round's socket before opening a new one.
                        ch.Ws?.Dispose();
                        var ws = new ClientWebSocket();
                        ch.Ws = ws;
                        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                        ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(30);

                        // The client hash travels in the query string of the channel's server URL.
                        var uri = new Uri($"{ch.ServerUrl}?hash={ch.Hash}");
                        await ws.ConnectAsync(uri, connectionToken);
                        // Tor zapasowy: sonda zrywa połączenie, gdy nic już na serwerze zapasowym nie czeka.
                        if (ch.IsBackup)
                            _ = WatchBackupIdleAsync(connectionCts);
                        lock (ch.Sync)
                        {
                            ch.IsConnected = true;
                            ch.LastConnectedUtc = _time.GetUtcNow();
                        }
                        connected = true;
                        // A successful connect resets the backup backoff, so the next failure is
                        // treated as first again.
                        ch.Failures = 0;
                        if (ch.IsBackup)
                            _log.LogInformation("Połączono z serwerem zapasowym eParagonów");
                        else
                        {
                            // Subscriber exceptions are contained by SafeInvoke, so they cannot
                            // end the round.
                            SafeInvoke(Connected, nameof(Connected));
                            _log.LogInformation("Połączono z serwerem eParagonów");
                        }

                        // Czytaj komunikaty o eParagonach i odpowiadaj
                        var buffer = new byte[4096];
                        // Fragments of one message accumulate here until EndOfMessage is set.
                        var received = new MemoryStream();

                        while (ws.State == WebSocketState.Open && !connectionToken.IsCancellationRequested)
                        {
                            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), connectionToken);

                            // The server's close is answered with a normal close. The round then
                            // ends without an exception and goes on to cleanup and the retry wait.
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                try
                                {
                                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Bye", CancellationToken.None);
                                }
                                catch { }
                                break;
                            }

                            received.Write(buffer, 0, result.Count);

                            // Wiadomość może przyjść w fragmentach
                            if (!result.EndOfMessage)
                                continue;

                            // Decoding waits for the whole message, so multibyte UTF-8 characters
                            // split across fragments decode correctly.
                            var receiptJson = Encoding.UTF8.GetString(received.ToArray());
                            // Resets the stream for the next message while keeping its capacity.
                            received.SetLength(0);

                            // Blank messages skip handling and also receive no ACK, because this
                            // happens before the try/finally.
                            if (string.IsNullOrWhiteSpace(receiptJson))
                                continue;

                            if (ch.IsBackup)
                                _log.LogInformation("Odebrano eParagon z serwera zapasowego ({Bytes} B)", receiptJson.Length);
                            else
                                _log.LogInformation("Odebrano eParagon z serwera ({Bytes} B)", receiptJson.Length);

                            // Błąd pojedynczego paragonu nie rozłącza — ACK idzie i tak.
                            try
                            {
                                try
                                {
                                    await HandleDeliveredReceipt(receiptJson);
                                }
                                catch (Exception ex)
                                {
                                    // A handling failure on a test-print message is logged at
                                    // Information level instead of as an error.
                                    if (IsTestReceipt(receiptJson))
                                        _log.LogInformation("Test drukarki zignorowany: " + receiptJson);
                                    else
                                        _log.LogError(ex, "Błąd podczas przetwarzania paragonu: {Msg}", ex.Message);
                                }
                            }
                            finally
                            {
                                // ACK - potwierdź serwerowi odbiór paragonu
                                try
                                {
                                    // Sent in finally after every non-blank message, even one that
                                    // failed handling. CancellationToken.None keeps a round
                                    // cancellation from suppressing it.
                                    await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("OK")),
                                        WebSocketMessageType.Text, true, CancellationToken.None);
                                }
                                catch (Exception ackEx)
                                {
                                    _log.LogWarning(ackEx, "Nie mogę wysłać ACK do serwera eParagonów — socket prawdopodobnie zamknięty");
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Leaves the while loop entirely. Only the outer finally runs, disposing
                        // the round's token source.
                        break;
                    }
                    catch (Exception) when (ch.IsBackup && connectionCts.IsCancellationRequested)
                    {
                        // A backup round cancelled by its idle watcher is not a failure. This
                        // filter runs before the generic catch, so Failures and LastFailure stay
                        // untouched.
                        standbyMode = true;
                    }
                    catch (Exception ex)
                    {
                        // Only failures before a connection is established are recorded for
                        // MainLink. A dropped working connection shows up as a disconnect instead.
                        if (!connected)
                        {
                            lock (ch.Sync)
                            {
                                ch.LastFailureUtc = _time.GetUtcNow();
                                ch.LastFailure = ex.Message;
                            }
                        }
                        // Backup problems go to the throttled logger, which also counts Failures,
                        // even after a connect this round.
                        if (ch.IsBackup)
                            LogBackupConnectionProblem(ch, ex);
                        else
                            _log.LogWarning(ex, "Połączenie WebSocket z serwerem eParagonów zerwane — ponowię próbę za {Min} min",
                                MainRetryMinutes);
                    }
                    try
                    {
                        if (ch.IsBackup)
                            connectionCts.Cancel();
                        if (ch.IsConnected)
                        {
                            lock (ch.Sync)
                            {
                                ch.IsConnected = false;
                                ch.LastDisconnectedUtc = _time.GetUtcNow();
                            }
                            if (!ch.IsBackup)
                                SafeInvoke(Disconnected, nameof(Disconnected));
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Błąd przy zamykaniu stanu połączenia WebSocket — kontynuuję retry");
                    }
                    // Standby skips the retry wait, so the next ContinueBackupLoop check happens
                    // at once.
                    if (standbyMode)
                        continue;
                    try
                    {
                        // For the backup channel a connect this round gives BackupReconnect;
                        // otherwise the wait backs off according to Failures.
                        if (ch.IsBackup)
                            await Task.Delay(RetryDelay(ch, connected), _time, token);
                        else
                            await Task.Delay(RetryDelay(ch, connected), token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        _log.LogError(ex, "Krytyczny wyjątek w pętli WebSocket — kontynuuję retry");
                    }
                    catch
                    {
                        // Falls back to standard error if the logger itself throws.
                        Console.Error.WriteLine($"[ReceiptWebSocketListener] FATAL: {ex}");
                    }
                    try
                    {
                        await Task.Delay(TimeSpan.FromMinutes(10), token);
                    }
                    catch { }
                }
            }
            finally
            {
                // Runs after every round, including the break paths, so each linked source is
                // disposed.
                connectionCts.Dispose();
            }
        }
    }

    /// <summary>
    /// Opóźnienie następnej próby: tor główny — 10 min; tor zapasowy po udanym połączeniu
    /// lub bez błędów — <see cref="BackupReconnect"/>, po błędach — od <see cref="BackupFirstRetry"/>
    /// podwajane, najwyżej 10 min.
    /// </summary>
    internal static TimeSpan RetryDelay(bool isBackup, bool connectedThisRound, int failures)
    {
        TimeSpan mainRetry = TimeSpan.FromMinutes(MainRetryMinutes);
        if (!isBackup)
            return mainRetry;
        // A connect this round, or no recorded failures, gives the fixed one-minute reconnect.
        if (connectedThisRound || failures <= 0)
            return BackupReconnect;
        // Failures 1 → 30 s, 2 → 60 s, 3 → 120 s, 5 → 480 s (8 min), 6 → 960 s, capped to 10 min.
        // The exponent is capped at 10, so the multiplication stays bounded for any failure count.
        var backoff = BackupFirstRetry * Math.Pow(2, Math.Min(failures - 1, MainRetryMinutes));
        return backoff < mainRetry ? backoff : mainRetry;
    }

    private static TimeSpan RetryDelay(Channel ch, bool connectedThisRound) =>
        RetryDelay(ch.IsBackup, connectedThisRound, ch.Failures);

    /// <summary>
    /// Log niedostępności serwera zapasowego: błąd DNS — Debug; pierwsza nieudana próba — Warning;
    /// kolejne — Debug.
    /// </summary>
    private void LogBackupConnectionProblem(Channel ch, Exception ex)
    {
        // Incremented before the delay is computed, so the logged delay uses the new count.
        ch.Failures++;
        var delay = RetryDelay(isBackup: true, false, ch.Failures);
        // A host that cannot be resolved is logged only at Debug level, whatever the count.
        if (SocketErrors.IsHostNotFound(ex))
        {
            _log.LogDebug("Serwer zapasowy eParagonów jeszcze nie istnieje (DNS) — ponowię za {Delay}", delay);
            return;
        }
        // Only the first failure in a series reaches Warning level. The count resets on the next
        // successful connect.
        if (ch.Failures == 1)
            _log.LogWarning("Brak połączenia z serwerem zapasowym eParagonów — ponowię za {Delay}: {Msg}",
                delay, ex.Message);
        else
            _log.LogDebug("Brak połączenia z serwerem zapasowym eParagonów (próba {N}) — ponowię za {Delay}: {Msg}",
                ch.Failures, delay, ex.Message);
    }

    /// <summary>
    /// TransactionId holds the raw identifier field (IDZ or the first Novitus transaction id).
    /// ResolveApiloIdentifierAsync splits it again.
    /// </summary>
    private record ReceiptData(string OrderId, string ReceiptId, string Jws, string TransactionId);

    private async Task HandleDeliveredReceipt(string receiptJson)
    {
        // Without a backup server, only one channel can deliver, so deduplication and pending
        // bookkeeping are skipped.
        if (_backup.ServerUrl == null)
        {
            await HandleReceipt(receiptJson);
            return;
        }
        var parsed = TryReadReceiptData(receiptJson);
        // Resolving the Apilo identifier first makes the delivery key use the same ReceiptId that
        // HandleReceipt will use.
        if (parsed != null)
            parsed = await ResolveApiloIdentifierAsync(parsed);
        // Runs before the lock and even for duplicates, so a receipt first seen on the main
        // channel still clears its backup wait.
        NoteDelivered(parsed?.OrderId);
        await _deliveryLock.WaitAsync();
        try
        {
            var key = DeliveryKey(parsed);
            if (key != null && _delivered.WasProcessed(key))
            {
                _log.LogInformation("Ten eParagon został już przetworzony (dotarł drugi raz) — pomijam go");
                return;
            }
            // If HandleReceipt throws, no mark is recorded, and a later redelivery of the same
            // receipt is handled again.
            await HandleReceipt(receiptJson);
            if (key != null)
                _delivered.MarkProcessed(key);
        }
        finally
        {
            _deliveryLock.Release();
        }
    }

    /// <summary>Klucz doręczonego paragonu: identyfikator paragonu i skrót JWS.
    /// Brak jednego z nich = brak bezpiecznego klucza: lepiej przetworzyć drugi raz
    /// niż zgubić paragon mylnie uznany za znany.
    /// </summary>
    internal static string DeliveryKey(string receiptJson) =>
        DeliveryKey(TryReadReceiptData(receiptJson));

    private static string DeliveryKey(ReceiptData data)
    {
        // Example: ReceiptId "R1" and any non-empty JWS give "R1|" followed by the 64 uppercase
        // hex characters of its SHA-256.
        if (data == null || string.IsNullOrEmpty(data.ReceiptId) || string.IsNullOrEmpty(data.Jws))
            return null;
        var jwsHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data.Jws)));
        return data.ReceiptId + "|" + jwsHash;
    }

    private static ReceiptData TryReadReceiptData(string receiptJson)
    {
        try
        {
            // Unlike HandleReceipt, this has no fallback to the configured protocol: an
            // unrecognised shape or a parse error gives null, and so no key.
            return DetectProtocolFromJson(receiptJson) switch
            {
                PrinterProtocol.POSNET => HandlePosnet(receiptJson),
                PrinterProtocol.NOVITUS => HandleNovitus(receiptJson),
                PrinterProtocol.ELZAB => HandleElzab(receiptJson),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Wywołanie subskrybentów zdarzeń z izolacją: wyjątek w jednym
    /// z nich nie ma przerwać reszty ani wpaść do pętli odbierającej.
    /// </summary>
    private void SafeInvoke(Action handler, string eventName)
    {
        if (handler == null)
            return;
        try
        {
            // Exceptions from the handler are logged and swallowed, so the receive loop keeps
            // running.
            handler();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Wyjątek w subskrybencie zdarzenia {Event} WebSocket listenera — ignoruję", eventName);
        }
    }

    /// <summary>Test drukarki przychodzi jako {"uniqueNumber": n}
    /// i nie niesie eParagonu — pomijany bez logowania jako błąd.
    /// </summary>
    private static bool IsTestReceipt(string receiptJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(receiptJson);
            var root = doc.RootElement;
            // Matches only an object with exactly one property named uniqueNumber. A non-object
            // root makes EnumerateObject throw, which gives false.
            return root.EnumerateObject().Count() == 1 && root.TryGetProperty("uniqueNumber", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Wstrzyknięcie e-paragonu wprost do obsługi bez WebSocketa.
    /// requireDeliverySuccess = true: błędy dostarczenia trafiają do wołającego.
    /// Po obsłudze zgłasza zużycie e-paragonu na serwer.
    /// </summary>
    public async Task InjectReceiptJson(string receiptJson, PrinterProtocol? protocolOverride = null, bool requireDeliverySuccess = false)
    {
        // Bypasses deduplication and pending bookkeeping. If HandleReceipt throws, usage is not
        // reported.
        await HandleReceipt(receiptJson, protocolOverride, requireDeliverySuccess);
        await ReportEparagonUsageAsync();
    }

    /// <summary>Zgłoszenie zużycia e-paragonu na serwer (po hashu licencji); błędy tylko logowane.
    /// </summary>
    private async Task ReportEparagonUsageAsync()
    {
        try
        {
            var licenseKey = _fiscalSettingsResolver.GetFiscalUserSettings().LicenseKey;
            // Without a license key nothing is reported.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return;
            var licenseHash = FiscalTools.GetLicenseHash(licenseKey);
            var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            // POSTs with no body to the main base URL followed by /api/count/ and the license
            // hash, with a 10-second timeout.
            using var response = await client.PostAsync(_mainBaseUrl + "/api/count/" + licenseHash, null);
            if (!response.IsSuccessStatusCode)
                _log.LogWarning("Nie udało się zgłosić zużycia e-paragonu (HTTP {Status}).", (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Nie udało się zgłosić zużycia e-paragonu na serwer.");
        }
    }

    private async Task HandleReceipt(string receiptJson, PrinterProtocol? protocolOverride = null, bool requireDeliverySuccess = false)
    {
        // Cancelled documents are skipped before settings are read, with no storage or delivery.
        if (EReceiptInfo.IsCancelledDocument(receiptJson))
        {
            _log.LogInformation("Drukarka przysłała paragon anulowany (bez wydruku na papierze) — to nie jest e-paragon dla klienta, pomijam go");
            return;
        }
        var settings = _fiscalSettingsResolver.GetFiscalUserSettings();
        // The OMS service is null only when the token is blank and either an ERP provider is set
        // or the API is disabled. A blank token with no ERP and the API enabled still gets a
        // service.
        var oms = string.IsNullOrWhiteSpace(settings.TokenAPI) && (settings.ErpProvider != ErpProviderType.None || !settings.ApiEnabled)
            ? null
            : _apiServiceFactory.GetApiService(settings.ApplicationType);
        // Priority order: explicit override, then the protocol detected from the JSON, then the
        // configured printer protocol.
        var protocol = protocolOverride
            ?? DetectProtocolFromJson(receiptJson)
            ?? settings.PrinterConnectionDetails.PrinterProtocol;

        try
        {
            // Unsupported protocols and parser errors reach the outermost catch, which rethrows
            // them with the raw JSON.
            var receiptData = protocol switch
            {
                PrinterProtocol.POSNET                          => HandlePosnet(receiptJson),
                PrinterProtocol.NOVITUS                         => HandleNovitus(receiptJson),
                PrinterProtocol.ELZAB                           => HandleElzab(receiptJson),
                _ => throw new Exception("Nieobsługiwany protokół drukarki")
            };
            receiptData = await ResolveApiloIdentifierAsync(receiptData);

            try
            {
                // The raw JSON is stored when images are kept in the database or in strict mode. A
                // storage failure stops processing only in strict mode.
                if (settings.StoreImagesInDatabase || requireDeliverySuccess)
                    try
                    {
                        await _databaseTools.AssignPrinterEReceiptVisualizationBase64(receiptData.ReceiptId, receiptJson);
                    }
                    catch (Exception colEx)
                    {
                        _log.LogWarning(colEx, "Nie mogę zapisać surowego JSON eParagonu w bazie dla {ReceiptId}", receiptData.ReceiptId);
                        if (requireDeliverySuccess)
                            throw;
                    }
                var (pdfLogo, pdfWhiteLabel) = _personalization.ResolveForPdf();
                var original = EReceiptTechnicalPdf.PickOriginal(receiptJson, receiptData.Jws);
                var pdfReceipt = EReceiptTechnicalPdf.BuildVisualisation(note =>
                    ReceiptPdf.ConvertJWSPayloadToBase64PDF(receiptData.Jws,
                    receiptData.OrderId, settings.BDO, pdfLogo, pdfWhiteLabel, note), original, _log);
                var jwsPdf = BuildTechnicalPdf(receiptJson, receiptData, pdfWhiteLabel);
                Receipt dbReceipt = null;

                // The context is disposed before the branches, and the receipt is read without
                // tracking, as a snapshot.
                using (var db = await _dbContextFactory.CreateDbContextAsync())
                {
                    dbReceipt = await db.Receipts.AsNoTracking().FirstOrDefaultAsync(x => x.ReceiptId == receiptData.ReceiptId);
                }

                if (string.IsNullOrEmpty(receiptData.OrderId))
                {
                    _log.LogDebug("eParagon bez OrderId (paragon serwisowy/testowy) — JWS w bazie, bez uploadu. transakcja={Tx}", receiptData.TransactionId);
                }
                // Paragon wystawiony w programie nie idzie do uploadu OMS; link powstaje w tle.
                else if (dbReceipt is { Source: "API" } or { Source: "KASA", EmailDelivery: false })
                {
                    _log.LogDebug("eParagon wystawiony w programie ({Source}) — JWS w bazie, bez uploadu do OMS. zamowienie={Order} ID={Id}",
                        dbReceipt.Source, receiptData.OrderId, receiptData.ReceiptId);
                    if (_linkService.IsActive(settings) && !dbReceipt.BypassEParagon)
                    {
                        var receiptForLink = dbReceipt;
                        var protocolForLink = protocol;
                        _ = Task.Run(() => _linkService.CreateInBackgroundAsync(settings, receiptForLink, receiptJson, protocolForLink));
                    }
                }
                else if (dbReceipt is { EmailDelivery: true })
                {
                    // In strict mode an already emailed receipt is not sent again, but the
                    // verification below still runs.
                    if (!requireDeliverySuccess || dbReceipt.EmailSentAt is null)
                    {
                        if (_linkService.IsActive(settings))
                        {
                            var receiptForLink = dbReceipt;
                            var protocolForLink = protocol;
                            // Strict mode awaits the mail. Otherwise the task is handed to the
                            // mail queue, keyed by order number.
                            if (requireDeliverySuccess)
                                await DeliverByEmailWithLinkAsync(settings, receiptForLink, receiptJson, protocolForLink, pdfReceipt, jwsPdf);
                            else
                                _linkMailQueue.Track(Task.Run(() => DeliverByEmailWithLinkAsync(
                                    settings, receiptForLink, receiptJson, protocolForLink, pdfReceipt, jwsPdf)), receiptForLink.OrderNumber);
                        }
                        else
                            await TryDeliverByEmail(settings, dbReceipt, pdfReceipt, jwsPdf);
                    }
                    if (requireDeliverySuccess)
                    {
                        using var db = await _dbContextFactory.CreateDbContextAsync();
                        // Strict mode accepts either a recorded send or a link mail that is still
                        // waiting. DeliverByEmailWithLinkAsync logs its own errors without
                        // throwing, so this check decides the outcome.
                        var deliveryActive = await db.Receipts.AnyAsync(x =>
                            x.ReceiptId == dbReceipt.ReceiptId &&
                            (x.EmailSentAt != null || x.LinkMailWaiting));
                        if (!deliveryActive)
                            throw new InvalidOperationException("E-paragon czeka na wysłanie mailem.");
                    }
                }
                else if (dbReceipt == null)
                {
                    // A receipt id missing from this database is only logged, and nothing is
                    // uploaded.
                    _log.LogWarning("eParagon dla nieznanego ReceiptId={Id} (zamowienie={Order}) — NIE pochodzi z tej instancji, pomijam upload do OMS (ochrona przed cross-delivery).",
                        receiptData.ReceiptId, receiptData.OrderId);
                } 
                else if (settings.ErpProvider != ErpProviderType.None && settings.ERPSkipOmsUploadForInvoices
                    && !string.IsNullOrWhiteSpace(dbReceipt.Nip))
                {
                    _log.LogInformation("Faktura z ERP (NIP {Nip}) — pomijam wysyłkę do {App} dla zamówienia {Order} (opcja: nie wysyłaj faktur do OMS).",
                        dbReceipt.Nip, settings.ApplicationType, receiptData.OrderId);
                }
                else if (ErpBaseOrderKey.IsInvalid(settings, dbReceipt))
                {
                    _log.LogError("{Order}|Dokument {Id}: pole z numerem zamówienia nie jest numerem z BaseLinkera — nic tam nie wysyłam. Oznacz paragon ręcznie.",
                        dbReceipt.OrderNumber, dbReceipt.ReceiptId);
                    // Records the invalid key on the receipt so the problem can be seen and the
                    // receipt marked by hand.
                    await _databaseTools.RecordInvalidOmsOrderKey(dbReceipt.ReceiptId, ErpBaseOrderKey.InvalidKeyMessage(dbReceipt.ErpOrderKey));
                }
                else
                {
                    // The key used for every OMS call below comes from the settings, the stored
                    // receipt and the parsed order id.
                    var orderKey = ErpBaseOrderKey.OrderIdFor(settings, dbReceipt, receiptData.OrderId);
                    if (oms != null && _linkOmsWriter.IsEnabled(settings))
                    {
                        var receiptForLink = dbReceipt;
                        var protocolForLink = protocol;
                        // Link creation for OMS runs in the background and does not delay the
                        // upload.
                        _ = Task.Run(() => CreateLinkForOmsAsync(settings, receiptForLink, receiptJson, protocolForLink));
                    }
                    if (oms == null)
                    {
                        _log.LogWarning("Brak skonfigurowanego API OMS (settings.ApplicationType={App}) — JWS w bazie, brak uploadu. transakcja={Tx}",
                            settings.ApplicationType, receiptData.TransactionId);
                    }
                    else if (oms is IOmsOrderDocumentApi documentApi)
                    {
                        await ApiloReceiptDelivery.DeliverAsync(oms, documentApi, settings, dbReceipt, pdfReceipt,
                            settings.StoreImagesInDatabase || requireDeliverySuccess, _databaseTools, _time, _log);
                    }
                    else if (BaselinkerReceiptFileUploader.IsEnabled(settings) && oms is IOmsReceiptFileApi fileApi)
                    {
                        var uploadedReceiptId = dbReceipt.ReceiptId;
                        // The callback clears the due OMS mark for this receipt. It is passed to the
                        // uploader, which calls it once the receipt is marked in BaseLinker.
                        var outcome = await _receiptUploader.UploadAsync(oms, fileApi, settings, dbReceipt, orderKey, pdfReceipt, jwsPdf,
                            CancellationToken.None,
                            onErpReceiptMarked: () => _databaseTools.ClearOmsMarkDue(uploadedReceiptId));
                        // Strict callers get an exception when the upload left the receipt
                        // un-uploaded.
                        if (requireDeliverySuccess && outcome is EparagonUploadOutcome.NotUploaded)
                            throw new InvalidOperationException("E-paragon czeka na wgranie do BaseLinkera.");
                        if (settings.ErpProvider == ErpProviderType.None)
                        {
                            var taken = _pendingOmsMarks.TryTake(dbReceipt.ReceiptId, out var nrExpired);
                            // Falls back to the receipt's fiscal number when no pending mark
                            // supplied one. With neither, no mark call is made.
                            if (string.IsNullOrWhiteSpace(nrExpired))
                                nrExpired = dbReceipt.FiscalId ?? "";
                            if (!string.IsNullOrWhiteSpace(nrExpired))
                            {
                                try
                                {
                                    await oms.SetOMSReceipt(dbReceipt.ReceiptId, nrExpired, DateTime.Now, false);
                                    _log.LogDebug("Paragon {ReceiptId} oznaczony w BaseLinkerze jako wydrukowany (numer {Number})", dbReceipt.ReceiptId, nrExpired);
                                }
                                catch (Exception markEx)
                                {
                                    _log.LogError(markEx, "Nie mogłem oznaczyć paragonu {ReceiptId} w BaseLinkerze jako wydrukowany", dbReceipt.ReceiptId);
                                    // The entry is added back only if it was taken here, so a
                                    // later pass can retry the mark.
                                    if (taken)
                                        _pendingOmsMarks.Add(dbReceipt.ReceiptId, nrExpired);
                                }
                            }
                        }
                        // The order status changes only after a real upload, and only when
                        // SuccessStatus is positive.
                        if (outcome is not (EparagonUploadOutcome.DownloadedOnly or EparagonUploadOutcome.NotUploaded)
                            && settings.SuccessStatus > 0)
                        {
                            await oms.ChangeOrderStatus(orderKey, settings.SuccessStatus);
                            _log.LogDebug("Ustawiono status {Status} dla {Order} w {App}", settings.SuccessStatus, orderKey, settings.ApplicationType);
                        }
                    }
                    else
                    {
                        var uploaded = await OmsReceiptFileDelivery.UploadFieldsAsync(oms, settings, orderKey, pdfReceipt, jwsPdf);
                        _log.LogDebug("Wgrano {Count} plików e-paragonu do {App} dla {Order}", uploaded, settings.ApplicationType, orderKey);

                        // The status changes only if at least one file was uploaded.
                        if (settings.SuccessStatus > 0 && uploaded > 0)
                        {
                            await oms.ChangeOrderStatus(orderKey, settings.SuccessStatus);
                            _log.LogDebug("Ustawiono status {Status} dla {Order} w {App}", settings.SuccessStatus, orderKey, settings.ApplicationType);
                        }

                        _log.LogInformation("Obsłużono e-paragon dla {App}, zamówienie {Order}; pliki według przypisań w ustawieniach", settings.ApplicationType, orderKey);
                    }
                }
            }
            catch (Exception exEmailOrDb)
            {
                _log.LogWarning(exEmailOrDb, "Nie mogę wysłać paragonu do {App} (JWS lokalnie zachowany)", settings.ApplicationType);
                // Outside strict mode, delivery errors are logged while processing goes on to
                // healing.
                if (requireDeliverySuccess) throw;
            }

            // Healing runs only outside strict mode, and its errors are only logged.
            if (!requireDeliverySuccess)
            {
                try
                {
                    var erp = settings.ErpProvider != ErpProviderType.None
                        ? _erpApiFactory.GetApiService(settings.ErpProvider)
                        : null;
                    await _healer.TryHealAsync(settings, oms, erp, receiptData.ReceiptId, receiptJson);
                }
                catch (Exception healEx)
                {
                    _log.LogWarning(healEx, "Nie udało się sprawdzić, czy paragon {ReceiptId} trzeba oznaczyć jako wystawiony", receiptData.ReceiptId);
                }
            }
        }
        catch (Exception ex)
        {
            // Wraps any failure, including strict-mode rethrows, in a new exception whose message
            // carries the raw JSON and the inner exception text.
            throw new Exception($"Niepoprawny eparagon!\r\n{receiptJson}\r\n{ex}");
        }
    }

    /// <summary>
    /// Plik techniczny (JSON paragonu + JWS). Błąd przy jego tworzeniu nie blokuje wysyłki —
    /// wtedy PDF z samym JWS.
    /// </summary>
    private string BuildTechnicalPdf(string receiptJson, ReceiptData receiptData, bool whiteLabel)
    {
        try
        {
            return EReceiptTechnicalPdf.BuildForReceipt(receiptJson, receiptData.Jws, whiteLabel);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Nie udało się utworzyć pliku technicznego z oryginałem e-paragonu dla {ReceiptId} — wysyłam PDF z samym JWS", receiptData.ReceiptId);
            // The fallback is a plain-text PDF holding only the JWS.
            return ReceiptPdf.ConvertTextToBase64PDF(receiptData.Jws);
        }
    }

    /// <summary>
    /// Wysyłka mailem z linkiem do e-paragonu. Gdy decyzja o linku jest odroczona — teraz nic
    /// nie wysyła. Po wysłaniu z linkiem link trafia też do OMS.
    /// </summary>
    internal async Task DeliverByEmailWithLinkAsync( 
        FiscalUserSettings settings, Receipt receipt, string receiptJson, PrinterProtocol protocol,
        string paragonPdfBase64, string jwsPdfBase64)
    {
        try
        {
            var decision = await _linkService.CreateForMailAsync(settings, receipt, receiptJson, protocol)
                .ConfigureAwait(false);
            // A deferred decision sends nothing now. SendAsync takes a receipt id, its JSON and a
            // link for the later send.
            if (decision.IsDeferred)
            {
                return;
            }

            await TryDeliverByEmail(settings, receipt, paragonPdfBase64, jwsPdfBase64, decision.Link)
                .ConfigureAwait(false);
            // The link goes to OMS only when the mail carried one.
            if (decision.Link is not null)
                await _linkOmsWriter.WriteAsync(receipt.ReceiptId)
                    .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{Order}|ID:{Id}|Błąd wysyłki e-paragonu mailem",
                receipt.OrderNumber, receipt.ReceiptId);
        }
    }

    /// <summary>
    /// Tworzy w tle link do e-paragonu zamówienia ze sklepu i zapisuje go w OMS.
    /// </summary>
    internal async Task CreateLinkForOmsAsync(
        FiscalUserSettings settings, Receipt receipt, string receiptJson, PrinterProtocol protocol)
    {
        try
        {
            var url = await _linkService.CreateInBackgroundAsync(settings, receipt, receiptJson, protocol).ConfigureAwait(false);
            if (url is not null)
                await _linkOmsWriter.WriteAsync(receipt.ReceiptId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "{Order}|ID:{Id}|Link do e-paragonu dla zamówienia ze sklepu nie powstał",
                receipt.OrderNumber, receipt.ReceiptId);
        }
    }

    /// <summary>
    /// Odroczona wysyłka mailem z linkiem. Nieznany paragon jest pomijany.
    /// </summary>
    public async Task SendAsync(string receiptId, string receiptJson, string link, CancellationToken ct)
    {
        // The PDFs are rebuilt from the JSON, and the token is used only for the database lookup.
        var settings = _fiscalSettingsResolver.GetFiscalUserSettings();
        // BuildPdfs throws for an unrecognised protocol before the database is queried.
        var (pdfReceipt, jwsPdf) = BuildPdfs(receiptJson);
        Receipt receipt;
        using (var db = await _dbContextFactory.CreateDbContextAsync(ct))
        {
            receipt = await db.Receipts.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ReceiptId == receiptId, ct);
        }

        // An unknown receipt id returns silently with nothing recorded.
        if (receipt is null)
            return;
        await TryDeliverByEmail(settings, receipt, pdfReceipt, jwsPdf, link)
            .ConfigureAwait(false);
    }

    /// <summary>Plik PDF z wizualizacją ORAZ plik techniczny (JSON paragonu + JWS)
    /// dokładnie tak, jak są tworzone do wysyłki do systemu zamówień.
    /// </summary>
    public (string PdfBase64, string JwsPdfBase64) BuildPdfs(string receiptJson)
    {
        var settings = _fiscalSettingsResolver.GetFiscalUserSettings();
        // Unlike HandleReceipt, there is no protocol override and no Apilo identifier resolution,
        // so the visualization uses the order id split straight from the raw identifier.
        var protocol = DetectProtocolFromJson(receiptJson)
            ?? settings.PrinterConnectionDetails.PrinterProtocol;
        var receiptData = protocol switch
        {
            PrinterProtocol.POSNET   => HandlePosnet(receiptJson),
            PrinterProtocol.NOVITUS  => HandleNovitus(receiptJson),
            PrinterProtocol.ELZAB    => HandleElzab(receiptJson),
            _ => throw new Exception("Nieobsługiwany protokół drukarki")
        };
        var (pdfLogo, pdfWhiteLabel) = _personalization.ResolveForPdf();
        var original = EReceiptTechnicalPdf.PickOriginal(receiptJson, receiptData.Jws);
        var pdfReceipt = EReceiptTechnicalPdf.BuildVisualisation(note =>
            ReceiptPdf.ConvertJWSPayloadToBase64PDF(receiptData.Jws,
                receiptData.OrderId, settings.BDO, pdfLogo, pdfWhiteLabel, note), original, _log);
        var jwsPdf = BuildTechnicalPdf(receiptJson, receiptData, pdfWhiteLabel);
        return (pdfReceipt, jwsPdf);
    }

    private async Task TryDeliverByEmail(FiscalUserSettings settings, Receipt receipt,
        string paragonPdfBase64, string jwsPdfBase64, string receiptLink = null)
    {
        // A blank address is recorded as a failed send with this message, and no send is
        // attempted.
        if (string.IsNullOrWhiteSpace(receipt.BuyerEmail))
        {
            var msg = "BuyerEmail jest pusty — nie mogę wysłać paragonu mailem. Sprawdź mapowanie email z OMS/ERP.";
            _log.LogWarning("{Order}|ID:{Id}|{Msg}", receipt.OrderNumber, receipt.ReceiptId, msg);
            await _databaseTools.RecordEmailSendResult(receipt.ReceiptId, null, msg).ConfigureAwait(false);
            return;
        }

        try
        {
            await _emailSender.SendReceiptEmailAsync(
                settings,
                receipt.BuyerEmail,
                receipt.OrderNumber,
                receipt.ReceiptId,
                receipt.FiscalId ?? "",
                receipt.DateAdd,
                paragonPdfBase64,
                jwsPdfBase64,
                receiptLink).ConfigureAwait(false);
            // Success is recorded with local time and no error message.
            await _databaseTools.RecordEmailSendResult(receipt.ReceiptId, DateTime.Now, null).ConfigureAwait(false);
            if (receiptLink is null)
                _log.LogInformation("Wysłano eParagon mailem na {Email} dla zamówienia {Order}", receipt.BuyerEmail, receipt.OrderNumber);
            else
                _log.LogInformation("Wysłano eParagon mailem z linkiem na {Email} dla zamówienia {Order}", receipt.BuyerEmail, receipt.OrderNumber);
        }
        catch (Exception ex)
        {
            _log.LogError("{Order}|ID:{Id}|Błąd wysyłki email do {Email}: {Msg}", receipt.OrderNumber, receipt.ReceiptId, receipt.BuyerEmail, ex.Message);
            // Send failures are recorded with the exception message and not rethrown. Only the
            // recording call itself can throw from here.
            await _databaseTools.RecordEmailSendResult(receipt.ReceiptId, null, ex.Message).ConfigureAwait(false);
        }
    }

    // ---------- Parsery ----------
    private static ReceiptData HandlePosnet(string receiptJson)
    {
        // For POSNET, Data supplies the JWS and IDZ supplies the identifiers.
        var data = JsonSerializer.Deserialize<PosnetParagon>(receiptJson)
                   ?? throw new Exception("Pusty/niepoprawny JSON eParagonu POSNET");

        var (orderId, receiptId) = SplitIdz(data.IDZ);

        return new ReceiptData(orderId, receiptId, data.Data ?? "", data.IDZ ?? "");
    }

    private static ReceiptData HandleNovitus(string receiptJson)
    {
        var data = JsonSerializer.Deserialize<NovitusEParagon>(receiptJson)
                   ?? throw new Exception("Pusty/niepoprawny JSON eParagonu NOVITUS");

        if (data.Eparagon is null || data.Eparagon.Count == 0)
            throw new Exception("eParagon NOVITUS bez tablicy 'eparagon[]' — może to nie jest eParagon Novitusa");

        // Only the first element of the eparagon array is used, together with its first
        // transaction id.
        var first = data.Eparagon[0];

        var transactionId = first.IdTransakcji?.Count > 0 ? first.IdTransakcji[0] : null;
        var (orderId, receiptId) = SplitIdz(transactionId);

        return new ReceiptData(orderId, receiptId, first.JWS ?? "", transactionId ?? "");
    }

    private static ReceiptData HandleElzab(string receiptJson)
    {
        var data = JsonSerializer.Deserialize<ElzrenleNix>(receiptJson)
                   ?? throw new Exception("Pusty/niepoprawny JSON eParagonu ELZAB");

        // The JWS and IDZ fields feed the same identifier split as POSNET.
        var (orderId, receiptId) = SplitIdz(data.IDZ);

        return new ReceiptData(orderId, receiptId, data.JWS ?? "", data.IDZ ?? "");
    }

    /// <summary>
    /// Rozbija IDZ „zamówienie|paragon” na numer zamówienia i identyfikator paragonu.
    /// </summary>
    private static (string OrderId, string ReceiptId) SplitIdz(string idz)
    {
        if (string.IsNullOrEmpty(idz))
            return ("", "");
        // With a limit of 2, "123|ABC" gives ("123","ABC") and "123|A|B" gives ("123","A|B").
        // "123" gives ("123",""). "|ABC" drops the empty entry and gives ("ABC","").
        var parts = idz.Split('|', 2, StringSplitOptions.RemoveEmptyEntries);
        var orderId = parts.Length > 0 ? parts[0] : "";
        var receiptId = parts.Length > 1 ? parts[1] : "";
        return (orderId, receiptId);
    }

    /// <summary>
    /// Poprawia numer zamówienia i identyfikator paragonu według identyfikatora transakcji (Apilo).
    /// </summary>
    private async Task<ReceiptData> ResolveApiloIdentifierAsync(ReceiptData data)
    {
        var (orderId, receiptId) = await ResolveApiloIdentifierAsync(data.TransactionId, data.OrderId, data.ReceiptId);
        // Only the two identifiers change; the JWS and TransactionId are copied as they are.
        return data with { OrderId = orderId, ReceiptId = receiptId };
    }

    /// <summary>
    /// Dla Apilo bez ERP: identyfikator z więcej niż jednym '|' dzielony po ostatnim '|';
    /// kandydat przyjęty tylko, gdy taki paragon z OMS jest w bazie.
    /// </summary>
    internal async Task<(string OrderId, string ReceiptId)> ResolveApiloIdentifierAsync(
        string raw, string orderId, string receiptId)
    {
        var pipe = raw.LastIndexOf('|');
        // A lone pipe, a pipe at index 0 or no pipe leaves the values unchanged. Example: "A|B|C"
        // has its last pipe at 3 and its first at 1, so it goes on.
        if (pipe <= 0 || raw.IndexOf('|') == pipe)
            return (orderId, receiptId);
        var userSettings = _fiscalSettingsResolver.GetFiscalUserSettings();
        if (userSettings.ApplicationType != ApplicationType.Apilo ||
            userSettings.ErpProvider != ErpProviderType.None)
            return (orderId, receiptId);
        // For "A|B|C" the candidates are order "A|B" and receipt "C".
        var candidateOrder = raw[..pipe];
        var candidateReceipt = raw[(pipe + 1)..];

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // The split is accepted only when a receipt with these exact values and Source "OMS"
        // exists.
        var knownAtApilo = await db.Receipts.AsNoTracking().AnyAsync(x =>
            x.ReceiptId == candidateReceipt && x.OrderNumber == candidateOrder && x.Source == "OMS");
        return knownAtApilo ? (candidateOrder, candidateReceipt) : (orderId, receiptId);
    }

    /// <summary>Rozpoznanie protokołu po strukturze zwykłego jsona</summary>
    internal static PrinterProtocol? DetectProtocolFromJson(string receiptJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(receiptJson);
            var root = doc.RootElement;

            // The order of checks matters: any eparagon property means NOVITUS, before data is
            // considered. Property names are matched case-sensitively.
            if (root.TryGetProperty("eparagon", out _))
                return PrinterProtocol.NOVITUS;

            // POSNET
            if (root.TryGetProperty("data", out _) && !root.TryGetProperty("eparagon", out _))
                return PrinterProtocol.POSNET;

            // Elzab
            if (root.TryGetProperty("IDZ", out _) && root.TryGetProperty("JWS", out _))
                return PrinterProtocol.ELZAB;

            return null;
        }
        catch { }

        // A parse error, or a root that is not an object (where TryGetProperty throws), gives
        // null.
        return null;
    }

    // ==================== IDisposable ====================

    public void Dispose()
    {
        // Sockets are disposed before the tokens are cancelled. The loop tasks are not awaited, so
        // each one ends at its next cancellation check.
        try { _main.Ws?.Dispose(); } catch { }
        _main.Cts?.Cancel();
        try { _backup.Ws?.Dispose(); } catch { }
        _backup.Cts?.Cancel();
    }

    // ==================== Stałe czasowe ====================

    /// <summary>Zapas ponad 10-minutowy retry, w którym niedawne rozłączenie toru głównego nie jest jeszcze awarią.</summary>
    internal static readonly TimeSpan ReceivingGrace = TimeSpan.FromMinutes(5);

    /// <summary>Minimalny odstęp między restartami pętli zapasowej z tym samym hashem.</summary>
    internal static readonly TimeSpan BackupMinRestartInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The first backoff step; RetryDelay doubles it for each further failure.
    /// </summary>
    private static readonly TimeSpan BackupFirstRetry = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The wait after a round that connected, or when Failures is zero.
    /// </summary>
    private static readonly TimeSpan BackupReconnect = TimeSpan.FromMinutes(1);
    /// <summary>
    /// How long the backup channel stays up after backup mode is disabled or after the last
    /// routing.
    /// </summary>
    internal static readonly TimeSpan BackupLinger = TimeSpan.FromMinutes(10);

    /// <summary>Po tym czasie oczekiwanie na e-paragon z serwera zapasowego jest porzucane.</summary>
    internal static readonly TimeSpan BackupPendingMaxAge = TimeSpan.FromHours(24);
    /// <summary>
    /// Polling interval of WatchBackupIdleAsync, on the injected clock.
    /// </summary>
    private static readonly TimeSpan BackupIdleCheck = TimeSpan.FromSeconds(30);
}
