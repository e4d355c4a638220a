/*
 * Binds one product line of a sales document from JSON, each property tied to a snake_case key by
 * its JsonPropertyName attribute. Quantity and every price and discount field are decimals.
 * Several other quantity fields, plus weight and the expiration date, are kept as raw strings with
 * no parsing. The vat field is the only one that goes through a custom converter, not default
 * number handling. SellasistNewDocument.Products holds a list of these lines.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models;

public class SellasistNewProductLine
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>
    /// As a decimal, "quantity" must be a JSON number under default options, unlike the
    /// string-typed quantity fields below.
    /// </summary>
    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    [JsonPropertyName("ean")]
    public string Ean { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }
    /// <summary>
    /// VatRateJsonConverter replaces the default number binding for this key only, so vat values in
    /// any form that converter handles still end up as a decimal.
    /// </summary>
    [JsonPropertyName("vat")]
    [JsonConverter(typeof(Shared.Converters.VatRateJsonConverter))]
    public decimal Vat { get; set; }

    [JsonPropertyName("price_net")]
    public decimal PriceNet { get; set; }

    [JsonPropertyName("price_gross")]
    public decimal PriceGross { get; set; }

    [JsonPropertyName("price_net_unit")]
    public decimal PriceNetUnit { get; set; }

    [JsonPropertyName("price_gross_unit")]
    public decimal PriceGrossUnit { get; set; }

    [JsonPropertyName("discount")]
    public decimal Discount { get; set; }

    /// <summary>
    /// Nullable, so a line with no linked catalog product keeps null rather than 0.
    /// </summary>
    [JsonPropertyName("product_id")]
    public long? ProductId { get; set; }

    [JsonPropertyName("cart_id")]
    public long CartId { get; set; }

    [JsonPropertyName("price_buy")]
    public decimal PriceBuy { get; set; }

    [JsonPropertyName("quantity_in_package")]
    public string QuantityInPackage { get; set; }

    [JsonPropertyName("unit_id")]
    public int UnitId { get; set; }

    /// <summary>
    /// Kept as a string, so any arithmetic with Quantity requires the caller to parse it first.
    /// </summary>
    [JsonPropertyName("stock_effect_quantity")]
    public string StockEffectQuantity { get; set; }

    [JsonPropertyName("completed_quantity")]
    public string CompletedQuantity { get; set; }

    [JsonPropertyName("allocated_quantity")]
    public string AllocatedQuantity { get; set; }

    [JsonPropertyName("defect_quantity")]
    public string DefectQuantity { get; set; }

    [JsonPropertyName("basic_location")]
    public string BasicLocation { get; set; }

    [JsonPropertyName("currency")]
    public string Currency { get; set; }

    [JsonPropertyName("weight")]
    public string Weight { get; set; }

    [JsonPropertyName("catalog_number")]
    public string CatalogNumber { get; set; }

    [JsonPropertyName("serial_number")]
    public string SerialNumber { get; set; }

    /// <summary>
    /// Stored as a raw string, not a DateTime, so an empty or non-date value deserializes without
    /// error.
    /// </summary>
    [JsonPropertyName("expiration_date")]
    public string ExpirationDate { get; set; }
}
