using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using FenteBex.Guard.Services;

namespace FenteBex.Guard.Helpers;

/// <summary>
/// Uprawnienia folderu danych: Użytkownicy (Modyfikacja) i SYSTEM (Pełna kontrola),
/// dziedziczone — tak, żeby baza była zapisywalna i dla usługi (SYSTEM / konto), i dla
/// aplikacji uruchamianej przez Guarda (użytkownik).
/// </summary>
public static class AclHelper
{
    public static bool EnsureDataDirRobust(string dir)
    {
        try
        {
            var di = Directory.CreateDirectory(dir);
            const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            var acl = di.GetAccessControl();
            acl.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify, inherit, PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            di.SetAccessControl(acl);

            // Pliki z wyłączonym dziedziczeniem (np. baza skopiowana z innego miejsca) wracają
            // do dziedziczenia po folderze; zdejmujemy też atrybut tylko do odczytu.
            foreach (var f in di.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    if (f.IsReadOnly) f.IsReadOnly = false;
                    var fs = f.GetAccessControl();
                    if (fs.AreAccessRulesProtected)
                    {
                        fs.SetAccessRuleProtection(isProtected: false, preserveInheritance: true);
                        f.SetAccessControl(fs);
                    }
                }
                catch (Exception ex) { Logger.Log("AclHelper", $"{f.Name}: {ex.Message}"); }
            }
            Logger.Log("AclHelper", $"uprawnienia ustawione: {dir}");
            return DbAccessGuard.IsWritable(out _);
        }
        catch (Exception ex)
        {
            Logger.Log("AclHelper", ex);
            return false;
        }
    }
}
