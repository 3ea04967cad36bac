/*
 * Tests the restructuring service on a collection set up in a temporary folder. A geology profile
 * that no site uses is reported by the audit and moved into an _Archive folder by the archive
 * plan, and running the same plan again after the disk has changed is refused. A profile migration
 * that leaves specimens on the old profile name is refused when the plan is built, and the profile
 * file stays in place.
 */
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Collections.Structure;
using CalteMex.Collections.Structure.Restructuring;

namespace CalteMex.Tests.Collections;

[Collection("CalteMex data folder")]
public class CollectionRestructuringTests
{
    [Fact]
    public void An_unused_profile_the_audit_reports_is_archived_by_its_plan_and_a_stale_plan_is_refused()
    {
        using var folder = new CollectionTestFolder();
        var plan = new CollectionSetupPlan
        {
            Collection = new CollectionDefinition { Name = "Coast", DataFolder = folder.Combine("Coast"), OwnershipCategory = CollectionOwnershipCategory.Personal },
            Sites = { new SiteSetupDefinition { SiteName = "Charmouth", GeologyProfile = "Charmouth Geology", TaxonomyProfile = "Charmouth Taxonomy" } }
        };
        new CollectionSetupExecutionService().Execute(plan);
        var structure = new CollectionStructureService(null, null);
        var paths = new CollectionPaths(plan.Collection.DataFolder);
        // CreateProfile returns the new profile's file path, which is used below to check that the
        // file has moved.
        string spare = structure.CreateProfile(paths, CollectionProfileKind.Geology, "Spare Geology");
        var service = new CollectionRestructuringService();

        CollectionStructureSnapshot before = structure.Load(plan.Collection);
        // Charmouth Geology is named by the site, so the only unused geology profile the audit can
        // report is the spare one.
        Assert.Equal("Spare Geology", Assert.Single(service.Audit(before).UnusedProfiles, p => p.Kind == CollectionProfileKind.Geology).ProfileName);
        CollectionRestructuringPlan archive = service.BuildArchiveUnusedProfilesPlan(before);
        CollectionRestructuringExecutionResult result = service.Execute(before, archive);

        Assert.True(result.Success, result.Message);
        Assert.False(File.Exists(spare));
        // Archiving moves the file to _Archive in the geology folder and appends .archived to its
        // name.
        Assert.True(File.Exists(Path.Combine(paths.GeologyFolder, "_Archive", "Spare Geology.json.archived")));
        Assert.True(File.Exists(result.ReportPath));
        CollectionStructureSnapshot after = structure.Load(plan.Collection);
        Assert.Empty(service.Audit(after).UnusedProfiles);
        Assert.Contains(after.Profiles, p => p.Name == "Charmouth Geology" && p.Exists);
        // The preview no longer matches the disk, so nothing is applied a second time.
        Assert.ThrowsAny<InvalidOperationException>(() => service.Execute(before, archive));
    }

    [Fact]
    public void A_profile_still_used_by_specimens_left_out_of_a_migration_is_not_renamed_away()
    {
        using var folder = new CollectionTestFolder();
        CollectionSetupPlan setup = folder.CreateJurassicCoast();
        var paths = new CollectionPaths(setup.Collection.DataFolder);
        // The specimen record names Charmouth Geology in record_identity, so a specimen uses the
        // profile as well as the site.
        CollectionTestFolder.WriteFile(Path.Combine(paths.FossilsFolder, "JC-1.json"), "{\"record_identity\":{\"geology_profile\":\"Charmouth Geology\"}}");
        CollectionStructureSnapshot snapshot = new CollectionStructureService(null, null).Load(setup.Collection);
        string source = snapshot.Profiles.Single(p => p.Kind == CollectionProfileKind.Geology && p.Name == "Charmouth Geology").FilePath;

        // Only the sites move to the new name; the specimen keeps "Charmouth Geology".
        var request = new ProfileReferenceMigrationRequest { Kind = CollectionProfileKind.Geology, SourceProfileName = "Charmouth Geology", TargetProfileName = "Dorset Geology", UpdateSpecimens = false };
        // Building the plan itself throws, so the refusal comes before any file is touched, as the
        // next assert confirms.
        Assert.ThrowsAny<InvalidOperationException>(() => new CollectionRestructuringService().BuildProfileMigrationPlan(snapshot, request));
        Assert.True(File.Exists(source));
    }
}
