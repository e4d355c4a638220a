/*
 * Rewrites a string so that every character it keeps can be encoded in the Windows-1250 code page.
 * Characters that already encode are copied unchanged. Any other character is replaced through the
 * manual table or, failing that, by stripping combining accents after Unicode decomposition.
 * Replacement characters that still cannot be encoded are dropped.
 */
using System.Globalization;
using System.Text;

namespace CalmeZa.Shared.Utilities;

public static class TransliterationHelper
{
    /// <summary>
    /// Keys are Unicode scalar values compared against Rune.Value. The table is consulted only for
    /// characters that fail CanEncode, so entries for characters Windows-1250 already holds have no
    /// effect. An entry with an empty value removes the character from the output.
    /// </summary>
    private static readonly Dictionary<int, string> ManualMap = new()
    {
        // Cyrillic
        {0x0410, "A"}, {0x0411, "B"}, {0x0412, "V"}, {0x0413, "G"}, {0x0414, "D"}, {0x0415, "E"},
        {0x0401, "Yo"}, {0x0416, "Zh"}, {0x0417, "Z"}, {0x0418, "I"}, {0x0419, "Y"},
        {0x041A, "K"}, {0x041B, "L"}, {0x041C, "M"}, {0x041D, "N"}, {0x041E, "O"},
        {0x041F, "P"}, {0x0420, "R"}, {0x0421, "S"}, {0x0422, "T"}, {0x0423, "U"},
        {0x0424, "F"}, {0x0425, "Kh"}, {0x0426, "Ts"}, {0x0427, "Ch"}, {0x0428, "Sh"}, {0x0429, "Sch"},
        {0x042C, ""}, {0x042A, ""}, {0x042B, "Y"}, {0x042D, "E"}, {0x042E, "Yu"}, {0x042F, "Ya"},
        {0x0430, "a"}, {0x0431, "b"}, {0x0432, "v"}, {0x0433, "g"}, {0x0434, "d"}, {0x0435, "e"},
        {0x0451, "yo"}, {0x0436, "zh"}, {0x0437, "z"}, {0x0438, "i"}, {0x0439, "y"},
        {0x043A, "k"}, {0x043B, "l"}, {0x043C, "m"}, {0x043D, "n"}, {0x043E, "o"},
        {0x043F, "p"}, {0x0440, "r"}, {0x0441, "s"}, {0x0442, "t"}, {0x0443, "u"},
        {0x0444, "f"}, {0x0445, "kh"}, {0x0446, "ts"}, {0x0447, "ch"}, {0x0448, "sh"}, {0x0449, "sch"},
        {0x044C, ""}, {0x044A, ""}, {0x044B, "y"}, {0x044D, "e"}, {0x044E, "yu"}, {0x044F, "ya"},
        
        // Greek
        {0x0391, "A"}, {0x0392, "V"}, {0x0393, "G"}, {0x0394, "D"}, {0x0395, "E"}, {0x0396, "Z"},
        {0x0397, "I"}, {0x0398, "Th"}, {0x0399, "I"}, {0x039A, "K"}, {0x039B, "L"}, {0x039C, "M"},
        {0x039D, "N"}, {0x039E, "X"}, {0x039F, "O"}, {0x03A0, "P"}, {0x03A1, "R"}, {0x03A3, "S"},
        {0x03A4, "T"}, {0x03A5, "Y"}, {0x03A6, "F"}, {0x03A7, "Ch"}, {0x03A8, "Ps"}, {0x03A9, "O"},
        {0x03B1, "a"}, {0x03B2, "v"}, {0x03B3, "g"}, {0x03B4, "d"}, {0x03B5, "e"}, {0x03B6, "z"},
        {0x03B7, "i"}, {0x03B8, "th"}, {0x03B9, "i"}, {0x03BA, "k"}, {0x03BB, "l"}, {0x03BC, "m"},
        {0x03BD, "n"}, {0x03BE, "x"}, {0x03BF, "o"}, {0x03C0, "p"}, {0x03C1, "r"}, {0x03C3, "s"},
        {0x03C2, "s"}, {0x03C4, "t"}, {0x03C5, "y"}, {0x03C6, "f"}, {0x03C7, "ch"}, {0x03C8, "ps"}, {0x03C9, "o"},

        // Romanian, typographic punctuation and symbols
        {0x0219, "s"}, {0x0218, "S"}, {0x021B, "t"}, {0x021A, "T"}, {0x201C, "\""}, {0x201D, "\""}, {0x201E, "\""}, {0x2013, "-"}, {0x2014, "-"}, {0x2026, "..."},
        {0x00A9, "(C)"}, {0x00AE, "(R)"}, {0x2122, "(TM)"}
    };

    public static string TransliterateToWindows1250(this string input)
    {
        // ExceptionFallback makes GetBytes throw instead of substituting a replacement character,
        // and CanEncode relies on that exception to detect unencodable input.
        var encoding = Encoding.GetEncoding(1250, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        var sb = new StringBuilder();

        // Enumerating runes rather than chars keeps surrogate pairs together, so a character
        // outside the Basic Multilingual Plane is tested and replaced as one unit. A null input
        // throws here.
        foreach (var rune in input.EnumerateRunes())
        {
            if (CanEncode(rune, encoding))
            {
                sb.Append(rune.ToString());
            }
            else
            {
                var transliteration = TransliterateRune(rune);
                // Each replacement rune is checked again, and any that cannot be encoded is
                // skipped. For example, a CJK ideograph has no table entry and no accent to strip,
                // so it contributes nothing.
                foreach (var tRune in transliteration.EnumerateRunes())
                {
                    if (CanEncode(tRune, encoding))
                    {
                        sb.Append(tRune.ToString());
                    }
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Encodes the single rune, discards the bytes and treats any exception as "cannot encode".
    /// </summary>
    private static bool CanEncode(Rune rune, Encoding encoding)
    {
        try
        {
            encoding.GetBytes(rune.ToString());
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string TransliterateRune(Rune rune)
    {
        if (ManualMap.TryGetValue(rune.Value, out var manual))
        {
            return manual;
        }

        // Example: ā (a with macron) is not in Windows-1250, so it decomposes into "a" plus a
        // combining macron. The mark is dropped and "a" is returned.
        var normalized = rune.ToString().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
