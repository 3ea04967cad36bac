using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>Values derived automatically for the record, such as the fields decoded from its file name.</summary>
public sealed class AiExtensions
{
    [JsonPropertyName("decoded_filename_fields")]
    public DecodedFilenameFields? DecodedFilenameFields { get; set; }
}
