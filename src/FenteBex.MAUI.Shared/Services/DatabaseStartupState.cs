namespace FenteBex.MAUI.Shared.Services;

/// <summary>Baza danych po migracjach — usługi w tle czekają na nią przed pierwszym obiegiem.</summary>
public sealed class DatabaseStartupState
{
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsReady => _ready.Task.IsCompleted;

    public void MarkReady() => _ready.TrySetResult();

    public Task WaitAsync(CancellationToken ct) => _ready.Task.WaitAsync(ct);
}

/// <summary>Dostawca bazy danych programu („SQLite” albo „SqlServer”).</summary>
public sealed record DatabaseProviderInfo(string Provider);
