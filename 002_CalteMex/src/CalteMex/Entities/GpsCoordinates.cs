/*
 * A location with coordinates and precision kept as nullable strings, a note, image and thumbnail
 * file references, and a datum.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public class GpsCoordinates
{
    [JsonPropertyName("latitude")]
    public string? Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public string? Longitude { get; set; }

    [JsonPropertyName("precision_m")]
    public string? PrecisionM { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("image")]
    public string? Image { get; set; }

    [JsonPropertyName("thumbnail_file")]
    public string? ThumbnailFile { get; set; }

    /// <summary>
    /// Defaults to "WGS84" when the JSON has no datum key; an explicit null in the JSON still
    /// replaces it.
    /// </summary>
    [JsonPropertyName("datum")]
    public string? Datum { get; set; } = "WGS84";
}
