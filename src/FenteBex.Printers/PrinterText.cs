/*
 * Clean first composes the text with FormC, then handles each character in a fixed order. It keeps
 * the character, or turns whitespace and control characters into a space, or substitutes from
 * Replacements, or drops a lone surrogate half, or else keeps only the allowed pieces of its
 * compatibility decomposition. CollapseSpaces does the final pass, and ItemName builds on Clean.
 */
using System.Text;

namespace FenteBex.Printers
{
    /// <summary>
    /// Czyści tekst przed wysłaniem do drukarki fiskalnej: zostawia bazowe ASCII i polskie litery, typowe znaki
    /// typograficzne (cudzysłowy, myślniki, €, ligatury itp.) zamienia na odpowiedniki ASCII, pozostałe rozkłada
    /// normalizacją Unicode, a znaki bez odpowiednika usuwa.
    /// </summary>
    public static class PrinterText
    {
        private const string PolishLetters = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ";

        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            // Composing matters for Polish text typed as a base letter plus a combining mark: 'a'
            // followed by U+0328 becomes the allowed 'ą' instead of ending up as a bare 'a'.
            string n = Normalize(text, NormalizationForm.FormC);
            StringBuilder sb = new StringBuilder(n.Length);
            foreach (char c in n)
            {
                // Replacements is checked before decomposition because some of its characters,
                // such as 'ß' or 'æ', have no compatibility decomposition and would otherwise be
                // dropped.
                if (IsAllowed(c))
                    sb.Append(c);
                else if (char.IsWhiteSpace(c) || char.IsControl(c))
                    sb.Append(' ');
                else if (Replacements.TryGetValue(c, out string rep))
                    sb.Append(rep);
                else if (char.IsSurrogate(c))
                    continue; // połówki par surogatów są pomijane
                else
                    AppendDecomposed(sb, c);
            }
            return CollapseSpaces(sb);
        }

        /// <summary>
        /// Clean runs before Truncate, so the length limit applies to the printable text. TrimEnd
        /// then removes any space left at the end of the shortened result.
        /// </summary>
        public static string ItemName(string name, int maxLength)
            => PrinterExtensions.Truncate(Clean(name), maxLength).TrimEnd();

        private static bool IsAllowed(char c) => (c >= 32 && c <= 126) || PolishLetters.Contains(c);

        // Rozkład zgodności Unicode (FormKD), np. „é" → „e"; ukośnik ułamkowy (⁄) zamieniany na zwykły ukośnik.
        private static void AppendDecomposed(StringBuilder sb, char c)
        {
            string d = Normalize(c.ToString(), NormalizationForm.FormKD);
            foreach (char d2 in d)
            {
                // For example, '½' decomposes to '1', U+2044, '2' and prints as "1/2". 'é'
                // decomposes to 'e' plus a combining acute, and only the 'e' is kept.
                if (d2 == '\u2044')
                {
                    sb.Append('/');
                    continue;
                }
                // Spaces produced by a decomposition are dropped, as is any piece outside the
                // allowed set, so a character with no allowed piece vanishes.
                if (d2 != ' ' && IsAllowed(d2))
                    sb.Append(d2);
            }
        }

        // Niepoprawne surogaty rzucają ArgumentException — wtedy zostawiamy tekst bez normalizacji.
        private static string Normalize(string text, NormalizationForm form)
        {
            try
            {
                return text.Normalize(form);
            }
            catch (System.ArgumentException)
            {
                // Clean then works on the unnormalized characters, where its surrogate branch
                // skips the broken halves.
                return text;
            }
        }

        private static string CollapseSpaces(StringBuilder sb)
        {
            StringBuilder sb2 = new StringBuilder(sb.Length);
            bool pendingSpace = false;
            foreach (char c in sb.ToString())
            {
                if (c == ' ')
                {
                    // Spaces are only noted, never copied directly. Leading spaces are dropped, a
                    // run becomes one space written just before the next character, and trailing
                    // spaces never appear: "  a   b  " gives "a b".
                    if (sb2.Length > 0)
                        pendingSpace = true;
                }
                else
                {
                    if (pendingSpace)
                        sb2.Append(' ');
                    pendingSpace = false;
                    sb2.Append(c);
                }
            }
            return sb2.ToString();
        }

        /// <summary>
        /// Only consulted for characters that are neither allowed nor whitespace or control. Empty
        /// strings delete a symbol, and mapped spaces, as for bullets, are later merged by
        /// CollapseSpaces.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<char, string> Replacements = new System.Collections.Generic.Dictionary<char, string>
        {
            [TmMark] = "", // znak towarowy
            ['\u00AE'] = "", // ®
            ['\u00A9'] = "", // ©
            ['\u2120'] = "", // ℠
            ['\u2117'] = "", // ℗
            ['\u2018'] = "'", ['\u2019'] = "'", ['\u201A'] = "'", ['\u201B'] = "'",
            ['\u2032'] = "'", ['\u00B4'] = "'", ['\u02BC'] = "'", // ‘ ’ ‚ ‛ ′ ´ ʼ
            ['\u201C'] = "\"", ['\u201D'] = "\"", ['\u201E'] = "\"", ['\u201F'] = "\"",
            ['\u2033'] = "\"", ['\u00AB'] = "\"", ['\u00BB'] = "\"", // “ ” „ ‟ ″ « »
            ['\u2010'] = "-", ['\u2011'] = "-", ['\u2012'] = "-", ['\u2013'] = "-",
            ['\u2014'] = "-", ['\u2015'] = "-", ['\u2212'] = "-", // ‐ ‑ ‒ – — ― −
            ['\u2022'] = " ", ['\u00B7'] = " ", ['\u2219'] = " ", // • · ∙
            ['\u00D7'] = "x", ['\u00F7'] = "/", // × ÷
            ['\u00B5'] = "u", ['\u03BC'] = "u", // µ μ
            ['\u20AC'] = "EUR", // €
            ['\u00DF'] = "ss", ['\u1E9E'] = "SS", // ß ẞ
            ['\u00E6'] = "ae", ['\u00C6'] = "AE", // æ Æ
            ['\u0153'] = "oe", ['\u0152'] = "OE", // œ Œ
            ['\u00F8'] = "o", ['\u00D8'] = "O", // ø Ø
            ['\u0111'] = "d", ['\u0110'] = "D", // đ Đ
            ['\u00F0'] = "d", ['\u00D0'] = "D", // ð Ð
            ['\u00FE'] = "th", ['\u00DE'] = "Th", // þ Þ
            ['\u0131'] = "i", // ı
        };

        /// <summary>
        /// As a const it is fixed at compile time, so the Replacements initializer above can use it
        /// even though it is declared first.
        /// </summary>
        private const char TmMark = '\u2122'; // ™
    }
}
