/*
 * Describes how to move an item: a weight with a separate unit, a fragility level, transport
 * instructions and a note.
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

public class HandlingAndTransport
{
    /// <summary>
    /// Nullable double, so a missing weight stays null rather than becoming zero.
    /// </summary>
    [JsonPropertyName("weight_in_kilo")]
    public double? Weight { get; set; }

    [JsonPropertyName("weight_unit")]
    public DropdownValue2? Unit { get; set; }

    [JsonPropertyName("fragility_level")]
    public DropdownValue2? FragilityLevel { get; set; }

    [JsonPropertyName("handling_instructions_for_transport")]
    public DropdownValue2? HandlingInstructionsForTransport { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
