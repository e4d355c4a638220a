/*
 * Plain receipt line linked to its receipt through ReceiptId; Sku and Name start empty.
 */
namespace CalmeZa.Shared.Database.SubiektModels;

public class SubiektReceiptPosition
{
    public int ReceiptId { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal GrossPriceAfterRebate { get; set; }
    public decimal Quantity { get; set; }
    public decimal Vat { get; set; }
    public bool IsPackaging { get; set; }
}
