namespace CalmeZa.Shared.Database
{
    /// <summary>
    /// Numbers match the document type (dok_Typ) stored in the Subiekt database.
    /// </summary>
    public enum SubiektDokumentTypeEnum
    {
        FZ = 1,
        FS = 2,
        KFZ = 5,
        KFS = 6,
        MM = 9,
        PZ = 10,
        WZ = 11,
        PW = 12,
        RW = 13,
        ZW = 14,
        ZD = 15,
        ZK = 16,
        PA = 21
    }
}
