using System.Text.Json.Serialization;

namespace FenteBex.MAUI.Shared.Services.Pos
{
    /// <summary>
    /// Source-generated JSON serializer context for the POS services.
    /// Covers persisted state: settings, parked cart, catalog snapshot.
    /// </summary>
    [JsonSourceGenerationOptions(
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(PosSettings))]
    [JsonSerializable(typeof(PosParkedCartData))]
    [JsonSerializable(typeof(PosCatalogSnapshot))]
    public sealed partial class PosJsonContext : JsonSerializerContext { }
}
