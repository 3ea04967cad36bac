/*
 * Turns the repository roots from older CalteMex settings into one registered collection when the
 * catalog holds none. MigrateIfNeeded returns early if any collection exists, then asks
 * TryResolveLegacyDataFolder for one shared data folder. It adds a new definition, makes it active
 * and saves the catalog, rolling the in-memory catalog back if saving throws. Folder paths are
 * normalized and compared with a platform-dependent comparer. CollectionMigrationResult reports
 * the outcome, its message and whether the folder exists on disk.
 */
using System.IO;

namespace CalteMex.Collections;

/// <summary>
/// Registers the repository that was already configured in prior CalteMex versions as
/// an immediately usable imported collection, without copying or otherwise changing any
/// existing files.
/// </summary>
public sealed class ExistingCollectionMigrationService
{
    /// <summary>
    /// Also used to spot an earlier registration by name, compared ignoring case.
    /// </summary>
    public const string MigratedCollectionName = "Existing CalteMex Collection";

    public CollectionMigrationResult MigrateIfNeeded(AppSettings settings, CollectionCatalog catalog, CollectionStore store)
    {
        ArgumentNullException.ThrowIfNull(settings, nameof(settings));
        ArgumentNullException.ThrowIfNull(catalog, nameof(catalog));
        ArgumentNullException.ThrowIfNull(store, nameof(store));

        // A null list becomes an empty one on the caller's catalog, so the count check and the
        // later Add work.
        catalog.Collections ??= [];

        // A catalog that already has a user-defined collection is authoritative.
        if (catalog.Collections.Count > 0)
        {
            return CollectionMigrationResult.NotRequired("At least one collection is already registered.");
        }

        // The member is used by its existing name, hiddenSettings.
        var dataFolder = TryResolveLegacyDataFolder(settings.hiddenSettings);
        if (string.IsNullOrWhiteSpace(dataFolder))
        {
            return CollectionMigrationResult.NotPossible(
                "A common collection data folder could not be determined from the existing CalteMex settings.");
        }

        var existing = catalog.Collections.FirstOrDefault(collection =>
            PathsEqual(collection.DataFolder, dataFolder) ||
            string.Equals(collection.Name, MigratedCollectionName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // Keeps any active collection already chosen and only fills in a missing one.
            catalog.ActiveCollectionId ??= existing.Id;
            store.Save(catalog);
            return CollectionMigrationResult.NotRequired(
                "The existing CalteMex collection has already been registered.", existing);
        }

        // One timestamp is read so the created and modified times start out identical.
        var now = DateTime.UtcNow;
        var collection = new CollectionDefinition
        {
            Id = Guid.NewGuid(),
            Name = MigratedCollectionName,
            DataFolder = dataFolder,
            OwnershipCategory = CollectionOwnershipCategory.Unspecified,
            Description = "Automatically registered from the repository paths in the existing CalteMex settings.",
            CreatedDateUtc = now,
            ModifiedDateUtc = now
        };

        catalog.Collections.Add(collection);
        catalog.ActiveCollectionId = collection.Id;
        // The collection is added and made active before saving, so the saved catalog already
        // contains it.
        try
        {
            store.Save(catalog);
        }
        catch
        {
            // Undoes the in-memory changes so a failed save leaves the caller's catalog without
            // the new entry, then rethrows the original exception.
            catalog.Collections.Remove(collection);
            catalog.ActiveCollectionId = null;
            throw;
        }

        // The folder is checked only for reporting; a missing folder still gets registered.
        return CollectionMigrationResult.Migrated(collection, Directory.Exists(dataFolder));
    }

    public string? TryResolveLegacyDataFolder(HiddenSettings? settings)
    {
        if (settings is null)
        {
            return null;
        }

        // Blank or unparseable settings are skipped, so only usable roots take part.
        var folders = new List<LegacyFolderSetting>();
        AddFolder(folders, settings.SpecimensRepositoryRoot, "Fossils");
        AddFolder(folders, settings.SitesRepositoryRoot, "Sites");
        AddFolder(folders, settings.DropdownRepositoryRoot, "Dropdown");
        AddFolder(folders, settings.TaxonomyFolder, "Taxonomy");
        AddFolder(folders, settings.GeologyRepositoryRoot, "Geology");

        if (folders.Count == 0)
        {
            return null;
        }

        // Direct operational roots point at Data\<CollectionType>. They are the most
        // specific and deterministic signal, so they take precedence over Taxonomy\.
        var operationalCandidates = folders
            .Where(folder => string.Equals(
                Path.GetFileName(folder.NormalizedPath),
                folder.ExpectedDirectoryName,
                StringComparison.OrdinalIgnoreCase))
            .Select(folder => Path.GetDirectoryName(folder.NormalizedPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .Select(TrimTrailingSeparators)
            .Distinct(PathComparer)
            .ToList();

        // Requires one candidate parent that every configured root sits under. Example: Fossils at
        // C:\Repo\Data\Fossils and Sites at C:\Repo\Data\Sites give the single candidate
        // C:\Repo\Data, which is returned.
        if (operationalCandidates.Count == 1 &&
            folders.All(folder =>
                PathsEqual(Path.GetDirectoryName(folder.NormalizedPath), operationalCandidates[0])))
        {
            return operationalCandidates[0];
        }

        // The legacy taxonomy path can be a sibling of the operational directories, in which
        // case its parent is the common collection folder. Accept only one unambiguous common
        // parent shared by every configured root.
        var commonParents = folders
            .Select(folder => Path.GetDirectoryName(folder.NormalizedPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .Select(TrimTrailingSeparators)
            .Distinct(PathComparer)
            .ToList();

        // Any disagreement gives null. Example: C:\Repo\Data\Fossils with C:\Repo\Taxonomy yields
        // two parents, C:\Repo\Data and C:\Repo, so no folder is chosen.
        return commonParents.Count == 1 ? commonParents[0] : null;
    }

    /// <summary>
    /// Pairs a normalized root with the folder name it should end in, such as "Sites".
    /// </summary>
    private sealed record LegacyFolderSetting(string NormalizedPath, string ExpectedDirectoryName);

    private static void AddFolder(
        ICollection<LegacyFolderSetting> folders,
        string? configuredPath,
        string expectedDirectoryName)
    {
        var normalized = NormalizeFolderPath(configuredPath);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            folders.Add(new LegacyFolderSetting(normalized, expectedDirectoryName));
        }
    }

    /// <summary>
    /// Returns null for blank input or a path the framework rejects, rather than throwing.
    /// </summary>
    private static string? NormalizeFolderPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            // Environment variables such as %USERPROFILE% are expanded before the path is checked.
            var expanded = Environment.ExpandEnvironmentVariables(value.Trim());
            if (!Path.IsPathRooted(expanded))
            {
                // Relative settings are resolved against the application base directory, not the
                // working directory.
                expanded = Path.Combine(AppContext.BaseDirectory, expanded);
            }

            // Trailing separators are trimmed so that "C:\Repo\" and "C:\Repo" compare equal.
            return TrimTrailingSeparators(Path.GetFullPath(expanded));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Both sides are normalized first, and a null or invalid path never matches anything.
    /// </summary>
    private static bool PathsEqual(string? first, string? second)
    {
        var left = NormalizeFolderPath(first);
        var right = NormalizeFolderPath(second);
        return left is not null && right is not null && PathComparer.Equals(left, right);
    }

    private static string TrimTrailingSeparators(string path)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        // If trimming leaves nothing usable, the untrimmed path is kept.
        return string.IsNullOrWhiteSpace(trimmed) ? path : trimmed;
    }

    /// <summary>
    /// Windows paths compare ignoring case; other systems compare exactly.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;
}

/// <summary>
/// Immutable outcome built only through its three factory methods.
/// </summary>
public sealed class CollectionMigrationResult
{
    private CollectionMigrationResult(
        CollectionMigrationStatus status,
        string message,
        CollectionDefinition? collection,
        bool dataFolderAvailable)
    {
        Status = status;
        Message = message;
        Collection = collection;
        DataFolderAvailable = dataFolderAvailable;
    }

    public CollectionMigrationStatus Status { get; }
    public string Message { get; }
    public CollectionDefinition? Collection { get; }
    public bool DataFolderAvailable { get; }

    public static CollectionMigrationResult Migrated(CollectionDefinition collection, bool dataFolderAvailable)
    {
        ArgumentNullException.ThrowIfNull(collection, nameof(collection));
        // The message wording follows the folder's existence at the time of the call.
        var folderMessage = dataFolderAvailable
            ? "The existing repository folder is currently available."
            : "The existing repository folder is currently unavailable, but it was registered without changing any collection files.";
        return new CollectionMigrationResult(
            CollectionMigrationStatus.Migrated,
            "The existing CalteMex repository was registered. " + folderMessage,
            collection,
            dataFolderAvailable);
    }

    public static CollectionMigrationResult NotRequired(string message, CollectionDefinition? collection = null) =>
        new(CollectionMigrationStatus.NotRequired, message, collection, collection is not null && Directory.Exists(collection.DataFolder));

    public static CollectionMigrationResult NotPossible(string message) =>
        new(CollectionMigrationStatus.NotPossible, message, null, false);
}
