namespace FenteBex.Guard.Services;

/// <summary>Jak zainstalowana jest aplikacja; w <c>--apply-update</c> przekazywany jako liczba.</summary>
public enum InstallType
{
    None = 0,
    WindowsService = 1,
    GuardLaunched = 2,
}
