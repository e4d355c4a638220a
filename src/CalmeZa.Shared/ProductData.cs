namespace CalmeZa.Shared {
    /// <summary>
    /// One order line. A negative GrossPrice marks a discount line, which
    /// AdditionalFieldProductMapping skips.
    /// </summary>
    public class ProductData {
        public long LineId { get; set; }
        public string Sku { get; set; }
        public string Ean { get; set; }
        public decimal GrossPrice { get; set; }
        public decimal Quantity { get; set; }
        public string Name { get; set; }
        public decimal TaxRate { get; set; }

        /// <summary>
        /// For concrete OMSes where a single, main "comment" attribute is not available we can add additional
        /// information in the position description, effectively turning it into a universal comment field.
        /// </summary>
        public string PositionDescription { get; set; }
    }
}
