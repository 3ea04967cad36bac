/*
 * Checks the section analysis built from a section's beds, the specimens placed in it and the
 * field station markers, and checks its CSV export. The section has one formation and one member
 * holding three beds. The first is limestone with a thickness, the second has neither thickness
 * nor lithology, and the third is lowercase limestone with structures and a horizon. Specimens and
 * stations from other sections are included to show that they are filtered out.
 */
using CalteMex.Entities;
using CalteMex.Stratigraphy;

namespace CalteMex.Tests.Geology;

public class StratigraphicSectionAnalysisTests
{
    [Fact]
    public void Section_analysis_totals_beds_lithologies_specimens_and_stations()
    {
        var lower = new StratigraphicBedDefinition { Id = "b1", Name = "Bed 1", ThicknessM = 2m, Lithology = "Limestone", FossilContent = "Brachiopods" };
        var middle = new StratigraphicBedDefinition { Id = "b2", Name = "Bed 2", ThicknessM = null, Lithology = " " };
        var upper = new StratigraphicBedDefinition { Id = "b3", Name = "Bed 3", ThicknessM = 1.5m, Lithology = "limestone", SedimentaryStructures = { "Ripples", "Burrows" } };
        upper.Horizons.Add(new StratigraphicHorizonDefinition());
        var section = new StratigraphicSectionDefinition { Id = "s1", Name = "Quarry face" };
        section.Formations.Add(new StratigraphicFormationDefinition { Name = "Verulam" });
        section.Formations[0].Members.Add(new StratigraphicMemberDefinition { Name = "Lower" });
        section.Formations[0].Members[0].Beds.AddRange(new[] { lower, middle, upper });

        var specimens = new[]
        {
            Specimen("a.json", "s1", "b3"),
            Specimen("A.JSON", "s1", "b3"),
            Specimen("b.json", "other", "b1"),
        };
        var stations = new[]
        {
            new StratigraphicStationMarker("s1", "b1", null, 0.5m, "A", "Spring 2024"),
            new StratigraphicStationMarker("s1", null, null, null, "B", "Spring 2024"),
            new StratigraphicStationMarker("s2", "b1", null, null, "C", "Spring 2024"),
        };

        StratigraphicSectionAnalysis analysis = StratigraphicSectionAnalysisService.Build(section, specimens, stations);

        Assert.Equal("Quarry face", analysis.SectionName);
        // The total is 2 + 1.5 = 3.5 m; the bed without a thickness adds nothing.
        Assert.Equal(3.5m, analysis.TotalThicknessM);
        Assert.Equal(3, analysis.BedCount);
        Assert.Equal(2, analysis.BedsWithRecordedThickness);
        Assert.Equal(2, analysis.BedsWithLithology);
        Assert.Equal(1, analysis.HorizonCount);
        // The two specimen items on b3 differ only in the case of their path and count as one
        // linked specimen overall, though the bed row counts both. The specimen in section 'other'
        // is left out.
        Assert.Equal(1, analysis.LinkedSpecimenCount);
        // Stations A and B belong to s1, while C belongs to s2 and is not counted. Only A names a
        // bed, so bed 1 shows one station.
        Assert.Equal(2, analysis.FieldStationCount);
        // Bases stack from zero: bed 1 starts at 0, bed 2 at 2, and bed 3 also at 2 because bed 2
        // has no thickness.
        Assert.Equal(new[] { 0m, 2m, 2m }, analysis.Beds.Select(bed => bed.BaseM));
        Assert.Equal(2, analysis.Beds[2].LinkedSpecimens);
        Assert.Equal(1, analysis.Beds[0].FieldStations);

        StratigraphicLithologySummary limestone = analysis.Lithologies[0];
        Assert.Equal("Limestone", limestone.Lithology);
        Assert.Equal(2, limestone.BedCount);
        // Limestone and limestone group together and hold 2 + 1.5 = 3.5 m of the 3.5 m total,
        // hence 100 percent. The blank lithology is listed as Unrecorded.
        Assert.Equal(100m, limestone.SharePercent);
        Assert.Equal("Unrecorded", analysis.Lithologies[1].Lithology);

        string[] csv = StratigraphicSectionAnalysisService.ToCsv(analysis).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        // The CSV has a header line plus one line per bed.
        Assert.Equal(4, csv.Length);
        // The row for bed 3 reads: base 2, top 3.5, thickness 1.5, lithology in its own case,
        // structures joined with '; ', empty fossil content, then 2 specimens, 1 horizon and 0
        // stations.
        Assert.Equal("\"Verulam\",\"Lower\",\"Bed 3\",2,3.5,1.5,\"limestone\",\"Ripples; Burrows\",\"\",2,1,0", csv[3]);
    }

    [Fact]
    public void Section_analysis_of_no_section_is_empty()
    {
        StratigraphicSectionAnalysis analysis = StratigraphicSectionAnalysisService.Build(null, Array.Empty<StratigraphicSpecimenListItem>(), Array.Empty<StratigraphicStationMarker>());

        Assert.Empty(analysis.Beds);
        Assert.Equal(0m, analysis.TotalThicknessM);
    }

    private static StratigraphicSpecimenListItem Specimen(string path, string sectionId, string bedId) =>
        new(path, "INV-" + path, "Taxon", "Brachiopoda", path, new StratigraphicSpecimenPosition { SectionId = sectionId, BedId = bedId });
}
