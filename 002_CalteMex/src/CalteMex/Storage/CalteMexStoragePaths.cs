using System.Text.Json;
using CalteMex.Distribution;

namespace CalteMex.Storage;

/// <summary>
/// The effective storage folders: the bootstrap pointer gives the Shared and System roots,
/// storage.json in the System root may move the others, and every other folder derives from
/// those. <see cref="Reload"/> reads them again; the properties read the last loaded snapshot.
/// </summary>
public static class CalteMexStoragePaths
{
    /// <summary>
    /// The marker file sits in the package's local folder, not the data roots, so each package copy
    /// keeps its own onboarding state.
    /// </summary>
    private const string FreshInstallFileName = "free-install.json";
    private static readonly object SyncRoot = new();
    private static StoragePathSnapshot? _current;

    private sealed class FreshInstallState
    {
        public bool OnboardingPrepared { get; set; }
        public bool Completed { get; set; }
    }

    public static StoragePathSnapshot Current
    {
        get
        {
            // The first read loads inside the lock so concurrent first readers share one snapshot.
            // If LoadSnapshot throws (a damaged bootstrap pointer), _current stays null and the
            // next read tries again.
            lock (SyncRoot)
                return _current ??= LoadSnapshot();
        }
    }

    public static string ApplicationRoot => CalteMexPaths.ApplicationRoot;
    public static string SharedDataRoot => Current.SharedDataRoot;
    public static string SystemDataRoot => Current.SystemDataRoot;
    public static string CollectionsRoot => Current.CollectionsRoot;
    public static string CollectionRegistryPath => Current.CollectionRegistryPath;
    public static string SecurityRoot => Current.SecurityRoot;
    public static string UserDatabasePath => Current.UserDatabasePath;
    public static string UsersRoot => Current.UsersRoot;
    public static string TemplatesRoot => Current.TemplatesRoot;
    public static string SharedWordTemplatesRoot => Current.SharedWordTemplatesRoot;
    public static string SharedLabelTemplatesRoot => Current.SharedLabelTemplatesRoot;
    public static string SharedThumbnailCacheRoot => Current.SharedThumbnailCacheRoot;
    public static string BackupRoot => Current.BackupRoot;
    public static string ExportRoot => Current.ExportRoot;
    public static string ImportRoot => Current.ImportRoot;

    /// <summary>Workstation-only folders (never shared).</summary>
    public static string LocalTempRoot => Path.Combine(CalteMexPaths.LocalRoot, "Temp");
    public static string LocalCacheRoot => Path.Combine(CalteMexPaths.LocalRoot, "Cache");

    /// <summary>Where earlier versions kept workstation data.</summary>
    public static string LegacyLocalDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalteMex");
    public static string LegacyCollectionRegistryPath => Path.Combine(LegacyLocalDataRoot, "collections.json");
    public static string LegacyUserDatabasePath => Path.Combine(LegacyLocalDataRoot, "Security", "users.json");

    /// <summary>
    /// True only for an installed (not portable) package still on its built-in Shared root,
    /// the layout an earlier Pro installation used.
    /// </summary>
    public static bool UsesDefaultInstalledProStorage =>
        !CalteMexDistribution.IsPortable &&
        string.Equals(Path.GetFullPath(SharedDataRoot).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(StorageBootstrapService.DefaultSharedDataRoot).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Folders derived from the roots; a null System root is Shared\System.</summary>
    public static StoragePathSnapshot GetDefaults(string sharedRoot, string? systemRoot)
    {
        // A relative sharedRoot resolves against the process's current directory here, not the
        // application folder. Callers inside this class pass roots already made absolute by
        // ResolvePath.
        string shared = Path.GetFullPath(sharedRoot);
        return new StoragePathSnapshot
        {
            SharedDataRoot = shared,
            SystemDataRoot = string.IsNullOrWhiteSpace(systemRoot) ? Path.Combine(shared, "System") : Path.GetFullPath(systemRoot),
            CollectionsRoot = Path.Combine(shared, "Collections"),
            SecurityRoot = Path.Combine(shared, "Security"),
            TemplatesRoot = Path.Combine(shared, "Templates"),
            BackupRoot = Path.Combine(shared, "Backups"),
            ExportRoot = Path.Combine(shared, "Exports"),
            ImportRoot = Path.Combine(shared, "Imports")
        };
    }

    /// <summary>The snapshot that the given texts and configuration would give, nothing saved.</summary>
    public static StoragePathSnapshot PreviewConfiguration(string sharedText, string systemText, StorageConfiguration configuration)
    {
        var bootstrap = new StorageBootstrapConfiguration { SharedDataRoot = sharedText, SystemDataRoot = systemText };
        string shared = StorageBootstrapService.ResolveSharedDataRoot(bootstrap);
        string system = StorageBootstrapService.ResolveSystemDataRoot(bootstrap, shared);
        return Resolve(shared, system, configuration);
    }

    /// <summary>Saves the pointer and storage.json, then reloads.</summary>
    public static void ApplyConfiguration(string sharedText, string systemText, StorageConfiguration configuration)
    {
        // Blank texts are stored as null so the saved pointer keeps falling back to the defaults
        // instead of pinning a resolved path.
        var bootstrap = new StorageBootstrapConfiguration
        {
            SharedDataRoot = string.IsNullOrWhiteSpace(sharedText) ? null : sharedText.Trim(),
            SystemDataRoot = string.IsNullOrWhiteSpace(systemText) ? null : systemText.Trim()
        };
        string shared = StorageBootstrapService.ResolveSharedDataRoot(bootstrap);
        string system = StorageBootstrapService.ResolveSystemDataRoot(bootstrap, shared);
        // storage.json goes into the new System root before the pointer is switched. If this save
        // throws, the pointer still names the old roots.
        StorageConfigurationService.Save(system, configuration);
        StorageBootstrapService.Save(bootstrap);
        // Current keeps the old snapshot until this reload reads the pointer just saved.
        Reload();
    }

    public static void Reload()
    {
        // The disk is read outside the lock so readers keep the previous snapshot meanwhile. Only
        // the swap is locked, and the last Reload to finish wins.
        StoragePathSnapshot snapshot = LoadSnapshot();
        lock (SyncRoot)
            _current = snapshot;
    }

    /// <summary>
    /// Creates every storage folder of the local (portable) layout. Throws when one can't be
    /// made, so startup stops before any data is written.
    /// </summary>
    public static void EnsureFreeLocalStorageReady()
    {
        StoragePathSnapshot paths = Current;
        foreach (string folder in new[]
                 {
                     paths.SharedDataRoot, paths.SystemDataRoot, paths.CollectionsRoot, paths.SecurityRoot,
                     paths.TemplatesRoot, paths.SharedWordTemplatesRoot, paths.SharedLabelTemplatesRoot,
                     paths.UsersRoot, paths.BackupRoot, paths.ExportRoot, paths.ImportRoot,
                     LocalTempRoot, LocalCacheRoot
                 })
        {
            try
            {
                // Only UnauthorizedAccessException is wrapped below; any other failure propagates
                // unchanged and also stops the loop.
                SharedFileLockService.RunWithRetries(() => Directory.CreateDirectory(folder), "initialize", folder);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new SharedStorageUnavailableException("initialize", folder, ex);
            }
        }
    }

    /// <summary>
    /// True until this package's first-run onboarding has completed. The marker lives in the
    /// package's own local folder, so a data folder reused from another copy still gets it.
    /// </summary>
    public static bool IsFreshFreeInstallPending => !ReadFreshInstallState().Completed;

    public static bool IsFreshFreeOnboardingPrepared => ReadFreshInstallState().OnboardingPrepared;

    public static void MarkFreshFreeOnboardingPrepared()
    {
        FreshInstallState state = ReadFreshInstallState();
        state.OnboardingPrepared = true;
        WriteFreshInstallState(state);
    }

    public static void CompleteFreshFreeInstall()
    {
        FreshInstallState state = ReadFreshInstallState();
        // Completing also sets the prepared flag, so a completed state never reads as unprepared.
        state.OnboardingPrepared = true;
        state.Completed = true;
        WriteFreshInstallState(state);
    }

    private static string FreshInstallStatePath => Path.Combine(CalteMexPaths.LocalRoot, FreshInstallFileName);

    private static FreshInstallState ReadFreshInstallState()
    {
        try
        {
            // A missing or blank marker gives both flags false, so onboarding is pending. JSON
            // "null" gives the same.
            return SharedJsonFileStore.TryReadText(FreshInstallStatePath, out string? json) && !string.IsNullOrWhiteSpace(json)
                ? JsonSerializer.Deserialize<FreshInstallState>(json!) ?? new FreshInstallState()
                : new FreshInstallState();
        }
        catch (JsonException)
        {
            // A damaged marker repeats onboarding rather than skipping it.
            return new FreshInstallState();
        }
    }

    private static void WriteFreshInstallState(FreshInstallState state) =>
        SharedJsonFileStore.WriteJsonText(FreshInstallStatePath, JsonSerializer.Serialize(state), false, false);

    private static StoragePathSnapshot LoadSnapshot()
    {
        StorageBootstrapConfiguration bootstrap = StorageBootstrapService.Load();
        string shared = StorageBootstrapService.ResolveSharedDataRoot(bootstrap);
        string system = StorageBootstrapService.ResolveSystemDataRoot(bootstrap, shared);
        StorageConfiguration configuration;
        try
        {
            // A damaged storage.json falls back to the default folders. A damaged bootstrap
            // pointer throws out of Load instead.
            configuration = StorageConfigurationService.Load(system);
        }
        catch (JsonException)
        {
            configuration = new StorageConfiguration();
        }

        return Resolve(shared, system, configuration);
    }

    private static StoragePathSnapshot Resolve(string shared, string system, StorageConfiguration configuration)
    {
        StoragePathSnapshot defaults = GetDefaults(shared, system);
        // A configured folder that is relative resolves from the Shared root, not the application
        // folder. For example, "Backups2" with Shared D:\CM gives D:\CM\Backups2. Blank keeps the
        // default.
        string Pick(string? configured, string fallback) =>
            string.IsNullOrWhiteSpace(configured) ? fallback : StorageBootstrapService.ResolvePath(configured!, shared);

        return new StoragePathSnapshot
        {
            SharedDataRoot = defaults.SharedDataRoot,
            SystemDataRoot = defaults.SystemDataRoot,
            CollectionsRoot = Pick(configuration.CollectionsRoot, defaults.CollectionsRoot),
            SecurityRoot = Pick(configuration.SecurityRoot, defaults.SecurityRoot),
            TemplatesRoot = Pick(configuration.TemplatesRoot, defaults.TemplatesRoot),
            BackupRoot = Pick(configuration.BackupRoot, defaults.BackupRoot),
            ExportRoot = Pick(configuration.ExportRoot, defaults.ExportRoot),
            ImportRoot = Pick(configuration.ImportRoot, defaults.ImportRoot)
        };
    }
}
