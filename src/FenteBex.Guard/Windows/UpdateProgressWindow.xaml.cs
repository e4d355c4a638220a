using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenteBex.Guard.Services;

namespace FenteBex.Guard.Windows;

/// <summary>
/// Okno postępu aktualizacji autonomicznej. Pokazywane gdy okno Guarda jest już
/// zalogowane (panel ⋯ → "Aktualizacja autonomiczna"), gdzie spawnowanie procesu
/// <c>update-apply</c> w tle z cichym wyjściem nie pozwalało diagnozować błędów
/// (np. Access Denied po stronie updatera).
///
/// <para>Dwie ścieżki:
/// 1. <see cref="RunAsync"/> zwraca gotowy wynik (używane gdy caller manualnie wywołuje
///    UpdateApplier — wtedy okno nie jest pierwszym oknem aplikacji).
/// 2. <see cref="RunStandalone"/> — okno samo wywołuje UpdateApplier i po zakończeniu
///    ustawia <see cref="ExitCode"/> z odpowiednim kodem. Używane gdy okno jest
///    uruchamiane z trybu <c>update-apply-ui</c> (skok z wyboru trybu w Program.Main).</para>
/// </summary>
public partial class UpdateProgressWindow : Window
{
    private readonly CancellationTokenSource _cts = new();
    public int ExitCode { get; private set; } = 1;

    public UpdateProgressWindow()
    {
        InitializeComponent();
    }

    // ===== Ścieżka 1: zwracana wartość (z aktywnego okna Guarda) =====
    public static async Task<UpdateApplyResult> RunAsync(Window owner, string downloadUrl, InstallType type)
    {
        // Owner makes the window center on and stay above the Guard window that started the
        // update.
        var w = new UpdateProgressWindow { Owner = owner };
        // Progress captures the UI SynchronizationContext here on the UI thread, so OnProgress
        // runs there even though ApplyAsync runs inside Task.Run.
        var progress = new Progress<UpdateApplier.Progress>(p => w.OnProgress(p));

        UpdateApplyResult? result = null;
        // The apply runs on the thread pool because ShowDialog below blocks this thread in a
        // nested message loop until the window closes.
        var task = Task.Run(async () =>
        {
            result = await UpdateApplier.ApplyAsync(downloadUrl, type, progress, w._cts.Token);
            // Po zakończeniu — odblokuj okno. ShowDialog zwraca po Close().
            w.Dispatcher.Invoke(() => w.OnFinished(result));
        });

        w.ShowDialog();           // ShowDialog blokuje w UI thread aż Close
        // The task may throw (for example on cancellation), in which case result stays null and
        // the fallback failure below is returned.
        try { await task; } catch { /* już ustawiony result lub anulowanie */ }
        // Null means the apply never produced a result, such as when it was cancelled or threw.
        return result ?? UpdateApplyResult.Failure("Aktualizacja przerwana.", 0, 0);
    }

    // ===== Ścieżka 2: standalone (z helpera update-apply-ui) =====
    public void RunStandalone(string downloadUrl, InstallType type)
    {
        // Work starts on Loaded so the window is shown before the long apply begins; the caller
        // must call this before the window is shown.
        Loaded += async (_, _) =>
        {
            var progress = new Progress<UpdateApplier.Progress>(OnProgress);
            UpdateApplyResult result;
            try { result = await UpdateApplier.ApplyAsync(downloadUrl, type, progress, _cts.Token); }
            catch (Exception ex) { result = UpdateApplyResult.Failure(ex.Message, 0, 0); }

            OnFinished(result);
            // ExitCode starts at 1, so closing the window before the apply finishes still reports
            // failure.
            ExitCode = result.Ok ? 0 : 1;
        };
    }

    // ===== Bindowania wewnętrzne =====
    private void OnProgress(UpdateApplier.Progress p)
    {
        tbStage.Text = p.Stage;
        // Percent01 is a 0 to 1 fraction, matching the progress bar's Minimum 0 and Maximum 1.
        pbProgress.Value = p.Percent01;
        tbDetail.Text = p.Detail ?? "";
    }

    private void OnFinished(UpdateApplyResult r)
    {
        btnCancel.IsEnabled = false;
        btnClose.IsEnabled = true;
        tbStage.Text = r.Ok ? "✓ Aktualizacja zakończona" : "✗ Błąd aktualizacji";
        tbDetail.Text = r.Message;
        // The bar is filled even on failure, marking that the run has ended.
        pbProgress.Value = 1.0;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        var rc = MessageBox.Show(this,
            "Anulować aktualizację?\nUsługa może być w niespójnym stanie — w razie problemów uruchom aktualizację ponownie.",
            "AB eParagon Guard", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (rc == MessageBoxResult.Yes)
        {
            // Cancellation is only requested; the window stays open until the apply reacts and
            // OnFinished enables Close.
            _cts.Cancel();
            btnCancel.IsEnabled = false;
            tbStage.Text = "Anulowanie...";
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
