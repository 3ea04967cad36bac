/*
 * Collects counts from a stratigraphic age repair pass and the names it left unclassified, with a
 * change flag and a one-line summary.
 */
using System.Collections.Generic;

namespace CalteMex.Geology.Services;

public sealed class StratigraphicAgeRepairResult
{
    public int Reclassified { get; internal set; }

    public int ParentsCreated { get; internal set; }

    public int ParentLinksUpdated { get; internal set; }

    /// <summary>
    /// Unclassified names alone do not count as a change.
    /// </summary>
    public bool Changed => Reclassified > 0 || ParentsCreated > 0 || ParentLinksUpdated > 0;

    public List<string> UnclassifiedNames { get; } = [];

    public string ToSummary() =>
        $"{Reclassified} interval(s) classified, {ParentsCreated} missing parent interval(s) created, " +
        $"and {ParentLinksUpdated} parent link(s) repaired";
}
