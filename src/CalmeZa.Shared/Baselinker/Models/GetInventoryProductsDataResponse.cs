using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Baselinker.Models
{
    /// <summary>
    /// Product data keyed by the product id as a string.
    /// </summary>
    public class GetInventoryProductsDataResponse : BaselinkerResponseStatusBase
    {
        /// <summary>
        /// Mapa identyfikatorów (catalog ID lub ID z magazynu połączonego) na produkty.
        /// Klucz może oznaczać katalogowe ID lub ID produktu w zewnętrznym magazynie.
        /// </summary>
        [JsonPropertyName("products")]
        public Dictionary<string, BaselinkerNewWarehouseProductFull> Products { get; set; }
    }
}
