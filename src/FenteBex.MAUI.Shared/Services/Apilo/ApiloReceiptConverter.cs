using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenteBex.Printers.Currency;
using FenteBex.Printers.Models;
using CalmeZa.Shared.Apilo;

namespace FenteBex.MAUI.Shared.Services.Apilo;

/// <summary>Thrown when a document cannot be printed as this receipt. The message is shown
/// to the user in the Apilo tab, so it says what to do about it.</summary>
public sealed class ApiloDocumentRejectedException(string message) : Exception(message);

/// <summary>
/// An Apilo receipt (<c>type</c> 5) turned into fiscal data, refused when it cannot be
/// printed as it is.
/// </summary>
public static partial class ApiloReceiptConverter
{
    /// <summary>Prefix of the order number given to a document with no order: the document id
    /// follows, so it cannot collide with a real order.</summary>
    public const string NoOrderPrefix = "DOK-";

    /// <summary>
    /// A null, blank or "DOK-…" value is not a real order.
    /// </summary>
    public static bool IsRealOrder(string? orderNumber)
        => !string.IsNullOrWhiteSpace(orderNumber) && !orderNumber.StartsWith(NoOrderPrefix, StringComparison.Ordinal);

    /// <summary>A cancelled receipt has its number prefixed with the id and a bar,
    /// e.g. "123|EPAR/1/2026".</summary>
    public static bool IsCancelled(JsonElement document)
    {
        var id = Text(document, "id");
        // Requires a non-empty id. Otherwise "|" alone would match any number starting with a bar.
        return id.Length > 0 && Text(document, "documentNumber").StartsWith(id + "|", StringComparison.Ordinal);
    }

    public static Receipt Convert(JsonElement document, int seriesId, IReadOnlyDictionary<string, string> paymentNames)
    {
        // Checked first, so a cancelled document is reported as cancelled even if its other fields
        // are also bad.
        if (IsCancelled(document))
            throw new ApiloDocumentRejectedException("Paragon anulowano w Apilo.");

        // NumberStyles.None allows digits only: no sign, spaces or separators.
        if (!long.TryParse(Text(document, "id"), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            || id <= 0)
        {
            throw new ApiloDocumentRejectedException("Dokument ma niepoprawny identyfikator.");
        }

        if (Text(document, "type") != "5")
            throw new ApiloDocumentRejectedException("To nie jest paragon.");

        var number = Text(document, "documentNumber");
        if (string.IsNullOrWhiteSpace(number))
            throw new ApiloDocumentRejectedException("Dokument nie ma numeru.");

        var rate = PlnRate(document);
        var paymentMethod = PaymentName(document, paymentNames);
        var nip = NormalizeNip(document);

        var createdText = Text(document, "createdAt");
        var created = ApiloDates.TryParse(createdText)
            ?? throw new ApiloDocumentRejectedException("Dokument nie ma czytelnej daty utworzenia.");

        // With no order, the number becomes "DOK-" plus the id, e.g. "DOK-123", and
        // HasOmsOrderReference is false.
        var orderNumber = Text(document, "orderId").Trim();
        var hasOrder = orderNumber.Length > 0;

        var receipt = new Receipt
        {
            PriceCurrency = "PLN",
            ReceiptId = id.ToString(CultureInfo.InvariantCulture),
            SeriesId = "apilo:" + seriesId.ToString(CultureInfo.InvariantCulture),
            ReceiptFullNr = number.Trim(),
            OrderNumber = hasOrder ? orderNumber : NoOrderPrefix + id.ToString(CultureInfo.InvariantCulture),
            HasOmsOrderReference = hasOrder,
            // Everywhere else the program works in local time
            DateAdd = created.ToLocalTime().DateTime,
            PaymentMethod = paymentMethod,
            Nip = nip,
            Source = "OMS",
            Products = []
        };

        if (!document.TryGetProperty("documentItems", out var items)
            || items.ValueKind != JsonValueKind.Array
            || items.GetArrayLength() == 0)
        {
            throw new ApiloDocumentRejectedException("Paragon nie ma pozycji.");
        }

        var totalPln = 0m;
        var netPln = 0m;
        var totalQty = 0m;
        // Sums are taken in the document's own currency, before any conversion of unit prices.
        foreach (var item in items.EnumerateArray())
        {
            var product = ConvertItem(item, receipt.ReceiptId!, rate, out var lineGross);
            receipt.Products.Add(product);
            totalPln += lineGross;
            totalQty += product.Quantity;
            netPln += NetOf(lineGross, product.TaxRate);
        }

        // The positions must sum to the gross value, and the net worked out from the rates
        // must match the document's net within the rounding tolerance.
        var headerGross = RequiredAmount(document, "originalAmountTotalWithTax", "wartość brutto paragonu");
        // Gross must match exactly, with no tolerance. Only net is checked with rounding slack.
        if (totalPln != headerGross)
        {
            throw new ApiloDocumentRejectedException(
                $"Suma pozycji ({Money(totalPln)} zł) różni się od wartości paragonu ({Money(headerGross)} zł).");
        }

        var headerNet = RequiredAmount(document, "originalAmountTotalWithoutTax", "wartość netto paragonu");
        if (Math.Abs(netPln - headerNet) > Tolerance(totalQty))
        {
            throw new ApiloDocumentRejectedException(
                $"VAT się nie zgadza: netto wyliczone ze stawek to {Money(netPln)} zł, " +
                $"a na dokumencie {Money(headerNet)} zł.");
        }

        try
        {
            receipt.VerifyReceipt();
        }
        catch (Exception ex)
        {
            throw new ApiloDocumentRejectedException(ex.Message);
        }

        return receipt;
    }

    /// <summary>How many PLN one foreign unit is. A document in PLN has rate 1; one in any other
    /// currency goes through the shared PLN rule, which fails rather than guess when the rate is
    /// missing, unread or not positive.</summary>
    private static decimal PlnRate(JsonElement document)
    {
        var original = Text(document, "originalCurrency").Trim().ToUpperInvariant();
        var booked = Text(document, "currency").Trim().ToUpperInvariant();
        var declared = Text(document, "originalCurrencyExchangeValue");

        // "Original" is what the sale was in, "currency" what it was booked in; the first
        // one that is not PLN decides.
        var foreign = original.Length > 0 && original != "PLN"
            ? original
            : booked.Length > 0 && booked != "PLN"
                ? booked
                : "";

        try
        {
            // An empty foreign code means the document is in PLN.
            return PlnConversion.Rate(foreign, PlnConversion.ParseRate(declared), "Apilo");
        }
        catch (PlnConversionException ex)
        {
            throw new ApiloDocumentRejectedException(ex.Message);
        }
    }

    public static decimal ToPln(decimal price, decimal rate) => PlnConversion.UnitPrice(price, rate);

    private static ReceiptProduct ConvertItem(JsonElement item, string receiptId, decimal rate, out decimal lineGross)
    {
        var name = Text(item, "name").Trim();
        if (name.Length == 0)
            throw new ApiloDocumentRejectedException("Pozycja paragonu nie ma nazwy.");

        var quantity = RequiredAmount(item, "quantity", "ilość pozycji „" + name + "”");
        var priceWithTax = RequiredAmount(item, "originalPriceWithTax", "cena pozycji „" + name + "”");
        lineGross = RequiredAmount(item, "originalAmountTotalWithTax", "wartość pozycji „" + name + "”");

        // A free, negative or zero-quantity line (a discount or a return as a line) would be
        // printed wrong, so the document is refused instead.
        if (quantity <= 0 || priceWithTax <= 0m || lineGross <= 0m)
        {
            throw new ApiloDocumentRejectedException(
                $"Pozycja „{name}” ma ilość albo cenę równą zero lub ujemną" +
                " (np. rabat osobną pozycją). Takiego paragonu program nie drukuje.");
        }

        // Money is at 2 gr; a price with more precision than that cannot be what Apilo
        // priced it at, and this program would print a number of its own instead of it.
        var price = decimal.Round(priceWithTax, 2, MidpointRounding.AwayFromZero);
        // Example: 12.50 × 3 = 37.50 passes. 12.499 fails, as does a line of 37.49.
        if (price != priceWithTax || price * quantity != lineGross)
        {
            throw new ApiloDocumentRejectedException(
                $"Pozycja „{name}”: cena {Money(priceWithTax)} zł × " +
                $"{quantity.ToString("0.###", CultureInfo.InvariantCulture)} " +
                $"nie daje wartości {Money(lineGross)} zł.");
        }

        var vat = ParseVat(Text(item, "tax"), name);
        CheckItemVat(item, name, lineGross, quantity, vat);

        return new ReceiptProduct
        {
            ReceiptId = receiptId,
            Name = name,
            Sku = Text(item, "sku"),
            Ean = Text(item, "ean"),
            Quantity = quantity,
            PriceBrutto = ToPln(price, rate),
            TaxRate = vat
        };
    }

    private static void CheckItemVat(JsonElement item, string name, decimal lineGross, decimal quantity, decimal vat)
    {
        var netText = Text(item, "originalAmountTotalWithoutTax");
        // Without a line net, VAT is checked only through the document totals.
        if (string.IsNullOrEmpty(netText)) return; // the position's net is optional on the document

        var net = Amount(netText, "wartość netto pozycji „" + name + "”");

        // Netto and VAT are rounded to grosz each, so allow for rounding.
        if (Math.Abs(NetOf(lineGross, vat) - net) > Tolerance(quantity))
        {
            throw new ApiloDocumentRejectedException(
                $"Pozycja „{name}”: stawka VAT nie zgadza się z wartością netto i brutto.");
        }

        var taxText = Text(item, "originalAmountTotalTax");
        if (!string.IsNullOrEmpty(taxText)
            && Math.Abs(lineGross - net - Amount(taxText, "VAT pozycji „" + name + "”")) > 0.02m)
        {
            throw new ApiloDocumentRejectedException(
                $"Pozycja „{name}”: kwota VAT nie zgadza się z wartością netto i brutto.");
        }
    }

    /// <summary>Rates the printer takes: 23, 8, 5, 0 and -1 for "zw". Any other rate is
    /// refused rather than rounded.</summary>
    private static readonly decimal[] AllowedVat = [23m, 8m, 5m, 0m, -1m];

    private static decimal ParseVat(string raw, string name)
    {
        var text = raw.Trim();
        // "zw" maps to -1, the value the printer takes for exempt.
        if (text.Equals("zw", StringComparison.OrdinalIgnoreCase)) return -1m;

        if (decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var vat) && AllowedVat.Contains(vat))
        {
            return vat;
        }

        // A rate the printer is not given cannot be printed as what it is — rounding
        // the tax to a rate this device knows would be printing something else.
        if (vat > 0)
        {
            throw new ApiloDocumentRejectedException(
                $"Stawka VAT {text}% nie jest polska (zwykle sprzedaż OSS do UE). Sprzedaży " +
                "rozliczanej w OSS nie nabija się na kasę, więc program jej nie drukuje.");
        }

        throw new ApiloDocumentRejectedException(
            $"Pozycja „{name}” ma stawkę VAT, której drukarka nie obsługuje ({(text.Length == 0 ? "brak" : text)}).");
    }

    private static string PaymentName(JsonElement document, IReadOnlyDictionary<string, string> names)
    {
        var type = Text(document, "paymentType");
        // An unknown or blank payment name gives an empty string rather than refusing the
        // document.
        return type.Length > 0 && names.TryGetValue(type, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name.Trim()
            : "";
    }

    /// <summary>Apilo may store companyTaxNumber with a "PL" prefix and separators.
    /// The printer gets plain digits.</summary>
    private static string NormalizeNip(JsonElement document)
    {
        if (!document.TryGetProperty("documentReceiver", out var receiver)
            || receiver.ValueKind != JsonValueKind.Object)
        {
            return "";
        }

        // The text is uppercased before the prefix test, so "pl 123-456-78-90" becomes
        // "1234567890".
        var raw = NipSeparators().Replace(Text(receiver, "companyTaxNumber"), "").ToUpperInvariant();
        if (raw.Length == 0) return "";

        if (raw.StartsWith("PL", StringComparison.Ordinal)) raw = raw[2..];

        // Exactly 10 ASCII digits. The check digit is not verified here.
        if (raw.Length == 10 && raw.All(char.IsAsciiDigit)) return raw;

        throw new ApiloDocumentRejectedException(
            "NIP nabywcy (" + Text(receiver, "companyTaxNumber").Trim() + ") nie jest poprawnym polskim NIP-em.");
    }

    /// <summary>Net of a gross amount at <c>vat</c>%; with no rate (zw/NP) it is the gross.</summary>
    private static decimal NetOf(decimal gross, decimal vat)
        => vat > 0 ? gross / (1 + vat / 100m) : gross;

    /// <summary>A grosz plus half a grosz of rounding per unit, at least 2 gr and at most a złoty.</summary>
    private static decimal Tolerance(decimal quantity)
        => Math.Min(1m, Math.Max(0.02m, 0.01m + 0.005m * quantity));

    private static decimal RequiredAmount(JsonElement row, string property, string label)
    {
        var text = Text(row, property);
        if (text.Length == 0) throw new ApiloDocumentRejectedException($"Brakuje pola: {label}.");
        return Amount(text, label);
    }

    private static decimal Amount(string text, string label)
    {
        if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
        {
            throw new ApiloDocumentRejectedException($"Niepoprawna wartość: {label}.");
        }

        return value;
    }

    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.GetCultureInfo("pl-PL"));

    /// <summary>
    /// Missing, null or non-object input gives "". Numbers come back as their raw JSON text, and
    /// strings without quotes.
    /// </summary>
    internal static string Text(JsonElement row, string property)
        => row.ValueKind == JsonValueKind.Object
           && row.TryGetProperty(property, out var value)
           && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? value.ToString()
            : "";

    /// <summary>
    /// The separators are whitespace, hyphens and dots.
    /// </summary>
    [GeneratedRegex(@"[\s\-.]")]
    private static partial Regex NipSeparators();
}
