/*
 * Turns Apilo timestamps and JWT access tokens into DateTimeOffset values. Both helpers return
 * null on empty or malformed input instead of throwing.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CalmeZa.Shared.Apilo
{
    public static class ApiloDates
    {
        /// <summary>
        /// Accepts offsets written as +hh:mm or +hh, or a literal Z, with up to seven optional
        /// fraction digits.
        /// </summary>
        private static readonly string[] Formats =
        {
            "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:sszz",
            "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"
        };

        public static DateTimeOffset? TryParse(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var raw = value.Trim();
            // A four-digit offset without a colon is rewritten to a form the patterns accept, so
            // "+0200" becomes "+02:00".
            if (raw.Length > 5 && raw[raw.Length - 5] is '+' or '-'
                && raw.Substring(raw.Length - 4).All(char.IsDigit))
            {
                raw = raw[..^2] + ":" + raw.Substring(raw.Length - 2);
            }
            // The quoted 'Z' carries no offset, so AssumeUniversal is what makes those values UTC.
            return DateTimeOffset.TryParseExact(raw, Formats,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var result)
                ? result : null;
        }

        /// <summary>
        /// Reads the exp claim, in Unix seconds, from the middle segment without checking the
        /// signature. Base64url is mapped to base64 and padded to a multiple of 4: a length of 10
        /// gets two '='.
        /// </summary>
        public static DateTimeOffset? JwtExpiry(string? token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            var parts = token.Split('.');
            if (parts.Length != 3) return null;
            try
            {
                var encoded = parts[1].Replace('-', '+').Replace('_', '/');
                encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
                using var json = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(encoded));
                return json.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds)
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                    : null;
            }
            catch (Exception error) when (error is FormatException or System.Text.Json.JsonException or ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
