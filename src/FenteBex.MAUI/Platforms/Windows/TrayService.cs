using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Windowing;
using Microsoft.Windows.AppLifecycle;
using FenteBex.MAUI.Shared.Services;

namespace FenteBex.MAUI.Platforms.Windows;

/// <summary>
/// Ikona w obszarze powiadomień. Zamknięcie okna chowa je do traya (App.xaml.cs) i pokazuje
/// ikonę; „Otwórz” albo dwuklik przywraca okno, „Zamknij” ustawia <see cref="IsQuitting"/>
/// i kończy aplikację.
/// </summary>
public static class TrayService
{
    private static TrayIconWithContextMenu? _icon;

    /// <summary>True po wybraniu „Zamknij” — wtedy zamknięcie okna nie chowa go do traya.</summary>
    public static bool IsQuitting { get; private set; }

    public static void Initialize()
    {
        if (_icon is not null)
            return;

        _icon = new TrayIconWithContextMenu
        {
            ToolTip = InstanceInfo.ServiceDisplayName,
            Icon = LoadAppIcon(),
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Otwórz", (_, _) => RestoreWindow()),
                    new PopupMenuSeparator(),
                    new PopupMenuItem("Zamknij", (_, _) => Quit()),
                },
            },
        };
        _icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftDoubleClick)
                RestoreWindow();
        };
        _icon.Create();

        // Drugie uruchomienie przekierowuje aktywację tutaj (App.xaml.cs) — pokazujemy okno.
        AppInstance.GetCurrent().Activated += (_, _) => RestoreWindow();
    }

    public static void ShowTrayIcon(bool show)
    {
        if (_icon is null)
            return;

        if (show)
            _icon.Show();
        else
            _icon.Hide();
    }

    public static void Dispose()
    {
        _icon?.Dispose();
        _icon = null;
    }

    private static void RestoreWindow() => MainThread.BeginInvokeOnMainThread(() =>
    {
        var (native, appWindow) = MainWindow();
        if (appWindow is null)
            return;

        appWindow.Show();
        native?.Activate();
        ShowTrayIcon(false);
    });

    private static void Quit() => MainThread.BeginInvokeOnMainThread(() =>
    {
        IsQuitting = true;
        Application.Current?.Quit();
    });

    /// <summary>Natywne okno WinUI i jego AppWindow dla pierwszego okna MAUI.</summary>
    internal static (Microsoft.UI.Xaml.Window? Native, AppWindow? AppWindow) MainWindow()
    {
        if (Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native)
            return (null, null);

        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(native));
        return (native, AppWindow.GetFromWindowId(windowId));
    }

    /// <summary>Ikona z pliku exe (ikona aplikacji MAUI); bez niej domyślna ikona aplikacji Windows.</summary>
    private static IntPtr LoadAppIcon()
    {
        var small = new IntPtr[1];
        if (Environment.ProcessPath is { } exe && ExtractIconEx(exe, 0, null, small, 1) > 0 && small[0] != IntPtr.Zero)
            return small[0];
        return LoadIcon(IntPtr.Zero, IDI_APPLICATION);
    }

    private static readonly IntPtr IDI_APPLICATION = new(32512);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, IntPtr[]? large, IntPtr[]? small, uint count);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);
}
