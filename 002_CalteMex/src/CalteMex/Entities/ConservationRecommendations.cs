/*
 * Conservation recommendations as nullable dropdown selections plus a free-text note, each bound
 * to a fixed JSON key; note that the storage key is spelled "stockage".
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

public sealed class ConservationRecommendations
{
    [JsonPropertyName("stockage")]
    public DropdownValue2? Stockage { get; set; }

    [JsonPropertyName("temperature")]
    public DropdownValue2? Temperature { get; set; }

    [JsonPropertyName("humidity")]
    public DropdownValue2? Humidity { get; set; }

    [JsonPropertyName("manipulation")]
    public DropdownValue2? Manipulation { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
