/*
 * One image held in an image slot: its stored file paths, format, pixel size, default flag and
 * display settings. The JSON attributes fix the field names used for reading and writing.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class ImageAsset
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("format")]
    public string? Format { get; set; }

    [JsonPropertyName("mime_type")]
    public string? MimeType { get; set; }

    [JsonPropertyName("width_px")]
    public int? WidthPx { get; set; }

    [JsonPropertyName("height_px")]
    public int? HeightPx { get; set; }

    [JsonPropertyName("extracted_file")]
    public string? ExtractedFile { get; set; }

    [JsonPropertyName("thumbnail_file")]
    public string? ThumbnailFile { get; set; }

    /// <summary>
    /// ImageAssetCollection only honours this flag when ExtractedFile is non-blank, and it keeps it
    /// true on at most one image after normalising.
    /// </summary>
    [JsonPropertyName("is_default")]
    public bool IsDefault { get; set; }

    [JsonPropertyName("scale_bar_setting")]
    public int? ScaleBarSetting { get; set; }

    [JsonPropertyName("unit_of_mesure_setting")]
    public int? UnitOfMesureSetting { get; set; }

    [JsonPropertyName("annotation_settings")]
    public AnnotationSettings? AnnotationSettings { get; set; }
}
