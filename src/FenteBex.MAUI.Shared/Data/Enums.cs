namespace FenteBex.MAUI.Shared.Data;

/// <summary>Rola użytkownika POS. Zapisywana w bazie jako liczba — nie zmieniać kolejności.</summary>
public enum PosRole
{
    Cashier,
    Manager
}

/// <summary>Pochodzenie produktu POS. <see cref="Local"/> = utworzony ręcznie w kasie.</summary>
public enum PosProductOrigin
{
    Local,
    File,
    BaseLinker,
    Sellasist
}

/// <summary>Stan wysyłki sprzedaży kasy do sklepu (OMS).</summary>
public enum PosOmsOrderState
{
    Pending,
    Created,
    Failed,
    Unknown
}

/// <summary>Wynik dopasowania dokumentu z pamięci drukarki do paragonu w programie.</summary>
public enum PrinterMemoryMatchState
{
    NotChecked,
    Matched,
    OnlyInPrinter,
    OnlyInProgram,
    AmountDiffers,
    ReceiptNumberMismatch,
    Uncertain,
    CancelledInPrinter
}
