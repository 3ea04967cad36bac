using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

// DEFINITIONS:
// Provenance = where the specimen came from (fossil site)
// AestheticAppeal = is the specimen spectacular and/or nice
// SystematicCollections = is it scientific, systematic

/// <summary>
/// Provenance &amp; Acquisition — "Museum Exhibition Value" subsection.
/// Three dropdown2 fields + one textbox.
/// </summary>
public class MuseumExibitionValue
{
    /// <summary>
    /// The JSON keys are fixed by the attributes, so renaming this class or its properties leaves
    /// saved files readable.
    /// </summary>
    [JsonPropertyName("provenance")]
    public DropdownValue2? Provenance { get; set; }

    [JsonPropertyName("aesthetic_appeal")]
    public DropdownValue2? AestheticAppeal { get; set; }

    [JsonPropertyName("systematic_collections")]
    public DropdownValue2? SystematicCollections { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
