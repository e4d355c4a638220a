namespace CalmeZa.Shared.Database.SubiektModels;

/// <summary>Redundant dor_* vs sum(drp_*) — flaguje źle zapisane paragony przez Shoptet.</summary>
public class SubiektReceiptHeaderTotal
{
    /// <summary>
    /// Header total next to the sum of line values, so a mismatch between them can be spotted.
    /// </summary>
    public int ReceiptId { get; set; }
    public decimal ExpectedTotal { get; set; }
    public decimal PositionsSum { get; set; }
    public int PositionCount { get; set; }
}
