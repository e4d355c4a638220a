/*
 * Response listing inventories, each with its languages, price groups, warehouses, defaults and
 * flags.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Baselinker.Models
{
    public class GetBaselinkerInventoriesListResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("inventories")]
        public List<BaselinkerInventory> Inventories { get; set; }
    }

    public class BaselinkerInventory
    {
        /// <summary>
        /// The inventory id is an int, the same type as inventory_id in the product-creation
        /// payload.
        /// </summary>
        [JsonPropertyName("inventory_id")]
        public int InventoryId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("description")]
        public string Description { get; set;}
        // Languages is a list of string language codes (e.g., ["pl","en"]).
        [JsonPropertyName("languages")]
        public List<string> Languages { get; set; }
        [JsonPropertyName("default_language")]
        public string DefaultLanguage { get; set; }
        // PriceGroups holds numeric IDs for price groups.
        [JsonPropertyName("price_groups")]
        public List<int> PriceGroups { get; set; }
        /// <summary>
        /// A single numeric price group id, the same type as the entries in PriceGroups.
        /// </summary>
        [JsonPropertyName("default_price_group")]
        public int DefaultPriceGroup { get; set;}
        // Warehouses is a list of string warehouse identifiers (e.g., ["bl_533","shop_3"]).
        [JsonPropertyName("warehouses")]
        public List<string> Warehouses { get; set; }
        /// <summary>
        /// A single warehouse identifier, a string like the entries in Warehouses.
        /// </summary>
        [JsonPropertyName("default_warehouse")]
        public string DefaultWarehouse { get; set; }
        [JsonPropertyName("reservations")]
        public bool Reservations { get; set; }
        [JsonPropertyName("is_default")]
        public bool IsDefault { get; set; }
    }
}
