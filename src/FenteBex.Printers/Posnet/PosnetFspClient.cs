using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FenteBex.Printers.Posnet;

/// <summary>
/// Odczyt pliku kopii elektronicznej z drukarki Posnet (FSP po UDP, port 2121).
/// <para>
/// Pakiet = 12-bajtowy nagłówek big-endian: Cmd(1) Chks(1) Key(2) Sequence(2)
/// Data length(2) Position(4), potem dane i sekwencja extra. Suma kontrolna:
/// 8-bitowa z przeniesieniem, liczona z polem Chks wyzerowanym.
/// </para>
/// <para>
/// Klient jest ściśle odczytowy: jedyne wysyłane polecenia to VersionInfo (16),
/// GetDir (65), GetFile (66), Bye (74) i Stat (77). Każde inne polecenie FSP
/// jest odrzucane przed wysłaniem.
/// </para>
/// </summary>
public sealed class PosnetFspClient : IDisposable
{
    /// <summary>
    /// Only the Posnet FSP read traffic on this UDP port is handled here.
    /// </summary>
    public const int Port = 2121;

    internal const byte CcVersion = 16;
    /// <summary>
    /// This code only ever arrives in a reply and is never sent, so it is left out of
    /// ReadOnlyCommands.
    /// </summary>
    internal const byte CcErr     = 64; // @
    internal const byte CcGetDir  = 65; // A
    internal const byte CcGetFile = 66; // B
    internal const byte CcBye     = 74; // J
    internal const byte CcStat    = 77; // M

    /// <summary>Polecenia WYŁĄCZNIE odczytowe — tylko one mogą być wysłane.</summary>
    private static readonly HashSet<byte> ReadOnlyCommands =
        [CcVersion, CcGetDir, CcGetFile, CcBye, CcStat];

    /// <summary>
    /// Block size requested by GetDir and GetFile, sent as the extra field.
    /// </summary>
    internal const int Payload = 512;

    /// <summary>
    /// Czas oczekiwania na odpowiedź w kolejnych podejściach (retransmisjach).
    /// </summary>
    private static readonly int[] AttemptTimeoutsMs = [1500, 2500, 4000, 6000];

    /// <summary>
    /// Sends one packet, waits at most the given milliseconds and returns every datagram collected;
    /// an empty list means the attempt timed out.
    /// </summary>
    private readonly Func<byte[], int, CancellationToken, Task<IReadOnlyList<byte[]>>> _exchange;
    private readonly UdpClient? _udp;
    /// <summary>
    /// Zero until the first verified reply, then echoed in every later request.
    /// </summary>
    private ushort _key; // sesyjny, z odpowiedzi
    private ushort _seq;
    public PosnetFspClient(string ip, int port = Port)
    {
        var endpoint = new IPEndPoint(IPAddress.Parse(ip), port);
        // The socket family follows the address, so IPv6 works as well as IPv4.
        _udp = new UdpClient(endpoint.AddressFamily);
        // A connected UDP socket only receives datagrams from this endpoint.
        _udp.Connect(endpoint);
        var udp = _udp;
        _exchange = async (packet, timeoutMs, ct) =>
        {
            await udp.SendAsync(packet, ct).ConfigureAwait(false);
            // The linked source lets the caller's cancellation propagate, while this attempt's own
            // timeout only ends the wait.
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timer.CancelAfter(timeoutMs);
            var replies = new List<byte[]>();
            try
            {
                var first = await udp.ReceiveAsync(timer.Token).ConfigureAwait(false);
                replies.Add(first.Buffer);
                // Drains datagrams already queued without waiting; stale replies to earlier
                // attempts arrive here too and are filtered by sequence in SendAsync.
                while (udp.Available > 0)
                    replies.Add((await udp.ReceiveAsync(timer.Token).ConfigureAwait(false)).Buffer);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // timeout tego podejścia — zwróć, co przyszło (być może nic)
            }
            return (IReadOnlyList<byte[]>)replies;
        };
    }

    /// <summary>Wstrzyknięty transport (testy).</summary>
    internal PosnetFspClient(Func<byte[], int, CancellationToken, Task<IReadOnlyList<byte[]>>> exchange)
        => _exchange = exchange;

    /// <summary>
    /// Wersja serwera FSP drukarki, telegram VersionInfo(16).
    /// </summary>
    public async Task<string> VersionAsync(CancellationToken ct = default)
    {
        var reply = await SendAsync(CcVersion, [], 0, [], ct).ConfigureAwait(false);
        return AsciiZ(reply.Data);
    }

    /// <summary>
    /// Listing katalogu (GetDir(65)), blok po bloku.
    /// </summary>
    public async Task<List<FspEntry>> ListAsync(string directory, CancellationToken ct = default)
    {
        var entries = new List<FspEntry>();
        uint pos = 0;
        // The 10000-block cap ends the loop if the server never sends an end marker.
        for (var block = 0; block < 10000; block++)
        {
            // pos is a byte offset into the listing, not an entry index.
            var reply = await SendAsync(CcGetDir, Path(directory), pos, Word(Payload), ct).ConfigureAwait(false);
            if (reply.Data.Length == 0) break;
            var done = ParseDirectoryBlock(reply.Data, entries);
            pos += (uint)reply.Data.Length;
            if (done) break; // koniec katalogu (typ 0)
        }
        return entries;
    }

    /// <summary>
    /// Pobiera plik blok po bloku (GetFile(66)); <c>null</c> jeśli nie istnieje.
    /// </summary>
    public async Task<byte[]?> GetFileAsync(string path, int maxBytes, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        uint pos = 0;
        // The file must be strictly smaller than maxBytes. With maxBytes 1024 and a 1024-byte
        // file, two 512-byte blocks reach the limit, the loop stops before the empty end reply,
        // and the call throws. A maxBytes of zero or less throws at once.
        while (ms.Length < maxBytes)
        {
            PosnetFspClient.Reply reply;
            // Only an error on the first block means the file is missing; an error later in the
            // transfer propagates.
            try
            {
                reply = await SendAsync(CcGetFile, Path(path), pos, Word(Payload), ct).ConfigureAwait(false);
            }
            catch (FspServerException) when (pos == 0)
            {
                return null; // brak pliku — serwer odpowiada błędem
            }
            // An empty block marks the end of the file.
            if (reply.Data.Length == 0) break;
            ms.Write(reply.Data);
            pos += (uint)reply.Data.Length;
        }
        if (ms.Length >= maxBytes)
            throw new InvalidDataException($"Plik {path} w pamięci drukarki jest większy niż {maxBytes} B.");
        return ms.ToArray();
    }

    /// <summary>
    /// Opcjonalny telegram Bye(74) kończący sesję. Brak lub błąd odpowiedzi jest nieistotny.
    /// </summary>
    public async Task ByeAsync(CancellationToken ct = default)
    {
        try { await SendAsync(CcBye, [], 0, [], ct, attempts: 1).ConfigureAwait(false); } catch (Exception ex) when (ex is TimeoutException or FspServerException) { }
    }

    internal async Task<PosnetFspClient.Reply> SendAsync(byte command, byte[] data, uint position, byte[] extra,
        CancellationToken ct, int attempts = 4)
    {
        // Checked before the sequence advances, so a rejected command leaves _seq unchanged.
        if (!ReadOnlyCommands.Contains(command))
            throw new InvalidOperationException(
                $"Polecenie FSP 0x{command:X2} nie jest odczytem — program go nie wysyła.");

        _seq++; // ta sama sekwencja na retransmisjach
        // The packet is built once and resent unchanged, so a late reply to an earlier attempt
        // still matches the current sequence. _seq wraps from 65535 to 0.
        var packet = Build(command, _key, _seq, position, data, extra);
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // Attempts past the table reuse its last timeout; four attempts wait at most
            // 1500+2500+4000+6000 = 14000 ms.
            var replies = await _exchange(packet,
                AttemptTimeoutsMs[Math.Min(attempt, AttemptTimeoutsMs.Length - 1)], ct).ConfigureAwait(false);
            foreach (var bytes in replies)
            {
                // Frames with a bad checksum or another sequence are skipped, not treated as
                // errors.
                if (Parse(bytes) is not { } reply || reply.Sequence != _seq) continue;
                _key = reply.Key; // klucz przyjmujemy tylko z zweryfikowanej odpowiedzi
                // The key is taken from an Err reply too, before the exception is thrown.
                if (reply.Command == CcErr) throw new FspServerException(AsciiZ(reply.Data));
                return reply;
            }
        }
        // With attempts set to 0 this is reached without sending anything.
        throw new TimeoutException("Drukarka nie odpowiada na odczyt kopii elektronicznej (UDP 2121).");
    }

    internal static byte[] Build(byte command, ushort key, ushort sequence, uint position, byte[] data, byte[] extra)
    {
        // Data length counts only data, so the server finds extra right after it.
        var p = new byte[12 + data.Length + extra.Length];
        p[0] = command;
        Be16(p, 2, key);
        Be16(p, 4, sequence);
        Be16(p, 6, (ushort)data.Length);
        Be32(p, 8, position);
        data.CopyTo(p, 12);
        extra.CopyTo(p, 12 + data.Length);
        // suma 8-bitowa od długości pakietu i jego bajtów, z dodanym przeniesieniem
        uint sum = (uint)p.Length;
        foreach (var b in p) sum += b;
        // Chks is still zero here because the array is fresh and this byte is set last. For
        // example, a 14-byte packet whose bytes sum to 300 gives 314 = 0x13A; 0x13A + 0x1 = 0x13B,
        // stored as 0x3B.
        p[1] = (byte)(sum + (sum >> 8));
        return p;
    }

    /// <summary>
    /// Null gdy ramka krótka lub suma kontrolna się nie zgadza. Przyjmowana jest
    /// suma liczona z długością pakietu i bez niej.
    /// </summary>
    internal static PosnetFspClient.Reply? Parse(byte[] b)
    {
        if (b.Length < 12) return null;
        var dataLen = (b[6] << 8) | b[7];
        // Bytes after the data become Extra.
        if (12 + dataLen > b.Length) return null;
        // Polecenia nie sprawdzamy — odpowiedź Err(64) rozpoznaje wywołujący.
        uint sum = 0;
        for (int i = 0; i < b.Length; i++)
        {
            if (i != 1) sum += b[i]; // pole Chks pominięte
        }
        uint sum0 = sum + (uint)b.Length; // wariant z długością pakietu
        var chk = (byte)(sum + (sum >> 8));
        var chk0 = (byte)(sum0 + (sum0 >> 8));
        if (b[1] != chk && b[1] != chk0) return null;
        return new PosnetFspClient.Reply(
            b[0],
            (ushort)((b[2] << 8) | b[3]),
            (ushort)((b[4] << 8) | b[5]),
            U32(b, 8),
            b[12..(12 + dataLen)],
            b[(12 + dataLen)..]
        );
    }

    // Wpis katalogu: u32 BE mtime | u32 BE size | u8 type | name + NUL,
    // następny wpis wyrównany do 4 B. Typ 0x00 kończy katalog (zwraca true),
    // typ 0x2a kończy bieżący blok (zwraca false — czytamy następny blok).
    internal static bool ParseDirectoryBlock(byte[] d, List<FspEntry> entries)
    {
        int o = 0;
        // An entry needs 9 header bytes before its type can be read; a shorter tail ends the
        // block.
        while (o + 9 <= d.Length)
        {
            var type = d[o + 8];
            if (type == 0x00) return true;  // koniec katalogu
            if (type == 0x2a) return false; // koniec bloku
            // Type 1 is a file and 2 a directory; any other type aborts the whole listing.
            if (type is not (1 or 2)) throw new InvalidDataException($"Nieznany wpis katalogu FSP (typ {type}).");
            var np = o + 9;
            // The name runs to the first NUL after the header, and the next entry starts at the
            // following 4-byte boundary. For example, an entry at 0 named "abc" has its NUL at 12,
            // so the next entry starts at 16.
            var rel = Array.IndexOf(d, (byte)0x00, np);
            if (rel < 0) return false; // obcięta odpowiedź
            // The modification time is Unix seconds, converted to UTC.
            entries.Add(new FspEntry(
                DateTimeOffset.FromUnixTimeSeconds((long)U32(d, o)).UtcDateTime,
                U32(d, o + 4),
                type == 2,
                Encoding.Latin1.GetString(d, np, rel - np)));
            // następny wpis wyrównany do 4 B
            o = rel + 1;
            while ((o & 3) != 0) o++;
        }
        return false; // ucięta odpowiedź — nie kończymy listingu na ślepo
    }

    private static byte[] Path(string p)
    {
        // Encoding.ASCII turns non-ASCII characters into '?', so such names are sent altered. The
        // data length sent includes the trailing NUL.
        var b = Encoding.ASCII.GetBytes(p); // ścieżka zakończona NUL
        var ret = new byte[b.Length + 1];
        int i = 0;
        ((ReadOnlySpan<byte>)b).CopyTo(ret.AsSpan(i));
        i += b.Length;
        ret[i] = 0x00;
        return ret;
    }

    /// <summary>
    /// Values above 65535 keep only their low 16 bits; 512 becomes 0x02 0x00.
    /// </summary>
    private static byte[] Word(int v) => [(byte)(v >> 8), (byte)v];

    private static void Be16(byte[] b, int o, ushort v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
    private static void Be32(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }

    internal static uint U32(byte[] b, int o)
        => ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

    private static string AsciiZ(byte[] d)
    {
        // Latin1 maps every byte to one character, so decoding never fails; without a NUL the
        // whole array is used.
        var i = Array.IndexOf(d, (byte)0x00);
        return Encoding.Latin1.GetString(d, 0, i < 0 ? d.Length : i);
    }

    /// <summary>
    /// Data and Extra are new arrays sliced from the frame.
    /// </summary>
    internal sealed record Reply(byte Command, ushort Key, ushort Sequence, uint Position, byte[] Data, byte[] Extra);

    /// <summary>
    /// _udp is null when a transport was injected, so Dispose then does nothing.
    /// </summary>
    public void Dispose() => _udp?.Dispose();
}

public sealed record FspEntry(DateTime Modified, uint Size, bool IsDirectory, string Name);

public sealed class FspServerException : Exception
{
    public FspServerException(string message) : base(message) { }
}
