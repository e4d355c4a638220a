using System;
using System.IO;

namespace FenteBex.Guard.Services;

/// <summary>
/// Dziennik Guarda: <see cref="AppState.LogFile"/> (guard.log). Błąd zapisu (brak folderu,
/// brak uprawnień) nigdy nie przerywa pracy Guarda.
/// </summary>
public static class Logger
{
    private static readonly object _lock = new();

    public static void Log(string tag, string msg)
    {
        try
        {
            lock (_lock)
            {
                AppState.EnsureDataDir();
                File.AppendAllText(AppState.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{tag}] {msg}{Environment.NewLine}");
            }
        }
        catch { /* log best effort */ }
    }

    public static void Log(string tag, Exception ex) => Log(tag, ex.ToString());

    /// <summary>
    /// Gdy guard.log przekroczy <paramref name="maxMb"/> MB, zostaje jego druga połowa
    /// (najnowsze wpisy).
    /// </summary>
    public static void TrimToMaxSize(int maxMb)
    {
        try
        {
            lock (_lock)
            {
                var fi = new FileInfo(AppState.LogFile);
                long max = Math.Max(1, maxMb) * 1024L * 1024L;
                if (!fi.Exists || fi.Length <= max) return;
                var keep = max / 2;
                var buf = new byte[keep];
                using (var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(-keep, SeekOrigin.End);
                    fs.ReadExactly(buf);
                }
                // Od pierwszej pełnej linii, żeby nie zaczynać w połowie wpisu.
                var start = Array.IndexOf(buf, (byte)'\n') + 1;
                using var outFs = new FileStream(fi.FullName, FileMode.Create, FileAccess.Write, FileShare.Read);
                outFs.Write(buf, start, buf.Length - start);
            }
        }
        catch { /* log best effort */ }
    }
}
