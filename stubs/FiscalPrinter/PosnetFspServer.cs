// Stand-in for the electronic copy of a POSNET printer, read over FSP on UDP (127.0.0.1, port 2121
// unless set otherwise): VersionInfo, GetDir, GetFile and Bye only. Every receipt the stand-in
// printed, cancelled ones too, is one file EJ0/DOC/<d>/<dd>/<dd>/<8-digit printout number>.BIN.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FiscalPrinterStandIn;

public sealed class PosnetFspServer : IDisposable
{
    private const byte CcVersion = 16, CcErr = 64, CcGetDir = 65, CcGetFile = 66, CcBye = 74;
    private static readonly DateTime Epoch2000 = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly UdpClient _udp;
    private readonly PrinterState _state;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>Klucz sesji każdego klienta; pakiety odbierane są po kolei, więc bez blokady.</summary>
    private readonly Dictionary<IPEndPoint, ushort> _keys = [];

    public PosnetFspServer(PrinterState state, int port)
    {
        _state = state;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void Start() => _ = Loop();

    private async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult packet;
            try { packet = await _udp.ReceiveAsync(_stop.Token); }
            catch (SocketException) when (!_stop.IsCancellationRequested) { continue; } // klient zniknął (ICMP)
            catch (Exception) { return; }
            if (Answer(packet.Buffer, packet.RemoteEndPoint) is not { } reply) continue;
            try { await _udp.SendAsync(reply, packet.RemoteEndPoint, _stop.Token); }
            catch (SocketException) { }
            catch (Exception) { return; }
        }
    }

    /// <summary>Suma 8-bitowa z przeniesieniem: długość pakietu i jego bajty, bez pola sumy.</summary>
    private static byte Checksum(byte[] p)
    {
        uint sum = (uint)p.Length;
        for (int i = 0; i < p.Length; i++)
            if (i != 1) sum += p[i];
        return (byte)(sum + (sum >> 8));
    }

    /// <summary>Odpowiedź na pakiet; null — pakiet pominięty (zła suma, obcy klucz), klient ponowi.</summary>
    private byte[]? Answer(byte[] b, IPEndPoint from)
    {
        if (b.Length < 12) return null;
        int dataLength = b[6] << 8 | b[7];
        if (12 + dataLength > b.Length || b[1] != Checksum(b)) return null;
        var key = (ushort)(b[2] << 8 | b[3]);
        // Pierwszy pakiet klienta (klucz 0) dostaje klucz sesji; powtórka pierwszego pakietu też.
        if (!_keys.TryGetValue(from, out var session))
        {
            if (key != 0) return null;
            _keys[from] = session = (ushort)Random.Shared.Next(1, 65536);
        }
        else if (key != session && key != 0) return null;

        var sequence = (ushort)(b[4] << 8 | b[5]);
        var position = (uint)(b[8] << 24 | b[9] << 16 | b[10] << 8 | b[11]);
        // Rozmiar bloku w polu extra, za ścieżką.
        int block = b.Length >= 14 + dataLength ? b[12 + dataLength] << 8 | b[13 + dataLength] : 512;
        var path = Encoding.ASCII.GetString(b, 12, dataLength).TrimEnd('\0').Trim('/');
        byte[]? data;
        string error = "Brak pliku lub katalogu";
        lock (_state.Sync)
        {
            // Plik powstaje dopiero, gdy jest potrzebny: przy pobraniu albo dla rozmiaru w listingu.
            var files = _state.Printouts.ToDictionary(p => PathOf(p.No));
            switch (b[0])
            {
                case CcVersion: data = Z("POSNET FSP (stand-in) 1.0"); break;
                case CcBye: data = []; _keys.Remove(from); break;
                case CcGetDir: data = Listing(files, path, block) is { } listing ? Slice(listing, position, block) : null; break;
                case CcGetFile: data = files.TryGetValue(path, out var file) ? Slice(Bin(file), position, block) : null; break;
                default: data = null; error = "Nieobsługiwane polecenie"; break;
            }
        }
        return Packet(data is null ? CcErr : b[0], session, sequence, position, data ?? Z(error));
    }

    private static byte[] Packet(byte command, ushort key, ushort sequence, uint position, byte[] data)
    {
        var p = new byte[12 + data.Length];
        p[0] = command;
        p[2] = (byte)(key >> 8); p[3] = (byte)key;
        p[4] = (byte)(sequence >> 8); p[5] = (byte)sequence;
        p[6] = (byte)(data.Length >> 8); p[7] = (byte)data.Length;
        Be32(p, 8, position);
        data.CopyTo(p, 12);
        p[1] = Checksum(p);
        return p;
    }

    private static byte[] Slice(byte[] all, uint position, int block) =>
        position >= all.Length ? [] : all[(int)position..(int)Math.Min(all.Length, position + block)];

    private static byte[] Z(string text) => [.. Encoding.ASCII.GetBytes(text), 0];

    private static string PathOf(int printoutNo)
    {
        var n = printoutNo.ToString("D8");
        return $"EJ0/DOC/{n[1]}/{n[2..4]}/{n[4..6]}/{n}.BIN";
    }

    /// <summary>
    /// Listing katalogu w blokach: wpis = czas (u32, sekundy od 1970), rozmiar (u32), typ (1 plik,
    /// 2 katalog), nazwa z NUL, wyrównany do 4 B; pełny blok kończy wpis typu 0x2a i zera do
    /// rozmiaru bloku, cały listing — wpis typu 0. Null: katalogu nie ma.
    /// </summary>
    private byte[]? Listing(Dictionary<string, Printout> files, string directory, int block)
    {
        var entries = files.Where(f => f.Key.StartsWith(directory + "/", StringComparison.Ordinal))
            .Select(f => (Path: f.Key[(directory.Length + 1)..], f.Value))
            .GroupBy(f => f.Path.Split('/')[0])
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.First().Path.Contains('/') ? (Name: g.Key, Directory: true, Size: 0) : (Name: g.Key, Directory: false, Size: Bin(g.First().Value).Length))
            .ToList();
        if (entries.Count == 0) return null;
        var time = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var listing = new List<byte>();
        int blockStart = 0;
        void Header(uint size, byte type)
        {
            var h = new byte[9];
            Be32(h, 0, type == 0x2a || type == 0 ? 0 : time);
            Be32(h, 4, size);
            h[8] = type;
            listing.AddRange(h);
        }
        foreach (var (name, isDirectory, size) in entries)
        {
            int length = (9 + name.Length + 1 + 3) & ~3;
            // Wpis i znacznik po nim muszą się zmieścić w bloku.
            if (listing.Count - blockStart + length + 9 > block)
            {
                Header(0, 0x2a);
                listing.AddRange(new byte[blockStart + block - listing.Count]);
                blockStart = listing.Count;
            }
            Header((uint)size, isDirectory ? (byte)2 : (byte)1);
            listing.AddRange(Encoding.ASCII.GetBytes(name));
            listing.Add(0);
            while ((listing.Count & 3) != 0) listing.Add(0);
        }
        Header(0, 0);
        return [.. listing];
    }

    /// <summary>
    /// Plik paragonu: rekordy z 6-bajtowym nagłówkiem (typ i długość z nagłówkiem, big-endian):
    /// D (typ dokumentu, czas wydruku, numer wydruku, fiskalny), A (typ, fiskalny, anulowany, numer
    /// paragonu, czas zakończenia, numer unikatowy, kasjer), s (suma BCD w groszach, waluta),
    /// Y (IDZ) i 0xc0 (JWS e-paragonu). Czasy w sekundach od 2000-01-01 UTC.
    /// </summary>
    private byte[] Bin(Printout p)
    {
        var t = p.Receipt;
        var file = new List<byte>();
        void Record(int type, byte[] body)
        {
            int length = 6 + body.Length;
            file.AddRange([0, 0, (byte)(type >> 8), (byte)type, (byte)(length >> 8), (byte)length]);
            file.AddRange(body);
        }
        var d = new byte[10];
        d[0] = 1;
        Be32(d, 1, Seconds(t.Started));
        Be32(d, 5, (uint)p.No);
        d[9] = 1;
        Record('D', d);
        var a = new byte[65];
        a[0] = 1; a[1] = 1; a[2] = (byte)(p.Cancelled ? 1 : 0);
        Be32(a, 3, (uint)p.ReceiptNo);
        Be32(a, 7, Seconds(p.At));
        Encoding.ASCII.GetBytes(_state.UniqueNo[..Math.Min(14, _state.UniqueNo.Length)]).CopyTo(a, 11);
        if (t.Cashier is { Length: > 0 } cashier)
            Encoding.GetEncoding("windows-1250").GetBytes(cashier[..Math.Min(32, cashier.Length)]).CopyTo(a, 33);
        Record('A', a);
        var s = new byte[15];
        var digits = p.Total.ToString("D12");
        for (int i = 0; i < 6; i++)
            s[i] = (byte)((digits[2 * i] - '0') << 4 | (digits[2 * i + 1] - '0'));
        Encoding.ASCII.GetBytes("PLN").CopyTo(s, 12);
        Record('s', s);
        if (!string.IsNullOrEmpty(t.Idz))
            Record('Y', Encoding.ASCII.GetBytes(t.Idz[..Math.Min(30, t.Idz.Length)]));
        if (p.EReceipt is { } doc)
            Record(0xc0, Encoding.ASCII.GetBytes(doc.Jws));
        return [.. file];
    }

    private static uint Seconds(DateTime at) => (uint)(at.ToUniversalTime() - Epoch2000).TotalSeconds;

    private static void Be32(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}
