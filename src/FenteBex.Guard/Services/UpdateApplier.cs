using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenteBex.Guard.Services;

/// <summary>
/// Aktualizacja aplikacji z paczki ZIP: pobranie (albo paczka prefetchowana), zapis
/// <c>update/applying.lock</c>, zatrzymanie usługi / aplikacji z launchera, podmiana plików
/// w ExeDir, zdjęcie locka i ponowny start. Pliki samego Guarda są pomijane — Guard
/// aktualizuje się osobno (GuardSelfUpdateService).
/// </summary>
public static class UpdateApplier
{
    public sealed record Progress(string Stage, double Percent01, string? Detail = null);

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static string UpdateDir => Path.Combine(AppState.CommonDataDir, "update");
    private static string LockPath => Path.Combine(UpdateDir, "applying.lock");
    private static string DownloadZipPath => Path.Combine(UpdateDir, "package.zip");
    private static string PrefetchZipPath => Path.Combine(UpdateDir, "prefetch.zip");
    private static string PrefetchVersionPath => Path.Combine(UpdateDir, "prefetch.version");

    public static async Task<UpdateApplyResult> ApplyAsync(string url, InstallType type, IProgress<Progress>? progress, CancellationToken ct)
    {
        try
        {
            await DownloadAsync(url, DownloadZipPath, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return UpdateApplyResult.Failure("Aktualizacja anulowana.", 0, 0); }
        catch (Exception ex)
        {
            Logger.Log("UpdateApplier.Download", ex);
            return UpdateApplyResult.Failure("Pobieranie aktualizacji nie powiodło się: " + ex.Message, 0, 0);
        }
        var res = await ApplyPackageAsync(DownloadZipPath, type, progress, ct).ConfigureAwait(false);
        if (res.Ok) try { File.Delete(DownloadZipPath); } catch { }
        return res;
    }

    public static bool IsPrefetchedFor(string version)
    {
        try
        {
            return File.Exists(PrefetchZipPath) && File.Exists(PrefetchVersionPath)
                   && File.ReadAllText(PrefetchVersionPath).Trim() == version;
        }
        catch { return false; }
    }

    public static async Task<bool> PrefetchAsync(string url, string version, IProgress<Progress>? progress = null, CancellationToken ct = default)
    {
        try
        {
            try { File.Delete(PrefetchVersionPath); } catch { }
            await DownloadAsync(url, PrefetchZipPath, progress, ct).ConfigureAwait(false);
            File.WriteAllText(PrefetchVersionPath, version);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Logger.Log("UpdateApplier.Prefetch", ex);
            return false;
        }
    }

    public static async Task<UpdateApplyResult> ApplyPrefetchedAsync(InstallType type, IProgress<Progress>? progress = null, CancellationToken ct = default)
    {
        if (!File.Exists(PrefetchZipPath))
            return UpdateApplyResult.Failure("Brak pobranej paczki aktualizacji.", 0, 0);
        var res = await ApplyPackageAsync(PrefetchZipPath, type, progress, ct).ConfigureAwait(false);
        if (res.Ok) try { File.Delete(PrefetchVersionPath); File.Delete(PrefetchZipPath); } catch { }
        return res;
    }

    /// <summary>
    /// Dokończenie przerwanej aktualizacji (applying.lock z poprzedniego uruchomienia).
    /// null = nie było czego dokończyć.
    /// </summary>
    public static async Task<UpdateApplyResult?> ResumeIfPendingAsync(InstallType type, CancellationToken ct)
    {
        if (!File.Exists(LockPath)) return null;
        var zip = File.ReadAllText(LockPath).Trim();
        if (zip.Length > 0 && File.Exists(zip))
            return await ApplyPackageAsync(zip, type, null, ct).ConfigureAwait(false);

        // Paczki już nie ma — zostaje tylko przywrócić działanie aplikacji.
        try { File.Delete(LockPath); } catch { }
        StartTarget(type);
        return UpdateApplyResult.Failure("Nie znaleziono paczki przerwanej aktualizacji — aplikacja uruchomiona ponownie.", 0, 0);
    }

    private static async Task DownloadAsync(string url, string target, IProgress<Progress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(UpdateDir);
        progress?.Report(new Progress("Pobieranie aktualizacji…", 0));
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? -1;
        var tmp = target + ".part";
        await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var dst = File.Create(tmp))
        {
            var buf = new byte[81920];
            long received = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                received += n;
                if (total > 0)
                    progress?.Report(new Progress("Pobieranie aktualizacji…", 0.5 * received / total,
                        $"{received / 1048576} / {total / 1048576} MB"));
            }
        }
        File.Move(tmp, target, overwrite: true);
    }

    private static async Task<UpdateApplyResult> ApplyPackageAsync(string zipPath, InstallType type, IProgress<Progress>? progress, CancellationToken ct)
    {
        int replaced = 0, skipped = 0;
        ZipArchive zip;
        try { zip = ZipFile.OpenRead(zipPath); }
        catch (Exception ex) { return UpdateApplyResult.Failure("Uszkodzona paczka aktualizacji: " + ex.Message, 0, 0); }

        using (zip)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                Directory.CreateDirectory(UpdateDir);
                File.WriteAllText(LockPath, zipPath);

                progress?.Report(new Progress("Zatrzymywanie aplikacji…", 0.5));
                StopTarget(type);

                var guardName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "FenteBex.Guard");
                var entries = zip.Entries;
                for (int i = 0; i < entries.Count; i++)
                {
                    var e = entries[i];
                    if (string.IsNullOrEmpty(e.Name)) continue; // katalog
                    if (e.Name.StartsWith(guardName + ".", StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }

                    var dest = Path.Combine(AppState.ExeDir, e.FullName.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    // Plik może być jeszcze chwilę zablokowany po zatrzymaniu procesu.
                    for (int attempt = 1; ; attempt++)
                    {
                        try { e.ExtractToFile(dest, overwrite: true); replaced++; break; }
                        catch (IOException) when (attempt < 5) { await Task.Delay(1000, ct).ConfigureAwait(false); }
                    }
                    progress?.Report(new Progress("Podmiana plików…", 0.5 + 0.45 * (i + 1) / entries.Count, e.FullName));
                }

                try { File.Delete(LockPath); } catch { }
                progress?.Report(new Progress("Uruchamianie aplikacji…", 0.95));
                StartTarget(type);
                Logger.Log("UpdateApplier", $"aktualizacja zastosowana: podmieniono {replaced}, pominieto {skipped}.");
                return UpdateApplyResult.Success($"Aktualizacja zainstalowana ({replaced} plików).", replaced, skipped);
            }
            catch (Exception ex)
            {
                // Lock zostaje przy przerwanej podmianie — następny start Guarda (admin) ją dokończy.
                Logger.Log("UpdateApplier.Apply", ex);
                return UpdateApplyResult.Failure(ex is OperationCanceledException
                    ? "Aktualizacja anulowana."
                    : "Aktualizacja nie powiodła się: " + ex.Message, replaced, skipped);
            }
        }
    }

    private static void StopTarget(InstallType type)
    {
        if (type == InstallType.WindowsService)
        {
            ServiceHost.Stop(AppState.ServiceName, TimeSpan.FromSeconds(60));
        }
        else if (type == InstallType.GuardLaunched)
        {
            using var launcher = new AppLauncherService();
            launcher.Stop(); // re-attach przez app.pid
        }
    }

    /// <summary>
    /// Usługa startuje tutaj; w trybie launcher aplikację podnosi pętla LaunchLoop Guarda
    /// (na koncie użytkownika, a nie z procesu z podniesionymi uprawnieniami).
    /// </summary>
    private static void StartTarget(InstallType type)
    {
        if (type != InstallType.WindowsService) return;
        try { ServiceHost.Start(AppState.ServiceName, TimeSpan.FromSeconds(60)); }
        catch (Exception ex) { Logger.Log("UpdateApplier.Start", ex); }
    }
}
