/*
 * Holds the results of an institution-wide inventory analysis: counts of sessions, open exceptions
 * and due or overdue schedules, specimens grouped by how long ago they were last verified, and a
 * per-user record of verification and exception-resolution activity.
 */
using CalteMex.Collections;

namespace CalteMex.Inventory;

public sealed record InventoryContributorSummary(
    string UserId,
    int VerifiedCount,
    int ExceptionResolutionCount,
    DateTimeOffset? LastActivityAt);

public sealed class InstitutionalInventoryAnalyticsSnapshot
{
    public int SessionCount { get; init; }
    public int ActiveSessionCount { get; init; }
    public int CompletedSessionCount { get; init; }
    public int OpenExceptionCount { get; init; }
    public int DueScheduleCount { get; init; }
    public int OverdueScheduleCount { get; init; }
    public int NeverInventoriedSpecimenCount { get; init; }
    public int VerifiedWithin12Months { get; init; }
    public int Verified12To24Months { get; init; }
    public int VerifiedOver24Months { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers need no null check when it is not set.
    /// </summary>
    public IReadOnlyList<InventoryContributorSummary> Contributors { get; init; }
        = Array.Empty<InventoryContributorSummary>();
}
