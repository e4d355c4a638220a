/*
 * Turns an 11-digit Hungarian tax number into an EU VAT number of the form "HU" plus its first
 * eight digits. Separators and an optional HU prefix are stripped first. The ninth character must
 * be 1, 2, 3 or 5, and the weighted check digit must hold; otherwise the result is null.
 */
using System.Linq;

namespace CalmeZa.Shared.Utilities;

public static class HungarianTaxNumber
{
    public const string CountryCode = "HU";

    private static readonly int[] CheckDigitWeights = { 9, 7, 3, 1, 9, 7, 3 };

    public static string? ToEuVatNumber(string? taxNumber)
    {
        if (string.IsNullOrWhiteSpace(taxNumber)) return null;

        // Keeps only letters and digits and upper-cases them, so "hu 12345678-2-42" becomes
        // "HU12345678242" before the prefix is removed.
        var digits = new string(taxNumber.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (digits.StartsWith(CountryCode, System.StringComparison.Ordinal))
            digits = digits[CountryCode.Length..];

        if (digits.Length != 11 || !digits.All(c => c is >= '0' and <= '9'))
            return null;

        switch (digits[8])
        {
            case '1' or '2' or '3' or '5':
                break;
            default:
                return null;
        }

        var eightDigits = digits[..8];
        return HasValidCheckDigit(eightDigits)
          ? CountryCode + eightDigits
          : null;
    }

    /// <summary>
    /// Conversion is attempted only for country HU (trimmed, case-insensitive); on failure or for
    /// other countries the input comes back as given.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(taxNumber))]
    public static string? NormalizeForCountry(string? taxNumber, string? countryCode)
        => string.Equals(countryCode?.Trim(), CountryCode, System.StringComparison.OrdinalIgnoreCase)
          ? ToEuVatNumber(taxNumber) ?? taxNumber
          : taxNumber;

    public static bool HasValidCheckDigit(string eightDigits)
    {
        if (eightDigits.Length != 8 || !eightDigits.All(c => c is >= '0' and <= '9'))
            return false;

        var result = 0;
        // The seven weights cover digits one to seven; digit eight is the check digit.
        for (var i = 0; i < CheckDigitWeights.Length; i++)
            result += (eightDigits[i] - '0') * CheckDigitWeights[i];

        // For "12345676" the weighted sum is 9+14+9+4+45+42+21 = 144, so (10 - 4) % 10 = 6 matches
        // the last digit. The outer % 10 turns a remainder of 0 into check digit 0.
        var checkDigit = (10 - result % 10) % 10;
        return checkDigit == eightDigits[7] - '0';
    }
}
