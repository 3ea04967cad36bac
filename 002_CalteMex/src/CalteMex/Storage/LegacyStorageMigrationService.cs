/*
 * Moves one workstation's older CalteMex data into the shared storage layout in two stages, with a
 * per-machine JSON state file recording progress between runs. Before sign-in,
 * PrepareBeforeSharedStorageMigration finds legacy files and folders and packs them into a
 * checksummed recovery zip. Only then does it hand the old application-folder registry and user
 * database to SharedStorageMigrationService. After sign-in, FinalizeForCurrentUser runs the shared
 * migration steps, then per-user steps in a fixed order that set each item's disposition, and
 * saves the state. Methods that change the state take SyncRoot, and each of them loads, edits and
 * saves the state file within that one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.Collections;
using CalteMex.Security;

namespace CalteMex.Storage
{
    /// <summary>
    /// Legacy storage migration, repair, and archival coordinator.
    ///
    /// Collection and user-database integration is delegated to SharedStorageMigrationService.
    /// </summary>
    public static class LegacyStorageMigrationService
    {
        /// <summary>
        /// Every save writes this value, and loading raises a lower stored value up to it.
        /// </summary>
        private const int StateSchemaVersion = 1;
        private const string MigrationFolderName = "Migration";
        private const string PhaseFolderName = "Phase6";
        private const string RecoveryFolderName = "MigrationRecovery";
        private const string RecoveryManifestName = "migration-recovery-manifest.json";

        /// <summary>
        /// Serialises load-modify-save of the state file and the prepared flag within this process
        /// only.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Shared by the state file and the recovery manifest: property names match
        /// case-insensitively on read, output is indented, and enum values are written as names
        /// rather than numbers.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Per-machine state files live under the system data root in
        /// Migration\Phase6\Workstations.
        /// </summary>
        public static string StateDirectory =>
            Path.Combine(CalteMexStoragePaths.SystemDataRoot, MigrationFolderName, PhaseFolderName,
                "Workstations");

        /// <summary>
        /// One state file per workstation, named from the sanitized machine name, so each machine
        /// tracks its own migration separately from others using the same system data root.
        /// </summary>
        public static string StateFilePath =>
            Path.Combine(StateDirectory,
                CalteMexUserStorage.SanitizeUserKey(Environment.MachineName) + ".json");

        /// <summary>
        /// Recovery archives go under the backup root, in a separate folder per sanitized machine
        /// name.
        /// </summary>
        public static string RecoveryDirectory =>
            Path.Combine(CalteMexStoragePaths.BackupRoot, RecoveryFolderName, PhaseFolderName,
                CalteMexUserStorage.SanitizeUserKey(Environment.MachineName));

        /// <summary>
        /// Set once preparation has finished or found nothing to do, so later calls in the same
        /// process return at once. Only NotifyStorageConfigurationChanged clears it.
        /// </summary>
        private static bool _preAuthenticationPrepared;

        /// <summary>
        /// JSON manifest stored inside each recovery zip. VerifyRecoveryArchive requires Format to
        /// equal its default value and Files to hold at least one entry.
        /// </summary>
        private sealed class RecoveryManifest
        {
            [JsonPropertyName("format")]
            public string Format { get; set; } = "CalteMexPhase6MigrationRecovery";

            [JsonPropertyName("schema_version")]
            public int SchemaVersion { get; set; } = StateSchemaVersion;

            [JsonPropertyName("created_utc")]
            public DateTime CreatedUtc { get; set; }

            [JsonPropertyName("machine")]
            public string Machine { get; set; } = string.Empty;

            [JsonPropertyName("application_version")]
            public string ApplicationVersion { get; set; } = string.Empty;

            [JsonPropertyName("shared_data_root")]
            public string SharedDataRoot { get; set; } = string.Empty;

            [JsonPropertyName("files")]
            public List<RecoveryFile> Files { get; set; } = new();

            [JsonPropertyName("warnings")]
            public List<string> Warnings { get; set; } = new();
        }

        /// <summary>
        /// One archived file: its full source path, its entry name inside the zip, and the length
        /// and uppercase hex SHA-256 read from the source before it was copied in.
        /// </summary>
        private sealed class RecoveryFile
        {
            [JsonPropertyName("category")]
            public string Category { get; set; } = string.Empty;

            [JsonPropertyName("source")]
            public string SourcePath { get; set; } = string.Empty;

            [JsonPropertyName("archive_path")]
            public string ArchivePath { get; set; } = string.Empty;

            [JsonPropertyName("length")]
            public long Length { get; set; }

            [JsonPropertyName("sha256")]
            public string Sha256 { get; set; } = string.Empty;
        }

        /// <summary>
        /// Clearing the flag makes the next PrepareBeforeSharedStorageMigration call read the state
        /// file and discover items again instead of returning early.
        /// </summary>
        public static void NotifyStorageConfigurationChanged()
        {
            lock (SyncRoot)
            {
                _preAuthenticationPrepared = false;
            }
        }

        /// <summary>
        /// Prepares the legacy data before authentication: discovers it, creates a
        /// recovery archive and hands the application-folder registry and user
        /// database to SharedStorageMigrationService.
        /// </summary>
        public static void PrepareBeforeSharedStorageMigration(bool force = false)
        {
            lock (SyncRoot)
            {
                // Fast path for repeated calls in one process; force skips it and every later
                // shortcut.
                if (_preAuthenticationPrepared && !force)
                {
                    return;
                }

                // Throws InvalidDataException when the state file exists but cannot be parsed, so
                // a damaged state file stops preparation instead of being treated as a first run.
                var existing = LoadStateForMaintenance();
                // A finished migration is not prepared again unless forced, even if legacy files
                // are still present.
                if (!force && existing?.CompletedUtc.HasValue == true)
                {
                    _preAuthenticationPrepared = true;
                    return;
                }

                // Only categories whose source path exists on disk are returned. An empty result
                // means none of the first ten categories were found, because the last two are only
                // checked when something else was.
                var discovered = DiscoverItems();
                if (discovered.Count == 0)
                {
                    _preAuthenticationPrepared = true;
                    return;
                }

                // A bootstrap file is written from defaults only when legacy data exists and none
                // is present yet.
                if (!File.Exists(StorageBootstrapService.BootstrapFilePath))
                {
                    StorageBootstrapService.Save(StorageBootstrapService.CreateDefault());
                }

                // Reusing the loaded state keeps its RecoveryArchivePath, Users and
                // LegacySharedSourcesApplied across runs. Items, errors and warnings are rebuilt
                // from scratch.
                var state = existing ?? new LegacyStorageMigrationState();
                state.SchemaVersion = StateSchemaVersion;
                state.Machine = Environment.MachineName;
                // The first preparation time is kept, while LastRunUtc changes on every run.
                state.PreparedUtc ??= DateTime.UtcNow;
                state.LastRunUtc = DateTime.UtcNow;
                // Clearing CompletedUtc marks the migration as open again, so
                // FinalizeForCurrentUser counts its next run as a first finalization.
                state.CompletedUtc = null;
                state.SummaryAcknowledged = false;
                state.Items = discovered;
                state.Errors.Clear();
                state.Warnings.Clear();

                // An archive is made when none is recorded, when the recorded file is gone, or
                // when forced, and only if some discovered item counted at least one file.
                if ((string.IsNullOrWhiteSpace(state.RecoveryArchivePath) ||
                     !File.Exists(state.RecoveryArchivePath) ||
                     force) && discovered.Any(i => i.FileCount > 0))
                {
                    // This throws when a critical source cannot be archived. That happens before
                    // the shared storage imports and before the state is saved, so nothing is imported
                    // and the prepared flag stays false.
                    state.RecoveryArchivePath = CreateRecoveryArchive(discovered, state.Warnings);
                }

                // These application-folder paths are the ones imported here, and are skipped when
                // they already are the current shared registry or user database path.
                string legacyCollections = Path.Combine(CalteMexStoragePaths.ApplicationRoot,
                    "collections.json");
                string legacyUsers = Path.Combine(CalteMexStoragePaths.ApplicationRoot, "Security",
                    "users.json");

                if (File.Exists(legacyCollections) &&
                    !SameFile(legacyCollections, CalteMexStoragePaths.CollectionRegistryPath))
                {
                    SharedStorageMigrationService.ImportLegacyCollectionRegistry(legacyCollections);
                }

                if (File.Exists(legacyUsers) &&
                    !SameFile(legacyUsers, CalteMexStoragePaths.UserDatabasePath))
                {
                    SharedStorageMigrationService.MergeLegacyUserDatabase(legacyUsers);
                }

                // Saving after the imports and only then setting the flag means a failed import
                // leaves the flag false, so the next call retries.
                SaveStateForMaintenance(state);
                _preAuthenticationPrepared = true;
            }
        }

        /// <summary>
        /// Completes migration for an authenticated user.
        /// </summary>
        public static LegacyStorageMigrationState FinalizeForCurrentUser(bool force = false)
        {
            // Preparation and the shared storage steps run outside this method's lock, so the state is
            // loaded again afterwards. Preparation takes SyncRoot itself.
            PrepareBeforeSharedStorageMigration(force);
            // These two calls run before the state lock is taken; their outcome is seen below only
            // through the files they leave on disk.
            SharedStorageMigrationService.EnsureSharedResourcesMigrated();
            SharedStorageMigrationService.MigrateCurrentUserPortableData();

            lock (SyncRoot)
            {
                // A state is built on the spot when no file exists, for example when preparation
                // found no legacy data and saved nothing.
                var state = LoadStateForMaintenance() ?? new LegacyStorageMigrationState
                {
                    SchemaVersion = StateSchemaVersion,
                    Machine = Environment.MachineName,
                    PreparedUtc = DateTime.UtcNow,
                    Items = DiscoverItems()
                };

                // Recorded before CompletedUtc is overwritten below, so the summary is reset only
                // the first time a migration completes.
                bool firstFinalization = state.CompletedUtc == null;
                state.LastRunUtc = DateTime.UtcNow;
                state.Errors ??= new List<string>();
                state.Warnings ??= new List<string>();
                state.Items ??= new List<LegacyStorageMigrationItem>();
                // Loaded states already have these lists filled in; the guards cover a state built
                // just above.
                state.Users ??= new List<LegacyUserMigrationRecord>();

                // Order matters. Destinations are resolved after SharedStorageMigrationService has written the user
                // files, and backup history is copied before ClassifyDeferredData, which keeps
                // Migrated only when that copy succeeded.
                MigrateLegacyActiveCollection(state);
                ResolvePortableDataDestinations(state);
                RegisterSharedCollections(state);
                MigrateLegacyBackupHistoryIfPossible(state);
                ClassifyDeferredData(state);

                // Without a signed-in session the record is stored under the "_default" user id.
                string currentUser = CalteMexSession.CurrentUser?.UserId ?? "_default";
                // One record per user id, compared without regard to case; a user's later runs
                // keep the CompletedUtc of the first run.
                if (!state.Users.Any(u => string.Equals(u.UserId, currentUser,
                    StringComparison.OrdinalIgnoreCase)))
                {
                    state.Users.Add(new LegacyUserMigrationRecord
                    {
                        UserId = currentUser,
                        CompletedUtc = DateTime.UtcNow
                    });
                }

                // Set on every finalization, so it holds the time of the latest run, not the
                // first.
                state.CompletedUtc = DateTime.UtcNow;
                if (firstFinalization)
                {
                    state.SummaryAcknowledged = false;
                }

                SaveStateForMaintenance(state);
                return state;
            }
        }

        /// <summary>
        /// Runs the current user's legacy storage migration step and verifies the recovery archive.
        /// </summary>
        public static LegacyStorageMigrationState RunForCurrentUser()
        {
            // Verification runs after the state is already saved as completed; an
            // InvalidDataException here reaches the caller but leaves the saved state as it is.
            var state = FinalizeForCurrentUser();

            if (!string.IsNullOrWhiteSpace(state.RecoveryArchivePath) &&
                File.Exists(state.RecoveryArchivePath))
            {
                VerifyRecoveryArchive(state.RecoveryArchivePath);
            }

            return state;
        }

        /// <summary>
        /// Returns null when no state file exists, and throws when the file is unreadable JSON.
        /// </summary>
        public static LegacyStorageMigrationState? GetState() => LoadStateForMaintenance();

        public static bool ShouldShowAdministratorSummary()
        {
            // The state is loaded before the administrator check, so a damaged state file throws
            // here even for other users.
            var state = LoadStateForMaintenance();
            if (!CalteMexSession.IsAdministrator)
            {
                return false;
            }

            // Shown only once a completed migration with legacy data has not yet been
            // acknowledged.
            return state?.HasLegacyData == true
                && state.CompletedUtc.HasValue
                && !state.SummaryAcknowledged;
        }

        /// <summary>
        /// Reads without taking SyncRoot. A missing state file counts as still needing the shared
        /// migration.
        /// </summary>
        internal static bool NeedsLegacySharedMigration()
        {
            var state = LoadStateForMaintenance();
            return state is null || !state.LegacySharedSourcesApplied;
        }

        internal static void MarkLegacySharedApplied()
        {
            lock (SyncRoot)
            {
                var state = LoadStateForMaintenance();
                if (state is null)
                {
                    // When no state exists yet, one is created with the current discovery so that
                    // the flag has somewhere to be stored.
                    state = new LegacyStorageMigrationState
                    {
                        SchemaVersion = StateSchemaVersion,
                        Machine = Environment.MachineName,
                        PreparedUtc = DateTime.UtcNow,
                        Items = DiscoverItems()
                    };
                }

                state.LegacySharedSourcesApplied = true;
                state.LastRunUtc = DateTime.UtcNow;
                SaveStateForMaintenance(state);
            }
        }

        /// <summary>
        /// Does nothing when no state file exists.
        /// </summary>
        public static void MarkSummaryAcknowledged()
        {
            lock (SyncRoot)
            {
                var state = LoadStateForMaintenance();
                if (state == null) return;
                state.SummaryAcknowledged = true;
                SaveStateForMaintenance(state);
            }
        }

        public static IReadOnlyList<LegacyStorageMigrationItem> Discover() => DiscoverItems();

        /// <summary>
        /// Builds the fixed list of candidate sources in a set order. That order also gives the
        /// two-digit prefixes of the folders inside the recovery archive.
        /// </summary>
        private static List<LegacyStorageMigrationItem> DiscoverItems()
        {
            // Most sources sit under the legacy local data root. The roaming
            // ApplicationData\CalteMex folder holds the portable files, and the application folder
            // holds the oldest registry and database.
            string localRoot = CalteMexStoragePaths.LegacyLocalDataRoot;
            string previousRoaming = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CalteMex");
            string appRoot = CalteMexStoragePaths.ApplicationRoot;

            var items = new List<LegacyStorageMigrationItem>();

            // The destination recorded here is a target label; PrepareBeforeSharedStorageMigration
            // imports from the application-folder paths, not from this local path.
            AddItem(items, "Collection registry",
                Path.Combine(localRoot, "collections.json"),
                CalteMexStoragePaths.CollectionRegistryPath,
                LegacyStorageMigrationDisposition.Pending,
                "Legacy workstation collection registry; Phase 2 merges collections into the shared registry.");

            AddItem(items, "User database",
                Path.Combine(localRoot, "Security", "users.json"),
                CalteMexStoragePaths.UserDatabasePath,
                LegacyStorageMigrationDisposition.Pending,
                "Legacy workstation security database; conflicting databases are preserved for administrator review.");

            AddItem(items, "Portable preferences",
                Path.Combine(previousRoaming, "user-preferences.json"),
                CalteMexUserStorage.GetCurrentUserFilePath("user-preferences.json"),
                LegacyStorageMigrationDisposition.Pending,
                "Migrated after CalteMex user authentication.");

            AddItem(items, "Portable profiles",
                Path.Combine(previousRoaming, "profiles.json"),
                CalteMexUserStorage.GetCurrentUserFilePath("profiles.json"),
                LegacyStorageMigrationDisposition.Pending,
                "Migrated after CalteMex user authentication.");

            AddItem(items, "Application collection registry",
                Path.Combine(appRoot, "collections.json"),
                CalteMexStoragePaths.CollectionRegistryPath,
                LegacyStorageMigrationDisposition.Pending,
                "Very old application-folder registry; merged into the shared registry.");

            AddItem(items, "Application user database",
                Path.Combine(appRoot, "Security", "users.json"),
                CalteMexStoragePaths.UserDatabasePath,
                LegacyStorageMigrationDisposition.Pending,
                "Very old application-folder security database; migrated with conflict protection.");

            // For deferred items the destination is a pattern containing a "{Collection}"
            // placeholder, not a real path.
            AddItem(items, "Macrostrat cache",
                Path.Combine(localRoot, "MacrostratMapCache"),
                "{Collection}\\Images\\Thumbnails\\Macrostrat",
                LegacyStorageMigrationDisposition.Deferred,
                "Cache ownership is determined from each record. Existing previews migrate lazily when the record is opened.");

            AddItem(items, "Legacy drawings",
                Path.Combine(localRoot, "Drawings"),
                "{Collection}\\Images\\Drawings",
                LegacyStorageMigrationDisposition.Deferred,
                "A workstation drawing folder can contain files from several collections, so CalteMex does not guess ownership.");

            // Source and destination are the same path because this data is retained in place.
            string recordHistory = Path.Combine(localRoot, "RecordHistory");
            AddItem(items, "Record recovery history", recordHistory, recordHistory,
                LegacyStorageMigrationDisposition.Retained,
                "Existing recovery history remains readable and is included in the migration recovery archive.");

            // The destination is per machine under the backup root's History\Legacy folder, and it
            // is where MigrateLegacyBackupHistoryIfPossible copies files.
            AddItem(items, "Legacy backup history",
                Path.Combine(localRoot, "BackupHistory"),
                Path.Combine(CalteMexStoragePaths.BackupRoot, "History", "Legacy",
                    CalteMexUserStorage.SanitizeUserKey(Environment.MachineName)),
                LegacyStorageMigrationDisposition.Pending,
                "Legacy history is copied into the shared Backup Root under History\\Legacy; the original remains untouched.");

            AddItem(items, "Theme assets", Path.Combine(localRoot, "Themes"),
                Path.Combine(localRoot, "Themes"),
                LegacyStorageMigrationDisposition.Retained,
                "Theme assets are user/workstation preferences and remain local.");

            // Settings and templates are listed only when some other legacy item exists, so their
            // presence alone never starts a migration.
            if (items.Count > 0)
            {
                AddItem(items, "Application settings",
                    Path.Combine(appRoot, "settings.json"),
                    Path.Combine(appRoot, "settings.json"),
                    LegacyStorageMigrationDisposition.Retained,
                    "Current application settings are preserved and included in the recovery archive.");

                AddItem(items, "Built-in Word templates",
                    Path.Combine(appRoot, "Gabarit"),
                    CalteMexStoragePaths.SharedWordTemplatesRoot,
                    LegacyStorageMigrationDisposition.Pending,
                    "Missing templates are copied to the shared institutional template library.");
            }

            return items;
        }

        /// <summary>
        /// Adds an item only when its source is an existing file or directory, and records its full
        /// path with the measured file count and size.
        /// </summary>
        private static void AddItem(
            ICollection<LegacyStorageMigrationItem> items,
            string category,
            string? sourcePath,
            string destinationPath,
            LegacyStorageMigrationDisposition disposition,
            string message)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return;
            }

            bool isFile = File.Exists(sourcePath);
            bool isDirectory = Directory.Exists(sourcePath);
            if (!isFile && !isDirectory)
            {
                return;
            }

            // A directory that exists but holds no files is still listed, with FileCount 0, so it
            // adds no weight to the archive check in preparation.
            var (files, bytes) = MeasurePath(sourcePath);
            items.Add(new LegacyStorageMigrationItem
            {
                Category = category,
                SourcePath = Path.GetFullPath(sourcePath),
                DestinationPath = destinationPath,
                Disposition = disposition,
                FileCount = files,
                TotalBytes = bytes,
                Message = message
            });
        }

        /// <summary>
        /// Returns (1, length) for a file, or the recursive file count and total bytes for a
        /// directory, skipping reparse points.
        /// </summary>
        private static (int files, long bytes) MeasurePath(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var file = new FileInfo(path);
                    return (1, file.Length);
                }

                int files = 0;
                long bytes = 0;
                // The enumeration is lazy, so an access error part way through a directory ends up
                // in the outer catch, and the whole result becomes (0, 0) even if some files were
                // counted.
                foreach (string item in EnumerateFilesSafe(path))
                {
                    files++;
                    // A file that cannot be sized still counts as a file but adds no bytes.
                    try { bytes += new FileInfo(item).Length; } catch { /* best effort */ }
                }

                return (files, bytes);
            }
            catch
            {
                return (0, 0);
            }
        }

        /// <summary>
        /// Writes every listed source into a zip under a temporary name, appends the manifest,
        /// checks the result and only then renames it. A half-written archive is therefore never
        /// left under the final name.
        /// </summary>
        private static string CreateRecoveryArchive(
            IReadOnlyCollection<LegacyStorageMigrationItem> items,
            ICollection<string> warnings)
        {
            Directory.CreateDirectory(RecoveryDirectory);

            // Example name: CalteMex_Phase6_PreMigration_{machine}_20240101_120000_123_{8
            // hex}.zip. The value held in currentUser is the sanitized machine name. The random
            // suffix keeps two runs in the same millisecond apart.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
            string currentUser = CalteMexUserStorage.SanitizeUserKey(Environment.MachineName);
            string path = Path.Combine(RecoveryDirectory,
                $"CalteMex_Phase6_PreMigration_{currentUser}_{timestamp}_{Guid.NewGuid().ToString("N")[..8]}.zip");
            // The temporary name is the final name plus a further GUID and ".tmp", and CreateNew
            // makes creation fail rather than overwrite an existing file.
            string activeArchive = path + $".{Guid.NewGuid():N}.tmp";
            var manifest = new RecoveryManifest
            {
                CreatedUtc = DateTime.UtcNow,
                Machine = Environment.MachineName,
                ApplicationVersion = typeof(LegacyStorageMigrationService).Assembly.GetName().Version?.ToString() ?? "unknown",
                SharedDataRoot = CalteMexStoragePaths.SharedDataRoot
            };

            try
            {
                using (var stream = new FileStream(activeArchive, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.None))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false, Encoding.UTF8))
                {
                    // Items are numbered from 1, so the first category becomes
                    // "01_Collection_registry"; the number keeps folders with the same safe name
                    // apart.
                    int item = 0;
                    foreach (var source in items)
                    {
                        item++;
                        string prefix = $"{item:00}_{SafeName(source.Category)}";
                        try
                        {
                            // A file source is stored under its own file name. A directory source
                            // keeps its inner layout, with forward slashes, below the category
                            // folder.
                            if (File.Exists(source.SourcePath))
                            {
                                AddFileToArchive(archive, source.SourcePath,
                                    "Sources/" + prefix + "/" + Path.GetFileName(source.SourcePath),
                                    source.Category, manifest);
                            }
                            else if (Directory.Exists(source.SourcePath))
                            {
                                foreach (string file in EnumerateFilesSafe(source.SourcePath))
                                {
                                    string relative = Path.GetRelativePath(source.SourcePath, file)
                                        .Replace('\\', '/');
                                    AddFileToArchive(archive, file,
                                        "Sources/" + prefix + "/" + relative,
                                        source.Category, manifest);
                                }
                            }
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
                        {
                            string warning = $"Could not add '{source.SourcePath}' to the recovery archive: {ex.Message}";
                            warnings.Add(warning);
                            manifest.Warnings.Add(warning);

                            // Only the sources SharedStorageMigrationService rewrites abort the migration. Other
                            // categories that cannot be archived are only recorded as warnings in
                            // the state and in the manifest.
                            if (IsCriticallyModifiedSource(source.Category))
                            {
                                throw new InvalidOperationException(
                                    "CalteMex could not create a complete recovery copy of critical legacy data. " +
                                    "Migration was not started.",
                                    ex);
                            }
                        }
                    }

                    // The manifest is written last so that it lists every file actually added,
                    // plus any warnings.
                    var entry = archive.CreateEntry(RecoveryManifestName,
                        CompressionLevel.Optimal);
                    using var entryStream = entry.Open();
                    using var writer = new StreamWriter(entryStream, new UTF8Encoding(false));
                    writer.Write(JsonSerializer.Serialize(manifest, JsonOptions));
                }

                // A manifest with no files fails this check, so an archive whose sources added no
                // files aborts preparation even when nothing critical failed.
                VerifyRecoveryArchive(activeArchive);
                // The rename happens only after verification, so a recorded RecoveryArchivePath
                // always names a file that passed the check at the time it was written.
                File.Move(activeArchive, path);
                return path;
            }
            finally
            {
                // After a successful rename the temporary path no longer exists and this does
                // nothing. On failure it removes the partial file.
                TryDeleteFile(activeArchive);
            }
        }

        /// <summary>
        /// Adds one file entry and its manifest record; files inside the recovery directory are
        /// skipped without a record.
        /// </summary>
        private static void AddFileToArchive(
            ZipArchive archive,
            string sourcePath,
            string archivePath,
            string category,
            RecoveryManifest manifest)
        {
            string fullSource = Path.GetFullPath(sourcePath);

            // A recovery archive must not recursively archive itself/another
            // migration recovery archive if its destination folder is nested
            // under a source being archived.
            if (IsPathWithinOrEqual(fullSource, RecoveryDirectory))
            {
                return;
            }

            string sha256;
            long length;
            // The file is read twice: once for the hash and length, once for the copy. If it
            // changes between reads, the stored hash no longer matches the entry and
            // VerifyRecoveryArchive throws. The sharing flags allow other processes to keep
            // writing to or deleting the file meanwhile.
            using (var source = new FileStream(fullSource, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var hash = SHA256.Create())
            {
                length = source.Length;
                sha256 = Convert.ToHexString(hash.ComputeHash(source));
            }

            // Forward slashes are used in entry names so that ArchivePath in the manifest matches
            // what GetEntry looks up during verification.
            var entry = archive.CreateEntry(archivePath.Replace('\\', '/'),
                CompressionLevel.Optimal);
            using (var destination = entry.Open())
            using (var source = new FileStream(fullSource, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                source.CopyTo(destination);
            }

            manifest.Files.Add(new RecoveryFile
            {
                Category = category,
                SourcePath = fullSource,
                ArchivePath = entry.FullName,
                Length = length,
                Sha256 = sha256
            });
        }

        /// <summary>
        /// Reopens a finished zip and throws InvalidDataException unless the manifest is present
        /// and valid and every listed entry exists with the recorded length and SHA-256.
        /// </summary>
        private static void VerifyRecoveryArchive(string archivePath)
        {
            using var archive = ZipFile.OpenRead(archivePath);
            var manifestEntry = archive.GetEntry(RecoveryManifestName);
            if (manifestEntry == null)
            {
                throw new InvalidDataException("The Phase 6 recovery archive does not contain its manifest.");
            }

            RecoveryManifest? manifest;
            using (var stream = manifestEntry.Open())
            {
                manifest = JsonSerializer.Deserialize<RecoveryManifest>(stream, JsonOptions);
            }

            if (manifest == null ||
                !string.Equals(manifest.Format, "CalteMexPhase6MigrationRecovery", StringComparison.Ordinal) ||
                manifest.Files.Count == 0)
            {
                throw new InvalidDataException("The Phase 6 recovery archive manifest is invalid or contains no legacy files.");
            }

            // Only files listed in the manifest are checked; extra entries in the zip are not
            // compared.
            foreach (var expected in manifest.Files)
            {
                var entry = archive.GetEntry(expected.ArchivePath);
                if (entry == null)
                {
                    throw new InvalidDataException(
                        "The Phase 6 recovery archive is missing '" + expected.ArchivePath + "'.");
                }

                // ZipArchiveEntry.Length is the uncompressed size, so it is compared with the
                // source length recorded before compression.
                if (entry.Length != expected.Length)
                {
                    throw new InvalidDataException(
                        "The Phase 6 recovery archive size check failed for '" + expected.ArchivePath + "'.");
                }

                using var stream = entry.Open();
                using var hash = SHA256.Create();
                string actual = Convert.ToHexString(hash.ComputeHash(stream));
                // Hex strings are compared without regard to case, though both sides come from
                // Convert.ToHexString.
                if (!string.Equals(actual, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "The Phase 6 recovery archive checksum check failed for '" + expected.ArchivePath + "'.");
                }
            }
        }

        /// <summary>
        /// Must run after SharedStorageMigrationService has written the user files, because each
        /// disposition is decided only by whether the destination file exists now.
        /// </summary>
        private static void ResolvePortableDataDestinations(LegacyStorageMigrationState state)
        {
            string portableRoot = CalteMexUserStorage.GetUserRoot();

            // Portable items are pointed at the signed-in user's root, replacing the path worked
            // out at discovery time.
            foreach (var item in state.Items)
            {
                if (item.Category is "Portable preferences" or "Portable profiles")
                {
                    string destination = item.Category == "Portable preferences"
                        ? Path.Combine(portableRoot, "user-preferences.json")
                        : Path.Combine(portableRoot, "profiles.json");

                    item.DestinationPath = destination;
                    // Example: if user-preferences.json now exists in the user root, the item
                    // becomes Migrated. Otherwise it stays Pending, and its source is not touched.
                    item.Disposition = File.Exists(destination)
                        ? LegacyStorageMigrationDisposition.Migrated
                        : LegacyStorageMigrationDisposition.Pending;
                    item.Message = File.Exists(destination)
                        ? "Portable data is available in the authenticated CalteMex user's shared folder."
                        : "No portable destination file was produced; the legacy source remains untouched.";
                }
            }

            // Registry and user-database items become RecoveryOnly when the shared file is
            // missing, meaning the only copy left is the one in the recovery archive.
            foreach (var item in state.Items)
            {
                if (item.Category is "Collection registry" or "Application collection registry")
                {
                    item.Disposition = File.Exists(CalteMexStoragePaths.CollectionRegistryPath)
                        ? LegacyStorageMigrationDisposition.Migrated
                        : LegacyStorageMigrationDisposition.RecoveryOnly;
                }
                else if (item.Category is "User database" or "Application user database")
                {
                    item.Disposition = File.Exists(CalteMexStoragePaths.UserDatabasePath)
                        ? LegacyStorageMigrationDisposition.Migrated
                        : LegacyStorageMigrationDisposition.RecoveryOnly;
                }
                else if (item.Category == "Built-in Word templates")
                {
                    // Only files directly in the template root count; a root holding only
                    // subfolders leaves the item Pending.
                    item.Disposition = Directory.Exists(CalteMexStoragePaths.SharedWordTemplatesRoot) &&
                        Directory.EnumerateFiles(CalteMexStoragePaths.SharedWordTemplatesRoot).Any()
                            ? LegacyStorageMigrationDisposition.Migrated
                            : LegacyStorageMigrationDisposition.Pending;
                }
            }
        }

        /// <summary>
        /// Copies the active collection id from the application-folder collections.json, but only
        /// when the user has no active collection stored yet.
        /// </summary>
        private static void MigrateLegacyActiveCollection(LegacyStorageMigrationState state)
        {
            if (CalteMexUserStateStore.LoadActiveCollectionId() != null)
            {
                return;
            }

            string legacyActive = Path.Combine(CalteMexStoragePaths.ApplicationRoot,
                "collections.json");
            if (!File.Exists(legacyActive))
            {
                return;
            }

            try
            {
                // The id is used only when active_collection_id is a JSON string that parses as a
                // Guid; anything else is ignored without a warning.
                using var document = JsonDocument.Parse(File.ReadAllText(legacyActive));
                if (document.RootElement.TryGetProperty("active_collection_id", out var active) &&
                    active.ValueKind == JsonValueKind.String &&
                    Guid.TryParse(active.GetString(), out var activeId))
                {
                    CalteMexUserStateStore.SaveActiveCollectionId(activeId);
                }
            }
            catch (Exception ex) when (ex is IOException ||
                                       ex is UnauthorizedAccessException ||
                                       ex is JsonException)
            {
                state.Warnings.Add(
                    "The active collection from the old application-folder registry could not be migrated: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// Creates the collection folder layout for each writable collection whose data folder
        /// resolves to an existing directory.
        /// </summary>
        private static void RegisterSharedCollections(LegacyStorageMigrationState state)
        {
            try
            {
                var registry = new CollectionStore().Load();
                // A problem with one collection becomes a warning and the loop moves on. Only a
                // failure to load the registry itself is recorded as an error.
                foreach (var definition in registry.Collections.OfType<CollectionDefinition>())
                {
                    // Read-only collections are left untouched.
                    if (definition.IsReadOnly)
                    {
                        continue;
                    }

                    try
                    {
                        // An empty result or a folder that does not exist, such as an unmounted
                        // share, is reported as unavailable instead of being created.
                        string? root = PortableFilePathService.Resolve(definition.DataFolder, null);
                        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                        {
                            state.Warnings.Add(
                                $"Collection '{definition.DisplayName}' is currently unavailable; its Phase 3 folders were not created.");
                            continue;
                        }

                        CollectionStorageService.EnsureCollectionStorage(new CollectionPaths(root));
                    }
                    catch (Exception ex) when (ex is IOException ||
                                               ex is UnauthorizedAccessException ||
                                               ex is InvalidDataException ||
                                               ex is ArgumentException ||
                                               ex is NotSupportedException)
                    {
                        state.Warnings.Add(
                            $"Collection '{definition.DisplayName}' could not be prepared: {ex.Message}");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException ||
                                       ex is UnauthorizedAccessException ||
                                       ex is InvalidDataException ||
                                       ex is ArgumentException ||
                                       ex is NotSupportedException)
            {
                state.Errors.Add(
                    "The shared collection registry could not be validated during Phase 6: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies missing files from the legacy backup history folder into the shared backup root,
        /// then marks the item Migrated or RecoveryOnly by the outcome.
        /// </summary>
        private static void MigrateLegacyBackupHistoryIfPossible(LegacyStorageMigrationState state)
        {
            var item = state.Items.FirstOrDefault(i =>
                i.Category == "Legacy backup history");
            if (item == null || !Directory.Exists(item.SourcePath))
            {
                return;
            }

            try
            {
                // The copy never overwrites, so repeated runs only add files that are still
                // missing at the destination.
                EnsureMissingFilesCopied(item.SourcePath, item.DestinationPath);
                item.Disposition = LegacyStorageMigrationDisposition.Migrated;
                item.Message = "Copied non-destructively into the shared Backup Root legacy-history folder.";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException)
            {
                // Files copied before the failure stay at the destination, but the item is still
                // marked RecoveryOnly.
                item.Disposition = LegacyStorageMigrationDisposition.RecoveryOnly;
                item.Message = "Could not copy legacy backup history; it remains preserved in the Phase 6 recovery archive.";
                state.Warnings.Add("Legacy backup history could not be copied: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the fixed final disposition for categories not settled by the earlier steps.
        /// Categories not named below keep their disposition.
        /// </summary>
        private static void ClassifyDeferredData(LegacyStorageMigrationState state)
        {
            foreach (var item in state.Items)
            {
                switch (item.Category)
                {
                    case "Macrostrat cache":
                        item.Disposition = LegacyStorageMigrationDisposition.Deferred;
                        item.Message = "Preserved. Individual cached previews migrate to the owning collection when that record is displayed; no web request is required for migration.";
                        break;

                    case "Legacy drawings":
                        item.Disposition = LegacyStorageMigrationDisposition.Deferred;
                        item.Message = "Preserved because collection ownership cannot be inferred safely. New/edited drawings use the owning collection's Images\\Drawings folder.";
                        break;

                    case "Record recovery history":
                    case "Theme assets":
                    case "Application settings":
                        item.Disposition = LegacyStorageMigrationDisposition.Retained;
                        break;

                    // Keeps Migrated from MigrateLegacyBackupHistoryIfPossible. Any other value,
                    // including the Pending set at discovery when no copy ran, becomes
                    // RecoveryOnly.
                    case "Legacy backup history":
                        if (item.Disposition != LegacyStorageMigrationDisposition.Migrated)
                        {
                            item.Disposition = LegacyStorageMigrationDisposition.RecoveryOnly;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns null only when there is no state file or SharedJsonFileStore cannot read it.
        /// Content that cannot be interpreted throws InvalidDataException instead.
        /// </summary>
        private static LegacyStorageMigrationState? LoadStateForMaintenance()
        {
            EnsureStateDirectory();
            // EnsureStateDirectory runs first, so even a read can create the state folder.
            if (!File.Exists(StateFilePath))
            {
                return null;
            }

            try
            {
                if (!SharedJsonFileStore.TryReadText(StateFilePath, out string? json))
                {
                    return null;
                }

                var state = JsonSerializer
                    .Deserialize<LegacyStorageMigrationState>(json ?? string.Empty, JsonOptions);

                // The JSON literal null deserialises to null and is treated like corrupt content,
                // not like a missing file.
                if (state is null)
                {
                    throw new InvalidDataException(
                        "The Phase 6 migration state file is empty or invalid:\r\n" +
                        StateFilePath);
                }

                // Example: a stored version 0 loads as 1, while a stored 3 stays 3 in memory;
                // saving always writes the current version back.
                state.SchemaVersion = Math.Max(StateSchemaVersion, state.SchemaVersion);
                state.Items ??= new List<LegacyStorageMigrationItem>();
                state.Users ??= new List<LegacyUserMigrationRecord>();
                state.Warnings ??= new List<string>();
                state.Errors ??= new List<string>();

                return state;
            }
            catch (JsonException ex)
            {
                // This is not a "first run" condition. Treating corrupt local
                // state as absent could re-import legacy data.
                throw new InvalidDataException(
                    "The Phase 6 migration state file exists but contains invalid JSON. " +
                    "CalteMex did not start a new migration because doing so could " +
                    "re-import legacy data.\r\n\r\n" + StateFilePath,
                    ex);
            }
            catch (NotSupportedException ex)
            {
                throw new InvalidDataException(
                    "The Phase 6 migration state file exists but cannot be interpreted " +
                    "by this version of CalteMex. Migration was not restarted.\r\n\r\n" +
                    StateFilePath,
                    ex);
            }
        }

        /// <summary>
        /// Creates the state folder with the shared lock service's retry helper. A denied access
        /// becomes SharedStorageUnavailableException, so callers see shared storage as unavailable
        /// rather than getting a raw access error.
        /// </summary>
        private static void EnsureStateDirectory()
        {
            if (Directory.Exists(StateDirectory))
            {
                return;
            }

            try
            {
                SharedFileLockService.RunWithRetries(() => Directory.CreateDirectory(StateDirectory),
                    "access", StateFilePath);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new SharedStorageUnavailableException("access", StateFilePath, ex);
            }
        }

        /// <summary>
        /// Stamps the current schema version and writes through SharedJsonFileStore, asking it to
        /// back up the existing file first.
        /// </summary>
        private static void SaveStateForMaintenance(LegacyStorageMigrationState state)
        {
            state.SchemaVersion = StateSchemaVersion;
            EnsureStateDirectory();
            SharedJsonFileStore.WriteJsonText(
                StateFilePath,
                JsonSerializer.Serialize(state, JsonOptions),
                false,
                backupExisting: true);
        }

        /// <summary>
        /// Lists every file below root, recursing and skipping reparse points, so junctions and
        /// symbolic links are not followed.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesSafe(string root)
        {
            // Because this is an iterator, the existence check runs on the first MoveNext, not
            // when the method is called.
            if (!Directory.Exists(root))
            {
                yield break;
            }

            // IgnoreInaccessible is false, so an unreadable subfolder raises
            // UnauthorizedAccessException to the caller instead of being passed over.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.ReparsePoint,
                ReturnSpecialDirectories = false
            };

            foreach (string file in Directory.EnumerateFiles(root, "*", options))
            {
                yield return file;
            }
        }

        /// <summary>
        /// Copies each file under sourceDirectory to the same relative path under
        /// destinationDirectory when no file exists there yet. Existing destination files are left
        /// as they are.
        /// </summary>
        private static void EnsureMissingFilesCopied(string sourceDirectory, string destinationDirectory)
        {
            if (!Directory.Exists(sourceDirectory))
            {
                return;
            }

            Directory.CreateDirectory(destinationDirectory);
            foreach (string source in EnumerateFilesSafe(sourceDirectory))
            {
                string relative = Path.GetRelativePath(sourceDirectory, source);
                string destination = Path.GetFullPath(Path.Combine(destinationDirectory, relative));

                // Checks that the combined path still lies under the destination root, and throws
                // InvalidDataException if it does not, before any file is written.
                if (!IsPathWithinOrEqual(destination, destinationDirectory))
                {
                    throw new InvalidDataException("A legacy migration path escaped its destination root.");
                }

                if (!File.Exists(destination))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(source, destination, overwrite: false);
                }
            }
        }

        /// <summary>
        /// Categories whose archive failure aborts preparation; any other category that cannot be
        /// archived only produces a warning.
        /// </summary>
        private static bool IsCriticallyModifiedSource(string category)
        {
            return category is "Collection registry" or
                "User database" or
                "Portable preferences" or
                "Application settings" or
                "Portable profiles" or
                "Application collection registry" or
                "Application user database";
        }

        /// <summary>
        /// True when path equals rootDirectory or lies beneath it, comparing full paths without
        /// regard to case and ignoring trailing separators.
        /// </summary>
        private static bool IsPathWithinOrEqual(string path, string rootDirectory)
        {
            try
            {
                string fullPath = Path.GetFullPath(path)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fullRoot = Path.GetFullPath(rootDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // Adding a separator to the root means "C:\Data\Backup2" is not treated as inside
                // "C:\Data\Backup".
                return string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase)
                    || fullPath.StartsWith(
                        fullRoot + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares two paths after normalising them to full paths without trailing separators,
        /// ignoring case.
        /// </summary>
        private static bool SameFile(string left, string right)
        {
            try
            {
                return string.Equals(
                    Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If a path cannot be normalised, the raw strings are compared, still without
                // regard to case.
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Makes a category name usable as a zip folder name, for example "User database" becomes
        /// "User_database", and a null or blank value becomes "legacy".
        /// </summary>
        private static string SafeName(string? value)
        {
            string safe = string.IsNullOrWhiteSpace(value) ? "legacy" : value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(invalid, '_');
            }
            return safe.Replace(' ', '_');
        }

        /// <summary>
        /// Deletes the file when present and swallows any error, so cleanup never replaces the
        /// exception already being thrown.
        /// </summary>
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
                // A stale temporary archive is harmless; setup must still continue.
            }
        }
    }
}
