/*
 * Maps journal log entries from Baselinker and Sellasist to the ERP operation a caller should run,
 * driven by the user settings. Each extension method switches on the log type. Some types map to a
 * fixed operation, some are gated by a settings flag, and unknown or unhandled types give Skip.
 * Status-change entries run an ordered chain of checks where the first match wins. Because of
 * that, the order decides the outcome when one status id appears in several settings, and that
 * order differs between the two sources.
 */
using CalmeZa.Shared.UserInfo;
using SettingsEnums = CalmeZa.Shared.UserInfo.SettingsEnums;
using CalmeZa.Shared.Baselinker.Models;
using CalmeZa.Shared.Sellasist.Models;
using System;
using System.Linq;

namespace CalmeZa.Shared.Utilities
{
    public static class JournalAnalyzer
    {
        /// <summary>
        /// Metoda sprawdza co zrobić przy logu z Baselinkera. Musisz przekazać cały log i ustawienia użytkownika.
        /// </summary>
        /// <returns>Metoda zwróci obiekt opisujący czynność do wykonania.</returns>
        public static ERPOperationType GetOperationTypeBaselinker(this BaselinkerJournalLog log, UserSettings us)
        {

            //1   Złożenie zamówienia
            //2   Pobranie Potwierdzenia zlecenia
            //3   Płatność za zamówienia - baselinker 
            //4   Usunięcie zamówienia
            //5   Połączenie zamówień
            //6   Podzielenie zamówienia

            //7   Wystawienie faktury
            //8   Wystawienie paragonu
            //9   Utworzenie paczki
            //10  Usunięcie paczki
            //11  Edycja danych dostawy

            //12  Dodanie produktu do zamówienia
            //13  Edycja produktu w zamówieniu
            //14  Usuniecie produktu z zamówienia

            //15  Dodanie nabywcy do czarnej listy

            //16  Edycja danych zamówienia

            //17  Kopiowanie zamówienia
            //18  Zmiana statusu zamówienia

            //19  Usunięcie wystawionej faktury
            //20  Usunięcie wystawionego paragonu

            switch (log.LogTypeEnum)
            {
               
                // Order creation yields a ZK operation only when OrderCreation is among the
                // configured creation events.
                case BaselinkerLogTypeEnum.Order_creation_1:
                    if (!us.OMSZKCreationEvents.Contains(SettingsEnums.OMSZKCreationEvent.OrderCreation))
                        return ERPOperationType.Skip;
                    return ERPOperationType.Create_Update_ZK;
                // Confirmation download is gated separately, by the OrderConfirmation event.
                case BaselinkerLogTypeEnum.DOF_download_order_confirmation_2:
                    if (!us.OMSZKCreationEvents.Contains(SettingsEnums.OMSZKCreationEvent.OrderConfirmation))
                        return ERPOperationType.Skip;
                    return ERPOperationType.Create_Update_ZK;
                // Payments are ignored here whatever the settings, as are package and
                // delivery-data events below.
                case BaselinkerLogTypeEnum.Payment_of_the_order_3:
                    return ERPOperationType.Skip;
                // Removal and merging map to their operations without consulting any setting.
                case BaselinkerLogTypeEnum.Removal_of_order_4:
                    return ERPOperationType.Remove_ZK;
                case BaselinkerLogTypeEnum.Merging_the_orders_5:
                    return ERPOperationType.Update_And_Remove_ZK;
                // Splitting is gated by the same OrderCreation event as order creation.
                case BaselinkerLogTypeEnum.Splitting_the_order_6:
                    if (!us.OMSZKCreationEvents.Contains(SettingsEnums.OMSZKCreationEvent.OrderCreation))
                        return ERPOperationType.Skip;
                    return ERPOperationType.Update_And_Add_ZK;
                // Issuing an invoice or receipt always maps to document creation.
                case BaselinkerLogTypeEnum.Issuing_an_invoice_7:
                    return ERPOperationType.Create_Invoice;
                case BaselinkerLogTypeEnum.Issuing_a_receipt_8:
                    return ERPOperationType.Create_Receipt;
                case BaselinkerLogTypeEnum.Package_creation_9:
                    return ERPOperationType.Skip;
                case BaselinkerLogTypeEnum.Deleting_a_package_10:
                    return ERPOperationType.Skip;
                case BaselinkerLogTypeEnum.Editing_delivery_data_11:
                    return ERPOperationType.Skip;
                // Adding, editing and removing a product all share the
                // UpdateZKAfterPositionEditInOMS gate.
                case BaselinkerLogTypeEnum.Adding_a_product_to_an_order_12:
                    if (!us.UpdateZKAfterPositionEditInOMS)
                        return ERPOperationType.Skip;
                    return ERPOperationType.Update_ZK;
                case BaselinkerLogTypeEnum.Editing_the_product_in_the_order_13:
                    if (!us.UpdateZKAfterPositionEditInOMS)
                        return ERPOperationType.Skip;
                    return ERPOperationType.Update_ZK;
                case BaselinkerLogTypeEnum.Removing_the_product_from_the_order_14:
                    if (!us.UpdateZKAfterPositionEditInOMS)
                        return ERPOperationType.Skip;
                    return ERPOperationType.Update_ZK;
                case BaselinkerLogTypeEnum.Adding_a_buyer_to_a_blacklist_15:
                    return ERPOperationType.Skip;
                case BaselinkerLogTypeEnum.Editing_order_data_16:
                    return ERPOperationType.Skip;
                // Copying is gated by the OrderStatusChange event, not OrderCreation, and creates
                // the ZK from the log's ObjectId.
                case BaselinkerLogTypeEnum.Copying_an_order_17:
                    if (us.OMSZKCreationEvents.Contains(SettingsEnums.OMSZKCreationEvent.OrderStatusChange))
                        return ERPOperationType.Create_ZK_From_ObjectId;
                    return ERPOperationType.Skip;
                // Here ObjectId is compared as the new status id. Checks run in this order: WZ
                // simulation rule, ERP pricing rule, removal statuses, complete-without-document,
                // create/update statuses, then update-without-status-change. A status listed both
                // for removal and as OMSZKCreateUpdateStatusId therefore yields Remove_ZK.
                case BaselinkerLogTypeEnum.Order_status_change_18:

                    if (StatusWzSimulation.FindRule(us, log.ObjectId) is not null)
                        return ERPOperationType.Create_Wz_From_Status;

                    if (ZkErpPricing.FindRule(us, log.ObjectId) is not null)
                        return ERPOperationType.Create_Update_ZK_Erp_Prices;

                    if (us.OMSZKRemoveStatusId.Contains(log.ObjectId))
                        return ERPOperationType.Remove_ZK;
                    
                    // The non-zero test keeps an unset setting of 0 from matching a log whose
                    // ObjectId is 0.
                    if (us.OMSZKCompleteWithoutDocStatusId != 0 && us.OMSZKCompleteWithoutDocStatusId == log.ObjectId)
                        return ERPOperationType.Complete_ZK_Without_Doc;

                    // Create/update statuses count only when OrderStatusChange is enabled; the
                    // additional list extends the single configured id.
                    if (us.OMSZKCreationEvents.Contains(SettingsEnums.OMSZKCreationEvent.OrderStatusChange))
                    {
                        if (us.OMSZKCreateUpdateStatusId == log.ObjectId)
                            return ERPOperationType.Create_Update_ZK;

                        if (us.OMSZKAdditionalCreateUpdateStatuses.Contains(log.ObjectId))
                            return ERPOperationType.Create_Update_ZK;
                    }

                    // Checked after create/update, so an id in both lists gives Create_Update_ZK
                    // here, unlike the Sellasist order.
                    if (us.OMSZKUpdateWithoutChangingStatus.Contains(log.ObjectId))
                        return ERPOperationType.Create_ZK_dont_change_caller_status;

                    //Jeżeli nie znaleziono żadnego statusu pasującego do ustawień, to pomijamy.
                    return ERPOperationType.Skip;
                // Deleting an invoice or receipt maps to the log-removal operations.
                case BaselinkerLogTypeEnum.Invoice_deletion_19:
                    return ERPOperationType.Remove_Invoice_Log;
                case BaselinkerLogTypeEnum.Receipt_deletion_20:
                    return ERPOperationType.Remove_Receipt_Log;
            }


            // Reached by any log type the switch does not handle.
            return ERPOperationType.Skip;
        }

        /// <summary>
        /// Mirrors the Baselinker mapping for Sellasist logs, using ObjectIdLong as the status id.
        /// It has no WZ simulation check but adds the invoice-removal status, and it tests
        /// update-without-status-change before the create/update statuses.
        /// </summary>
        public static ERPOperationType GetOperationTypeSellasist(this SellasistLog log, UserSettings us)
        {

            switch (log.LogTypeEnum)
            {
                case SellasistLogTypeEnum.Order_create:
                    if (!us.OMSZKCreationEvents.Contains(SettingsEnums.OMSZKCreationEvent.OrderCreation))
                        return ERPOperationType.Skip;
                    return ERPOperationType.Create_Update_ZK;
                case SellasistLogTypeEnum.Order_edit:
                    return ERPOperationType.Skip;
                case SellasistLogTypeEnum.Order_position_edit:
                    if (!us.UpdateZKAfterPositionEditInOMS)
                        return ERPOperationType.Skip;
                    return ERPOperationType.Update_ZK;
                case SellasistLogTypeEnum.Order_status_change:

                    if (ZkErpPricing.FindRule(us, log.ObjectIdLong) is not null)
                        return ERPOperationType.Create_Update_ZK_Erp_Prices;

                    if (us.OMSZKRemoveStatusId.Contains(log.ObjectIdLong))
                        return ERPOperationType.Remove_ZK;

                    // The same zero guard as for Baselinker keeps an unset setting from matching.
                    if (us.OMSZKCompleteWithoutDocStatusId != 0 && us.OMSZKCompleteWithoutDocStatusId == log.ObjectIdLong)
                        return ERPOperationType.Complete_ZK_Without_Doc;

                    if (us.OMSInvoiceRemoveStatusId == log.ObjectIdLong)
                        return ERPOperationType.Remove_Invoice_Log;

                    // Tested before the create/update statuses, so an id in both gives
                    // Create_ZK_dont_change_caller_status, the reverse of the Baselinker
                    // precedence.
                    if (us.OMSZKUpdateWithoutChangingStatus.Contains(log.ObjectIdLong))
                        return ERPOperationType.Create_ZK_dont_change_caller_status;

                    if (us.OMSZKCreationEvents.Contains(SettingsEnums.OMSZKCreationEvent.OrderStatusChange))
                    {
                        if (us.OMSZKCreateUpdateStatusId == log.ObjectIdLong)
                            return ERPOperationType.Create_Update_ZK;

                        if (us.OMSZKAdditionalCreateUpdateStatuses.Contains(log.ObjectIdLong))
                            return ERPOperationType.Create_Update_ZK;
                    }

                    //Jeżeli nie znaleziono żadnego statusu pasującego do ustawień, to pomijamy.
                    return ERPOperationType.Skip;
                // Adding a shipment reuses the no-status-change ZK operation, gated by
                // UpdateZKAfterAddingPackageNumberInOMS.
                case SellasistLogTypeEnum.Order_add_shipment:
                    if (!us.UpdateZKAfterAddingPackageNumberInOMS)
                        return ERPOperationType.Skip;
                    return ERPOperationType.Create_ZK_dont_change_caller_status;
                case SellasistLogTypeEnum.Order_delete:
                    return ERPOperationType.Remove_ZK;
                case SellasistLogTypeEnum.Order_merge:
                    return ERPOperationType.Update_And_Remove_ZK;
                // Create and edit events map to the same operation for invoices, receipts and both
                // kinds of correction.
                case SellasistLogTypeEnum.Invoice_create:
                case SellasistLogTypeEnum.Invoice_edit:
                    return ERPOperationType.Create_Invoice;
                case SellasistLogTypeEnum.Invoice_remove:
                    return ERPOperationType.Remove_Invoice_Log;
                case SellasistLogTypeEnum.Receipt_create:
                case SellasistLogTypeEnum.Receipt_edit:
                    return ERPOperationType.Create_Receipt;
                case SellasistLogTypeEnum.Receipt_remove:
                    return ERPOperationType.Remove_Receipt_Log;
                case SellasistLogTypeEnum.Correct_create:
                case SellasistLogTypeEnum.Correct_edit:
                    return ERPOperationType.Create_Invoice_Correct;
                case SellasistLogTypeEnum.Receiptcorret_create:
                case SellasistLogTypeEnum.Receiptcorret_edit:
                    return ERPOperationType.Create_Receipt_Correct;
                // All new-document types are gated by EnableSellasistNewDocs.
                case SellasistLogTypeEnum.Correct_document_create:
                    if (!us.EnableSellasistNewDocs)
                        return ERPOperationType.Skip;
                    return ERPOperationType.Create_Invoice_Correct_New_Docs;
                case SellasistLogTypeEnum.Stock_document_create:
                    return ERPOperationType.Skip;
                case SellasistLogTypeEnum.Sale_document_create:
                    // The document kind is read from the Action text, case-insensitively. The
                    // receipt phrase is tested first, and text matching neither phrase is skipped.
                    if (log.Action.Contains("Utworzono dokument Paragon", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!us.EnableSellasistNewDocs)
                            return ERPOperationType.Skip;
                        return ERPOperationType.Create_Receipt_New_Docs;
                    }
                    if (log.Action.Contains("Utworzono dokument Faktura", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!us.EnableSellasistNewDocs)
                            return ERPOperationType.Skip;
                        return ERPOperationType.Create_Invoice_New_Docs;
                    }
                    return ERPOperationType.Skip;
                case SellasistLogTypeEnum.Stock_document_accept:
                    if (!us.EnableSellasistNewDocs)
                        return ERPOperationType.Skip;
                    return ERPOperationType.Accept_Stock_Doc_New_Docs;
                // Not_set and any other value fall to Skip.
                case SellasistLogTypeEnum.Not_set:
                default:
                    return ERPOperationType.Skip;
            }

        }
    }
}
