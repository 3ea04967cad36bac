/*
 * Checks the geology catalog validator and the age repair service on small catalogs built in
 * memory. One test mixes valid and invalid units to show that only the bad record is flagged and
 * that errors sort before warnings. Another packs a parent cycle, an inverted rank, reversed age
 * boundaries and an id reused as a legacy alias into one catalog. The last runs the age repair
 * twice on a bare Toarcian age and confirms that the repaired catalog validates without errors.
 */
using CalteMex.Geology.Domain;
using CalteMex.Geology.Services;

namespace CalteMex.Tests.Geology;

public class GeologyCatalogValidatorTests
{
    [Fact]
    public void Validator_flags_an_invalid_unit_and_passes_a_valid_one()
    {
        var catalog = new GeologyCatalog();
        catalog.GeologicalUnits.Add(new GeologicalUnit { Id = "grp", Name = "Trenton Group", Rank = GeologicalUnitRank.Group });
        catalog.GeologicalUnits.Add(new GeologicalUnit { Id = "fm", Name = "Verulam Formation", Rank = GeologicalUnitRank.Formation, ParentUnitId = "grp" });
        catalog.GeologicalUnits.Add(new GeologicalUnit { Id = "bad", Name = " ", Rank = GeologicalUnitRank.Member, ParentUnitId = "missing", LithologyIds = { "lith-x" } });

        IReadOnlyList<GeologyValidationIssue> issues = new GeologyCatalogValidator().Validate(catalog);

        // Every issue names 'bad', so the Formation 'fm' under the Group 'grp' passes as a parent
        // link and a rank order.
        Assert.All(issues, issue => Assert.Equal("bad", issue.RecordId));
        Assert.Contains(issues, issue => issue.Severity == GeologyValidationSeverity.Error && issue.Message == "Name is required.");
        Assert.Contains(issues, issue => issue.Severity == GeologyValidationSeverity.Error && issue.Message.Contains("Parent unit 'missing' does not exist."));
        // A missing parent is an error, but a missing lithology reference is only a warning.
        Assert.Contains(issues, issue => issue.Severity == GeologyValidationSeverity.Warning && issue.Message.Contains("lithology 'lith-x'"));
        // Errors sort before warnings.
        Assert.Equal(GeologyValidationSeverity.Error, issues[0].Severity);
    }

    [Fact]
    public void Validator_reports_cycles_inverted_ranks_and_ids_shared_through_legacy_aliases()
    {
        var catalog = new GeologyCatalog();
        catalog.GeologicalUnits.Add(new GeologicalUnit { Id = "a", Name = "A", Rank = GeologicalUnitRank.Formation, ParentUnitId = "b" });
        catalog.GeologicalUnits.Add(new GeologicalUnit { Id = "b", Name = "B", Rank = GeologicalUnitRank.Bed, ParentUnitId = "a" });
        catalog.StratigraphicAges.Add(new StratigraphicAge { Id = "jur", Name = "Jurassic", Rank = StratigraphicAgeRank.Period, OlderBoundaryMa = 145m, YoungerBoundaryMa = 201.4m });
        catalog.Lithologies.Add(new Lithology { Id = "lime", Name = "Limestone", LegacyIds = { " A " } });

        IReadOnlyList<GeologyValidationIssue> issues = new GeologyCatalogValidator().Validate(catalog);

        // Units 'a' and 'b' name each other as parent, and the cycle is reported once for each of
        // them.
        Assert.Equal(2, issues.Count(issue => issue.Message == "Circular parent hierarchy detected."));
        Assert.Contains(issues, issue => issue.RecordId == "a" && issue.Message == "Unusual rank relationship: Formation under Bed.");
        // The older boundary of 145 Ma is below the younger one of 201.4 Ma, the reverse of the
        // required order.
        Assert.Contains(issues, issue => issue.RecordId == "jur" && issue.Message.StartsWith("OlderBoundaryMa must be greater"));
        // The lithology alias ' A ' matches unit id 'a' once it is trimmed and compared without
        // case, and two issues carry that id.
        Assert.Equal(2, issues.Count(issue => issue.Message.Contains("Catalog ID or legacy alias 'a'")));
    }

    [Fact]
    public void Age_repair_classifies_ranks_and_creates_missing_parents_once()
    {
        var catalog = new GeologyCatalog();
        catalog.StratigraphicAges.Add(new StratigraphicAge { Id = "toar", Name = "Toarcian" });

        StratigraphicAgeRepairResult first = StratigraphicAgeClassificationService.RepairCatalog(catalog);
        // A second repair on the already repaired catalog is expected to change nothing.
        StratigraphicAgeRepairResult second = StratigraphicAgeClassificationService.RepairCatalog(catalog);

        StratigraphicAge toarcian = catalog.StratigraphicAges.Single(age => age.Id == "toar");
        Assert.Equal(StratigraphicAgeRank.Stage, toarcian.Rank);
        StratigraphicAge parent = catalog.StratigraphicAges.Single(age => age.Id == toarcian.ParentAgeId);
        Assert.Equal("Early Jurassic", parent.Name);
        // The four created parents follow the Toarcian in catalog order, from the broadest age
        // down to its immediate parent.
        Assert.Equal(new[] { "Phanerozoic", "Mesozoic", "Jurassic", "Early Jurassic" },
            catalog.StratigraphicAges.Where(age => age.Id != "toar").Select(age => age.Name));
        Assert.Equal(4, first.ParentsCreated);
        Assert.False(second.Changed);
        Assert.DoesNotContain(new GeologyCatalogValidator().Validate(catalog), issue => issue.Severity == GeologyValidationSeverity.Error);
    }
}
