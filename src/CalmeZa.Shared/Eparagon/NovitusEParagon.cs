using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Eparagon.EParagonResponses
{
    // Odpowiedź drukarki Novitus z e-paragonem: tablica "eparagon" z tokenem JWS i identyfikatorami transakcji.
    public class NovitusEParagon
    {
        [JsonPropertyName("eparagon")]
        public List<NovitusEParagonItem> Eparagon { get; set; } = new();
    }

    public class NovitusEParagonItem
    {
        public string? JWS { get; set; }
        public List<string>? IdTransakcji { get; set; }
    }
}
