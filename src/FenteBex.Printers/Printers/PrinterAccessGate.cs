namespace FenteBex.Printers.Printers;

/// <summary>
/// Wspólna bramka dostępu do jednej drukarki: w danej chwili z drukarką rozmawia jedno zadanie,
/// czekający wchodzą według priorytetu (High &gt; Normal &gt; Low), a przy równym priorytecie w
/// kolejności przyjścia. Kluczem jest adres drukarki (IP:port albo port szeregowy), nie obiekt
/// ustawień — wywołujący często pracują na kopiach PrinterConnectionDetails.
/// </summary>
public static class PrinterAccessGate
{
    private sealed class Waiter(PrinterAccessPriority priority, long order, string? holderId)
    {
        public PrinterAccessPriority Priority { get; } = priority;
        public long Order { get; } = order;
        public string? HolderId { get; } = holderId;
        public TaskCompletionSource<bool> Granted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class PrinterState
    {
        public bool Busy;
        public string? Holder;
        public readonly List<Waiter> Queue = [];
    }

    private static readonly Dictionary<string, PrinterState> States = new(StringComparer.OrdinalIgnoreCase);
    private static long _order;

    /// <summary>Zgłaszane, gdy zadanie wchodzi do drukarki; argumentem jest identyfikator zadania.</summary>
    public static event Action<string>? Entered;

    /// <summary>Klucz drukarki: adres sieciowy albo nazwa portu szeregowego.</summary>
    internal static string KeyFor(PrinterConnectionDetails details) =>
        details.ConnectionType == ConnectionType.SerialPort
            ? "COM:" + (details.SerialPort ?? "").Trim()
            : "IP:" + (details.IpAddress ?? "").Trim() + ":" + details.IpPort;

    public static Task<IDisposable?> TryEnterAsync(PrinterConnectionDetails details, TimeSpan wait, CancellationToken ct = default)
        => TryEnterAsync(details, wait, PrinterAccessPriority.Normal, null, ct);

    /// <summary>
    /// Czeka na drukarkę najwyżej <paramref name="wait"/>. Zwraca uchwyt zwalniający drukarkę albo
    /// null, gdy czas minął.
    /// </summary>
    public static async Task<IDisposable?> TryEnterAsync(PrinterConnectionDetails details, TimeSpan wait,
        PrinterAccessPriority priority, string? holderId, CancellationToken ct = default)
    {
        string key = KeyFor(details);
        Waiter? waiter = null;
        lock (States)
        {
            if (!States.TryGetValue(key, out var state))
                States[key] = state = new PrinterState();
            if (!state.Busy && state.Queue.Count == 0)
            {
                state.Busy = true;
                state.Holder = holderId;
            }
            else
            {
                waiter = new Waiter(priority, ++_order, holderId);
                state.Queue.Add(waiter);
            }
        }
        // Zdarzenie Entered idzie już poza blokadą.
        if (waiter is null)
            return Granted(key, holderId);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(wait);
        using (cts.Token.Register(() => waiter.Granted.TrySetResult(false)))
        {
            if (await waiter.Granted.Task.ConfigureAwait(false))
                return Granted(key, holderId);
        }

        // Czas minął: zwalniający drukarkę pominie ten wpis (TrySetResult już się nie uda), tu
        // zostaje tylko usunięcie go z kolejki.
        lock (States)
            States[key].Queue.Remove(waiter);
        ct.ThrowIfCancellationRequested();
        return null;
    }

    /// <summary>Liczba zadań czekających na drukarkę.</summary>
    public static int WaitingCount(PrinterConnectionDetails details)
    {
        lock (States)
            return States.TryGetValue(KeyFor(details), out var state) ? state.Queue.Count : 0;
    }

    /// <summary>Identyfikator zadania, które teraz trzyma drukarkę (null: wolna albo zadanie bez identyfikatora).</summary>
    public static string? CurrentHolder(PrinterConnectionDetails details)
    {
        lock (States)
            return States.TryGetValue(KeyFor(details), out var state) && state.Busy ? state.Holder : null;
    }

    private static IDisposable Granted(string key, string? holderId)
    {
        if (holderId != null)
            Entered?.Invoke(holderId);
        return new Release(key);
    }

    private static void Exit(string key)
    {
        lock (States)
        {
            var state = States[key];
            while (state.Queue.Count > 0)
            {
                // Najwyższy priorytet, a przy równym — najdłużej czekający.
                var next = state.Queue.OrderByDescending(w => w.Priority).ThenBy(w => w.Order).First();
                state.Queue.Remove(next);
                if (next.Granted.TrySetResult(true))
                {
                    state.Holder = next.HolderId;
                    return;
                }
            }
            state.Busy = false;
            state.Holder = null;
        }
    }

    private sealed class Release(string key) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Exit(key);
        }
    }
}
