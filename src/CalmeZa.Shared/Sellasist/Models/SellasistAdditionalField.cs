/*
 * Binds one additional-field JSON entry: a numeric field_id with an optional, nullable text value.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models
{
    public class SellasistAdditionalField
    {
        [JsonPropertyName("field_id")]
        public int FieldId { get; set; }
        [JsonPropertyName("field_value")]
        public string? FieldValue { get; set; }
    }
}
