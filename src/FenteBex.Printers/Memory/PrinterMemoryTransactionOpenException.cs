using FenteBex.Printers.Printers;

namespace FenteBex.Printers.Memory;

/// <summary>
/// Drukarka ma otwarty paragon — pamięć nie jest czytana.
/// </summary>
public sealed class PrinterMemoryTransactionOpenException() : Exception(
    "Drukarka ma otwarty paragon — odczyt pamięci przerwany. Spróbuj ponownie, gdy paragon się zakończy.");
