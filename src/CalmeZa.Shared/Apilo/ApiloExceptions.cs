/*
 * Defines the Apilo error types, which all derive from ApiloException so callers can catch either
 * the base or one case. A permission refusal exposes its numeric status, a reconnect-required
 * error carries a message from the caller, and a transport error has a fixed message.
 */
namespace CalmeZa.Shared.Apilo;

/// <summary>
/// Bazowy wyjątek błędów wywołań Apilo API.
///
/// Hierarchia:
///   ApiloException
///     ├─ ApiloPermissionException
///     ├─ ApiloReconnectRequiredException
///     └─ ApiloTransportException
/// </summary>
public class ApiloException : Exception
{
    public ApiloException(string message) : base(message) { }
}

public sealed class ApiloPermissionException : ApiloException
{
    public ApiloPermissionException(int statusCode)
        : base($"Apilo odmówiło dostępu (kod {statusCode}).")
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

public sealed class ApiloReconnectRequiredException : ApiloException
{
    public ApiloReconnectRequiredException(string message) : base(message) { }
}

public sealed class ApiloTransportException : ApiloException
{
    public ApiloTransportException() : base("Brak połączenia z Apilo.") { }
}
