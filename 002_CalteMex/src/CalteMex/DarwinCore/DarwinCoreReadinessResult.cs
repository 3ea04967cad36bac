/*
 * Holds the Darwin Core readiness outcome for one specimen record: its mapped terms, the issues
 * found and a score. Readiness and status text are recomputed from issue severities on each read.
 * LoadFailure builds the result for a specimen whose JSON could not be read, with a score of zero
 * and one error.
 */
namespace CalteMex.DarwinCore;

public sealed class DarwinCoreReadinessResult
{
    public string SourcePath { get; init; }
    public string InventoryNumber { get; set; } = string.Empty;
    public string RecordTitle { get; set; } = string.Empty;
    public int Score { get; set; }
    public bool SensitiveLocalityProtected { get; set; }
    public List<DarwinCoreMappedTerm> Terms { get; } = new();
    public List<DarwinCoreReadinessIssue> Issues { get; } = new();
    public int ErrorCount => Issues.Count(d => d.Severity == DarwinCoreReadinessSeverity.Error);
    public int WarningCount => Issues.Count(d => d.Severity == DarwinCoreReadinessSeverity.Warning);
    /// <summary>
    /// Warnings never block readiness; only errors do.
    /// </summary>
    public bool IsReady => ErrorCount == 0;

    public string Status =>
        ErrorCount > 0
            ? "Needs attention"
            : WarningCount > 0
                ? "Ready with warnings"
                : "Ready";

    /// <summary>
    /// Falls back from inventory number to title to the file name, so "C:/x/abc.json" gives "abc",
    /// and "Specimen" when the path is blank.
    /// </summary>
    public string DisplaySpecimen =>
        !string.IsNullOrWhiteSpace(InventoryNumber) ? InventoryNumber
        : !string.IsNullOrWhiteSpace(RecordTitle) ? RecordTitle
        : string.IsNullOrWhiteSpace(SourcePath) ? "Specimen"
        : Path.GetFileNameWithoutExtension(SourcePath);

    /// <summary>
    /// Adds to the get-only Issues list through its collection initializer, and appends the
    /// exception message after a space when one is given.
    /// </summary>
    public static DarwinCoreReadinessResult LoadFailure(string path, Exception? exception = null) => new()
    {
        SourcePath = path,
        InventoryNumber = Path.GetFileNameWithoutExtension(path),
        Score = 0,
        Issues =
        {
            new DarwinCoreReadinessIssue(
                DarwinCoreReadinessSeverity.Error,
                null,
                "The specimen JSON could not be read for Darwin Core validation." + (exception == null ? string.Empty : " " + exception.Message))
        }
    };
}
