using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>Record Identity / Record Identity (Display).</summary>
// Record Title / Inventory Number / Designation / Summary / dropdown profile selection.
public sealed class RecordIdentity
{
    [JsonPropertyName("record_title")]
    public string? RecordTitle { get; set; }

    /// <summary>
    /// LocationMovement keeps a snapshot of this value, so editing it later leaves existing
    /// snapshots unchanged.
    /// </summary>
    [JsonPropertyName("inventory_number")]
    public string? InventoryNumber { get; set; }

    [JsonPropertyName("designation")]
    public string? Designation { get; set; }

    [JsonPropertyName("summary_display_label_short")]
    public string? SummaryDisplayLabelShort { get; set; }

    [JsonPropertyName("dropdown_profile")]
    public string? DropdownProfile { get; set; }

    [JsonPropertyName("geology_profile")]
    public string? GeologyProfile { get; set; }

    [JsonPropertyName("taxonomy_profile")]
    public string? TaxonomyProfile { get; set; }

    /// <summary>
    /// A fresh id is drawn per instance. A stored unique_id overwrites it and an explicit null
    /// keeps null, but a missing key yields a new id on each load.
    /// </summary>
    [JsonPropertyName("unique_id")]
    public Guid? UniqueId { get; set; } = Guid.NewGuid();
}

#region References

/// <summary>
/// References section. Split into two subsections, each a JSON array of objects:
/// article/book references and website/local document references.
/// </summary>
public class ReferencesSection
{
    [JsonPropertyName("article_or_book_references")]
    public List<ArticleOrBookReference> ArticleOrBookReferences { get; set; } = new();

    [JsonPropertyName("website_or_localdoc_references")]
    public List<WebsiteOrLocalDocReference> WebsiteOrLocalDocReferences { get; set; } = new();
}

#endregion
