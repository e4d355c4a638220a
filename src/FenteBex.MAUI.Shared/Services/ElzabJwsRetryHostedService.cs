using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using MidaDex;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Hosted wrapper that starts the ElzabJwsRetryService background loop and
/// stops it when the host shuts down.
/// </summary>
public sealed class ElzabJwsRetryHostedService : Microsoft.Extensions.Hosting.IHostedService
{
    /// <summary>
    /// Lifetime is delegated: host start and stop calls pass straight through to the wrapped
    /// service with the host's cancellation token.
    /// </summary>
    private ElzabJwsRetryService _retry;
    public ElzabJwsRetryHostedService(ElzabJwsRetryService retry) => _retry = retry;
    public Task StartAsync(CancellationToken ct) => _retry.StartAsync(ct);
    public Task StopAsync(CancellationToken ct) => _retry.StopAsync(ct);
}
    [LogSource("Paragony bez e-paragonu")]
    public sealed class ParagonBezEparagonu
    {
        public ParagonBezEparagonu()
        {
        }
    }
