using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

/// <summary>
/// Provenance &amp; Acquisition / Acquisition details: who collected the specimen, how, under
/// which legal status and when. Edited by the Administration control; field sessions write the
/// same keys.
/// </summary>
public class AdministrationDetails
{
    [JsonPropertyName("collector")]
    public DropdownValue2? Collector { get; set; }

    [JsonPropertyName("method")]
    public DropdownValue2? Method { get; set; }

    [JsonPropertyName("legal_status")]
    public DropdownValue2? LegalStatus { get; set; }

    /// <summary>Acquisition date as stored text, for example 2024-03-07.</summary>
    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}
