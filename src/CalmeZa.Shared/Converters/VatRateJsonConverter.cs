/*
 * Parses VAT rates written as plain or percent text into a decimal percentage and formats them for
 * SQL. Both JSON converters accept a number token or a string, send strings through
 * VatRate.TryParse and always write a JSON number back.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Converters;

/// <summary>
/// Stawka VAT zawsze jako liczba procentowa (23 = 23%).
/// </summary>
public static class VatRate
{
    /// <summary>"23,00" / "23.00" / "23" / "23%" -> 23 (puste -> false, rate = 0).</summary>
    public static bool TryParse(string? text, out decimal rate)
    {
        // rate stays 0 on every failure path, including blank input.
        rate = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Example: " 23,00 % " trims to "23,00 %", loses the percent sign, trims to "23,00" and
        // becomes "23.00", parsed as 23.00; a thousands separator leaves two dots and fails.
        var v = text.Trim().TrimEnd('%').Trim().Replace(',', '.');
        return decimal.TryParse(v, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out rate);
    }

    /// <summary>255.5778 -> "255.58" / 23 -> "23" (zawsze kropka dziesietna).</summary>
    public static string ToSqlLiteral(decimal rate) => rate.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>Wartość VAT ze stawki przejdzie przez VatRate (sama liczba  albo tekst z procentem).</summary>
public class VatRateJsonConverter : JsonConverter<decimal>
{
    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:  return reader.GetDecimal();
            // A string that does not parse yields 0 instead of throwing.
            case JsonTokenType.String:  return VatRate.TryParse(reader.GetString(), out var r) ? r : 0;
            default:                    return 0;
        }
    }

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}

public class NullableVatRateJsonConverter : JsonConverter<decimal?>
{
    /// <summary>
    /// Needed so that Read is called for JSON null tokens and can return null.
    /// </summary>
    public override bool HandleNull => true;
    public override decimal? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:    return null;
            case JsonTokenType.Number:  return reader.GetDecimal();
            // Unlike a null token, an unparsable string gives 0, not null.
            case JsonTokenType.String:  return VatRate.TryParse(reader.GetString(), out var r) ? r : 0;
            default:                    return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, decimal? value, JsonSerializerOptions options)
    {
        if (value.HasValue) writer.WriteNumberValue(value.Value);
        else writer.WriteNullValue();
    }
}
