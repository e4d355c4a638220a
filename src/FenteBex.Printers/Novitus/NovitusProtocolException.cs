/*
 * Turns a Novitus error code into an exception and keeps the raw code for callers.
 */
using System;

namespace FenteBex.Printers.Novitus;

public class NovitusProtocolException : Exception
{
    public string ErrorCode { get; }

    public NovitusProtocolException(string errorCode) : base(Describe(errorCode))
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Codes not found in the lookup table still produce a message, but without the descriptive
    /// text.
    /// </summary>
    private static string Describe(string errorCode) =>
        NovitusErrors.ErrorCodeToMessage.TryGetValue(errorCode, out var text)
            ? $"Błąd numer {errorCode}: {text}"
            : $"Błąd numer {errorCode}";
}
