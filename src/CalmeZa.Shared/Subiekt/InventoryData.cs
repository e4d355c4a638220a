/*
 * Plain data holders for a stock count: a header for one warehouse that carries a list of counted
 * product lines.
 */
namespace CalmeZa.Shared.Subiekt;

public class InventoryData
{
	/// <summary>
	/// Defaults to local time, read when the object is constructed.
	/// </summary>
	public DateTime InventoryDate { get; set; } = DateTime.Now;
	public List<InventoryItemData> Items { get; set; } = new();
	public string? PlaceOfIssuance { get; set; }
	public string? IssuedBy { get; set; }
	public string? Notes { get; set; }
	public int WarehouseId { get; set; }
}

public class InventoryItemData
{
	public int ProductId { get; set; }
	public string? Sku { get; set; }
	public decimal CountedQuantity { get; set; }
	public decimal? NetPrice { get; set; }
}
