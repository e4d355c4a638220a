/*
 * Binds a sales document record from JSON to a C# object, with each property tied to a snake_case
 * key by its JsonPropertyName attribute. Nested models carry the addresses, seller data, series,
 * product lines and child documents. Loosely typed parts stay generic: List<object> entries come
 * back as JsonElement values, and dynamic_fields maps each key to a list of strings. Flag-like
 * keys use different CLR types, such as is_ready as a string while is_printed and sent are ints.
 * With default options, JSON of the other kind for one of these keys makes deserialization throw.
 * NormalizedSeriesId is the only value computed here rather than read from JSON.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models;

public class SellasistNewDocument
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("number")]
    public string Number { get; set; }

    [JsonPropertyName("issue_date")]
    public DateTime IssueDate { get; set; }

    [JsonPropertyName("sale_date")]
    public DateTime SaleDate { get; set; }

    [JsonPropertyName("total")]
    public decimal Total { get; set; }

    [JsonPropertyName("payment_id")]
    public int PaymentId { get; set; }

    [JsonPropertyName("shipment_id")]
    public int ShipmentId { get; set; }

    [JsonPropertyName("buyer_address")]
    public SellasistNewAddress BuyerAddress { get; set; }

    [JsonPropertyName("receiver_address")]
    public SellasistNewAddress ReceiverAddress { get; set; }

    [JsonPropertyName("supplier_address")]
    public SellasistNewAddress SupplierAddress { get; set; }

    [JsonPropertyName("comments")]
    public string Comments { get; set; }

    [JsonPropertyName("is_ready")]
    public string IsReady { get; set; }

    [JsonPropertyName("currency")]
    public string Currency { get; set; }

    [JsonPropertyName("is_printed")]
    public int IsPrinted { get; set; }

    [JsonPropertyName("print_suspended")]
    public int PrintSuspended { get; set; }

    [JsonPropertyName("exchange_rate")]
    public string ExchangeRate { get; set; }

    /// <summary>
    /// System.Text.Json fills object elements with JsonElement, so callers must inspect their
    /// ValueKind rather than cast to a concrete type.
    /// </summary>
    [JsonPropertyName("dynamic_inputs")]
    public List<object> DynamicInputs { get; set; }

    [JsonPropertyName("dynamic_values")]
    public List<object> DynamicValues { get; set; }

    /// <summary>
    /// Nullable, so an absent key or a JSON null stays null instead of becoming id 0.
    /// </summary>
    [JsonPropertyName("main_document_id")]
    public long? MainDocumentId { get; set; }

    [JsonPropertyName("custom_number")]
    public string CustomNumber { get; set; }

    [JsonPropertyName("sent")]
    public int Sent { get; set; }

    [JsonPropertyName("seller_data")]
    public SellasistNewSellerData SellerData { get; set; }

    [JsonPropertyName("products")]
    public List<SellasistNewProductLine> Products { get; set; }

    [JsonPropertyName("order")]
    public string Order { get; set; }

    [JsonPropertyName("series")]
    public SellasistNewSeries Series { get; set; }
    /// <summary>
    /// JsonIgnore keeps this value out of both serialization and deserialization, so it is
    /// recomputed from Series on each read. It adds 1000 to a nonzero series id and returns 0 when
    /// Series is null or its Id is 0, so 5 gives 1005 and a missing series gives 0. The addition
    /// runs unchecked by default, so an Id within 1000 of int.MaxValue wraps to a negative number.
    /// </summary>
    [JsonIgnore]
    public int NormalizedSeriesId
    {
        get
        {
            if (Series != null && Series.Id != 0)
                return Series.Id + 1000;

            return 0;
        }
    }
    [JsonPropertyName("logs")]
    public List<object> Logs { get; set; }

    [JsonPropertyName("invoice_receipt")]
    public string InvoiceReceipt { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; }

    [JsonPropertyName("package_number")]
    public string PackageNumber { get; set; }

    [JsonPropertyName("paid")]
    public decimal Paid { get; set; }

    [JsonPropertyName("payment_term_date")]
    public DateTime PaymentTermDate { get; set; }

    [JsonPropertyName("payment_term")]
    public int PaymentTerm { get; set; }

    [JsonPropertyName("split_payment")]
    public int SplitPayment { get; set; }

    [JsonPropertyName("original_document_number")]
    public string OriginalDocumentNumber { get; set; }

    [JsonPropertyName("acceptance_status")]
    public string AcceptanceStatus { get; set; }

    [JsonPropertyName("document_codes")]
    public List<string> DocumentCodes { get; set; }

    [JsonPropertyName("shelf_id")]
    public string ShelfId { get; set; }

    [JsonPropertyName("column_id")]
    public string ColumnId { get; set; }

    [JsonPropertyName("rack_id")]
    public string RackId { get; set; }

    [JsonPropertyName("payment_name")]
    public string PaymentName { get; set; }

    /// <summary>
    /// Each key maps to a JSON array of strings, so an array holding numbers or objects fails to
    /// deserialize under default options.
    /// </summary>
    [JsonPropertyName("dynamic_fields")]
    public Dictionary<string, List<string>> DynamicFields { get; set; }

    [JsonPropertyName("correction_reason")]
    public string CorrectionReason { get; set; }

    [JsonPropertyName("type")]
    public string Type {  get; set; }

    [JsonPropertyName("subtype")]
    public string Subtype { get; set; }

    [JsonPropertyName("child_documents")]
    public List<ChildDocument> ChildDocuments { get; set; }
}
