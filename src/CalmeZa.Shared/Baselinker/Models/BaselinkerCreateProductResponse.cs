/*
 * Holds the product-creation payload and the response that returns the new product id as a long.
 * The payload nests text fields and uses keyed maps for stock, locations, prices and images.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Baselinker.Models
{
    public class BaselinkerProductCreate
    {
        [JsonPropertyName("is_bundle")]
        public bool IsBundle { get; set; }

        [JsonPropertyName("ean")]
        public string Ean { get; set; }

        [JsonPropertyName("inventory_id")]
        public int InventoryId { get; set; }

        [JsonPropertyName("sku")]
        public string Sku { get; set; }

        /// <summary>
        /// The tax rate is a whole number here, unlike the decimal prices and average cost.
        /// </summary>
        [JsonPropertyName("tax_rate")]
        public int TaxRate { get; set; }

        [JsonPropertyName("text_fields")]
        public TextFields TextFields { get; set; }

        [JsonPropertyName("average_cost")]
        public decimal AverageCost { get; set; }

        /// <summary>
        /// Stock, locations and prices are maps with string keys, while images use int keys.
        /// </summary>
        [JsonPropertyName("stock")]
        public Dictionary<string, decimal> Stock { get; set; }

        [JsonPropertyName("locations")]
        public Dictionary<string, string> Locations { get; set; }
        [JsonPropertyName("prices")]
        public Dictionary<string, decimal> Prices { get; set; }
        [JsonPropertyName("images")]
        public Dictionary<int, string> Images { get; set; }

    }

    public class BaselinkerCreateProductResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("product_id")]
        public long ProductId { get; set; }
    }
}
