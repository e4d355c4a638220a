/*
 * Reads the product_id returned for a newly created product into ID.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models;

public class SellasistCreateProductResponse
{
    [JsonPropertyName("product_id")]
    public long ID { get; set; }
}
