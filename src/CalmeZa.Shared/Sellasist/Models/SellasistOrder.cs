/*
 * Binds an order JSON document, with its nested status, shipment, payment, address, cart, note and
 * list objects, to SellasistOrder. The raw date text is kept as received and converted on each
 * read by Date, which never throws: blank, all-zero or unparsable text becomes DateTime.MinValue.
 * SellasistShipments describes one element of the shipments array.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models
{
    public class SellasistOrder
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("date")]
        public string DateString { get; set; }

        /// <summary>
        /// Excluded from JSON so only DateString round-trips; recomputed on every read, not cached.
        /// </summary>
        [JsonIgnore]
        public DateTime Date
        {
            get
            {
                try
                {
                    // The all-zero date has no DateTime equivalent, so it returns MinValue early
                    // instead of going through a failing parse.
                    if (string.IsNullOrWhiteSpace(DateString) || DateString == "0000-00-00 00:00:00")
                    {
                        return DateTime.MinValue;
                    }

                    // Only this exact pattern parses; text lacking the time part or using a T
                    // separator fails and is caught below, and results carry
                    // DateTimeKind.Unspecified.
                    return DateTime.ParseExact(
                        DateString,
                        "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture
                    );
                }
                catch (Exception)
                {

                    // Callers detect a bad or missing date by comparing with DateTime.MinValue.
                    return DateTime.MinValue;
                }
            }
        }

        [JsonPropertyName("status")]
        public SellasistStatus Status { get; set; }

        [JsonPropertyName("shipment")]
        public SellasistShipment Shipment { get; set; }

        [JsonPropertyName("payment")]
        public SellasistPayment Payment { get; set; }

        [JsonPropertyName("important")]
        public string Important { get; set; }

        /// <summary>
        /// Typed as object, so System.Text.Json stores whatever JSON arrives, number, string or
        /// object, as a JsonElement, or null, for the caller to inspect.
        /// </summary>
        [JsonPropertyName("deadline")]
        public object Deadline { get; set; }

        [JsonPropertyName("external_data")]
        public SellasistExternalData ExternalData { get; set; }

        [JsonPropertyName("source")]
        public string? Source { get; set; }

        [JsonPropertyName("shop")]
        public object Shop { get; set; }
        [JsonPropertyName("tracking_number")]
        public string? TrackingNumber { get; set; }
        [JsonPropertyName("document_number")]
        public string? DocumentNumber { get; set; }

        [JsonPropertyName("invoice")]
        public string? Invoice { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }

        /// <summary>
        /// Decimal avoids binary floating-point rounding of the amount.
        /// </summary>
        [JsonPropertyName("total")]
        public decimal Total { get; set; }

        [JsonPropertyName("comment")]
        public string Comment { get; set; }

        [JsonPropertyName("bill_address")]
        public SellasistBillAddress BillAddress { get; set; }

        [JsonPropertyName("shipment_address")]
        public SellasistShipmentAddress ShipmentAddress { get; set; }

        [JsonPropertyName("pickup_point")]
        public SellasistPickupPoint PickupPoint { get; set; }

        [JsonPropertyName("carts")]
        public List<SellasistCart> Carts { get; set; }

        [JsonPropertyName("additional_fields")]
        public List<SellasistAdditionalField> AdditionalFields { get; set; }

        [JsonPropertyName("payments")]
        public List<SellasistPayments> Payments { get; set; }

        [JsonPropertyName("shipments")]
        public List<SellasistShipments> Shipments { get; set; }

        [JsonPropertyName("notes")]
        public List<Note> Notes { get; set; }

    }

    public class SellasistShipments
    {
        [JsonPropertyName("ordershipment_id")]
        public long OrdershipmentId { get; set; }


        [JsonPropertyName("ordershipment_uuid")]
        public string? OrdershipmentUuid { get; set; }


        [JsonPropertyName("service")]
        public string? Service { get; set; }


        [JsonPropertyName("tracking_number")]
        public string? TrackingNumber { get; set; }
    }
}
