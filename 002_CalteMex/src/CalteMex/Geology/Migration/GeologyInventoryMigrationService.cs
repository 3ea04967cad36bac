namespace CalteMex.Geology.Migration;

using System.Text.Json;
using CalteMex.Geology.Domain;
using CalteMex.Geology.Persistence;
using CalteMex.Licensing;
using CalteMex.Storage;

/// <summary>
/// Options for geology migration.
/// </summary>
public sealed class GeologyMigrationOptions
{
    /// <summary>
    /// Gets a value indicating whether to back up source and target JSON before writing.
    /// </summary>
    public bool CreateBackups { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether to retain legacy source dropdown lists.
    /// </summary>
    public bool RetainLegacyDropdownLists { get; init; } = true;
}

/// <summary>
/// Mapping report row from a source dropdown item to a geology item.
/// </summary>
public sealed class GeologyMigrationMapping
{
    /// <summary>Gets the source dropdown list code.</summary>
    public string SourceList { get; init; } = string.Empty;

    /// <summary>Gets the source item identifier.</summary>
    public string SourceId { get; init; } = string.Empty;

    /// <summary>Gets the source item label.</summary>
    public string SourceLabel { get; init; } = string.Empty;

    /// <summary>Gets the target geology section.</summary>
    public string TargetSection { get; init; } = string.Empty;

    /// <summary>Gets the target geology item identifier.</summary>
    public string TargetId { get; init; } = string.Empty;

    /// <summary>Gets the migration action.</summary>
    public string Action { get; init; } = string.Empty;
}

/// <summary>
/// Profile migration report.
/// </summary>
public sealed class GeologyMigrationProfileReport
{
    /// <summary>Gets the profile name.</summary>
    public string ProfileName { get; init; } = string.Empty;

    /// <summary>Gets the dropdown source path.</summary>
    public string DropdownFilePath { get; init; } = string.Empty;

    /// <summary>Gets the geology target path.</summary>
    public string GeologyFilePath { get; init; } = string.Empty;

    /// <summary>Gets the migration start time.</summary>
    public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets the migration completion time.</summary>
    public DateTimeOffset CompletedAtUtc { get; set; }

    /// <summary>Gets a value indicating whether migration succeeded.</summary>
    public bool Succeeded { get; set; }

    /// <summary>Gets or sets the error message when failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Gets or sets SHA-256 for the dropdown source before migration.</summary>
    public string? SourceSha256Before { get; set; }

    /// <summary>Gets or sets SHA-256 for the dropdown source after migration.</summary>
    public string? SourceSha256After { get; set; }

    /// <summary>Gets or sets the backup directory.</summary>
    public string? BackupDirectory { get; set; }

    /// <summary>Gets or sets the JSON report path.</summary>
    public string? JsonReportPath { get; set; }

    /// <summary>Gets or sets the text report path.</summary>
    public string? TextReportPath { get; set; }

    /// <summary>Gets a value indicating whether legacy dropdown rows were retained.</summary>
    public bool LegacyDropdownListsRetained { get; set; } = true;

    /// <summary>Gets source item counts by list code.</summary>
    public Dictionary<string, int> SourceItemsByList { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets added item counts by geology section.</summary>
    public Dictionary<string, int> AddedBySection { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets merged item counts by geology section.</summary>
    public Dictionary<string, int> MergedBySection { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets updated item counts by geology section.</summary>
    public Dictionary<string, int> UpdatedBySection { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets warnings.</summary>
    public List<string> Warnings { get; init; } = new();

    /// <summary>Gets identifier mappings.</summary>
    public List<GeologyMigrationMapping> Mappings { get; init; } = new();

    /// <summary>Gets the total added geology items across all sections for this profile.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int AddedCount => this.AddedBySection.Values.Sum();

    /// <summary>Gets the total merged geology items across all sections for this profile.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int MergedCount => this.MergedBySection.Values.Sum();

    /// <summary>Gets the total updated geology items across all sections for this profile.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int UpdatedCount => this.UpdatedBySection.Values.Sum();
}

/// <summary>
/// Repository-level migration report.
/// </summary>
public sealed class GeologyRepositoryMigrationReport
{
    /// <summary>Gets the dropdown repository root.</summary>
    public string DropdownRepositoryRoot { get; init; } = string.Empty;

    /// <summary>Gets the geology repository root.</summary>
    public string GeologyRepositoryRoot { get; init; } = string.Empty;

    /// <summary>Gets the migration start time.</summary>
    public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets the migration completion time.</summary>
    public DateTimeOffset CompletedAtUtc { get; set; }

    /// <summary>Gets per-profile reports.</summary>
    public List<GeologyMigrationProfileReport> Profiles { get; init; } = new();

    /// <summary>Gets the JSON report path.</summary>
    public string? JsonReportPath { get; set; }

    /// <summary>Gets the text report path.</summary>
    public string? TextReportPath { get; set; }
}
