/*
 * One exchange rate from the NBP JSON. Id and the NbpTable back-reference are ignored by the
 * serializer, so only code outside deserialization sets them.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.NBP.Models
{
    public class NbpRate
    {
        [JsonIgnore]
        public int Id { get; set; }

        [JsonPropertyName("currency")]
        public string? Currency { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("no")]
        public string? No { get; set; }

        [JsonPropertyName("effectiveDate")]
        public DateTime? EffectiveDate { get; set; }

        [JsonPropertyName("mid")]
        public decimal Mid { get; set; }

        [JsonIgnore]
        public NbpTable? NbpTable { get; set; }
    }
}
