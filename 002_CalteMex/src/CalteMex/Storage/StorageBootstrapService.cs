/*
 * Locates the storage folders in two steps: the workstation's bootstrap pointer gives the Shared
 * root and, unless it names one, a System root of Shared\System; storage.json in that System root
 * is then read and written through SharedJsonFileStore. Both save methods pass backupExisting, so
 * the previous content survives as a .bak copy, but neither asks for the conflict check, so the
 * last save wins. Folder validation is separate: it reports the failures it catches in its result
 * instead of throwing.
 */
using System.Text.Json;
using CalteMex.Distribution;

namespace CalteMex.Storage;

/// <summary>
/// Reads and writes the workstation's bootstrap pointer (storage-bootstrap.json in the local
/// data folder). Relative roots resolve from the application folder, so a portable folder
/// can move with its data.
/// </summary>
public static class StorageBootstrapService
{
    /// <summary>
    /// Case-insensitive property names let a hand-edited file with different casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string ApplicationDirectory => CalteMexPaths.ApplicationRoot;

    public static string BootstrapFilePath => Path.Combine(CalteMexPaths.LocalRoot, "storage-bootstrap.json");

    public static string DefaultSharedDataRoot => CalteMexPaths.UserStateRoot;

    /// <summary>
    /// The default shared root is stored in portable form, so it becomes relative when it lies
    /// inside the application folder.
    /// </summary>
    public static StorageBootstrapConfiguration CreateDefault() => new()
    {
        SharedDataRoot = MakePortableApplicationPath(DefaultSharedDataRoot)
    };

    /// <summary>A missing file gives the defaults; a damaged one throws InvalidDataException.</summary>
    public static StorageBootstrapConfiguration Load()
    {
        string path = BootstrapFilePath;
        if (!File.Exists(path))
            return CreateDefault();
        try
        {
            // A file holding the JSON literal null falls back to the defaults; only JsonException
            // is wrapped, and read errors such as access denial pass through unchanged.
            return JsonSerializer.Deserialize<StorageBootstrapConfiguration>(File.ReadAllText(path), JsonOptions) ?? CreateDefault();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The CalteMex storage bootstrap file is damaged: " + path, ex);
        }
    }

    public static void Save(StorageBootstrapConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        Directory.CreateDirectory(Path.GetDirectoryName(BootstrapFilePath)!);
        SharedJsonFileStore.WriteJsonText(BootstrapFilePath, JsonSerializer.Serialize(configuration, JsonOptions), false, true);
    }

    /// <summary>
    /// A null configuration or a blank value gives the absolute default; a relative value resolves
    /// from the application folder, not from the current directory.
    /// </summary>
    public static string ResolveSharedDataRoot(StorageBootstrapConfiguration configuration) =>
        string.IsNullOrWhiteSpace(configuration?.SharedDataRoot)
            ? DefaultSharedDataRoot
            : ResolvePath(configuration!.SharedDataRoot!, ApplicationDirectory);

    /// <summary>
    /// The default System root is derived from the already-resolved shared root, so callers must
    /// resolve the shared root first and pass it in.
    /// </summary>
    public static string ResolveSystemDataRoot(StorageBootstrapConfiguration configuration, string sharedDataRoot) =>
        string.IsNullOrWhiteSpace(configuration?.SystemDataRoot)
            ? Path.Combine(sharedDataRoot, "System")
            : ResolvePath(configuration!.SystemDataRoot!, ApplicationDirectory);

    /// <summary>Expands environment variables; a relative value resolves from the base folder.</summary>
    public static string ResolvePath(string text, string baseDirectory)
    {
        // Whitespace is trimmed first and surrounding quotes second, so a pasted value like "Data"
        // in quotes, with base C:\App, resolves to C:\App\Data.
        string value = Environment.ExpandEnvironmentVariables((text ?? string.Empty).Trim().Trim('"'));
        if (value.Length == 0)
            throw new ArgumentException("A folder path is required.", nameof(text));
        return Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(baseDirectory, value));
    }

    /// <summary>A path inside the application folder is given relative to it; others stay absolute.</summary>
    public static string MakePortableApplicationPath(string absolutePath)
    {
        string full = Path.GetFullPath(absolutePath);
        string relative = Path.GetRelativePath(ApplicationDirectory, full);
        // With the application folder at C:\App: C:\App gives ".", C:\App\Data gives "Data", and
        // C:\Other (relative "..\Other") or another drive (a rooted result) stays absolute.
        return relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? (relative == "." ? "." : full)
            : relative;
    }
}

/// <summary>storage.json beside the collection registry in the System root.</summary>
public static class StorageConfigurationService
{
    public const string FileName = "storage.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static StorageConfiguration Load(string systemDataRoot)
    {
        string path = Path.Combine(systemDataRoot, FileName);
        // A missing, empty or whitespace-only file gives a fresh configuration with SchemaVersion
        // 1; a malformed file's JsonException is not caught here and reaches the caller.
        if (!SharedJsonFileStore.TryReadText(path, out string? json) || string.IsNullOrWhiteSpace(json))
            return new StorageConfiguration();
        return JsonSerializer.Deserialize<StorageConfiguration>(json!, JsonOptions) ?? new StorageConfiguration();
    }

    public static void Save(string systemDataRoot, StorageConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        SharedJsonFileStore.WriteJsonText(Path.Combine(systemDataRoot, FileName), JsonSerializer.Serialize(configuration, JsonOptions), false, true);
    }
}

/// <summary>Checks that a storage folder exists (or can be made) and takes a file.</summary>
public static class StorageFolderValidator
{
    public static StorageFolderValidationResult Validate(string path, bool createIfMissing)
    {
        // The network check is textual; only UNC-style prefixes count, so a mapped drive letter is
        // treated as local.
        bool network = path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
        try
        {
            string full = Path.GetFullPath(path);
            if (!Directory.Exists(full))
            {
                // Without createIfMissing, a missing folder is reported with IsValid false rather
                // than created.
                if (!createIfMissing)
                    return new StorageFolderValidationResult { Path = full, IsNetworkLocation = network, Message = "The folder does not exist yet." };
                Directory.CreateDirectory(full);
            }

            // A uniquely named probe proves write access; if the delete fails, the exception
            // handler below turns it into an invalid result.
            string probe = Path.Combine(full, ".caltemex-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "CalteMex");
            File.Delete(probe);

            // Free space is looked up only for local roots; a failed lookup leaves it null and the
            // folder is still reported valid.
            long? available = null;
            try
            {
                string? root = Path.GetPathRoot(full);
                if (!network && !string.IsNullOrEmpty(root))
                    available = new DriveInfo(root).AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
            }

            return new StorageFolderValidationResult
            {
                Path = full,
                IsValid = true,
                IsNetworkLocation = network,
                AvailableBytes = available,
                Message = "Readable and writable."
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // The failure result carries the path as given, because Path.GetFullPath may itself
            // have been the call that threw.
            return new StorageFolderValidationResult { Path = path, IsNetworkLocation = network, Message = ex.Message };
        }
    }
}
