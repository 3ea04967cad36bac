using CalteMex.Collections;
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
        var collection = new CollectionDefinition { Name = "Coast", DataFolder = folder.Combine("Coast"), OwnershipCategory = CollectionOwnershipCategory.Personal };
        var paths = new CollectionPaths(collection.DataFolder);
        string used = Path.Combine(paths.GeologyFolder, "Charmouth Geology.json");
        string spare = Path.Combine(paths.GeologyFolder, "Spare Geology.json");
        CollectionTestFolder.WriteFile(used, "{\"profile\":\"used\"}");
        CollectionTestFolder.WriteFile(spare, "{\"profile\":\"spare\"}");
        var snapshot = new CollectionStructureSnapshot { Collection = collection, Paths = paths };
        snapshot.Profiles.Add(new CollectionStructureProfile { Kind = CollectionProfileKind.Geology, Name = "Charmouth Geology", FilePath = used, SiteReferenceCount = 1 });
        snapshot.Profiles.Add(new CollectionStructureProfile { Kind = CollectionProfileKind.Geology, Name = "Spare Geology", FilePath = spare });
        var service = new CollectionRestructuringService();

        Assert.Equal("Spare Geology", Assert.Single(service.Audit(snapshot).UnusedProfiles).ProfileName);
        CollectionRestructuringPlan plan = service.BuildArchiveUnusedProfilesPlan(snapshot);
        CollectionRestructuringExecutionResult result = service.Execute(snapshot, plan);

        Assert.True(result.Success, result.Message);
        Assert.False(File.Exists(spare));
        Assert.Equal("{\"profile\":\"spare\"}", File.ReadAllText(Path.Combine(paths.GeologyFolder, "_Archive", "Spare Geology.json.archived")));
        Assert.True(File.Exists(used));
        Assert.True(File.Exists(result.ReportPath));
        // The preview no longer matches the disk, so nothing is applied a second time.
        Assert.ThrowsAny<InvalidOperationException>(() => service.Execute(snapshot, plan));
    }
}
