/*
 * Id and label pair for a dropdown choice; the JSON keys keep the PascalCase property names
 * exactly.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class DropdownValue
{
    [JsonPropertyName("Id")]
    public string Id { get; set; }

    [JsonPropertyName("Label")]
    public string Label { get; set; }
}
