/*
 * Tests the JSON geology catalog store and the migration from legacy dropdown profiles. Each test
 * works in its own temporary folder, which Dispose deletes. The store tests cover file naming, a
 * first save, a second save that leaves a dated backup, loading, profile discovery, and loading of
 * missing and malformed files. The migration tests feed hand-written dropdown JSON into
 * GeologyMigrationService and read the written catalog back through the store, so both sides must
 * agree on the file format. They also check that the source profile stays byte for byte as it was,
 * and how reruns and bad input are handled.
 */
using CalteMex.Geology.Domain;
using CalteMex.Geology.Migration;
using CalteMex.Geology.Persistence;

namespace CalteMex.Tests.Geology;

public sealed class GeologyStoreAndMigrationTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "caltemex-geology-" + Guid.NewGuid().ToString("N"));

    public GeologyStoreAndMigrationTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Store_saves_and_loads_a_catalog_and_keeps_a_dated_backup_of_the_previous_file()
    {
        var store = new JsonGeologyCatalogStore();
        // The profile name 'Ottawa/Valley.' is expected to become the file Ottawa_Valley.json: the
        // slash becomes an underscore and the trailing dot is dropped.
        string path = store.BuildProfileFilePath(_root, "Ottawa/Valley.");
        var catalog = new GeologyCatalog();
        // The id is given with spaces around it, and the loaded age is expected to carry the
        // trimmed id 'ord'.
        catalog.StratigraphicAges.Add(new StratigraphicAge { Id = " ord ", Name = "Ordovician", Rank = StratigraphicAgeRank.Period, OlderBoundaryMa = 485.4m });
        catalog.GeologicalUnits.Add(new GeologicalUnit { Id = "verulam", Name = "Verulam Formation", Rank = GeologicalUnitRank.Formation, StratigraphicAgeIds = { "ord" } });

        store.Save(path, catalog);
        catalog.Lithologies.Add(new Lithology { Id = "lime", Name = "Limestone" });
        // Only this second save has an earlier file to replace. The first save had nothing to back
        // up, which is why exactly one backup file is expected.
        store.Save(path, catalog);
        GeologyCatalogLoadResult loaded = store.Load(path);

        Assert.Equal(Path.Combine(_root, "Ottawa_Valley.json"), path);
        Assert.True(loaded.FileExists);
        Assert.True(loaded.IsValidJson);
        Assert.Equal("Ottawa_Valley", loaded.Catalog.Profile.Name);
        StratigraphicAge age = Assert.Single(loaded.Catalog.StratigraphicAges);
        Assert.Equal("ord", age.Id);
        Assert.Equal(485.4m, age.OlderBoundaryMa);
        Assert.Equal(GeologicalUnitRank.Formation, Assert.Single(loaded.Catalog.GeologicalUnits).Rank);
        Assert.Single(loaded.Catalog.Lithologies);
        // Ranks are written as their names, not as numbers.
        Assert.Contains("\"Rank\": \"Formation\"", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "Backups"), "Ottawa_Valley_*.json"));
        Assert.Equal(new[] { "Ottawa_Valley" }, store.DiscoverProfiles(_root).Select(profile => profile.ProfileName));
    }

    [Fact]
    public void Store_reports_a_missing_file_and_a_malformed_one()
    {
        var store = new JsonGeologyCatalogStore();
        string broken = Path.Combine(_root, "Broken.json");
        File.WriteAllText(broken, "{ \"GeologicalUnits\": [ ");

        GeologyCatalogLoadResult missing = store.Load(Path.Combine(_root, "Absent.json"));
        GeologyCatalogLoadResult malformed = store.Load(broken);

        // A missing file is not an error: it counts as valid JSON and yields an empty catalog
        // named after the file.
        Assert.False(missing.FileExists);
        Assert.True(missing.IsValidJson);
        Assert.Equal("Absent", missing.Catalog.Profile.Name);
        Assert.True(malformed.FileExists);
        Assert.False(malformed.IsValidJson);
        Assert.False(string.IsNullOrWhiteSpace(malformed.ErrorMessage));
        // A malformed file gives an error message and an empty catalog rather than a partial one.
        Assert.Empty(malformed.Catalog.GeologicalUnits);
    }

    [Fact]
    public void Migration_turns_a_legacy_dropdown_profile_into_a_geology_catalog_and_leaves_the_source_unchanged()
    {
        string dropdownPath = Path.Combine(_root, "Dropdowns", "Quarry.json");
        Directory.CreateDirectory(Path.GetDirectoryName(dropdownPath)!);
        File.WriteAllText(dropdownPath, """
        {
          "CalteMex": {
            "Dropdowns": {
              "Group": { "Items": [ { "Id": "g1", "Label": "Trenton Group" } ] },
              "Formation": { "Items": [ { "Id": "f1", "Label": "Verulam Formation (Trenton Group)" }, { "Id": "f2", "Label": "" } ] },
              "Period": { "Items": [ { "Id": "p1", "Label": "Ordovician" } ] },
              "GeologicalPeriods": { "Items": [ { "Id": "old-p1", "Label": "ordovician" } ] },
              "RockType": { "Items": [ { "Id": "r1", "Label": "Limestone" }, { "Id": "r2", "Label": "Fossiliferous Limestone" } ] },
              "DepositionalEnvironment": { "Items": [ { "Id": "e1", "Label": "Shallow marine shelf" } ] },
              "Region": { "Items": [ { "Id": "reg1", "Label": "Ottawa Valley" } ] }
            }
          }
        }
        """);
        byte[] sourceBefore = File.ReadAllBytes(dropdownPath);
        string geologyPath = Path.Combine(_root, "Geology", "Quarry.json");

        // The source holds a formation label with its group in brackets, an item with an empty
        // label, and the same period under two list names in different case. It also has a rock
        // type that extends another, a marine environment and a region.
        GeologyMigrationProfileReport report = new GeologyMigrationService().MigrateProfile(dropdownPath, geologyPath);

        Assert.True(report.Succeeded, report.ErrorMessage);
        Assert.Equal(sourceBefore, File.ReadAllBytes(dropdownPath));
        Assert.Equal(report.SourceSha256Before, report.SourceSha256After);
        Assert.True(File.Exists(report.JsonReportPath));
        Assert.True(File.Exists(Path.Combine(report.BackupDirectory!, "Dropdown-source.json")));
        Assert.Contains(report.Warnings, warning => warning.Contains("'f2' has no label"));
        // The only merge joins Ordovician from Period with ordovician from GeologicalPeriods, so
        // old-p1 survives as a legacy id of the single age.
        Assert.Equal(1, report.MergedCount);

        GeologyCatalog catalog = new JsonGeologyCatalogStore().Load(geologyPath).Catalog;
        GeologicalUnit group = catalog.GeologicalUnits.Single(unit => unit.Id == "g1");
        GeologicalUnit formation = catalog.GeologicalUnits.Single(unit => unit.Id == "f1");
        // The bracketed group is cut from the name and becomes the parent link, while the full
        // label is kept as a synonym.
        Assert.Equal("Verulam Formation", formation.Name);
        Assert.Equal(group.Id, formation.ParentUnitId);
        Assert.Contains("Verulam Formation (Trenton Group)", formation.Synonyms);
        StratigraphicAge period = Assert.Single(catalog.StratigraphicAges);
        Assert.Contains("old-p1", period.LegacyIds);
        Assert.Equal("r1", catalog.Lithologies.Single(lithology => lithology.Id == "r2").ParentLithologyId);
        Assert.Equal("Marine", Assert.Single(catalog.Environments).Realm);
        Assert.Equal(GeologicalLocalityKind.Region, Assert.Single(catalog.Localities).Kind);
        GeologySource source = Assert.Single(catalog.Sources);
        Assert.Equal(GeologySourceType.LegacyDropdown, source.SourceType);
        // Every migrated unit carries exactly one source link, to the single legacy dropdown
        // source.
        Assert.All(catalog.GeologicalUnits, unit => Assert.Equal(source.Id, Assert.Single(unit.SourceLinks).SourceId));
    }

    [Fact]
    public void Migrating_a_profile_again_keeps_one_age_for_an_unmatched_legacy_epoch()
    {
        string dropdownPath = Path.Combine(_root, "Dropdowns", "Cliffs.json");
        Directory.CreateDirectory(Path.GetDirectoryName(dropdownPath)!);
        File.WriteAllText(dropdownPath, """
        { "CalteMex": { "Dropdowns": { "GeologicalEpoch": { "Items": [ { "Id": "ep1", "Label": "Blue Lias beds" } ] } } } }
        """);
        string geologyPath = Path.Combine(_root, "Geology", "Cliffs.json");
        var service = new GeologyMigrationService();

        service.MigrateProfile(dropdownPath, geologyPath);
        // The second run migrates into the catalog written by the first one, and the unmatched
        // epoch label must not produce a second age.
        GeologyMigrationProfileReport second = service.MigrateProfile(dropdownPath, geologyPath);

        Assert.True(second.Succeeded, second.ErrorMessage);
        StratigraphicAge age = Assert.Single(new JsonGeologyCatalogStore().Load(geologyPath).Catalog.StratigraphicAges);
        Assert.Equal("ep1", age.Id);
    }

    [Fact]
    public void Migration_refuses_to_drop_legacy_lists_and_reports_a_source_without_dropdowns()
    {
        string notDropdowns = Path.Combine(_root, "Other.json");
        File.WriteAllText(notDropdowns, "{ \"Sites\": [] }");
        var service = new GeologyMigrationService();

        // Dropping the legacy lists is refused with an exception before any report exists. With
        // the default options, the same source gives a failed report instead.
        Assert.Throws<NotSupportedException>(() => service.MigrateProfile(notDropdowns, Path.Combine(_root, "G.json"), new GeologyMigrationOptions { RetainLegacyDropdownLists = false }));
        GeologyMigrationProfileReport report = service.MigrateProfile(notDropdowns, Path.Combine(_root, "G.json"));

        Assert.False(report.Succeeded);
        Assert.Equal("The source JSON does not contain a Dropdowns catalog.", report.ErrorMessage);
        // A failed migration writes no target catalog.
        Assert.False(File.Exists(Path.Combine(_root, "G.json")));
    }
}
