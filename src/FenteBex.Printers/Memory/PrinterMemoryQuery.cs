using FenteBex.Printers.Printers;

namespace FenteBex.Printers.Memory;

/// <summary>Zapytanie o pamięć drukarki.</summary>
public sealed record PrinterMemoryQuery
{
    /// <summary>Od której daty sięgać.</summary>
    public DateTime From { get; init; }

    /// <summary>Znane stany kursorów, wyszukiwane po numerze unikatowym drukarki i znaczniku pamięci.</summary>
    public IReadOnlyList<PrinterMemoryCursorState> KnownCursors { get; init; } = [];

    /// <summary>Najwyżej tyle dokumentów.</summary>
    public int MaxDocuments { get; init; } = 50;

    /// <summary>Bieżący czas; <c>null</c> = nie podano.</summary>
    public DateTime? Now { get; init; }

    /// <summary>Blokada jednego kroku wymiany z drukarką; <c>null</c> = wywołujący jej nie używa.</summary>
    public Func<CancellationToken, Task<IDisposable>>? EnterStep { get; init; }

    /// <summary>Czy inni czekają — wtedy odczyt ustępuje.</summary>
    public Func<bool>? OthersWaiting { get; init; }

    internal async Task<IDisposable> StepAsync(CancellationToken ct) =>
        EnterStep is null ? NoGate.Instance : await EnterStep(ct).ConfigureAwait(false);

    internal bool ShouldYield() => OthersWaiting?.Invoke() == true;

    internal PrinterMemoryCursorState? FindCursor(string unique, string label) =>
        KnownCursors.FirstOrDefault(c => c.PrinterUniqueNo == unique && c.MemoryLabel == label);

    private sealed class NoGate : IDisposable
    {
        public static readonly NoGate Instance = new();

        public void Dispose() { /* bez blokady */ }
    }
}
