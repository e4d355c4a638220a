using BradeZo;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenteBex.MAUI.Shared.Services.Scanning;

/// <summary>
/// Wyciąga klucz licencji z odczytu: GUID z myślnikami albo bez, szukany w całym tekście
/// (także w procent-kodowanym adresie z kodu QR), potem w kształcie nadanym przez
/// <see cref="LicenseKeyNormalizer"/>.
/// </summary>
public static partial class LicenseKeyParser
{
    public static bool TryExtract(string? raw, out string key)
    {
        // Always assigned, so on false the caller gets an empty string, never null.
        key = "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Trim i UnescapeDataString: QR-owy URI bywa procent-kodowany, a skaner dopisuje białe
        // znaki/znaki przerwania linii.
        var text = Uri.UnescapeDataString(raw.Trim());
        var match = GuidInText().Match(text);
        if (!match.Success)
        {
            // GUID rozbity białymi znakami to wciąż jeden klucz, o ile po ich usunięciu ma kształt GUID-a.
            match = GuidInText().Match(new string(text.Where(static c => !char.IsWhiteSpace(c)).ToArray()));
        }

        if (!match.Success)
        {
            return false;
        }

        var normalized = LicenseKeyNormalizer.Normalize(match.Value);
        // The normalised form must still parse as a GUID; if it does not, nothing is returned.
        if (!Guid.TryParse(normalized, out _))
        {
            return false;
        }

        key = normalized;
        return true;
    }

    // 32 cyfry szesnastkowe ze znakiem myślnika albo bez niego, a nie środek dłuższego ciągu.
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![0-9A-Fa-f])[0-9A-Fa-f]{8}-?[0-9A-Fa-f]{4}-?[0-9A-Fa-f]{4}-?[0-9A-Fa-f]{4}-?[0-9A-Fa-f]{12}(?![0-9A-Fa-f])")]
    private static partial System.Text.RegularExpressions.Regex GuidInText();
}
