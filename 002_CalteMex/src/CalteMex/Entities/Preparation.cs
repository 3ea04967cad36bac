/*
 * JSON-serialized preparation record: the preparator, qualification and method as dropdown
 * selections, a time log and a note.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>Preparation section.</summary>
public class Preparation
{
    [JsonPropertyName("preparator_name")]
    public WinFormsMdiPrototype.DropdownValue2? PreparatorName { get; set; }

    [JsonPropertyName("qualification")]
    public WinFormsMdiPrototype.DropdownValue2? Qualification { get; set; }

    [JsonPropertyName("preparation_method")]
    public WinFormsMdiPrototype.DropdownValue2? PreparationMethod { get; set; }

    /// <summary>
    /// A nullable whole number, so fractional amounts cannot be stored, and null means no value has
    /// been entered.
    /// </summary>
    [JsonPropertyName("time_log")]
    public int? TimeLog { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
