using System.Windows;

namespace FenteBex.Guard.Windows;

/// <summary>
/// Modal pokazujący pełny opis trzech trybów pracy Guarda (klikalne "?" w ServiceCredentialsWindow).
/// </summary>
public partial class ModeHelpWindow : Window
{
    /// <summary>
    /// Content is fixed in XAML; the window only closes, because the Close button is both IsDefault
    /// and IsCancel, so Enter and Esc also go through BtnClose_Click.
    /// </summary>
    public ModeHelpWindow()
    {
        InitializeComponent();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
