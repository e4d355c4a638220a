/*
 * Binds an order's external_data JSON object to nullable properties, each matched to its
 * snake_case key by JsonPropertyName, so a missing or null key leaves its property null.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models
{
    public class SellasistExternalData
    {
        [JsonPropertyName("external_id")]
        public string? ExternalOrderId { get; set; }

        /// <summary>
        /// The only numeric property here; nullable so a missing account yields null rather than
        /// zero.
        /// </summary>
        [JsonPropertyName("external_account")]
        public int? ExternalAccountId { get; set; }

        [JsonPropertyName("external_type")]
        public string? ExternalType { get; set; }

        [JsonPropertyName("external_login")]
        public string? ExternalLogin { get; set; }

        [JsonPropertyName("external_user_id")]
        public string? ExternalUserId { get; set; }

        [JsonPropertyName("external_shipment_name")]
        public string? ExternalShipmentName { get; set; }

        [JsonPropertyName("external_payment_name")]
        public string? ExternalPaymentName { get; set; }

        /// <summary>
        /// Kept as text as received, so callers parse it themselves if they need a count.
        /// </summary>
        [JsonPropertyName("external_number_of_packages")]
        public string? ExternalNumberOfPackages { get; set; }

        [JsonPropertyName("external_smart")]
        public string? ExternalSmart { get; set; }
        [JsonPropertyName("external_payment_id")]
        public string? ExternalPaymentId { get; set; }
    }

}
