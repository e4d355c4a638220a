using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Eparagon.EParagonResponses
{
    // Odpowiedź drukarki Posnet z e-paragonem (JSON, nazwy pól camelCase). Kwoty w tysięcznych, kurs waluty w stutysięcznych.
    public class PosnetParagon
    {
        [JsonPropertyName("header")] public List<PosnetHeader>? Header { get; set; }
        [JsonPropertyName("body")] public List<PosnetBody>? Body { get; set; }
        /// <summary>Token JWS e-paragonu.</summary>
        [JsonPropertyName("data")] public string? Data { get; set; }
        [JsonPropertyName("idz")] public string IDZ { get; set; } = "";
        [JsonPropertyName("sign")] public string? Sign { get; set; }
    }

    public class PosnetData
    {
        [JsonPropertyName("data")] public string? Data { get; set; }
    }

    public class PosnetHeader
    {
        [JsonPropertyName("image")] public PosnetData? Image { get; set; }
        [JsonPropertyName("headerText")] public PosnetHeaderText? HeaderText { get; set; }
        [JsonPropertyName("headerData")] public PosnetHeaderData? HeaderData { get; set; }
    }

    public class PosnetHeaderText
    {
        [JsonPropertyName("headerTextLines")] public string? HeaderTextLines { get; set; }
    }

    public class PosnetHeaderData
    {
        [JsonPropertyName("tin")] public string? Tin { get; set; }
        [JsonPropertyName("docNumber")] public string? DocNumber { get; set; }
        [JsonPropertyName("date")] public DateTime Date { get; set; }
    }

    public class PosnetBody
    {
        [JsonPropertyName("sellLine")] public PosnetSellLine? SellLine { get; set; }
        [JsonPropertyName("section")] public PosnetSection? Section { get; set; }
        [JsonPropertyName("payment")] public PosnetPayment? Payment { get; set; }
        [JsonPropertyName("rest")] public PosnetPayment? Rest { get; set; }
        [JsonPropertyName("pack")] public PosnetPack? Pack { get; set; }
        [JsonPropertyName("discountBill")] public PosnetDiscountBill? DiscountBill { get; set; }
        [JsonPropertyName("discountSummary")] public PosnetDiscountSummary? DiscountSummary { get; set; }
        [JsonPropertyName("vatSummary")] public PosnetVatSummary? VatSummary { get; set; }
        [JsonPropertyName("sumInCurrency")] public PosnetSumInCurrency? SumInCurrency { get; set; }
        [JsonPropertyName("currencyPayment")] public PosnetCurrencyPayment? CurrencyPayment { get; set; }
        [JsonPropertyName("fiscalFooter")] public PosnetFiscalFooter? FiscalFooter { get; set; }
        [JsonPropertyName("barcode")] public PosnetData? Barcode { get; set; }
        [JsonPropertyName("infoLine")] public PosnetData? InfoLine { get; set; }
        [JsonPropertyName("addLine")] public PosnetData? AddLine { get; set; }
        [JsonPropertyName("sysNumber")] public PosnetData? SysNumber { get; set; }
        [JsonPropertyName("image")] public PosnetData? Image { get; set; }
    }

    public class PosnetSellLine
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("price")] public long Price { get; set; }
        [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
        [JsonPropertyName("total")] public long Total { get; set; }
        [JsonPropertyName("vatId")] public string? VatId { get; set; }
        [JsonPropertyName("unit")] public string? Unit { get; set; }
        [JsonPropertyName("desc")] public string? Desc { get; set; }
    }

    public class PosnetSection
    {
        [JsonPropertyName("type")] public int Type { get; set; }
        [JsonPropertyName("amount")] public long? Amount { get; set; }
        [JsonPropertyName("currency")] public string? Currency { get; set; }
    }

    /// <summary>Płatność albo reszta.</summary>
    public class PosnetPayment
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("amount")] public long Amount { get; set; }
        [JsonPropertyName("currency")] public string? Currency { get; set; }
    }

    public class PosnetPack
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
        [JsonPropertyName("price")] public long Price { get; set; }
        [JsonPropertyName("total")] public long Total { get; set; }
        [JsonPropertyName("isNegative")] public bool IsNegative { get; set; }
    }

    public class PosnetDiscountBill
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("value")] public long Value { get; set; }
        [JsonPropertyName("percent")] public long Percent { get; set; }
        [JsonPropertyName("isPercent")] public bool IsPercent { get; set; }
        [JsonPropertyName("base")] public long Base { get; set; }
    }

    public class PosnetDiscountSummary
    {
        [JsonPropertyName("discounts")] public long Discounts { get; set; }
    }

    public class PosnetVatSummary
    {
        [JsonPropertyName("vatRatesSummary")] public List<PosnetVatRateSummary>? VatRatesSummary { get; set; }
    }

    public class PosnetVatRateSummary
    {
        [JsonPropertyName("vatId")] public string? VatId { get; set; }
        [JsonPropertyName("vatRate")] public long VatRate { get; set; }
        [JsonPropertyName("vatSale")] public long VatSale { get; set; }
        [JsonPropertyName("vatAmount")] public long VatAmount { get; set; }
    }

    public class PosnetSumInCurrency
    {
        [JsonPropertyName("fiscalTotal")] public long FiscalTotal { get; set; }
        [JsonPropertyName("totalWithPacks")] public long TotalWithPacks { get; set; }
        [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    }

    public class PosnetCurrencyPayment
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("currencyAmount")] public long CurrencyAmount { get; set; }
        [JsonPropertyName("rate")] public long Rate { get; set; }
        [JsonPropertyName("amount")] public long Amount { get; set; }
        [JsonPropertyName("currency")] public string? Currency { get; set; }
    }

    public class PosnetFiscalFooter
    {
        [JsonPropertyName("uniqueNumber")] public string? UniqueNumber { get; set; }
        [JsonPropertyName("date")] public DateTime Date { get; set; }
        [JsonPropertyName("billNumber")] public string? BillNumber { get; set; }
        [JsonPropertyName("cashier")] public string? Cashier { get; set; }
        [JsonPropertyName("cashNumber")] public string? CashNumber { get; set; }
        [JsonPropertyName("customerTin")] public PosnetCustomerTin? CustomerTin { get; set; }
    }

    public class PosnetCustomerTin
    {
        [JsonPropertyName("tin")] public string? Tin { get; set; }
        [JsonPropertyName("prompt")] public string? Prompt { get; set; }
    }
}
