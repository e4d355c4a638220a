/*
 * Builds the order-management gateway that fits the given settings, or returns null; every gateway
 * shares the injected rate limiter.
 */
using FenteBex.Printers;
using MidaDex;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>Standardowa fabryka bramek; rate limiter dostaje aktualne limity z ustawień.</summary>
public sealed class PosOmsGatewayFactory : IPosOmsGatewayFactory
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly PosOmsRateLimiter _limiter;
    private readonly TimeProvider _time;
    private readonly ILoggerFactory _logs;

    public PosOmsGatewayFactory(
        IHttpClientFactory httpFactory, PosOmsRateLimiter limiter, TimeProvider time, ILoggerFactory logs)
    { _httpFactory = httpFactory; _limiter = limiter; _time = time; _logs = logs; }

    public IPosOmsGateway? Create(FiscalUserSettings settings)
    {
        PosOmsKind? kind = PosOmsKinds.FromSettings(settings);
        // This runs before the kind check, so the limiter is updated even when no gateway is
        // returned.
        _limiter.Configure(settings);
        // Budget left after the receipt reserve, floored at zero: a limit of 100 with a reserve of
        // 20 gives 80, while 10 with 20 gives 0.
        int perMinute = Math.Max(0, settings.ApiLimitPerMinute - settings.ApiReceiptReservePerMinute);
        // Sellasist needs a non-blank base URL or falls through to null; BaseLinker is built
        // without that check.
        return kind switch
        {
            PosOmsKind.Sellasist when !string.IsNullOrWhiteSpace(settings.ApiBaseUrl) =>
                new SellasistPosOmsGateway(settings.ApiBaseUrl, settings.TokenAPI, _httpFactory, _limiter, _time, _logs.CreateLogger<SellasistPosOmsGateway>(), perMinute),
            PosOmsKind.BaseLinker =>
                new BaseLinkerPosOmsGateway(settings.ApiBaseUrl, settings.TokenAPI, _httpFactory, _limiter, _time, _logs.CreateLogger<BaseLinkerPosOmsGateway>(), perMinute),
            _ => null,
        };
    }
}
