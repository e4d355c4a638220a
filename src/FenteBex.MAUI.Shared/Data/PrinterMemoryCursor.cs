using System.ComponentModel.DataAnnotations;
using FenteBex.Printers;
using DbPrinterProtocol = FenteBex.Printers.PrinterProtocol;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Wskaźnik odczytu pamięci drukarki fiskalnej (per drukarka i etykieta pamięci).
/// Informacyjny, niezależny od rejestru fiskalnego.
/// </summary>
public class PrinterMemoryCursor
{
    /// <summary>Klucz techniczny wiersza; identyfikatorem biznesowym pozostają drukarka i etykieta pamięci.</summary>
    public int Id { get; set; }
    /// <summary>
    /// Together with MemoryLabel, identifies one cursor per printer memory; Id is only a surrogate
    /// key.
    /// </summary>
    [MaxLength(64)] public string PrinterUniqueNo { get; set; } = "";
    [MaxLength(64)] public string MemoryLabel { get; set; } = "";
    /// <summary>
    /// Alias for the printer library's protocol enum, stored as a column.
    /// </summary>
    public DbPrinterProtocol Protocol { get; set; }
    /// <summary>Najnowszy MemoryDocId zaimportowany. Null = pamięć nieczytana.</summary>
    public long? HighId { get; set; }
    /// <summary>Najstarszy MemoryDocId sięgnięty wstecz. Null = jeszcze nie cofnięto.</summary>
    public long? LowId { get; set; }
    /// <summary>Znacznik czasu najstarszego załadowanego dokumentu.</summary>
    public DateTime? OldestAt { get; set; }
    /// <summary>Gdy true, osiągnięto początek pamięci urządzenia.</summary>
    public bool ReachedStart { get; set; }
    /// <summary>
    /// HighId grows on forward reads and LowId shrinks on backward reads; the documents loaded lie
    /// between them until ReachedStart.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
