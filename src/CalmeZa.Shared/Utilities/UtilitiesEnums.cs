namespace CalmeZa.Shared.Utilities
{
    /// <summary>
    /// Operacja w ERP wynikająca z wpisu dziennika zdarzeń OMS (JournalAnalyzer).
    /// </summary>
    public enum ERPOperationType
    {
        Skip,
        Create_Receipt,
        Create_Receipt_New_Docs,
        Create_Receipt_Correct,
        Create_Invoice,
        Create_Invoice_New_Docs,
        Create_Invoice_Correct,
        Create_Invoice_Correct_New_Docs,
        Remove_Receipt_Log,
        Remove_Invoice_Log,
        Create_Update_ZK,
        Create_Update_ZK_Erp_Prices,
        Create_ZK_From_ObjectId,
        Create_ZK_dont_change_caller_status,
        Update_ZK,
        Update_And_Add_ZK,
        Update_And_Remove_ZK,
        Remove_ZK,
        Complete_ZK_Without_Doc,
        Create_Wz_From_Status,
        Accept_Stock_Doc_New_Docs
    }

    /// <summary>Obszar ustawień, w którym wykryto pętlę konfiguracji.</summary>
    public enum ConfigLoopArea
    {
        Zk,
        Dokumenty,
        Ceny
    }

    /// <summary>Powód pracy w trybie samej konfiguracji (bez przetwarzania dokumentów).</summary>
    public enum ConfigOnlyReason
    {
        None,
        Maintenance,
        StaleJournal
    }

    public enum AdvanceReservationChange
    {
        None,
        FullCancellation,
        PartialCancellation
    }
}
