using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

/// <summary>
/// Acquisition details (collector, method, legal status, date), used both under provenance and
/// under administration and value. The date is stored as text.
/// </summary>
public sealed class AdministrationDetails
{
    [JsonPropertyName("collector")]
    public DropdownValue2? Collector { get; set; }

    [JsonPropertyName("method")]
    public DropdownValue2? Method { get; set; }

    [JsonPropertyName("legal_status")]
    public DropdownValue2? LegalStatus { get; set; }

    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}
