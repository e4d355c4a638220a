namespace FenteBex.Printers.Models;

/// <summary>Skąd pochodzi zapisany raport dobowy.</summary>
public enum DailyReportSource
{
    /// <summary>Odczytany z drukarki po wykonaniu raportu.</summary>
    Printer = 0,
    /// <summary>Uzupełniony później z pamięci drukarki.</summary>
    BackfilledFromPrinter,
    /// <summary>Raport zlecony z programu.</summary>
    SentViaProgram,
    /// <summary>Odczytany z wydruku/pliku.</summary>
    Parsed,
}

/// <summary>Źródło zmiany ustawień zapisanej w historii.</summary>
public enum SettingsChangeOrigin
{
    Unknown = 0,
    User,
    Automatic,
    Initial,
    Import,
    Restored,
}
