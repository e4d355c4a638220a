using FenteBex.Printers.Printers;

namespace FenteBex.Printers.Memory;

/// <summary>Postęp odczytu pamięci — komunikat do paska/statusu i liczba odczytanych dokumentów.</summary>
public sealed record PrinterMemoryProgress(int DocumentsRead, string Message);

/// <summary>Wynik odczytu pamięci jednej drukarki.</summary>
public sealed class PrinterMemoryReadResult
{
    /// <summary>
    /// Czy protokół drukarki obsługuje odczyt pamięci. <c>false</c> przy wyniku <see cref="NotSupported"/>.
    /// </summary>
    public bool Supported { get; init; } = true;

    public string PrinterUniqueNo { get; set; } = "";

    /// <summary>Znacznik odczytanej pamięci.</summary>
    public string MemoryLabel { get; set; } = "";

    /// <summary>Odczyt zakończony kompletnie.</summary>
    public bool Completed { get; set; }

    /// <summary>Odczyt zatrzymany przed końcem.</summary>
    public bool Stopped { get; set; }

    /// <summary>Opis niepowodzenia.</summary>
    public string? Error { get; set; }

    /// <summary>Odczyt niemożliwy dla tego protokołu — komunikat dla użytkownika.</summary>
    public static PrinterMemoryReadResult NotSupported(string message) => new()
    {
        Supported = false,
        Completed = true,
        Error = message,
    };

    public List<PrinterMemoryRecord> Documents { get; } = [];

    /// <summary>Stan kursora po odczycie.</summary>
    public PrinterMemoryCursorState? Cursor { get; set; }
}
