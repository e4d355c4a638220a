/*
 * Downloads an update archive from the URL that VersionCheckService supplies, unpacks it into a
 * "pending-update" folder under the application's base directory, and writes a PowerShell script
 * that later copies those files over the application folder. DownloadAndStageUpdate must succeed
 * first. ApplyUpdateAndExit then checks IsUpdatePending, launches the script and ends this process
 * so its files can be replaced. A static semaphore and a static flag are shared by every instance,
 * so only one staging run goes at a time. Failures set LastErrorMessage, and a locked-file failure
 * also sets RequiresReboot; ClearRebootRequirement resets both. Staging only runs when the form
 * factor reports Web mode.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Serwis do automatycznej aktualizacji Windows Service.
/// Używa pliku PowerShell do zatrzymania usługi i zastąpienia plików.
/// </summary>
public class ServiceUpdateService : IServiceUpdateService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ServiceUpdateService> _logger;
    private readonly VersionCheckService _versionCheckService;
    private readonly IFormFactor _formFactor;
    
    // Lock section to prevent concurrent updates (static across all instances)
    private static readonly SemaphoreSlim _updateLock = new(1, 1);
    /// <summary>
    /// Checked before waiting on the lock, so a second caller returns at once instead of waiting up
    /// to five seconds. It is static, so every instance sees it.
    /// </summary>
    private static bool _isUpdating = false;
    
    // Ścieżka do folderu z wykonywaną aplikacją
    private static readonly string AppDirectory = AppContext.BaseDirectory;
    /// <summary>
    /// The update lives inside the running application's own directory. The generated script
    /// deletes this folder after copying the files.
    /// </summary>
    private static readonly string PendingUpdateDirectory = Path.Combine(AppDirectory, "pending-update");
    /// <summary>
    /// Written by GenerateUpdateScript and run by ApplyUpdateAndExit.
    /// </summary>
    private static readonly string UpdateScriptFile = Path.Combine(PendingUpdateDirectory, "apply-update.ps1");
    
    // Nazwa usługi Windows (używana tylko przez skrypt PowerShell)
    private const string ServiceName = "FenteBexEparagonWeb";

    /// <summary>
    /// Only the two folders are checked. The script file's existence is not tested.
    /// </summary>
    public bool IsUpdatePending => 
        Directory.Exists(PendingUpdateDirectory) && 
        Directory.Exists(Path.Combine(PendingUpdateDirectory, "files"));

    /// <summary>
    /// Uses an exact, case-sensitive comparison, so any mode string other than "Web" disables
    /// staging.
    /// </summary>
    public bool SupportsAutoUpdate => _formFactor.GetApplicationMode() == "Web";
    
    /// <summary>
    /// Set only by the locked-file branch of DownloadAndStageUpdate. It stays true until
    /// ClearRebootRequirement runs.
    /// </summary>
    public bool RequiresReboot { get; private set; } = false;
    /// <summary>
    /// Holds a user-facing message from the last failed download. A later successful download does
    /// not reset it.
    /// </summary>
    public string LastErrorMessage { get; private set; } = null;
    public bool IsUpdating => _isUpdating;

    public ServiceUpdateService(
        IHttpClientFactory httpClientFactory, 
        ILogger<ServiceUpdateService> logger,
        VersionCheckService versionCheckService,
        IFormFactor formFactor)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _versionCheckService = versionCheckService;
        _formFactor = formFactor;
    }

    /// <summary>
    /// Cleans up any previous pending update directory safely
    /// </summary>
    private async Task CleanupPendingUpdateDirectoryAsync()
    {
        // Returns early when there is nothing to remove, for example on a first run.
        if (!Directory.Exists(PendingUpdateDirectory))
            return;

        try
        {
            Directory.Delete(PendingUpdateDirectory, true);
            _logger.LogDebug("Cleaned up previous pending update directory");
        }
        catch (IOException ex)
        {
            // An IOException, such as a file still held open, falls back to deleting files one by
            // one. Each per-file failure is ignored so the rest are still tried, and empty
            // subdirectories are left behind.
            _logger.LogWarning(ex, "Could not delete pending update directory directly, trying file by file...");
            
            // Try deleting files one by one
            await Task.Run(() =>
            {
                try
                {
                    foreach (var file in Directory.GetFiles(PendingUpdateDirectory, "*", SearchOption.AllDirectories))
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
                catch { }
            });
        }
        catch (Exception ex)
        {
            // Other errors, such as access being denied, are only logged. Staging then continues
            // over whatever remains, which is why extraction below overwrites files.
            _logger.LogWarning(ex, "Could not clean up pending update directory");
        }
    }

    /// <summary>
    /// Downloads the latest version and prepares it for automatic update.
    /// Includes locking to prevent concurrent update operations.
    /// </summary>
    public async Task<bool> DownloadAndStageUpdate()
    {
        // Checked before the lock, so a non-Web host never touches the semaphore.
        if (!SupportsAutoUpdate)
        {
            _logger.LogWarning("ServiceUpdateService: Auto-update is only available for Web mode");
            return false;
        }

        // Prevent concurrent updates
        if (_isUpdating)
        {
            // Fast path for a request that arrives while another is already running.
            _logger.LogInformation("Update already in progress, skipping duplicate request");
            return false;
        }

        // Waits at most five seconds for the lock. Returning here, before the try block, matters:
        // the finally releases the semaphore, so it must only run after the lock was actually
        // acquired.
        if (!await _updateLock.WaitAsync(TimeSpan.FromSeconds(5)))
        {
            _logger.LogInformation("Could not acquire update lock, another update is in progress");
            return false;
        }

        try
        {
            // Set inside the try block so the finally always clears it together with the release.
            _isUpdating = true;

            // A null or empty URL ends the run early. The finally still clears the flag and
            // releases the lock.
            var downloadUrl = _versionCheckService.DownloadUrl;
            if (string.IsNullOrEmpty(downloadUrl))
            {
                _logger.LogWarning("No download URL available for update");
                return false;
            }

            _logger.LogInformation("Downloading update from {Url}", downloadUrl);

            // Cleanup previous pending update
            await CleanupPendingUpdateDirectoryAsync();

            // Create new pending update directory
            Directory.CreateDirectory(PendingUpdateDirectory);

            // Download the ZIP
            var httpClient = _httpClientFactory.CreateClient();
            // The archive is placed inside the pending folder, so CancelPendingUpdate removes it
            // together with everything else.
            var tempZipPath = Path.Combine(PendingUpdateDirectory, "update.zip");
            
            // Delete existing ZIP if present
            if (File.Exists(tempZipPath))
            {
                try { File.Delete(tempZipPath); } catch { }
            }
            
            // ResponseHeadersRead streams the body straight to disk instead of buffering it all in
            // memory. A non-success status throws into the general catch, which deletes the staged
            // folder.
            using (var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                // The file stream is disposed when the using block ends, which closes the ZIP
                // before extraction opens it.
                await using var fileStream = File.Create(tempZipPath);
                await response.Content.CopyToAsync(fileStream);
            }

            _logger.LogInformation("Download complete, extracting...");

            // Extract to files subfolder
            var extractPath = Path.Combine(PendingUpdateDirectory, "files");
            
            // Clean up any previous files folder
            if (Directory.Exists(extractPath))
            {
                try { Directory.Delete(extractPath, true); } catch { }
            }
            
            // Extracts into the "files" folder that IsUpdatePending checks for. Once this line
            // completes, the update counts as pending even before the script is written.
            System.IO.Compression.ZipFile.ExtractToDirectory(tempZipPath, extractPath, overwriteFiles: true);

            // Delete the ZIP
            try { File.Delete(tempZipPath); } catch { }

            // Generate the update script
            var newVersion = _versionCheckService.CurrentVersionInfo?.Version ?? "unknown";
            // The version text comes from the version check service, or "unknown" if none is
            // available. It only appears in the script's header comment and banner.
            GenerateUpdateScript(extractPath, newVersion);

            _logger.LogInformation("Update downloaded and staged. Ready to apply.");
            return true;
        }
        catch (IOException ioEx) when (ioEx.Message.Contains("being used by another process"))
        {
            // A locked file is detected by the exception's message text. Unlike the general
            // failure below, the staged files are left in place, and RequiresReboot is raised for
            // the caller.
            _logger.LogError(ioEx, "Update files are locked by another process. Reboot required.");
            RequiresReboot = true;
            LastErrorMessage = "Pliki aktualizacji są zablokowane przez inny proces. Uruchom ponownie komputer w celu dokończenia aktualizacji.";
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure, including an HTTP error or a bad archive, deletes the whole
            // pending folder so IsUpdatePending turns false.
            _logger.LogError(ex, "Failed to download and stage update");
            LastErrorMessage = $"Błąd pobierania aktualizacji: {ex.Message}";
            
            // Cleanup failed staging
            CancelPendingUpdate();
            return false;
        }
        finally
        {
            // Cleared before the release so the next holder of the lock starts with the flag
            // false.
            _isUpdating = false;
            _updateLock.Release();
        }
    }

    /// <summary>
    /// Przeprowadza aktualizację przez uruchomienie PowerShell skryptu i zamknięcie aplikacji
    /// </summary>
    public bool ApplyUpdateAndExit(IHostApplicationLifetime? appLifetime = null)
    {
        // Needs a prior successful DownloadAndStageUpdate. Otherwise there is nothing to run.
        if (!IsUpdatePending)
        {
            _logger.LogWarning("No pending update to apply");
            return false;
        }

        try
        {
            _logger.LogInformation("Starting update process...");

            // Uruchom PowerShell skrypt i zamknij aplikację
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-ExecutionPolicy Bypass -File \"{UpdateScriptFile}\"",
                UseShellExecute = true,
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Normal
            };

            // Runs the generated script in its own visible window, with the execution policy
            // bypassed for that one run. The returned process object is not kept. The script waits
            // for this process to end before it copies anything.
            Process.Start(psi);

            _logger.LogInformation("Update script started. Application will now exit.");

            // Zamknij aplikację używając host lifetime (bezpieczniejsze)
            if (appLifetime != null)
            {
                // With a host lifetime, the host shuts down normally. The script waits 5 s, then
                // polls every 2 s for up to 30 s more until no process with the executable's name
                // remains.
                appLifetime.StopApplication();
            }
            else
            {
                // Fallback: Use Task.Run with delay to allow PowerShell to start
                _ = Task.Run(async () =>
                {
                    // Without a host, a background task ends the process after one second, so this
                    // method still returns true to its caller first.
                    await Task.Delay(1000);
                    Environment.Exit(0);
                });
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start update process");
            return false;
        }
    }

    /// <summary>
    /// Generuje PowerShell skrypt do zatrzymania usługi i zastąpienia plików
    /// </summary>
    private void GenerateUpdateScript(string sourceFilesPath, string newVersion)
    {
        // Environment.ProcessPath makes the script restart the same executable. The fixed file
        // name is used only when that value is null.
        var exePath = Environment.ProcessPath ?? Path.Combine(AppDirectory, "FenteBex.MAUI.Web.exe");
        // The version is placed inside single-quoted PowerShell strings and a comment line.
        // Doubling quotes and dropping line breaks keeps it from ending the string or starting a
        // new line; for example, 1.2'b becomes 1.2''b.
        var safeVersion = newVersion.Replace("'", "''").Replace("\r", "").Replace("\n", "");

        // In this verbatim interpolated string, {{ }} become single braces and "" becomes one
        // double quote in the output. Trailing backslashes are trimmed, so $SourceDir.Length + 1
        // skips exactly one separator: with SourceDir C:\app\pending-update\files,
        // C:\app\pending-update\files\lib\a.dll maps to lib\a.dll. Copy errors are collected
        // without stopping the loop. If the service existed, it is started again, and the
        // executable is launched only when the service is not running afterwards.
        var script = $@"
# FenteBex eParagony - Auto Update Script
# Version: {safeVersion}
# Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}

$ErrorActionPreference = 'Continue'
$ServiceName = '{ServiceName}'
$AppDir = '{AppDirectory.TrimEnd('\\').Replace("'", "''")}'
$SourceDir = '{sourceFilesPath.TrimEnd('\\').Replace("'", "''")}'
$ExePath = '{exePath.Replace("'", "''")}'
$PendingDir = '{PendingUpdateDirectory.TrimEnd('\\').Replace("'", "''")}'

Write-Host ''
Write-Host '========================================' -ForegroundColor Cyan
Write-Host ' FenteBex eParagony - Aktualizacja' -ForegroundColor Cyan
Write-Host ' Wersja: {safeVersion}' -ForegroundColor Cyan
Write-Host '========================================' -ForegroundColor Cyan
Write-Host ''

# Wait for the application to exit
Write-Host 'Czekam na zamkniecie aplikacji...' -ForegroundColor Yellow
Start-Sleep -Seconds 5

# Check if process is still running and wait more if needed
$exeName = [System.IO.Path]::GetFileNameWithoutExtension($ExePath)
$maxWait = 30
$waited = 0
while ((Get-Process -Name $exeName -ErrorAction SilentlyContinue) -and $waited -lt $maxWait) {{
    Write-Host ""  Aplikacja nadal dziala, czekam... ($waited s)""
    Start-Sleep -Seconds 2
    $waited += 2
}}

# Also try to stop the service if running
$service = Get-Service -Name $ServiceName -ErrorAction SilentlyContinue
if ($service -and $service.Status -eq 'Running') {{
    Write-Host 'Zatrzymuje usluge...' -ForegroundColor Yellow
    Stop-Service -Name $ServiceName -Force -ErrorAction SilentlyContinue
    Start-Sleep -Seconds 3
}}

# Copy new files
Write-Host ''
Write-Host 'Kopiowanie nowych plikow...' -ForegroundColor Yellow
$fileCount = 0
$errors = @()

Get-ChildItem -Path $SourceDir -Recurse -File | ForEach-Object {{
    $relativePath = $_.FullName.Substring($SourceDir.Length + 1)
    $targetFile = Join-Path $AppDir $relativePath
    $targetDir = Split-Path $targetFile -Parent
    
    try {{
        if (-not (Test-Path $targetDir)) {{
            New-Item -ItemType Directory -Path $targetDir -Force | Out-Null
        }}
        Copy-Item $_.FullName $targetFile -Force -ErrorAction Stop
        $fileCount++
    }} catch {{
        $errors += ""Blad kopiowania $relativePath : $_""
    }}
}}

Write-Host ""Skopiowano $fileCount plikow."" -ForegroundColor Green

if ($errors.Count -gt 0) {{
    Write-Host ''
    Write-Host 'Wystapily bledy:' -ForegroundColor Red
    $errors | ForEach-Object {{ Write-Host ""  $_"" -ForegroundColor Red }}
}}

# Clean up pending update folder
Write-Host ''
Write-Host 'Czyszczenie...' -ForegroundColor Yellow
try {{
    Remove-Item $PendingDir -Recurse -Force -ErrorAction SilentlyContinue
}} catch {{
    Write-Host ""Nie mozna usunac folderu pending-update: $_"" -ForegroundColor Yellow
}}

# Restart the service or application
Write-Host ''
if ($service) {{
    Write-Host 'Uruchamianie uslugi...' -ForegroundColor Yellow
    Start-Service -Name $ServiceName -ErrorAction SilentlyContinue
    Start-Sleep -Seconds 2
    
    $service = Get-Service -Name $ServiceName -ErrorAction SilentlyContinue
    if ($service.Status -eq 'Running') {{
        Write-Host 'Usluga uruchomiona pomyslnie!' -ForegroundColor Green
    }} else {{
        Write-Host ""Usluga w stanie: $($service.Status)"" -ForegroundColor Yellow
        Write-Host 'Uruchamiam aplikacje bezposrednio...' -ForegroundColor Yellow
        Start-Process $ExePath
    }}
}} else {{
    Write-Host 'Uruchamianie aplikacji...' -ForegroundColor Yellow
    Start-Process $ExePath
}}

Write-Host ''
Write-Host '========================================' -ForegroundColor Green
Write-Host ' Aktualizacja zakonczona!' -ForegroundColor Green
Write-Host '========================================' -ForegroundColor Green
Write-Host ''
Write-Host 'Okno zamknie sie automatycznie za 5 sekund...'
Start-Sleep -Seconds 5
";

        // Encoding.UTF8 writes a byte-order mark, which lets Windows PowerShell read the file as
        // UTF-8. An existing script at this path is overwritten.
        File.WriteAllText(UpdateScriptFile, script, Encoding.UTF8);
        _logger.LogInformation("Update script created: {Path}", UpdateScriptFile);
    }

    /// <summary>
    /// Zwraca info o oczekującej aktualizacji
    /// </summary>
    public string? GetPendingUpdateInfo()
    {
        // Returns null when nothing is staged. Otherwise it returns a plain text line naming the
        // folder.
        if (!IsUpdatePending)
            return null;

        return $"Update ready in: {PendingUpdateDirectory}";
    }

    /// <summary>
    /// Anuluje oczekującą aktualizację (usuwa pobrane pliki)
    /// </summary>
    public void CancelPendingUpdate()
    {
        try
        {
            // Unlike the cleanup run before staging, there is no file-by-file fallback here. Any
            // failure is logged and swallowed, so callers, including the failure path of
            // DownloadAndStageUpdate, never receive an exception.
            if (Directory.Exists(PendingUpdateDirectory))
            {
                Directory.Delete(PendingUpdateDirectory, true);
            }
            _logger.LogInformation("Pending update cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to cleanup pending update files");
        }
    }

    /// <summary>
    /// Clears the reboot requirement flag (after user has rebooted)
    /// </summary>
    public void ClearRebootRequirement()
    {
        // Resets the message too, so an error shown before the reboot is not reported again.
        RequiresReboot = false;
        LastErrorMessage = null;
    }
}
