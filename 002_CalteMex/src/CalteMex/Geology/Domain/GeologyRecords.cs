/*
 * Defines the record types a geology catalog holds, all sharing an ID and a list of legacy IDs
 * from a common base. GeologyCatalog.Normalize calls each record's Normalize. Every override runs
 * the base step first, then trims its own name-like text, turns blank parent ids into null, and
 * cleans its ID and synonym lists through the shared CleanIds. Normalizing only tidies values: it
 * never checks that a referenced ID exists.
 */
namespace CalteMex.Geology.Domain;

/// <summary>
/// Identity shared by every catalog record: its ID and the IDs it was known by before a merge.
/// </summary>
public abstract class GeologyRecordBase
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Several earlier ids can point at one record, and Normalize keeps each of them only once
    /// regardless of case.
    /// </summary>
    public List<string> LegacyIds { get; set; } = new();

    /// <summary>
    /// Trims the ID and drops blank or repeated legacy IDs.
    /// </summary>
    internal virtual void Normalize()
    {
        // A null Id, such as one deserialized from JSON, becomes empty rather than staying null.
        Id = Id?.Trim() ?? string.Empty;
        LegacyIds = CleanIds(LegacyIds);
    }

    /// <summary>
    /// Drops blanks, trims, and removes case-insensitive repeats, keeping the first spelling. For
    /// example, [" a ", "A", "", "b"] becomes ["a", "b"]. A null input gives an empty list, so
    /// callers never see null afterwards.
    /// </summary>
    internal static List<string> CleanIds(IEnumerable<string>? values) =>
        (values ?? Enumerable.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}

/// <summary>
/// Link from a record to the item it came from in a geology source.
/// </summary>
public sealed class ExternalSourceLink
{
    public string SourceId { get; set; } = string.Empty;

    public string ExternalId { get; set; } = string.Empty;

    public DateTimeOffset? LastSynchronizedAtUtc { get; set; }
}

public sealed class GeologicalUnit : GeologyRecordBase
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// An unset rank defaults to Unknown, which takes no part in rank ordering.
    /// </summary>
    public GeologicalUnitRank Rank { get; set; } = GeologicalUnitRank.Unknown;

    /// <summary>
    /// Blank is normalized to null, so "no parent" has exactly one form.
    /// </summary>
    public string? ParentUnitId { get; set; }

    public string? Code { get; set; }

    public List<string> StratigraphicAgeIds { get; set; } = new();

    public List<string> LithologyIds { get; set; } = new();

    public List<string> EnvironmentIds { get; set; } = new();

    public List<string> ReferenceIds { get; set; } = new();

    /// <summary>
    /// Synonyms pass through CleanIds too, so names that differ only in case collapse into one
    /// entry.
    /// </summary>
    public List<string> Synonyms { get; set; } = new();

    public string? Description { get; set; }

    public bool IsActive { get; set; } = true;

    public List<ExternalSourceLink> SourceLinks { get; set; } = new();

    internal override void Normalize()
    {
        base.Normalize();
        Name = Name?.Trim() ?? string.Empty;
        ParentUnitId = string.IsNullOrWhiteSpace(ParentUnitId) ? null : ParentUnitId!.Trim();
        StratigraphicAgeIds = CleanIds(StratigraphicAgeIds);
        LithologyIds = CleanIds(LithologyIds);
        EnvironmentIds = CleanIds(EnvironmentIds);
        ReferenceIds = CleanIds(ReferenceIds);
        Synonyms = CleanIds(Synonyms);
        // Only a null list is replaced. The links themselves are not trimmed or deduplicated.
        SourceLinks ??= new();
    }
}

public sealed class StratigraphicAge : GeologyRecordBase
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A new interval defaults to Other, which marks it as not yet classified.
    /// </summary>
    public StratigraphicAgeRank Rank { get; set; } = StratigraphicAgeRank.Other;

    public string? ParentAgeId { get; set; }

    /// <summary>
    /// Both boundaries are nullable, and neither Normalize nor the setters compare them, so their
    /// order is not enforced here.
    /// </summary>
    public decimal? OlderBoundaryMa { get; set; }

    public decimal? YoungerBoundaryMa { get; set; }

    public bool IsRegional { get; set; }

    public List<string> Synonyms { get; set; } = new();

    public List<string> ReferenceIds { get; set; } = new();

    public string? Description { get; set; }

    public bool IsActive { get; set; } = true;

    public List<ExternalSourceLink> SourceLinks { get; set; } = new();

    internal override void Normalize()
    {
        base.Normalize();
        Name = Name?.Trim() ?? string.Empty;
        ParentAgeId = string.IsNullOrWhiteSpace(ParentAgeId) ? null : ParentAgeId!.Trim();
        Synonyms = CleanIds(Synonyms);
        ReferenceIds = CleanIds(ReferenceIds);
        SourceLinks ??= new();
    }
}

public sealed class Lithology : GeologyRecordBase
{
    public string Name { get; set; } = string.Empty;

    public string? ParentLithologyId { get; set; }

    public string? Category { get; set; }

    public string? GrainSize { get; set; }

    public string? Composition { get; set; }

    public string? Texture { get; set; }

    public List<string> Synonyms { get; set; } = new();

    public List<string> ReferenceIds { get; set; } = new();

    public string? Description { get; set; }

    public bool IsActive { get; set; } = true;

    public List<ExternalSourceLink> SourceLinks { get; set; } = new();

    internal override void Normalize()
    {
        base.Normalize();
        Name = Name?.Trim() ?? string.Empty;
        ParentLithologyId = string.IsNullOrWhiteSpace(ParentLithologyId) ? null : ParentLithologyId!.Trim();
        Synonyms = CleanIds(Synonyms);
        ReferenceIds = CleanIds(ReferenceIds);
        SourceLinks ??= new();
    }
}

public sealed class DepositionalEnvironment : GeologyRecordBase
{
    public string Name { get; set; } = string.Empty;

    public string? ParentEnvironmentId { get; set; }

    public string? Realm { get; set; }

    public List<string> Synonyms { get; set; } = new();

    public List<string> ReferenceIds { get; set; } = new();

    public string? Description { get; set; }

    public bool IsActive { get; set; } = true;

    public List<ExternalSourceLink> SourceLinks { get; set; } = new();

    internal override void Normalize()
    {
        base.Normalize();
        Name = Name?.Trim() ?? string.Empty;
        ParentEnvironmentId = string.IsNullOrWhiteSpace(ParentEnvironmentId) ? null : ParentEnvironmentId!.Trim();
        Synonyms = CleanIds(Synonyms);
        ReferenceIds = CleanIds(ReferenceIds);
        SourceLinks ??= new();
    }
}

public sealed class GeologicalLocality : GeologyRecordBase
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to Locality when the kind is not set.
    /// </summary>
    public GeologicalLocalityKind Kind { get; set; } = GeologicalLocalityKind.Locality;

    public string? SiteCode { get; set; }

    public string? CountryCode { get; set; }

    public string? ProvinceStateCode { get; set; }

    public string? Region { get; set; }

    /// <summary>
    /// Coordinates are stored as given. Normalize neither range-checks nor rounds them.
    /// </summary>
    public decimal? Latitude { get; set; }

    public decimal? Longitude { get; set; }

    public decimal? CoordinateUncertaintyM { get; set; }

    public List<string> GeologicalUnitIds { get; set; } = new();

    public List<string> StratigraphicAgeIds { get; set; } = new();

    public List<string> LithologyIds { get; set; } = new();

    public List<string> EnvironmentIds { get; set; } = new();

    public List<string> ReferenceIds { get; set; } = new();

    public List<string> Synonyms { get; set; } = new();

    public string? Description { get; set; }

    public bool IsActive { get; set; } = true;

    public List<ExternalSourceLink> SourceLinks { get; set; } = new();

    internal override void Normalize()
    {
        base.Normalize();
        Name = Name?.Trim() ?? string.Empty;
        GeologicalUnitIds = CleanIds(GeologicalUnitIds);
        StratigraphicAgeIds = CleanIds(StratigraphicAgeIds);
        LithologyIds = CleanIds(LithologyIds);
        EnvironmentIds = CleanIds(EnvironmentIds);
        ReferenceIds = CleanIds(ReferenceIds);
        Synonyms = CleanIds(Synonyms);
        SourceLinks ??= new();
    }
}

/// <summary>
/// Reconstructed position of a locality at one stratigraphic age under one plate model.
/// </summary>
public sealed class PaleocoordinateRecord : GeologyRecordBase
{
    /// <summary>
    /// Unlike parent ids, a blank LocalityId or StratigraphicAgeId stays an empty string after
    /// normalizing, not null.
    /// </summary>
    public string LocalityId { get; set; } = string.Empty;

    public string StratigraphicAgeId { get; set; } = string.Empty;

    public decimal? Paleolatitude { get; set; }

    public decimal? Paleolongitude { get; set; }

    /// <summary>
    /// Normalize trims the model name but leaves the paleocoordinates and uncertainty untouched.
    /// </summary>
    public string ReconstructionModel { get; set; } = string.Empty;

    public string? PlateId { get; set; }

    public decimal? UncertaintyDegrees { get; set; }

    public List<string> ReferenceIds { get; set; } = new();

    public string? Notes { get; set; }

    public List<ExternalSourceLink> SourceLinks { get; set; } = new();

    internal override void Normalize()
    {
        base.Normalize();
        LocalityId = LocalityId?.Trim() ?? string.Empty;
        StratigraphicAgeId = StratigraphicAgeId?.Trim() ?? string.Empty;
        ReconstructionModel = ReconstructionModel?.Trim() ?? string.Empty;
        ReferenceIds = CleanIds(ReferenceIds);
        SourceLinks ??= new();
    }
}

public sealed class GeologicalReference : GeologyRecordBase
{
    public string Authors { get; set; } = string.Empty;

    public int? Year { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? Publication { get; set; }

    public string? Volume { get; set; }

    public string? Issue { get; set; }

    public string? Pages { get; set; }

    public string? Doi { get; set; }

    public string? Url { get; set; }

    public string? Notes { get; set; }

    public List<ExternalSourceLink> SourceLinks { get; set; } = new();

    internal override void Normalize()
    {
        base.Normalize();
        // Authors and Title are trimmed. Year, Doi, Url and the other optional fields keep their
        // values as given.
        Authors = Authors?.Trim() ?? string.Empty;
        Title = Title?.Trim() ?? string.Empty;
        SourceLinks ??= new();
    }
}

/// <summary>
/// A provider that records of the catalog came from.
/// </summary>
public sealed class GeologySource : GeologyRecordBase
{
    public string Name { get; set; } = string.Empty;

    public string? Provider { get; set; }

    public GeologySourceType SourceType { get; set; }

    public string? ServiceUrl { get; set; }

    public string? License { get; set; }

    public string? DatasetVersion { get; set; }

    public DateTimeOffset? RetrievedAtUtc { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// Only the Id, legacy ids and Name are tidied. Provider, url, license and notes are kept
    /// exactly as stored.
    /// </summary>
    internal override void Normalize()
    {
        base.Normalize();
        Name = Name?.Trim() ?? string.Empty;
    }
}
