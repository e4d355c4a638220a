/*
 * Turns a set of scan-format flags into the lowercase format names that the browser's
 * BarcodeDetector uses. It checks each known flag in turn and adds its name, so the list keeps a
 * fixed order whatever order the flags were combined in.
 */
namespace FenteBex.MAUI.Shared.Services.Scanning;

using System.Collections.Generic;
using FenteBex.Printers;

/// <summary>
/// Nazwy formatów kodów dla <c>BarcodeDetector</c> w przeglądarce (np. <c>"ean_13"</c>).
/// </summary>
public static class ScanFormatNames
{
    /// <summary>Dla przeglądarki — takie same nazwy, jakie stosuje <c>BarcodeDetector.getSupportedFormats()</c>.</summary>
    public static IReadOnlyList<string> ForBrowser(ScanFormats formats)
    {
        // An empty selection counts as All. Without this line, None would give an empty list.
        if (formats == ScanFormats.None) formats = ScanFormats.All;
        var result = new List<string>();
        if (formats.HasFlag(ScanFormats.Ean13)) result.Add("ean_13");
        if (formats.HasFlag(ScanFormats.Ean8)) result.Add("ean_8");
        if (formats.HasFlag(ScanFormats.UpcA)) result.Add("upc_a");
        if (formats.HasFlag(ScanFormats.UpcE)) result.Add("upc_e");
        if (formats.HasFlag(ScanFormats.Code128)) result.Add("code_128");
        if (formats.HasFlag(ScanFormats.Code39)) result.Add("code_39");
        if (formats.HasFlag(ScanFormats.Itf)) result.Add("itf");
        if (formats.HasFlag(ScanFormats.QrCode)) result.Add("qr_code");
        // The result can still be empty if the value has only bits that none of the eight checks
        // covers.
        return result;
    }
}
