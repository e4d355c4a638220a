using System.Collections.Concurrent;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Arest pe procesarea fiecarei chitante: evita procesarea simultana a aceleiasi chitante.
/// </summary>
public sealed class ReceiptProcessingGate
{
    /// <summary>
    /// Byte value is unused; only key presence marks a receipt busy. Ordinal comparison means ids
    /// differing only in case are separate receipts.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _busy =
        new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

    /// <summary>
    /// Intoarce true daca flow-ul curent poate continua pe chitanta <paramref name="receiptId"/>.
    /// Daca o alta executie procesa deja aceeasi chitanta, intoarce false si apelantul sa abandoneze.
    /// </summary>
    public bool TryEnter(string receiptId)
    {
        // Atomic add: of concurrent callers with the same id, only one gets true. A null id throws
        // ArgumentNullException here rather than returning false.
        return _busy.TryAdd(receiptId, 0);
    }

    public void Exit(string receiptId)
    {
        // Removing an id not held is a no-op, so a repeated Exit is harmless.
        _busy.TryRemove(receiptId, out _);
    }

    public bool IsBusy(string receiptId)
    {
        return _busy.ContainsKey(receiptId);
    }
}
