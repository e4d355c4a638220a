/*
 * Integer codes for Baselinker invoice and receipt lookups, journal event types, invoice kinds and
 * journal object types. Many names end with their own numeric value.
 */
namespace CalmeZa.Shared.Baselinker.Models
{
    public enum BaselinkerInvoiceLookupStatus
    {
        Found = 0,
        NotFound = 1,
        Error = 2
    }

    /// <summary>
    /// Journal event type codes from 1 to 20.
    /// </summary>
    public enum BaselinkerLogTypeEnum
    {
        Order_creation_1 = 1,
        DOF_download_order_confirmation_2 = 2,
        Payment_of_the_order_3 = 3,
        Removal_of_order_4 = 4,
        Merging_the_orders_5 = 5,
        Splitting_the_order_6 = 6,
        Issuing_an_invoice_7 = 7,
        Issuing_a_receipt_8 = 8,
        Package_creation_9 = 9,
        Deleting_a_package_10 = 10,
        Editing_delivery_data_11 = 11,
        Adding_a_product_to_an_order_12 = 12,
        Editing_the_product_in_the_order_13 = 13,
        Removing_the_product_from_the_order_14 = 14,
        Adding_a_buyer_to_a_blacklist_15 = 15,
        Editing_order_data_16 = 16,
        Copying_an_order_17 = 17,
        Order_status_change_18 = 18,
        Invoice_deletion_19 = 19,
        Receipt_deletion_20 = 20
    }

    public enum BaselinkerReceiptLookupStatus
    {
        Found = 0,
        NotFound = 1,
        Error = 2
    }

    /// <summary>
    /// Invoice kinds; the value 3 groups any kind that is not handled.
    /// </summary>
    public enum InvoiceTypeEnum
    {
        Normal = 1,
        Correcting = 2,
        NotSupported = 3
    }

    /// <summary>
    /// Each value equals the event type code whose entries refer to this kind of object, for
    /// example 7 for issuing an invoice.
    /// </summary>
    public enum ObjectTypeEnum
    {
        ID_of_the_merged_order_5 = 5,
        ID_of_the_new_order_created_by_the_order_separation_6 = 6,
        Invoice_ID_7 = 7,
        Created_parcel_ID_9 = 9,
        Deleted_parcel_ID_10 = 10,
        Deleted_product_ID_14 = 14,
        Created_order_ID_17 = 17,
        Order_status_ID_18 = 18
    }
}
