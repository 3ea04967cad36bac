using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// The original label wording, kept as found. Blank text is stored as null, and a section without
/// content is dropped from the record when it is saved.
/// </summary>
public sealed class VerbatimOriginalLabelInformation
{
    [JsonPropertyName("original_identification")]
    public string? OriginalIdentification { get; set; }

    [JsonPropertyName("original_locality")]
    public string? OriginalLocality { get; set; }

    [JsonPropertyName("original_geological_context")]
    public string? OriginalGeologicalContext { get; set; }

    [JsonPropertyName("original_coordinates")]
    public string? OriginalCoordinates { get; set; }

    [JsonPropertyName("original_collection_date")]
    public string? OriginalCollectionDate { get; set; }

    [JsonPropertyName("original_collector")]
    public string? OriginalCollector { get; set; }

    [JsonPropertyName("original_field_catalog_number")]
    public string? OriginalFieldCatalogNumber { get; set; }

    [JsonPropertyName("label_transcription")]
    public string? LabelTranscription { get; set; }

    [JsonPropertyName("remarks")]
    public string? Remarks { get; set; }

    [JsonIgnore]
    public bool HasContent =>
        OriginalIdentification is not null || OriginalLocality is not null || OriginalGeologicalContext is not null ||
        OriginalCoordinates is not null || OriginalCollectionDate is not null || OriginalCollector is not null ||
        OriginalFieldCatalogNumber is not null || LabelTranscription is not null || Remarks is not null;

    /// <summary>
    /// Trims the short fields and turns blank text into null. The transcription keeps its line
    /// breaks and spacing; only a blank one becomes null.
    /// </summary>
    public void Normalize()
    {
        OriginalIdentification = Clean(OriginalIdentification);
        OriginalLocality = Clean(OriginalLocality);
        OriginalGeologicalContext = Clean(OriginalGeologicalContext);
        OriginalCoordinates = Clean(OriginalCoordinates);
        OriginalCollectionDate = Clean(OriginalCollectionDate);
        OriginalCollector = Clean(OriginalCollector);
        OriginalFieldCatalogNumber = Clean(OriginalFieldCatalogNumber);
        LabelTranscription = string.IsNullOrWhiteSpace(LabelTranscription) ? null : LabelTranscription;
        Remarks = Clean(Remarks);
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
}
