/*
 * Holds a product SKU, name and quantity; the quantity is decimal, so fractional stock fits.
 */
namespace CalmeZa.Shared.Database
{
    public class NexoStockDto
    {
        public string Sku { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal Qty { get; set; }
    }
}
