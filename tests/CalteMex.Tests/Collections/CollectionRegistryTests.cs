/*
 * Checks how the registry store and CollectionDataPathProvider treat paths while a collection's
 * paths are set globally: a registry saved then must still give the data folder when it is loaded
 * with no paths set, and a file under a collection kept at a drive root is stored relative to that
 * root. Each test clears the provider in a finally block, so later tests start with no paths set.
 */
using CalteMex.Collections;

namespace CalteMex.Tests.Collections;

[Collection("CalteMex data folder")]
public class CollectionRegistryTests
{
    [Fact]
    public void The_registry_saved_while_a_collection_is_active_keeps_its_data_folder_for_the_next_start()
    {
        using var folder = new CollectionTestFolder();
        string dataFolder = folder.Combine("Elsewhere", "Jurassic Coast");
        Directory.CreateDirectory(dataFolder);
        var collection = new CollectionDefinition { Name = "Jurassic Coast", CollectionCode = "JC", DataFolder = dataFolder };
        var store = new CollectionStore(folder.Combine("System", "collections.json"));
        var catalog = new CollectionCatalog { ActiveCollectionId = collection.Id };
        catalog.Collections.Add(collection);

        // The program sets the active collection's paths, then saves the registry (Modify Collection).
        CollectionDataPathProvider.SetPaths(new CollectionPaths(dataFolder));
        try
        {
            // Saving while the provider holds this folder is the case under test.
            store.Save(catalog);
        }
        finally
        {
            CollectionDataPathProvider.Clear();
        }

        // The next start reads the registry with no active collection yet.
        Assert.Equal(Path.GetFullPath(dataFolder), Path.GetFullPath(new CollectionStore(store.RegistryFilePath).Load().Find(collection.Id)!.DataFolder));
    }

    [Fact]
    public void A_file_of_a_collection_kept_at_the_root_of_a_drive_is_stored_relative_to_it()
    {
        using var folder = new CollectionTestFolder();
        string driveRoot = Path.GetPathRoot(folder.Root)!;
        CollectionDataPathProvider.SetPaths(new CollectionPaths(driveRoot));
        try
        {
            // A drive root such as C:\ or / already ends in a separator, so the expected result
            // has no leading separator.
            Assert.Equal(Path.Combine("Images", "AM-1.jpg"), CollectionDataPathProvider.NormalizeForStorage(Path.Combine(driveRoot, "Images", "AM-1.jpg")));
        }
        finally
        {
            CollectionDataPathProvider.Clear();
        }
    }
}
