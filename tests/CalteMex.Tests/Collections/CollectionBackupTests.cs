/*
 * Tests that a single collection's backup restores into a new registered collection, that cut-off
 * or wrong-kind archives are refused before any folder is created, and that an environment backup
 * restores its collections and rejects a collection archive. Each test gets a temporary data
 * folder from CollectionTestFolder, registers one collection with two data files through
 * CreateRegisteredCollection, writes an archive, and then restores or inspects it. The xUnit
 * collection attribute runs these tests one at a time with the other tests that repoint the shared
 * data root.
 */
using CalteMex.Collections;
using CalteMex.Collections.Backup;

namespace CalteMex.Tests.Collections;

[Collection("CalteMex data folder")]
public class CollectionBackupTests
{
    /// <summary>
    /// Writes one file under Fossils and one under Sites, registers the collection as active in a
    /// catalog, and saves that catalog to a registry file in the test folder, so a restore has a
    /// store to add to. The two files give the backup manifest a FileCount of 2.
    /// </summary>
    private static (CollectionCatalog Catalog, CollectionStore Store, CollectionDefinition Collection) CreateRegisteredCollection(CollectionTestFolder folder)
    {
        string dataFolder = folder.Combine("Collections", "Ammonites");
        CollectionTestFolder.WriteFile(Path.Combine(dataFolder, "Fossils", "AM-1.json"), "{\"id\":\"AM-1\"}");
        CollectionTestFolder.WriteFile(Path.Combine(dataFolder, "Sites", "Quarry.json"), "{\"site\":\"Quarry\"}");
        var collection = new CollectionDefinition { Name = "Ammonites", CollectionCode = "AMM", DataFolder = dataFolder, OwnershipCategory = CollectionOwnershipCategory.Personal };
        var catalog = new CollectionCatalog { Collections = { collection }, ActiveCollectionId = collection.Id };
        var store = new CollectionStore(folder.Combine("System", "collections.json"));
        store.Save(catalog);
        return (catalog, store, collection);
    }

    [Fact]
    public async Task Backup_is_restored_as_a_new_collection_into_an_empty_folder()
    {
        using var folder = new CollectionTestFolder();
        var (catalog, store, collection) = CreateRegisteredCollection(folder);
        string backupFile = folder.Combine("Backups", "ammonites.fossilbackup");

        CollectionBackupResult backup = await new CollectionBackupService().CreateBackupAsync(collection, backupFile);
        string destination = folder.Combine("Restored", "Ammonites");
        // The catalog is passed so the copy can be registered. The options rename it, and the
        // asserts below show it gets a fresh id while reporting the source id as
        // OriginalCollectionId.
        CollectionRestoreResult restored = await new CollectionRestoreService(store).RestoreAsNewAsync(
            backupFile, destination, catalog, new CollectionRestoreOptions { CollectionName = "Ammonites copy" });

        Assert.Equal(2, backup.Manifest.FileCount);
        Assert.Equal("{\"id\":\"AM-1\"}", File.ReadAllText(Path.Combine(destination, "Fossils", "AM-1.json")));
        Assert.Equal("{\"site\":\"Quarry\"}", File.ReadAllText(Path.Combine(destination, "Sites", "Quarry.json")));
        Assert.Equal(collection.Id, restored.OriginalCollectionId);
        Assert.NotEqual(collection.Id, restored.RestoredCollectionId);
        // A fresh CollectionStore reads the registry file back from disk, so this proves the
        // restored entry was saved and not only added in memory.
        CollectionDefinition registered = new CollectionStore(store.RegistryFilePath).Load().Find(restored.RestoredCollectionId)!;
        Assert.Equal("Ammonites copy", registered.Name);
        // GetFullPath on both sides compares the paths after normalization, not as raw strings.
        Assert.Equal(Path.GetFullPath(destination), Path.GetFullPath(registered.DataFolder));
    }

    [Fact]
    public async Task Damaged_or_foreign_archives_are_refused_before_anything_is_extracted()
    {
        using var folder = new CollectionTestFolder();
        var (catalog, store, collection) = CreateRegisteredCollection(folder);
        string backupFile = folder.Combine("Backups", "ammonites.fossilbackup");
        await new CollectionBackupService().CreateBackupAsync(collection, backupFile);

        // A cut-off copy, and a zip of another kind (an environment backup has no collection manifest).
        string damaged = folder.Combine("Backups", "damaged.fossilbackup");
        byte[] bytes = File.ReadAllBytes(backupFile);
        // Dropping the last 40 bytes removes the zip's end-of-central-directory record, so the
        // archive can't be read as a whole.
        File.WriteAllBytes(damaged, bytes.Take(bytes.Length - 40).ToArray());
        string foreign = folder.Combine("Backups", "foreign.fossilbackup");
        // The environment backup is moved to a .fossilbackup name, so the extension alone can't
        // mark it as foreign to the validator.
        File.Move((await new CalteMexBackupService().CreateBackupAsync(
            catalog, folder.Combine("Backups", "all.fcbak"), new CalteMexBackupOptions { Scope = CalteMexBackupScope.AllCollections })).BackupFilePath, foreign);

        var validator = new CollectionBackupValidator();
        // The intact original must pass, so the failures below come from the damage and the
        // foreign content, not from a validator that rejects everything.
        Assert.True(validator.Validate(backupFile).IsValid);
        Assert.False(validator.Validate(damaged).IsValid);
        Assert.Contains(validator.Validate(foreign).Errors, e => e.Contains("not a CalteMex collection backup"));

        var restore = new CollectionRestoreService(store);
        foreach (string archiveFile in new[] { damaged, foreign })
        {
            string destination = folder.Combine("Restored", Path.GetFileNameWithoutExtension(archiveFile));
            // Each bad archive must throw InvalidDataException and leave no destination folder, so
            // validation happens before any directory is created.
            await Assert.ThrowsAsync<InvalidDataException>(() => restore.RestoreAsNewAsync(archiveFile, destination, catalog));
            Assert.False(Directory.Exists(destination));
        }
        // The caller's catalog still holds only the original collection, so a failed restore
        // registers nothing.
        Assert.Single(catalog.Collections);
    }

    [Fact]
    public async Task Environment_backup_restores_its_collections_and_refuses_a_collection_backup()
    {
        using var folder = new CollectionTestFolder();
        var (catalog, store, collection) = CreateRegisteredCollection(folder);
        string backupFile = folder.Combine("Backups", "all.fcbak");

        CalteMexBackupResult backup = await new CalteMexBackupService().CreateBackupAsync(
            catalog, backupFile, new CalteMexBackupOptions { Scope = CalteMexBackupScope.AllCollections });
        var emptyCatalog = new CollectionCatalog();
        // Unlike RestoreAsNewAsync above, this restore keeps the collection's original Id, as the
        // assert on copy.Id checks.
        CalteMexRestoreResult restored = await new CalteMexRestoreService(store).RestoreAsync(
            backupFile, emptyCatalog, new CalteMexRestoreOptions());

        Assert.Equal(1, restored.CollectionsRestored);
        CollectionDefinition copy = Assert.Single(emptyCatalog.Collections);
        Assert.Equal(collection.Id, copy.Id);
        // The path is built from the restored entry's DataFolder, so this checks that the files
        // landed where the registry entry points.
        Assert.Equal("{\"id\":\"AM-1\"}", File.ReadAllText(Path.Combine(copy.DataFolder, "Fossils", "AM-1.json")));

        string collectionBackup = folder.Combine("Backups", "one.fossilbackup");
        await new CollectionBackupService().CreateBackupAsync(collection, collectionBackup);
        // Inspect rejects the collection archive and accepts its own, so neither kind of backup is
        // taken for the other.
        Assert.False(new CalteMexBackupService().Inspect(collectionBackup).IsValid);
        Assert.True(new CalteMexBackupService().Inspect(backup.BackupFilePath).IsValid);
    }
}
