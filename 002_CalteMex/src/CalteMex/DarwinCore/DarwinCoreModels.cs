/*
 * Plain data models for Darwin Core publishing: dataset and publisher metadata, output choices,
 * one mapped record per specimen with its identification history, validation issues, and the
 * result of a publishing run. Every string property starts as an empty string rather than null,
 * and the only other initial values are the dataset version and the license. The validation report
 * derives its error and warning counts and its readiness flag from the Issues list instead of
 * storing them. The publishing result groups the output paths with that report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CalteMex.DarwinCore;

/// <summary>
/// Apart from DatasetVersion and the license pair, every field starts empty.
/// </summary>
public sealed class DarwinCorePublishingMetadata
{
    public string DatasetTitle { get; set; } = string.Empty;

    public string DatasetDescription { get; set; } = string.Empty;

    public string DatasetIdentifier { get; set; } = string.Empty;

    public string DatasetVersion { get; set; } = "1.0";

    public string PublisherOrganization { get; set; } = string.Empty;

    public string PublisherIdentifier { get; set; } = string.Empty;

    public string ContactName { get; set; } = string.Empty;

    public string ContactEmail { get; set; } = string.Empty;

    public string CreatorName { get; set; } = string.Empty;

    public string CreatorEmail { get; set; } = string.Empty;

    public string MetadataProviderName { get; set; } = string.Empty;

    public string MetadataProviderEmail { get; set; } = string.Empty;

    /// <summary>
    /// The URI and the label both describe the same default license, so changing one without the
    /// other makes them disagree.
    /// </summary>
    public string LicenseUri { get; set; } = "https://creativecommons.org/publicdomain/zero/1.0/";

    public string LicenseLabel { get; set; } = "CC0 1.0";

    public string Citation { get; set; } = string.Empty;

    public string ProjectTitle { get; set; } = string.Empty;

    public string ProjectIdentifier { get; set; } = string.Empty;

    public string PublicationNotes { get; set; } = string.Empty;
}

public sealed class DarwinCorePublishingOptions
{
    public bool CreateDarwinCoreDataPackage { get; set; } = true;

    public bool CreateLegacyDarwinCoreArchive { get; set; } = true;

    public bool CreateTransferZip { get; set; } = true;

    public bool IncludeValidationReport { get; set; } = true;

    /// <summary>
    /// Has no initializer, so it starts at the enum's zero value.
    /// </summary>
    public SensitiveLocalityPublishingMode SensitiveLocalityMode { get; set; }
}

/// <summary>
/// Coordinates, elevation, uncertainty and dates are all held as text, and an unset value is an
/// empty string rather than null.
/// </summary>
public sealed class DarwinCoreMappedRecord
{
    public string SourceFile { get; set; } = string.Empty;

    public string MaterialEntityId { get; set; } = string.Empty;

    public string OccurrenceId { get; set; } = string.Empty;

    public string EventId { get; set; } = string.Empty;

    public string GeologicalContextId { get; set; } = string.Empty;

    public string IdentificationId { get; set; } = string.Empty;

    public string CatalogNumber { get; set; } = string.Empty;

    public string CollectionCode { get; set; } = string.Empty;

    public string InstitutionCode { get; set; } = string.Empty;

    public string InstitutionId { get; set; } = string.Empty;

    public string CollectionId { get; set; } = string.Empty;

    public string ScientificName { get; set; } = string.Empty;

    public string VerbatimIdentification { get; set; } = string.Empty;

    public string Kingdom { get; set; } = string.Empty;

    public string Phylum { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    public string Order { get; set; } = string.Empty;

    public string Family { get; set; } = string.Empty;

    public string Genus { get; set; } = string.Empty;

    public string IdentifiedBy { get; set; } = string.Empty;

    public string DateIdentified { get; set; } = string.Empty;

    public string IdentificationReferences { get; set; } = string.Empty;

    public string TypeStatus { get; set; } = string.Empty;

    public string TypeDesignationType { get; set; } = string.Empty;

    public string TypeOfType { get; set; } = string.Empty;

    public string TypifiedName { get; set; } = string.Empty;

    public string RecordedBy { get; set; } = string.Empty;

    public string EventDate { get; set; } = string.Empty;

    public string VerbatimEventDate { get; set; } = string.Empty;

    public string Country { get; set; } = string.Empty;

    public string CountryCode { get; set; } = string.Empty;

    public string StateProvince { get; set; } = string.Empty;

    public string Locality { get; set; } = string.Empty;

    public string VerbatimLocality { get; set; } = string.Empty;

    public string ElevationMeters { get; set; } = string.Empty;

    public string DecimalLatitude { get; set; } = string.Empty;

    public string DecimalLongitude { get; set; } = string.Empty;

    public string GeodeticDatum { get; set; } = string.Empty;

    public string CoordinateUncertaintyMeters { get; set; } = string.Empty;

    public string GeoreferencedBy { get; set; } = string.Empty;

    public string GeoreferencedDate { get; set; } = string.Empty;

    public string GeoreferenceProtocol { get; set; } = string.Empty;

    public string GeoreferenceSources { get; set; } = string.Empty;

    public string GeoreferenceRemarks { get; set; } = string.Empty;

    public string InformationWithheld { get; set; } = string.Empty;

    public string DataGeneralizations { get; set; } = string.Empty;

    public string Eon { get; set; } = string.Empty;

    public string Era { get; set; } = string.Empty;

    public string Period { get; set; } = string.Empty;

    public string Epoch { get; set; } = string.Empty;

    public string Stage { get; set; } = string.Empty;

    public string Group { get; set; } = string.Empty;

    public string Formation { get; set; } = string.Empty;

    public string Member { get; set; } = string.Empty;

    public string Bed { get; set; } = string.Empty;

    public string OriginalLabelTranscription { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so code can add rows or loop over it without a null check.
    /// </summary>
    public List<DarwinCoreIdentificationRow> IdentificationHistory { get; set; } = new();
}

public sealed class DarwinCoreIdentificationRow
{
    /// <summary>
    /// Marks which row in IdentificationHistory is the identification in effect.
    /// </summary>
    public bool IsCurrent { get; set; }

    public string IdentificationId { get; set; } = string.Empty;

    public string ScientificName { get; set; } = string.Empty;

    public string IdentifiedBy { get; set; } = string.Empty;

    public string DateIdentified { get; set; } = string.Empty;

    public string References { get; set; } = string.Empty;

    public string TypeStatus { get; set; } = string.Empty;

    public string TypeDesignationType { get; set; } = string.Empty;
}

public sealed class DarwinCoreValidationIssue
{
    /// <summary>
    /// System.Text.Json writes and reads the severity as its enum member name instead of a number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DarwinCoreValidationSeverity Severity { get; set; }

    public string Scope { get; set; } = string.Empty;

    public string Record { get; set; } = string.Empty;

    public string Term { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}

public sealed class DarwinCoreValidationReport
{
    public List<DarwinCoreValidationIssue> Issues { get; set; } = new();

    public int SourceFileCount { get; set; }

    public int MappedRecordCount { get; set; }

    /// <summary>
    /// Both counts are recomputed by scanning Issues on every read, and issues of any other
    /// severity count toward neither.
    /// </summary>
    public int ErrorCount => Issues.Count(issue => issue.Severity == DarwinCoreValidationSeverity.Error);

    public int WarningCount => Issues.Count(issue => issue.Severity == DarwinCoreValidationSeverity.Warning);

    /// <summary>
    /// Warnings never block readiness, but an empty run does: 0 errors with 0 mapped records gives
    /// false, while 0 errors with 5 records and 3 warnings gives true.
    /// </summary>
    public bool PublicationReady => ErrorCount == 0 && MappedRecordCount > 0;

    /// <summary>
    /// Stamped when the object is constructed; during deserialization a stored value replaces it.
    /// </summary>
    public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class DarwinCorePublishingResult
{
    public string OutputFolder { get; set; } = string.Empty;

    public string DataPackageFolder { get; set; } = string.Empty;

    public string DarwinCoreArchiveFile { get; set; } = string.Empty;

    public string TransferZipFile { get; set; } = string.Empty;

    public string ValidationReportFile { get; set; } = string.Empty;

    /// <summary>
    /// A fresh result holds an empty report whose MappedRecordCount is 0, so its PublicationReady
    /// reads false until the counts are filled in.
    /// </summary>
    public DarwinCoreValidationReport Validation { get; set; } = new();
}
