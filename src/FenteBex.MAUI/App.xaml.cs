/*
 * Runs the app as a single instance that hides to the system tray instead of closing. A second
 * launch hands its activation to the first instance and ends its own process. The window starts
 * the tray icon when it is created and cancels native close requests unless TrayService.IsQuitting
 * is set. When the window is destroyed, the tray is disposed and a registered AppCleanupService,
 * if any, is run.
 */
using FenteBex.MAUI.Platforms.Windows;
using FenteBex.MAUI.Services;
using Microsoft.Windows.AppLifecycle;

namespace FenteBex.MAUI;

public partial class App : Application
{
	public App()
	{
        var instance = AppInstance.FindOrRegisterForKey("FenteBexEparagon");
        // A later launch blocks until its activation arguments reach the registered instance, then
        // kills its own process so only one copy keeps running.
        if (!instance.IsCurrent)
        {
            var args = AppInstance.GetCurrent().GetActivatedEventArgs();
            instance.RedirectActivationToAsync(args).AsTask().GetAwaiter().GetResult();
            System.Diagnostics.Process.GetCurrentProcess().Kill();
            return;
        }
        InitializeComponent();
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		var window = new Window(new MainPage()) { Title = "eParagon" };
		
		window.Created += (s, e) =>
		{
			TrayService.Initialize();
			TrayService.ShowTrayIcon(false);
		};

		window.Destroying += async (s, e) =>
		{
			TrayService.Dispose();
			await CleanupApplicationAsync();
		};
		
		window.HandlerChanged += (s, e) =>
		{
			if (window.Handler?.PlatformView is Microsoft.UI.Xaml.Window nativeWindow)
			{
				var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(nativeWindow));
				var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
				
				// A close request hides the window and shows the tray icon instead; the close goes
				// ahead only when TrayService.IsQuitting is set.
				appWindow.Closing += (aw, args) =>
				{
					if (TrayService.IsQuitting) return;
					
					args.Cancel = true;
					appWindow.Hide();
					TrayService.ShowTrayIcon(true);
				};
			}
		};
		
		return window;
	}

	private async Task CleanupApplicationAsync()
	{
		try
		{
			// If no AppCleanupService is registered, nothing runs, and any exception from cleanup
			// is swallowed.
			var cleanupService = Handler?.MauiContext?.Services.GetService<AppCleanupService>();
			if (cleanupService != null)
			{
				await cleanupService.CleanupAsync();
			}
		}
		catch { }
	}
}
