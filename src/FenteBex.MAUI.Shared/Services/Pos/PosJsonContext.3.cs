using System.Text.Json;
using System.Text.Json.Serialization;
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos
{
    // Ovdje se čuvaju svi točno definirani JSON Serializacijski Kontekst-i specifični za POS
    [JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(PosSettings))]
    [JsonSerializable(typeof(PosParkedCartData))]
    [JsonSerializable(typeof(PosCatalogSnapshot))]
    public sealed partial class PosJsonContext : JsonSerializerContext { }

}
