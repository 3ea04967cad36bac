/*
 * Two data holders for the package export: the options the form fills in, and a summary of a
 * finished package with its record counts, table row counts and output locations.
 */
using CalteMex.Collections;

namespace CalteMex.DarwinCore;

/// <summary>
/// Mutable settings object whose defaults match the form's prefilled values, so a default instance
/// describes a whole-collection export with every switch turned on.
/// </summary>
public sealed class DarwinCoreDataPackageOptions
{
    public DarwinCoreExportScope Scope { get; set; } = DarwinCoreExportScope.EntireCollection;
    public bool ShowReadinessPreview { get; set; } = true;
    public bool IncludeValidationReport { get; set; } = true;
    public bool IncludeIdentificationHistory { get; set; } = true;
    public bool IncludeLegacyDarwinCoreArchive { get; set; } = true;
    public bool CreateTransferZip { get; set; } = true;
    public string DatasetTitle { get; set; } = string.Empty;
    public string DatasetDescription { get; set; } = string.Empty;
    public string Creator { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Contact { get; set; } = string.Empty;
    public string Language { get; set; } = "en";
    public string DatasetVersion { get; set; } = "1.0";
    /// <summary>
    /// Has no initializer, so it starts as the enum's zero value. That matches index 0, the form's
    /// "Not specified" item, through the form's index cast.
    /// </summary>
    public DarwinCoreArchiveLicense License { get; set; }
}

/// <summary>
/// All properties are init-only, so a summary is fixed once created. Its string properties default
/// to empty rather than null.
/// </summary>
public sealed class DarwinCoreDataPackageSummary
{
    public int EvaluatedCount { get; init; }
    public int ExportedCount { get; init; }
    public int BlockedCount { get; init; }
    public int ExportedWithWarningsCount { get; init; }
    public int SensitiveLocalityProtectedCount { get; init; }
    public int EventCount { get; init; }
    public int MaterialCount { get; init; }
    public int OccurrenceCount { get; init; }
    public int IdentificationCount { get; init; }
    public int GeologicalContextCount { get; init; }
    public bool IncludesValidationReport { get; init; }
    public bool IncludesLegacyArchive { get; init; }
    public string PackageFolder { get; init; } = string.Empty;
    public string TransferZipPath { get; init; } = string.Empty;
    public string LegacyArchivePath { get; init; } = string.Empty;
    public string DatasetTitle { get; init; } = string.Empty;
    public string DatasetId { get; init; } = string.Empty;
    public string LicenseName { get; init; } = string.Empty;
}
