namespace CalteMex.Distribution;

/// <summary>
/// Workstation folders of the portable package. Everything the program writes lies under
/// <see cref="DataRoot"/>, beside the program itself; the shared data layout
/// (CalteMex.Storage.CalteMexStoragePaths) starts from the same root unless the storage
/// bootstrap points it elsewhere.
/// </summary>
public static class CalteMexPaths
{
    public const string DataFolderName = "CalteMexData";

    private static string? _dataRoot;

    /// <summary>The folder holding CalteMex.exe, without a trailing separator.</summary>
    public static string ApplicationRoot =>
        Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>The portable data folder; it can be pointed elsewhere before startup (tests).</summary>
    public static string DataRoot
    {
        get => _dataRoot ?? Path.Combine(ApplicationRoot, DataFolderName);
        internal set => _dataRoot = string.IsNullOrWhiteSpace(value) ? null : Path.GetFullPath(value);
    }

    /// <summary>Root of the user/state layout (System, Users ...), the default shared data root.</summary>
    public static string UserStateRoot => DataRoot;

    /// <summary>System configuration: collections.json, storage.json, settings.json.</summary>
    public static string ConfigurationRoot => Path.Combine(DataRoot, "System");

    public static string SettingsFilePath => Path.Combine(ConfigurationRoot, "settings.json");

    /// <summary>Read-only default settings shipped beside the program.</summary>
    public static string PackagedSettingsFilePath => Path.Combine(ApplicationRoot, "settings.json");

    public static string OnlineResourcesFilePath => Path.Combine(ConfigurationRoot, "online-resources.json");

    /// <summary>Workstation-only state that is never shared.</summary>
    public static string LocalRoot => Path.Combine(DataRoot, "Local");

    public static string UserThemesRoot => Path.Combine(LocalRoot, "Themes");

    public static string RecordHistoryRoot => Path.Combine(LocalRoot, "RecordHistory");

    public static string SessionStateRoot => Path.Combine(LocalRoot, "Sessions");

    public static string HelpStateRoot => Path.Combine(LocalRoot, "Help");

    public static string HelpCacheRoot => Path.Combine(LocalRoot, "Cache", "Help");

    public static string ResolveApplicationPath(IEnumerable<string> segments) =>
        Path.Combine(new[] { ApplicationRoot }.Concat(segments).ToArray());

    private static IEnumerable<string> WritableFolders => new[]
    {
        DataRoot,
        ConfigurationRoot,
        LocalRoot,
        UserThemesRoot,
        RecordHistoryRoot,
        SessionStateRoot,
        HelpStateRoot,
        HelpCacheRoot
    };

    /// <summary>Creates the writable folders. Throws when one can't be created.</summary>
    public static void EnsureWritableLayout()
    {
        foreach (string folder in WritableFolders)
            Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// Creates the writable folders and proves that the data folder takes a file. Returns false
    /// with the reason when it doesn't.
    /// </summary>
    public static bool TryEnsureWritableLayout(out string error)
    {
        error = string.Empty;
        try
        {
            EnsureWritableLayout();
            string probe = Path.Combine(DataRoot, ".write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "CalteMex");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or System.Security.SecurityException)
        {
            error = DataRoot + "\r\n\r\n" + ex.Message;
            return false;
        }
    }
}
