/*
 * Holds the result types of a specimen structure audit: each issue names a record by path and
 * inventory number, and the audit result counts issues by severity alongside record and specimen
 * totals. ErrorCount and WarningCount are recomputed from Issues on every read rather than stored.
 */
namespace CalteMex.SpecimenStructures;

public sealed class SpecimenStructureIssue
{
    public string Path { get; init; } = string.Empty;
    public string InventoryNumber { get; init; } = string.Empty;
    public SpecimenStructureIssueKind Kind { get; init; }
    public SpecimenStructureIssueSeverity Severity { get; init; }
    public string Message { get; init; } = string.Empty;
    public Guid UniqueId { get; init; }
    public bool CanAutoRepair { get; init; }

    /// <summary>
    /// Falls back to the file name without extension when the inventory number is null, empty or
    /// whitespace, so a Path ending in "A12.xml" with a blank InventoryNumber yields "A12".
    /// </summary>
    public string InventoryOrFile => string.IsNullOrWhiteSpace(InventoryNumber) ? System.IO.Path.GetFileNameWithoutExtension(Path) : InventoryNumber;
}

public sealed class SpecimenStructureAuditResult
{
    public IReadOnlyList<SpecimenStructureIssue> Issues { get; init; } = Array.Empty<SpecimenStructureIssue>();
    public int RecordCount { get; init; }
    public int MainSpecimenCount { get; init; }
    public int SubSpecimenCount { get; init; }
    public int PhysicalObjectCount { get; init; }
    public int ErrorCount => Issues.Count(d => d.Severity == SpecimenStructureIssueSeverity.Error);
    public int WarningCount => Issues.Count(d => d.Severity == SpecimenStructureIssueSeverity.Warning);
    /// <summary>
    /// A result with only issues of other severities still counts as healthy, because only Error
    /// and Warning are counted here.
    /// </summary>
    public bool IsHealthy => ErrorCount == 0 && WarningCount == 0;
}
