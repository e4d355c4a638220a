using System.Globalization;
using FenteBex.Printers;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Czyta pole <see cref="Receipt.ErpOrderKey"/> i wyłuskuje z niego numer zamówienia BaseLinkera.
/// </summary>
public static class ErpBaseOrderKey
{
    /// <summary>
    /// Najdłuższy fragment klucza pokazywany w komunikacie błędu.
    /// </summary>
    private const int MaxShownKeyLength = 60;

    /// <summary>
    /// Czy klucz zamówienia z ERP dotyczy paragonu: oznaczanie w BaseLinkerze jest włączone,
    /// a paragon nie został wystawiony w aplikacji.
    /// </summary>
    public static bool Applies(FiscalUserSettings settings, Receipt receipt) =>
        ErpBaseReceiptMarker.IsEnabled(settings) && !ReceiptSources.IsIssuedInApp(receipt.Source);

    /// <summary>
    /// Klucz dotyczy paragonu, ale nie zawiera numeru zamówienia BaseLinkera.
    /// </summary>
    public static bool IsInvalid(FiscalUserSettings settings, Receipt receipt) =>
        Applies(settings, receipt) && !ErpOrderNumber.TryGetBaseOrderId(receipt.ErpOrderKey, out _);

    /// <summary>
    /// Numer zamówienia BaseLinkera z klucza ERP, gdy klucz dotyczy paragonu i daje się odczytać;
    /// w przeciwnym razie <paramref name="current"/>.
    /// </summary>
    public static string? OrderIdFor(FiscalUserSettings settings, Receipt receipt, string? current) =>
        Applies(settings, receipt) && ErpOrderNumber.TryGetBaseOrderId(receipt.ErpOrderKey, out var orderId)
            ? orderId.ToString(CultureInfo.InvariantCulture)
            : current;

    /// <summary>
    /// Komunikat o kluczu, który nie jest numerem zamówienia.
    /// </summary>
    public static string InvalidKeyMessage(string? rawKey)
    {
        // Blank or null keys show as "(puste)"; others are trimmed before the length check.
        var shown = string.IsNullOrWhiteSpace(rawKey) ? "(puste)" : rawKey.Trim();
        // A 75-character key is cut to its first 60 characters followed by an ellipsis.
        if (shown.Length > MaxShownKeyLength)
            shown = shown[..MaxShownKeyLength] + "…";
        return "Nie oznaczono paragonu w BaseLinkerze: pole dokumentu „" + shown +
               "” nie jest numerem zamówienia. Oznacz paragon ręcznie.";
    }
}
