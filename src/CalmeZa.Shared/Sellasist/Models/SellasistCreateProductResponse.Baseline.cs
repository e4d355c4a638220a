/*
 * Maps the JSON "product_id" value of a product-creation response onto a long ID.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models;

public class SellasistCreateProductResponse
{
        [JsonPropertyName("product_id")]
        public long ID { get; set; }
}
