namespace FenteBex.Guard.Services;

/// <summary>Wynik aktualizacji aplikacji (liczniki: pliki podmienione / pominięte).</summary>
public sealed class UpdateApplyResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public int FilesReplaced { get; init; }
    public int FilesSkipped { get; init; }

    /// <summary>
    /// Both factories take the counters, so a failure still reports how many files were replaced or
    /// skipped before it stopped.
    /// </summary>
    public static UpdateApplyResult Success(string msg, int filesReplaced, int filesSkipped) =>
        new() { Ok = true, Message = msg, FilesReplaced = filesReplaced, FilesSkipped = filesSkipped };

    public static UpdateApplyResult Failure(string msg, int filesReplaced, int filesSkipped) =>
        new() { Ok = false, Message = msg, FilesReplaced = filesReplaced, FilesSkipped = filesSkipped };
}
