/*
 * Lenient System.Text.Json converters for loosely typed API payloads: booleans, decimals and ints
 * that may arrive as strings or numbers, strings that may arrive as numbers or booleans, an extra
 * field holding either text or a file object, and a key-to-list map. The converters share no
 * state; CustomExtraFieldConverter reaches another converter only through the options passed in.
 * The decimal and int converters return zero on unparsable input, while the others throw.
 */
using System;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalmeZa.Shared.Baselinker.Models;

namespace CalmeZa.Shared.Converters
{
    public class BoolJsonConverter : JsonConverter<bool>
    {
        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        {
            writer.WriteBooleanValue(value);
        }

        /// <summary>
        /// Strings go first through bool.TryParse, which ignores case and surrounding whitespace,
        /// so " TRUE " gives true; only after that are the exact texts "0" and "1" mapped, so "yes"
        /// throws. Numbers give false for zero and true otherwise, e.g. 2 or -0.5. Other token
        /// types throw JsonException.
        /// </summary>
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.True:
                    return true;
                case JsonTokenType.False:
                    return false;
                case JsonTokenType.String:
                    if (bool.TryParse(reader.GetString(), out bool result))
                        return result;
                    else
                        switch (reader.GetString())
                        {
                            case "0":
                                return false;
                            case "1":
                                return true;
                            default:
                                throw new JsonException(
                                    $"Can't convert '{(reader.GetString())}' to boolean");
                        }
                case JsonTokenType.Number:
                    if (reader.TryGetInt64(out long lx))
                        return Convert.ToBoolean(lx);
                    else if (reader.TryGetDouble(out double dx))
                        return Convert.ToBoolean(dx);
                    return false;
                default:
                    throw new JsonException();
            }
        }
    }

    public sealed class ForgivingStringConverter : JsonConverter<string>
    {
        /// <summary>
        /// Numbers keep their exact source text, so 12.50 stays "12.50" instead of being
        /// reformatted, and true and false become text. For any other token, GetString returns
        /// string values unchanged and throws for objects or arrays.
        /// </summary>
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.False: return "false";
                case JsonTokenType.True: return "true";
                // A token split across buffer segments exposes its bytes through ValueSequence;
                // otherwise they are all in ValueSpan.
                case JsonTokenType.Number: return Encoding.UTF8.GetString(reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan);
                default: return reader.GetString();
            }
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }

    public class DecimalJsonConverter : JsonConverter<decimal>
    {
        /// <summary>
        /// Strings parse with invariant culture and NumberStyles.Number, so the dot is the decimal
        /// separator and commas are group separators: "1,234.50" gives 1234.50. Unparsable strings
        /// and non-numeric tokens such as booleans give 0. GetDecimal throws FormatException for a
        /// number beyond the decimal range.
        /// </summary>
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    if (decimal.TryParse(reader.GetString(),
                            System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out decimal result))
                        return result;
                    return 0M;
                case JsonTokenType.Number:
                    return reader.GetDecimal();
                default:
                    return 0M;
            }
        }

        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }

    public class IntegerJsonConverter : JsonConverter<int>
    {
        /// <summary>
        /// Same scheme as the decimal converter. NumberStyles.Number admits a decimal point, so
        /// "12.0" gives 12, but "12.5" fails and gives 0. GetInt32 throws FormatException for
        /// fractional or out-of-range number tokens.
        /// </summary>
        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    if (int.TryParse(reader.GetString(),
                            System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out int result))
                        return result;
                    return 0;
                case JsonTokenType.Number:
                    return reader.GetInt32();
                default:
                    return 0;
            }
        }

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }

    public class CustomExtraFieldConverter : JsonConverter<CustomExtraField>
    {
        /// <summary>
        /// Fills either String or File of a new instance: strings as read, numbers as their source
        /// text, and objects as FileExtraField. Arrays, booleans and other tokens throw
        /// JsonException.
        /// </summary>
        public override CustomExtraField Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var result = new CustomExtraField();

            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    result.String = reader.GetString();
                    break;

                case JsonTokenType.Number:
                    result.String = Encoding.UTF8.GetString(reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan);
                    break;

                case JsonTokenType.StartObject:
                    // Whatever converter the options hold for FileExtraField, custom or default,
                    // decides how the object maps; it must consume up to the matching EndObject,
                    // as this converter's Read requires.
                    var fileConverter = (JsonConverter<FileExtraField>)options.GetConverter(typeof(FileExtraField));
                    if (fileConverter != null)
                    {
                        result.File = fileConverter.Read(ref reader, typeof(FileExtraField), options);
                    }
                    else
                    {
                        // Without that converter, the object is kept as raw JSON text in String;
                        // ParseValue also moves the reader past the object.
                        using (var jsonDoc = JsonDocument.ParseValue(ref reader))
                        {
                            result.String = jsonDoc.RootElement.GetRawText();
                        }
                    }
                    break;

                default:
                    throw new JsonException("Can't convert to CustomExtraField");
            }

            return result;
        }

        public override void Write(Utf8JsonWriter writer, CustomExtraField value, JsonSerializerOptions options)
        {
            // A string wins over a file; with neither set the string is written as is ("" or
            // null).
            if (!string.IsNullOrEmpty(value.String))
            {
                writer.WriteStringValue(value.String);
            }
            else if (value.File != null)
            {
                // Write the file object manually
                writer.WriteStartObject();
                // Only title and url are written; a null Title or Url comes out as JSON null.
                writer.WriteString("title", value.File.Title);
                writer.WriteString("url", value.File.Url);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteStringValue(value.String);
            }
        }
    }

    public class DictionaryListConverter : JsonConverter<Dictionary<string, List<string>>>
{
    /// <summary>
    /// Builds a case-insensitive map and appends every occurrence of a key, so
    /// {"a":"1","A":2,"b":null} gives a → ["1","2"] under the first spelling seen, with no entry
    /// for b. Numbers pass through GetDouble and ToString in the current culture, so 1.5 may become
    /// "1,5". Nested objects or arrays throw JsonException.
    /// </summary>
    public override Dictionary<string, List<string>> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var dictionary = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            // Handle normal dictionary format: { "key": "value" }
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                    return dictionary;

                if (reader.TokenType != JsonTokenType.PropertyName)
                    throw new JsonException();

                var key = reader.GetString();
                reader.Read();
                
                string? value = reader.TokenType switch
                {
                    JsonTokenType.String => reader.GetString(),
                    JsonTokenType.Number => reader.GetDouble().ToString(), // Convert number to string
                    JsonTokenType.True => "true",
                    JsonTokenType.False => "false",
                    JsonTokenType.Null => null, // Handle null values
                    _ => throw new JsonException("Unsupported value type")
                };

                // Null values are dropped without creating the key, so a key seen only with null
                // is absent rather than mapped to an empty list.
                if (key != null && value != null)
                {
                    if (!dictionary.ContainsKey(key))
                        dictionary[key] = new List<string>();

                    dictionary[key].Add(value);
                }
            }
        }
        else if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Handle empty array [] or unexpected array format
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                    break;
                
                // Skip any array elements (for compatibility)
            }
            
            // Return empty dictionary for array format
            return dictionary;
        }

        return dictionary;
    }

    /// <summary>
    /// Writes each list item as its own property under the same key, so a → ["1","2"] becomes
    /// {"a":"1","a":"2"}, which Read folds back into one list. A key with an empty list writes
    /// nothing.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Dictionary<string, List<string>> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        
        foreach (var kvp in value)
        {
            foreach (var item in kvp.Value) // Loop through list values
            {
                writer.WriteString(kvp.Key, item); // Write key-value pairs
            }
        }

        writer.WriteEndObject();
    }
}

}
