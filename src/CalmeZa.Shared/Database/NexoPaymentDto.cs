/*
 * Carries one payment method: its id, payment type id, display name, and express-payment flag.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Database
{
    public class NexoPaymentDto
    {
        public int Id { get; set; }

        public int PaymentTypeId { get; set; }

        public string Name { get; set; } = string.Empty;

        public bool IsExpressPaymentType { get; set; }
    }
}
