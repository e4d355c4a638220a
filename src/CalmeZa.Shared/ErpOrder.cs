using System;
using System.Collections.Generic;

namespace CalmeZa.Shared {
    /// <summary>
    /// Order passed between the shop side and the accounting side. Reference-type properties have
    /// no defaults, so any of them may be null unless the filler sets them.
    /// </summary>
    public class ErpOrder {
        public long OrderId { get; set; }
        public long StatusId { get; set; }
        public List<ProductData> Products { get; set; }
		public InvoiceData Invoice { get; set; }
        public DeliveryData Delivery { get; set; }
        public string Currency { get; set; }
        public string PaymentMethod { get; set; }
		public string PhoneNumber { get; set; }

		public string OrderSourceWithId { get; set; }
		public string OrderSourceNumber { get; set; }
		public string Comments { get; set; }
		public string OrderSourceWithName { get; set; }
		public string ShippingNumber { get; set; }
		public decimal OrderTotal { get; set; }

		public int DocumentCategory { get; set; }
		public int CashRegistry { get; set; }
		public string DocumentNumberExtension { get; set; }
		public string Email { get; set; }
		public InvoiceData ReceiverData { get; set; }
		public string DocumentSigner { get; set; }
		public string PaymentId { get; set; }

		public string AdditionalFieldCustomField { get; set; }
		public string AdditionalFieldCustomField2 { get; set; }
		public string AdditionalFieldCustomField3 { get; set; }
		public string AdditionalFieldCustomField4 { get; set; }
		public string Login { get; set; }
		/// <summary>
		/// Tags is a public field, not a property, so ReflectionExtensions.CopyProperties does not
		/// copy it.
		/// </summary>
		public Dictionary<string, string> Tags = new Dictionary<string, string>();
		public string CustomerIdFromOMSExtraField { get; set; }
		public string InvoiceTypeFromExtraField { get; set; }
		/// <summary>
		/// The internal setter keeps SalesDateExtraField from being set outside this assembly.
		/// CopyProperties also skips it, because it asks only for a public setter.
		/// </summary>
		public DateTime? SalesDateExtraField { get; internal set; }
		public bool DontUpdateCustomerFromMapping { get; set; }
		public string OmsZkIdFromExtraField { get; set; }
		public string PaymentIdFromExtraField { get; set; }
		public bool IsCod { get; set; }
		// Kod punktu odbioru (np. kod paczkomatu).
		public string PickupPointCode { get; set; }
		// Adres punktu odbioru.
		public string PickupPointAddress { get; set; }

		// Adres BILLING (płatnik) i DELIVERY (odbiorca) jako dwa osobne obiekty - każdy z
		// podziałem ulica + nr budynku + nr lokalu.
		public ErpAddress DeliveryAddress { get; set; }
		public ErpAddress BillingAddress { get; set; }

		// Per-zamówienie override symbolu kontrahenta.
		public string ForcedCustomerSymbol { get; set; }

		// Per-zamówienie override notatki komentarza ZK.
		public bool OverwriteZkNotes { get; set; }
    }

    /// <summary>
    /// IsSet marks whether the delivery data was filled. A null TaxRate means no rate was given.
    /// </summary>
    public class DeliveryData {
        public bool IsSet { get; set; }
        public decimal DeliveryPrice { get; set; }
        public string DeliveryMethod { get; set; }
        public decimal Quantity { get; set; }
        public decimal? TaxRate { get; set; }
    }

    public class InvoiceData {
        public string FullNumber { get; set; }
        public string CorrectiveNumber { get; set; }
        public long Id { get; set; }
		public string Nip { get; set; }

		/// <summary>
		/// Kod kraju ISO 3166-1 alpha-2 (np. 'PL').
		/// </summary>
		public string InvoiceCountryCodeIso2 { get; set; }

		/// <summary>Firma - pusta gdy adresat nie jest firmą.</summary>
		public string InvoiceCompany { get; set; }

		/// <summary>Nazwa adresata gdy B2C bez firmy.</summary>
		public string InvoiceFullname { get; set; }

		/// <summary>Pełny adres w zlepionej formie (street + building + flat razem).</summary>
		public string InvoiceAddress { get; set; }

		public string InvoicePostcode { get; set; }
		public string InvoiceCity { get; set; }

		public decimal ExchangeRate { get; set; }

		public DateTime ExchangeDate { get; set; }
		
		public DateTime? SaleDate { get; set; }
		public string ExchangeCurrency { get; set; }
		public string AdditionalInfo { get; set; }
		public long SeriesId { get; set; }
		public long? OriginalSeriesId { get; set; }
		/// <summary>
		/// If any InvoiceAddress info is filled - returning true
		/// </summary>
		public bool AddressExists => !string.IsNullOrEmpty(InvoiceAddress) || !string.IsNullOrEmpty(InvoicePostcode) || !string.IsNullOrEmpty(InvoiceCity);
    }
}
