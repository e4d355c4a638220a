using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models;

/// <summary>
/// Plain deserialization target; the JSON names come from JsonPropertyName, so renaming properties
/// does not change the wire format.
/// </summary>
public class SellasistReceipt
{
    /// <summary>
    /// Document ID in Sellasist
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }
    /// <summary>
    /// Document number in full form
    /// </summary>
    [JsonPropertyName("receipt_number")]
    public string Number { get; set; }
    [JsonPropertyName("receipt_correct_number")]
    public string CorrectNumber { get; set; }
    /// <summary>
    /// Seller
    /// </summary>
    [JsonPropertyName("seller")]
    public SellasistSeller Seller { get; set; }
    /// <summary>
    /// Buyer
    /// </summary>
    [JsonPropertyName("buyer")]
    public SellasistBuyer Buyer { get; set; }
    /// <summary>
    /// Receiver
    /// </summary>
    [JsonPropertyName("receiver")]
    public SellasistReceiver Receiver { get; set; }
    [JsonPropertyName("printed")]
    public int Printed { get; set; }
    [JsonPropertyName("print_suspended")]
    public int PrintSuspended { get; set; }
    [JsonPropertyName("add_informations")]
    public string AddInformations { get; set; }
    /// <summary>
    /// Dates stay strings and are not parsed or checked on deserialization.
    /// </summary>
    [JsonPropertyName("issue_date")]
    public string IssueDate { get; set; }
    [JsonPropertyName("sale_date")]
    public string SaleDate { get; set; }
    [JsonPropertyName("package_number")]
    public string PackageNumber { get; set; }
    [JsonPropertyName("paid")]
    public string Paid { get; set; }
    /// <summary>
    /// Payment method
    /// </summary>
    [JsonPropertyName("payment_method")]
    public string PaymentMethod { get; set; }
    [JsonPropertyName("currency")]
    public object Currency { get; set; }
    /// <summary>
    /// Date the document was paid
    /// </summary>
    [JsonPropertyName("payment_date")]
    public string PaymentDate { get; set; }
    [JsonPropertyName("lines")]
    public List<SellasistDocumentLine> Lines { get; set; }
    /// <summary>
    /// Order ID for documents issued from orders
    /// </summary>
    [JsonPropertyName("order_id")]
    public long OrderId { get; set; }
    /// <summary>
    /// Nullable, so a null or absent series_id reads as null, unlike OrderId.
    /// </summary>
    [JsonPropertyName("series_id")]
    public int? SeriesId { get; set; }
}
