namespace FenteBex.MAUI.Shared.Services
{
    /// <summary>Wynik zapisu raportu dobowego.</summary>
    public enum DailyReportSaveOutcome
    {
        Inserted,
        AlreadyStored
    }

    /// <summary>Stan e-paragonu dokumentu z pamięci drukarki po stronie programu.</summary>
    public enum ProgramEReceiptState
    {
        /// <summary>Program nie zna tego paragonu.</summary>
        None,
        /// <summary>Paragon papierowy — e-paragonu nie będzie.</summary>
        Paper,
        /// <summary>Program czeka na e-paragon.</summary>
        Waiting,
        /// <summary>E-paragon dotarł.</summary>
        Issued,
        /// <summary>E-paragon nie dotarł.</summary>
        Missing
    }

    /// <summary>Rola pola zamówienia w platformie sprzedażowej przy e-paragonie.</summary>
    public enum EReceiptFieldRole
    {
        Visualisation,
        TechnicalFile,
        Link,
        Error
    }

    /// <summary>Wynik wgrania e-paragonu do BaseLinkera.</summary>
    public enum EparagonUploadOutcome
    {
        UploadedToReceipt,
        UploadedToInvoice,
        FallbackToExtraField,
        DownloadedOnly,
        NotUploaded,
        InvalidOrderKey
    }

    /// <summary>Wynik zapisu linku do e-paragonu w polu zamówienia.</summary>
    public enum EReceiptLinkOmsWriteOutcome
    {
        Written,
        AlreadyThere,
        ForeignValue,
        Skipped,
        NotDue,
        Retry,
        GaveUp
    }

    /// <summary>Wynik usunięcia e-paragonu z serwera linków.</summary>
    public enum EReceiptLinkDeleteResult
    {
        Deleted,
        NotFound,
        Failed
    }

    /// <summary>Wynik unieważnienia linku do e-paragonu.</summary>
    public enum EReceiptLinkRevokeOutcome
    {
        Revoked,
        AlreadyRevoked,
        NotFound,
        NoLicenseKey,
        NoLink,
        Failed
    }
}

namespace FenteBex.MAUI.Shared.Services.Pdf
{
    /// <summary>Silnik PDF: automatycznie, QuestPDF albo zastępczy (PDFsharp).</summary>
    public enum PdfEngine
    {
        Auto,
        QuestPdf,
        Zastepczy
    }

    /// <summary>Wyrównanie tekstu w wierszu PDF.</summary>
    internal enum FlowAlign
    {
        Left,
        Center,
        Right
    }
}
