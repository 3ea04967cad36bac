using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Distribution;
using CalteMex.Storage;

namespace CalteMex.Tests.Collections;

/// <summary>
/// A temporary CalteMex data folder: the shared layout (registry, backups, temp) and the record
/// history are pointed at it for the test's length, then it is deleted.
/// </summary>
internal sealed class CollectionTestFolder : IDisposable
{
    public CollectionTestFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "caltemex-collections-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        CalteMexPaths.DataRoot = Root;
        CalteMexStoragePaths.Reload();
    }

    public string Root { get; }

    public string Combine(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

    public static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Sets up the collection Jurassic Coast (JC) in this folder, with its site Charmouth and that site's profiles.</summary>
    public CollectionSetupPlan CreateJurassicCoast()
    {
        var plan = new CollectionSetupPlan
        {
            Collection = new CollectionDefinition { Name = "Jurassic Coast", CollectionCode = "JC", DataFolder = Combine("JC"), OwnershipCategory = CollectionOwnershipCategory.Personal },
            Sites = { new SiteSetupDefinition { SiteName = "Charmouth", GeologyProfile = "Charmouth Geology", TaxonomyProfile = "Charmouth Taxonomy" } }
        };
        new CollectionSetupExecutionService().Execute(plan, null, new List<CollectionDefinition>());
        return plan;
    }

    public void Dispose()
    {
        CalteMexPaths.DataRoot = null!;
        CalteMexStoragePaths.Reload();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
