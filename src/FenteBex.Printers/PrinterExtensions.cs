using System.Text.Json;
using CalmeZa.Shared;

namespace FenteBex.Printers
{
    public static class PrinterExtensions
    {
        /// <summary>Opis wartości z atrybutu Description, a bez niego — nazwa wartości (wspólne z CalmeZa EnumHelper).</summary>
        public static string EnumGetDescription(this Enum value) => value.GetDescription();

        /// <summary>Tekst skrócony do <paramref name="maxLength"/> znaków; null daje pusty tekst.</summary>
        public static string Truncate(string? value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            return value.Length <= maxLength ? value : value[..Math.Max(0, maxLength)];
        }

        /// <summary>
        /// Wartość pola odpowiedzi POSNET: pierwsze pole (po nazwie rozkazu, bez pól '#') zaczynające się
        /// od <paramref name="code"/>, bez kodu. Null, gdy takiego pola nie ma.
        /// </summary>
        public static string? PosnetResponseFieldValue(this string[]? fields, string code)
        {
            if (fields == null)
                return null;
            for (int i = 1; i < fields.Length; i++)
            {
                string field = fields[i];
                if (!field.StartsWith('#') && field.StartsWith(code, StringComparison.Ordinal))
                    return field[code.Length..];
            }
            return null;
        }

        /// <summary>Głęboka kopia przez JSON — zmiany w kopii nie dotykają oryginału.</summary>
        public static T? CloneByJson<T>(this T? value) where T : class =>
            value is null ? null : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
    }
}
