namespace CalmeZa.Shared.Database.SubiektModels;

/// <summary>
/// Numbers match the fiscal status of a document (DokumentDS_StatusFiskalizacji) in the nexo database.
/// </summary>
public static class SubiektReceiptFiscalStatus
{
    public const int Awaiting = 0;
    public const int Single = 1;
    public const int Multiple = 2;
    public const int Error = 64;
}
