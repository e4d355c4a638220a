using System.IO;

namespace FenteBex.Guard.Helpers;

/// <summary>
/// Czy aplikacja może zapisywać swoją bazę <c>&lt;CommonDataDir&gt;/sadb.sqlite</c> (SQLite
/// potrzebuje zapisu do pliku i do folderu — journal/WAL).
/// </summary>
public static class DbAccessGuard
{
    public const string DbFileName = "sadb.sqlite";

    public static bool IsWritable(out string reason)
    {
        var dir = AppState.CommonDataDir;
        try
        {
            if (!Directory.Exists(dir)) { reason = "brak folderu danych " + dir; return false; }
            var probe = Path.Combine(dir, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception ex) { reason = "folder danych tylko do odczytu (" + ex.Message + ")"; return false; }

        var db = Path.Combine(dir, DbFileName);
        try
        {
            if (File.Exists(db))
            {
                if (new FileInfo(db).IsReadOnly) { reason = "plik bazy ma atrybut tylko do odczytu"; return false; }
                using var fs = new FileStream(db, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            }
        }
        catch (Exception ex) { reason = "plik bazy tylko do odczytu (" + ex.Message + ")"; return false; }

        reason = "";
        return true;
    }
}
