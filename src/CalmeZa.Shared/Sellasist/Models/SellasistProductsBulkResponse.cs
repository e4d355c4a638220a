/*
 * Turns the JSON body of a batch product write into one result per line, with that line's
 * warnings, and tolerates malformed input: blank or invalid JSON, a non-object root or a missing
 * lines array all give an empty response. The string overload parses the text and hands the root
 * element to the element overload, which walks the lines and their warnings and skips any entry
 * that is not an object. ReadLong and ReadString are shared readers: ReadLong accepts numbers
 * written either as JSON numbers or as numeric strings, and ReadString returns non-string values
 * as their raw JSON text.
 */
using System.Globalization;
using System.Text.Json;

namespace CalmeZa.Shared.Sellasist.Models;

/// <summary>
/// Result of a batch write of products.
///
/// The API returns a wrapper <c>{"status":"...","lines":[...]}</c>; the result
/// of the individual lines is in <c>lines</c>.
///
/// Each line may carry warnings (see <see cref="SellasistProductsBulkWarning"/>);
/// with `status == "error"`, `message` is filled in.
/// </summary>
public sealed class SellasistProductsBulkResponse
{
    /// <summary>Overall status of the response.</summary>
    public string? Status { get; set; }
    public List<SellasistProductsBulkLine> Lines { get; set; } = new();

    /// <summary>
    /// Builds the response from already deserialized JSON.
    /// </summary>
    public static SellasistProductsBulkResponse Parse(JsonElement root)
    {
        var result = new SellasistProductsBulkResponse();

        // A non-object root, such as an array or a bare string, gives a result with a null Status
        // and no lines.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        result.Status = ReadString(root, "status");

        // Status has already been read, so it is kept even when lines is missing or not an array.
        if (!root.TryGetProperty("lines", out var linesElement) ||
            linesElement.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var item in linesElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var line = new SellasistProductsBulkLine
            {
                // `0` = missing or unparsable `line`.
                Line = (int)(ReadLong(item, "line") ?? 0),
                ProductId = ReadLong(item, "product_id"),
                VariantId = ReadLong(item, "variant_id"),
                Status = ReadString(item, "status"),
                Message = ReadString(item, "message")
            };

            if (item.TryGetProperty("warnings", out var warningsElement) &&
                warningsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var w in warningsElement.EnumerateArray())
                {
                    if (w.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // A field_id that is not a number in the int range stays null.
                    var fieldIdLong = ReadLong(w, "field_id");
                    // Example: a field_id of "17" reads as 17 through the string branch, while
                    // 3000000000 fits in a long but fails this range pattern and becomes null; a
                    // missing value is null and also fails the pattern.
                    int? fieldId = fieldIdLong is >= int.MinValue and <= int.MaxValue
                        ? (int?)fieldIdLong.Value
                        : null;

                    line.Warnings.Add(new SellasistProductsBulkWarning
                    {
                        FieldId = fieldId,
                        PricesFieldId = ReadString(w, "pricesfield_id"),
                        Message = ReadString(w, "message")
                    });
                }
            }

            result.Lines.Add(line);
        }

        return result;
    }

    public static SellasistProductsBulkResponse Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new SellasistProductsBulkResponse();
        }

        try
        {
            // The document is disposed on return, which is fine because every value is copied out
            // into strings and numbers before then.
            using var doc = JsonDocument.Parse(json);
            return Parse(doc.RootElement);
        }
        catch (JsonException)
        {
            return new SellasistProductsBulkResponse();
        }
    }

    private static long? ReadLong(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var e))
        {
            return null;
        }

        switch (e.ValueKind)
        {
            case JsonValueKind.Number:
                // TryGetInt64 fails for fractional or oversized numbers such as 1.5 or 1e30, so
                // those read as null.
                return e.TryGetInt64(out var n) ? n : null;
            case JsonValueKind.String:
                // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -5 "
                // parses to -5 regardless of the current culture.
                return long.TryParse(e.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : null;
            default:
                return null;
        }
    }

    private static string? ReadString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var e))
        {
            return null;
        }

        // Example: a numeric status 1 becomes the text "1" and an object becomes its JSON text,
        // while an explicit null gives null.
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => e.GetRawText()
        };
    }
}

public sealed class SellasistProductsBulkLine
{
    public int Line { get; set; }
    public long? ProductId { get; set; }
    public long? VariantId { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }

    /// <summary>
    /// The comparison ignores case, so "ERROR" also counts as an error; a null Status never does.
    /// </summary>
    public bool IsError => string.Equals(Status, "error", StringComparison.OrdinalIgnoreCase);

    public List<SellasistProductsBulkWarning> Warnings { get; set; } = new();
}

public sealed class SellasistProductsBulkWarning
{
    /// <summary>
    /// Numeric field ID; null if `field_id` is not a number in the int range.
    /// </summary>
    public int? FieldId { get; set; }

    public string? PricesFieldId { get; set; }
    public string? Message { get; set; }
}
