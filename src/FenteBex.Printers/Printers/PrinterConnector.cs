using System.Diagnostics;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using FenteBex.Printers.Diagnostics;
using Microsoft.Extensions.Logging;

namespace FenteBex.Printers.Printers;

/// <summary>
/// Wspólna warstwa transportu drukarek: TCP (IpAddress:IpPort) albo port szeregowy, jedno połączenie
/// na operację, ramki w windows-1250 czytane do znacznika końca ramki, limity czasu i odczyty
/// diagnostyczne.
/// </summary>
public abstract class PrinterConnector
{
    protected readonly PrinterConnectionDetails _printerConnectionDetails;
    private readonly ILogger<PrinterConnector>? _baseLogger;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private SerialPort? _serial;

    static PrinterConnector()
    {
        // Ramki są kodowane w windows-1250, dostępnym dopiero po rejestracji dostawcy stron kodowych.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    protected PrinterConnector(PrinterConnectionDetails printerConnectionDetails, ILogger<PrinterConnector> logger)
    {
        _printerConnectionDetails = printerConnectionDetails;
        _baseLogger = logger;
    }

    protected static Encoding FrameEncoding => Encoding.GetEncoding("windows-1250");

    /// <summary>Czas oczekiwania na odpowiedź drukarki; null = domyślne 10 s.</summary>
    public TimeSpan? ResponseTimeout { get; set; }

    /// <summary>Krótszy czas odpowiedzi dla odczytów diagnostycznych.</summary>
    public TimeSpan? DiagnosticReadTimeout { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Czas na nawiązanie połączenia.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

    private TimeSpan EffectiveTimeout => ResponseTimeout ?? TimeSpan.FromSeconds(10);

    protected const byte STXByte = 0x02;
    protected const byte ETXByte = 0x03;

    /// <summary>Czy bufor zawiera już całą ramkę odpowiedzi; domyślnie ramka kończy się ETX.</summary>
    protected virtual bool IsFrameComplete(List<byte> received) => received.Count > 0 && received[^1] == ETXByte;

    protected void OpenConnection()
    {
        // Poprzednie połączenie zawsze jest zamykane — ponowne otwarcie musi działać.
        CloseConnection();
        var d = _printerConnectionDetails;
        try
        {
            if (d.ConnectionType == ConnectionType.SerialPort)
            {
                _serial = new SerialPort(d.SerialPort, d.SerialPortSpeed, Parity.None, 8, StopBits.One)
                {
                    Handshake = d.Handshake,
                    Encoding = FrameEncoding,
                };
                _serial.Open();
            }
            else
            {
                _tcp = new TcpClient { NoDelay = true };
                if (!_tcp.ConnectAsync(d.IpAddress, d.IpPort).Wait(ConnectTimeout))
                    throw new TimeoutException($"Przekroczono czas łączenia z {d.IpAddress}:{d.IpPort}");
                _stream = _tcp.GetStream();
            }
        }
        catch (Exception ex)
        {
            CloseConnection();
            var inner = ex is AggregateException { InnerException: { } ie } ? ie : ex;
            throw new PrinterConnectionException("Nie można połączyć się z drukarką: " + inner.Message, inner);
        }
    }

    protected void CloseConnection()
    {
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        try { if (_serial?.IsOpen == true) _serial.Close(); _serial?.Dispose(); } catch { }
        _stream = null;
        _tcp = null;
        _serial = null;
    }

    /// <summary>
    /// Wysyła ramkę (windows-1250) i czyta odpowiedź do końca ramki. Zwraca całą ramkę razem ze
    /// znacznikami. Błędy łącza, zamknięcie przez drukarkę i przekroczenie czasu zgłaszane są jako
    /// <see cref="PrinterConnectionException"/>.
    /// </summary>
    protected async Task<string> SendFrameAndGetResult(string frame, bool waitForResponse)
    {
        if (_stream == null && _serial == null)
            throw new PrinterConnectionException("Połączenie z drukarką nie jest otwarte");
        byte[] bytes = FrameEncoding.GetBytes(frame);
        using var cts = new CancellationTokenSource(EffectiveTimeout);
        try
        {
            if (_stream != null)
                await _stream.WriteAsync(bytes, cts.Token).ConfigureAwait(false);
            else
                await _serial!.BaseStream.WriteAsync(bytes, cts.Token).ConfigureAwait(false);
            if (!waitForResponse)
                return "";

            var received = new List<byte>();
            var buffer = new byte[1024];
            while (!IsFrameComplete(received))
            {
                int n = _stream != null
                    ? await _stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)
                    : await _serial!.BaseStream.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
                if (n == 0)
                    throw new PrinterConnectionException("Połączenie zostało zamknięte przez drukarkę");
                received.AddRange(buffer.AsSpan(0, n).ToArray());
            }
            return FrameEncoding.GetString(received.ToArray());
        }
        catch (PrinterConnectionException) { throw; }
        catch (OperationCanceledException ex)
        {
            throw new PrinterConnectionException("Przekroczono czas oczekiwania na odpowiedź drukarki", ex);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException or UnauthorizedAccessException)
        {
            throw new PrinterConnectionException("Błąd komunikacji z drukarką: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Otwiera połączenie, wykonuje odczyty diagnostyczne i zamyka połączenie. Błąd łączenia trafia do
    /// <see cref="PrinterDiagnosticsSnapshot.ConnectError"/>, zerwanie w trakcie do ConnectionLost.
    /// </summary>
    protected async Task<PrinterDiagnosticsSnapshot> RunDiagnostics(Func<PrinterDiagnosticsSnapshot, CancellationToken, Task> body, CancellationToken ct)
    {
        var snapshot = new PrinterDiagnosticsSnapshot
        {
            Protocol = _printerConnectionDetails.PrinterProtocol,
            Connection = _printerConnectionDetails.ConnectionType
        };
        var oldTimeout = ResponseTimeout;
        ResponseTimeout = DiagnosticReadTimeout ?? oldTimeout;
        try
        {
            try { OpenConnection(); }
            catch (PrinterConnectionException ex)
            {
                snapshot.ConnectError = ex.InnerException?.Message ?? ex.Message;
                return snapshot;
            }
            try { await body(snapshot, ct).ConfigureAwait(false); }
            catch (PrinterConnectionException ex)
            {
                snapshot.ConnectionLost = true;
                _baseLogger?.LogDebug("Diagnostyka: utracono połączenie z drukarką: {Reason}", ex.Message);
            }
            return snapshot;
        }
        finally
        {
            ResponseTimeout = oldTimeout;
            CloseConnection();
        }
    }

    /// <summary>
    /// Jeden odczyt diagnostyczny: tylko rozkazy z listy dozwolonych, czas i wynik zapisane w
    /// <see cref="PrinterDiagnosticsSnapshot.Reads"/>. Null, gdy odczyt się nie udał.
    /// </summary>
    protected async Task<string?> DiagnosticRead(PrinterDiagnosticsSnapshot snapshot, string command, Func<Task<string>> read, CancellationToken ct)
    {
        DiagnosticCommands.EnsureAllowed(snapshot.Protocol, command);
        ct.ThrowIfCancellationRequested();
        var sw = Stopwatch.StartNew();
        try
        {
            string response = await read().ConfigureAwait(false);
            snapshot.Reads.Add(new DiagnosticRead(DiagnosticCommands.Printable(command), response, null, sw.ElapsedMilliseconds));
            return response;
        }
        catch (PrinterConnectionException ex)
        {
            snapshot.Reads.Add(new DiagnosticRead(DiagnosticCommands.Printable(command), null, ex.Message, sw.ElapsedMilliseconds));
            // Zerwane łącze kończy diagnostykę — kolejne odczyty nie mają sensu.
            throw;
        }
        catch (Exception ex)
        {
            snapshot.Reads.Add(new DiagnosticRead(DiagnosticCommands.Printable(command), null, ex.Message, sw.ElapsedMilliseconds));
            return null;
        }
    }
}
