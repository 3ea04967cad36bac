/*
 * Builds a per-bed summary of one stratigraphic section and can export it as CSV. Build keeps only
 * the specimens and field stations whose section id matches the section's id, ignoring case, and
 * counts them per bed id. It then walks the bed positions from
 * StratigraphicSectionService.GetBedPositions to make one row per bed. Lithology totals ranked by
 * thickness are derived from those rows. ToCsv writes the Beds rows of an analysis, one line per
 * bed.
 */
using CalteMex.Entities;

namespace CalteMex.Stratigraphy;

public static class StratigraphicSectionAnalysisService
{
    public static StratigraphicSectionAnalysis Build(
        StratigraphicSectionDefinition? section,
        IEnumerable<StratigraphicSpecimenListItem> specimens,
        IEnumerable<StratigraphicStationMarker> stations,
        Func<StratigraphicSpecimenListItem, StratigraphicSpecimenPosition?>? effectivePosition = null)
    {
        // A null section gives a default analysis, and the specimens and stations are never read.
        if (section is null)
            return new StratigraphicSectionAnalysis();

        var specimenItems = specimens?.ToList() ?? [];
        var sectionStations = stations?.Where(station => string.Equals(station.SectionId, section.Id, StringComparison.OrdinalIgnoreCase))
            .ToList() ?? [];
        // When no mapping is passed, each specimen's own Position is used.
        effectivePosition ??= item => item.Position;

        var linkedByBed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var linkedSpecimens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var specimen in specimenItems)
        {
            var position = effectivePosition(specimen);
            // A specimen with no position, another section or a blank bed id is skipped, so it
            // adds to no count.
            if (position is null
                || !string.Equals(position.SectionId, section.Id, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(position.BedId))
            {
                continue;
            }

            // GetValueOrDefault yields 0 for an unseen bed, so the first specimen stores 1. Bed
            // ids ignore case, so "B1" and "b1" share one counter.
            linkedByBed[position.BedId] = linkedByBed.GetValueOrDefault(position.BedId) + 1;
            // The set is keyed by path, so repeated paths count once in LinkedSpecimenCount while
            // each list item still adds to its bed's count.
            linkedSpecimens.Add(specimen.Path);
        }

        // Stations with a blank bed id fall out of the per-bed counts but still count in
        // FieldStationCount through sectionStations.
        var stationsByBed = sectionStations
            .Where(station => !string.IsNullOrWhiteSpace(station.BedId))
            .GroupBy(station => station.BedId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        var bedPositions = StratigraphicSectionService.GetBedPositions(section);

        var rows = new List<StratigraphicBedAnalysisRow>(bedPositions.Count);
        foreach (var position in bedPositions)
        {
            // A null, zero or negative thickness becomes 0, so that bed adds nothing to the totals
            // and is not counted in BedsWithRecordedThickness.
            var thickness = position.Bed.ThicknessM is > 0 ? position.Bed.ThicknessM.Value : 0m;
            rows.Add(new StratigraphicBedAnalysisRow(
                position.Formation.Name ?? string.Empty,
                position.Member.Name ?? string.Empty,
                position.Bed.Name ?? string.Empty,
                position.BaseM,
                position.TopM,
                thickness,
                NormalizeLithology(position.Bed.Lithology),
                string.Join("; ", position.Bed.SedimentaryStructures ?? []),
                position.Bed.FossilContent ?? string.Empty,
                linkedByBed.GetValueOrDefault(position.Bed.Id),
                position.Bed.Horizons?.Count ?? 0,
                stationsByBed.GetValueOrDefault(position.Bed.Id)));
        }

        var totalThickness = rows.Sum(row => row.ThicknessM);
        // Each lithology's share is its thickness over the total, rounded to 2 places: 3 m of 12 m
        // gives 25.00. A zero total gives 0 instead of dividing by zero.
        var lithologies = rows.GroupBy(row => row.Lithology, StringComparer.CurrentCultureIgnoreCase)
            .Select(group =>
            {
                var thickness = group.Sum(row => row.ThicknessM);
                return new StratigraphicLithologySummary(
                    group.Key,
                    group.Count(),
                    thickness,
                    totalThickness > 0 ? Math.Round(thickness * 100m / totalThickness, 2) : 0m,
                    group.Sum(row => row.LinkedSpecimens));
            })
            .OrderByDescending(summary => summary.ThicknessM)
            .ThenBy(summary => summary.Lithology, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new StratigraphicSectionAnalysis
        {
            SectionName = section.Name ?? string.Empty,
            TotalThicknessM = totalThickness,
            BedCount = rows.Count,
            HorizonCount = rows.Sum(row => row.Horizons),
            LinkedSpecimenCount = linkedSpecimens.Count,
            FieldStationCount = sectionStations.Count,
            BedsWithRecordedThickness = rows.Count(row => row.ThicknessM > 0),
            BedsWithLithology = rows.Count(row => !string.Equals(row.Lithology, "Unrecorded", StringComparison.OrdinalIgnoreCase)),
            Lithologies = lithologies,
            Beds = rows
        };
    }

    public static string ToCsv(StratigraphicSectionAnalysis analysis)
    {
        // The header's column order must match the field order written for each bed below.
        var lines = new List<string>
        {
            "Formation,Member,Bed,Base_m,Top_m,Thickness_m,Lithology,Sedimentary_structures,Fossil_content,Linked_specimens,Horizons,Field_stations"
        };
        foreach (var bed in analysis.Beds)
        {
            lines.Add(string.Join(
                ",",
                CsvQuote(bed.Formation),
                CsvQuote(bed.Member),
                CsvQuote(bed.Bed),
                bed.BaseM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                bed.TopM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                bed.ThicknessM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                CsvQuote(bed.Lithology),
                CsvQuote(bed.SedimentaryStructures),
                CsvQuote(bed.FossilContent),
                bed.LinkedSpecimens.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bed.Horizons.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bed.FieldStations.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        // Lines are joined with the platform newline and no trailing newline.
        return string.Join(Environment.NewLine, lines);
    }

    private static string NormalizeLithology(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Unrecorded" : value.Trim();

    /// <summary>
    /// Every text field is quoted and inner quotes are doubled, so a value 5" bed is written as
    /// "5"" bed" and null becomes "".
    /// </summary>
    internal static string CsvQuote(string? value)
        => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
