using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using FenteBex.MAUI.Shared.Data;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using StbImageSharp;
using StbImageWriteSharp;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Outcome of putting one product picture away — every path returns this instead of throwing, so
/// the page (and the API) show a clear message.
/// </summary>
public sealed record PosImageResult(string? FileName, string? Error)
{
    public bool Ok => FileName != null;
    public static PosImageResult Fail(string error) => new(null, error);
}

public sealed class PosImageOptions
{
    /// <summary>Longest side of the stored, thumbnailed picture, in pixels.</summary>
    public int MaxDimension { get; set; } = 400;

    /// <summary>JPEG quality 1-100 for photos.</summary>
    public int JpegQuality { get; set; } = 80;

    /// <summary>The biggest <i>source</i> we will even look at, BEFORE downscaling: <b>5 MB</b>.</summary>
    public long MaxSourceBytes { get; set; } = 5 * 1024 * 1024;

    /// <summary>The biggest picture we will store <i>without</i> processing — a WebP already small enough to serve.</summary>
    public long MaxPassthroughBytes { get; set; } = 1024 * 1024;

    /// <summary>
    /// Decompression-bomb guard: a small file can declare a huge image.
    /// <see cref="StbImageSharp.ImageInfo.FromStream"/> reads only the header, so this is checked
    /// BEFORE the full decode.
    /// </summary>
    public long MaxPixels { get; set; } = 40_000_000;

    public TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromSeconds(20);
}

/// <summary>
/// The product pictures of the POS, kept as files in one directory. A product names its picture
/// by file name in <c>ImagePath</c>; a periodic sweep removes files that nothing references any more.
/// </summary>
[LogSource("Kasa")]
public sealed partial class PosImageStore(string directory, IDbContextFactory<ApplicationDbContext> dbFactory,
    IHttpClientFactory httpFactory, PosImageOptions options, TimeProvider time, ILogger<PosImageStore> log)
{
    public const string HttpClientName = "PosImages";
    public const string FolderName = "pos-images";

    /// <summary>
    /// A picture is named by a random guid plus its extension (<c>&lt;guid>.&lt;ext></c>), never by a
    /// name the browser sent. Anything else is refused before it becomes a path on disk.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{32}\\.(jpg|webp)$")]
    private static partial Regex FileNamePattern();

    /// <summary>The directory that holds the products' pictures.</summary>
    public string Directory => directory;

    /// <summary>Whether <c>fileName</c> is one of our own pictures' names.</summary>
    public static bool IsValidFileName(string? fileName) => fileName != null && FileNamePattern().IsMatch(fileName);

    /// <summary>
    /// The path of a stored picture, or <c>null</c> if the name is not one of ours or the file is gone.
    /// </summary>
    public string? GetPath(string? fileName)
    {
        if (!IsValidFileName(fileName)) return null;
        var path = Path.Combine(directory, fileName!);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The URL the browser asks the service for. The cache-buster is the file name itself
    /// (it changes whenever the picture does), so the image can be cached for a long time.
    /// </summary>
    public static string? ServiceUrl(PosProduct product)
        => product.ImagePath is { } path ? $"/kasa/img/{product.Id}?v={Uri.EscapeDataString(path)}" : null;

    public static string ContentType(string fileName)
        => fileName.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ? "image/webp" : "image/jpeg";

    /// <summary>
    /// Opens a stored picture for serving over HTTP. Shared-read, so the sweep may delete it while a
    /// transfer is in flight.
    /// </summary>
    public Stream? OpenRead(string? fileName)
    {
        var path = GetPath(fileName);
        if (path == null) return null;
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    /// <summary>A whole small picture as a data URI.</summary>
    public async Task<string?> GetDataUriAsync(string? fileName, CancellationToken ct)
    {
        var path = GetPath(fileName);
        if (path == null) return null;
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        return "data:" + ContentType(fileName!) + ";base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Downscales (only if needed) and stores an uploaded picture in the directory, returns its file
    /// name (<c>&lt;guid>.&lt;ext></c>), which the product then uses as its <c>ImagePath</c>.
    /// </summary>
    public async Task<PosImageResult> SaveAsync(byte[] data, CancellationToken ct)
    {
        if (data.Length == 0) return PosImageResult.Fail("Plik zdjęcia jest pusty.");
        if (data.Length > options.MaxSourceBytes)
            return PosImageResult.Fail($"Zdjęcie jest za duże (najwyżej {options.MaxSourceBytes / 1024 / 1024} MB).");
        byte[] stored;
        string ext;
        if (IsWebp(data))
        {
            // Already compact and needs no re-encoding — keep the format.
            if (data.Length > options.MaxPassthroughBytes)
                return PosImageResult.Fail("Zdjęcie WebP większe niż 1 MB — zapisz je jako JPG albo PNG.");
            stored = data;
            ext = "webp";
        }
        else
        {
            try
            {
                stored = MakeThumbnail(data);
            }
            catch (PosImageException ex)
            {
                return PosImageResult.Fail(ex.Message);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IndexOutOfRangeException or OverflowException)
            {
                // A truncated or corrupt file can throw from deep inside the decoder — that is a user error, not a server fault.
                log.LogWarning(ex, "Kasa|Nie udało się odczytać zdjęcia ({Bytes} B)", data.Length);
                return PosImageResult.Fail("Nie udało się odczytać zdjęcia — użyj pliku JPG albo PNG.");
            }
            ext = "jpg";
        }
        System.IO.Directory.CreateDirectory(directory);
        var fileName = Guid.NewGuid().ToString("N") + "." + ext; // written to a temp name first, then renamed — a crash never leaves a half file
        var path = Path.Combine(directory, fileName);
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, stored, ct).ConfigureAwait(false);
        File.Move(temp, path, true);
        return new PosImageResult(fileName, null);
    }

    /// <summary>A capped read of a stream, then the same rules as the byte overload.</summary>
    public async Task<PosImageResult> SaveAsync(Stream stream, CancellationToken ct)
    {
        var data = await ReadLimitedAsync(stream, options.MaxSourceBytes, ct).ConfigureAwait(false);
        return data == null
            ? PosImageResult.Fail($"Zdjęcie jest za duże (najwyżej {options.MaxSourceBytes / 1024 / 1024} MB).")
            : await SaveAsync(data, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads a picture from an address. The same magic-byte and size rules as
    /// <see cref="SaveAsync(byte[], CancellationToken)"/> apply, and a missing/slow host is answered
    /// with a clear message, not a 500.
    /// </summary>
    public async Task<PosImageResult> DownloadAsync(string? url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return PosImageResult.Fail("Adres zdjęcia musi zaczynać się od http:// albo https://.");
        try
        {
            // Own timeout, linked with the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(options.DownloadTimeout);
            var client = httpFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("image/*"));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return PosImageResult.Fail($"Nie udało się pobrać zdjęcia (serwer odpowiedział {(int)response.StatusCode}).");
            if (response.Content.Headers.ContentLength is { } length && length > options.MaxSourceBytes)
                return PosImageResult.Fail($"Zdjęcie pod adresem jest za duże (najwyżej {options.MaxSourceBytes / 1024 / 1024} MB).");
            var type = response.Content.Headers.ContentType?.MediaType;
            if (type != null && !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                && type != "application/octet-stream") // some hosts send a picture with no type — the magic bytes judge
                return PosImageResult.Fail("Pod adresem nie ma zdjęcia.");
            await using var body = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            var data = await ReadLimitedAsync(body, options.MaxSourceBytes, timeout.Token).ConfigureAwait(false);
            return data == null
                ? PosImageResult.Fail($"Zdjęcie pod adresem jest za duże (najwyżej {options.MaxSourceBytes / 1024 / 1024} MB).")
                : await SaveAsync(data, ct).ConfigureAwait(false);
        }
        // Our own timeout fired, not the caller's cancel.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return PosImageResult.Fail("Pobieranie zdjęcia trwało za długo.");
        }
        catch (HttpRequestException ex)
        {
            // Host gone / refused / no network.
            log.LogWarning("Kasa|Nie pobrano zdjęcia z {Host}: {Reason}", uri.Host, ex.Message);
            return PosImageResult.Fail("Nie udało się pobrać zdjęcia — sprawdź adres i połączenie z internetem.");
        }
    }

    /// <summary>
    /// Connection of the <see cref="HttpClientName"/> client: a picture address (or a redirect)
    /// that leads to this machine, the local network or a link-local host is refused before any
    /// request is sent.
    /// </summary>
    public static async ValueTask<Stream> ConnectPublicAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var host = context.DnsEndPoint.Host;
        var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        var address = addresses.FirstOrDefault(IsPublic)
            ?? throw new HttpRequestException($"{host} nie jest adresem publicznym.");
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(address, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static bool IsPublic(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal
            || address.Equals(IPAddress.IPv6Any))
            return false;
        if (address.AddressFamily != AddressFamily.InterNetwork) return true;
        var b = address.GetAddressBytes();
        return b[0] switch
        {
            0 or 10 or 127 => false,
            100 => b[1] is < 64 or > 127,
            169 => b[1] != 254,
            172 => b[1] is < 16 or > 31,
            192 => b[1] != 168,
            _ => true
        };
    }

    /// <summary>Deletes a stored picture; returns false (without a throw) if it was already gone.</summary>
    public bool Delete(string? fileName)
    {
        var path = GetPath(fileName);
        if (path == null) return false;
        try { File.Delete(path); return true; }
        catch (IOException ex)
        {
            log.LogWarning(ex, "Kasa|Nie usunięto zdjęcia {File}", fileName);
            return false;
        }
    }

    /// <summary>
    /// Points a product at a picture (or at none). Setting a <b>different</b> file name is what tells the
    /// browser to load the new picture — the URL changes.
    /// </summary>
    public async Task SetProductImageAsync(int productId, string? fileName, string? sourceUrl, CancellationToken ct)
    {
        if (fileName != null && !IsValidFileName(fileName)) throw new ArgumentException("Zła nazwa pliku zdjęcia.", nameof(fileName));
        var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using (db)
        {
            var now = time.GetUtcNow().UtcDateTime;
            await db.PosProducts.Where(p => p.Id == productId).ExecuteUpdateAsync(s => s
                .SetProperty(p => p.ImagePath, fileName)
                .SetProperty(p => p.ImageUrl, sourceUrl)
                .SetProperty(p => p.UpdatedAt, now), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes picture files nothing references any more: named by no product, older than
    /// <paramref name="minAge"/> (a day by default) and not named by an import backup that can still be
    /// undone. Abandoned <c>.tmp</c> files of the same age go too.
    /// </summary>
    public async Task<int> CleanupOrphansAsync(TimeSpan? minAge, CancellationToken ct)
    {
        if (!System.IO.Directory.Exists(directory)) return 0;
        var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using (db)
        {
            var used = (await db.PosProducts.AsNoTracking().Where(p => p.ImagePath != null)
                .Select(p => p.ImagePath).ToListAsync(ct).ConfigureAwait(false)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var backups = await db.PosImportBackups.AsNoTracking().Where(b => b.UndoneAt == null)
                .Select(b => b.Json).ToListAsync(ct).ConfigureAwait(false); // snapshots still waiting for an undo
            var cutoff = time.GetUtcNow().UtcDateTime - (minAge ?? TimeSpan.FromDays(1));
            var removed = 0;
            foreach (var path in System.IO.Directory.EnumerateFiles(directory))
            {
                var name = Path.GetFileName(path);
                if (name.EndsWith(".tmp", StringComparison.Ordinal)
                    && File.GetLastWriteTimeUtc(path) < cutoff) File.Delete(path); // abandoned write
                else if (IsValidFileName(name) && !used.Contains(name) && File.GetLastWriteTimeUtc(path) < cutoff
                    && !backups.Any(b => b.Contains(name, StringComparison.Ordinal)) // a backup still needs it for an undo
                    && Delete(name))
                    removed++;
            }
            if (removed > 0)
                log.LogInformation("Kasa|Usunięto {Count} nieużywanych zdjęć towarów", removed);
            return removed;
        }
    }

    // ------------------------------------------------------------------ //
    // Pure helpers, exposed so the tests can pin the pixel exact behaviour.
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Downscales the picture only when it is bigger than the box, keeps the whole picture (no cropping)
    /// and re-encodes it as a JPEG.
    /// </summary>
    internal byte[] MakeThumbnail(byte[] data)
    {
        // Header only — learns the size WITHOUT allocating the pixels.
        ImageInfo? info;
        using (var check = new MemoryStream(data, writable: false))
            info = ImageInfo.FromStream(check);
        if (info is not { Width: > 0, Height: > 0 })
            throw new PosImageException("To nie jest zdjęcie, które umiemy odczytać — użyj pliku JPG albo PNG.");
        if ((long)info.Value.Width * info.Value.Height > options.MaxPixels)
            throw new PosImageException("Zdjęcie ma za dużą rozdzielczość — zmniejsz je przed wgraniem.");
        var decoded = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); // 4 bytes per pixel
        var width = decoded.Width;
        var height = decoded.Height;
        var pixels = decoded.Data;
        (width, height, pixels) = ApplyOrientation(width, height, pixels, JpegOrientation(data));
        var flat = FlattenOnWhite(pixels);
        var scale = Math.Min(1.0, (double)options.MaxDimension / Math.Max(width, height));
        var outWidth = Math.Max(1, (int)Math.Round(width * scale));
        var outHeight = Math.Max(1, (int)Math.Round(height * scale));
        if (outWidth != width || outHeight != height)
        {
            flat = Downscale(flat, width, height, outWidth, outHeight);
        }
        using var output = new MemoryStream();
        new ImageWriter().WriteJpg(flat, outWidth, outHeight, StbImageWriteSharp.ColorComponents.RedGreenBlue, output, options.JpegQuality);
        return output.ToArray();
    }

    /// <summary>
    /// RGBA → RGB over white. A JPEG has no alpha, so a transparent picture lands on white.
    /// </summary>
    internal static byte[] FlattenOnWhite(byte[] rgba)
    {
        var rgb = new byte[rgba.Length / 4 * 3];
        for (int source = 0, target = 0; source < rgba.Length; source += 4, target += 3)
        {
            var alpha = rgba[source + 3];
            if (alpha == 255)
            {
                rgb[target] = rgba[source];
                rgb[target + 1] = rgba[source + 1];
                rgb[target + 2] = rgba[source + 2];
                continue;
            }
            var opposite = 255 - alpha; // the white showing through
            rgb[target] = (byte)((rgba[source] * alpha + 255 * opposite + 127) / 255);
            rgb[target + 1] = (byte)((rgba[source + 1] * alpha + 255 * opposite + 127) / 255);
            rgb[target + 2] = (byte)((rgba[source + 2] * alpha + 255 * opposite + 127) / 255);
        }
        return rgb;
    }

    /// <summary>
    /// Shrinks an RGB image to <paramref name="tw"/>&#xD7;<paramref name="th"/> by averaging, one
    /// <i>tile</i> of source pixels per output pixel (box filtering, not just decimation).
    /// </summary>
    internal static byte[] Downscale(byte[] src, int sw, int sh, int tw, int th)
    {
        var dst = new byte[tw * th * 3];
        var xStep = (double)sw / tw;
        var yStep = (double)sh / th;
        for (var y = 0; y < th; y++)
        {
            var y0 = (int)(y * yStep);
            var y1 = Math.Max(y0 + 1, Math.Min(sh, (int)Math.Ceiling((y + 1) * yStep)));
            for (var x = 0; x < tw; x++)
            {
                var x0 = (int)(x * xStep);
                var x1 = Math.Max(x0 + 1, Math.Min(sw, (int)Math.Ceiling((x + 1) * xStep)));
                long r = 0, g = 0, b = 0;
                var n = 0;
                for (var sy = y0; sy < y1; sy++)
                {
                    var row = sy * sw * 3;
                    for (var sx = x0; sx < x1; sx++)
                    {
                        var i = row + sx * 3;
                        r += src[i];
                        g += src[i + 1];
                        b += src[i + 2];
                        n++;
                    }
                }
                var j = (y * tw + x) * 3;
                dst[j] = (byte)(r / n);
                dst[j + 1] = (byte)(g / n);
                dst[j + 2] = (byte)(b / n);
            }
        }
        return dst;
    }

    /// <summary>
    /// The EXIF orientation of a JPEG — 1 even when there is nothing to say. StbImageSharp hands back
    /// pixels exactly as stored, which for a phone photo taken in portrait are the sensor's landscape rows.
    /// </summary>
    internal static int JpegOrientation(byte[] d)
    {
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return 1; // not a JPEG
        var p = 2;
        while (p + 4 < d.Length && d[p] == 0xFF)
        {
            var marker = d[p + 1];
            var length = (d[p + 2] << 8) | d[p + 3]; // includes its own two bytes
            if (marker == 0xE1 && p + 10 < d.Length && d[p + 4] == 'E' && d[p + 5] == 'x' && d[p + 6] == 'i' && d[p + 7] == 'f')
            {
                // The TIFF header is right after "Exif\0\0"; pointers inside it count from ITS
                // first byte, and a stray length must never read past the data.
                var tiff = p + 10;
                if (tiff + 8 > d.Length) return 1;
                var le = d[tiff] == 'I'; // "II" little-endian, "MM" big-endian
                int U16(int at) => at + 1 >= d.Length ? 0 : le ? d[at] | (d[at + 1] << 8) : (d[at] << 8) | d[at + 1];
                int U32(int at) => at + 3 >= d.Length ? 0 : le ? d[at] | (d[at + 1] << 8) | (d[at + 2] << 16) | (d[at + 3] << 24) : (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
                var ifd = tiff + U32(tiff + 4); // 0th IFD, TIFF-relative
                var entries = U16(ifd);
                for (var i = 0; i < entries; i++)
                {
                    var e = ifd + 2 + i * 12;
                    if (e + 12 > d.Length) break;
                    if (U16(e) == 0x0112) // Orientation
                    {
                        var value = U16(e + 8);
                        return value is >= 1 and <= 8 ? value : 1;
                    }
                }
                return 1;
            }
            if (marker is 0xD9 or 0xDA) break; // out of metadata and into the pixels
            p += 2 + length;
        }
        return 1;
    }

    /// <summary>
    /// Turns the stored RGBA pixels upright according to the EXIF orientation.
    /// Returns the SOURCE array — and its geometry — when there is nothing to do.
    /// </summary>
    internal static (int Width, int Height, byte[] Rgba) ApplyOrientation(int w, int h, byte[] src, int orientation)
    {
        if (orientation is < 2 or > 8) return (w, h, src);
        var swap = orientation is >= 5 and <= 8; // EXIF orders 5-8 are the transposes
        var dw = swap ? h : w;
        var dh = swap ? w : h;
        var dst = new byte[src.Length];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                (int x, int y) target = orientation switch
                {
                    2 => (w - 1 - x, y),         // mirrored
                    3 => (w - 1 - x, h - 1 - y), // rotated 180
                    4 => (x, h - 1 - y),         // mirrored, upside down
                    5 => (y, x),                 // transpose
                    6 => (h - 1 - y, x),         // rotated 90 CW
                    7 => (h - 1 - y, w - 1 - x), // transverse
                    _ => (y, w - 1 - x),         // rotated 90 CCW (8)
                };
                Buffer.BlockCopy(src, (y * w + x) * 4, dst, (target.y * dw + target.x) * 4, 4);
            }
        return (dw, dh, dst);
    }

    /// <summary>A WebP file starts <c>RIFF....WEBP</c>.</summary>
    internal static bool IsWebp(byte[] d) =>
        d.Length > 12 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F'
        && d[8] == 'W' && d[9] == 'E' && d[10] == 'B' && d[11] == 'P';

    /// <summary>
    /// Reads at most <paramref name="limit"/> bytes, or returns <c>null</c> the moment one more arrives —
    /// so a remote address that streams without end never fills the memory.
    /// </summary>
    private static async Task<byte[]?> ReadLimitedAsync(Stream stream, long limit, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int received;
        while ((received = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            if (ms.Length + received > limit) return null;
            ms.Write(buffer, 0, received);
        }
        return ms.ToArray();
    }

    private sealed class PosImageException(string message) : Exception(message);
}
