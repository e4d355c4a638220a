/*
 * Payload for a print-file request: a printer point id plus the document and its type and format
 * strings, sent with camelCase keys unlike the snake_case order models.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Sellasist.Models
{
    public class SellasistPrintFileRequest
    {
        [JsonPropertyName("printerPointId")]
        public int PrinterPointId { get; set; }

        [JsonPropertyName("document")]
        public string? Document { get; set; }

        [JsonPropertyName("documentType")]
        public string? DocumentType { get; set; }

        [JsonPropertyName("documentFormat")]
        public string? DocumentFormat { get; set; }
    }
}
