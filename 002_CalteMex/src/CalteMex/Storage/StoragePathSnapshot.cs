namespace CalteMex.Storage;

/// <summary>One resolved set of the storage folders (all absolute).</summary>
public sealed class StoragePathSnapshot
{
    public string SharedDataRoot { get; init; } = string.Empty;
    public string SystemDataRoot { get; init; } = string.Empty;
    public string CollectionsRoot { get; init; } = string.Empty;
    public string SecurityRoot { get; init; } = string.Empty;
    public string TemplatesRoot { get; init; } = string.Empty;
    public string BackupRoot { get; init; } = string.Empty;
    public string ExportRoot { get; init; } = string.Empty;
    public string ImportRoot { get; init; } = string.Empty;

    public string CollectionRegistryPath => Path.Combine(SystemDataRoot, "collections.json");
    public string UsersRoot => Path.Combine(SystemDataRoot, "Users");
    public string UserDatabasePath => Path.Combine(SecurityRoot, "users.json");
    public string SharedWordTemplatesRoot => Path.Combine(TemplatesRoot, "Word");
    public string SharedLabelTemplatesRoot => Path.Combine(TemplatesRoot, "Labels");
    public string SharedThumbnailCacheRoot => Path.Combine(SharedDataRoot, "Cache", "Thumbnails");
}

/// <summary>storage.json in the System root: folders that differ from the derived defaults.
/// A blank value follows the default; a relative one resolves from the shared root.</summary>
public sealed class StorageConfiguration
{
    public int SchemaVersion { get; set; } = 1;
    public string? CollectionsRoot { get; set; }
    public string? SecurityRoot { get; set; }
    public string? TemplatesRoot { get; set; }
    public string? BackupRoot { get; set; }
    public string? ExportRoot { get; set; }
    public string? ImportRoot { get; set; }
}

/// <summary>The per-workstation pointer to the Shared and System roots.</summary>
public sealed class StorageBootstrapConfiguration
{
    public int SchemaVersion { get; set; } = 1;
    public string? SharedDataRoot { get; set; }
    public string? SystemDataRoot { get; set; }
}

public sealed class StorageFolderValidationResult
{
    public string Path { get; init; } = string.Empty;
    public bool IsValid { get; init; }
    public bool IsNetworkLocation { get; init; }
    public long? AvailableBytes { get; init; }
    public string Message { get; init; } = string.Empty;
}
