/*
 * Maps a corrective receipt JSON object onto plain properties through System.Text.Json property
 * names. Every property is nullable, and dates, amounts and the exchange rate are kept as raw
 * strings, so callers must do any parsing. Seller, buyer, receiver and document lines reuse the
 * shared Sellasist types.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models;

/// <summary>
/// Corrective receipt document.
/// </summary>
public class CorrectiveReceipts
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("receipt_number")] public string? ReceiptNumber { get; set; }
    /// <summary>
    /// The JSON key correct_number binds to a differently named property, so only the attribute
    /// value decides the mapping.
    /// </summary>
    [JsonPropertyName("correct_number")] public string? ReceiptCorrectNumber { get; set; }
    [JsonPropertyName("seller")] public SellasistSeller? Seller { get; set; }
    [JsonPropertyName("buyer")] public SellasistBuyer? Buyer { get; set; }
    [JsonPropertyName("receiver")] public SellasistReceiver? Receiver { get; set; }
    [JsonPropertyName("order_id")] public string? OrderId { get; set; }
    /// <summary>
    /// Typed as object, so System.Text.Json fills it with a JsonElement whatever the JSON value's
    /// type, and with null for a JSON null.
    /// </summary>
    [JsonPropertyName("series_id")] public object? SeriesId { get; set; }
    [JsonPropertyName("receipt_id")] public string? ReceiptId { get; set; }
    [JsonPropertyName("issue_date")] public string? IssueDate { get; set; }
    [JsonPropertyName("sale_date")] public string? SaleDate { get; set; }
    [JsonPropertyName("package_number")] public string? PackageNumber { get; set; }
    [JsonPropertyName("payment_method")] public string? PaymentMethod { get; set; }
    [JsonPropertyName("exchange")] public string? Exchange { get; set; }
    [JsonPropertyName("exchange_date")] public string? ExchangeDate { get; set; }
    [JsonPropertyName("currency")] public string? Currency { get; set; }
    [JsonPropertyName("payment_date")] public string? PaymentDate { get; set; }
    [JsonPropertyName("comment")] public string? Comment { get; set; }
    [JsonPropertyName("lines")] public List<SellasistDocumentLine>? Lines { get; set; }
}
