namespace FenteBex.Printers.Elzab;

/// <summary>
/// Wyjątek protokołu Elzab: kod błędu (np. "475")
/// + opcjonalny szczegół z odpowiedzi (ERROR_INFO/PLUGIN_INFO).
/// Opis kodu jest w <see cref="ElzabErrors.ErrorCodeToMessage"/>.
/// </summary>
public class ElzabProtocolException : Exception
{
    public string ErrorCode { get; }

    /// <summary>ERROR_INFO / PLUGIN_INFO z odpowiedzi.</summary>
    public string? ErrorInfo { get; }

    /// <summary>
    /// The exception message is the bare error code; a readable text comes from looking ErrorCode
    /// up in ElzabErrors.ErrorCodeToMessage.
    /// </summary>
    public ElzabProtocolException(string errorCode, string? errorInfo = null)
        : base(errorCode)
    {
        ErrorCode = errorCode;
        // An empty detail string is stored as null, so callers only need to test ErrorInfo for
        // null.
        ErrorInfo = string.IsNullOrEmpty(errorInfo) ? null : errorInfo;
    }
}
