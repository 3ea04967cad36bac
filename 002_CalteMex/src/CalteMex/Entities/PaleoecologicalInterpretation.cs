/*
 * Free-text paleoecological interpretation, with a hypothesis, certainty and note.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class PaleoecologicalInterpretation
{
    [JsonPropertyName("interpretation")]
    public string? Interpretation { get; set; }

    /// <summary>
    /// These three have no JsonPropertyName, so the serializer's naming policy decides their JSON
    /// names.
    /// </summary>
    public string? Hypothesis { get; set; }
    public string? Certainty { get; set; }
    public string? Note { get; set; }
}
