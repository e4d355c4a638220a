using MidaDex;

namespace FenteBex.MAUI.Web.Api;

/// <summary>
/// Logs API usage per key — successful calls and rejected ones. Repeated rejections
/// from one address for the same reason are logged at most once a minute, with the
/// number of rejections that were left out in between.
/// </summary>
[LogSource("API")]
public sealed class ApiUsageLog(ILogger<ApiUsageLog> log, TimeProvider time)
{
    public const string KeyNameItem = "ApiKeyName";

    private const string RejectedItem = "ApiKeyRejected";

    private readonly object _gate = new();

    private readonly Dictionary<(string Ip, string Reason), Rejections> _rejections = new();

    public void Completed(HttpContext context, long started, int statusCode)
    {
        // Rejected sets this marker so a rejected call is not logged a second time as a completed
        // one.
        if (context.Items.ContainsKey(RejectedItem))
        {
            // Rejected requests are handled by Rejected.
            return;
        }

        log.LogInformation(
            "API {KeyName} {Method} {Path} → {StatusCode} w {ElapsedMs} ms z {RemoteIp}",
            context.Items[KeyNameItem] as string ?? "bez klucza",
            context.Request.Method,
            context.Request.Path.Value,
            statusCode,
            time.GetElapsedTime(started).TotalMilliseconds,
            context.Connection.RemoteIpAddress?.ToString() ?? "nieznany");
    }

    public void Rejected(HttpContext context, string reason)
    {
        context.Items[RejectedItem] = true;

        var ip = context.Connection.RemoteIpAddress?.ToString() ?? "nieznany";

        lock (_gate)
        {
            DateTimeOffset now = time.GetUtcNow();

            // Drop entries older than a minute, so the dictionary
            // cannot grow with every scanned address that tries to connect.
            if (_rejections.Count > 1000)
            {
                // Pruning runs only above 1000 entries. A pruned entry's suppressed count is
                // dropped with it and is not reported later.
                foreach (var quiet in _rejections
                    .Where(x => now - x.Value.At >= TimeSpan.FromMinutes(1))
                    .Select(x => x.Key)
                    .ToList())
                {
                    _rejections.Remove(quiet);
                }
            }

            var key = (ip, reason);
            var suppressed = 0;

            if (_rejections.TryGetValue(key, out var rejections))
            {
                // The minute is measured from the last logged rejection, not the last attempt. For
                // example, attempts at 0 s, 30 s and 70 s log at 0 s and at 70 s, and the second
                // entry reports 1 omitted.
                if (now - rejections.At < TimeSpan.FromMinutes(1))
                {
                    _rejections[key] = rejections with { Suppressed = rejections.Suppressed + 1 };
                    return;
                }

                suppressed = rejections.Suppressed;
            }

            // A new entry restarts the minute at now and clears the count, which has already been
            // copied for this warning.
            _rejections[key] = new Rejections(now, 0);

            log.LogWarning(
                "API odrzucone ({Reason}) {Method} {Path} z {RemoteIp} (pominięto {SuppressedCount} podobnych odrzuceń)",
                reason,
                context.Request.Method,
                context.Request.Path.Value,
                ip,
                suppressed);
        }
    }

    private sealed record Rejections(DateTimeOffset At, int Suppressed);
}
