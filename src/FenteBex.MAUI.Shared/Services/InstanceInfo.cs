using FenteBex.Guard;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Nazwa instancji programu i nazwy od niej pochodne (folder danych, usługa, autostart) — według
/// tych samych reguł co Guard (<see cref="InstanceNaming"/>): <c>instance.json</c> obok programu,
/// a bez niego nazwa folderu programu.
/// </summary>
public static class InstanceInfo
{
    private static readonly Lazy<string> _name = new(() => Load(AppContext.BaseDirectory));

    /// <summary>Nazwa instancji; pusta — instancja podstawowa.</summary>
    public static string Name => _name.Value;

    public static bool IsNamed => Name.Length > 0;

    public static string Suffix => InstanceNaming.SuffixFor(Name);

    public static string DataDirName => InstanceNaming.DataDirNameFor(Name);

    public static string ServiceName => InstanceNaming.ServiceNameFor(Name);

    public static string ServiceDisplayName => InstanceNaming.DisplayNameFor(Name);

    public static string GuardAutostartValueName => InstanceNaming.GuardAutostartValueNameFor(Name);

    public static string DesktopAutostartValueName => InstanceNaming.DesktopAutostartValueNameFor(Name);

    internal static string Load(string baseDir)
    {
        try
        {
            var sidecar = Path.Combine(baseDir, "instance.json");
            if (File.Exists(sidecar))
            {
                var fromFile = InstanceNaming.ParseInstanceName(File.ReadAllText(sidecar));
                if (fromFile.Length > 0) return fromFile;
            }
        }
        catch { }

        try
        {
            return InstanceNaming.DeriveNameFromAppDirLeaf(new DirectoryInfo(
                baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Name);
        }
        catch { return ""; }
    }
}
