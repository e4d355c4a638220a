using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Apilo
{
    /// <summary>
    /// Token z rest/auth/token/. ClientId, ClientSecret i ApiUrl nie przychodzą w odpowiedzi - ustawia je klient.
    /// </summary>
    public class ApiloOauthToken
    {
        [JsonPropertyName("accessToken")]
        public string? AccessToken { get; set; }
        /// <summary>
        /// Nullable, so a missing or JSON null expiry becomes null instead of making
        /// deserialization throw.
        /// </summary>
        [JsonPropertyName("accessTokenExpireAt")]
        public DateTime? AccessTokenExpireAt { get; set; }
        [JsonPropertyName("refreshToken")]
        public string? RefreshToken { get; set; }
        [JsonPropertyName("refreshTokenExpireAt")]
        public DateTime? RefreshTokenExpireAt { get; set; }
        /// <summary>
        /// These three have no JsonPropertyName, so when the object is serialized they are written
        /// and read under their C# names.
        /// </summary>
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
        public string? ApiUrl { get; set; }
    }

    public class ApiloSimpleOrdersList
    {
        /// <summary>
        /// Null, not an empty list, when the response has no "orders" field.
        /// </summary>
        [JsonPropertyName("orders")]
        public List<ApiloOrder>? Orders { get; set; }
        [JsonPropertyName("totalCount")]
        public int TotalCount { get; set; }
    }

    public class ApiloOrderItem
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("ean")]
        public string? Ean { get; set; }
        [JsonPropertyName("sku")]
        public string? Sku { get; set; }
        [JsonPropertyName("originalName")]
        public string? OriginalName { get; set; }
        [JsonPropertyName("originalPriceWithTax")]
        public decimal OriginalPriceWithTax { get; set; }
        [JsonPropertyName("originalPriceWithoutTax")]
        public decimal OriginalPriceWithoutTax { get; set; }
        /// <summary>
        /// Decimal, so fractional quantities deserialize here, unlike the int quantities in the
        /// Baselinker models.
        /// </summary>
        [JsonPropertyName("quantity")]
        public decimal Quantity { get; set; }
        /// <summary>
        /// The tax arrives as a string and must be parsed before any arithmetic.
        /// </summary>
        [JsonPropertyName("tax")]
        public string? Tax { get; set; }
        [JsonPropertyName("type")]
        public int Type { get; set; }
    }

    public class ApiloAddressCustomer
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
        [JsonPropertyName("phone")]
        public string? Phone { get; set; }
        [JsonPropertyName("email")]
        public string? Email { get; set; }
        [JsonPropertyName("streetName")]
        public string? StreetName { get; set; }
        [JsonPropertyName("streetNumber")]
        public string? StreetNumber { get; set; }
        [JsonPropertyName("city")]
        public string? City { get; set; }
        [JsonPropertyName("zipCode")]
        public string? ZipCode { get; set; }
        [JsonPropertyName("country")]
        public string? Country { get; set; }
        [JsonPropertyName("companyName")]
        public string? CompanyName { get; set; }
        [JsonPropertyName("companyTaxNumber")]
        public string? CompanyTaxNumber { get; set; }
    }
}
