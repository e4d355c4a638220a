/*
 * Add-order response: the shared status plus the new order's id as a long.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Baselinker.Models
{
    public class BaselinkerAddOrderResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("order_id")]
        public long OrderId { get; set; }
    }
}
