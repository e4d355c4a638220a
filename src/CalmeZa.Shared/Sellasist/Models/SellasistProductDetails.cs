/*
 * Binds only the additional_fields list from product-details JSON; other keys are skipped.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models
{
    public class SellasistProductDetails
    {
        [JsonPropertyName("additional_fields")]
        public List<SellasistAdditionalField> AdditionalFields { get; set; }
    }
}
