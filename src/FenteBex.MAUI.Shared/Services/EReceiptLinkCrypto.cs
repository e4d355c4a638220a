/*
 * Derives everything for an e-receipt link from one random 16-byte secret. The link carries the
 * secret itself, base64url-encoded after the prefix, format character and retention digit. The
 * storage key carries only the retention and an HMAC-derived ID that does not expose the secret.
 * The body is a JSON envelope, gzipped and encrypted with AES-GCM under an HKDF-derived key, with
 * the object key as associated data, so DecryptBody succeeds only with the same secret and the
 * same object key.
 */
using FenteBex.Printers;
using System.Buffers.Text;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace FenteBex.MAUI.Shared.Services
{
    /// <summary>Tworzy sekret i zaszyfrowaną treść. Sekret nigdy nie trafia do prefiksu ani do logów.</summary>
    public static class EReceiptLinkCrypto
    {
        public const string LinkPrefix = "https://receipt-links.example/";
        public const char FormatVersion = '1';
        public const byte BodyVersion = 1;
        public const int SecretSize = 16, NonceSize = 12, TagSize = 16;
        public const int DefaultRetentionYears = 3;
        public const int MaxReceiptObjectSize = 1 << 20;
        public const int MaxBrandObjectSize = 1 << 20;
        /// <summary>
        /// Distinct info labels keep the object ID and the encryption key unrelated even though
        /// both come from the same secret.
        /// </summary>
        static readonly byte[] ObjInfo = Encoding.ASCII.GetBytes("abepar-obj-v1");
        static readonly byte[] EncInfo = Encoding.ASCII.GetBytes("abepar-enc-v1");
        /// <summary>
        /// Relaxed escaping leaves non-ASCII letters unescaped in the JSON.
        /// </summary>
        static readonly JsonWriterOptions WriterOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(SecretSize);

        /// <summary>
        /// Any value other than 1, 3 or 5 falls back to 3; for example, 2 or 0 become 3.
        /// </summary>
        public static int NormalizeRetention(int years) => years is 1 or 3 or 5 ? years : DefaultRetentionYears;

        public static string Code(ReadOnlySpan<byte> secret)
        {
            EnsureSecret(secret);
            // 16 bytes encode to 22 base64url characters without padding.
            return Base64Url.EncodeToString(secret);
        }

        public static string ObjectId(ReadOnlySpan<byte> secret)
        {
            EnsureSecret(secret);
            // The 32-byte HMAC encodes to 43 characters and is cut to 22.
            return Base64Url.EncodeToString(HMACSHA256.HashData(secret, ObjInfo))[..22];
        }

        /// <summary>
        /// Produces, for example, "e/3/" plus the 22-character ID. RetentionFromObjectKey reads the
        /// digit at index 2 of this layout.
        /// </summary>
        public static string ObjectKey(ReadOnlySpan<byte> secret, int retentionYears) =>
            $"e/{NormalizeRetention(retentionYears)}/{ObjectId(secret)}";

        public static byte[] EncryptionKey(ReadOnlySpan<byte> secret)
        {
            EnsureSecret(secret);
            // HKDF uses an empty salt and yields 16 bytes, so AES-GCM runs with a 128-bit key.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret.ToArray(), SecretSize, [], EncInfo);
        }

        /// <summary>
        /// Retention 5 gives the prefix + "15" + the 22-character code; an invalid retention is
        /// written as 3.
        /// </summary>
        public static string BuildLink(ReadOnlySpan<byte> secret, int retentionYears) =>
            LinkPrefix + FormatVersion + NormalizeRetention(retentionYears).ToString(CultureInfo.InvariantCulture) + Code(secret);

        /// <summary>Odczytuje okres przechowywania z klucza obiektu bez sekretu. Nieprawidłowe dane dają null.</summary>
        public static int? RetentionFromObjectKey(string objectKey) => objectKey is
            { Length: >= 5 } && objectKey.StartsWith("e/", StringComparison.Ordinal) && objectKey[3] == '/'
                ? objectKey[2] switch { '1' => 1, '3' => 3, '5' => 5, _ => null } : null;

        /// <summary>Buduje jawną kopertę v1.</summary>
        public static string BuildEnvelope(string src, string orig, string brandId, int brandVersion, DateTimeOffset timestamp)
        {
            using var ms = new MemoryStream();
            using var w = new Utf8JsonWriter(ms, WriterOptions);
            w.WriteStartObject(); w.WriteNumber("v", 1); w.WriteString("src", src); w.WriteString("orig", orig);
            // The brand is written as JSON null unless it has an ID and a version of at least 1.
            if (string.IsNullOrEmpty(brandId) || brandVersion < 1) w.WriteNull("brand");
            else { w.WriteStartObject("brand"); w.WriteString("id", brandId); w.WriteNumber("ver", brandVersion); w.WriteEndObject(); }
            // The time is converted to UTC and truncated to whole seconds with a Z suffix.
            w.WriteString("ts", timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            w.WriteEndObject(); w.Flush();
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static byte[] Gzip(string text)
        {
            var source = Encoding.UTF8.GetBytes(text);
            using var ms = new MemoryStream();
            // The inner block disposes the gzip stream first so its footer reaches ms before
            // ToArray; leaveOpen keeps ms usable after that.
            using (var gzip = new GZipStream(ms, CompressionLevel.Optimal, true)) gzip.Write(source, 0, source.Length);
            return ms.ToArray();
        }

        /// <summary>Kształt: 1B wersja + 12B nonce + ciphertext + 16B tag.</summary>
        public static byte[] EncryptBody(ReadOnlySpan<byte> secret, string objectKey, string envelopeJson, byte[] nonce = null)
        {
            // A caller-supplied nonce must be exactly 12 bytes; a missing one is generated
            // randomly.
            nonce ??= RandomNumberGenerator.GetBytes(NonceSize);
            if (nonce.Length != NonceSize) throw new ArgumentException("Nonce musi mieć 12 bajtów.", nameof(nonce));
            var key = EncryptionKey(secret);
            var compressed = Gzip(envelopeJson);
            var aad = Encoding.ASCII.GetBytes(objectKey);
            // Layout offsets: the version at 0, the nonce at 1–12, the ciphertext from 13.
            // Example: 100 compressed bytes give a 129-byte body.
            var body = new byte[1 + NonceSize + compressed.Length + TagSize];
            body[0] = BodyVersion;
            nonce.CopyTo(body, 1);
            Span<byte> ciphertext = body.AsSpan(13, compressed.Length), tag = body.AsSpan(13 + compressed.Length, TagSize);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, compressed, ciphertext, tag, aad);
            CryptographicOperations.ZeroMemory(key);
            return body;
        }

        /// <summary>Rozszyfrowuje treść archiwum.</summary>
        public static string DecryptBody(ReadOnlySpan<byte> secret, string objectKey, ReadOnlySpan<byte> body)
        {
            // Any valid body is at least 29 bytes long (version + nonce + tag), and its first byte
            // must be 1.
            if (body.Length < 1 + NonceSize + TagSize || body[0] != BodyVersion)
                throw new CryptographicException("Nieznany format treści e-paragonu.");
            var key = EncryptionKey(secret);
            var nonce = body.Slice(1, NonceSize);
            var ciphertext = body.Slice(13, body.Length - 1 - NonceSize - TagSize);
            var tag = body.Slice(body.Length - TagSize);
            var compressed = new byte[ciphertext.Length];
            using var aes = new AesGcm(key, TagSize);
            // Decrypt throws if the key, nonce, tag or object key differ, so nothing is
            // decompressed then.
            aes.Decrypt(nonce, ciphertext, tag, compressed, Encoding.ASCII.GetBytes(objectKey));
            using var source = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress);
            using var reader = new StreamReader(source, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Only the three protocols listed have a source name; any other protocol throws.
        /// </summary>
        public static string SourceName(PrinterProtocol protocol) => protocol switch
        {
            PrinterProtocol.NOVITUS => "novitus",
            PrinterProtocol.POSNET => "posnet",
            PrinterProtocol.ELZAB => "elzab",
            _ => throw new ArgumentOutOfRangeException(nameof(protocol), protocol, "Nieobsługiwany protokół drukarki"),
        };

        static void EnsureSecret(ReadOnlySpan<byte> secret)
        {
            if (secret.Length != SecretSize) throw new ArgumentException("Sekret linku musi mieć 16 bajtów.", nameof(secret));
        }
    }
}
