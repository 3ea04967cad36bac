/*
 * Title, subtitle, body text and poster reference of an exhibit label, as nullable strings bound
 * to lowercase snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class ExhibitLabel
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("subtitle")]
    public string? Subtitle { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("educational_poster")]
    public string? EducationalPoster { get; set; }
}
