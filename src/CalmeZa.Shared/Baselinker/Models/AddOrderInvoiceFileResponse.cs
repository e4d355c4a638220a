/*
 * Response for adding an invoice file, carrying only the shared status fields.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Baselinker.Models
{
    public class AddOrderInvoiceFileResponse : BaselinkerResponseStatusBase
    {
    }
}
