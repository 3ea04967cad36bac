using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

// Definitions:
// MatrixType = surviving rock around the fossil.
//
// Group with Type, Original Lithology, Storage and a note.

public sealed class MatrixSupport
{
    /// <summary>
    /// The C# name Type is serialised under the key "type". All three dropdowns stay null until
    /// chosen.
    /// </summary>
    [JsonPropertyName("type")]
    public DropdownValue2? Type { get; set; }

    [JsonPropertyName("original_lithology")]
    public DropdownValue2? OriginalLithology { get; set; }

    [JsonPropertyName("storage")]
    public DropdownValue2? Storage { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
