using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using FenteBex.MAUI.Shared.Services.Device;

namespace FenteBex.MAUI.Platforms.Windows;

/// <summary>
/// Tryb kasy w oknie Windows: pełny ekran okna aplikacji i (opcjonalnie) blokada wygaszania
/// ekranu i uśpienia. Przypięcia aplikacji Windows nie daje — to „Dostęp przypisany” w
/// ustawieniach systemu — więc <see cref="SupportsPinning"/> jest false.
/// </summary>
public sealed class WindowsKioskMode : IKioskMode
{
    public bool IsActive { get; private set; }

    public bool SupportsPinning => false;

    public Task EnterAsync(KioskOptions options, CancellationToken ct = default) =>
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            var (_, appWindow) = TrayService.MainWindow();
            if (appWindow is null)
                return;

            appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            // Stan wykonania dotyczy wątku, który go ustawił — dlatego wątek UI, który żyje
            // tyle co aplikacja.
            SetThreadExecutionState(options.KeepScreenOn
                ? ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED
                : ES_CONTINUOUS);
            IsActive = true;
        });

    public Task ExitAsync(CancellationToken ct = default) =>
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            IsActive = false;
            SetThreadExecutionState(ES_CONTINUOUS);
            var (_, appWindow) = TrayService.MainWindow();
            appWindow?.SetPresenter(AppWindowPresenterKind.Default);
        });

    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
