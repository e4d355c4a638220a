/*
 * Turns a Posnet error code into an exception and keeps the raw code in ErrorCode.
 */
namespace FenteBex.Printers.Posnet;

public class PosnetProtocolException : Exception
{
    public string ErrorCode { get; }

    public PosnetProtocolException(string errorCode) : base(Describe(errorCode))
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Codes missing from PosnetErrors.ErrorCodeToMessage produce a message with only the number.
    /// </summary>
    private static string Describe(string errorCode) =>
        PosnetErrors.ErrorCodeToMessage.TryGetValue(errorCode, out var text)
            ? $"Błąd numer {errorCode}: {text}"
            : $"Błąd numer {errorCode}";
}
