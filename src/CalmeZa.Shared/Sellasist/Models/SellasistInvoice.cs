/*
 * Maps an invoice JSON object onto typed properties: ids as long, dates as DateTime and money as
 * decimal. Unlike the corrective receipt model, the default converters therefore enforce value
 * types, and non-nullable properties stay at their defaults when a key is absent.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models;

/// <summary>
/// Invoice document.
/// </summary>
public class SellasistInvoice
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("correct_number")] public string? CorrectNumber { get; set; }

    [JsonPropertyName("seller")] public SellasistSeller? Seller { get; set; }
    [JsonPropertyName("buyer")] public SellasistBuyer? Buyer { get; set; }
    [JsonPropertyName("receiver")] public SellasistReceiver? Receiver { get; set; }

    [JsonPropertyName("add_informations")] public string? AddInformations { get; set; }
    /// <summary>
    /// IssueDate, SaleDate and PaymentDate are non-nullable, so a JSON null makes deserialization
    /// throw, while a missing key leaves DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("issue_date")] public DateTime IssueDate { get; set; }
    [JsonPropertyName("sale_date")] public DateTime SaleDate { get; set; }
    [JsonPropertyName("package_number")] public string? PackageNumber { get; set; }
    /// <summary>
    /// Nullable, so a JSON null or a missing rate both give null rather than zero.
    /// </summary>
    [JsonPropertyName("exchange")] public decimal? Exchange { get; set; }
    [JsonPropertyName("exchange_date")] public DateTime? ExchangeDate { get; set; }
    [JsonPropertyName("paid")] public decimal Paid { get; set; }
    [JsonPropertyName("payment_method")] public string? PaymentMethod { get; set; }
    [JsonPropertyName("currency")] public string? Currency { get; set; }
    [JsonPropertyName("payment_date")] public DateTime PaymentDate { get; set; }
    [JsonPropertyName("lines")]
    public List<SellasistDocumentLine>? Lines { get; set; }
    [JsonPropertyName("order_id")] public long OrderId { get; set; }
    [JsonPropertyName("series_id")] public int? SeriesId { get; set; }
}
