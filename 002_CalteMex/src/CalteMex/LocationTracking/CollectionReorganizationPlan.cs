namespace CalteMex.LocationTracking;

/// <summary>
/// What a bulk reorganization should do: location mappings (old → new), or a selection of
/// specimen files with one plan-wide destination or a destination per file.
/// </summary>
public sealed class CollectionReorganizationPlan
{
    public string? Title { get; set; }

    public string? Reason { get; set; }

    /// <summary>"CurrentLocation", "HomeLocation" or "Both".</summary>
    public string Scope { get; set; } = "CurrentLocation";

    public DateTimeOffset PerformedAt { get; set; } = DateTimeOffset.Now;

    public List<ReorganizationLocationMapping> Mappings { get; set; } = new();

    public List<string> SelectedSpecimenPaths { get; set; } = new();

    public Guid? SelectedDestinationLocationId { get; set; }

    public Dictionary<string, Guid> ExplicitDestinationBySpecimenPath { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ReorganizationLocationMapping
{
    public Guid SourceLocationId { get; set; }

    public Guid DestinationLocationId { get; set; }

    public bool IncludeDescendants { get; set; } = true;

    public bool PreserveRelativeHierarchy { get; set; }
}

/// <summary>
/// The dry run of a plan. It may be executed only when it has changes and no errors.
/// </summary>
public sealed class CollectionReorganizationPreview
{
    public List<ReorganizationPreviewItem> Items { get; } = new();

    public List<string> Errors { get; } = new();

    public List<string> Warnings { get; } = new();

    public int FilesScanned { get; set; }

    public int LocationsAffected { get; set; }

    public int SpecimensAffected => Items.Count;

    public bool CanExecute => Errors.Count == 0 && Items.Count > 0;
}

/// <summary>One specimen whose home or current location the plan changes.</summary>
public sealed class ReorganizationPreviewItem
{
    public string SpecimenPath { get; set; } = string.Empty;

    public Guid SpecimenId { get; set; }

    public string? InventoryNumber { get; set; }

    public Guid? OldHomeLocationId { get; set; }

    public Guid? NewHomeLocationId { get; set; }

    public Guid? OldCurrentLocationId { get; set; }

    public Guid? NewCurrentLocationId { get; set; }

    public string? OldHomePath { get; set; }

    public string? NewHomePath { get; set; }

    public string? OldCurrentPath { get; set; }

    public string? NewCurrentPath { get; set; }

    public string? OldStatus { get; set; }

    public bool HomeChanged => OldHomeLocationId != NewHomeLocationId;

    public bool CurrentChanged => OldCurrentLocationId != NewCurrentLocationId;
}

public sealed class ReorganizationExecutionResult
{
    public Guid OperationId { get; set; }

    public string OperationCode { get; set; } = string.Empty;

    public int SpecimensAffected { get; set; }

    public int LocationsAffected { get; set; }
}
