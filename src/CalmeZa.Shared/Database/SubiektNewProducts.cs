/*
 * Plain product record with SKU, EAN, tax rate, quantity and two prices; its string members have
 * no defaults.
 */
namespace CalmeZa.Shared.Database;

public class SubiektNewProducts
{
    public int Id { get; set; }
    public string SKU { get; set; }
    public decimal TaxRate { get; set; }
    public string Name { get; set; }
    public string EAN { get; set; }
    public decimal Qty { get; set; }
    public decimal Price1 { get; set; }
    public decimal Price2 { get; set; }
}
