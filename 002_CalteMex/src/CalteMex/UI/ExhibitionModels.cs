/*
 * Defines the JSON shape of a collection's exhibitions. A file holds exhibitions, each exhibition
 * holds sections (the exhibits), and each section holds specimen assignments keyed by record path.
 * Every property has an explicit snake_case JSON name, so renaming a C# property leaves the stored
 * format unchanged. Lists start empty and the required text starts empty, so objects built in code
 * serialize without nulls.
 */
using System.Text.Json.Serialization;

namespace CalteMex.UI
{
    /// <summary>
    /// The exhibitions of one collection, stored as one JSON document (exhibitions.json).
    /// </summary>
    public sealed class ExhibitionsFile
    {
        /// <summary>
        /// New objects carry 1; a loaded file keeps whatever number it holds.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("exhibitions")]
        public List<ExhibitionDefinition> Exhibitions { get; set; } = new();
    }

    /// <summary>
    /// ToString returns Name, which is the text list controls show for an exhibition.
    /// </summary>
    public sealed class ExhibitionDefinition
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("location")]
        public string? Location { get; set; }

        [JsonPropertyName("curator")]
        public string? Curator { get; set; }

        [JsonPropertyName("start_date")]
        public DateTime? StartDate { get; set; }

        [JsonPropertyName("end_date")]
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Free text. The workspace offers a fixed set of statuses and shows Draft for any value
        /// outside it.
        /// </summary>
        [JsonPropertyName("status")]
        public string? Status { get; set; } = "Draft";

        [JsonPropertyName("notes")]
        public string? Notes { get; set; }

        [JsonPropertyName("sections")]
        public List<ExhibitionSection> Sections { get; set; } = new();

        public override string ToString() => Name;
    }

    /// <summary>
    /// One exhibit of an exhibition. Until UseExplicitSpecimens is set, its specimens are the legacy
    /// ones whose records name the exhibition and section, less ExcludedLegacyRecordPaths.
    /// </summary>
    public sealed class ExhibitionSection
    {
        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("subtitle")]
        public string? Subtitle { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("poster_image_path")]
        public string? PosterImagePath { get; set; }

        [JsonPropertyName("use_explicit_specimens")]
        public bool UseExplicitSpecimens { get; set; }

        /// <summary>
        /// Applies only while UseExplicitSpecimens is false.
        /// </summary>
        [JsonPropertyName("excluded_legacy_record_paths")]
        public List<string> ExcludedLegacyRecordPaths { get; set; } = new();

        [JsonPropertyName("specimens")]
        public List<ExhibitionSpecimenAssignment> Specimens { get; set; } = new();

        public override string ToString() => Title;
    }

    public sealed class ExhibitionSpecimenAssignment
    {
        /// <summary>
        /// The workspace stores this through PortableFilePathService.NormalizeForStorage relative
        /// to the exhibitions file, and resolves it back against that same file before comparing or
        /// opening it.
        /// </summary>
        [JsonPropertyName("record_path")]
        public string RecordPath { get; set; } = string.Empty;

        [JsonPropertyName("display_case")]
        public string? DisplayCase { get; set; }

        [JsonPropertyName("position")]
        public string? Position { get; set; }

        [JsonPropertyName("display_note")]
        public string? DisplayNote { get; set; }

        [JsonPropertyName("label_ready")]
        public bool LabelReady { get; set; }

        [JsonPropertyName("installed")]
        public bool Installed { get; set; }

        [JsonPropertyName("returned")]
        public bool Returned { get; set; }

        /// <summary>
        /// The workspace stamps DateTime.UtcNow when it places a specimen.
        /// </summary>
        [JsonPropertyName("added_utc")]
        public DateTime? AddedUtc { get; set; }

        [JsonPropertyName("migrated_from_specimen_record")]
        public bool MigratedFromSpecimenRecord { get; set; }
    }
}
