using Windows.Devices.Enumeration;
using FenteBex.MAUI.Shared.Services.Scanning;

namespace FenteBex.MAUI.Platforms.Windows;

/// <summary>
/// Czy jest kamera (urządzenie przechwytywania wideo). Lista urządzeń jest utrzymywana przez
/// DeviceWatcher, więc odczyt <see cref="HasCamera"/> przy każdym renderowaniu nic nie kosztuje,
/// a podłączenie / odłączenie kamery USB jest widoczne od razu.
/// </summary>
public sealed class WindowsCameraPresence : ICameraPresence, IDisposable
{
    private readonly HashSet<string> _cameras = new();
    private readonly DeviceWatcher _watcher;

    public WindowsCameraPresence()
    {
        _watcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
        _watcher.Added += (_, info) => { lock (_cameras) _cameras.Add(info.Id); };
        _watcher.Removed += (_, update) => { lock (_cameras) _cameras.Remove(update.Id); };
        // Bez subskrypcji Updated watcher nie zgłasza urządzeń dodanych po pierwszym wyliczeniu.
        _watcher.Updated += (_, _) => { };
        _watcher.Start();
    }

    public bool HasCamera
    {
        get { lock (_cameras) return _cameras.Count > 0; }
    }

    public void Dispose()
    {
        if (_watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
            _watcher.Stop();
    }
}
