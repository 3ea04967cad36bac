/*
 * A marker drawn on an image: a shape type, two corner points and a colour, stored under fixed
 * JSON names.
 */
using System;
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class ImageMarkerAnnotation
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "circle";

    [JsonPropertyName("x1")]
    public double X1 { get; set; }

    [JsonPropertyName("y1")]
    public double Y1 { get; set; }

    [JsonPropertyName("x2")]
    public double X2 { get; set; }

    [JsonPropertyName("y2")]
    public double Y2 { get; set; }

    [JsonPropertyName("color")]
    public string Color { get; set; } = "#FF0000";

    /// <summary>
    /// Copies all six properties into a new instance. They are numbers and strings, so changing the
    /// copy never changes the original.
    /// </summary>
    public ImageMarkerAnnotation Clone()
    {
        return new ImageMarkerAnnotation
        {
            Type = Type,
            X1 = X1,
            Y1 = Y1,
            X2 = X2,
            Y2 = Y2,
            Color = Color
        };
    }
}
