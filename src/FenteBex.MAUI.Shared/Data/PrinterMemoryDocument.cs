using System.ComponentModel.DataAnnotations;
using FenteBex.Printers;
using FenteBex.Printers.Memory;
using DbPrinterProtocol = FenteBex.Printers.PrinterProtocol;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Pojedynczy wpis pamięci drukarki fiskalnej — paragon fiskalny, niefiskalny lub inny dokument.
///
/// Informacyjny magazyn do wyświetlania i dopasowania dokumentów. Nie zasila rejestru fiskalnego
/// i nie modyfikuje kwot.
///
/// Logiczny klucz = (PrinterUniqueNo, MemoryLabel, MemoryDocId, Protocol).
/// </summary>
public class PrinterMemoryDocument
{
    /// <summary>
    /// Surrogate key; duplicates are recognised by the logical key (PrinterUniqueNo, MemoryLabel,
    /// MemoryDocId, Protocol).
    /// </summary>
    public int Id { get; set; }

    // ---- Identyfikacja źródła
    [MaxLength(64)] public string PrinterUniqueNo { get; set; } = "";
    /// <summary>
    /// Part of the logical key; the same MemoryDocId under another label or printer is a different
    /// document.
    /// </summary>
    [MaxLength(64)] public string MemoryLabel { get; set; } = "";
    /// <summary>
    /// Protocol is part of the key because ids and PrintoutNo formats differ between protocols.
    /// </summary>
    public DbPrinterProtocol Protocol { get; set; }

    /// <summary>ID wpisu w pamięci drukarki.</summary>
    public long MemoryDocId { get; set; }
    /// <summary>
    /// ReceiptNo is set only for fiscal types.
    /// </summary>
    public PrinterMemoryDocType DocType { get; set; }
    /// <summary>Dokument anulowany.</summary>
    public bool IsCancelled { get; set; }

    // ---- Identyfikatory wspólne dla obu protokołów
    /// <summary>Numer wydruku. Format zależny od protokołu.</summary>
    [MaxLength(32)] public string? PrintoutNo { get; set; }
    /// <summary>Numer paragonu fiskalnego. Null dla dokumentów niefiskalnych.</summary>
    public int? ReceiptNo { get; set; }
    /// <summary>Numer dzienny.</summary>
    public int? DayNo { get; set; }
    /// <summary>Kolejny numer w dniu.</summary>
    public int? NoInDay { get; set; }

    // ---- Metadane wyświetlania
    public DateTime? IssuedAt { get; set; }
    /// <summary>Gdy <see cref="IssuedAt"/> jest przybliżony.</summary>
    public bool IssuedAtIsApproximate { get; set; }
    /// <summary>Kwota brutto dokumentu; null, gdy protokół jej nie podaje.</summary>
    public decimal? GrossTotal { get; set; }
    /// <summary>Referencja zamówienia odczytana z dokumentu.</summary>
    [MaxLength(200)] public string? OrderRef { get; set; }
    /// <summary>Pole źródłowe referencji: Line1/Annotation/LRec.</summary>
    [MaxLength(20)] public string? OrderRefSource { get; set; }

    // ---- Dopasowanie
    [MaxLength(64)] public string? IdzReceiptId { get; set; }
    /// <summary>
    /// Copied from the printed document, not linked to PosUser.
    /// </summary>
    [MaxLength(64)] public string? Cashier { get; set; }
    public bool HasElectronicDocument { get; set; }
    /// <summary>
    /// Matters only when HasElectronicDocument is true.
    /// </summary>
    public PrinterMemoryDeliveryState ElectronicDeliveryState { get; set; }
    /// <summary>Id dopasowanego paragonu.</summary>
    [MaxLength(64)] public string? MatchedReceiptId { get; set; }
    /// <summary>
    /// Kept alongside MatchedReceiptId, so that a missing id can be told apart from a match that
    /// was not attempted.
    /// </summary>
    public PrinterMemoryMatchState MatchState { get; set; }

    // ---- Audyt
    public DateTime ReadAt { get; set; }
}
