using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace FenteBex.Guard.Helpers;

/// <summary>
/// Keeps the display name and icon of the synthetic AUMIDs that Windows registers for our
/// notification icon under Classes\AppUserModelId in line with the app.
/// </summary>
internal static class NotificationIdentity
{
    public const string IconSettingsKey = @"Control Panel\NotifyIconSettings";
    public const string ClassesKey = @"Software\Classes\AppUserModelId";
    public const string GeneratedPrefix = "NotifyIconGeneratedAumid_";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>Sets DisplayName (and IconUri, when known) on every synthetic AUMID registered for our exe.</summary>
    public static void Ensure(string displayName, string? iconPath = null)
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (exePath is not null)
                Ensure(Registry.CurrentUser, exePath, displayName, iconPath);
        }
        catch
        {
            // Never block startup on registry trouble.
        }
    }

    /// <summary>Returns the number of keys it had to change.</summary>
    public static int Ensure(RegistryKey user, string exePath, string displayName, string? iconPath)
    {
        var writes = 0;
        // CreateSubKey is used because an id comes from NotifyIconSettings and may have no Classes
        // entry yet.
        foreach (var id in FindIds(user, exePath))
        {
            using var key = user.CreateSubKey(ClassesKey + "\\" + id, writable: true);
            if (key is null)
                continue;

            var changed = false;
            // Writes only on a difference, so repeat calls leave keys alone and the count reflects
            // real changes.
            if (key.GetValue("DisplayName") as string != displayName)
            {
                key.SetValue("DisplayName", displayName, RegistryValueKind.String);
                changed = true;
            }

            // IconUri is set only when the icon file exists. The comparison ignores case, as
            // Windows paths do.
            if (iconPath is not null && File.Exists(iconPath)
                && !string.Equals(key.GetValue("IconUri") as string, iconPath, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue("IconUri", iconPath, RegistryValueKind.String);
                changed = true;
            }

            if (changed)
                writes++;
        }

        return writes;
    }

    /// <summary>Zapisuje ikonę jako PNG (dla IconUri); zwraca ścieżkę albo null, gdy się nie udało.</summary>
    public static string? EnsureIconFile(Icon? icon, string path)
    {
        try
        {
            if (File.Exists(path)) return path;
            if (icon is null) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var bmp = icon.ToBitmap();
            bmp.Save(path, ImageFormat.Png);
            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Removes our synthetic identities.</summary>
    public static void Remove()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (exePath is not null)
                Remove(Registry.CurrentUser, exePath);
        }
        catch
        {
        }
    }

    public static void Remove(RegistryKey user, string exePath)
    {
        foreach (var id in FindIds(user, exePath))
            user.DeleteSubKeyTree(ClassesKey + "\\" + id, throwOnMissingSubKey: false);
    }

    /// <summary>"n" → "NotifyIconGeneratedAumid_n", for every numeric node whose ExecutablePath is our exe.</summary>
    private static List<string> FindIds(RegistryKey user, string exePath)
    {
        var ids = new List<string>();
        using var settings = user.OpenSubKey(IconSettingsKey, writable: false);
        if (settings is null)
            return ids;

        foreach (var name in settings.GetSubKeyNames())
        {
            // Only numeric subkey names are icon entries; anything else, or a number beyond ulong,
            // is skipped.
            if (!ulong.TryParse(name, out _))
                continue;

            using var node = settings.OpenSubKey(name, writable: false);
            var path = node?.GetValue("ExecutablePath") as string;
            // Stored paths may start with a known-folder GUID, so they are expanded before
            // comparing with the full exe path.
            if (path is not null && string.Equals(ExpandKnownFolder(path), exePath, StringComparison.OrdinalIgnoreCase))
                ids.Add(GeneratedPrefix + name);
        }

        return ids;
    }

    /// <summary>"{GUID}\rest" → the known folder's path followed by the rest.</summary>
    public static string ExpandKnownFolder(string path)
    {
        var end = path.IndexOf('}');
        // A braced GUID is 38 characters, so '}' sits at index 37 and path[0..38] is parsed. A
        // path without that prefix is returned as is.
        if (!path.StartsWith('{') || end < 0 || !Guid.TryParse(path.AsSpan(0, end + 1), out var id))
            return path;

        // On failure the buffer is still freed (FreeCoTaskMem accepts a null pointer) and the path
        // is returned unchanged.
        if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var buffer) != 0)
        {
            Marshal.FreeCoTaskMem(buffer);
            return path;
        }

        var folder = Marshal.PtrToStringUni(buffer);
        Marshal.FreeCoTaskMem(buffer);
        // The rest keeps its leading backslash, so "{GUID}\App\a.exe" becomes the folder followed
        // by "\App\a.exe".
        return folder + path[(end + 1)..];
    }
}
