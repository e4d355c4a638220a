namespace FenteBex.MAUI.Shared.Services.Scanning;

/// <summary>Zlecenie skanowania kamerą — strona je realizuje i zgłasza wyniki.</summary>
public sealed class CameraScanRequest
{
    private readonly Action<BarcodeScan> _onContinuous;
    /// <summary>
    /// Continuations run asynchronously so the code awaiting a result never runs inside the page's
    /// Report or Close call.
    /// </summary>
    private readonly TaskCompletionSource<BarcodeScan?> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal CameraScanRequest(ScanFormats formats, bool continuous, bool sound, Action<BarcodeScan> onContinuous, CancellationToken ct)
    {
        Formats = formats;
        Continuous = continuous;
        Sound = sound;
        _onContinuous = onContinuous;
        Cancellation = ct;
    }

    public ScanFormats Formats { get; }

    public bool Continuous { get; }

    public bool Sound { get; }

    public CancellationToken Cancellation { get; }

    /// <summary>W trybie jednorazowym wynik; w ciągłym kończy się <c>null</c> (anulowanie).</summary>
    public Task<BarcodeScan?> Completion => _done.Task;

    /// <summary>Strona wywołuje to przy wyniku — w jednorazowym od razu kończy zlecenie.</summary>
    public void Report(BarcodeScan scan)
    {
        // In continuous mode each result goes to the callback and the request stays open until
        // Close.
        if (Continuous)
        {
            _onContinuous(scan);
            return;
        }
        // TrySetResult makes later Report or Close calls do nothing once the request has finished.
        _done.TrySetResult(scan);
    }

    /// <summary>Strona wywołuje to przy zamknięciu skanera bez wyniku (anulowanie, błąd).</summary>
    public void Close() => _done.TrySetResult(null);
}
