using System.Text.Json;
using CalteMex.Storage;

namespace CalteMex.Collections.Backup;

/// <summary>
/// Appends one JSON line per collection backup or restore to the history file under the shared
/// backup folder, and names the folder that holds automatic safety backups.
/// </summary>
public sealed class CollectionBackupHistoryLogger
{
    private static readonly object SyncRoot = new();

    public string HistoryFilePath => Path.Combine(CalteMexStoragePaths.BackupRoot, "History", "collection-backup-history.jsonl");

    public string SafetyBackupDirectory => Path.Combine(CalteMexStoragePaths.BackupRoot, "SafetyBackups");

    public void Write(CollectionBackupHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        string line = JsonSerializer.Serialize(entry);
        lock (SyncRoot)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFilePath)!);
            File.AppendAllText(HistoryFilePath, line + Environment.NewLine);
        }
    }

    /// <summary>
    /// A file-name-safe form of a collection name: invalid characters and spaces become '_', and a
    /// blank name becomes "Collection".
    /// </summary>
    public static string Sanitize(string value)
    {
        string clean = string.IsNullOrWhiteSpace(value) ? "Collection" : value.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
            clean = clean.Replace(invalid, '_');
        return clean.Replace(' ', '_').TrimEnd('.');
    }
}
