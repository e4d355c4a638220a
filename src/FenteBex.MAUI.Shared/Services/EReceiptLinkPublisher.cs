using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using FenteBex.Printers;
using CalmeZa.Shared.Eparagon;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Powód niepowodzenia wydania/ponowienia linku.</summary>
public enum EReceiptLinkFailure
{
    MultipleEndpoints,
    MultipleApiServers,
    DisabledApiServer,
    /// <summary>
    /// Network failures are kept apart from server rejections so that callers can tell them apart
    /// from a refused request.
    /// </summary>
    NoApiServer,
    NoAccessToken,
    Unauthorized,
    SourceUnapproved,
    RegisterLimitExceeded,
    ProfileDisabled,
    Network,
    NoUrlReturned,
    Unexpected,
    PermitRejected,
    PermitUnavailable,
    UploadFailed,
}

/// <summary>Błąd nadawania linku z klasyfikacją — przyczyna i (dla błędów HTTP) status z odpowiedzi serwera.</summary>
public sealed class EReceiptLinkException(
    EReceiptLinkFailure failure,
    string message,
    int? httpStatus = null,
    string? errorCode = null)
    : Exception(message)
{
    public EReceiptLinkFailure Failure { get; } = failure;
    /// <summary>
    /// This is null for failures that happen before any HTTP response is received, such as missing
    /// configuration or network errors.
    /// </summary>
    public int? HttpStatus { get; } = httpStatus;
    /// <summary>Kod błędu z odpowiedzi serwera, o ile został podany.</summary>
    public string? ErrorCode { get; } = errorCode;
}

/// <summary>Wynik nadania/uzgodnienia linku — URL, nagłówki i opcjonalny termin ważności.</summary>
public sealed record EReceiptLinkPermit(
    string Url,
    IReadOnlyDictionary<string, string> Headers,
    DateTimeOffset? ExpiresAt);
