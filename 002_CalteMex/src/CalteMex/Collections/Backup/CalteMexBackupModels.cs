/*
 * Plain data types shared by the backup and restore code: options going in, progress reported
 * during the work, the manifest stored inside an archive, and the results, inspection outcomes and
 * history lines coming out. The manifest records each archived file with its size and SHA-256
 * text, and each embedded collection archive. An inspection returns that manifest, and the manager
 * form uses it to decide which parts can be restored. Options, manifest and history types use
 * settable properties (the history logger serializes entries with JsonSerializer); progress and
 * result types are init-only.
 */
using System.IO.Compression;

namespace CalteMex.Collections.Backup;

/// <summary>
/// What an environment backup (".fcbak") takes in. The configuration and security scopes switch
/// their shared parts on; the collection scopes take the caller's flags as they are.
/// </summary>
public enum CalteMexBackupScope
{
    /// <summary>
    /// The manager form lists only the first six values; SharedConfigurationOnly and
    /// CalteMexDataFolder are not offered there.
    /// </summary>
    CompleteEnvironment,
    AllCollections,
    SelectedCollections,
    CurrentCollection,
    ConfigurationOnly,
    SecurityOnly,
    SharedConfigurationOnly,
    CalteMexDataFolder
}

/// <summary>
/// How a collection from the backup is handled when it already exists. The manager form finds
/// existing collections by id in the catalog and preselects Skip.
/// </summary>
public enum CalteMexRestoreConflictStrategy
{
    Skip,
    Replace,
    RestoreAsNew
}

public sealed class CalteMexBackupOptions
{
    public CalteMexBackupScope Scope { get; set; } = CalteMexBackupScope.CompleteEnvironment;

    /// <summary>
    /// Read for the SelectedCollections scope. The manager form fills this from the checked list
    /// whatever scope is chosen.
    /// </summary>
    public HashSet<Guid> SelectedCollectionIds { get; set; } = [];

    /// <summary>
    /// Read for the CurrentCollection scope. The manager form passes the catalog's active id, which
    /// may be null.
    /// </summary>
    public Guid? CurrentCollectionId { get; set; }

    public bool IncludeSharedConfiguration { get; set; }

    public bool IncludeSecurity { get; set; }

    public bool IncludeTemplates { get; set; }

    public bool IncludePortableUsers { get; set; }

    public bool IncludeGeneratedThumbnails { get; set; } = true;

    /// <summary>
    /// Uses System.IO.Compression's level, the reason for the using directive.
    /// </summary>
    public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Optimal;

    public bool OverwriteExisting { get; set; }

    public bool VerifyAfterCreation { get; set; } = true;
}

/// <summary>
/// The manager form turns TotalItems into the progress bar maximum (at least 1) and clamps
/// ItemsProcessed into that range.
/// </summary>
public sealed class CalteMexBackupProgress
{
    public string Phase { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string? CurrentItem { get; init; }

    public int ItemsProcessed { get; init; }

    public int TotalItems { get; init; }

    public long BytesProcessed { get; init; }

    public long TotalBytes { get; init; }
}

/// <summary>
/// "manifest.json" at the root of an environment backup.
/// </summary>
public sealed class CalteMexBackupManifest
{
    /// <summary>
    /// Format and BackupFormatVersion default to fixed values, so every new manifest identifies
    /// itself without the caller setting them.
    /// </summary>
    public string Format { get; set; } = "CalteMexBackup";

    public int BackupFormatVersion { get; set; } = 1;

    public string ApplicationVersion { get; set; } = string.Empty;

    /// <summary>
    /// Stored in UTC; the manager form converts it to local time for display.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    public string CreatedBy { get; set; } = string.Empty;

    public string Machine { get; set; } = string.Empty;

    /// <summary>
    /// Stored as text rather than as the CalteMexBackupScope enum.
    /// </summary>
    public string Scope { get; set; } = string.Empty;

    public string SourceSharedRoot { get; set; } = string.Empty;

    public bool IncludesGeneratedThumbnails { get; set; }

    public bool IncludesSharedConfiguration { get; set; }

    public bool IncludesSecurity { get; set; }

    public bool IncludesTemplates { get; set; }

    public bool IncludesPortableUsers { get; set; }

    public long TotalUncompressedBytes { get; set; }

    public List<CalteMexBackupFileEntry> Files { get; set; } = [];

    public List<CalteMexBackupCollectionEntry> Collections { get; set; } = [];
}

public sealed class CalteMexBackupFileEntry
{
    public string Path { get; set; } = string.Empty;

    public long Size { get; set; }

    /// <summary>
    /// The checksum is kept as a string next to the size.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class CalteMexBackupCollectionEntry
{
    public Guid CollectionId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string CollectionCode { get; set; } = string.Empty;

    /// <summary>
    /// The embedded ".fossilbackup" of this collection, for example
    /// "Collections/&lt;id&gt;_Late_Jurassic.fossilbackup".
    /// </summary>
    public string ArchiveEntry { get; set; } = string.Empty;

    public string OriginalDataFolder { get; set; } = string.Empty;

    public int FileCount { get; set; }

    public long TotalBytes { get; set; }
}

public sealed class CalteMexBackupResult
{
    public string BackupFilePath { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty manifest, so Manifest is never null on a result.
    /// </summary>
    public CalteMexBackupManifest Manifest { get; init; } = new();

    public TimeSpan Duration { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed class CalteMexBackupInspectionResult
{
    public string BackupFilePath { get; init; } = string.Empty;

    public CalteMexBackupManifest? Manifest { get; init; }

    public IReadOnlyList<string> Errors { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// Needs both an empty error list and a manifest. An inspection that could not read a manifest
    /// is invalid even when it lists no errors.
    /// </summary>
    public bool IsValid => Errors.Count == 0 && Manifest is not null;
}

public sealed class CalteMexBackupHistoryEntry
{
    /// <summary>
    /// Defaults to the moment the entry object is created, in UTC.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public string Operation { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public string Destination { get; set; } = string.Empty;

    public string Scope { get; set; } = string.Empty;

    public List<string> CollectionNames { get; set; } = [];

    public int FileCount { get; set; }

    public long TotalBytes { get; set; }

    public long DurationMilliseconds { get; set; }

    public string Result { get; set; } = string.Empty;

    /// <summary>
    /// Null when the operation did not fail.
    /// </summary>
    public string? Error { get; set; }

    public List<string> Warnings { get; set; } = [];
}

public sealed class CalteMexRestoreOptions
{
    public bool RestoreCollections { get; set; } = true;

    /// <summary>
    /// Empty means every collection in the backup.
    /// </summary>
    public HashSet<Guid> SelectedCollectionIds { get; set; } = [];

    /// <summary>
    /// Skip by default, so an unchanged option set leaves existing collections alone.
    /// </summary>
    public CalteMexRestoreConflictStrategy ConflictStrategy { get; set; } = CalteMexRestoreConflictStrategy.Skip;

    public bool RestoreSharedConfiguration { get; set; }

    public bool RestoreSecurity { get; set; }

    public bool RestoreTemplates { get; set; }

    public bool RestorePortableUsers { get; set; }

    /// <summary>
    /// On by default. The manager form never sets it, so restores started there keep it on; the
    /// logger's SafetyBackupDirectory names the folder for these backups.
    /// </summary>
    public bool CreateSafetyBackup { get; set; } = true;
}

public sealed class CalteMexRestoreResult
{
    public int CollectionsRestored { get; init; }

    public int CollectionsSkipped { get; init; }

    public bool SharedConfigurationRestored { get; init; }

    public bool SecurityRestored { get; init; }

    public bool TemplatesRestored { get; init; }

    public bool PortableUsersRestored { get; init; }

    /// <summary>
    /// Null when no safety backup was written.
    /// </summary>
    public string? SafetyBackupFilePath { get; init; }

    public TimeSpan Duration { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];
}
