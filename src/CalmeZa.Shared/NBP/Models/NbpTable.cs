/*
 * A dated NBP rate table holding its rates. Id is left out of JSON, and NbpApi copies this table's
 * EffectiveDate into each of its rates.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.NBP.Models
{
    public class NbpTable
    {
        [JsonIgnore]
        public int Id { get; set; }

        [JsonPropertyName("table")]
        public string? Table { get; set; }

        [JsonPropertyName("no")]
        public string? No { get; set; }

        [JsonPropertyName("effectiveDate")]
        public DateTime EffectiveDate { get; set; }

        [JsonPropertyName("rates")]
        public List<NbpRate>? Rates { get; set; }
    }
}
