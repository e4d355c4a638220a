using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Services;

/// <summary>
/// MAUI nie ma hosta generycznego, więc usługi w tle zarejestrowane przez
/// <c>AddHostedService</c> (RegisterCommonServices) uruchamia i zatrzymuje ta klasa:
/// start w kolejności rejestracji, stop w odwrotnej. Błąd jednej usługi jest logowany
/// i nie blokuje pozostałych.
/// </summary>
public sealed class HostedServiceExecutor
{
    private readonly IEnumerable<IHostedService> _services;
    private readonly ILogger<HostedServiceExecutor> _logger;
    private readonly List<IHostedService> _started = new();

    public HostedServiceExecutor(IEnumerable<IHostedService> services, ILogger<HostedServiceExecutor> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        foreach (var service in _services)
        {
            try
            {
                await service.StartAsync(ct);
                lock (_started) _started.Add(service);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Nie udało się uruchomić usługi w tle {Service}", service.GetType().Name);
            }
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        IHostedService[] toStop;
        lock (_started)
        {
            toStop = _started.AsEnumerable().Reverse().ToArray();
            _started.Clear();
        }

        foreach (var service in toStop)
        {
            try
            {
                await service.StopAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Błąd zatrzymania usługi w tle {Service}", service.GetType().Name);
            }
        }
    }
}
