/*
 * Works on a tree of sections, formations, members, beds and horizons. It can copy the tree, fill
 * in missing lists and IDs, count and total beds, stack bed thicknesses into base and top heights,
 * report negative or out-of-range values, and find which bed or section owns a node by reference.
 * Every traversal treats a null child list as empty, so data that is only partly filled in can be
 * passed. Normalize is the only public method that changes the data it is given.
 */
using System.Text.Json;

using CalteMex.Entities;

namespace CalteMex.Stratigraphy;

/// <summary>
/// Records one bed's place in the stacked column, with its formation and member, and its base and
/// top heights measured up from the bottom of the section.
/// </summary>
public sealed record StratigraphicBedPosition(
    StratigraphicFormationDefinition Formation,
    StratigraphicMemberDefinition Member,
    StratigraphicBedDefinition Bed,
    decimal BaseM,
    decimal TopM);

public static class StratigraphicSectionService
{
    /// <summary>
    /// Copies the collection by a JSON round trip, so the result shares no objects with the source;
    /// only what System.Text.Json serializes for these types survives. A null source or a null
    /// deserialization result gives an empty collection.
    /// </summary>
    public static StratigraphicSectionCollection Clone(
        StratigraphicSectionCollection? source)
    {
        if (source is null)
            return new StratigraphicSectionCollection();

        string json = JsonSerializer.Serialize(source);
        return JsonSerializer.Deserialize<StratigraphicSectionCollection>(json)
            ?? new StratigraphicSectionCollection();
    }

    /// <summary>
    /// Replaces null child lists with empty ones and gives every node a trimmed, non-blank ID. One
    /// usedIds set covers all sections and all node kinds, and it ignores case. So a bed whose ID
    /// matches an earlier formation's ID, even with different case, gets a new ID. The first node
    /// met in traversal order keeps the contested ID.
    /// </summary>
    public static void Normalize(
        StratigraphicSectionCollection collection)
    {
        ArgumentNullException.ThrowIfNull(collection);

        collection.Sections ??= [];
        HashSet<string> usedIds = new(StringComparer.OrdinalIgnoreCase);

        foreach (StratigraphicSectionDefinition section in collection.Sections)
        {
            section.Id = EnsureUniqueId(section.Id, usedIds);
            section.Formations ??= [];

            foreach (StratigraphicFormationDefinition formation in section.Formations)
            {
                formation.Id = EnsureUniqueId(formation.Id, usedIds);
                formation.Members ??= [];

                foreach (StratigraphicMemberDefinition member in formation.Members)
                {
                    member.Id = EnsureUniqueId(member.Id, usedIds);
                    member.Beds ??= [];

                    foreach (StratigraphicBedDefinition bed in member.Beds)
                    {
                        bed.Id = EnsureUniqueId(bed.Id, usedIds);
                        bed.SedimentaryStructures ??= [];
                        bed.Horizons ??= [];

                        foreach (StratigraphicHorizonDefinition horizon in bed.Horizons)
                        {
                            horizon.Id = EnsureUniqueId(horizon.Id, usedIds);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sums only positive thicknesses, so null, zero and negative thicknesses add nothing. A null
    /// section or a null Formations list gives 0.
    /// </summary>
    public static decimal GetTotalThickness(StratigraphicSectionDefinition? section) =>
        section?.Formations?
            .SelectMany(formation => formation.Members ?? [])
            .SelectMany(member => member.Beds ?? [])
            .Where(bed => bed.ThicknessM is > 0)
            .Sum(bed => bed.ThicknessM!.Value)
        ?? 0m;

    /// <summary>
    /// Counts every bed, including beds with no thickness or a non-positive one, so this count can
    /// exceed the number of beds that add to GetTotalThickness.
    /// </summary>
    public static int GetBedCount(StratigraphicSectionDefinition? section) =>
        section?.Formations?
            .SelectMany(formation => formation.Members ?? [])
            .Sum(member => member.Beds?.Count ?? 0)
        ?? 0;

    public static int GetHorizonCount(StratigraphicSectionDefinition? section) =>
        section?.Formations?
            .SelectMany(formation => formation.Members ?? [])
            .SelectMany(member => member.Beds ?? [])
            .Sum(bed => bed.Horizons?.Count ?? 0)
        ?? 0;

    /// <summary>
    /// Stacks beds bottom-up in list order (formations, then members, then beds), and each bed's
    /// base is the previous bed's top. Example: thicknesses 2, null and 3 give 0–2, 2–2 and 2–5. A
    /// bed without a positive thickness still gets an entry, with zero height. The last TopM equals
    /// GetTotalThickness.
    /// </summary>
    public static IReadOnlyList<StratigraphicBedPosition> GetBedPositions(
        StratigraphicSectionDefinition? section)
    {
        List<StratigraphicBedPosition> positions = [];

        if (section is null)
            return positions;

        decimal cursor = 0m;

        foreach (StratigraphicFormationDefinition formation in section.Formations ?? [])
        {
            foreach (StratigraphicMemberDefinition member in formation.Members ?? [])
            {
                foreach (StratigraphicBedDefinition bed in member.Beds ?? [])
                {
                    decimal thickness = bed.ThicknessM is > 0
                        ? bed.ThicknessM.Value
                        : 0m;

                    decimal top = cursor + thickness;

                    positions.Add(new StratigraphicBedPosition(
                        formation,
                        member,
                        bed,
                        cursor,
                        top));

                    cursor = top;
                }
            }
        }

        return positions;
    }

    /// <summary>
    /// Returns the bed that is the node itself, or that holds the node among its horizons,
    /// comparing by reference. Formations and members never match, and an equal but distinct object
    /// is not found.
    /// </summary>
    public static StratigraphicBedDefinition? FindOwningBed(
        StratigraphicSectionDefinition? section,
        object node)
    {
        if (section is null || node is null)
            return null;

        foreach (StratigraphicFormationDefinition formation in section.Formations ?? [])
        {
            foreach (StratigraphicMemberDefinition member in formation.Members ?? [])
            {
                foreach (StratigraphicBedDefinition bed in member.Beds ?? [])
                {
                    if (ReferenceEquals(bed, node))
                        return bed;

                    if ((bed.Horizons ?? []).Any(horizon => ReferenceEquals(horizon, node)))
                        return bed;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Picks a tick spacing from fixed bands whose upper bounds are inclusive. For example, 3 falls
    /// in (2.5, 5] and gives 0.5, exactly 12 gives 1, and anything above 120 gives 20. Zero or
    /// negative totals get 0.1.
    /// </summary>
    public static decimal GetRecommendedScaleInterval(
        decimal totalThicknessM)
    {
        if (totalThicknessM <= 0m)
            return 0.1m;

        if (totalThicknessM <= 0.5m)
            return 0.05m;

        if (totalThicknessM <= 1m)
            return 0.1m;

        if (totalThicknessM <= 2.5m)
            return 0.25m;

        if (totalThicknessM <= 5m)
            return 0.5m;

        if (totalThicknessM <= 12m)
            return 1m;

        if (totalThicknessM <= 25m)
            return 2m;

        if (totalThicknessM <= 60m)
            return 5m;

        if (totalThicknessM <= 120m)
            return 10m;

        return 20m;
    }

    /// <summary>
    /// Collects readable messages without throwing or changing the data; an empty list means no
    /// issue was found. A section is named by its trimmed Name, or by its 1-based position when the
    /// name is blank, so the third unnamed section is reported as Section 3.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        StratigraphicSectionCollection collection)
    {
        List<string> issues = [];

        if (collection.Sections is null)
            return issues;

        for (int sectionIndex = 0; sectionIndex < collection.Sections.Count; sectionIndex++)
        {
            StratigraphicSectionDefinition section = collection.Sections[sectionIndex];
            string sectionName = string.IsNullOrWhiteSpace(section.Name)
                ? $"Section {sectionIndex + 1}"
                : section.Name.Trim();

            foreach (StratigraphicFormationDefinition formation in section.Formations ?? [])
            {
                foreach (StratigraphicMemberDefinition member in formation.Members ?? [])
                {
                    foreach (StratigraphicBedDefinition bed in member.Beds ?? [])
                    {
                        if (bed.ThicknessM is < 0)
                        {
                            issues.Add($"{sectionName}: {bed.Name} has a negative thickness.");
                        }

                        foreach (StratigraphicHorizonDefinition horizon in bed.Horizons ?? [])
                        {
                            if (horizon.PositionAboveBedBaseM is < 0)
                            {
                                issues.Add($"{sectionName}: {bed.Name} / {horizon.Name} has a negative position.");
                            }

                            if (horizon.ThicknessM is < 0)
                            {
                                issues.Add($"{sectionName}: {bed.Name} / {horizon.Name} has a negative thickness.");
                            }

                            // This check runs only for beds with a positive thickness. A horizon
                            // with a null position never triggers it, because the lifted
                            // comparison with null is false.
                            if (bed.ThicknessM is > 0 &&
                                horizon.PositionAboveBedBaseM > bed.ThicknessM)
                            {
                                issues.Add($"{sectionName}: {bed.Name} / {horizon.Name} lies above the recorded bed thickness.");
                            }
                        }
                    }
                }
            }
        }

        return issues;
    }

    /// <summary>
    /// Matches the node at every level, not only beds and horizons, and returns the section that is
    /// the node or contains it; the first match in traversal order wins.
    /// </summary>
    public static StratigraphicSectionDefinition? FindOwningSection(
        StratigraphicSectionCollection collection,
        object node)
    {
        foreach (StratigraphicSectionDefinition section in collection.Sections ?? [])
        {
            if (ReferenceEquals(section, node))
                return section;

            foreach (StratigraphicFormationDefinition formation in section.Formations ?? [])
            {
                if (ReferenceEquals(formation, node))
                    return section;

                foreach (StratigraphicMemberDefinition member in formation.Members ?? [])
                {
                    if (ReferenceEquals(member, node))
                        return section;

                    foreach (StratigraphicBedDefinition bed in member.Beds ?? [])
                    {
                        if (ReferenceEquals(bed, node))
                            return section;

                        if ((bed.Horizons ?? []).Any(horizon => ReferenceEquals(horizon, node)))
                            return section;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps the trimmed existing ID when it is not taken yet. A blank or already-taken ID is
    /// replaced by a new 32-digit hex GUID, retried until Add succeeds. Add both tests the value
    /// and reserves it, so later nodes see it as taken.
    /// </summary>
    private static string EnsureUniqueId(
        string? current,
        HashSet<string> usedIds)
    {
        string value = string.IsNullOrWhiteSpace(current)
            ? Guid.NewGuid().ToString("N")
            : current.Trim();

        while (!usedIds.Add(value))
        {
            value = Guid.NewGuid().ToString("N");
        }

        return value;
    }
}
