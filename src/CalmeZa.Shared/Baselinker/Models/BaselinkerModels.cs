using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Baselinker.Models
{
    /// <summary>
    /// Pola statusu zwracane przez każde wywołanie connector.php.
    /// </summary>
    public class BaselinkerResponseStatusBase
    {
        /// <summary>
        /// These stay null when the response omits them, even though their types are not nullable.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; }
        [JsonPropertyName("error_code")]
        public string ErrorCode { get; set; }
        [JsonPropertyName("error_message")]
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Dane konfiguracji OMS pokazywane w ustawieniach (statusy, pola, serie).
    /// </summary>
    public class OMSConfigurationData
    {
        /// <summary>
        /// Every dictionary starts empty, so readers can enumerate or add without null checks.
        /// </summary>
        public Dictionary<long, string> Statuses { get; set; } = new();
        public Dictionary<int, string> CustomFields { get; set; } = new();
        public Dictionary<long, string> Series { get; set; } = new();
        public Dictionary<string, string> OrderSources { get; set; } = new();
        public Dictionary<string, string> PaymentMethods { get; set; } = new();
        public Dictionary<int, string> OrderDocumentTypes { get; set; } = new();
        /// <summary>
        /// Zero when no default document type was set.
        /// </summary>
        public int DefaultOrderDocumentTypeId { get; set; }
        public int PendingFiscalizationCount { get; set; }
        public string Messege { get; set; }
    }

    /// <summary>
    /// ErrorCode and ErrorMessage default to null, so a lookup without an error is built from the
    /// first four values only.
    /// </summary>
    public record BaselinkerReceiptLookup(BaselinkerReceiptLookupStatus Status, long ReceiptId, string ReceiptFullNr, string ExternalReceiptNumber, string ErrorCode = null, string ErrorMessage = null);

    public record BaselinkerInvoiceLookup(BaselinkerInvoiceLookupStatus Status, long InvoiceId, string Number, string ExternalInvoiceNumber, string ErrorCode = null, string ErrorMessage = null);

    public class GetSeriesResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("series")]
        public List<BaselinkerSeries> Series { get; set; }
    }

    public class BaselinkerSeries
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("format")]
        public string Format { get; set; }
    }

    public class GetOrderStatusListResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("statuses")]
        public List<BaselinkerStatus> Statuses { get; set; }
    }

    public class BaselinkerStatus
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("name_for_customer")]
        public string NameForCustomer { get; set; }
    }

    public class GetOrderExtraFieldsResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("extra_fields")]
        public List<BaselinkerOrderExtraField> ExtraFields { get; set; }
    }

    public class BaselinkerOrderExtraField
    {
        /// <summary>
        /// Long here, while OMSConfigurationData.CustomFields and BaselinkerOrder.CustomExtraFields
        /// use int keys, so copying an id across narrows it.
        /// </summary>
        [JsonPropertyName("extra_field_id")]
        public long ExtraFieldId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("editor_type")]
        public string EditorType { get; set; }
    }

    /// <summary>
    /// System.Text.Json parses the inner keys from JSON property names as int, and a non-numeric
    /// key makes deserialization throw.
    /// </summary>
    public class GetOrderSourcesResponse : BaselinkerResponseStatusBase
    {
        /// <summary>Typ źródła (np. "shop") → id źródła → nazwa.</summary>
        [JsonPropertyName("sources")]
        public Dictionary<string, Dictionary<int, string>> OrderSources { get; set; }
    }

    public class GetNewReceiptsResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("orders")]
        public List<BaselinkerReceipt> Orders { get; set; }
    }

    public class BaselinkerReceipt
    {
        [JsonPropertyName("receipt_id")]
        public long ReceiptId { get; set; }
        [JsonPropertyName("series_id")]
        public long SeriesId { get; set; }
        [JsonPropertyName("receipt_full_nr")]
        public string ReceiptFullNr { get; set; }
        [JsonPropertyName("order_id")]
        public long OrderId { get; set; }
        [JsonPropertyName("date_add")]
        public long DateAdd { get; set; }
        [JsonPropertyName("payment_method")]
        public string PaymentMethod { get; set; }
        [JsonPropertyName("nip")]
        public string Nip { get; set; }
        /// <summary>
        /// Shares Item with invoices, so the quantity and price rules on Item apply here too.
        /// </summary>
        [JsonPropertyName("products")]
        public List<Item> Products { get; set; }
    }

    /// <summary>Pozycja paragonu albo faktury.</summary>
    public class Item
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("sku")]
        public string Sku { get; set; }
        [JsonPropertyName("ean")]
        public string Ean { get; set; }
        /// <summary>
        /// A JSON null in this field throws because decimal is not nullable.
        /// </summary>
        [JsonPropertyName("price_brutto")]
        public decimal PriceBrutto { get; set; }
        [JsonPropertyName("price_netto")]
        public decimal PriceNetto { get; set; }
        [JsonPropertyName("tax_rate")]
        public decimal TaxRate { get; set; }
        /// <summary>
        /// Int: a fractional quantity such as 1.5 makes System.Text.Json throw while reading the
        /// whole response.
        /// </summary>
        [JsonPropertyName("quantity")]
        public int Quantity { get; set; }
    }

    public class GetReceiptResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("receipt_id")]
        public long ReceiptId { get; set; }
        [JsonPropertyName("series_id")]
        public long SeriesId { get; set; }
        [JsonPropertyName("receipt_full_nr")]
        public string ReceiptFullNr { get; set; }
        [JsonPropertyName("external_receipt_number")]
        public string ExternalReceiptNumber { get; set; }
        [JsonPropertyName("order_id")]
        public long OrderId { get; set; }
        [JsonPropertyName("products")]
        public List<Item> Products { get; set; }
    }

    public class GetInvoicesResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("invoices")]
        public List<BaselinkerInvoice> Invoices { get; set; }
    }

    public class BaselinkerInvoice
    {
        [JsonPropertyName("invoice_id")]
        public long InvoiceId { get; set; }
        [JsonPropertyName("order_id")]
        public long OrderId { get; set; }
        [JsonPropertyName("series_id")]
        public long SeriesId { get; set; }
        /// <summary>"normal" albo "correcting".</summary>
        [JsonPropertyName("type")]
        public string InvoiceTypeString { get; set; }
        /// <summary>
        /// Computed from InvoiceTypeString and ignored by the serializer. The match is exact and
        /// case-sensitive, so "Normal", null or any other value maps to NotSupported.
        /// </summary>
        [JsonIgnore]
        public InvoiceTypeEnum Type => InvoiceTypeString switch
        {
            "normal" => InvoiceTypeEnum.Normal,
            "correcting" => InvoiceTypeEnum.Correcting,
            _ => InvoiceTypeEnum.NotSupported
        };
        [JsonPropertyName("number")]
        public string Number { get; set; }
        [JsonPropertyName("sub_id")]
        public long SubId { get; set; }
        [JsonPropertyName("month")]
        public int Month { get; set; }
        [JsonPropertyName("year")]
        public int Year { get; set; }
        [JsonPropertyName("postfix")]
        public string Postfix { get; set; }
        [JsonPropertyName("date_add")]
        public long DateAdd { get; set; }
        [JsonPropertyName("date_sell")]
        public long DateSell { get; set; }
        [JsonPropertyName("date_pay_to")]
        public long DatePayTo { get; set; }
        [JsonPropertyName("currency")]
        public string Currency { get; set; }
        [JsonPropertyName("total_price_brutto")]
        public decimal TotalPriceBrutto { get; set; }
        [JsonPropertyName("total_price_netto")]
        public decimal TotalPriceNetto { get; set; }
        [JsonPropertyName("payment")]
        public string Payment { get; set; }
        [JsonPropertyName("additional_info")]
        public string AdditionalInfo { get; set; }
        [JsonPropertyName("invoice_fullname")]
        public string InvoiceFullname { get; set; }
        [JsonPropertyName("invoice_company")]
        public string InvoiceCompany { get; set; }
        [JsonPropertyName("invoice_nip")]
        public string InvoiceNip { get; set; }
        [JsonPropertyName("invoice_address")]
        public string InvoiceAddress { get; set; }
        [JsonPropertyName("invoice_postcode")]
        public string InvoicePostcode { get; set; }
        [JsonPropertyName("invoice_city")]
        public string InvoiceCity { get; set; }
        [JsonPropertyName("invoice_country")]
        public string InvoiceCountry { get; set; }
        [JsonPropertyName("invoice_country_code")]
        public string InvoiceCountryCode { get; set; }
        [JsonPropertyName("seller")]
        public string Seller { get; set; }
        [JsonPropertyName("issuer")]
        public string Issuer { get; set; }
        /// <summary>
        /// Stays 0 when the field is absent, so check Type before treating it as a reference to
        /// another invoice.
        /// </summary>
        [JsonPropertyName("correcting_to_invoice_id")]
        public long CorrectingToInvoiceId { get; set; }
        [JsonPropertyName("correcting_reason")]
        public string CorrectingReason { get; set; }
        [JsonPropertyName("external_invoice_number")]
        public string ExternalInvoiceNumber { get; set; }
        [JsonPropertyName("exchange_currency")]
        public string ExchangeCurrency { get; set; }
        /// <summary>
        /// The only nullable amount here. A missing or null rate gives null, while a JSON null in
        /// the other decimals throws.
        /// </summary>
        [JsonPropertyName("exchange_rate")]
        public decimal? ExchangeRate { get; set; }
        [JsonPropertyName("exchange_date")]
        public string ExchangeDate { get; set; }
        [JsonPropertyName("exchange_info")]
        public string ExchangeInfo { get; set; }
        [JsonPropertyName("external_id")]
        public string ExternalId { get; set; }
        [JsonPropertyName("items")]
        public List<Item> Items { get; set; }
    }

    public class GetOrdersResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("orders")]
        public List<BaselinkerOrder> Orders { get; set; }
    }

    public class BaselinkerOrder
    {
        [JsonPropertyName("order_id")]
        public long OrderId { get; set; }
        [JsonPropertyName("shop_order_id")]
        public long ShopOrderId { get; set; }
        [JsonPropertyName("external_order_id")]
        public string ExternalOrderId { get; set; }
        [JsonPropertyName("order_source")]
        public string OrderSource { get; set; }
        /// <summary>
        /// Int, the same type as the inner keys of GetOrderSourcesResponse.OrderSources.
        /// </summary>
        [JsonPropertyName("order_source_id")]
        public int OrderSourceId { get; set; }
        /// <summary>
        /// Long, the same type as BaselinkerStatus.Id and the keys of
        /// OMSConfigurationData.Statuses.
        /// </summary>
        [JsonPropertyName("order_status_id")]
        public long OrderStatusId { get; set; }
        /// <summary>
        /// With default options this must arrive as true or false, and 0 or 1 makes deserialization
        /// throw. The same applies to the other bool fields.
        /// </summary>
        [JsonPropertyName("confirmed")]
        public bool Confirmed { get; set; }
        [JsonPropertyName("date_add")]
        public long DateAdd { get; set; }
        [JsonPropertyName("date_confirmed")]
        public long DateConfirmed { get; set; }
        [JsonPropertyName("date_in_status")]
        public long DateInStatus { get; set; }
        [JsonPropertyName("user_login")]
        public string UserLogin { get; set; }
        [JsonPropertyName("phone")]
        public string Phone { get; set; }
        [JsonPropertyName("email")]
        public string Email { get; set; }
        [JsonPropertyName("user_comments")]
        public string UserComments { get; set; }
        [JsonPropertyName("admin_comments")]
        public string AdminComments { get; set; }
        [JsonPropertyName("currency")]
        public string Currency { get; set; }
        [JsonPropertyName("payment_method")]
        public string PaymentMethod { get; set; }
        [JsonPropertyName("payment_method_cod")]
        public bool IsPaymentMethodCod { get; set; }
        [JsonPropertyName("payment_done")]
        public decimal PaymentDone { get; set; }
        [JsonPropertyName("delivery_method")]
        public string DeliveryMethod { get; set; }
        [JsonPropertyName("delivery_price")]
        public decimal DeliveryPrice { get; set; }
        [JsonPropertyName("delivery_package_nr")]
        public string DeliveryPackageNr { get; set; }
        [JsonPropertyName("delivery_fullname")]
        public string DeliveryFullname { get; set; }
        [JsonPropertyName("delivery_company")]
        public string DeliveryCompany { get; set; }
        [JsonPropertyName("delivery_address")]
        public string DeliveryAddress { get; set; }
        [JsonPropertyName("delivery_city")]
        public string DeliveryCity { get; set; }
        [JsonPropertyName("delivery_state")]
        public string DeliveryState { get; set; }
        [JsonPropertyName("delivery_postcode")]
        public string DeliveryPostcode { get; set; }
        [JsonPropertyName("delivery_country_code")]
        public string DeliveryCountryCode { get; set; }
        [JsonPropertyName("delivery_point_id")]
        public string DeliveryPointId { get; set; }
        [JsonPropertyName("delivery_point_name")]
        public string DeliveryPointName { get; set; }
        [JsonPropertyName("delivery_point_address")]
        public string DeliveryPointAddress { get; set; }
        [JsonPropertyName("delivery_point_postcode")]
        public string DeliveryPointPostcode { get; set; }
        [JsonPropertyName("delivery_point_city")]
        public string DeliveryPointCity { get; set; }
        [JsonPropertyName("invoice_fullname")]
        public string InvoiceFullname { get; set; }
        [JsonPropertyName("invoice_company")]
        public string InvoiceCompany { get; set; }
        [JsonPropertyName("invoice_nip")]
        public string InvoiceNip { get; set; }
        [JsonPropertyName("invoice_address")]
        public string InvoiceAddress { get; set; }
        [JsonPropertyName("invoice_city")]
        public string InvoiceCity { get; set; }
        [JsonPropertyName("invoice_state")]
        public string InvoiceState { get; set; }
        [JsonPropertyName("invoice_postcode")]
        public string InvoicePostcode { get; set; }
        [JsonPropertyName("invoice_country")]
        public string InvoiceCountry { get; set; }
        [JsonPropertyName("invoice_country_code")]
        public string InvoiceCountryCode { get; set; }
        [JsonPropertyName("want_invoice")]
        public bool WantInvoice { get; set; }
        [JsonPropertyName("extra_field_1")]
        public string ExtraField1 { get; set; }
        [JsonPropertyName("extra_field_2")]
        public string ExtraField2 { get; set; }
        /// <summary>
        /// Keys are parsed as int from JSON property names. Each value's shape is described on
        /// CustomExtraField.
        /// </summary>
        [JsonPropertyName("custom_extra_fields")]
        public Dictionary<int, CustomExtraField> CustomExtraFields { get; set; }
        [JsonPropertyName("products")]
        public List<BaselinkerOrderProduct> Products { get; set; }
    }

    public class BaselinkerOrderProduct
    {
        [JsonPropertyName("storage")]
        public string Storage { get; set; }
        [JsonPropertyName("storage_id")]
        public long StorageId { get; set; }
        [JsonPropertyName("order_product_id")]
        public long OrderProductId { get; set; }
        /// <summary>
        /// A string here, while BaselinkerProductLink.ProductId is long.
        /// </summary>
        [JsonPropertyName("product_id")]
        public string ProductId { get; set; }
        [JsonPropertyName("variant_id")]
        public string VariantId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("attributes")]
        public string Attributes { get; set; }
        [JsonPropertyName("sku")]
        public string Sku { get; set; }
        [JsonPropertyName("ean")]
        public string Ean { get; set; }
        [JsonPropertyName("location")]
        public string Location { get; set; }
        [JsonPropertyName("auction_id")]
        public string AuctionId { get; set; }
        [JsonPropertyName("price_brutto")]
        public decimal PriceBrutto { get; set; }
        [JsonPropertyName("tax_rate")]
        public decimal TaxRate { get; set; }
        /// <summary>
        /// Int, so a fractional quantity makes reading the order throw.
        /// BaselinkerAddOrderProduct.Quantity is decimal.
        /// </summary>
        [JsonPropertyName("quantity")]
        public int Quantity { get; set; }
        [JsonPropertyName("weight")]
        public decimal Weight { get; set; }
    }

    /// <summary>
    /// Wartość pola dodatkowego zamówienia: tekst albo plik (patrz CustomExtraFieldConverter).
    /// </summary>
    public class CustomExtraField
    {
        /// <summary>
        /// These properties have no JsonPropertyName and the class does not mirror the JSON. Text
        /// arrives as a bare string and a file as an object shaped like FileExtraField, so the
        /// values are filled by conversion, not by name matching.
        /// </summary>
        public string String { get; set; }
        public DateTime? Date { get; set; }
        public FileExtraField File { get; set; }
    }

    public class FileExtraField
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }
        [JsonPropertyName("file")]
        public string File { get; set; }
        [JsonPropertyName("url")]
        public string Url { get; set; }
    }

    public class GetJournalListResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("logs")]
        public List<BaselinkerJournalLog> Logs { get; set; }
    }

    public class BaselinkerJournalLog
    {
        [JsonPropertyName("log_id")]
        public long LogId { get; set; }
        /// <summary>
        /// By default enums are read from JSON numbers. A number with no matching member still
        /// deserializes, but a string throws unless a converter is registered.
        /// </summary>
        [JsonPropertyName("log_type")]
        public BaselinkerLogTypeEnum LogTypeEnum { get; set; }
        [JsonPropertyName("order_id")]
        public long OrderId { get; set; }
        [JsonPropertyName("object_id")]
        public long ObjectId { get; set; }
        [JsonPropertyName("date")]
        public long Date { get; set; }
    }

    public class GetInventoryProductsListResponse : BaselinkerResponseStatusBase
    {
        /// <summary>
        /// Keys are kept as the raw JSON property names, as strings.
        /// </summary>
        [JsonPropertyName("products")]
        public Dictionary<string, BaselinkerNewWarehouseProduct> Products { get; set; }
    }

    public class UpdateInventoryProductsResponse : BaselinkerResponseStatusBase
    {
        [JsonPropertyName("counter")]
        public int Counter { get; set; }
        /// <summary>
        /// Null when the response has no "warnings" field.
        /// </summary>
        [JsonPropertyName("warnings")]
        public Dictionary<string, string> Warnings { get; set; }
    }

    public class BaselinkerNewWarehouseProduct
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("ean")]
        public string Ean { get; set; }
        [JsonPropertyName("sku")]
        public string Sku { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        /// <summary>
        /// Keys stay strings. Each value must be a JSON number, and null throws.
        /// </summary>
        [JsonPropertyName("stock")]
        public Dictionary<string, decimal> Stock { get; set; }
        [JsonPropertyName("prices")]
        public Dictionary<string, decimal> Prices { get; set; }
    }

    public class BaselinkerNewWarehouseProductFull
    {
        [JsonPropertyName("ean")]
        public string Ean { get; set; }
        [JsonPropertyName("sku")]
        public string Sku { get; set; }
        [JsonPropertyName("tax_rate")]
        public decimal TaxRate { get; set; }
        [JsonPropertyName("text_fields")]
        public TextFields TextFields { get; set; }
        [JsonPropertyName("stock")]
        public Dictionary<string, decimal> Stock { get; set; }
        [JsonPropertyName("prices")]
        public Dictionary<string, decimal> Prices { get; set; }
        [JsonPropertyName("links")]
        public Dictionary<string, BaselinkerProductLink> Links { get; set; }
    }

    public class BaselinkerProductLink
    {
        [JsonPropertyName("product_id")]
        public long ProductId { get; set; }
        [JsonPropertyName("variant_id")]
        public long VariantId { get; set; }
    }

    public class TextFields
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("description")]
        public string Description { get; set; }
    }

    public class BaselinkerInventoryWarehouse
    {
        [JsonPropertyName("warehouse_type")]
        public string WarehouseType { get; set; }
        [JsonPropertyName("warehouse_id")]
        public long WarehouseId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("description")]
        public string Description { get; set; }
        [JsonPropertyName("stock_edition")]
        public bool StockEdition { get; set; }
        [JsonPropertyName("is_default")]
        public bool IsDefault { get; set; }
    }

    public class BaselinkerPriceGroup
    {
        /// <summary>
        /// Int, while the product Prices dictionaries use string keys, so a group id must be
        /// formatted as text to look up a price.
        /// </summary>
        [JsonPropertyName("price_group_id")]
        public int PriceGroupId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("description")]
        public string Description { get; set; }
        [JsonPropertyName("currency")]
        public string Currency { get; set; }
        [JsonPropertyName("is_default")]
        public bool IsDefault { get; set; }
    }

    public class BaselinkerAddOrderProduct
    {
        [JsonPropertyName("storage")]
        public string Storage { get; set; }
        [JsonPropertyName("product_id")]
        public string ProductId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("sku")]
        public string Sku { get; set; }
        [JsonPropertyName("ean")]
        public string Ean { get; set; }
        [JsonPropertyName("price_brutto")]
        public decimal PriceBrutto { get; set; }
        [JsonPropertyName("tax_rate")]
        public decimal TaxRate { get; set; }
        /// <summary>
        /// Decimal, while BaselinkerOrderProduct.Quantity is int.
        /// </summary>
        [JsonPropertyName("quantity")]
        public decimal Quantity { get; set; }
    }
}
