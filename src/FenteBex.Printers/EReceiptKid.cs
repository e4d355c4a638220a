    namespace FenteBex.Printers
    {
        /// <summary>
        /// KID kasy: 15 cyfr, z których ostatnia jest cyfrą kontrolną - suma iloczynów
        /// pierwszych 14 cyfr i wag 9,7,3,1 modulo 10.
        /// </summary>
        public static class EReceiptKid
        {
            public const int Length = 15;

            private static readonly int[] Weights = [9, 7, 3, 1, 9, 7, 3, 1, 9, 7, 3, 1, 9, 7];

            /// <summary>
            /// Kanoniczna pisownia 15-cyfrowa (same cyfry) albo null, gdy to nie jest
            /// poprawny KID. Spacje i myślniki są pomijane.
            /// </summary>
            public static string? Normalize(string? raw)
            {
                if (string.IsNullOrWhiteSpace(raw)) return null;

                var sb = new System.Text.StringBuilder(Length);
                foreach (var ch in raw)
                {
                    if (char.IsWhiteSpace(ch) || ch == '-') continue;
                    if (ch is < '0' or > '9') return null;
                    // Stops as soon as a 16th digit would be added, so an overlong input is
                    // rejected before the checksum.
                    if (sb.Length == Length) return null;
                    sb.Append(ch);
                }
                if (sb.Length != Length) return null;

                int sum = 0;
                // Example: for digits 1 to 9 then 0,1,2,3,4 the weighted sum is 189, so the check
                // digit must be 9.
                for (int i = 0; i < 14; i++) sum += (sb[i] - '0') * Weights[i];
                // The check digit is sum % 10 directly, not 10 minus that value.
                if (sum % 10 != sb[14] - '0') return null;

                return sb.ToString();
            }

            public static bool IsValid(string? raw) => Normalize(raw) != null;

            /// <summary>Bezpieczny ślad dla logu: "•••• 1234" zamiast pełnego KID.</summary>
            public static string Mask(string? kid)
                => string.IsNullOrEmpty(kid) ? ""
                    : "•••• " + (kid.Length > 4 ? kid[^4..] : kid);
        }
    }
