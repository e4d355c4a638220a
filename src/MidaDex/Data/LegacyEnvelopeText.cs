using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MidaDex.Data;

/// <summary>Wrapper used before raw UTF-8 became the canonical stored text format.
/// It remains readable; new writers emit raw text, never this format.</summary>
internal static class LegacyEnvelopeText
{
    internal const string Prefix = "\u001EABLogs:";

    // Bounds the transient decoded allocation. Supplied envelope fields are rejected above
    // these limits; the declared length must also exactly match the decompressed length.
    private const int MaxDecodedBytes = 16_777_216;
    /// <summary>
    /// Strict decoding throws on invalid byte sequences instead of substituting replacement
    /// characters, so a damaged payload is rejected rather than shown altered.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static bool IsEnvelope(string value) => value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Decodes one MidaDex transport envelope. Raw strings and unknown envelopes
    /// are returned unchanged. Corrupt known envelopes are also returned unchanged,
    /// so an untrusted database cannot become a decompression bomb.</summary>
    internal static bool TryDecode(string value, out string decoded)
    {
        // Raw text and unrecognised envelopes pass through as they are; a false result leaves
        // decoded equal to the stored string.
        decoded = value;
        if (!IsEnvelope(value)) return true;

        ReadOnlySpan<char> payload = value.AsSpan(Prefix.Length);
        if (payload.StartsWith("P1:".AsSpan(), StringComparison.Ordinal))
        {
            // The plain variant carries its text directly after "P1:", so only the prefix and tag
            // are removed.
            decoded = value[(Prefix.Length + 3)..];
            return true;
        }
        // The compressed variant is not decoded in the browser, and any other tag is reported as a
        // failure.
        if (!payload.StartsWith("B1:".AsSpan(), StringComparison.Ordinal) || OperatingSystem.IsBrowser()) return false;

        payload = payload[3..];
        int separator = payload.IndexOf(':');
        // NumberStyles.None rejects signs and whitespace, so the declared length must be plain
        // digits within 1..MaxDecodedBytes before anything is allocated.
        if (separator <= 0 || !int.TryParse(payload[..separator], NumberStyles.None, CultureInfo.InvariantCulture,
                out int decodedLength) || decodedLength <= 0 || decodedLength > MaxDecodedBytes) return false;
        payload = payload[(separator + 1)..];
        // The envelope carries a 64-character SHA-256 hex digest.
        if (payload.Length < 66 || payload[64] != ':') return false;

        ReadOnlySpan<char> expectedHash = payload[..64];
        ReadOnlySpan<char> base64 = payload[65..];
        // Brotli never expands incompressible input beyond this envelope slack; this
        // bounds the Base64 string allocation before it is materialized.
        if (base64.Length > 22_369_624) return false;
        byte[] compressed;
        try
        {
            compressed = Convert.FromBase64String(base64.ToString());
        }
        catch (FormatException)
        {
            return false;
        }

        // The buffer is exactly the declared size, so a stream that would inflate further cannot
        // finish as Done with everything written.
        byte[] bytes = new byte[decodedLength];
        // Rejecting unconsumed input or a short write makes the declared length exact, and
        // trailing bytes after the compressed stream also fail.
        using (var decoder = new BrotliDecoder())
        if (decoder.Decompress(compressed, bytes, out int consumed, out int written) != OperationStatus.Done
            || consumed != compressed.Length || written != decodedLength) return false;

        // The digest is taken over the decompressed bytes, and hex of either case is accepted.
        if (!expectedHash.Equals(Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            decoded = StrictUtf8.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
