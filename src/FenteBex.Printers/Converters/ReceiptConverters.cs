using System.Globalization;
using CalmeZa.Shared.Baselinker.Models;
using CalmeZa.Shared.Sellasist.Models;
using FenteBex.Printers.Currency;
using FenteBex.Printers.Models;

namespace FenteBex.Printers.Converters;

/// <summary>
/// Paragony do wydruku z dokumentów platform sprzedażowych. Ceny przeliczane są na PLN według
/// wspólnej reguły <see cref="PlnConversion"/>; dokument w obcej walucie bez kursu to
/// <see cref="PlnConversionException"/>.
/// </summary>
public static class ReceiptConverters
{
    /// <summary>
    /// BaseLinker dates are Unix seconds shown in local time, and the buyer's email comes from the
    /// order because the receipt has none. A null product list gives a receipt with no items.
    /// </summary>
    public static Receipt FromBaselinkerReceipt(BaselinkerReceipt receipt, BaselinkerOrder order)
    {
        // Paragon BaseLinkera nie niesie kursu — waluta inna niż PLN nie ma z czego być przeliczona.
        decimal rate = PlnConversion.Rate(order.Currency, null, "BaseLinkera");
        // The id is built once, so the receipt and every item carry the same ReceiptId. Invariant
        // culture keeps locale separators out of it.
        string id = receipt.ReceiptId.ToString(CultureInfo.InvariantCulture);
        return new Receipt
        {
            ReceiptId = id,
            ReceiptFullNr = receipt.ReceiptFullNr ?? "",
            SeriesId = receipt.SeriesId.ToString(CultureInfo.InvariantCulture),
            OrderNumber = receipt.OrderId.ToString(CultureInfo.InvariantCulture),
            DateAdd = DateTimeOffset.FromUnixTimeSeconds(receipt.DateAdd).LocalDateTime,
            PaymentMethod = receipt.PaymentMethod ?? "",
            Nip = receipt.Nip ?? "",
            BuyerEmail = order.Email,
            Products = (receipt.Products ?? []).Select(p => Product(id, p.Name, p.Sku, p.Ean, p.PriceBrutto, p.TaxRate, p.Quantity, rate)).ToList(),
        };
    }

    public static Receipt FromSellasistReceipt(SellasistReceipt receipt)
    {
        // A null currency is passed as null. With no rate supplied, only PLN can be converted
        // here.
        decimal rate = PlnConversion.Rate(receipt.Currency?.ToString(), null, "Sellasist");
        string id = receipt.Id.ToString(CultureInfo.InvariantCulture);
        // An issue date that fails to parse, or is null, becomes the current local time, so such a
        // receipt is never rejected for its date.
        return new Receipt
        {
            ReceiptId = id,
            ReceiptFullNr = receipt.Number ?? "",
            SeriesId = receipt.SeriesId?.ToString(CultureInfo.InvariantCulture) ?? "",
            OrderNumber = receipt.OrderId.ToString(CultureInfo.InvariantCulture),
            DateAdd = DateTime.TryParse(receipt.IssueDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var issued) ? issued : DateTime.Now,
            PaymentMethod = receipt.PaymentMethod ?? "",
            Nip = receipt.Buyer?.Nip ?? "",
            BuyerEmail = receipt.Buyer?.Email,
            Products = (receipt.Lines ?? []).Select(l => Product(id, l.Name, l.Symbol, l.Ean, l.PriceGrossUnit, l.Vat, l.Quantity, rate)).ToList(),
        };
    }

    public static Receipt FromSellasistNewDocument(SellasistNewDocument document)
    {
        // This is the only source that brings its own rate, parsed from the document's
        // ExchangeRate text.
        decimal rate = PlnConversion.Rate(document.Currency, PlnConversion.ParseRate(document.ExchangeRate), "Sellasist");
        string id = document.Id.ToString(CultureInfo.InvariantCulture);
        // Example: PriceGrossUnit 0, PriceGross 30, Quantity 3 gives a unit price of 10. With
        // Quantity 0 the unit price stays 0, which avoids dividing by zero.
        return new Receipt
        {
            ReceiptId = id,
            ReceiptFullNr = document.Number ?? "",
            SeriesId = document.NormalizedSeriesId.ToString(CultureInfo.InvariantCulture),
            OrderNumber = document.Order ?? "",
            DateAdd = document.IssueDate,
            PaymentMethod = document.PaymentName ?? "",
            Nip = document.BuyerAddress?.CompanyNip ?? "",
            BuyerEmail = document.Email,
            // Pozycja z samymi sumami: cena jednostkowa z wartości pozycji, jak w SellasistModelConverter.
            Products = (document.Products ?? []).Select(l => Product(id, l.Name, l.Symbol, l.Ean,
                l.PriceGrossUnit == 0 && l.Quantity != 0 ? l.PriceGross / l.Quantity : l.PriceGrossUnit, l.Vat, l.Quantity, rate)).ToList(),
        };
    }

    /// <summary>Paragon odrzucony przed fiskalizacją: bez pozycji, z powodem, który zatrzyma wydruk.</summary>
    public static Receipt Rejected(string receiptId, string receiptFullNr, string orderNumber, DateTime dateAdd, string seriesId, string message) => new()
    {
        ReceiptId = receiptId,
        ReceiptFullNr = receiptFullNr,
        OrderNumber = orderNumber,
        DateAdd = dateAdd,
        SeriesId = seriesId,
        PreFiscalizationError = message,
        Products = [],
    };

    /// <summary>
    /// Only the gross unit price is converted to PLN. Tax rate and quantity are copied unchanged,
    /// and null text fields become empty strings.
    /// </summary>
    private static ReceiptProduct Product(string receiptId, string? name, string? sku, string? ean, decimal grossUnit, decimal taxRate, decimal quantity, decimal rate) => new()
    {
        ReceiptId = receiptId,
        Name = name ?? "",
        Sku = sku ?? "",
        Ean = ean ?? "",
        PriceBrutto = PlnConversion.UnitPrice(grossUnit, rate),
        TaxRate = taxRate,
        Quantity = quantity,
    };
}
