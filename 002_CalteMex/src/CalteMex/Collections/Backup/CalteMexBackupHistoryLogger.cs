using System.Text.Json;
using CalteMex.Storage;

namespace CalteMex.Collections.Backup;

/// <summary>
/// Appends one JSON line per environment backup or restore to the history file under the shared
/// backup folder, and names the folder that holds pre-restore safety backups.
/// </summary>
public sealed class CalteMexBackupHistoryLogger
{
    private static readonly object SyncRoot = new();

    public string HistoryFilePath => Path.Combine(CalteMexStoragePaths.BackupRoot, "History", "caltemex-backup-history.jsonl");

    public string SafetyBackupDirectory => Path.Combine(CalteMexStoragePaths.BackupRoot, "SafetyBackups");

    public void Write(CalteMexBackupHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        string line = JsonSerializer.Serialize(entry);
        lock (SyncRoot)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFilePath)!);
            File.AppendAllText(HistoryFilePath, line + Environment.NewLine);
        }
    }
}
