using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Serilog.Events;
using Serilog.Parsing;

namespace MidaDex.Data;

/// <summary>
/// Message template stored once in MessageTemplates; a row keeps only its properties and the
/// message is rendered back from both. A template is used only when rendering it gives exactly
/// the original message.
/// </summary>
public static class MessageTemplateText
{
    /// <summary>
    /// Template text with <c>{Name}</c> holes filled from the stored (quote-trimmed) property
    /// strings, or null when the message cannot be rebuilt from them.
    /// </summary>
    public static string? TryBuild(LogEvent logEvent, Dictionary<string, string> props, string rendered)
    {
        var sb = new StringBuilder();
        foreach (var token in logEvent.MessageTemplate.Tokens)
        {
            if (token is TextToken text)
            {
                sb.Append(Escape(text.Text));
                continue;
            }
            if (token is not PropertyToken pt) return null;
            using var w = new StringWriter();
            pt.Render(logEvent.Properties, w);
            var piece = w.ToString();
            if (!logEvent.Properties.ContainsKey(pt.PropertyName))
                sb.Append(Escape(piece));
            else if (props.TryGetValue(pt.PropertyName, out var v) && piece == v)
                sb.Append('{').Append(pt.PropertyName).Append('}');
            else if (v is not null && piece == "\"" + v + "\"")
                sb.Append("\"{").Append(pt.PropertyName).Append("}\"");
            else
                return null;
        }
        var template = sb.ToString();
        return Render(template, props) == rendered ? template : null;
    }

    public static string Render(string template, string? propsJson)
    {
        Dictionary<string, string>? props = null;
        if (!string.IsNullOrEmpty(propsJson))
        {
            try { props = JsonSerializer.Deserialize<Dictionary<string, string>>(propsJson); }
            catch (JsonException) { }
        }
        return Render(template, props ?? new Dictionary<string, string>());
    }

    public static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string Render(string template, IReadOnlyDictionary<string, string> props)
    {
        var sb = new StringBuilder(template.Length);
        for (var i = 0; i < template.Length; i++)
        {
            var c = template[i];
            if ((c == '{' || c == '}') && i + 1 < template.Length && template[i + 1] == c)
            {
                sb.Append(c);
                i++;
                continue;
            }
            if (c == '{')
            {
                var end = template.IndexOf('}', i + 1);
                if (end > i && props.TryGetValue(template[(i + 1)..end], out var value))
                {
                    sb.Append(value);
                    i = end;
                    continue;
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static string Escape(string text) => text.Replace("{", "{{").Replace("}", "}}");
}
