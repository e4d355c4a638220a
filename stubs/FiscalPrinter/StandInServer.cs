// Stand-in for the TCP interface of a fiscal printer: accepts connections on 127.0.0.1, cuts the
// incoming bytes into protocol frames and answers each one from the shared PrinterState.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FiscalPrinterStandIn;

public interface IProtocolHandler
{
    /// <summary>Odpowiedź na ramkę (null: drukarka nic nie odsyła).</summary>
    string? Handle(string frame);
}

public sealed class StandInServer : IDisposable
{
    static StandInServer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static Encoding Cp1250 => Encoding.GetEncoding("windows-1250");
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Protocol _protocol;
    private readonly IProtocolHandler _handler;
    private readonly PosnetFspServer? _fsp;

    /// <param name="fspPort">Port UDP kopii elektronicznej POSNET (0 — przydzielony przez system).</param>
    public StandInServer(Protocol protocol, PrinterState state, int port = 0, int fspPort = 0)
    {
        _protocol = protocol;
        State = state;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _handler = protocol switch
        {
            Protocol.Posnet => new PosnetHandler(state, () => Port),
            Protocol.Novitus => new NovitusHandler(state),
            _ => new ElzabHandler(state),
        };
        _fsp = protocol == Protocol.Posnet ? new PosnetFspServer(state, fspPort) : null;
    }

    public PrinterState State { get; }

    /// <summary>Port, na którym drukarka słucha (przy porcie 0 — przydzielony przez system).</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Port UDP, na którym POSNET podaje kopię elektroniczną (FSP); null dla innych protokołów.</summary>
    public int? FspPort => _fsp?.Port;

    public void Start()
    {
        _listener.Start();
        _fsp?.Start();
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var pending = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    int n = await stream.ReadAsync(buffer, _stop.Token);
                    if (n == 0) return;
                    pending.AddRange(buffer.AsSpan(0, n).ToArray());
                    while (NextFrame(pending) is { } frame)
                    {
                        string? reply;
                        lock (State.Sync)
                            reply = _handler.Handle(Cp1250.GetString(frame));
                        if (reply != null)
                            await stream.WriteAsync(Cp1250.GetBytes(reply), _stop.Token);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException) { }
        }
    }

    /// <summary>Wycina pierwszą pełną ramkę: STX…ETX (POSNET, ELZAB), ESC P…ESC \ albo bajt ENQ/DLE (NOVITUS).</summary>
    private byte[]? NextFrame(List<byte> pending)
    {
        if (_protocol == Protocol.Novitus)
        {
            if (pending.Count > 0 && pending[0] is 0x05 or 0x10)
            {
                var b = pending[0];
                pending.RemoveAt(0);
                return [b];
            }
            for (int i = 1; i < pending.Count; i++)
                if (pending[i - 1] == 0x1b && pending[i] == (byte)'\\' && i > 1)
                    return Take(pending, i + 1);
            return null;
        }
        int end = pending.IndexOf(0x03);
        return end < 0 ? null : Take(pending, end + 1);
    }

    private static byte[] Take(List<byte> pending, int count)
    {
        var frame = pending.GetRange(0, count).ToArray();
        pending.RemoveRange(0, count);
        return frame;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _fsp?.Dispose();
    }
}
