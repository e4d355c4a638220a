/*
 * License answer that LicenseApi deserializes from the check endpoint and serializes back into
 * cache.dat; the explicit JSON names keep both directions on the same keys.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.License
{
    public class LicenseResponse
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("AppKey")]
        public string AppKey { get; set; }

        [JsonPropertyName("Status")]
        public StatusEnum Status { get; set; }

        [JsonPropertyName("ValidTo")]
        public DateTimeOffset ValidTo { get; set; }

        [JsonPropertyName("Limit")]
        public int Limit { get; set; }

        [JsonPropertyName("Message")]
        public string Message { get; set; }

        [JsonPropertyName("Modules")]
        public HashSet<string> Modules { get; set; }
    }
}
