/*
 * Holds the plan and outcome of a collection restructuring: a plan gathers file mutations plus
 * free-form warnings, notes and metadata, and its counts are recomputed from the mutation list on
 * every read rather than stored. The execution result reports what happened after a plan is
 * previewed, executed, committed or rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalteMex.Collections.Structure.Restructuring;

/// <summary>
/// One allowed restructuring mutation.
/// </summary>
public sealed class CollectionRestructuringMutation
{
    /// <summary>
    /// Required, so every mutation must be created with a path; it is the key used when counting
    /// distinct affected files.
    /// </summary>
    public required string Path { get; init; }

    public CollectionRestructuringMutationKind MutationKind { get; init; }

    public CollectionRestructuringFileKind FileKind { get; init; }

    public string Description { get; init; } = string.Empty;

    public string? UpdatedText { get; init; }

    public string OriginalSha256 { get; init; } = string.Empty;

    public bool? ExpectedExists { get; init; }

    /// <summary>
    /// True for site metadata/site notes changes.
    /// </summary>
    public bool CountsAsSiteChange { get; init; }

    /// <summary>
    /// True for specimen metadata/specimen note changes.
    /// </summary>
    public bool CountsAsSpecimenChange { get; init; }

    /// <summary>
    /// True for profile, dropdown, taxonomy, comparison, or settings changes.
    /// </summary>
    public bool CountsAsProfileChange { get; init; }
}

/// <summary>
/// A complete preview/execution plan.
/// </summary>
public sealed class CollectionRestructuringPlan
{
    /// <summary>
    /// Each new plan gets a fresh identifier and creation time unless an initializer sets them.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public string OperationKey { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public List<CollectionRestructuringMutation> Mutations { get; } = new();

    public List<string> Warnings { get; } = new();

    public List<string> Notes { get; } = new();

    /// <summary>
    /// Keys match case-insensitively, so "Source" and "source" refer to the same entry.
    /// </summary>
    public Dictionary<string, string> Metadata { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each path is resolved to a full path (relative paths against the current directory) and
    /// duplicates are dropped ignoring case. For example, "a.txt" and "A.TXT" in the same folder
    /// count as one file. An invalid path makes this throw.
    /// </summary>
    public int AffectedFileCount =>
        Mutations
            .Select(d => Path.GetFullPath(d.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

    /// <summary>
    /// The three change flags are counted independently, so a mutation with several flags set adds
    /// to each count.
    /// </summary>
    public int SiteChangeCount =>
        Mutations.Count(d => d.CountsAsSiteChange);

    public int SpecimenChangeCount =>
        Mutations.Count(d => d.CountsAsSpecimenChange);

    public int ProfileChangeCount =>
        Mutations.Count(d => d.CountsAsProfileChange);

    /// <summary>
    /// True for any mutation, even one with no change flag set.
    /// </summary>
    public bool HasChanges =>
        Mutations.Count > 0;
}

/// <summary>
/// Result after preview/execute/commit/reject.
/// </summary>
public sealed class CollectionRestructuringExecutionResult
{
    public bool Success { get; init; }

    public bool RolledBack { get; init; }

    public int ChangedFileCount { get; init; }

    public string BackupFolder { get; init; } = string.Empty;

    public string ReportPath { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}
