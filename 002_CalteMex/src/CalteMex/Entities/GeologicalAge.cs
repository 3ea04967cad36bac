/*
 * Geological age as nullable dropdown selections from eon down to stage, a whole-number minimum
 * and maximum age, a regional stage and a certainty rating.
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

public sealed class GeologicalAge
{
    [JsonPropertyName("eon")]
    public DropdownValue2? Eon { get; set; }

    [JsonPropertyName("era")]
    public DropdownValue2? Era { get; set; }

    [JsonPropertyName("period")]
    public DropdownValue2? Period { get; set; }

    [JsonPropertyName("epoch")]
    public DropdownValue2? Epoch { get; set; }

    /// <summary>
    /// The property is AgeStage, but the JSON key stays "stage".
    /// </summary>
    [JsonPropertyName("stage")]
    public DropdownValue2? AgeStage { get; set; }

    /// <summary>
    /// Both bounds are independent nullable integers; either may be missing, and nothing here ties
    /// one to the other.
    /// </summary>
    [JsonPropertyName("age_minimum")]
    public int? AgeMinimum { get; set; }

    [JsonPropertyName("age_maximum")]
    public int? AgeMaximum { get; set; }

    [JsonPropertyName("regional_stage")]
    public DropdownValue2? RegionalStage { get; set; }

    [JsonPropertyName("stratigraphic_age_certainty")]
    public DropdownValue2? StratigraphicAgeCertainty { get; set; }
}
