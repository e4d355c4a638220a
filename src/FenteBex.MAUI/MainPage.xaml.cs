/*
 * Hosts the Blazor WebView and sets its browser behaviour. Camera requests are granted only when
 * their origin has the same scheme, host and port as the current page. Once the WebView2 core is
 * ready, the browser accelerator keys are turned off.
 */
namespace FenteBex.MAUI;

using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Web.WebView2.Core;
using UI = Microsoft.UI.Xaml.Controls;

public partial class MainPage : ContentPage
{
	public MainPage()
	{
		InitializeComponent();

		blazorWebView.BlazorWebViewInitialized += (_, e) =>
		{
			e.WebView.CoreWebView2.PermissionRequested += OnWebViewPermissionRequested;
		};

		Loaded += MainPage_Loaded;
	}

	private static void OnWebViewPermissionRequested(Microsoft.Web.WebView2.Core.CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs args)
	{
		// Permission kinds other than the camera are left unset, so WebView2 applies its default
		// handling.
		if (args.PermissionKind != CoreWebView2PermissionKind.Camera)
		{
			return;
		}

		// Allow camera access only when the request originates from the app origin.
		if (IsAppOrigin(args.Uri, sender.Source))
		{
			args.State = CoreWebView2PermissionState.Allow;
			// The grant is not saved in the profile, so each later request is checked again.
			args.SavesInProfile = false;
		}
		else
		{
			args.State = CoreWebView2PermissionState.Deny;
		}
	}

	private static bool IsAppOrigin(string requestUri, string pageUri)
	{
		if (!Uri.TryCreate(requestUri, UriKind.Absolute, out var req) ||
		    !Uri.TryCreate(pageUri, UriKind.Absolute, out var page))
		{
			return false;
		}

		// Uri fills in default ports, so an https request with an explicit 443 matches a page that
		// omits the port; unparsable input has already returned false.
		return req.Scheme == page.Scheme
			&& string.Equals(req.Host, page.Host, StringComparison.OrdinalIgnoreCase)
			&& req.Port == page.Port;
	}

	private async void MainPage_Loaded(object? sender, EventArgs e)
	{
		var uiWebView = blazorWebView.Handler.PlatformView as UI.WebView2;

		await uiWebView.EnsureCoreWebView2Async();
		uiWebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
	}
}
