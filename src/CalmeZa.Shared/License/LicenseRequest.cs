/*
 * Request body with explicit JSON names; AppKey has an internal setter, so code outside this
 * assembly can read it but not set it.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.License
{
    public class LicenseRequest
    {
        [JsonPropertyName("App")]
        public AppNameEnum App { get; set; }

        [JsonPropertyName("AppLicenseKey")]
        public string AppLicenseKey { get; set; }

        [JsonPropertyName("AppVersion")]
        public string AppVersion { get; set; }

        [JsonPropertyName("AppKey")]
        public string AppKey { get; internal set; }
    }
}
