using System.Collections.Concurrent;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Oznaczenia paragonów w BaseLinkerze odłożone do nadejścia e-paragonu: odbiór e-paragonu
/// zabiera oznaczenie (<see cref="TryTake"/>), a po <see cref="GracePeriod"/> pętla paragonów
/// oznacza paragon sama.
/// </summary>
public sealed class PendingOmsReceiptMarks(TimeProvider time)
{
    /// <summary>Jak długo czekamy na e-paragon, zanim oznaczymy paragon bez niego.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromMinutes(2);

    private readonly ConcurrentDictionary<string, (string Number, DateTimeOffset Added)> _marks = new(StringComparer.Ordinal);

    public void Add(string receiptId, string receiptNumber)
        => _marks[receiptId] = (receiptNumber, time.GetUtcNow());

    public bool TryTake(string receiptId, out string receiptNumber)
    {
        if (_marks.TryRemove(receiptId, out var mark))
        {
            receiptNumber = mark.Number;
            return true;
        }
        receiptNumber = "";
        return false;
    }

    public bool Contains(string receiptId) => _marks.ContainsKey(receiptId);

    public IReadOnlyCollection<string> Ids => _marks.Keys.ToList();

    /// <summary>Zabiera oznaczenia, na które e-paragon nie przyszedł w <see cref="GracePeriod"/>.</summary>
    public List<(string ReceiptId, string ReceiptNumber)> TakeExpired()
    {
        var now = time.GetUtcNow();
        var expired = new List<(string, string)>();
        foreach (var (id, mark) in _marks)
            if (now - mark.Added >= GracePeriod && _marks.TryRemove(id, out var taken))
                expired.Add((id, taken.Number));
        return expired;
    }
}
