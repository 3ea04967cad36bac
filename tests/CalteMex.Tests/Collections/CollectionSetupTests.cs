/*
 * Tests collection setup and modification on a temporary data folder. NewPlan describes the
 * Jurassic Coast collection with one site and its profiles, and CreateCollection runs that plan,
 * adds the collection to a catalog and saves the catalog as the registry. The tests check the
 * created folders, site and registry entry, and that a second setup of the same folder is refused;
 * that a modification plan renames one site and adds another, and Rollback brings back the
 * original site; and that creating a dropdown profile whose name maps to an existing file returns
 * that file unchanged.
 */
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Collections.Structure;

namespace CalteMex.Tests.Collections;

[Collection("CalteMex data folder")]
public class CollectionSetupTests
{
    /// <summary>
    /// Each call builds a new plan with a new CollectionDefinition object, so a second plan for the
    /// same folder describes a second collection.
    /// </summary>
    private static CollectionSetupPlan NewPlan(string dataFolder) => new()
    {
        Collection = new CollectionDefinition { Name = "Jurassic Coast", CollectionCode = "JC", DataFolder = dataFolder, OwnershipCategory = CollectionOwnershipCategory.Personal },
        Defaults = new CollectionSetupDefaults { DropdownProfile = "Coast Dropdown" },
        Sites =
        {
            new SiteSetupDefinition
            {
                SiteName = "Charmouth",
                FormationName = "Charmouth Mudstone",
                GeologyProfile = "Charmouth Geology",
                TaxonomyProfile = "Charmouth Taxonomy",
                Location = new SiteLocationSetup { Country = "United Kingdom", ProvinceState = "Dorset" }
            }
        }
    };

    private static (CollectionDefinition Collection, CollectionStore Store, CollectionCatalog Catalog) CreateCollection(CollectionTestFolder folder)
    {
        CollectionSetupPlan plan = NewPlan(folder.Combine("Collections", "Jurassic Coast"));
        var store = new CollectionStore(folder.Combine("System", "collections.json"));
        var catalog = new CollectionCatalog();
        // Execute sees the catalog list without the new collection, which is added only after
        // Execute returns.
        new CollectionSetupExecutionService().Execute(plan, null, catalog.Collections);
        catalog.Collections.Add(plan.Collection);
        store.Save(catalog);
        return (plan.Collection, store, catalog);
    }

    [Fact]
    public void A_new_collection_gets_its_folders_and_first_site_and_is_found_in_the_registry()
    {
        using var folder = new CollectionTestFolder();
        var (collection, store, catalog) = CreateCollection(folder);

        var paths = new CollectionPaths(collection.DataFolder);
        // Each standard folder is asserted on its own, with its path as the failure message, so a
        // missing folder is named.
        Assert.All(paths.GetStandardFolders(), standard => Assert.True(Directory.Exists(standard), standard));
        CollectionStructureSnapshot snapshot = new CollectionStructureService(null, null).Load(collection);
        CollectionStructureSite site = Assert.Single(snapshot.Sites);
        Assert.Equal("Charmouth", site.Name);
        Assert.Equal("Charmouth Geology", site.GeologyProfile);
        Assert.Equal("Jurassic Coast", new CollectionStore(store.RegistryFilePath).Load().Find(collection.Id)!.Name);

        // The same folder can't be set up twice, nor registered under a second collection.
        CollectionSetupPlan again = NewPlan(collection.DataFolder);
        // Preflight reports the clash as an invalid result, while Execute with the same plan
        // throws; the collection is now both registered and on disk.
        Assert.False(new CollectionSetupExecutionService().Preflight(again, null, catalog.Collections).IsValid);
        Assert.Throws<InvalidOperationException>(() => new CollectionSetupExecutionService().Execute(again, null, catalog.Collections));
    }

    [Fact]
    public void Modifying_a_collection_renames_and_adds_sites_and_rolls_back_to_the_original_files()
    {
        using var folder = new CollectionTestFolder();
        var (collection, _, _) = CreateCollection(folder);
        var structure = new CollectionStructureService(null, null);
        CollectionStructureSnapshot snapshot = structure.Load(collection);
        CollectionStructureSite charmouth = Assert.Single(snapshot.Sites);
        SiteSetupDefinition renamed = charmouth.ToSetupDefinition();
        renamed.SiteName = "Black Ven";
        // The original and updated collection are the same object, so only the sites change.
        var plan = new CollectionModificationPlan { OriginalCollection = collection, UpdatedCollection = collection };
        // A Modified entry points at the existing site file through OriginalFilePath; the New
        // entry below has no file yet.
        plan.Sites.Add(new CollectionSiteModification { ChangeKind = CollectionSiteChangeKind.Modified, OriginalFilePath = charmouth.FilePath, Original = charmouth.ToSetupDefinition(), Current = renamed });
        plan.Sites.Add(new CollectionSiteModification { ChangeKind = CollectionSiteChangeKind.New, Current = new SiteSetupDefinition { SiteName = "Seatown", GeologyProfile = "Charmouth Geology", TaxonomyProfile = "Charmouth Taxonomy" } });

        var service = new CollectionModificationExecutionService();
        CollectionModificationExecutionResult result = service.Execute(snapshot, plan);

        // The two changes are the rename and the new site, one for each entry in the plan.
        Assert.Equal(2, result.ChangedSiteCount);
        Assert.Equal(new[] { "Black Ven", "Seatown" }, structure.Load(collection).Sites.Select(s => s.Name).OrderBy(n => n));
        // Rollback works from the execution result alone and undoes both changes, leaving just
        // Charmouth.
        service.Rollback(result);
        Assert.Equal("Charmouth", Assert.Single(structure.Load(collection).Sites).Name);
    }

    [Fact]
    public void A_new_dropdown_profile_under_the_name_of_an_existing_one_keeps_its_edited_entries()
    {
        using var folder = new CollectionTestFolder();
        var service = new CollectionProfileSetupService();
        string profile = service.CreateGenericDropdownProfile(folder.Combine("Dropdown"), "Coast Dropdown");
        // The generated profile contains the entry Volunteer. It is edited on disk to see whether
        // a second create overwrites it.
        string edited = File.ReadAllText(profile).Replace("\"Volunteer\"", "\"Dorset Volunteer\"");
        File.WriteAllText(profile, edited);

        // "Coast Dropdown." is stored under the same file name.
        Assert.Equal(profile, service.CreateGenericDropdownProfile(folder.Combine("Dropdown"), "Coast Dropdown."));
        Assert.Contains("Dorset Volunteer", File.ReadAllText(profile));
    }
}
