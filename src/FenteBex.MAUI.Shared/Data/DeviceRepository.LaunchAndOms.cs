/*
 * Groups five string identifiers in one immutable record that compares by value.
 */
namespace FenteBex.MAUI.Shared.Data
{
    internal sealed record DueOmsMark(
        string ReceiptId,
        string OrderNumber,
        string FiscalId,
        string ReceiptFullNr,
        string ErpOrderKey);
}
