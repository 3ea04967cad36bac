using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>The annotations drawn over one image: its markers.</summary>
public sealed class AnnotationSettings
{
    [JsonPropertyName("markers")]
    public List<ImageMarkerAnnotation> Markers { get; set; } = new();
}
