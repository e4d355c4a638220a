using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FenteBex.Guard.Services;

/// <summary>
/// Samoaktualizacja Guarda: nowa wersja z serwera wersji (<see cref="AppState.GuardUpdateAppName"/>)
/// jest pobierana do <c>&lt;CommonDataDir&gt;/guard-update/files</c>; podmiany exe dokonuje
/// skrypt <c>swap.cmd</c> po zamknięciu Guarda, po czym uruchamia Guarda z <c>--tray</c>.
/// </summary>
public sealed class GuardSelfUpdateService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static string StageDir => Path.Combine(AppState.CommonDataDir, "guard-update");
    private static string StageFilesDir => Path.Combine(StageDir, "files");
    private static string StageVersionPath => Path.Combine(StageDir, "version.txt");
    private static string SwapScriptPath => Path.Combine(StageDir, "swap.cmd");

    private static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

    private static string? StagedVersion
    {
        get
        {
            try
            {
                return File.Exists(StageVersionPath) && Directory.Exists(StageFilesDir)
                    ? File.ReadAllText(StageVersionPath).Trim()
                    : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Przy starcie Guarda: gdy czeka pobrana nowsza wersja, uruchamia podmianę.
    /// True = skrypt przejął podmianę, proces ma się zakończyć.
    /// </summary>
    public static bool TryStartupSwap()
    {
        var staged = StagedVersion;
        if (staged == null) return false;
        if (!UpdateClient.IsNewer(staged, CurrentVersion))
        {
            // Wersja już zainstalowana (albo starsza) — porządki.
            try { Directory.Delete(StageDir, recursive: true); } catch { }
            return false;
        }
        return new GuardSelfUpdateService().TriggerSwapAndExit(force: false);
    }

    /// <summary>Zwraca pobraną nową wersję albo null, gdy Guard jest aktualny.</summary>
    public async Task<string?> CheckAndDownloadAsync(bool useBeta, IProgress<(long received, long total)>? progress = null, CancellationToken ct = default)
    {
        var info = await UpdateClient.FetchAsync(AppState.GuardUpdateAppName, ct).ConfigureAwait(false);
        var latest = (useBeta ? info.VersionBeta : info.Version)?.Trim() ?? "";
        var url = useBeta ? info.DlPathBeta : info.DlPath;
        if (!UpdateClient.IsNewer(latest, CurrentVersion) || string.IsNullOrWhiteSpace(url)) return null;
        if (StagedVersion == latest) return latest; // już pobrana

        if (Directory.Exists(StageDir)) Directory.Delete(StageDir, recursive: true);
        Directory.CreateDirectory(StageFilesDir);

        var isZip = new Uri(url).AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        var download = Path.Combine(StageDir, isZip ? "guard.zip" : "FenteBex.Guard.exe");
        using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? -1;
            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var dst = File.Create(download);
            var buf = new byte[81920];
            long received = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                received += n;
                progress?.Report((received, total));
            }
        }

        if (isZip)
        {
            ZipFile.ExtractToDirectory(download, StageFilesDir, overwriteFiles: true);
            File.Delete(download);
        }
        else
        {
            File.Move(download, Path.Combine(StageFilesDir, Path.GetFileName(Environment.ProcessPath ?? download)), overwrite: true);
        }
        // version.txt na końcu — jego obecność oznacza kompletną paczkę.
        File.WriteAllText(StageVersionPath, latest);
        Logger.Log("GuardSelfUpdate", $"pobrano Guarda {latest}.");
        return latest;
    }

    /// <summary>
    /// Zapisuje i uruchamia odłączony swap.cmd: czeka na koniec tego procesu, kopiuje pliki,
    /// uruchamia Guarda z <c>--tray</c>. Bez <paramref name="force"/> tylko gdy pobrana wersja
    /// jest nowsza od bieżącej. Wywołujący kończy proces, gdy zwrócono true.
    /// </summary>
    public bool TriggerSwapAndExit(bool force)
    {
        try
        {
            var staged = StagedVersion;
            if (staged == null) return false;
            if (!force && !UpdateClient.IsNewer(staged, CurrentVersion)) return false;

            var guardExe = Environment.ProcessPath ?? Path.Combine(AppState.ExeDir, "FenteBex.Guard.exe");
            var exeDir = AppState.ExeDir.TrimEnd('\\', '/');
            var pid = Environment.ProcessId;
            var script =
                "@echo off\r\n" +
                "rem Podmiana Guarda - czeka na zamkniecie procesu, kopiuje pliki, uruchamia Guarda.\r\n" +
                ":wait\r\n" +
                $"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL\r\n" +
                "if not errorlevel 1 (timeout /t 1 /nobreak >NUL & goto wait)\r\n" +
                $"xcopy /E /Y /Q \"{StageFilesDir}\\*\" \"{exeDir}\\\" >NUL\r\n" +
                $"del \"{StageVersionPath}\"\r\n" +
                $"rmdir /S /Q \"{StageFilesDir}\"\r\n" +
                $"start \"\" \"{guardExe}\" --tray\r\n";
            File.WriteAllText(SwapScriptPath, script);

            var psi = new ProcessStartInfo("cmd.exe", $"/c \"\"{SwapScriptPath}\"\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = StageDir,
            };
            using var p = Process.Start(psi);
            Logger.Log("GuardSelfUpdate", $"swap.cmd uruchomiony ({staged}).");
            return p != null;
        }
        catch (Exception ex)
        {
            Logger.Log("GuardSelfUpdate.Swap", ex);
            return false;
        }
    }
}
