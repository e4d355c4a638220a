/*
 * Holds an invoice read from JSON with System.Text.Json, where each property is bound to the
 * snake_case key in its JsonPropertyName attribute. Seller, buyer and receiver data and the line
 * items sit in nested model objects. Some fields are nullable types, so an absent key or a JSON
 * null stays null. The other value-type fields are not nullable, so an absent key leaves them at
 * their default.
 */
using CalmeZa.Shared.Converters;
using System.Text.Json.Serialization;
namespace CalmeZa.Shared.Sellasist.Models;

public class SellasistInvoice
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("number")]
    public string Number { get; set; }

    [JsonPropertyName("correct_number")]
    public string CorrectNumber { get; set; }

    [JsonPropertyName("seller")]
    public SellasistSeller Seller { get; set; }

    [JsonPropertyName("buyer")]
    public SellasistBuyer Buyer { get; set; }

    [JsonPropertyName("receiver")]
    public SellasistReceiver Receiver { get; set; }

    [JsonPropertyName("add_informations")]
    public string AddInformations { get; set; }

    /// <summary>
    /// DateTime is not nullable here, so a JSON null for issue_date, sale_date or payment_date
    /// makes the deserializer throw instead of giving a default.
    /// </summary>
    [JsonPropertyName("issue_date")]
    public DateTime IssueDate { get; set; }
    [JsonPropertyName("sale_date")]
    public DateTime SaleDate { get; set; }

    [JsonPropertyName("package_number")]
    public string PackageNumber { get; set; }

    /// <summary>
    /// Nullable, so an invoice without a currency exchange can leave both this and ExchangeDate
    /// null.
    /// </summary>
    [JsonPropertyName("exchange")]
    public decimal? Exchange { get; set; }

    [JsonPropertyName("exchange_date")]
    public DateTime? ExchangeDate { get; set; }

    [JsonPropertyName("paid")]
    public decimal Paid { get; set; }

    [JsonPropertyName("payment_method")]
    public string PaymentMethod { get; set; }

    [JsonPropertyName("currency")]
    public string Currency { get; set; }

    [JsonPropertyName("payment_date")]
    public DateTime PaymentDate { get; set; }

    /// <summary>
    /// Stays null, not empty, when "lines" is missing, so callers that loop over it must check for
    /// null first.
    /// </summary>
    [JsonPropertyName("lines")]
    public List<SellasistDocumentLine> Lines { get; set; }

    [JsonPropertyName("order_id")]
    public long OrderId { get; set; }

    /// <summary>
    /// Nullable, so a missing series and series id 0 stay distinct.
    /// </summary>
    [JsonPropertyName("series_id")]
    public int? SeriesId { get; set; }

}
