/*
 * Turns VAT rates from JSON into decimals: VatRateJsonConverter reads number tokens directly and
 * hands strings to VatRate.TryParse, mapping parse failures and other tokens to 0. ToSqlLiteral
 * formats a rate with at most two decimals and no trailing zeros, so 21.00 gives "21".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Converters;

/// <summary>Parses VAT rate from API as decimal (e.g. 21, 23) or string "21" / "21%".</summary>
public static class VatRate
{
    /// <summary>
    /// Trims, strips trailing percent signs, trims again and turns commas into dots, so " 23,5 % "
    /// gives 23.5. Inner spaces are rejected, and blank or unparsable input returns false with rate
    /// 0.
    /// </summary>
    public static bool TryParse(string? text, out decimal rate)
    {
        rate = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var s = text.Trim().TrimEnd('%').Trim().Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out rate);
    }

    /// <summary>SQL literal for Subiekt <c>tw_StawkaVAT</c> match (e.g. 21 or 23.5).</summary>
    public static string ToSqlLiteral(decimal rate) =>
        rate.ToString("0.##", CultureInfo.InvariantCulture);
}

public class VatRateJsonConverter : JsonConverter<decimal>
{
    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return VatRate.TryParse(reader.GetString(), out var parsed) ? parsed : 0m;
            case JsonTokenType.Number:
                return reader.GetDecimal();
            default:
                return 0m;
        }
    }

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value);
    }
}
