/*
 * Declares the records for listing and validating API keys, and a hosted background service that
 * hands its whole run to ApiKeyService.RunUsageWriterAsync, passing the host's stopping token.
 */
using Microsoft.Extensions.Hosting;

namespace FenteBex.MAUI.Shared.Services;

public sealed record ApiKeyListItem(
    int Id,
    String Name,
    String KeyPrefix,
    DateTime CreatedAtUtc,
    DateTime? RevokedAtUtc,
    DateTime? LastUsedAtUtc,
    String? LastUsedFrom);

public sealed record ApiKeyIdentity(Int32 Id, String Name);

public sealed record ApiKeyValidation(
    ApiKeyIdentity? Identity,
    String? RejectionReason,
    Boolean HasActiveKeys);

public sealed class ApiKeyUsageWriter : BackgroundService
{
    private ApiKeyService _keys;

    public ApiKeyUsageWriter(ApiKeyService keys)
    {
        _keys = keys;
    }

    /// <summary>
    /// The returned task is the service's lifetime; when it completes, the host treats this
    /// background service as finished.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => _keys.RunUsageWriterAsync(stoppingToken);
}
