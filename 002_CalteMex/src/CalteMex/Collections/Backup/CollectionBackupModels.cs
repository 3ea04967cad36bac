using System.IO.Compression;

namespace CalteMex.Collections.Backup;

/// <summary>
/// Saves the collection registry. CollectionStore is the program's one implementation; the
/// restore services take it through this interface.
/// </summary>
public interface ICollectionCatalogStore
{
    void Save(CollectionCatalog catalog);
}

public sealed class CollectionBackupOptions
{
    public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Optimal;

    /// <summary>
    /// When false, an existing destination is refused twice: before anything is written, and again
    /// just before the finished archive is moved into place.
    /// </summary>
    public bool OverwriteExisting { get; set; }

    /// <summary>
    /// The temporary archive is fully validated, checksums included, before it takes the
    /// destination's place. A failed check throws, and the temporary file is deleted.
    /// </summary>
    public bool VerifyAfterCreation { get; set; } = true;

    /// <summary>
    /// Thumbnails under Images/Thumbnails are generated from the images and can be rebuilt, so
    /// they may be left out.
    /// </summary>
    public bool IncludeGeneratedThumbnails { get; set; } = true;
}

public sealed class CollectionBackupValidationOptions
{
    public bool VerifyChecksums { get; set; } = true;
}

/// <summary>
/// "backup-manifest.json" at the root of a ".fossilbackup" archive. File paths are relative to
/// the archive's CollectionData/ folder.
/// </summary>
public sealed class CollectionBackupManifest
{
    /// <summary>
    /// The validator compares this ordinally, so a differently cased Format is refused.
    /// </summary>
    public const string FormatName = "CalteMexCollectionBackup";

    public string Format { get; set; } = FormatName;

    /// <summary>
    /// The validator refuses any manifest whose version is above 1. Lower values are accepted.
    /// </summary>
    public int BackupFormatVersion { get; set; } = 1;

    public string ApplicationVersion { get; set; } = string.Empty;

    public DateTime CreatedUtc { get; set; }

    public string Machine { get; set; } = string.Empty;

    public CollectionBackupCollectionInfo Collection { get; set; } = new();

    public int FileCount { get; set; }

    public long TotalUncompressedBytes { get; set; }

    public bool IncludesGeneratedThumbnails { get; set; }

    public List<CollectionBackupFileEntry> Files { get; set; } = [];
}

public sealed class CollectionBackupCollectionInfo
{
    public Guid OriginalCollectionId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string CollectionCode { get; set; } = string.Empty;

    public string OriginalDataFolder { get; set; } = string.Empty;
}

public sealed class CollectionBackupFileEntry
{
    /// <summary>
    /// This path is relative to CollectionData/, without that prefix, and uses "/" as the
    /// separator.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    public long Size { get; set; }

    /// <summary>
    /// This is upper-case hex from Convert.ToHexString. The validator compares it
    /// case-insensitively.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class CollectionBackupResult
{
    public string BackupFilePath { get; init; } = string.Empty;

    public CollectionBackupManifest Manifest { get; init; } = new();

    public TimeSpan Duration { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed class CollectionBackupValidationResult
{
    public string BackupFilePath { get; init; } = string.Empty;

    public CollectionBackupManifest? Manifest { get; init; }

    /// <summary>
    /// The catalogue entry stored as "collection.json" in the archive.
    /// </summary>
    public CollectionDefinition? Collection { get; init; }

    public List<string> Errors { get; init; } = [];

    public List<string> Warnings { get; init; } = [];

    /// <summary>
    /// Both files must have been read as well as no errors recorded. A failure that stops
    /// validation early leaves Manifest or Collection null.
    /// </summary>
    public bool IsValid => Errors.Count == 0 && Manifest is not null && Collection is not null;
}

public sealed class CollectionRestoreOptions
{
    public string? CollectionName { get; set; }

    public string? CollectionCode { get; set; }

    public bool SelectAfterRestore { get; set; } = true;

    public bool RestoreCollectionMetadata { get; set; }

    public bool PreserveOriginalCollectionId { get; set; }

    public string? SafetyBackupFilePath { get; set; }
}

public sealed class CollectionRestoreResult
{
    public CollectionDefinition RestoredCollection { get; init; } = null!;

    public Guid OriginalCollectionId { get; init; }

    public Guid RestoredCollectionId { get; init; }

    public string DestinationFolder { get; init; } = string.Empty;

    public string? SafetyBackupFilePath { get; init; }

    public bool ReplacedExistingCollection { get; init; }

    public TimeSpan Duration { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public enum CollectionOperationPhase
{
    Preparing,
    Copying,
    Validating,
    Extracting,
    Replacing,
    Registering,
    RollingBack,
    Completed
}

public sealed class CollectionOperationProgress
{
    public CollectionOperationPhase Phase { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? CurrentFile { get; init; }

    public int FilesProcessed { get; init; }

    public int TotalFiles { get; init; }

    public long BytesProcessed { get; init; }

    public long TotalBytes { get; init; }

    /// <summary>
    /// 0 to 100, by bytes when the total size is known, else by files.
    /// </summary>
    public double Percent
    {
        get
        {
            // Completed always reports 100, even when no totals were set.
            if (Phase == CollectionOperationPhase.Completed)
                return 100;
            // Bytes take precedence over files when the total size is known. For example, 50 of
            // 200 bytes gives 25. Math.Min caps the result when more bytes were read than the
            // total measured up front, as when a file grows during a backup.
            if (TotalBytes > 0)
                return Math.Min(100, BytesProcessed * 100.0 / TotalBytes);
            if (TotalFiles > 0)
                return Math.Min(100, FilesProcessed * 100.0 / TotalFiles);
            return 0;
        }
    }
}

public sealed class CollectionBackupHistoryEntry
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public string Operation { get; set; } = string.Empty;

    public Guid? CollectionId { get; set; }

    public string CollectionName { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public string Destination { get; set; } = string.Empty;

    public int FileCount { get; set; }

    public long TotalBytes { get; set; }

    public long DurationMilliseconds { get; set; }

    public string Result { get; set; } = string.Empty;

    public string? Error { get; set; }

    public List<string> Warnings { get; set; } = [];
}
