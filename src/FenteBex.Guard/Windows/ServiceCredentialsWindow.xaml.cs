using System.Windows;
using FenteBex.Guard.Services;

namespace FenteBex.Guard.Windows;

/// <summary>
/// Modal pytający o świadomy wybór trybu pracy Guarda. 3 opcje:
///   1. LocalSystemService (domyślna) — usługa + apka SYSTEM, bez hasła
///   2. GuardLauncher — bez usługi, HKCU Run + Guard tray (bez hasła)
///   3. UserService — usługa + apka jako konkretny user (wymaga hasła)
/// </summary>
public partial class ServiceCredentialsWindow : Window
{
    /// <summary>Wybrany tryb pracy. Mode=LocalSystemService gdy pierwszy radio zaznaczony.</summary>
    public InstallMode SelectedMode { get; private set; } = InstallMode.LocalSystemService;

    /// <summary>Konto Windows (tylko w trybie UserService). Np. "DESKTOP-12\analizy".</summary>
    public string? Account { get; private set; }

    /// <summary>Hasło Windows (tylko w trybie UserService). Null gdy LocalSystemService — brak hasła.</summary>
    public string? Password { get; private set; }

    public ServiceCredentialsWindow()
    {
        InitializeComponent();
        // The account box is read-only, so the user-service mode can only target the account
        // running this window.
        tbAccount.Text = ServiceInstaller.CurrentUserNTAccount;
        Account = tbAccount.Text;
    }

    private void OptionRadio_Changed(object sender, RoutedEventArgs e)
    {
        // Click can fire while InitializeComponent is still building the tree, before named fields
        // are assigned, so a null panel means startup rather than a user change.
        if (pnlUserInputs == null) return;
        var enable = rbUserService?.IsChecked == true;
        pnlUserInputs.IsEnabled = enable;
        // Focus only on enabling, so switching to another mode leaves focus where the user
        // clicked.
        if (enable) pbPassword.Focus();
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        if (rbGuardLauncher.IsChecked == true)
        {
            SelectedMode = InstallMode.GuardLauncher;
            // Launcher mode records the current user as the account even though no password is
            // collected.
            Account = ServiceInstaller.CurrentUserNTAccount;
            Password = null;
        }
        else if (rbLocalSystem.IsChecked == true)
        {
            SelectedMode = InstallMode.LocalSystemService;
            Account = null;
            Password = null;
        }
        else
        {
            SelectedMode = InstallMode.UserService;
            Account = tbAccount.Text;
            Password = pbPassword.Password;
            // Only the user-service mode requires a password; an empty one keeps the dialog open
            // with DialogResult unset, so the caller sees no result.
            if (string.IsNullOrEmpty(Password))
            {
                MessageBox.Show(this,
                    "Podaj hasło Windows do konta. Jeśli nie znasz / nie masz hasła — wybierz pierwszą opcję (usługa systemowa, bez hasła).",
                    "AB eParagon Guard", MessageBoxButton.OK, MessageBoxImage.Warning);
                pbPassword.Focus();
                return;
            }
        }
        DialogResult = true;
        Close();
    }

    private void BtnModeHelp_Click(object sender, RoutedEventArgs e)
    {
        var w = new ModeHelpWindow { Owner = this };
        w.ShowDialog();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
