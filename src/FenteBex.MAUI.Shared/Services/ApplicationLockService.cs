/*
 * Keeps an in-memory lock flag and reason. Locking sets both and raises ApplicationLocked with the
 * reason, while unlocking clears them without raising any event.
 */
namespace FenteBex.MAUI.Shared.Services;

public class ApplicationLockService
{
    private bool _isLocked = false;
    private string _lockReason = string.Empty;

    public bool IsLocked => _isLocked;
    public string LockReason => _lockReason;

    public event EventHandler<ApplicationLockedEventArgs>? ApplicationLocked;

    public void LockApplication(string reason)
    {
        _isLocked = true;
        _lockReason = reason;

        // Raised after both fields are set, so handlers that read IsLocked or LockReason see the
        // new values.
        ApplicationLocked?.Invoke(this, new ApplicationLockedEventArgs(reason));
    }

    /// <summary>
    /// No event is raised here, so subscribers learn of an unlock only by reading IsLocked.
    /// </summary>
    public void UnlockApplication()
    {
        _isLocked = false;
        _lockReason = string.Empty;
    }
}

public class ApplicationLockedEventArgs : EventArgs
{
    public string Reason { get; }

    public ApplicationLockedEventArgs(string reason)
    {
        Reason = reason;
    }
}
