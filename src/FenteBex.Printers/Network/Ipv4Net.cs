using System.Globalization;

namespace FenteBex.Printers.Network;

/// <summary>Proste operacje na adresach IPv4 zapisanych tekstem (kropkowy zapis).</summary>
public static class Ipv4Net
{
    /// <summary>Adres w postaci kanonicznej (bez zer wiodących i spacji) albo null, gdy to nie jest adres IPv4.</summary>
    public static string? Normalize(string? text)
    {
        if (!TryParse(text, out uint value))
            return null;
        return string.Join('.', new[] { value >> 24, (value >> 16) & 255, (value >> 8) & 255, value & 255 });
    }

    /// <summary>Pusty albo 0.0.0.0 — adres nieustawiony.</summary>
    public static bool IsUnset(string? text) =>
        string.IsNullOrWhiteSpace(text) || (TryParse(text, out uint value) && value == 0);

    public static bool TryParse(string? text, out uint value)
    {
        value = 0;
        var parts = (text ?? "").Trim().Split('.');
        if (parts.Length != 4)
            return false;
        foreach (var part in parts)
        {
            if (part.Length is 0 or > 3 || !part.All(char.IsAsciiDigit)
                || !uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out uint octet) || octet > 255)
                return false;
            value = (value << 8) | octet;
        }
        return true;
    }

    /// <summary>Maska z ciągłych jedynek, od /1 do /30.</summary>
    public static bool IsUsableMask(uint mask)
    {
        if (mask == 0 || mask == uint.MaxValue || mask == 0xFFFFFFFE)
            return false;
        uint inverted = ~mask;
        return (inverted & (inverted + 1)) == 0;
    }

    public static bool SameSubnet(uint a, uint b, uint mask) => (a & mask) == (b & mask);
}
