using Microsoft.Extensions.Options;
using Serilog.Core;
using Serilog.Events;

namespace MidaDex.Sinks;

/// <summary>
/// A Serilog <see cref="ILogEventFilter"/> that reads MidaDex levels from the
/// options on every log event, so a level change applies at runtime without a
/// restart. The level for an event's <c>SourceContext</c> is taken from the most
/// specific matching entry in <c>LevelOverrides</c>, then from <c>AppLevel</c>
/// for sources in <c>AppNamespace</c>, and otherwise from <c>DefaultLevel</c>
/// (Information when it cannot be parsed).
/// </summary>
internal sealed class DynamicLevelFilter : ILogEventFilter
{
    private readonly Func<MidaDexOptions> _getOpts;

    public DynamicLevelFilter(IOptionsMonitor<MidaDexOptions> monitor)
        : this(() => monitor.CurrentValue)
    { }

    public DynamicLevelFilter(MidaDexOptions snapshot)
        : this(() => snapshot)
    { }

    private DynamicLevelFilter(Func<MidaDexOptions> getOpts) => _getOpts = getOpts;

    /// <summary>
    /// Options are read for every event, so a changed DefaultLevel, override or AppLevel takes
    /// effect on the next event.
    /// </summary>
    public bool IsEnabled(LogEvent logEvent)
    {
        var opts = _getOpts();
        var defaultLevel = ParseLevel(opts.DefaultLevel, LogEventLevel.Information);
        string? source = null;
        if (logEvent.Properties.TryGetValue("SourceContext", out var value))
            source = value.ToString().Trim('"');
        var level = GetLevelFor(opts, source, defaultLevel);
        // Compares enum ordinals: Verbose is lowest and Fatal highest, so an event passes when it
        // is at or above the resolved level.
        return (int)logEvent.Level >= (int)level;
    }

    private static LogEventLevel GetLevelFor(MidaDexOptions opts, string? source, LogEventLevel defaultLevel)
    {
        if (string.IsNullOrEmpty(source))
            return defaultLevel;

        if (opts.LevelOverrides.Count > 0)
        {
            // Walks from the full name toward shorter prefixes, e.g. "A.B.C", then "A.B", then
            // "A"; the first parsable override wins.
            var prefix = source;
            while (true)
            {
                // An override whose level name does not parse is skipped and the walk continues to
                // the shorter prefix.
                if (opts.LevelOverrides.TryGetValue(prefix, out var name) &&
                    Enum.TryParse<LogEventLevel>(name, true, out var overridden))
                    return overridden;
                var dot = prefix.LastIndexOf('.');
                // A leading dot (index 0) also stops the walk, so an empty prefix is never looked
                // up.
                if (dot <= 0)
                    break;
                prefix = prefix.Substring(0, dot);
            }
        }

        // AppLevel is used only when it parses; otherwise app sources fall through to
        // DefaultLevel.
        if (!string.IsNullOrEmpty(opts.AppNamespace) &&
            Enum.TryParse<LogEventLevel>(opts.AppLevel, true, out var appLevel))
        {
            foreach (var ns in opts.AppNamespace.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Requires a dot after the namespace, so "App" matches "App.Web" but not
                // "AppTools".
                if (source.StartsWith(ns + ".", StringComparison.Ordinal) || source.Equals(ns, StringComparison.Ordinal))
                    return appLevel;
            }
        }

        return defaultLevel;
    }

    private static LogEventLevel ParseLevel(string? s, LogEventLevel fallback) =>
        Enum.TryParse<LogEventLevel>(s, true, out var level) ? level : fallback;
}
