/*
 * Keeps the registered collections in one JSON registry file and pairs them with an
 * active-collection ID held separately in CalteMexUserStateStore. Load creates, reads or recovers
 * the file, then normalizes the catalog and may select the packaged DEMO collection. Save
 * normalizes the caller's catalog, stores the active ID, and writes only the collection list. The
 * registry path comes either from CalteMexStoragePaths or from a caller-given file, and only the
 * first mode can add the demo. Writes are gated by CollectionMutationGuard, and read, write and
 * backup failures surface as CollectionStoreException.
 */
using CalteMex.Storage;
using CalteMex.Licensing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.Collections;

namespace CalteMex.Collections;

/// <summary>
/// Reads and writes CalteMex's collection registry.
/// </summary>
public sealed class CollectionStore : CalteMex.Collections.Backup.ICollectionCatalogStore
{
    public const string ApplicationDirectoryName = "CalteMex";
    public const string RegistryFileName = "collections.json";

    /// <summary>
    /// Load and Save share these options. Reading tolerates property-name case differences, JSON
    /// comments and trailing commas, while writing produces indented text.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Only one mode is in use per instance: the string constructor sets the explicit path, and the
    /// parameterless one sets _useConfiguredDefaultPath.
    /// </summary>
    private readonly string? _explicitRegistryFilePath;
    private readonly bool _useConfiguredDefaultPath;

    public CollectionStore()
    {
        _useConfiguredDefaultPath = true;
    }

    /// <summary>
    /// The path is trimmed, expanded and made absolute once here. A blank argument throws
    /// ArgumentException before any field is set.
    /// </summary>
    public CollectionStore(string registryFilePath)
    {
        if (string.IsNullOrWhiteSpace(registryFilePath))
        {
            throw new ArgumentException(
                "A collection registry file path is required.",
                nameof(registryFilePath));
        }

        var expandedPath = Environment.ExpandEnvironmentVariables(
            registryFilePath.Trim());
        _explicitRegistryFilePath = Path.GetFullPath(expandedPath);
    }

    public string RegistryFilePath
    {
        get
        {
            // In default mode the path is fetched from CalteMexStoragePaths on every access rather
            // than stored.
            return _useConfiguredDefaultPath
                ? GetDefaultRegistryFilePath()
                : _explicitRegistryFilePath
                    ?? throw new InvalidOperationException(
                        "The collection registry path is not initialized.");
        }
    }

    /// <summary>
    /// Throws when the registry path has no parent directory, for example a bare root path.
    /// </summary>
    public string RegistryDirectoryPath =>
        Path.GetDirectoryName(RegistryFilePath)
        ?? throw new InvalidOperationException(
            "The collection registry path does not contain a directory.");

    /// <summary>
    /// Each Load clears this at its start, and it is set only when an unreadable registry has been
    /// copied aside, so it describes the latest Load only.
    /// </summary>
    public string? LastRecoveryBackupPath { get; private set; }

    public static string GetDefaultRegistryFilePath()
    {
        return CalteMexStoragePaths.CollectionRegistryPath;
    }

    public CollectionCatalog Load()
    {
        LastRecoveryBackupPath = null;
        EnsureRegistryDirectoryExists();

        // A missing file yields a new catalog, with the demo when one is available. The catalog is
        // saved only when modification is allowed; otherwise it exists only in memory and the next
        // Load starts over.
        if (!File.Exists(RegistryFilePath))
        {
            SharedJsonFileStore.TrackCurrentVersion(RegistryFilePath);
            var firstStartCatalog = CreateCatalogWithPackagedDemo();

            if (CollectionMutationGuard.CanModifyNow)
            {
                Save(firstStartCatalog);
            }

            return firstStartCatalog;
        }

        string? json;

        try
        {
            json = SharedJsonFileStore.ReadText(RegistryFilePath, true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new CollectionStoreException(
                "The collection registry could not be read: " + RegistryFilePath
                + "\r\n\r\n" + exception.Message,
                RegistryFilePath,
                exception);
        }

        // A blank file is handled like a missing one, except that the version-tracking call is not
        // made.
        if (string.IsNullOrWhiteSpace(json))
        {
            var catalog = CreateCatalogWithPackagedDemo();

            if (CollectionMutationGuard.CanModifyNow)
            {
                Save(catalog);
            }

            return catalog;
        }

        try
        {
            // A file holding just the JSON literal null deserializes to null and becomes an empty
            // catalog.
            var catalog = JsonSerializer.Deserialize<CollectionCatalog>(json, SerializerOptions)
                          ?? new CollectionCatalog();
            var userStateExists = CalteMexUserStateStore.HasCurrentState();
            var storedActiveCollectionId = CalteMexUserStateStore.LoadActiveCollectionId();
            // A stored active ID from the user state store wins, and the ID in the file is used
            // only when none is stored. Normalization then runs, so an ID naming no registered
            // collection is cleared before the demo check.
            catalog.ActiveCollectionId = storedActiveCollectionId
                                         ?? catalog.ActiveCollectionId;
            NormalizeLoadedCatalog(catalog);

            // When the demo becomes active and writes are allowed, the registry is saved.
            // Otherwise, if the user state had no ID but the catalog now has one (from the file or
            // from the demo), that ID is written to the user state store.
            if (CanUsePackagedDemo
                && ApplyPackagedDemo(
                    catalog,
                    CalteMexStoragePaths.CollectionsRoot,
                    userStateExists,
                    createWhenMissing: true)
                && CollectionMutationGuard.CanModifyNow)
            {
                Save(catalog);
            }
            else if (storedActiveCollectionId is null
                     && catalog.ActiveCollectionId is not null)
            {
                CalteMexUserStateStore.SaveActiveCollectionId(
                    catalog.ActiveCollectionId);
            }

            return catalog;
        }
        catch (Exception exception) when (
            exception is JsonException or NotSupportedException)
        {
            // Malformed JSON or unsupported content is not thrown to the caller; it is handed to
            // recovery instead.
            return RecoverInvalidCatalog(exception);
        }
    }

    public void Save(CollectionCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // The guard check runs before the directory or any file is touched.
        CollectionMutationGuard.Demand("modify the collection registry");

        EnsureRegistryDirectoryExists();
        // Normalization changes the caller's catalog in place: its list is replaced, data folders
        // may be rewritten, and an active ID that names no collection is cleared before it is
        // stored.
        NormalizeLoadedCatalog(catalog);
        CalteMexUserStateStore.SaveActiveCollectionId(
            catalog.ActiveCollectionId);

        try
        {
            // Only the collection list goes into the file; the active ID lives solely in the user
            // state store written just above.
            var registry = new CollectionRegistryDocument
            {
                Collections = catalog.Collections
            };
            var json = JsonSerializer.Serialize(registry, SerializerOptions);
            // Path normalization is applied to the serialized text, not to the objects, so the
            // catalog in memory keeps its resolved paths.
            json = PortableFilePathService.NormalizeJsonPathsForStorage(json, null, false);
            SharedJsonFileStore.WriteJsonText(RegistryFilePath, json, true, true);
        }
        catch (CollectionStoreException)
        {
            // Exceptions already of the store's own type pass through unwrapped.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException
                or UnauthorizedAccessException
                or JsonException
                or NotSupportedException
                or InvalidDataException)
        {
            throw new CollectionStoreException(
                "The collection registry could not be saved: " + RegistryFilePath
                + "\r\n\r\n" + exception.Message,
                RegistryFilePath,
                exception);
        }
    }

    private void EnsureRegistryDirectoryExists()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so repeating this on
            // every Load and Save is harmless.
            Directory.CreateDirectory(RegistryDirectoryPath);
        }
        catch (Exception exception) when (
            exception is IOException
                or UnauthorizedAccessException
                or ArgumentException
                or NotSupportedException)
        {
            throw new CollectionStoreException(
                "The collection registry directory could not be created: "
                + RegistryDirectoryPath,
                RegistryFilePath,
                exception);
        }
    }

    private CollectionCatalog RecoverInvalidCatalog(Exception originalException)
    {
        // Without write permission, the invalid file is left as it is and the caller gets the
        // error.
        if (!CollectionMutationGuard.CanModifyNow)
        {
            throw new CollectionStoreException(
                "The collection registry is invalid and this installation is read-only. "
                + "The original file has not been changed. Contact support for recovery.",
                RegistryFilePath,
                originalException);
        }

        // The backup copy must succeed before anything is written. If copying fails,
        // CreateInvalidRegistryBackupPath throws and the original stays in place.
        var backupPath = CreateInvalidRegistryBackupPath();
        // This is set before the save, so the backup location stays recorded even if writing the
        // new registry fails.
        LastRecoveryBackupPath = backupPath;

        // The replacement is empty: no demo is added and no active collection is chosen.
        var recoveredCatalog = new CollectionCatalog();

        try
        {
            Save(recoveredCatalog);
            return recoveredCatalog;
        }
        catch (Exception exception) when (
            exception is CollectionStoreException or IOException
                or UnauthorizedAccessException)
        {
            // Both the parse error and the save error are kept together in an AggregateException.
            throw new CollectionStoreException(
                "The invalid collection registry was backed up, "
                + "but a new registry could not be created.",
                RegistryFilePath,
                new AggregateException(originalException, exception));
        }
    }

    /// <summary>
    /// Names the copy after the registry, in the same directory: collections.json becomes
    /// collections.invalid.{UTC timestamp to the millisecond}.{32 hex digits}.json. The GUID part
    /// keeps names distinct within one millisecond, and Copy with overwrite false refuses to
    /// replace an existing file.
    /// </summary>
    private string CreateInvalidRegistryBackupPath()
    {
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
        var baseName = Path.GetFileNameWithoutExtension(RegistryFilePath);
        var extension = Path.GetExtension(RegistryFilePath);
        var backupFileName =
            $"{baseName}.invalid.{timestamp}.{Guid.NewGuid():N}{extension}";
        var backupPath = Path.Combine(
            RegistryDirectoryPath,
            backupFileName);

        try
        {
            File.Copy(RegistryFilePath, backupPath, false);
            return backupPath;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new CollectionStoreException(
                "The invalid collection registry could not be backed up. "
                + "The original file was not replaced.",
                RegistryFilePath,
                exception);
        }
    }

    private void AtomicReplace(string temporaryPath)
    {
        if (!File.Exists(RegistryFilePath))
        {
            File.Move(temporaryPath, RegistryFilePath);
            return;
        }

        try
        {
            File.Replace(temporaryPath, RegistryFilePath, null, true);
        }
        catch (PlatformNotSupportedException)
        {
            File.Move(temporaryPath, RegistryFilePath, true);
        }
        catch (IOException)
        {
            File.Move(temporaryPath, RegistryFilePath, true);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup must never replace the original exception.
        }
    }

    /// <summary>
    /// The packaged demo is offered only when the registry lives at the configured default path.
    /// </summary>
    private bool CanUsePackagedDemo => _useConfiguredDefaultPath;

    /// <summary>
    /// Returns true only when it has just set ActiveCollectionId to the demo collection. It does
    /// nothing when an active ID is already set, or when collectionsRoot\DEMO lacks
    /// demo-package.json or a Fossils folder. An existing entry counts as the demo if its trimmed
    /// code is DEMO in any letter case, or if its data folder equals the demo root.
    /// </summary>
    internal static bool ApplyPackagedDemo(CollectionCatalog catalog,
        string collectionsRoot,
        bool activeUserStateExists,
        bool createWhenMissing)
    {
        if (catalog.ActiveCollectionId is not null)
        {
            return false;
        }

        var demoRoot = Path.Combine(collectionsRoot, "DEMO");
        var packagePath = Path.Combine(demoRoot, "demo-package.json");
        var fossilsPath = Path.Combine(demoRoot, CollectionPaths.FossilsDirectoryName);

        if (!File.Exists(packagePath) || !Directory.Exists(fossilsPath))
        {
            return false;
        }

        var demoCollection = catalog.Collections.FirstOrDefault(
            candidate => string.Equals(
                candidate.CollectionCode?.Trim(),
                "DEMO",
                StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(candidate.DataFolder)
                && PathsEqual(candidate.DataFolder, demoRoot)));

        // A new demo entry is added only when none is registered and there is no user state, and
        // either the list is empty or createWhenMissing allows it.
        if (demoCollection is null
            && !activeUserStateExists
            && (catalog.Collections.Count == 0 || createWhenMissing))
        {
            demoCollection = CreatePackagedExampleDefinition(demoRoot);
            catalog.Collections.Add(demoCollection);
        }

        if (demoCollection is null)
        {
            return false;
        }

        // With existing user state, the demo is selected only if it is the sole registered
        // collection. For example, two collections plus user state return false and leave no
        // active collection.
        if (activeUserStateExists && catalog.Collections.Count != 1)
        {
            return false;
        }

        catalog.ActiveCollectionId = demoCollection.Id;
        return true;
    }

    /// <summary>
    /// The fixed ID gives every recreated demo entry the same ID, so a stored active ID can still
    /// match it.
    /// </summary>
    private static CollectionDefinition CreatePackagedExampleDefinition(string dataFolder)
    {
        return new CollectionDefinition
        {
            Id = new Guid("6d223b54-ff40-4b97-9879-1e13d36b22c7"),
            Name = "CalteMex DEMO Collection",
            CollectionCode = "DEMO",
            DataFolder = dataFolder,
            OwnershipCategory = CollectionOwnershipCategory.Unspecified,
            Description =
                "Example collection installed with CalteMex. "
                + "Explore and edit it without affecting your own collections.",
            CreatedDateUtc = DateTime.UtcNow,
            ModifiedDateUtc = DateTime.UtcNow,
            IsReadOnly = false
        };
    }

    /// <summary>
    /// Compares absolute paths without trailing separators, ignoring case on every platform. Any
    /// exception while resolving either path makes them unequal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Used when the file is missing or blank. No user state is considered here, and because the
    /// list is empty, a demo entry can be created even though createWhenMissing is false.
    /// </summary>
    private CollectionCatalog CreateCatalogWithPackagedDemo()
    {
        var catalog = new CollectionCatalog();
        if (CanUsePackagedDemo)
        {
            ApplyPackagedDemo(
                catalog,
                CalteMexStoragePaths.CollectionsRoot,
                activeUserStateExists: false,
                createWhenMissing: false);
        }

        return catalog;
    }

    /// <summary>
    /// Replaces a null list with an empty one and drops null entries. Each non-blank data folder is
    /// replaced by the result of PortableFilePathService.Resolve when that result is non-blank, and
    /// otherwise kept. Finally, an active ID that matches no collection's Id is set to null, so an
    /// ID left from a removed collection is cleared.
    /// </summary>
    private static void NormalizeLoadedCatalog(CollectionCatalog catalog)
    {
        catalog.Collections ??= [];
        catalog.Collections = catalog.Collections.OfType<CollectionDefinition>().ToList();

        foreach (var candidate in catalog.Collections)
        {
            if (!string.IsNullOrWhiteSpace(candidate.DataFolder))
            {
                var portableResolvedPath = PortableFilePathService.Resolve(
                    candidate.DataFolder);
                if (!string.IsNullOrWhiteSpace(portableResolvedPath))
                {
                    candidate.DataFolder = portableResolvedPath;
                }
            }
        }

        if (catalog.ActiveCollectionId is { } activeCollectionId
            && catalog.Collections.All(candidate => candidate.Id != activeCollectionId))
        {
            catalog.ActiveCollectionId = null;
        }
    }

    private static void WriteDurably(string path, CollectionCatalog catalog)
    {
        var registry = new CollectionRegistryDocument { Collections = catalog.Collections };
        var json = JsonSerializer.Serialize(registry, SerializerOptions);
        json = PortableFilePathService.NormalizeJsonPathsForStorage(json, null, false);

        using var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 16 * 1024,
            FileOptions.WriteThrough);
        using var writer = new StreamWriter(
            stream,
            new UTF8Encoding(false));

        writer.Write(json);
        writer.Flush();
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// This is the serialized shape of the registry file: a single "collections" array.
    /// </summary>
    private sealed class CollectionRegistryDocument
    {
        [JsonPropertyName("collections")]
        public List<CollectionDefinition> Collections { get; set; } = [];
    }
}
