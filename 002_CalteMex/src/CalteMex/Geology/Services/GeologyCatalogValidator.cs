/*
 * Checks a geology catalog for structural and referential problems and returns them as a sorted
 * list of issues rather than throwing. Validate first normalizes the catalog, then runs one pass
 * per section over the same issues list: duplicate IDs, units, ages, lithologies, environments,
 * localities, paleocoordinates, references and source links. Each pass reads the catalog without
 * changing it and reports through the shared Add helper. Errors mark broken structure such as
 * missing parents, cycles and out-of-range values, while warnings mark unresolved cross-references
 * and unusual ranks. Shared helpers handle parent-chain cycle detection, rank ordering and
 * case-insensitive ID lookup.
 */
using CalteMex.Geology.Domain;

namespace CalteMex.Geology.Services;

/// <summary>
/// Normalizes and validates a geology catalog and reports the issues found.
/// </summary>
public sealed class GeologyCatalogValidator
{
    /// <summary>
    /// Returns every issue found, with higher severity values first, then by section and record
    /// name, ignoring case. Because LINQ ordering is stable, issues that tie keep the order the
    /// passes added them in.
    /// </summary>
    public IReadOnlyList<GeologyValidationIssue> Validate(GeologyCatalog catalog)
    {
        if (catalog == null) throw new ArgumentNullException(nameof(catalog));
        // Normalization runs before any check, so every pass sees the catalog as normalized with
        // the profile name.
        catalog.Normalize(catalog.Profile?.Name);

        List<GeologyValidationIssue> issues = new();
        ValidateDuplicateIds(catalog, issues);
        ValidateUnits(catalog, issues);
        ValidateAges(catalog, issues);
        ValidateLithologies(catalog, issues);
        ValidateEnvironments(catalog, issues);
        ValidateLocalities(catalog, issues);
        ValidatePaleocoordinates(catalog, issues);
        ValidateReferences(catalog, issues);
        ValidateSourceLinks(catalog, issues);
        return issues.OrderByDescending(x => x.Severity).ThenBy(x => x.Section, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.RecordName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Reports an ID collision across all record types, not just within one section, so a unit and
    /// a locality sharing an ID also conflict.
    /// </summary>
    private static void ValidateDuplicateIds(GeologyCatalog catalog, ICollection<GeologyValidationIssue> issues)
    {
        List<GeologyRecordBase> all = catalog.EnumerateRecords().ToList();
        // Each record contributes its primary ID plus its legacy aliases, trimmed, with blank ones
        // dropped, and all are grouped case-insensitively. The count is over entries, not distinct
        // records, so a record listing its own ID as an alias (ID "A", alias "a") forms a group of
        // two and is reported twice.
        foreach (var duplicate in all.SelectMany(x => new[] { x.Id }.Concat(x.LegacyIds ?? new List<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => new { Id = a.Trim(), Record = x })).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1))
        {
            // Every record in a colliding group gets its own error, so two records sharing "X1"
            // produce two issues.
            foreach (var item in duplicate) Add(issues, GeologyValidationSeverity.Error, "Catalog", item.Record.Id, Name(item.Record), $"Catalog ID or legacy alias '{duplicate.Key}' resolves to more than one record.");
        }
        // Blank IDs are excluded from the grouping above, so they are reported here with an empty
        // record ID.
        foreach (GeologyRecordBase record in all.Where(x => string.IsNullOrWhiteSpace(x.Id))) Add(issues, GeologyValidationSeverity.Error, "Catalog", string.Empty, Name(record), "Record ID is missing.");
    }

    private static void ValidateUnits(GeologyCatalog c, ICollection<GeologyValidationIssue> i)
    {
        // Lookup keyed case-insensitively; when IDs repeat, the first unit wins, so parent checks
        // and cycle walks follow that unit.
        Dictionary<string, GeologicalUnit> byId = c.GeologicalUnits.Where(x => !string.IsNullOrWhiteSpace(x.Id)).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        foreach (GeologicalUnit u in c.GeologicalUnits)
        {
            RequireName(i, "Geological Units", u.Id, u.Name);
            // A missing parent is an error, and the rank check runs only when the parent resolves,
            // so a unit never gets both issues for the same parent.
            if (!string.IsNullOrWhiteSpace(u.ParentUnitId) && !byId.ContainsKey(u.ParentUnitId)) Add(i, GeologyValidationSeverity.Error, "Geological Units", u.Id, u.Name, $"Parent unit '{u.ParentUnitId}' does not exist.");
            else if (!string.IsNullOrWhiteSpace(u.ParentUnitId) && byId.TryGetValue(u.ParentUnitId, out GeologicalUnit? parent) && !IsValidChild(parent.Rank, u.Rank)) Add(i, GeologyValidationSeverity.Warning, "Geological Units", u.Id, u.Name, $"Unusual rank relationship: {u.Rank} under {parent.Rank}.");
            // A self-parented unit also resolves to itself above, so it may also draw a rank
            // warning (equal ranks fail IsValidChild) and the circular-hierarchy error below.
            if (string.Equals(u.Id, u.ParentUnitId, StringComparison.OrdinalIgnoreCase)) Add(i, GeologyValidationSeverity.Error, "Geological Units", u.Id, u.Name, "A unit cannot be its own parent.");
            ValidateReferences(u.StratigraphicAgeIds, c.StratigraphicAges.Select(x => x.Id), i, "Geological Units", u.Id, u.Name, "stratigraphic age");
            ValidateReferences(u.LithologyIds, c.Lithologies.Select(x => x.Id), i, "Geological Units", u.Id, u.Name, "lithology");
            ValidateReferences(u.EnvironmentIds, c.Environments.Select(x => x.Id), i, "Geological Units", u.Id, u.Name, "environment");
            ValidateReferences(u.ReferenceIds, c.References.Select(x => x.Id), i, "Geological Units", u.Id, u.Name, "reference");
        }
        // The cycle walk runs after the per-unit loop, and it reports every unit whose chain
        // reaches a loop, including units that lead into the loop without being part of it.
        foreach (GeologicalUnit u in c.GeologicalUnits) if (HasCircularParent(u.Id, id => byId.TryGetValue(id, out GeologicalUnit? x) ? x.ParentUnitId : null)) Add(i, GeologyValidationSeverity.Error, "Geological Units", u.Id, u.Name, "Circular parent hierarchy detected.");
        // Groups by parent ID (or "<root>" when null) plus the trimmed, upper-cased name; for
        // example " Shale" and "shale" under parent "P" both become "P|SHALE", and both units are
        // warned.
        foreach (IGrouping<string, GeologicalUnit> group in c.GeologicalUnits.GroupBy(x => (x.ParentUnitId ?? "<root>") + "|" + Normalize(x.Name), StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1)) foreach (GeologicalUnit u in group) Add(i, GeologyValidationSeverity.Warning, "Geological Units", u.Id, u.Name, "Duplicate unit name under the same parent.");
    }

    private static void ValidateAges(GeologyCatalog c, ICollection<GeologyValidationIssue> i)
    {
        // Same first-wins, case-insensitive lookup as for units, used for both the parent checks
        // and the cycle walk.
        Dictionary<string, StratigraphicAge> byId = c.StratigraphicAges.Where(x => !string.IsNullOrWhiteSpace(x.Id)).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        foreach (StratigraphicAge a in c.StratigraphicAges)
        {
            RequireName(i, "Stratigraphic Ages", a.Id, a.Name);
            if (!string.IsNullOrWhiteSpace(a.ParentAgeId) && !byId.ContainsKey(a.ParentAgeId)) Add(i, GeologyValidationSeverity.Error, "Stratigraphic Ages", a.Id, a.Name, $"Parent age '{a.ParentAgeId}' does not exist.");
            else if (!string.IsNullOrWhiteSpace(a.ParentAgeId) && byId.TryGetValue(a.ParentAgeId, out StratigraphicAge? parent) && !IsValidChild(parent.Rank, a.Rank)) Add(i, GeologyValidationSeverity.Warning, "Stratigraphic Ages", a.Id, a.Name, $"Unusual rank relationship: {a.Rank} under {parent.Rank}.");
            if (string.Equals(a.Id, a.ParentAgeId, StringComparison.OrdinalIgnoreCase)) Add(i, GeologyValidationSeverity.Error, "Stratigraphic Ages", a.Id, a.Name, "An age cannot be its own parent.");
            // Boundaries are in millions of years before present, so the older one must be the
            // larger number; Older 66 with Younger 72 is an error. The check runs only when both
            // values are set.
            if (a.OlderBoundaryMa.HasValue && a.YoungerBoundaryMa.HasValue && a.OlderBoundaryMa < a.YoungerBoundaryMa) Add(i, GeologyValidationSeverity.Error, "Stratigraphic Ages", a.Id, a.Name, "OlderBoundaryMa must be greater than or equal to YoungerBoundaryMa.");
            // Runs independently of the ordering check, so one age can receive both errors.
            if ((a.OlderBoundaryMa.HasValue && a.OlderBoundaryMa < 0) || (a.YoungerBoundaryMa.HasValue && a.YoungerBoundaryMa < 0)) Add(i, GeologyValidationSeverity.Error, "Stratigraphic Ages", a.Id, a.Name, "Age boundaries cannot be negative.");
            ValidateReferences(a.ReferenceIds, c.References.Select(x => x.Id), i, "Stratigraphic Ages", a.Id, a.Name, "reference");
        }
        foreach (StratigraphicAge a in c.StratigraphicAges) if (HasCircularParent(a.Id, id => byId.TryGetValue(id, out StratigraphicAge? x) ? x.ParentAgeId : null)) Add(i, GeologyValidationSeverity.Error, "Stratigraphic Ages", a.Id, a.Name, "Circular parent hierarchy detected.");
    }

    /// <summary>
    /// Lithologies get existence, self-parent and cycle checks but, unlike units and ages, no rank
    /// check.
    /// </summary>
    private static void ValidateLithologies(GeologyCatalog c, ICollection<GeologyValidationIssue> i)
    {
        // Parent existence uses this set of all IDs, while the cycle walk below uses a first-wins
        // dictionary of non-blank IDs.
        HashSet<string> ids = c.Lithologies.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (Lithology l in c.Lithologies)
        {
            RequireName(i, "Lithologies", l.Id, l.Name);
            if (!string.IsNullOrWhiteSpace(l.ParentLithologyId) && !ids.Contains(l.ParentLithologyId)) Add(i, GeologyValidationSeverity.Error, "Lithologies", l.Id, l.Name, $"Parent lithology '{l.ParentLithologyId}' does not exist.");
            if (string.Equals(l.Id, l.ParentLithologyId, StringComparison.OrdinalIgnoreCase)) Add(i, GeologyValidationSeverity.Error, "Lithologies", l.Id, l.Name, "A lithology cannot be its own parent.");
            ValidateReferences(l.ReferenceIds, c.References.Select(x => x.Id), i, "Lithologies", l.Id, l.Name, "reference");
        }
        Dictionary<string, Lithology> byId = c.Lithologies.Where(x => !string.IsNullOrWhiteSpace(x.Id)).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        foreach (Lithology l in c.Lithologies) if (HasCircularParent(l.Id, id => byId.TryGetValue(id, out Lithology? x) ? x.ParentLithologyId : null)) Add(i, GeologyValidationSeverity.Error, "Lithologies", l.Id, l.Name, "Circular parent hierarchy detected.");
    }

    private static void ValidateEnvironments(GeologyCatalog c, ICollection<GeologyValidationIssue> i)
    {
        // Mirrors the lithology pass: existence, self-parent and cycle checks, with no rank check.
        HashSet<string> ids = c.Environments.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (DepositionalEnvironment e in c.Environments)
        {
            RequireName(i, "Environments", e.Id, e.Name);
            if (!string.IsNullOrWhiteSpace(e.ParentEnvironmentId) && !ids.Contains(e.ParentEnvironmentId)) Add(i, GeologyValidationSeverity.Error, "Environments", e.Id, e.Name, $"Parent environment '{e.ParentEnvironmentId}' does not exist.");
            if (string.Equals(e.Id, e.ParentEnvironmentId, StringComparison.OrdinalIgnoreCase)) Add(i, GeologyValidationSeverity.Error, "Environments", e.Id, e.Name, "An environment cannot be its own parent.");
            ValidateReferences(e.ReferenceIds, c.References.Select(x => x.Id), i, "Environments", e.Id, e.Name, "reference");
        }
        Dictionary<string, DepositionalEnvironment> byId = c.Environments.Where(x => !string.IsNullOrWhiteSpace(x.Id)).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        foreach (DepositionalEnvironment e in c.Environments) if (HasCircularParent(e.Id, id => byId.TryGetValue(id, out DepositionalEnvironment? x) ? x.ParentEnvironmentId : null)) Add(i, GeologyValidationSeverity.Error, "Environments", e.Id, e.Name, "Circular parent hierarchy detected.");
    }

    /// <summary>
    /// Localities have no hierarchy; only required name, coordinate ranges and cross-references are
    /// checked.
    /// </summary>
    private static void ValidateLocalities(GeologyCatalog c, ICollection<GeologyValidationIssue> i)
    {
        foreach (GeologicalLocality loc in c.Localities)
        {
            RequireName(i, "Localities", loc.Id, loc.Name);
            // Bounds are inclusive, so exactly -90 or 90 passes.
            if (loc.Latitude is < -90 or > 90) Add(i, GeologyValidationSeverity.Error, "Localities", loc.Id, loc.Name, "Latitude must be between -90 and 90.");
            if (loc.Longitude is < -180 or > 180) Add(i, GeologyValidationSeverity.Error, "Localities", loc.Id, loc.Name, "Longitude must be between -180 and 180.");
            if (loc.CoordinateUncertaintyM < 0) Add(i, GeologyValidationSeverity.Error, "Localities", loc.Id, loc.Name, "Coordinate uncertainty cannot be negative.");
            ValidateReferences(loc.GeologicalUnitIds, c.GeologicalUnits.Select(x => x.Id), i, "Localities", loc.Id, loc.Name, "geological unit");
            ValidateReferences(loc.StratigraphicAgeIds, c.StratigraphicAges.Select(x => x.Id), i, "Localities", loc.Id, loc.Name, "stratigraphic age");
            ValidateReferences(loc.LithologyIds, c.Lithologies.Select(x => x.Id), i, "Localities", loc.Id, loc.Name, "lithology");
            ValidateReferences(loc.EnvironmentIds, c.Environments.Select(x => x.Id), i, "Localities", loc.Id, loc.Name, "environment");
            ValidateReferences(loc.ReferenceIds, c.References.Select(x => x.Id), i, "Localities", loc.Id, loc.Name, "reference");
        }
    }

    private static void ValidatePaleocoordinates(GeologyCatalog c, ICollection<GeologyValidationIssue> i)
    {
        // Both sets are built once per call and shared by every paleocoordinate in the loop.
        HashSet<string> localityIds = c.Localities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase); HashSet<string> ageIds = c.StratigraphicAges.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (PaleocoordinateRecord p in c.Paleocoordinates)
        {
            // The locality ID doubles as the record name in these issues, since this record type
            // is labelled by its locality.
            if (string.IsNullOrWhiteSpace(p.LocalityId) || !localityIds.Contains(p.LocalityId)) Add(i, GeologyValidationSeverity.Error, "Paleocoordinates", p.Id, p.LocalityId, "A valid locality is required.");
            if (string.IsNullOrWhiteSpace(p.StratigraphicAgeId) || !ageIds.Contains(p.StratigraphicAgeId)) Add(i, GeologyValidationSeverity.Error, "Paleocoordinates", p.Id, p.LocalityId, "A valid stratigraphic age is required.");
            if (string.IsNullOrWhiteSpace(p.ReconstructionModel)) Add(i, GeologyValidationSeverity.Error, "Paleocoordinates", p.Id, p.LocalityId, "Reconstruction model is required.");
            if (p.Paleolatitude is < -90 or > 90) Add(i, GeologyValidationSeverity.Error, "Paleocoordinates", p.Id, p.LocalityId, "Paleolatitude must be between -90 and 90.");
            if (p.Paleolongitude is < -180 or > 180) Add(i, GeologyValidationSeverity.Error, "Paleocoordinates", p.Id, p.LocalityId, "Paleolongitude must be between -180 and 180.");
            if (p.UncertaintyDegrees < 0) Add(i, GeologyValidationSeverity.Error, "Paleocoordinates", p.Id, p.LocalityId, "Uncertainty cannot be negative.");
            ValidateReferences(p.ReferenceIds, c.References.Select(x => x.Id), i, "Paleocoordinates", p.Id, p.LocalityId, "reference");
        }
    }

    /// <summary>
    /// Only warnings are produced here; a reference with a missing title is labelled by its authors
    /// instead.
    /// </summary>
    private static void ValidateReferences(GeologyCatalog c, ICollection<GeologyValidationIssue> i)
    {
        foreach (GeologicalReference r in c.References)
        {
            if (string.IsNullOrWhiteSpace(r.Title)) Add(i, GeologyValidationSeverity.Warning, "References", r.Id, r.Authors, "Reference title is missing.");
            // Years from 1000 to 3000 inclusive pass.
            if (r.Year is < 1000 or > 3000) Add(i, GeologyValidationSeverity.Warning, "References", r.Id, r.Title, "Reference year is outside the expected range.");
        }
    }

    /// <summary>
    /// Unresolved source links are warnings, not errors.
    /// </summary>
    private static void ValidateSourceLinks(GeologyCatalog c, ICollection<GeologyValidationIssue> i)
    {
        HashSet<string> sourceIds = c.Sources.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (GeologyRecordBase record in c.EnumerateRecords())
        {
            // Record types without a case here, such as GeologySource, fall to the empty default
            // and are never checked for links.
            IEnumerable<ExternalSourceLink> links = record switch
            {
                GeologicalUnit x => x.SourceLinks,
                StratigraphicAge x => x.SourceLinks,
                Lithology x => x.SourceLinks,
                DepositionalEnvironment x => x.SourceLinks,
                GeologicalLocality x => x.SourceLinks,
                PaleocoordinateRecord x => x.SourceLinks,
                GeologicalReference x => x.SourceLinks,
                _ => Array.Empty<ExternalSourceLink>()
            };
            // Links with a blank source ID are skipped rather than reported.
            foreach (ExternalSourceLink l in links) if (!string.IsNullOrWhiteSpace(l.SourceId) && !sourceIds.Contains(l.SourceId)) Add(i, GeologyValidationSeverity.Warning, "Sources", record.Id, Name(record), $"Source link '{l.SourceId}' does not resolve.");
        }
    }

    /// <summary>
    /// The name field of the issue is left empty, since the name itself is what is missing.
    /// </summary>
    private static void RequireName(ICollection<GeologyValidationIssue> i, string section, string id, string name) { if (string.IsNullOrWhiteSpace(name)) Add(i, GeologyValidationSeverity.Error, section, id, string.Empty, "Name is required."); }
    /// <summary>
    /// Checks that each referenced ID exists among the valid IDs, ignoring case, and reports each
    /// missing ID once per record. For example, values ["R1", "r1", "R9"] against references {"R1"}
    /// give one warning, for "R9". A null list is treated as having no references.
    /// </summary>
    private static void ValidateReferences(IEnumerable<string> values, IEnumerable<string> valid, ICollection<GeologyValidationIssue> i, string section, string id, string name, string type)
    {
        if (values == null) return;
        // Rebuilt on every call from the passed sequence, so each record's check sees the
        // catalog's current IDs.
        HashSet<string> set = valid.Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string value in values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)) if (!set.Contains(value)) Add(i, GeologyValidationSeverity.Warning, section, id, name, $"Referenced {type} '{value}' does not exist.");
    }

    /// <summary>
    /// Follows parent links from startId and returns true as soon as an ID repeats, ignoring case.
    /// A blank or unresolved parent (getParent returns null) ends the walk with false. Each step
    /// either adds a new ID or returns, so the walk is bounded by the number of distinct IDs.
    /// </summary>
    private static bool HasCircularParent(string startId, Func<string, string?> getParent)
    {
        if (string.IsNullOrWhiteSpace(startId)) return false;
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        for (string? current = startId; !string.IsNullOrWhiteSpace(current); current = getParent(current) ?? string.Empty)
        {
            if (!seen.Add(current)) return true;
        }
        return false;
    }

    /// <summary>
    /// Treats enum declaration order as broad to narrow: a parent must have a strictly smaller
    /// underlying value than its child, so equal ranks fail. Unknown or Other on either side is
    /// always accepted.
    /// </summary>
    private static bool IsValidChild(GeologicalUnitRank parent, GeologicalUnitRank child)
    {
        if (parent is GeologicalUnitRank.Unknown or GeologicalUnitRank.Other || child is GeologicalUnitRank.Unknown or GeologicalUnitRank.Other) return true;
        return (int)parent < (int)child;
    }

    /// <summary>
    /// Unlike the unit overload, an Unknown parent is not exempt here and is compared by its
    /// numeric value; only an Unknown child, or Other on either side, is always accepted.
    /// </summary>
    private static bool IsValidChild(StratigraphicAgeRank parent, StratigraphicAgeRank child)
    {
        if (parent == StratigraphicAgeRank.Other || child is StratigraphicAgeRank.Unknown or StratigraphicAgeRank.Other) return true;
        return (int)parent < (int)child;
    }

    /// <summary>
    /// Gives the display label used in issues: a paleocoordinate is labelled by its locality ID and
    /// a reference by its title. Any other type falls back to its ID.
    /// </summary>
    private static string Name(GeologyRecordBase record) => record switch { GeologicalUnit x => x.Name, StratigraphicAge x => x.Name, Lithology x => x.Name, DepositionalEnvironment x => x.Name, GeologicalLocality x => x.Name, PaleocoordinateRecord x => x.LocalityId, GeologicalReference x => x.Title, GeologySource x => x.Name, _ => record.Id };
    /// <summary>
    /// A null value becomes an empty string, so unnamed units under one parent group together.
    /// </summary>
    private static string Normalize(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();
    /// <summary>
    /// Null record IDs and names become empty strings, so sorting and display never see null.
    /// </summary>
    private static void Add(ICollection<GeologyValidationIssue> issues, GeologyValidationSeverity severity, string section, string record, string name, string message) => issues.Add(new GeologyValidationIssue { Severity = severity, Section = section, RecordId = record ?? string.Empty, RecordName = name ?? string.Empty, Message = message });
}
