namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// The unlocked supervisor session behind overrides: it lapses after 5 idle minutes,
/// checked against the injected clock.
/// </summary>
public sealed class PosManagerSession
{
  public PosManagerSession(TimeProvider time) => _time = time;
  private readonly TimeProvider _time;

  /// <summary>5 idle minutes without a supervised action lock the session again.</summary>
  public static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(5);

  private DateTimeOffset _lastActivity;
  private bool _unlocked;

  /// <summary>The supervisor behind the session, once one is known.</summary>
  public int? ManagerUserId { get; private set; }
  public string? ManagerName { get; private set; }

  /// <summary>Fires on every unlock and lock, so views watching the session stay current.</summary>
  public event Action? Changed;

  /// <summary>
  /// The session lapses by time alone, without Lock, so Changed does not fire when the idle limit
  /// passes.
  /// </summary>
  public bool IsUnlocked => _unlocked && _time.GetUtcNow() - _lastActivity < IdleLimit;

  public void Unlock(int? managerUserId = null, string? managerName = null)
  {
    _unlocked = true;
    (ManagerUserId, ManagerName) = (managerUserId, managerName);
    // Unlocking starts the idle window afresh.
    _lastActivity = _time.GetUtcNow();
    Changed?.Invoke();
  }

  public void Touch()
  {
    // Touch does nothing when locked, so it cannot extend a lapsed session; a session that lapsed
    // by time but was never locked still takes the new time and becomes unlocked again.
    if (_unlocked) _lastActivity = _time.GetUtcNow();
  }

  /// <summary>Ends the session at once.</summary>
  public void Lock()
  {
    // Returning early keeps Changed from firing on a repeated lock.
    if (!_unlocked) return;

    _unlocked = false;
    (ManagerUserId, ManagerName) = (null, null);
    Changed?.Invoke();
  }
}
