using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models;

/// <summary>
/// Plain deserialization target; the JSON names come from JsonPropertyName, so renaming properties
/// does not change the wire format.
/// </summary>
public class SellasistReceipt
{
    /// <summary>
    /// ID dokladu v Sellasistu
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }
    /// <summary>
    /// Číslo dokladu v úplném tvaru
    /// </summary>
    [JsonPropertyName("receipt_number")]
    public string Number { get; set; }
    [JsonPropertyName("receipt_correct_number")]
    public string CorrectNumber { get; set; }
    /// <summary>
    /// Prodejce
    /// </summary>
    [JsonPropertyName("seller")]
    public SellasistSeller Seller { get; set; }
    /// <summary>
    /// Kupující
    /// </summary>
    [JsonPropertyName("buyer")]
    public SellasistBuyer Buyer { get; set; }
    /// <summary>
    /// Příjemce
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
    /// Metoda platby
    /// </summary>
    [JsonPropertyName("payment_method")]
    public string PaymentMethod { get; set; }
    [JsonPropertyName("currency")]
    public object Currency { get; set; }
    /// <summary>
    /// Datum zaplacení dokladu
    /// </summary>
    [JsonPropertyName("payment_date")]
    public string PaymentDate { get; set; }
    [JsonPropertyName("lines")]
    public List<SellasistDocumentLine> Lines { get; set; }
    /// <summary>
    /// ID objednávky pro doklady vystavené z objednávek
    /// </summary>
    [JsonPropertyName("order_id")]
    public long OrderId { get; set; }
    /// <summary>
    /// Nullable, so a null or absent series_id reads as null, unlike OrderId.
    /// </summary>
    [JsonPropertyName("series_id")]
    public int? SeriesId { get; set; }
}
