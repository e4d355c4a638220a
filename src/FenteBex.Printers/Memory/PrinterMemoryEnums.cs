namespace FenteBex.Printers.Memory;

/// <summary>Rodzaj dokumentu odczytanego z pamięci drukarki.</summary>
public enum PrinterMemoryDocType
{
    Sale = 0,
    Receipt,
    ReceiptCancellation,
    Fiscal,
    Cancelled,
}

/// <summary>Stan wysyłki e-dokumentu z pamięci drukarki.</summary>
public enum PrinterMemoryDeliveryState
{
    Unknown = 0,
    Pending,
    Sent,
    FailedRetrying,
    NotSent,
}
