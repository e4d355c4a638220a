using System.Text.Json;
using System.Text.Json.Serialization;
using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Izvor iz kog je učitan katalog.
/// </summary>
public enum PosCatalogSource { Unset, Remote, Disk, Partial }

/// <summary>
/// Snapshot kataloga: artikli, šifre, kategorije, grupe modifikatora i veze artikala sa grupama.
/// </summary>
public sealed class PosCatalogSnapshot
{
    /// <summary>
    /// Each list starts empty, so a new snapshot never has null collections. If the JSON omits a
    /// list, it stays empty; an explicit JSON null would still set it to null.
    /// </summary>
    public List<PosProduct> Products { get; set; } = [];
    public List<PosProductCode> Codes { get; set; } = [];
    public List<PosCategory> Categories { get; set; } = [];
    public List<PosModifierGroup> Groups { get; set; } = [];
    /// <summary>
    /// When written through PosJsonContext, only null values are left out. Empty lists are still
    /// written as [].
    /// </summary>
    public List<PosProductModifierGroup> Links { get; set; } = [];
}

[JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(PosSettings))]
[JsonSerializable(typeof(PosParkedCartData))]
[JsonSerializable(typeof(PosCatalogSnapshot))]
public sealed partial class PosJsonContext : JsonSerializerContext;
