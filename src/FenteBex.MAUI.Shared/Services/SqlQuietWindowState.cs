namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Okno „nie czytaj sklepu bezpośrednio z bazy" — stan współdzielony, z powiadomieniem o zmianie.
/// </summary>
public sealed class SqlQuietWindowState
{
    /// <summary>
    /// Volatile because the flag is written from a service thread and read from others.
    /// </summary>
    private volatile bool _isActive;

    /// <summary>Wartość zmieniona (zdarzenie z wątku usługi; odbiorca wraca na wątek UI).</summary>
    public event Action? Changed;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Changed fires only on a real change, so setting the same value twice raises no
            // event.
            if (_isActive == value) return;
            _isActive = value;
            Changed?.Invoke();
        }
    }
}
