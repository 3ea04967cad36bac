/*
 * Describes the result of auditing a collection's profiles: profile references that are broken,
 * profiles that nothing uses, and general warnings, with one flag saying whether the audit found
 * problems.
 */
using System;
using System.Collections.Generic;

namespace CalteMex.Collections.Structure.Restructuring;

public sealed class CollectionBrokenProfileReference
{
    public CollectionProfileKind Kind { get; init; }

    public string ProfileName { get; init; } = string.Empty;

    public int SiteReferenceCount { get; init; }

    public int SpecimenReferenceCount { get; init; }

    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<string> ReferencingSites { get; init; } = Array.Empty<string>();
}

public sealed class CollectionUnusedProfile
{
    public CollectionProfileKind Kind { get; init; }

    public string ProfileName { get; init; } = string.Empty;

    public string FilePath { get; init; } = string.Empty;
}

public sealed class CollectionStructureAuditResult
{
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public List<CollectionBrokenProfileReference> BrokenProfileReferences { get; } = new();

    public List<CollectionUnusedProfile> UnusedProfiles { get; } = new();

    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Unused profiles are not checked here, so an audit that finds only unused profiles still
    /// counts as clean.
    /// </summary>
    public bool IsClean =>
        BrokenProfileReferences.Count == 0 &&
        Warnings.Count == 0;
}
