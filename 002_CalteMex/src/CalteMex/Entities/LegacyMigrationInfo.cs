/*
 * Serializable data holder with no behavior; each property maps to a snake_case JSON name, and
 * absent string fields stay null. Several properties keep raw JSON subtrees rather than typed
 * values.
 */
using System;
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// Provenance stored on each migrated specimen.
/// The original ID is kept here for audit/traceability — it is NOT the app's primary key.
/// </summary>
public sealed class LegacyMigrationInfo
{
    [JsonPropertyName("source_file")]
    public string SourceFile { get; set; }

    [JsonPropertyName("source_record_id")]
    public string SourceRecordId { get; set; }

    [JsonPropertyName("mapping_profile")]
    public string MappingProfile { get; set; }

    [JsonPropertyName("source_entity")]
    public string SourceEntity { get; set; }

    [JsonPropertyName("source_format")]
    public string SourceFormat { get; set; }

    /// <summary>
    /// Nullable, so a record with no phase stays distinct from phase 0.
    /// </summary>
    [JsonPropertyName("phase")]
    public int? Phase { get; set; }

    [JsonPropertyName("source_item_id")]
    public string SourceItemId { get; set; }

    [JsonPropertyName("source_fossil_id")]
    public string SourceFossilId { get; set; }

    [JsonPropertyName("source_legacy_number")]
    public string SourceLegacyNumber { get; set; }

    [JsonPropertyName("source_rating")]
    public string SourceRating { get; set; }

    [JsonPropertyName("source_site_id")]
    public string SourceSiteId { get; set; }

    [JsonPropertyName("source_storage_id")]
    public string SourceStorageId { get; set; }

    /// <summary>
    /// Kept as unparsed JsonElement values; null when the property is absent, and otherwise holds
    /// whatever JSON shape was stored.
    /// </summary>
    [JsonPropertyName("trilobase_image_notes")]
    public System.Text.Json.JsonElement? TriloBaseImageNotes { get; set; }

    [JsonPropertyName("trilobase_extra_images")]
    public System.Text.Json.JsonElement? TriloBaseExtraImages { get; set; }

    [JsonPropertyName("trilobase_all_images")]
    public System.Text.Json.JsonElement? TriloBaseAllImages { get; set; }

    [JsonPropertyName("trilobase_groups")]
    public System.Text.Json.JsonElement? TriloBaseGroups { get; set; }

    [JsonPropertyName("source_lineage")]
    public System.Text.Json.JsonElement? SourceLineage { get; set; }

    [JsonPropertyName("source_fingerprint")]
    public string SourceFingerprint { get; set; }

    [JsonPropertyName("migration_run_id")]
    public string MigrationRunId { get; set; }

    /// <summary>
    /// Default used when the JSON lacks source_system.
    /// </summary>
    [JsonPropertyName("source_system")]
    public string SourceSystem { get; set; } = "FileMaker";

    /// <summary>
    /// Defaults to the UTC time of construction, so a record loaded without import_date_utc gets
    /// its load time.
    /// </summary>
    [JsonPropertyName("import_date_utc")]
    public DateTime ImportDateUtc { get; set; } = DateTime.UtcNow;
}
