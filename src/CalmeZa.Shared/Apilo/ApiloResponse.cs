using System.Net;
using System.Text.Json;

namespace CalmeZa.Shared.Apilo;

/// <summary>HTTP status + surowe body.</summary>
public sealed class ApiloResponse
{
    public ApiloResponse(HttpStatusCode status, string body)
    {
        Status = status;
        Body = body;
    }

    public HttpStatusCode Status { get; }
    public string Body { get; }

    /// <summary>Numeric HTTP status code (convenience for callers using magic-number checks).</summary>
    public int Code => (int)Status;

    /// <summary>Parse body as JsonElement. Throws ApiloException on parse fail.</summary>
    public JsonElement Json()
    {
        try
        {
            // Clone detaches the element from the document, which is disposed when the block ends;
            // without it the returned element could not be read.
            using var doc = JsonDocument.Parse(Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Only JSON parse failures are wrapped here; a null Body throws ArgumentNullException
            // instead.
            throw new ApiloException("Apilo zwróciło odpowiedź, której program nie potrafi odczytać.");
        }
    }

    /// <summary>Zwraca pole "message" z body jeśli istnieje, w przeciwnym razie null.</summary>
    public string? ApiMessage
    {
        get
        {
            // Parses Body on every read, so repeated reads parse it again.
            try
            {
                using var doc = JsonDocument.Parse(Body);
                // Non-object bodies, a missing key or a non-string "message" all yield null.
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("message", out var msg) &&
                    msg.ValueKind == JsonValueKind.String)
                    return msg.GetString();
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
