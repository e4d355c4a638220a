namespace FenteBex.MAUI.WinUI;

/// <summary>Punkt wejścia WinUI: aplikację buduje <see cref="MauiProgram.CreateMauiApp"/>.</summary>
public partial class App : MauiWinUIApplication
{
	public App()
	{
		InitializeComponent();
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
