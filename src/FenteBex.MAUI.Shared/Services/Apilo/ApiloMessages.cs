using FenteBex.Printers;
using FenteBex.Printers.Models;

namespace FenteBex.MAUI.Shared.Services.Apilo;

/// <summary>Wording of what the Apilo tab shows. Kept out of the service so the options are
/// visible together and the service reads as logic.</summary>
public static class ApiloMessages
{
    /// <summary>Where an app is registered in the Apilo account (shown on the connect form).</summary>
    public const string CreateAppPath = "admin/rest-api/new/207/";

    /// <summary>Said next to the link built from the account and <see cref="CreateAppPath"/>.</summary>
    public const string AppLinkWarning =
        "Aplikację w Apilo załóż wyłącznie przez ten link. Klucz założony w inny sposób pozwoli " +
        "czytać paragony, ale program nie oznaczy ich jako wydrukowanych.";

    /// <summary>
    /// Returns an empty string when the address cannot be normalized. The messages below then fall
    /// back to the generic wording.
    /// </summary>
    public static string CreateAppLink(string? accountUrl)
        => ApiloConnectionService.TryNormalizeAccountUrl(accountUrl, out var normalized)
            ? normalized + CreateAppPath
            : "";

    public const string NotConnected =
        "Program nie jest połączony z Apilo. Kliknij „Połącz z Apilo” w ustawieniach.";

    public const string ReadDenied =
        "Apilo odmówiło dostępu do paragonów. Połącz program ponownie: załóż aplikację przez link " +
        "z ustawień i podaj nowy kod autoryzacji.";

    public const string ChooseSeries =
        "Wybierz w ustawieniach serię paragonów z Apilo. Do tego czasu program nic nie drukuje.";

    public const string NoStartDate =
        "Brak daty, od której program ma drukować paragony z Apilo. Połącz program ponownie " +
        "albo ustaw datę w ustawieniach.";

    public static string MarkDenied(string? accountUrl)
    {
        var link = CreateAppLink(accountUrl);
        var where = string.IsNullOrEmpty(link)
            ? "przez specjalny link z ustawień programu"
            : $"przez link {link}";

        return "Apilo: program nie może oznaczyć paragonu jako wydrukowanego, bo Apilo odmówiło dostępu. " +
            $"Załóż aplikację w Apilo wyłącznie {where} i połącz program ponownie. " +
            "Klucz założony w inny sposób pozwala czytać paragony, ale nie pozwala ich oznaczać. " +
            "Do tego czasu program nie drukuje kolejnych paragonów.";
    }

    public static string FileDenied(string? accountUrl)
    {
        var link = CreateAppLink(accountUrl);
        var where = string.IsNullOrEmpty(link)
            ? "przez specjalny link z ustawień programu"
            : $"przez link {link}";

        return "Apilo: e-paragon nie trafił do zamówienia, bo Apilo odmówiło dostępu. " +
            $"Załóż aplikację w Apilo wyłącznie {where} i połącz program ponownie. " +
            "Paragon jest wystawiony i nie wydrukuje się drugi raz.";
    }

    public static string MarkFailed(string reason)
        => "Apilo: paragon jest wydrukowany, ale nie udało się oznaczyć go w Apilo (" +
           $"{reason}). Program ponowi oznaczenie i nie wydrukuje paragonu drugi raz.";

    /// <remarks>The marker is cut to 250 characters, the last of them an ellipsis.</remarks>
    public static string RejectedMarker(string reason)
    {
        var flow = $"AB eParagon: {reason} Po poprawce kliknij „Wyślij ponownie do drukarki”.";
        // 249 characters plus the ellipsis make exactly 250. A 300-character text keeps its first
        // 249.
        return flow.Length <= 250 ? flow : flow[..(250 - 1)] + "…";
    }

    public static string FileFailed(string reason, bool willRetry)
        => "Apilo: e-paragon nie trafił do zamówienia (" +
           $"{reason}). Paragon jest wystawiony i nie wydrukuje się drugi raz. " +
           (willRetry ? "Program ponowi wysyłkę pliku." : "Dodaj plik do zamówienia ręcznie.");
}

/// <summary>Which Apilo order a receipt belongs to, and how the program refers to it there.</summary>
internal static class ApiloOrderTarget
{
    /// <summary>The longest value accepted as an order number.</summary>
    internal const int MaxOrderNumberLength = 40;

    /// <summary>
    /// The presence of a key, even an empty one, is what marks a receipt as ERP.
    /// </summary>
    public static bool IsFromErp(Receipt receipt) => receipt.ErpOrderKey != null;

    /// <summary>The one number Apilo holds this receipt under, or null when there is none to
    /// use: an older receipt with no number, or an ERP receipt whose key is not one.</summary>
    public static string? OrderNumberFor(Receipt receipt)
    {
        if (!IsFromErp(receipt))
        {
            // Placeholder numbers built with NoOrderPrefix are not Apilo orders, so they yield
            // null.
            return ApiloReceiptConverter.IsRealOrder(receipt.OrderNumber) ? receipt.OrderNumber : null;
        }

        var key = receipt.ErpOrderKey!.Trim();
        return IsOrderNumber(key) ? key : null;
    }

    /// <summary>Why an ERP key cannot be used, as the user will read it; null when it can,
    /// when it is empty, or when the receipt is not from the ERP.</summary>
    public static string? InvalidErpKeyMessage(Receipt receipt)
    {
        if (!IsFromErp(receipt)) return null;

        var key = receipt.ErpOrderKey!.Trim();
        // An empty key gets no message, although OrderNumberFor also gives null for it.
        if (key.Length == 0 || IsOrderNumber(key)) return null;

        // Only the shown text is cut: 40 characters plus "…".
        var shown = key.Length > MaxOrderNumberLength ? key[..MaxOrderNumberLength] + "…" : key;
        return "Apilo: pole dokumentu „" + shown +
               "” nie jest numerem zamówienia z Apilo (same litery i cyfry). " +
               "Jeśli pole ma dopisek, ustaw separator w sekcji ERP SQL. " +
               "E-paragon nie trafił do zamówienia — wgraj go ręcznie.";
    }

    /// <summary>
    /// Only ERP receipts with a buyer NIP are skipped, and only when the setting is on.
    /// </summary>
    public static bool SkipsInvoice(FiscalUserSettings settings, Receipt receipt)
        => IsFromErp(receipt) && settings.ERPSkipOmsUploadForInvoices && !string.IsNullOrWhiteSpace(receipt.Nip);

    /// <summary>What the program itself knows the receipt by; ERP receipts are prefixed.</summary>
    public static string ExternalKey(Receipt receipt)
        => IsFromErp(receipt) ? $"erp:{receipt.ReceiptId}" : receipt.ReceiptId!;

    /// <summary>
    /// Accepts 1 to 40 ASCII letters or digits. "AB-12" or "12 34" is refused.
    /// </summary>
    internal static bool IsOrderNumber(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaxOrderNumberLength) return false;

        foreach (var c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c)) return false;
        }

        return true;
    }
}
