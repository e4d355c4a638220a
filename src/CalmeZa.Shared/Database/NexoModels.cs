/*
 * Plain data classes for price list, stock quantity and payment values; their strings default to
 * empty, except the nullable price list Name.
 */
namespace CalmeZa.Shared.Database;

public class NexoPriceListDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public class NexoStockDto
{
    public string Sku { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Qty { get; set; }
}

public class NexoPaymentDto
{
    public int Id { get; set; }
    public int PaymentTypeId { get; set; }
    public bool IsExpressPaymentType { get; set; }
    public string Name { get; set; } = string.Empty;
}
