/*
 * Holds one product from the products search response as the shared RestClient deserializes it,
 * mapping IdoSell field names through JsonPropertyName; GetAllProductsBulk collects these across
 * pages.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.IDoSell.Models
{
	public class IDoSellGetProductsPutResult
	{
		[JsonPropertyName("productId")]
		public int ProductId { get; set; }
		[JsonPropertyName("productMinimalPrice")]
		public decimal ProductMinimalPrice { get; set; }
		[JsonPropertyName("productAutomaticCalculationPrice")]
		public decimal ProductAutomaticCalculationPrice { get; set; }
		[JsonPropertyName("productStocksData")]
		public IDoSellProductStocksData ProductStocksData { get; set; }
		[JsonPropertyName("productSizesAttributes")]
		public List<IDoSellProductSizesData> ProductSizesAttributes { get; set; }
		[JsonPropertyName("productParameters")]
		public List<ProductParameter> ProductParameters { get; set; }
	}
}
