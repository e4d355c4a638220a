/*
 * Lists Sellasist log event kinds for orders, invoices, receipts, shipments, corrections and stock
 * or sale documents, with implicit numeric values.
 */
namespace CalmeZa.Shared.Sellasist.Models
{
    public enum SellasistLogTypeEnum
    {
        Order_create,
        Order_edit,
        Order_position_edit,
        Order_status_change,
        Order_delete,
        Order_merge,

        Invoice_create,
        Invoice_edit,
        Invoice_remove,

        Receipt_create,
        Receipt_edit,
        Receipt_remove,

        Order_add_shipment,

        Correct_create,
        Correct_edit,

        Receiptcorret_create,
        Receiptcorret_edit,

        Correct_document_create,
        Stock_document_create,
        Sale_document_create,

        Stock_document_accept,
        /// <summary>
        /// Not_set is the last member, so a default value reads as Order_create, not Not_set.
        /// </summary>
        Not_set
    }
}
