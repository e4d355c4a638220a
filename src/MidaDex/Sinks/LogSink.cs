/*
 * DbLogSink turns each Serilog event into a Data.LogEntry row and puts it, with an optional
 * message template, on the static LogQueue.Pending queue. Emit only builds the row and enqueues
 * it; other code drains the queue and stores the rows. Event properties are flattened to strings,
 * and the resolved LogSource is added to them.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using Serilog.Core;
using Serilog.Events;

namespace MidaDex.Sinks;

/// <summary>
/// One queued row + its message template.
/// </summary>
internal readonly record struct QueuedLog(
    Data.LogEntry Entry,
    string? Template);

/// <summary>
/// Buffer between the Serilog sink and the code that stores the queued rows.
/// </summary>
internal static class LogQueue
{
    /// <summary>
    /// ConcurrentQueue lets Emit run on many logging threads at once without a lock.
    /// </summary>
    public static readonly ConcurrentQueue<QueuedLog> Pending = new();

    public static void Enqueue(QueuedLog e) => Pending.Enqueue(e);
}


// ──────────────────────────────────────────────────────────────────────────────
//  SERILOG SINK → BUFFER
// ──────────────────────────────────────────────────────────────────────────────

internal sealed class DbLogSink(string appName, bool storeMessageTemplates = false) : ILogEventSink
{
    private readonly string _appName = appName;
    private readonly bool _storeTemplates = storeMessageTemplates;

    public void Emit(LogEvent logEvent)
    {
        LogQueue.Enqueue(new QueuedLog(
            CreateEntry(logEvent, _appName, _storeTemplates, out var template),
            template));
    }

    /// <summary>
    /// Builds the database row and its message template for one log event.
    /// </summary>
    internal static Data.LogEntry CreateEntry(LogEvent logEvent, string appName, bool storeTemplates,
        out string? template)
    {
        // Properties jako prosty Dictionary<string,string>
        var props = new Dictionary<string, string>(logEvent.Properties.Count);
        string? sourceContext = null;
        foreach (var prop in logEvent.Properties)
        {
            // A scalar string value renders in double quotes, so Trim turns "Api" into Api before
            // it is stored.
            var val = prop.Value.ToString().Trim('"');
            props[prop.Key] = val;
            if (prop.Key == "SourceContext")
                sourceContext = val;
        }

        // LogSource is written after the loop, so it replaces any event property of the same name.
        var logSource = LogSourceRegistry.Resolve(sourceContext);
        if (logSource != null)
            props["LogSource"] = logSource;

        var message = logEvent.RenderMessage();

        // Stays null unless storeTemplates is set, so the QueuedLog then carries no template.
        template = null;
        string? propsJson;
        // An event with no properties gets a null Properties column rather than an empty JSON
        // object.
        if (storeTemplates)
        {
            template = Data.MessageTemplateText.TryBuild(logEvent, props, message);

            // Stored as readable JSON (non-ASCII characters are not escaped).
            propsJson = props.Count == 0 ? null : JsonSerializer.Serialize(props, ReadableJson);
        }
        else
        {
            propsJson = props.Count == 0 ? null : JsonSerializer.Serialize(props);
        }

        // The timestamp is stored in UTC, and the level as its enum name, such as Warning.
        return new Data.LogEntry
        {
            Timestamp = logEvent.Timestamp.UtcDateTime,
            Level = logEvent.Level.ToString(),
            Message = message,
            Exception = logEvent.Exception?.ToString(),
            SourceContext = sourceContext,
            LogSource = logSource,
            Properties = propsJson,
            App = appName
        };
    }

    /// <summary>
    /// One shared options instance is reused for every event.
    /// </summary>
    private static readonly JsonSerializerOptions ReadableJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
