namespace CalteMex.DarwinCore;

/// <summary>Which records an export covers.</summary>
public enum DarwinCoreExportScope
{
    CurrentSpecimen,
    SelectedSpecimens,
    EntireCollection
}

/// <summary>The dataset licence; the order matches the export dialog's list.</summary>
public enum DarwinCoreArchiveLicense
{
    None,
    Cc0_1_0,
    CcBy_4_0,
    CcByNc_4_0
}

/// <summary>Issues are listed most serious first (descending order).</summary>
public enum DarwinCoreReadinessSeverity
{
    Info,
    Warning,
    Error
}

public enum DarwinCoreValidationSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>The publishing dialog's list order: publish, or withhold coordinates.</summary>
public enum SensitiveLocalityPublishingMode
{
    Publish,
    WithholdCoordinates
}
