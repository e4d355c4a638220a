/*
 * Plain row pairing a Sku and MagId with a Qty.
 */
namespace CalmeZa.Shared.Database.SubiektModels;

public class SubiektProductStock
{
    public string Sku { get; set; }
    public int MagId { get; set; }
    public decimal Qty { get; set; }
}
