/*
 * Holds the bracketed order placeholder tags and fills a note template from a tag-to-value map.
 * RenderNoteTemplate first substitutes the supplied values. It then blanks any known tag still
 * left, strips every remaining bracketed fragment, turns escaped newlines into line breaks and
 * transliterates the text.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace CalmeZa.Shared.Common
{
    public static class Templates
    {
        /// <summary>
        /// Public mutable static list shared by all callers; BaselinkerNoteTags and
        /// RenderNoteTemplate read it at call time, so changes show up in both.
        /// </summary>
        public static List<string> OrderTags = new List<string>()
        {
            "[id_platnosci]",
            "[numery_przesylek]",
            "[numer_zamowienia_zewnetrzny]",
            "[numer_zamowienia_oms]",
            "[login_klienta]",
            "[email_klienta]",
            "[sposob_wysylki]",
            "[sposob_platnosci]",
            "[zrodlo_zamowienia]",
            "[imie_klienta]",
            "[nazwisko_klienta]",
            "[komentarz_klienta]",
            "[sposob_wysylki_zrodlo]",
            "[adres_dostawy]",
            "[suma_zamowienia]",
            "[suma_zamowienia_bez_przesylki]",
            "[koszt_dostawy]",
            "[data_zlozenia]",
            "[data_zlozenia_pelna]",
            "[punkt_odbioru]",
            "[adres_punktu_odbioru]"
        };

        /// <summary>
        /// Tagi dostępne WYŁĄCZNIE dla Baselinkera (opisy zamówień) - celowo NIE trafiają do
        /// <see cref="OrderTags"/>.
        /// </summary>
        public static List<string> BaselinkerOnlyTags = new List<string>()
        {
            "[komentarz_sprzedawcy]"
        };

        /// <summary>Tagi dostępne w szablonie notki BL (wspólne z ERP bez [id_platnosci] + BL-only).</summary>
        public static IEnumerable<string> BaselinkerNoteTags =>
            OrderTags.Where(t => t != "[id_platnosci]").Concat(BaselinkerOnlyTags);

        public static string RenderNoteTemplate(string template, IReadOnlyDictionary<string, string> tags)
        {
            string result = template;
            foreach (KeyValuePair<string, string> kvp in tags)
            {
                // A null value is replaced with an empty string, so the tag disappears instead of
                // failing.
                if (result.Contains(kvp.Key))
                    result = result.Replace(kvp.Key, kvp.Value ?? "");
            }
            foreach (string tag in OrderTags.Concat(BaselinkerOnlyTags))
            {
                if (result.Contains(tag))
                    result = result.Replace(tag, "");
            }
            // The lazy match removes each [...] within one line, including brackets that came from
            // substituted values; e.g. "Nr [numer_zamowienia_oms] [x]" with value 12 gives "Nr 12
            // ".
            result = Regex.Replace(result, @"\[.*?\]", "");
            // Turns the two-character sequence backslash-n into a CRLF line break.
            result = result.Replace("\\n", "\r\n");
            return Utilities.TransliterationHelper.TransliterateToWindows1250(result);
        }
    }
}
