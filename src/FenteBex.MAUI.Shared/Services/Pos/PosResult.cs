namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Repo operation result: ok or error message.</summary>
public sealed record PosResult<T>(T? Value, string? Error) where T : class
{
    /// <summary>
    /// Success is decided by Value alone, so Success(x) is always Ok and Fail always not; Error is
    /// ignored here.
    /// </summary>
    public bool Ok => Value is not null;
    public static PosResult<T> Fail(string error) => new(null, error);
    public static PosResult<T> Success(T value) => new(value, null);
}
