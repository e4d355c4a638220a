namespace CalmeZa.Shared.Utilities;

/// <summary>
/// Stan zdalnej sesji wsparcia w procesie: czy sesja trwa, od kiedy,
/// oraz do kiedy wstrzymano połączenia po żądaniu rozłączenia.
/// </summary>
public sealed class RemoteSupportState
{
    private readonly object _lock = new();

    public bool SessionActive { get; private set; }
    public DateTime? StartedUtc { get; private set; }
    public DateTime SuppressUntilUtc { get; private set; }

    public bool IsSuppressed => DateTime.UtcNow < SuppressUntilUtc;

    /// <summary>Zgłaszane przy każdej zmianie stanu.</summary>
    public event Action? Changed;

    /// <summary>Zgłaszane, gdy zażądano rozłączenia sesji.</summary>
    public event Action? DisconnectRequested;

    public void MarkSessionStarted()
    {
        // Fields are changed under the lock, but handlers run outside it so a handler that reads
        // the state cannot deadlock.
        lock (_lock) { SessionActive = true; StartedUtc = DateTime.UtcNow; }
        Changed?.Invoke();
    }

    public void MarkSessionEnded()
    {
        lock (_lock) { SessionActive = false; StartedUtc = null; }
        Changed?.Invoke();
    }

    public void RequestDisconnect(TimeSpan cooldown)
    {
        // Each request replaces the end time rather than extending it, so a shorter cooldown can
        // shorten a running suppression.
        lock (_lock) { SuppressUntilUtc = DateTime.UtcNow + cooldown; }
        DisconnectRequested?.Invoke();
        // DisconnectRequested fires before Changed.
        Changed?.Invoke();
    }
}
