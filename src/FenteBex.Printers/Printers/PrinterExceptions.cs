namespace FenteBex.Printers.Printers;

/// <summary>Drukarka jest zajęta albo nie gotowa — operację można ponowić później.</summary>
public class PrinterBusyException : Exception
{
    public PrinterBusyException(string message) : base(message) { }
    public PrinterBusyException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Błąd łącza z drukarką (gniazdo, port szeregowy, przekroczony czas, zamknięte połączenie).</summary>
public class PrinterConnectionException : Exception
{
    public PrinterConnectionException(string message, Exception? innerException = null) : base(message, innerException) { }
}

/// <summary>Priorytet dostępu do drukarki: kasa najwyżej, API pośrodku, reszta na końcu.</summary>
public enum PrinterAccessPriority
{
    Low,
    Normal,
    High,
}
