/*
 * Seven stratigraphic fields each hold a DropdownValue2 and sit beside a free-text note, all under
 * snake_case JSON names. There is no logic, and any field missing from the JSON stays null.
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

/// <summary>Stratigraphic classification for a specimen's find.</summary>
public sealed class Lithostratigraphic
{
    [JsonPropertyName("locality")]
    public DropdownValue2 Locality { get; set; }

    [JsonPropertyName("region")]
    public DropdownValue2 Region { get; set; }

    [JsonPropertyName("formation")]
    public DropdownValue2 Formation { get; set; }

    [JsonPropertyName("member")]
    public DropdownValue2 Member { get; set; }

    [JsonPropertyName("bed")]
    public DropdownValue2 Bed { get; set; }

    [JsonPropertyName("group")]
    public DropdownValue2 Group { get; set; }

    [JsonPropertyName("depositional_environment")]
    public DropdownValue2 DepositionalEnvironment { get; set; }

    [JsonPropertyName("note")]
    public string Note { get; set; }
}
