/*
 * Reads and writes DateTime as JSON strings through DateTime.Parse and ToString, both in the
 * current culture; a null or unparsable string makes Read throw FormatException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Converters;

public class DateTimeConverterUsingDateTimeParse : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return DateTime.Parse(reader.GetString() ?? string.Empty);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
