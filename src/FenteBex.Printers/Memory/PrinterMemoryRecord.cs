namespace FenteBex.Printers.Memory;

/// <summary>Jeden dokument odczytany z pamięci drukarki.</summary>
/// <remarks>Każdy protokół parsuje swój format do tych samych pól.</remarks>
public sealed class PrinterMemoryRecord
{
    /// <summary>Numer dokumentu / pozycji w pamięci drukarki.</summary>
    public long MemoryDocId { get; set; }

    public PrinterMemoryDocType DocType { get; set; }

    /// <summary>Dokument anulowany.</summary>
    public bool IsCancelled { get; set; }

    /// <summary>Numer wydruku.</summary>
    public string? PrintoutNo { get; set; }

    /// <summary>Numer paragonu fiskalnego.</summary>
    public int? ReceiptNo { get; set; }

    /// <summary>Numer dnia fiskalnego.</summary>
    public int? DayNo { get; set; }

    /// <summary>Numer w dniu.</summary>
    public int? NoInDay { get; set; }

    /// <summary>Data i godzina wystawienia.</summary>
    public DateTime? IssuedAt { get; set; }

    public bool IssuedAtIsApproximate { get; set; }

    /// <summary>Suma brutto dokumentu.</summary>
    public decimal? GrossTotal { get; set; }

    /// <summary>Numer unikatowy drukarki.</summary>
    public string PrinterUniqueNo { get; set; } = "";

    /// <summary>Znacznik pamięci, z której pochodzi dokument.</summary>
    public string MemoryLabel { get; set; } = "";

    /// <summary>Identyfikator z <c>&lt;IDZ&gt;</c>.</summary>
    public string? Idz { get; set; }

    /// <summary>Identyfikator paragonu wyciągnięty z <see cref="Idz"/>.</summary>
    public string? IdzReceiptId => PrinterMemoryParsers.ReceiptIdFromIdz(Idz);

    /// <summary>Numer zamówienia wyciągnięty z <see cref="Idz"/>.</summary>
    public string? IdzOrderNumber => PrinterMemoryParsers.OrderNumberFromIdz(Idz);

    /// <summary>Nazwa kasjera.</summary>
    public string? Cashier { get; set; }

    /// <summary>Dokument ma pozycję w rejestrze elektronicznym.</summary>
    public bool HasElectronicDocument { get; set; }

    /// <summary>Stan wysyłki dokumentu.</summary>
    public PrinterMemoryDeliveryState DeliveryState { get; set; }
}

/// <summary>Kursor pamięci jednej drukarki: najwyższy numer, najniższy numer i najstarsza data już odczytanych dokumentów.</summary>
/// <remarks>
/// <see cref="ReachedStart"/> mówi, że kursora nie wolno rozszerzać w tył.
/// </remarks>
public sealed class PrinterMemoryCursorState
{
    /// <summary>Najwyższy odczytany numer.</summary>
    public long? HighId { get; set; }

    /// <summary>Najniższy odczytany numer.</summary>
    public long? LowId { get; set; }

    /// <summary>Najstarsza data wśród już odczytanych dokumentów.</summary>
    public DateTime? OldestAt { get; set; }

    /// <summary>Drukarka nie ma wcześniejszych dokumentów (osiągnięto start pamięci).</summary>
    public bool ReachedStart { get; set; }

    /// <summary>Kopia stanu kursora.</summary>
    public PrinterMemoryCursorState Clone() => (PrinterMemoryCursorState)MemberwiseClone();

    /// <summary>Numer unikatowy drukarki, do której należy kursor.</summary>
    public string PrinterUniqueNo { get; set; } = "";

    /// <summary>Znacznik pamięci, do której należy kursor.</summary>
    public string MemoryLabel { get; set; } = "";
}
