using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using FenteBex.Guard.Models;

namespace FenteBex.Guard
{
    /// <summary>Single source of truth for Guard + Desktop path constants.</summary>
    public static class AppState
    {
        // ---- Instance naming ----
        // Source of truth: <GuardBaseDir>/instance.json. Fallback: autodetect z leaf nazwy folderu (dev).
        public const string InstanceFileName = "instance.json";
        public const string ServiceExeFileName = "FenteBex.MAUI.Web.exe";
        public const string DefaultBrowserUrl = "http://localhost:5050";
        public const string UpdateAppName = "FenteBexEparagonWeb";
        public const string GuardUpdateAppName = "FenteBexEparagonGuard";
        public const string VersionProbeDllFileName = "FenteBex.MAUI.Shared.dll";

        // Memory cache + lazy loader evaluated once. Read instance.json sibling-do-this-exe
        // and fall back to leaf-name derive (DEV path). Empty string = base instance.
        private static readonly Lazy<string> _instanceName = new Lazy<string>(LoadInstanceName);

        /// <summary>
        /// Evaluated once per process; changing instance.json takes effect only after a restart.
        /// Empty means the base instance, and every derived name then has no suffix.
        /// </summary>
        public static string InstanceName => _instanceName.Value;
        public static bool IsNamedInstance => InstanceName.Length > 0;
        public static string InstanceSuffix => InstanceNaming.SuffixFor(InstanceName);
        public static string ServiceName => InstanceNaming.ServiceNameFor(InstanceName);
        public static string ServiceDisplayName => InstanceNaming.DisplayNameFor(InstanceName);
        /// <summary>
        /// The Local\ namespace plus the user name keeps one Guard per user session and per
        /// instance, so instances and users never block each other.
        /// </summary>
        public static string GuardMutexName => @"Local\FenteBexGuard" + InstanceSuffix + "_" + Environment.UserName; // PerUser

        private static string LoadInstanceName()
        {
            // 1) Sidecar file from installer: JSON single line `{"name":"krakow"}`. Tiny + atomic-write friendly.
            try
            {
                string sidecar = Path.Combine(AppContext.BaseDirectory, InstanceFileName);
                if (File.Exists(sidecar))
                {
                    // An empty parse result falls through to the folder-name derive instead of
                    // forcing the base instance.
                    string fromFile = InstanceNaming.ParseInstanceName(File.ReadAllText(sidecar));
                    if (fromFile.Length > 0) return fromFile;
                }
            }
            catch { /* ignore — fall through to dev derive */ }

            // 2) Developer fallback — derive from leaf folder name of ExeDir (e.g. FenteBexEparagonApp-krakow → "krakow").
            try
            {
                // The base directory ends with a separator; without trimming it,
                // DirectoryInfo.Name would be empty and the derive would always give "".
                string leaf = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Name;
                return InstanceNaming.DeriveNameFromAppDirLeaf(leaf);
            }
            catch { return ""; }
        }
        /// <summary>Browser URL dla tray (przycisk Otworzyc w przegladarce). Czyta AppPort z guard.config.json; default fallback przy bledzie lub nieprawidlowym porcie.</summary>
        public static string BrowserUrl
        {
            get
            {
                try
                {
                    int port = GuardConfig.Load(GuardConfigPath).AppPort;
                    // Ports outside 1..65535, including the 0 a missing setting may read as, fall
                    // back to DefaultBrowserUrl, as does any load failure.
                    if (port >= 1 && port <= 65535) return $"http://localhost:{port}";
                }
                catch { }
                return DefaultBrowserUrl;
            }
        }
        public static string AutostartRegValueName => InstanceNaming.GuardAutostartValueNameFor(InstanceName);

        public static string ExeDir { get; } = AppContext.BaseDirectory;
        /// <summary>
        /// Initialised once, on first use of AppState, and forces InstanceName to load at that
        /// point. SpecialFolderOption.Create makes sure the ProgramData root exists, but not the
        /// per-instance subfolder; EnsureDataDir creates that.
        /// </summary>
        public static string CommonDataDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create),
            InstanceNaming.DataDirNameFor(InstanceName));  // default "FenteBexEparagon[-<sufiks>]"
        public static string LogFile           => Path.Combine(CommonDataDir, "guard.log");
        public static string ServiceExePath    => Path.Combine(ExeDir, ServiceExeFileName);
        public static string GuardConfigPath   => Path.Combine(CommonDataDir, "guard.config.json");
        public static string SvcOpResultPath   => Path.Combine(CommonDataDir, "svc-op.result.txt");
        /// <summary>
        /// Failures are swallowed, so later writes to LogFile or GuardConfigPath must tolerate a
        /// missing folder.
        /// </summary>
        public static void EnsureDataDir() { try { if (!Directory.Exists(CommonDataDir)) Directory.CreateDirectory(CommonDataDir); } catch { } }

        // Feed update check base URL.
        public static string UpdateCheckBaseUrl { get; set; } = "https://panel.example/api/version/";
    }
}
