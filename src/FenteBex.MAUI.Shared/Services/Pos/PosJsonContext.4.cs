using System.Text.Json.Serialization;
using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for the POS local JSON
/// serialization.
///
/// <para>Covers the locally serialized POS types: <see cref="PosSettings"/>,
/// <see cref="PosParkedCartData"/> and <see cref="PosCatalogSnapshot"/>, together
/// with the types reached through their properties.</para>
///
/// <para>Output is compact, and null values are left out when writing.</para>
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(PosSettings))]
[JsonSerializable(typeof(PosParkedCartData))]
[JsonSerializable(typeof(PosCatalogSnapshot))]
public sealed partial class PosJsonContext : JsonSerializerContext {
}
