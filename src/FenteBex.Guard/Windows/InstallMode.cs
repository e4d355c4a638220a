namespace FenteBex.Guard.Windows;

/// <summary>Tryb wybrany w oknie instalacji; zapisywany po nazwie w pliku żądania.</summary>
public enum InstallMode
{
    LocalSystemService,
    GuardLauncher,
    UserService,
}
