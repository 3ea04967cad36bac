/*
 * Keeps JSON record files recoverable by replacing them only through a validated temporary file
 * and by copying their content into a history folder per record. A save runs validation, recovery
 * of leftovers from an earlier crash, a snapshot of the old content, a flushed temp write, a swap
 * that keeps a rollback copy, and finally a snapshot of the new content and cleanup. Each history
 * folder is named from a SHA-256 of the upper-cased full path and holds a manifest, last-good and
 * latest-saved copies, and recent, hourly, daily, manual and corrupt subfolders. The public
 * methods that touch files work inside one static lock. Session markers show whether the previous
 * run ended without EndApplicationSession.
 */
using System.Text;
using CalteMex.Distribution;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Storage;

namespace CalteMex.Backup;

/// <summary>
/// Maintains automatic rolling versions for every record JSON file.
/// Files themselves are never compressed, so they remain directly usable as JSON.
/// </summary>
public static class RecordVersionService
{
    /// <summary>
    /// Contents of each history folder's manifest.json, rewritten whole by SaveManifest on every
    /// snapshot. In this class FindHistoriesCore reads back SourcePath and LastSnapshotUtc, to map
    /// a hashed folder name back to its record and to sort histories.
    /// </summary>
    private sealed class ManifestEntry
    {
        public string SourcePath { get; set; } = string.Empty;
        public string OriginalFileName { get; set; } = string.Empty;
        public DateTime LastSnapshotUtc { get; set; }
        public string LastReason { get; set; } = string.Empty;
    }

    /// <summary>
    /// One JSON file per running process in the session-state folder; BeginApplicationSession
    /// treats a marker whose process id is no longer alive as proof that a run ended without
    /// EndApplicationSession.
    /// </summary>
    private sealed class SessionMarker
    {
        public int ProcessId { get; set; }
        public DateTime StartedUtc { get; set; }
        public string MachineName { get; set; } = string.Empty;
    }

    private const int RecentRetentionCount = 72;      // About six hours at five-minute checkpoints.
    private const int HourlyRetentionCount = 168;     // About one week.
    private const int DailyRetentionCount = 90;       // About three months.
    private const int ManualRetentionCount = 100;
    private const int CorruptRetentionCount = 20;
    /// <summary>
    /// Serialises every file operation of this class within the process. Monitor locks are
    /// reentrant, so RestoreVersion and RecoverRepository can call other locking public methods on
    /// the same thread; per-record exclusion beyond this process comes from
    /// SharedJsonFileStore.AcquireWriteLock.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Shared by manifests and session markers; case-insensitive property matching lets files whose
    /// keys differ only in case still deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Full path of this process's own marker, set by BeginApplicationSession and cleared by
    /// EndApplicationSession; null while no session is open.
    /// </summary>
    private static string? _currentSessionMarker;

    /// <summary>
    /// Reset to false at the start of each BeginApplicationSession and set only by its scan, so it
    /// carries meaning only after that call.
    /// </summary>
    public static bool PreviousSessionWasUnclean { get; private set; }

    /// <summary>
    /// Every per-record history folder is created directly under this root, so FindHistoriesCore
    /// can find all manifests by searching it.
    /// </summary>
    public static string HistoryRoot => CalteMexPaths.RecordHistoryRoot;

    /// <summary>
    /// Meant to run once at startup, before EndApplicationSession. Markers of processes that are
    /// still running, such as a second instance, are kept; stale or unreadable ones are deleted and
    /// flag the previous session as unclean.
    /// </summary>
    public static void BeginApplicationSession()
    {
        lock (SyncRoot)
        {
            string root = CalteMexPaths.SessionStateRoot;
            Directory.CreateDirectory(root);
            PreviousSessionWasUnclean = false;

            foreach (string markerFile in Directory.EnumerateFiles(root, "*.json", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    SessionMarker? marker = JsonSerializer.Deserialize<SessionMarker>(File.ReadAllText(markerFile), ManifestJsonOptions);
                    // A document that deserializes to null and an id of zero or less are handled
                    // the same way as an id with no live process.
                    if (marker == null || marker.ProcessId <= 0 || !IsProcessRunning(marker.ProcessId))
                    {
                        // Any marker whose process no longer exists proves that CalteMex did not close normally.
                        PreviousSessionWasUnclean = true;
                        File.Delete(markerFile);
                    }
                }
                catch
                {
                    // An unreadable or unparsable marker also counts as unclean; TryDelete is used
                    // here because the exception may have come from File.Delete itself.
                    PreviousSessionWasUnclean = true;
                    TryDelete(markerFile);
                }
            }

            SessionMarker currentMarker = new()
            {
                ProcessId = Environment.ProcessId,
                StartedUtc = DateTime.UtcNow,
                MachineName = Environment.MachineName
            };
            // The name joins the process id to a UTC stamp with milliseconds, so a later process
            // that happens to get the same id still writes a distinct file.
            _currentSessionMarker = Path.Combine(root, $"{Environment.ProcessId}_{DateTime.UtcNow:yyyyMMddHHmmssfff}.json");
            // Written without a byte order mark, the same way manifests and record JSON are
            // written.
            File.WriteAllText(_currentSessionMarker, JsonSerializer.Serialize(currentMarker, ManifestJsonOptions), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Deleting the marker is what marks this run as clean; if the process dies before this call
    /// the marker survives, and the next BeginApplicationSession reports an unclean session.
    /// </summary>
    public static void EndApplicationSession()
    {
        lock (SyncRoot)
        {
            if (!string.IsNullOrWhiteSpace(_currentSessionMarker))
            {
                TryDelete(_currentSessionMarker);
            }

            _currentSessionMarker = null;
        }
    }

    /// <summary>
    /// The text is parsed before encoding, so malformed JSON fails with the record path in the
    /// message before any lock is taken or any file is opened; the bytes passed on are UTF-8
    /// without a byte order mark.
    /// </summary>
    public static void WriteJsonText(string sourcePath, string json, string reason = "Automatic save")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(json);
        ValidateJsonText(json, sourcePath);
        WriteJsonBytes(sourcePath, new UTF8Encoding(false).GetBytes(json), reason);
    }

    /// <summary>
    /// Replaces a record without ever leaving a half-written destination. The steps are ordered so
    /// leftovers of an earlier crash are resolved first, the previous good content is snapshotted
    /// before replacement, and any failure after the swap puts the rollback copy back before
    /// rethrowing.
    /// </summary>
    public static void WriteJsonBytes(string sourcePath, byte[] jsonBytes, string reason = "Automatic save")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(jsonBytes);

        lock (SyncRoot)
        {
            // The full path matters because the history folder hash, the write lock and every
            // sidecar name are derived from it; a relative and an absolute spelling would
            // otherwise get separate histories.
            sourcePath = Path.GetFullPath(sourcePath);

            // Normalize file references in the payload before it is stored.
            try
            {
                string txt = System.Text.Encoding.UTF8.GetString(jsonBytes);
                string normalized = PortableFilePathService.NormalizeJsonPathsForStorage(txt, sourcePath, true);
                jsonBytes = System.Text.Encoding.UTF8.GetBytes(normalized);
            }
            catch
            {
                // If normalization fails, still save the original payload.
            }
            // Validation runs after normalization, so whichever payload survives, rewritten or
            // original, is proven to parse before anything on disk is touched.
            ValidateJsonBytes(jsonBytes, sourcePath);
            string? directory = Path.GetDirectoryName(sourcePath);
            // Path.GetDirectoryName gives null for a bare root such as C:\, which cannot name a
            // record file.
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("The JSON file path is invalid: " + sourcePath);
            }
            Directory.CreateDirectory(directory);

            using IDisposable writeLock = SharedJsonFileStore.AcquireWriteLock(sourcePath);
            // The write lock is held until the method returns, so recovery, snapshot and
            // replacement happen as one unit; the change check runs under that lock, before any
            // file is written.
            SharedJsonFileStore.ThrowIfChangedSinceLastRead(sourcePath);

            // Repair any files left by a previous interrupted save before replacing the destination.
            if (File.Exists(sourcePath) || InterruptedTemporaryFileExists(sourcePath))
            {
                // With a valid record this only adopts a complete writing temp that is more than a
                // second newer than the record; otherwise it deletes stale writing temps and the
                // .writing and rollback sidecars, and it migrates a valid legacy .tmp into manual.
                TryRecoverInterruptedSave(sourcePath, out _);
            }

            // Snapshot the last known good file before every change.
            if (File.Exists(sourcePath))
            {
                // A damaged current file is copied into corrupt instead of last-good, so last-good
                // and the interval snapshots only ever hold parseable JSON.
                if (IsValidJson(sourcePath))
                {
                    CreateSafetySnapshot(sourcePath, reason);
                }
                else
                {
                    ArchiveCorruptCurrent(sourcePath, "Before save");
                }
            }

            // The GUID gives each attempt its own name, and CreateNew fails rather than reuse an
            // existing file. For data.json this is data.json.caltemex-writing-<32 hex>.tmp, the
            // pattern GetVersions, CleanUpInterruptedFiles and RecoverRepository search for.
            string temporaryPath = Path.Combine(directory, $"{Path.GetFileName(sourcePath)}.caltemex-writing-{Guid.NewGuid():N}.tmp");
            // One fixed rollback name per record; ReplaceFile leaves the pre-save content there,
            // and it is deleted again once the save succeeds.
            string rollbackPath = sourcePath + ".caltemex-rollback";
            try
            {
                // WriteThrough together with Flush(true) pushes the bytes to disk before the swap,
                // so a crash after replacement cannot leave an empty or truncated record.
                using (FileStream output = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
                {
                    output.Write(jsonBytes, 0, jsonBytes.Length);
                    output.Flush(true);
                }

                // Re-read from disk, so a write that did not land intact is caught before it can
                // replace the record.
                if (!IsValidJson(temporaryPath))
                {
                    throw new InvalidDataException("The temporary JSON file failed validation before replacement.");
                }

                ReplaceFile(sourcePath, temporaryPath, rollbackPath);
                // Checked again after the swap; RestoreDestination archives the bad result to
                // corrupt and copies the rollback back when that rollback is valid.
                if (!IsValidJson(sourcePath))
                {
                    RestoreDestination(sourcePath, rollbackPath);
                    throw new InvalidDataException("The saved JSON file failed validation after replacement. The previous version was restored when possible.");
                }

                // latest-saved.json receives the new content only after it passed validation; then
                // the store is told of the write, and only after that are the rollback, leftover
                // temps and excess snapshots removed.
                CreateRollingSnapshots(sourcePath, reason);
                SharedJsonFileStore.RecordSuccessfulWrite(sourcePath);
                TryDelete(rollbackPath);
                CleanUpInterruptedFiles(sourcePath, false);
                CleanUpRollingSnapshots(sourcePath);
            }
            catch
            {
                // Any failure, including one inside ReplaceFile, restores from the rollback when a
                // valid rollback exists; without one the destination is left as it is.
                RestoreDestination(sourcePath, rollbackPath);
                throw;
            }
            finally
            {
                // Runs on success and on failure; after a successful swap nothing remains at the
                // temp path and TryDelete does nothing.
                TryDelete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Gives an existing valid record its first snapshots. A valid latest-saved.json means the
    /// history is already seeded, so repeated startup calls add nothing; missing or invalid records
    /// are skipped silently.
    /// </summary>
    public static void EnsureBaselineSnapshot(string sourcePath)
    {
        lock (SyncRoot)
        {
            sourcePath = Path.GetFullPath(sourcePath);
            if (!File.Exists(sourcePath) || !IsValidJson(sourcePath))
            {
                return;
            }

            string latest = Path.Combine(GetHistoryDirectory(sourcePath), "latest-saved.json");
            if (File.Exists(latest) && IsValidJson(latest))
            {
                return;
            }

            CreateSafetySnapshot(sourcePath, "Initial protected version");
            CreateRollingSnapshots(sourcePath, "Initial protected version");
            CleanUpRollingSnapshots(sourcePath);
        }
    }

    /// <summary>
    /// Copies the valid record into manual under a UTC millisecond stamp, the sanitized label and a
    /// GUID, so File.Copy without overwrite never meets an existing name. Kind keeps the raw label:
    /// "Before restore" is stored as ..._Before_restore_&lt;guid&gt;.json but reported as "Before
    /// restore".
    /// </summary>
    public static RecordVersionInfo CreateManualSnapshot(string sourcePath, string? label = null)
    {
        lock (SyncRoot)
        {
            sourcePath = Path.GetFullPath(sourcePath);
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("The record file could not be found.", sourcePath);
            }
            if (!IsValidJson(sourcePath))
            {
                throw new InvalidDataException("The current record is not valid JSON and cannot be used as a manual backup.");
            }

            string manualDirectory = Path.Combine(GetHistoryDirectory(sourcePath), "manual");
            Directory.CreateDirectory(manualDirectory);
            string safeLabel = SanitizeLabel(string.IsNullOrWhiteSpace(label) ? "Manual" : label);
            string destination = Path.Combine(manualDirectory, $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{safeLabel}_{Guid.NewGuid():N}.json");
            File.Copy(sourcePath, destination, false);
            SaveManifest(sourcePath, "Manual backup");
            // Retention is applied at once, so manual copies never exceed ManualRetentionCount.
            CleanUpSnapshotDirectory(manualDirectory, ManualRetentionCount);

            // CreatedUtc is the copy's last write time as the file system reports it, the same
            // source GetVersions uses to date every other version.
            FileInfo info = new(destination);
            return new RecordVersionInfo
            {
                SourcePath = sourcePath,
                VersionPath = destination,
                Kind = string.IsNullOrWhiteSpace(label) ? "Manual backup" : label,
                CreatedUtc = info.LastWriteTimeUtc,
                SizeBytes = info.Length,
                IsValidJson = true
            };
        }
    }

    /// <summary>
    /// Lists the record and every copy that could restore it. Add is called in a fixed order and
    /// the seen set drops a path already listed, so a file keeps the kind of its first call. The
    /// top-level scan of the history folder meets latest-saved.json and last-good.json again, but
    /// only other JSON there ends up labelled as migrated.
    /// </summary>
    public static IReadOnlyList<RecordVersionInfo> GetVersions(string sourcePath)
    {
        lock (SyncRoot)
        {
            sourcePath = Path.GetFullPath(sourcePath);
            List<RecordVersionInfo> versions = [];
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

            // Missing files are skipped, and every listed file is parsed to fill IsValidJson, so
            // listing a large history reads each file in it.
            void Add(string path, string kind, bool current = false)
            {
                if (!File.Exists(path)) return;
                path = Path.GetFullPath(path);
                if (!seen.Add(path)) return;
                FileInfo info = new(path);
                versions.Add(new RecordVersionInfo
                {
                    SourcePath = sourcePath,
                    VersionPath = path,
                    Kind = kind,
                    CreatedUtc = info.LastWriteTimeUtc,
                    SizeBytes = info.Length,
                    IsValidJson = IsValidJson(path),
                    IsCurrent = current
                });
            }

            Add(sourcePath, "Current record", true);
            string historyDirectory = GetHistoryDirectory(sourcePath);
            Add(Path.Combine(historyDirectory, "latest-saved.json"), "Latest successful save");
            Add(Path.Combine(historyDirectory, "last-good.json"), "Previous saved version");
            ScanSnapshots(historyDirectory, "Migrated retained version", Add);
            ScanSnapshots(Path.Combine(historyDirectory, "manual"), "Manual backup", Add);
            ScanSnapshots(Path.Combine(historyDirectory, "recent"), "Five-minute checkpoint", Add);
            ScanSnapshots(Path.Combine(historyDirectory, "hourly"), "Hourly checkpoint", Add);
            ScanSnapshots(Path.Combine(historyDirectory, "daily"), "Daily checkpoint", Add);
            ScanSnapshots(Path.Combine(historyDirectory, "corrupt"), "Archived damaged file", Add);

            // Keep the original sidecar visible as a manual safety copy during transition.
            Add(sourcePath + ".tmp", "Legacy temporary backup");

            Add(sourcePath + ".writing", "Interrupted legacy save");
            Add(sourcePath + ".caltemex-rollback", "Interrupted save rollback");
            string? sourceDirectory = Path.GetDirectoryName(sourcePath);
            if (!string.IsNullOrWhiteSpace(sourceDirectory) && Directory.Exists(sourceDirectory))
            {
                foreach (string path in Directory.EnumerateFiles(
                             sourceDirectory,
                             Path.GetFileName(sourcePath) + ".caltemex-writing-*.tmp",
                             SearchOption.TopDirectoryOnly))
                {
                    Add(path, "Interrupted save candidate");
                }
            }

            // The current record comes first because the order is descending and true sorts after
            // false; all other versions follow newest first by last write time.
            return versions
                .OrderByDescending(version => version.IsCurrent)
                .ThenByDescending(version => version.CreatedUtc)
                .ToList();
        }
    }

    /// <summary>
    /// A version flagged as current is left alone. Otherwise a valid current record is first kept
    /// as a "Before restore" manual backup, and the chosen copy then goes through WriteJsonBytes,
    /// which validates and snapshots it like any other save.
    /// </summary>
    public static void RestoreVersion(RecordVersionInfo version)
    {
        ArgumentNullException.ThrowIfNull(version);
        lock (SyncRoot)
        {
            if (version.IsCurrent)
            {
                return;
            }
            if (!File.Exists(version.VersionPath))
            {
                throw new FileNotFoundException("The selected backup version no longer exists.", version.VersionPath);
            }
            if (!IsValidJson(version.VersionPath))
            {
                throw new InvalidDataException("The selected backup is not valid JSON and cannot be restored.");
            }

            if (File.Exists(version.SourcePath) && IsValidJson(version.SourcePath))
            {
                CreateManualSnapshot(version.SourcePath, "Before restore");
            }

            // Reading the bytes up front matters when the chosen version is a rollback or writing
            // temp, since the save pipeline below may delete those paths.
            byte[] bytes = File.ReadAllBytes(version.VersionPath);
            WriteJsonBytes(version.SourcePath, bytes, "Restored from " + version.Kind);
        }
    }

    /// <summary>
    /// Takes both the in-process lock and the per-file write lock around the core logic, and
    /// reports a successful recovery to SharedJsonFileStore as a write, as WriteJsonBytes does.
    /// Returns false with a null action when nothing was restored.
    /// </summary>
    public static bool TryRecoverInterruptedSave(
        string sourcePath,
        out RecordRecoveryAction? action,
        bool recoverDamagedExistingRecord = true)
    {
        lock (SyncRoot)
        {
            string fullPath = Path.GetFullPath(sourcePath);
            using IDisposable writeLock = SharedJsonFileStore.AcquireWriteLock(fullPath);
            bool recovered = TryRecoverInterruptedSaveCore(fullPath, out action, recoverDamagedExistingRecord);
            if (recovered)
            {
                SharedJsonFileStore.RecordSuccessfulWrite(fullPath);
            }

            return recovered;
        }
    }

    /// <summary>
    /// Recovers interrupted writes and damaged records in a repository and seeds baseline snapshots.
    /// </summary>
    public static IReadOnlyList<RecordRecoveryAction> RecoverRepository(string repositoryRoot, bool recoverDamagedExistingRecords = true)
    {
        List<RecordRecoveryAction> actions = [];
        if (string.IsNullOrWhiteSpace(repositoryRoot))
        {
            return actions;
        }

        repositoryRoot = Path.GetFullPath(repositoryRoot);
        // Candidate record paths gathered from leftover sidecars and known histories;
        // case-insensitive, so two spellings of one path are recovered only once.
        HashSet<string> records = new(StringComparer.OrdinalIgnoreCase);
        lock (SyncRoot)
        {
            List<string> jsonFiles = [];
            if (Directory.Exists(repositoryRoot))
            {
                jsonFiles.AddRange(EnumerateRepositoryFiles(repositoryRoot, "*.json"));
                foreach (string writing in EnumerateRepositoryFiles(repositoryRoot, "*.writing"))
                {
                    // Stripping the suffix maps the sidecar back to its record, e.g.
                    // data.json.writing gives data.json.
                    records.Add(writing[..^".writing".Length]);
                }
                foreach (string rollback in EnumerateRepositoryFiles(repositoryRoot, "*.caltemex-rollback"))
                {
                    records.Add(rollback[..^".caltemex-rollback".Length]);
                }
                foreach (string temporary in EnumerateRepositoryFiles(repositoryRoot, "*.caltemex-writing-*.tmp"))
                {
                    // For data.json.caltemex-writing-<guid>.tmp the slice before the marker is
                    // data.json; the check skips a name in which the marker is missing.
                    int marker = temporary.LastIndexOf(".caltemex-writing-", StringComparison.OrdinalIgnoreCase);
                    if (marker > 0)
                    {
                        records.Add(temporary[..marker]);
                    }
                }
                foreach (string temporary in EnumerateRepositoryFiles(repositoryRoot, "*.json.tmp"))
                {
                    // data.json.tmp maps to data.json, the legacy sidecar that
                    // PreserveLegacyBackup migrates during recovery.
                    records.Add(temporary[..^".tmp".Length]);
                }
            }

            // Include every record associated with this repository, even if its file was previously removed.
            foreach (RecordHistoryInfo history in FindHistories(repositoryRoot))
            {
                // A history is added only when its record file or one of its sidecars is present
                // on disk.
                if (File.Exists(history.SourcePath) || InterruptedTemporaryFileExists(history.SourcePath))
                {
                    records.Add(history.SourcePath);
                }
            }

            foreach (string record in records)
            {
                // Each record goes through the public wrapper, so it also takes that record's
                // write lock and reports a recovery to the store.
                if (TryRecoverInterruptedSave(record, out RecordRecoveryAction? action, recoverDamagedExistingRecords) && action != null)
                {
                    actions.Add(action);
                }
            }

            // Seed repositories on first protected startup.
            foreach (string json in jsonFiles)
            {
                if (File.Exists(json) && IsValidJson(json))
                {
                    EnsureBaselineSnapshot(json);
                }
            }
        }

        return actions;
    }

    /// <summary>
    /// With no roots every history is returned; blank roots are dropped and duplicates collapsed
    /// case-insensitively.
    /// </summary>
    public static IReadOnlyList<RecordHistoryInfo> FindHistories(params string[] repositoryRoots)
    {
        lock (SyncRoot)
        {
            return FindHistoriesCore(repositoryRoots);
        }
    }

    /// <summary>
    /// Copies a record's history into the folder hashed from the new path and writes a manifest for
    /// it; the record file itself is not moved here. Paths differing only in case count as the same
    /// record, matching the upper-casing in GetHistoryDirectory, and a missing old history leaves
    /// nothing to do.
    /// </summary>
    public static void MoveHistory(string oldSourcePath, string newSourcePath)
    {
        lock (SyncRoot)
        {
            oldSourcePath = Path.GetFullPath(oldSourcePath);
            newSourcePath = Path.GetFullPath(newSourcePath);
            if (string.Equals(oldSourcePath, newSourcePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string oldDirectory = GetHistoryDirectory(oldSourcePath);
            if (!Directory.Exists(oldDirectory))
            {
                return;
            }

            string newDirectory = GetHistoryDirectory(newSourcePath);
            Directory.CreateDirectory(newDirectory);
            // Files already in the new folder are kept and clashing incoming names get a GUID
            // suffix, so two histories are merged rather than overwritten.
            CopyDirectoryContents(oldDirectory, newDirectory);

            // Write a fresh manifest that points at the new source path.
            SaveManifest(newSourcePath, "Record renamed or moved");
            try
            {
                Directory.Delete(oldDirectory, true);
            }
            catch
            {
                // The new location already contains the preserved history; leave the old copy untouched if locked.
            }
        }
    }

    /// <summary>Never fails when a history directory is renamed or moved during the scan.</summary>
    private static IEnumerable<string> EnumerateRepositoryFiles(string repositoryRoot, string pattern)
    {
        try
        {
            // ToArray forces the whole walk inside the try; a lazy enumeration would throw later,
            // in the caller's loop, where nothing catches it.
            return Directory.EnumerateFiles(repositoryRoot, pattern, SearchOption.AllDirectories).ToArray();
        }
        catch
        {
            // A history directory may be renamed/moved while this scan is enumerating one of its child files.
            return [];
        }
    }

    /// <summary>
    /// Chooses a copy to put back and writes it through the same temp, swap and validate steps as a
    /// save; the caller already holds both locks. Which copies qualify depends on whether the
    /// record is valid, damaged or missing, and on recoverDamagedExistingRecord.
    /// </summary>
    private static bool TryRecoverInterruptedSaveCore(
        string sourcePath,
        out RecordRecoveryAction? action,
        bool recoverDamagedExistingRecord = true)
    {
        action = null;
        sourcePath = Path.GetFullPath(sourcePath);
        bool current = File.Exists(sourcePath);
        bool currentValid = current && IsValidJson(sourcePath);
        DateTime targetWriteUtc = current ? File.GetLastWriteTimeUtc(sourcePath) : DateTime.MinValue;

        // Migration runs before candidates are gathered, so a valid legacy .tmp appears as a
        // manual backup rather than as a legacy sidecar.
        PreserveLegacyBackup(sourcePath);
        // The current record and archived damaged files are excluded; only parseable copies
        // remain, newest first.
        List<RecordVersionInfo> candidates = GetRecoveryCandidates(sourcePath)
            .Where(version => version.IsValidJson)
            .OrderByDescending(version => version.CreatedUtc)
            .ToList();

        RecordVersionInfo? selected;
        string reason;
        if (!currentValid)
        {
            // The caller chose to keep a damaged record unless a save was cut short, so only a
            // writing temp, a .writing file or a rollback qualifies.
            if (current && !recoverDamagedExistingRecord)
            {
                selected = candidates.FirstOrDefault(candidate => IsChangeTemporaryPath(candidate.VersionPath));
                if (selected == null)
                {
                    return false;
                }
                reason = "A complete interrupted-save file was found while the current record was damaged.";
            }
            else
            {
                // Missing, or damaged with permission: the newest valid copy of any kind wins,
                // e.g. latest-saved.json when it is newer than the last hourly snapshot.
                selected = candidates.FirstOrDefault();
                reason = current ? "The record file was damaged." : "The record file was missing.";
            }
        }
        else
        {
            // A valid record is replaced only by a complete writing temp or .writing file written
            // more than one second later. Record at 10:00:00.4 and temp at 10:00:01.2 differ by
            // 0.8 s, so the record stays; a temp at 10:00:02 is chosen. Rollback files never match
            // here.
            selected = candidates.FirstOrDefault(candidate =>
                IsTemporaryVersionPath(candidate.VersionPath) && candidate.CreatedUtc > targetWriteUtc.AddSeconds(1));
            reason = "A newer complete temporary save was found after an interrupted save.";
        }

        if (selected == null)
        {
            if (currentValid)
            {
                // A valid record with nothing to adopt gets its stale sidecars removed; a damaged
                // record keeps them, so a later call with recovery allowed can still use them.
                CleanUpInterruptedFiles(sourcePath, false);
            }
            return false;
        }

        // The record about to be overwritten is preserved first: valid content goes to last-good
        // and the interval snapshots, damaged content to corrupt.
        if (current)
        {
            if (currentValid)
            {
                CreateSafetySnapshot(sourcePath, "Before automatic recovery");
            }
            else
            {
                ArchiveCorruptCurrent(sourcePath, "Automatic recovery");
            }
        }

        // Read fresh and parsed again, since the candidate was only checked while listing and may
        // have changed since.
        byte[] bytes = File.ReadAllBytes(selected.VersionPath);
        ValidateJsonBytes(bytes, selected.VersionPath);
        string? directory = Path.GetDirectoryName(sourcePath)!;
        Directory.CreateDirectory(directory);
        // The caltemex-recovery- prefix does not match the writing pattern, so this temp is never
        // picked as a recovery candidate and is never removed by CleanUpInterruptedFiles.
        string temporaryPath = Path.Combine(directory, $"{Path.GetFileName(sourcePath)}.caltemex-recovery-{Guid.NewGuid():N}.tmp");
        string rollbackPath = sourcePath + ".caltemex-rollback";
        try
        {
            using (FileStream output = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }

            ReplaceFile(sourcePath, temporaryPath, rollbackPath);
            // When this throws, the exception reaches the caller and the rollback file stays on
            // disk, because the TryDelete below is skipped.
            if (!IsValidJson(sourcePath))
            {
                throw new InvalidDataException("The automatically recovered file did not pass JSON validation.");
            }

            // latest-saved.json now matches the recovered content, which also keeps
            // EnsureBaselineSnapshot from seeding this record again.
            CreateRollingSnapshots(sourcePath, "Automatic recovery");
            TryDelete(rollbackPath);
            CleanUpInterruptedFiles(sourcePath, false);
            action = new RecordRecoveryAction
            {
                SourcePath = sourcePath,
                RecoveredFrom = selected.VersionPath,
                Reason = reason
            };
            return true;
        }
        finally
        {
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Reads every manifest.json under HistoryRoot, keeps those whose record lies under one of the
    /// roots, and counts the JSON versions beside each. Unreadable manifests are skipped one by
    /// one, and the result is sorted newest snapshot first, then by path.
    /// </summary>
    private static IReadOnlyList<RecordHistoryInfo> FindHistoriesCore(IEnumerable<string> repositoryRoots)
    {
        string[] normalizedRoots = repositoryRoots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        List<RecordHistoryInfo> histories = [];

        if (!Directory.Exists(HistoryRoot))
        {
            return histories;
        }

        foreach (string manifestPath in EnumerateRepositoryFiles(HistoryRoot, "manifest.json"))
        {
            try
            {
                ManifestEntry? manifest = JsonSerializer.Deserialize<ManifestEntry>(File.ReadAllText(manifestPath), ManifestJsonOptions);
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.SourcePath))
                {
                    continue;
                }

                string sourcePath = Path.GetFullPath(manifest.SourcePath);
                if (normalizedRoots.Length > 0 && !normalizedRoots.Any(root => PathWithinRoot(sourcePath, root)))
                {
                    continue;
                }

                string? historyDirectory = Path.GetDirectoryName(manifestPath);
                // Every JSON below the folder except manifests counts, subfolders included, so
                // latest-saved, last-good and each snapshot add one apiece; a folder holding only
                // its manifest is skipped.
                int versionCount = Directory
                    .EnumerateFiles(historyDirectory!, "*.json", SearchOption.AllDirectories)
                    .Count(path => !string.Equals(Path.GetFileName(path), "manifest.json", StringComparison.OrdinalIgnoreCase));
                if (versionCount == 0)
                {
                    continue;
                }

                histories.Add(new RecordHistoryInfo
                {
                    SourcePath = sourcePath,
                    HistoryDirectory = historyDirectory!,
                    LastSnapshotUtc = manifest.LastSnapshotUtc,
                    VersionCount = versionCount
                });
            }
            catch
            {
                // Ignore unreadable history metadata; it does not affect normal CalteMex operation.
            }
        }

        return histories
            .OrderByDescending(history => history.LastSnapshotUtc)
            .ThenBy(history => history.SourcePath, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Damaged archives are excluded by their kind text, so this string and the kind given to the
    /// corrupt folder in GetVersions must stay identical.
    /// </summary>
    private static IReadOnlyList<RecordVersionInfo> GetRecoveryCandidates(string sourcePath)
    {
        return GetVersions(sourcePath)
            .Where(version => !version.IsCurrent)
            .Where(version => !string.Equals(version.Kind, "Archived damaged file", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Captures a record before it changes. last-good.json is overwritten every time, while the
    /// recent, hourly and daily files are written only once per interval, so each keeps the state
    /// seen at the first change in its interval.
    /// </summary>
    private static void CreateSafetySnapshot(string sourcePath, string reason)
    {
        if (!File.Exists(sourcePath) || !IsValidJson(sourcePath))
        {
            return;
        }

        DateTime utcNow = DateTime.UtcNow;
        string historyDirectory = GetHistoryDirectory(sourcePath);
        Directory.CreateDirectory(historyDirectory);
        CopySnapshot(sourcePath, Path.Combine(historyDirectory, "last-good.json"), true);

        // At 14:37 UTC the slot is 37 / 5 * 5 = 35, so the name ends in _1435.json; every save up
        // to 14:39:59 maps to that same name and is skipped by CopySnapshot.
        int fiveMinuteSlot = utcNow.Minute / 5 * 5;
        CopySnapshot(sourcePath, Path.Combine(historyDirectory, "recent", $"{utcNow:yyyyMMdd_HH}{fiveMinuteSlot:00}.json"));
        CopySnapshot(sourcePath, Path.Combine(historyDirectory, "hourly", $"{utcNow:yyyyMMdd_HH}.json"));
        CopySnapshot(sourcePath, Path.Combine(historyDirectory, "daily", $"{utcNow:yyyyMMdd}.json"));
        SaveManifest(sourcePath, reason);
    }

    /// <summary>
    /// Captures the state after a change in latest-saved.json, overwritten each time; unlike
    /// CreateSafetySnapshot it adds no interval files.
    /// </summary>
    private static void CreateRollingSnapshots(string sourcePath, string reason)
    {
        if (!File.Exists(sourcePath) || !IsValidJson(sourcePath))
        {
            return;
        }

        string historyDirectory = GetHistoryDirectory(sourcePath);
        Directory.CreateDirectory(historyDirectory);
        CopySnapshot(sourcePath, Path.Combine(historyDirectory, "latest-saved.json"), true);
        SaveManifest(sourcePath, reason);
    }

    /// <summary>
    /// Copies rather than moves, so the damaged file is still in place for the replacement that
    /// follows. Names carry a UTC stamp, the sanitized reason and a GUID, e.g. reason "Before save"
    /// gives ..._Before_save_&lt;guid&gt;.json.
    /// </summary>
    private static void ArchiveCorruptCurrent(string sourcePath, string reason)
    {
        if (!File.Exists(sourcePath))
        {
            return;
        }

        try
        {
            string corruptDirectory = Path.Combine(GetHistoryDirectory(sourcePath), "corrupt");
            Directory.CreateDirectory(corruptDirectory);
            string destination = Path.Combine(corruptDirectory, $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{SanitizeLabel(reason)}_{Guid.NewGuid():N}.json");
            File.Copy(sourcePath, destination, false);
            SaveManifest(sourcePath, reason);
            CleanUpSnapshotDirectory(corruptDirectory, CorruptRetentionCount);
        }
        catch
        {
            // Archiving damaged content must never prevent a new save.
        }
    }

    /// <summary>
    /// A valid data.json.tmp is copied into manual under a name built from its own last write time
    /// and then deleted; an invalid one is left where it is.
    /// </summary>
    private static void PreserveLegacyBackup(string sourcePath)
    {
        string legacyBackup = sourcePath + ".tmp";
        if (!File.Exists(legacyBackup) || !IsValidJson(legacyBackup))
        {
            return;
        }

        try
        {
            string manualDirectory = Path.Combine(GetHistoryDirectory(sourcePath), "manual");
            Directory.CreateDirectory(manualDirectory);
            string destination = Path.Combine(manualDirectory, $"{File.GetLastWriteTimeUtc(legacyBackup):yyyyMMdd_HHmmss_fff}_LegacyBackup_{Guid.NewGuid():N}.json");
            File.Copy(legacyBackup, destination, false);
            SaveManifest(sourcePath, "Migrated legacy .tmp backup");
            TryDelete(legacyBackup);
        }
        catch
        {
            // The original .tmp file stays available as a last resort if this migration copy fails.
        }
    }

    /// <summary>
    /// Swaps the flushed temp into place, leaving the old content at rollbackPath when a
    /// destination exists; with no destination the temp is simply moved and no rollback is made.
    /// </summary>
    private static void ReplaceFile(string destinationPath, string temporaryPath, string rollbackPath)
    {
        if (File.Exists(destinationPath))
        {
            // The read-only attribute is cleared first, since replacing or overwriting a read-only
            // file fails.
            File.SetAttributes(destinationPath, FileAttributes.Normal);
            // An old rollback left by an earlier attempt is removed, so the file found at
            // rollbackPath afterwards holds this save's pre-change content.
            TryDelete(rollbackPath);
            try
            {
                File.Replace(temporaryPath, destinationPath, rollbackPath, true);
            }
            catch (PlatformNotSupportedException)
            {
                // The fallback copies the old content to rollback before the overwriting move, so
                // a rollback exists before the destination changes, though the two steps are not
                // one atomic swap.
                File.Copy(destinationPath, rollbackPath, true);
                File.Move(temporaryPath, destinationPath, true);
            }
            catch (IOException)
            {
                File.Copy(destinationPath, rollbackPath, true);
                File.Move(temporaryPath, destinationPath, true);
            }
        }
        else
        {
            File.Move(temporaryPath, destinationPath);
        }
    }

    /// <summary>
    /// Puts the rollback back over the destination, but only when the rollback parses; a
    /// destination still present is first archived to corrupt, so the failed result stays available
    /// for inspection.
    /// </summary>
    private static void RestoreDestination(string destinationPath, string rollbackPath)
    {
        try
        {
            if (!File.Exists(rollbackPath) || !IsValidJson(rollbackPath))
            {
                return;
            }

            if (File.Exists(destinationPath))
            {
                ArchiveCorruptCurrent(destinationPath, "Failed save result");
            }
            File.Copy(rollbackPath, destinationPath, true);
        }
        catch
        {
            // The protected snapshots remain available in the record history folder.
        }
    }

    /// <summary>
    /// A source that does not parse is never copied. Without overwrite an existing snapshot wins,
    /// which keeps interval files at the content of their first save.
    /// </summary>
    private static void CopySnapshot(string sourcePath, string snapshotPath, bool overwrite = false)
    {
        if (!IsValidJson(sourcePath))
        {
            return;
        }
        string? directory = Path.GetDirectoryName(snapshotPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        if (!overwrite && File.Exists(snapshotPath))
        {
            // Existing interval snapshots are immutable. Later saves must not overwrite
            // the first snapshot of the interval or the interval age and corruption guarantees are lost.
            return;
        }
        File.Copy(sourcePath, snapshotPath, overwrite);
    }

    /// <summary>
    /// Rewrites manifest.json whole on every call with the current UTC time and reason, so
    /// LastSnapshotUtc always reflects the most recent snapshot of any kind.
    /// </summary>
    private static void SaveManifest(string sourcePath, string reason)
    {
        string historyDirectory = GetHistoryDirectory(sourcePath);
        Directory.CreateDirectory(historyDirectory);
        string manifestPath = Path.Combine(historyDirectory, "manifest.json");
        ManifestEntry manifest = new()
        {
            SourcePath = Path.GetFullPath(sourcePath),
            OriginalFileName = Path.GetFileName(sourcePath),
            LastSnapshotUtc = DateTime.UtcNow,
            LastReason = reason
        };
        string json = JsonSerializer.Serialize(manifest, ManifestJsonOptions);
        File.WriteAllText(manifestPath, json, new UTF8Encoding(false));
    }

    /// <summary>
    /// Upper-casing makes C:\Data\A.json and c:\data\a.json share one folder, named with the 64
    /// lowercase hex characters of the SHA-256; changing any step here leaves every existing
    /// history folder unreachable.
    /// </summary>
    private static string GetHistoryDirectory(string sourcePath)
    {
        // Each record's history folder is named after a hash of its full path.
        sourcePath = Path.GetFullPath(sourcePath);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sourcePath.ToUpperInvariant()));
        string identity = Convert.ToHexString(hash).ToLowerInvariant();
        return Path.Combine(HistoryRoot, identity);
    }

    /// <summary>
    /// Trims each snapshot subfolder to its count; last-good.json, latest-saved.json and
    /// manifest.json sit in the history root and are never trimmed.
    /// </summary>
    private static void CleanUpRollingSnapshots(string sourcePath)
    {
        string historyDirectory = GetHistoryDirectory(sourcePath);
        CleanUpSnapshotDirectory(Path.Combine(historyDirectory, "recent"), RecentRetentionCount);
        CleanUpSnapshotDirectory(Path.Combine(historyDirectory, "hourly"), HourlyRetentionCount);
        CleanUpSnapshotDirectory(Path.Combine(historyDirectory, "daily"), DailyRetentionCount);
        CleanUpSnapshotDirectory(Path.Combine(historyDirectory, "manual"), ManualRetentionCount);
        CleanUpSnapshotDirectory(Path.Combine(historyDirectory, "corrupt"), CorruptRetentionCount);
    }

    /// <summary>
    /// Keeps the newest keepCount files by last write time and deletes the rest, e.g. 75 files in
    /// recent with a count of 72 loses the three oldest; a negative count is treated as zero.
    /// </summary>
    private static void CleanUpSnapshotDirectory(string directory, int keepCount)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }
        foreach (FileInfo extra in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderByDescending(info => info.LastWriteTimeUtc)
            .Skip(Math.Max(0, keepCount)))
        {
            TryDelete(extra.FullName);
        }
    }

    /// <summary>
    /// Every caller in this class passes false, so keep is null and all writing temps are deleted;
    /// with true the newest parseable temp would survive.
    /// </summary>
    private static void CleanUpInterruptedFiles(string sourcePath, bool keepNewestValidCandidate)
    {
        string? directory = Path.GetDirectoryName(sourcePath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        List<string> candidates = Directory.EnumerateFiles(
                directory,
                Path.GetFileName(sourcePath) + ".caltemex-writing-*.tmp",
                SearchOption.TopDirectoryOnly)
            .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
            .ToList();
        string? keep = keepNewestValidCandidate ? candidates.FirstOrDefault(IsValidJson) : null;
        foreach (string candidate in candidates)
        {
            if (!string.Equals(candidate, keep, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(candidate);
            }
        }

        // The legacy .writing file and the rollback are removed in every case; the legacy .tmp is
        // left to PreserveLegacyBackup.
        TryDelete(sourcePath + ".writing");
        TryDelete(sourcePath + ".caltemex-rollback");
    }

    /// <summary>
    /// Blank paths are ignored, and the read-only attribute is cleared before deleting because a
    /// read-only file cannot be deleted.
    /// </summary>
    private static void TryDelete(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch
        {
            // Temporary-file cleanup is opportunistic and must not hide a successful save.
        }
    }

    /// <summary>
    /// Only the top level of the folder is read, so scanning the history root does not list the
    /// snapshot subfolders twice; manifest.json is never offered as a version.
    /// </summary>
    private static void ScanSnapshots(
        string directory,
        string kind,
        Action<string, string, bool> add)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }
        foreach (string path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
        {
            if (!string.Equals(Path.GetFileName(path), "manifest.json", StringComparison.OrdinalIgnoreCase))
            {
                add(path, kind, false);
            }
        }
    }

    /// <summary>
    /// Covers the .writing, .tmp and rollback sidecars and any writing temp; recovery temps are not
    /// searched for.
    /// </summary>
    private static bool InterruptedTemporaryFileExists(string sourcePath)
    {
        if (File.Exists(sourcePath + ".writing") ||
            File.Exists(sourcePath + ".tmp") ||
            File.Exists(sourcePath + ".caltemex-rollback"))
        {
            return true;
        }

        string? directory = Path.GetDirectoryName(sourcePath);
        return !string.IsNullOrWhiteSpace(directory) &&
               Directory.Exists(directory) &&
               Directory.EnumerateFiles(directory,
                   Path.GetFileName(sourcePath) + ".caltemex-writing-*.tmp",
                   SearchOption.TopDirectoryOnly).Any();
    }

    /// <summary>
    /// Matches writing temps and legacy .writing files, the sidecars that can hold a newer complete
    /// save than the record.
    /// </summary>
    private static bool IsTemporaryVersionPath(string path)
    {
        return path.Contains(".caltemex-writing-", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".writing", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds rollback files, which hold pre-save content and so qualify only when the record is
    /// damaged.
    /// </summary>
    private static bool IsChangeTemporaryPath(string path)
    {
        return IsTemporaryVersionPath(path) ||
               path.EndsWith(".caltemex-rollback", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The shared read, write and delete flags let validation open a file that other code holds
    /// open. Any failure, whether missing, locked or empty, gives false, since empty input is not
    /// valid JSON.
    /// </summary>
    private static bool IsValidJson(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument _ = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same reader options as IsValidJson, so a payload accepted here also passes the
    /// later on-disk checks.
    /// </summary>
    private static void ValidateJsonText(string json, string sourcePath)
    {
        try
        {
            using JsonDocument _ = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("The JSON content for '" + sourcePath + "' is invalid.", ex);
        }
    }

    /// <summary>
    /// Same rules as ValidateJsonText, applied to the bytes exactly as they will be written.
    /// </summary>
    private static void ValidateJsonBytes(byte[] bytes, string sourcePath)
    {
        try
        {
            using JsonDocument _ = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("The JSON content for '" + sourcePath + "' is invalid.", ex);
        }
    }


    private static bool PathWithinRoot(string candidatePath, string rootPath)
    {
        // Normalize both sides so a record at D:\Repo is not also considered
        // to be under D:\Repositories, which is a different path that only shares a prefix.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath)) + Path.DirectorySeparatorChar;
        string candidate = Path.GetFullPath(candidatePath);
        // The second test covers a candidate that is the root itself, which lacks the trailing
        // separator added to root.
        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   Path.TrimEndingDirectorySeparator(candidate),
                   Path.TrimEndingDirectorySeparator(rootPath),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies directories first, so empty subfolders are recreated too, then every file except
    /// manifest.json.
    /// </summary>
    private static void CopyDirectoryContents(string sourceDirectory, string destinationDirectory)
    {
        foreach (string directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDirectory, directory);
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relative));
        }

        foreach (string file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            if (string.Equals(Path.GetFileName(file), "manifest.json", StringComparison.OrdinalIgnoreCase))
            {
                // Existing history metadata keeps the old path; the caller writes a fresh manifest after this copy.
                continue;
            }

            string relative = Path.GetRelativePath(sourceDirectory, file);
            string destination = Path.Combine(destinationDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            if (File.Exists(destination))
            {
                // Keep both copies by giving the incoming file a unique name instead of overwriting the existing one.
                string parent = Path.GetDirectoryName(destination)!;
                // For example an incoming last-good.json that meets an existing one is stored as
                // last-good_<32 hex>.json.
                string stem = Path.GetFileNameWithoutExtension(destination) + "_" + Guid.NewGuid().ToString("N");
                destination = Path.Combine(parent, stem + Path.GetExtension(destination));
            }
            File.Copy(file, destination, false);
        }
    }

    /// <summary>
    /// Invalid file-name characters and whitespace become underscores, then leading and trailing
    /// underscores, dots and spaces are stripped: "Before restore" gives Before_restore, and a
    /// label of only spaces and dots gives Version.
    /// </summary>
    private static string SanitizeLabel(string label)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        StringBuilder builder = new(label.Length);
        string trimmed = label.Trim();
        for (int index = 0; index < trimmed.Length; index++)
        {
            char c = trimmed[index];
            builder.Append(invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c);
        }
        string result = builder.ToString().Trim('_', '.', ' ');
        return string.IsNullOrWhiteSpace(result) ? "Version" : result;
    }

    /// <summary>Returns true when the process with the given id is still running.</summary>
    private static bool IsProcessRunning(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            // GetProcessById throws when no process has the id, which ends in the catch as not
            // running; HasExited covers a process that is still known but has ended.
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }
}
