using System.IO.Compression;
using System.Text;
using System.Text.Json;
using CalmeZa.Shared.Eparagon.EParagonResponses;

namespace CalmeZa.Shared.Eparagon
{
    public static class FiscalJwsDecoder
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Dekoduje ładunek JWS e-paragonu (nagłówek.ładunek.podpis). Podpis nie jest sprawdzany.
        /// Zwraca null, gdy tokena nie da się odczytać.
        /// </summary>
        public static JWSPayloadDecoded? DecodeJws(string jws)
        {
            if (string.IsNullOrWhiteSpace(jws))
                return null;

            var parts = jws.Trim().Split('.');
            if (parts.Length != 3)
                return null;

            try
            {
                var payload = Base64UrlDecode(parts[1]);
                // Ładunek bywa skompresowany (deflate); jawny JSON zaczyna się od '{'.
                var json = Encoding.UTF8.GetString(payload).TrimStart();
                if (!json.StartsWith('{'))
                    json = Inflate(payload);

                return JsonSerializer.Deserialize<JWSPayloadDecoded>(json, Options);
            }
            catch (Exception ex) when (ex is FormatException or JsonException or InvalidDataException)
            {
                return null;
            }
        }

        private static byte[] Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        private static string Inflate(byte[] bytes)
        {
            using var input = new MemoryStream(bytes);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var reader = new StreamReader(deflate, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
