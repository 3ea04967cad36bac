/*
 * Records the lithology read from a label: a dropdown lithology choice, free-text description and
 * interpretation, and a dropdown certainty rating.
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

// ObservedLithology = lithology written on the label

public class ObservedLithology
{
    [JsonPropertyName("lithology")]
    public DropdownValue2? Lithology { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("interpretation")]
    public string? Interpretation { get; set; }

    [JsonPropertyName("certainty")]
    public DropdownValue2? Certainty { get; set; }
}
