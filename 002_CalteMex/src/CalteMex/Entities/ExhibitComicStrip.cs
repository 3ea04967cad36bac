/*
 * Description and extracted file path of an exhibit item; only the path has an explicit snake_case
 * JSON key.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class ExhibitComicStrip
{
    public string? Description { get; set; }

    [JsonPropertyName("extracted_file")]
    public string? ExtractedFile { get; set; }
}
