/*
 * Shape of an Apilo order for System.Text.Json, with each property bound to its camelCase JSON
 * name by an attribute.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Apilo
{
    public class ApiloOrder
    {
        [JsonPropertyName("idExternal")]
        public string? IdExternal { get; set; }

        [JsonPropertyName("isInvoice")]
        public bool IsInvoice { get; set; }

        [JsonPropertyName("customerLogin")]
        public string? CustomerLogin { get; set; }

        /// <summary>
        /// Amounts are decimal, so money values are kept without binary floating-point rounding.
        /// </summary>
        [JsonPropertyName("originalAmountTotalWithoutTax")]
        public decimal OriginalAmountTotalWithoutTax { get; set; }
        [JsonPropertyName("originalAmountTotalWithTax")]
        public decimal OriginalAmountTotalWithTax { get; set; }
        [JsonPropertyName("originalAmountTotalPaid")]
        public decimal OriginalAmountTotalPaid { get; set; }
        [JsonPropertyName("originalCurrency")]
        public string? OriginalCurrency { get; set; }
        [JsonPropertyName("isEncrypted")]
        public bool IsEncrypted { get; set; }
        /// <summary>
        /// Not nullable, so a JSON null here makes deserialization fail.
        /// </summary>
        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }
        [JsonPropertyName("updatedAt")]
        public DateTime? UpdatedAt { get; set; }
        [JsonPropertyName("orderItems")]
        public List<ApiloOrderItem>? OrderItems { get; set; }
        [JsonPropertyName("addressCustomer")]
        public ApiloAddressCustomer? AddressCustomer { get; set; }
        /// <summary>
        /// Typed as object, so any JSON kind is accepted; System.Text.Json stores it as a
        /// JsonElement.
        /// </summary>
        [JsonPropertyName("isCanceledByBuyer")]
        public object? IsCanceledByBuyer { get; set; }
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("status")]
        public int Status { get; set; }
    }
}
