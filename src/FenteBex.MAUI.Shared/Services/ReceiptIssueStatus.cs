namespace FenteBex.MAUI.Shared.Services;

/// <summary>Wynik emisji paragonu (<see cref="ReceiptIssueResult.Status"/>).</summary>
public enum ReceiptIssueStatus
{
    /// <summary>Drukarka wystawiła paragon.</summary>
    Printed,
    /// <summary>Drukarka NIE wystawiła paragonu — można bezpiecznie ponowić.</summary>
    NotPrintedRetry,
    /// <summary>Nie wiadomo, czy paragon został wystawiony.</summary>
    Unknown,
    /// <summary>Drukarka zgłosiła błąd.</summary>
    Failed,
    /// <summary>Paragon nie trafił do drukarki (licencja, blokada, dane) — powód w RejectReason.</summary>
    Rejected,
    /// <summary>Ten sam paragon jest właśnie wystawiany.</summary>
    InProgress,
    /// <summary>Paragon o tym identyfikatorze jest już zafiskalizowany.</summary>
    AlreadyIssued,
    /// <summary>Zamówienie ma już paragon — drugiego nie drukujemy.</summary>
    SameOrderReceipt,
    /// <summary>Paragon wystawiony, czeka na e-paragon ELZAB z drukarki.</summary>
    ElzabPending,
    /// <summary>Paragon wystawiony, czeka na e-paragon.</summary>
    ReceiptPending
}

/// <summary>Powód odrzucenia paragonu (<see cref="ReceiptIssueStatus.Rejected"/>).</summary>
public enum ReceiptRejectReason
{
    None,
    /// <summary>Brak ważnej licencji.</summary>
    License,
    AppLocked,
    QuietWindow,
    InvalidData,
    NotFound
}

/// <summary>Etap emisji zgłaszany przez <see cref="ReceiptIssueOptions.Progress"/>.</summary>
public enum ReceiptIssueStage
{
    WaitingForPrinter,
    Printing
}
