/*
 * String constants for the resolution status of an inventory exception, each equal to its own
 * name, with checks for flagged and resolved values.
 */
namespace CalteMex.Entities;

public static class InventoryExceptionResolutionStatuses
{
    public const string FlaggedForInvestigation =
        nameof(FlaggedForInvestigation);

    public const string ResolvedLocationCorrected =
        nameof(ResolvedLocationCorrected);

    public const string ResolvedNoChange =
        nameof(ResolvedNoChange);

    public const string ResolvedFoundLater =
        nameof(ResolvedFoundLater);

    /// <summary>
    /// Uses exact, case-sensitive matching on the three resolved values. Null,
    /// FlaggedForInvestigation and any other text return false.
    /// </summary>
    public static bool IsResolved(string? value)
    {
        return string.Equals(
                   value,
                   ResolvedLocationCorrected,
                   StringComparison.Ordinal) ||
               string.Equals(
                   value,
                   ResolvedNoChange,
                   StringComparison.Ordinal) ||
               string.Equals(
                   value,
                   ResolvedFoundLater,
                   StringComparison.Ordinal);
    }

    public static bool IsFlagged(string? value)
    {
        return string.Equals(
            value,
            FlaggedForInvestigation,
            StringComparison.Ordinal);
    }
}
