using FenteBex.MAUI.Shared.Data;
using System.Text.Json.Serialization;

namespace FenteBex.MAUI.Shared.Services.Pos;

[JsonSourceGenerationOptions(
    WriteIndented = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(PosSettings))]
[JsonSerializable(typeof(PosParkedCartData))]
[JsonSerializable(typeof(PosCatalogSnapshot))]
public sealed partial class PosJsonContext : JsonSerializerContext;
