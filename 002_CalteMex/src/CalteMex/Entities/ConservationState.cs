/*
 * Describes an item's state through five nullable dropdown assessments and a note, each bound to a
 * fixed snake_case JSON key so renaming a property does not change stored files.
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

public sealed class ConservationState
{
    [JsonPropertyName("general_state")]
    public DropdownValue2? GeneralState { get; set; }

    [JsonPropertyName("integrity")]
    public DropdownValue2? Integrity { get; set; }

    [JsonPropertyName("alterations")]
    public DropdownValue2? Alterations { get; set; }

    [JsonPropertyName("stability")]
    public DropdownValue2? Stability { get; set; }

    [JsonPropertyName("scientific_readability")]
    public DropdownValue2? ScientificReadability { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
