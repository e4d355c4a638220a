/*
 * Request body for adding an order, serialised with System.Text.Json under the snake_case names in
 * each JsonPropertyName attribute. It carries status and source ids, buyer contact, payment,
 * delivery address, pickup point, invoice data, extra fields and product lines.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Baselinker.Models
{
    public class BaselinkerAddOrderRequest
    {
        [JsonPropertyName("order_status_id")]
        public int OrderStatusId { get; set; }
        [JsonPropertyName("custom_source_id")]
        public int CustomSourceId { get; set; }
        [JsonPropertyName("date_add")]
        public long DateAdd { get; set; } // OMS timestamp
        [JsonPropertyName("user_comments")]
        public string UserComments { get; set; }
        [JsonPropertyName("admin_comments")]
        public string AdminComments { get; set; }
        [JsonPropertyName("phone")]
        public string Phone { get; set; }
        [JsonPropertyName("email")]
        public string Email { get; set; }
        [JsonPropertyName("user_login")]
        public string UserLogin { get; set; }
        [JsonPropertyName("payment_method")]
        public string PaymentMethod { get; set; }
        /// <summary>
        /// Cash-on-delivery flag, sent independently of Paid.
        /// </summary>
        [JsonPropertyName("payment_method_cod")]
        public bool PaymentMethodCod { get; set; }
        [JsonPropertyName("paid")]
        public bool Paid { get; set; } // indikuje wplate
        [JsonPropertyName("delivery_method")]
        public string DeliveryMethod { get; set; }        
        /// <summary>
        /// Prices are decimals and are serialised as JSON numbers.
        /// </summary>
        [JsonPropertyName("delivery_price")]
        public decimal DeliveryPrice { get; set; }
        [JsonPropertyName("delivery_fullname")]
        public string DeliveryFullname { get; set; }
        [JsonPropertyName("delivery_company")]
        public string DeliveryCompany { get; set; }
        [JsonPropertyName("delivery_address")]
        public string DeliveryAddress { get; set; }
        [JsonPropertyName("delivery_city")]
        public string DeliveryCity { get; set; }
        [JsonPropertyName("delivery_postcode")]
        public string DeliveryPostcode { get; set; }
        [JsonPropertyName("delivery_country_code")]
        public string DeliveryCountryCode { get; set; }
        /// <summary>
        /// The delivery_point_* fields describe a pickup point. Unset strings stay null and, unlike
        /// CustomExtraFields, have no ignore condition of their own.
        /// </summary>
        [JsonPropertyName("delivery_point_id")]
        public string DeliveryPointId { get; set; }
        [JsonPropertyName("delivery_point_name")]
        public string DeliveryPointName { get; set; }
        [JsonPropertyName("delivery_point_address")]
        public string DeliveryPointAddress { get; set; }
        [JsonPropertyName("delivery_point_postcode")]
        public string DeliveryPointPostcode { get; set; }
        [JsonPropertyName("delivery_point_city")]
        public string DeliveryPointCity { get; set; }
        [JsonPropertyName("invoice_fullname")]
        public string InvoiceFullname { get; set; }
        [JsonPropertyName("invoice_company")]
        public string InvoiceCompany { get; set; }
        [JsonPropertyName("invoice_nip")]
        public string InvoiceNip { get; set; }
        [JsonPropertyName("invoice_address")]
        public string InvoiceAddress { get; set; }
        [JsonPropertyName("invoice_city")]
        public string InvoiceCity { get; set; }
        [JsonPropertyName("invoice_postcode")]
        public string InvoicePostcode { get; set; }
        [JsonPropertyName("invoice_country_code")]
        public string InvoiceCountryCode { get; set; }
        [JsonPropertyName("want_invoice")]
        public bool WantInvoice { get; set; }
        /// <summary>
        /// Two fixed extra fields as plain strings, alongside the keyed custom_extra_fields map
        /// below.
        /// </summary>
        [JsonPropertyName("extra_field_1")]
        public string ExtraField1 { get; set; }
        [JsonPropertyName("extra_field_2")]
        public string ExtraField2 { get; set; }
        /// <summary>
        /// The JsonIgnore attribute after the blank line still belongs to this property, so a null
        /// dictionary is left out of the JSON entirely instead of being written as null.
        /// </summary>
        [JsonPropertyName("custom_extra_fields")]

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string> CustomExtraFields { get; set; }
        [JsonPropertyName("products")]
        public List<BaselinkerAddOrderProduct> Products { get; set; }
        /// <summary>
        /// Currency defaults to PLN when the caller does not set it.
        /// </summary>
        [JsonPropertyName("currency")]
        public string Currency { get; set; } = "PLN";

    }
}
