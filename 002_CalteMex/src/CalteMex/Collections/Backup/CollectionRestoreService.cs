/*
 * Restores a collection from a validated backup archive, either as a new catalog entry in a fresh
 * folder or by swapping out the data folder of a registered collection. Both paths validate the
 * archive first, check the edition rule for institutional collections and check free disk space.
 * Files are then extracted into a hidden staging folder beside the target, with each file's
 * SHA-256 checked, and the result is moved into place with Directory.Move. The catalog is then
 * saved through the store, and every outcome is written to the backup history log. Replacement
 * first makes a safety backup, parks the old folder in a rollback folder, and undoes the swap and
 * the in-memory entry if any later step fails or is cancelled.
 */
using System.Diagnostics;
using System.IO.Compression;
using CalteMex.Licensing;

namespace CalteMex.Collections.Backup;

/// <summary>
/// Holds no per-operation state: each public call keeps its paths, flags and manifest in locals, so
/// the shared fields are only collaborators.
/// </summary>
public sealed class CollectionRestoreService
{
    private readonly ICollectionCatalogStore _store;
    private readonly CollectionBackupValidator _validator;
    private readonly CollectionBackupService _backupService;
    private readonly CollectionBackupHistoryLogger _historyLogger;
    /// <summary>
    /// Always constructed here rather than injected; it is used only to test that a replacement
    /// target exists and is writable.
    /// </summary>
    private readonly CollectionAccessEvaluator _accessEvaluator = new();

    public CollectionRestoreService(
        ICollectionCatalogStore store,
        CollectionBackupValidator? validator = null,
        CollectionBackupService? backupService = null,
        CollectionBackupHistoryLogger? historyLogger = null)
    {
        // The store is the only required dependency; the rest fall back to default instances.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _validator = validator ?? new CollectionBackupValidator();
        _historyLogger = historyLogger ?? new CollectionBackupHistoryLogger();
        // A default backup service is built over the same validator and history logger, so safety
        // backups share their validation rules and log destination.
        _backupService = backupService ?? new CollectionBackupService(_validator, _historyLogger);
    }

    public async Task<CollectionRestoreResult> RestoreAsNewAsync(
        string backupFile,
        string destinationFolder,
        CollectionCatalog catalog,
        CollectionRestoreOptions? options = null,
        IProgress<CollectionOperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        options ??= new CollectionRestoreOptions();
        // Checked before any path is resolved or any file is touched, so a refused mutation leaves
        // no trace on disk.
        CollectionMutationGuard.Demand("restore a collection");

        var stopwatch = Stopwatch.StartNew();
        string backupPath = Path.GetFullPath(backupFile);
        // Trimming the trailing separator matters for the parent lookup below: "C:\Data\New\"
        // becomes "C:\Data\New", so GetDirectoryName yields "C:\Data" instead of "C:\Data\New".
        string destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationFolder));
        string? stagingFolder = null;
        CollectionBackupManifest? manifest = null;
        // Captured so that a failed catalog save can put the previous selection back.
        var originalActiveCollection = catalog.ActiveCollectionId;
        CollectionDefinition? restored = null;

        try
        {
            // Validation, the edition check and the destination checks all run before anything is
            // extracted, so a rejected restore creates no folders except, possibly, the parent.
            var validation = Validate(backupPath, progress, cancellationToken);
            manifest = validation.Manifest;
            var restoredCollection = validation.Collection;

            EnsureNewCollectionIsAllowed(restoredCollection);
            EnsureDestinationIsAvailable(destination, catalog);

            string parentFolder = Path.GetDirectoryName(destination)
                ?? throw new InvalidOperationException("The restore destination has no parent folder.");
            Directory.CreateDirectory(parentFolder);
            // Space is measured on the parent, because the destination does not exist yet; staging
            // lives on the same volume, so this covers the extracted data.
            EnsureEnoughDiskSpace(parentFolder, manifest.TotalUncompressedBytes);

            // Extraction goes to a sibling staging folder; the destination only appears once every
            // file has passed its checksum.
            stagingFolder = CreateStagingFolder(destination, "restore");
            await ExtractBackupAsync(backupPath, stagingFolder, manifest, progress, cancellationToken);

            // Last cancellation point: after the move below, the restore runs to completion or
            // fails.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new CollectionOperationProgress
            {
                Phase = CollectionOperationPhase.Registering,
                Message = "Registering the restored collection...",
                FilesProcessed = manifest.FileCount,
                TotalFiles = manifest.FileCount,
                BytesProcessed = manifest.TotalUncompressedBytes,
                TotalBytes = manifest.TotalUncompressedBytes
            });

            Directory.Move(stagingFolder, destination);
            // Cleared so the failure handlers, which delete the staging path, never delete what is
            // now the live destination.
            stagingFolder = null;

            restored = CreateRestoredCollection(restoredCollection, destination, catalog, options);
            catalog.Collections.Add(restored);
            if (options.SelectAfterRestore)
                catalog.ActiveCollectionId = restored.Id;

            // If saving fails, the entry and the selection change are undone in memory and the
            // freshly moved folder is deleted, leaving the catalog and disk as they were before
            // the call; the rethrow then reaches the general failure handler.
            try
            {
                _store.Save(catalog);
            }
            catch
            {
                catalog.Collections.RemoveAll(candidate => candidate.Id == restored.Id);
                catalog.ActiveCollectionId = originalActiveCollection;
                DeleteIfExists(destination);
                throw;
            }

            stopwatch.Stop();
            progress?.Report(new CollectionOperationProgress
            {
                Phase = CollectionOperationPhase.Completed,
                Message = "Collection restored successfully.",
                FilesProcessed = manifest.FileCount,
                TotalFiles = manifest.FileCount,
                BytesProcessed = manifest.TotalUncompressedBytes,
                TotalBytes = manifest.TotalUncompressedBytes
            });
            // History is written only after the save succeeds; WriteHistory swallows logger
            // errors, so logging cannot turn a success into a failure.
            WriteHistory(new CollectionBackupHistoryEntry
            {
                Operation = "RestoreAsNew",
                CollectionId = restored.Id,
                CollectionName = restored.DisplayName,
                Source = backupPath,
                Destination = destination,
                FileCount = manifest.FileCount,
                TotalBytes = manifest.TotalUncompressedBytes,
                DurationMilliseconds = (long)stopwatch.Elapsed.TotalMilliseconds,
                Result = "Success"
            });

            return new CollectionRestoreResult
            {
                RestoredCollection = restored,
                OriginalCollectionId = manifest.Collection.OriginalCollectionId,
                RestoredCollectionId = restored.Id,
                DestinationFolder = destination,
                ReplacedExistingCollection = false,
                Duration = stopwatch.Elapsed,
                Warnings = validation.Warnings
            };
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            // Only the staging folder is removed; history fields fall back to manifest data or
            // zero when the failure came before validation finished.
            DeleteIfExists(stagingFolder);
            WriteHistory(new CollectionBackupHistoryEntry
            {
                Operation = "RestoreAsNew",
                CollectionId = restored?.Id,
                CollectionName = restored?.DisplayName ?? manifest?.Collection.Name ?? string.Empty,
                Source = backupPath,
                Destination = destination,
                FileCount = manifest?.FileCount ?? 0,
                TotalBytes = manifest?.TotalUncompressedBytes ?? 0,
                DurationMilliseconds = (long)stopwatch.Elapsed.TotalMilliseconds,
                Result = "Cancelled"
            });
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            DeleteIfExists(stagingFolder);
            WriteHistory(new CollectionBackupHistoryEntry
            {
                Operation = "RestoreAsNew",
                CollectionId = restored?.Id,
                CollectionName = restored?.DisplayName ?? manifest?.Collection.Name ?? string.Empty,
                Source = backupPath,
                Destination = destination,
                FileCount = manifest?.FileCount ?? 0,
                TotalBytes = manifest?.TotalUncompressedBytes ?? 0,
                DurationMilliseconds = (long)stopwatch.Elapsed.TotalMilliseconds,
                Result = "Failed",
                Error = ex.Message
            });
            throw;
        }
    }

    /// <summary>
    /// Replaces the data of a registered collection in place while keeping its identity, creation
    /// date and read-only flag. The order is: safety backup, extract to staging, move the old
    /// folder aside, move staging in, update metadata, save, then delete the old copy. The two
    /// moved flags record how far the swap got, so TryRollback undoes exactly those steps.
    /// </summary>
    public async Task<CollectionRestoreResult> ReplaceExistingAsync(
        string backupFile,
        CollectionDefinition targetCollection,
        CollectionCatalog catalog,
        CollectionRestoreOptions? options = null,
        IProgress<CollectionOperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targetCollection);
        ArgumentNullException.ThrowIfNull(catalog);
        options ??= new CollectionRestoreOptions();
        CollectionMutationGuard.Demand("restore a collection");

        var stopwatch = Stopwatch.StartNew();
        string backupPath = Path.GetFullPath(backupFile);
        string? stagingFolder = null;
        string? rollbackFolder = null;
        string? safetyBackupPath;
        CollectionBackupManifest? manifest = null;
        var warnings = new List<string>();

        var liveCollection = targetCollection;
        // Cloned from the argument first so the rollback handlers have a snapshot even if the
        // catalog lookup below throws.
        var originalSnapshot = CloneForRollback(liveCollection);
        var originalActiveCollection = catalog.ActiveCollectionId;
        bool movedOriginal = false;
        bool movedReplacement = false;

        try
        {
            // Work is done on the instance registered in the catalog, not the caller's object, so
            // the saved catalog and any rollback touch the entry that is actually persisted.
            liveCollection = catalog.Find(targetCollection.Id)
                ?? throw new InvalidOperationException("The replacement target is not registered.");
            originalSnapshot = CloneForRollback(liveCollection);

            // With testWriteAccess the evaluator probes writability; a collection marked read-only
            // is refused even when the folder itself is writable.
            var access = _accessEvaluator.Evaluate(liveCollection, testWriteAccess: true);
            if (!access.IsAvailable)
                throw new IOException("The replacement collection folder is unavailable.");
            if (!access.CanWrite || liveCollection.IsReadOnly)
                throw new UnauthorizedAccessException("A read-only collection cannot be replaced. Restore the backup as a new collection instead.");

            var validation = Validate(backupPath, progress, cancellationToken);
            manifest = validation.Manifest;
            warnings.AddRange(validation.Warnings);
            // The same edition rule as a new restore applies to the incoming collection's
            // ownership category, before anything on disk changes.
            EnsureNewCollectionIsAllowed(validation.Collection);

            string targetFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(liveCollection.DataFolder));
            string parentFolder = Path.GetDirectoryName(targetFolder)
                ?? throw new InvalidOperationException("The target collection has no parent folder.");
            EnsureEnoughDiskSpace(parentFolder, manifest.TotalUncompressedBytes);

            // A caller-supplied path is made absolute; otherwise a unique file is created in the
            // history logger's safety-backup directory.
            safetyBackupPath = string.IsNullOrWhiteSpace(options.SafetyBackupFilePath)
                ? CreateSafetyBackupPath(liveCollection)
                : Path.GetFullPath(options.SafetyBackupFilePath);
            // The target folder is moved away and later deleted, so a safety backup stored inside
            // it would be lost along with the old data.
            if (CollectionArchiveSecurity.IsPathInside(safetyBackupPath, targetFolder))
                throw new InvalidOperationException("The safety backup must be stored outside the collection folder.");

            progress?.Report(new CollectionOperationProgress
            {
                Phase = CollectionOperationPhase.Preparing,
                Message = "Creating an automatic safety backup before replacement..."
            });
            // The backup refuses to overwrite an existing file and is verified after creation, so
            // a good copy of the current data exists before any folder is moved.
            var safetyBackup = await _backupService.CreateBackupAsync(
                liveCollection,
                safetyBackupPath,
                new CollectionBackupOptions
                {
                    CompressionLevel = CompressionLevel.Optimal,
                    OverwriteExisting = false,
                    VerifyAfterCreation = true
                },
                progress,
                cancellationToken);
            // The path the backup service reports is the one returned to the caller.
            safetyBackupPath = safetyBackup.BackupFilePath;

            stagingFolder = CreateStagingFolder(targetFolder, "restore");
            // Extraction into staging runs while the original folder is still in place; a bad or
            // cancelled extraction never touches live data.
            await ExtractBackupAsync(backupPath, stagingFolder, manifest, progress, cancellationToken);

            rollbackFolder = CreateStagingFolder(targetFolder, "rollback");
            progress?.Report(new CollectionOperationProgress
            {
                Phase = CollectionOperationPhase.Replacing,
                Message = "Replacing the collection data...",
                TotalFiles = manifest.FileCount,
                TotalBytes = manifest.TotalUncompressedBytes
            });

            // Last cancellation point before the folder swap; from here, failures are handled by
            // rollback rather than by cancellation alone.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(targetFolder, rollbackFolder);
            // Each flag is set right after its move succeeds, so if the second move fails,
            // rollback restores the original without trying to delete a replacement that never
            // arrived.
            movedOriginal = true;
            Directory.Move(stagingFolder, targetFolder);
            // Cleared at once so rollback does not treat the now-live folder as leftover staging.
            stagingFolder = null;
            movedReplacement = true;

            ApplyRestoredMetadata(
                liveCollection,
                validation.Collection,
                targetFolder,
                options.RestoreCollectionMetadata);

            // If this save throws, the general handler rolls back both the folders and the
            // in-memory entry.
            _store.Save(catalog);

            // Only IO and access errors are turned into a warning here, because the replacement is
            // already saved; any other exception reaches the outer handler and triggers a
            // rollback.
            try
            {
                Directory.Delete(rollbackFolder, recursive: true);
                rollbackFolder = null;
            }
            catch (Exception cleanupEx) when (cleanupEx is IOException or UnauthorizedAccessException)
            {
                // rollbackFolder is still set at this point, so the message names the folder left
                // behind.
                warnings.Add($"The replacement succeeded, but the temporary copy of the previous collection could not be removed: {rollbackFolder}");
            }

            stopwatch.Stop();
            progress?.Report(new CollectionOperationProgress
            {
                Phase = CollectionOperationPhase.Completed,
                Message = "Collection replacement completed.",
                FilesProcessed = manifest.FileCount,
                TotalFiles = manifest.FileCount,
                BytesProcessed = manifest.TotalUncompressedBytes,
                TotalBytes = manifest.TotalUncompressedBytes
            });
            WriteHistory(new CollectionBackupHistoryEntry
            {
                Operation = "ReplaceCollection",
                CollectionId = liveCollection.Id,
                CollectionName = liveCollection.DisplayName,
                Source = backupPath,
                Destination = targetFolder,
                FileCount = manifest.FileCount,
                TotalBytes = manifest.TotalUncompressedBytes,
                DurationMilliseconds = (long)stopwatch.Elapsed.TotalMilliseconds,
                Result = "Success",
                Warnings = warnings.ToList()
            });

            return new CollectionRestoreResult
            {
                RestoredCollection = liveCollection,
                OriginalCollectionId = manifest.Collection.OriginalCollectionId,
                RestoredCollectionId = liveCollection.Id,
                DestinationFolder = targetFolder,
                SafetyBackupFilePath = safetyBackupPath,
                ReplacedExistingCollection = true,
                Duration = stopwatch.Elapsed,
                Warnings = warnings
            };
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            // Rollback runs in both handlers; its own failure is returned rather than thrown, so
            // the original cause is never lost.
            var rollbackError = TryRollback(
                liveCollection,
                originalSnapshot,
                catalog,
                originalActiveCollection,
                ref stagingFolder,
                ref rollbackFolder,
                movedOriginal,
                movedReplacement,
                progress);
            WriteReplaceHistory("Cancelled");
            if (rollbackError != null)
                throw new AggregateException(
                    "The restore was cancelled and rollback also encountered an error.",
                    new OperationCanceledException(cancellationToken),
                    rollbackError);
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            var rollbackError = TryRollback(
                liveCollection,
                originalSnapshot,
                catalog,
                originalActiveCollection,
                ref stagingFolder,
                ref rollbackFolder,
                movedOriginal,
                movedReplacement,
                progress);
            WriteReplaceHistory("Failed", ex.Message);
            if (rollbackError != null)
                throw new AggregateException("The collection replacement failed and rollback also encountered an error.", ex, rollbackError);
            throw;
        }

        // Takes its identity and destination from the caller's targetCollection argument, so
        // failures logged before the catalog lookup still carry the requested target's details.
        void WriteReplaceHistory(string result, string? error = null) => WriteHistory(new CollectionBackupHistoryEntry
        {
            Operation = "ReplaceCollection",
            CollectionId = targetCollection.Id,
            CollectionName = targetCollection.DisplayName,
            Source = backupPath,
            Destination = targetCollection.DataFolder,
            FileCount = manifest?.FileCount ?? 0,
            TotalBytes = manifest?.TotalUncompressedBytes ?? 0,
            DurationMilliseconds = (long)stopwatch.Elapsed.TotalMilliseconds,
            Result = result,
            Error = error,
            Warnings = warnings.ToList()
        });
    }

    /// <summary>
    /// Wraps the validator so every caller gets an exception instead of a result to inspect: an
    /// invalid archive becomes InvalidDataException with one error per line.
    /// </summary>
    private CollectionBackupValidationResult Validate(
        string path,
        IProgress<CollectionOperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new CollectionOperationProgress
        {
            Phase = CollectionOperationPhase.Validating,
            Message = "Validating the backup archive..."
        });

        var result = _validator.Validate(
            path,
            progress: progress,
            cancellationToken: cancellationToken);
        if (!result.IsValid)
        {
            throw new InvalidDataException(
                "The backup is invalid:" + Environment.NewLine + string.Join(Environment.NewLine, result.Errors));
        }

        return result;
    }

    /// <summary>
    /// Extracts only the files listed in the manifest, each from "CollectionData/" plus its
    /// normalized path; archive entries not in the manifest are ignored. Every file is hashed while
    /// it is written and compared with the manifest's SHA-256, and the first mismatch or missing
    /// entry stops the restore.
    /// </summary>
    private static async Task ExtractBackupAsync(
        string backupPath,
        string stagingFolder,
        CollectionBackupManifest manifest,
        IProgress<CollectionOperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(stagingFolder);
        using var archive = ZipFile.OpenRead(backupPath);
        // Keys are normalized and compared case-insensitively; ToDictionary throws if two entries
        // normalize to the same path, so such an archive fails before anything is written.
        var entriesByPath = archive.Entries
            .ToDictionary(e => CollectionArchiveSecurity.NormalizeArchivePath(e.FullName),
                StringComparer.OrdinalIgnoreCase);

        long processedBytes = 0;
        int processedFiles = 0;

        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string relative = CollectionArchiveSecurity.NormalizeArchivePath(file.Path);
            string zipPath = "CollectionData/" + relative;
            if (!entriesByPath.TryGetValue(zipPath, out var entry))
                throw new InvalidDataException("The backup is missing: " + relative);

            // Destination paths come from the archive-security helper rather than a plain
            // Path.Combine, so the relative path from the manifest is resolved against the staging
            // folder through that helper.
            string destinationPath = CollectionArchiveSecurity.GetSafeExtractionPath(stagingFolder, relative);
            string? parent = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(parent))
                Directory.CreateDirectory(parent);

            // FilesProcessed counts files already finished, so the report for the third file shows
            // 2.
            progress?.Report(new CollectionOperationProgress
            {
                Phase = CollectionOperationPhase.Extracting,
                Message = "Extracting collection files...",
                CurrentFile = relative,
                FilesProcessed = processedFiles,
                TotalFiles = manifest.FileCount,
                BytesProcessed = processedBytes,
                TotalBytes = manifest.TotalUncompressedBytes
            });

            string actualHash;
            // CreateNew throws if the file already exists, so a manifest that lists the same path
            // twice fails instead of overwriting.
            using (var source = entry.Open())
            using (var destination = new FileStream(
                destinationPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 128,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                actualHash = await CopyAndHashAsync(
                    source,
                    destination,
                    bytes =>
                    {
                        // The lambda updates the running byte total shared across all files, so
                        // progress covers the whole archive, not just the current file.
                        processedBytes += bytes;
                        progress?.Report(new CollectionOperationProgress
                        {
                            Phase = CollectionOperationPhase.Extracting,
                            Message = "Extracting collection files...",
                            CurrentFile = relative,
                            FilesProcessed = processedFiles,
                            TotalFiles = manifest.FileCount,
                            BytesProcessed = processedBytes,
                            TotalBytes = manifest.TotalUncompressedBytes
                        });
                    },
                    cancellationToken);
            }

            // Convert.ToHexString yields uppercase hex, so the comparison ignores case to match a
            // manifest hash in either case.
            if (!string.Equals(actualHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Checksum verification failed while restoring: " + relative);

            processedFiles++;
        }

        // Standard folders are created after extraction, so a restored collection has its expected
        // layout even when the backup held no files for some of them.
        foreach (string folder in new CollectionPaths(stagingFolder).GetStandardFolders())
            Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// Streams the source once through a 128 KiB buffer, feeding each chunk to both the hash and
    /// the destination, so no file is read twice or held whole in memory. An empty source returns
    /// the hash of empty input without calling reportBytes.
    /// </summary>
    private static async Task<string> CopyAndHashAsync(
        Stream source,
        Stream destination,
        Action<int> reportBytes,
        CancellationToken cancellationToken)
    {
        using var incrementalHash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 128];
        while (true)
        {
            int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read == 0) break;
            incrementalHash.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            reportBytes(read);
        }

        await destination.FlushAsync(cancellationToken);
        return Convert.ToHexString(incrementalHash.GetHashAndReset());
    }

    /// <summary>
    /// Builds a fresh catalog entry from the backed-up definition instead of reusing it, so the new
    /// entry gets its own folder, timestamps and an ID unique within the catalog.
    /// </summary>
    private static CollectionDefinition CreateRestoredCollection(
        CollectionDefinition restored,
        string destination,
        CollectionCatalog catalog,
        CollectionRestoreOptions options)
    {
        Guid id;
        // The original ID is kept only when requested and still free; otherwise new GUIDs are
        // drawn until one is unused. Restoring the same backup twice with the option set therefore
        // gives the second copy a new ID.
        if (options.PreserveOriginalCollectionId && catalog.Find(restored.Id) is null)
        {
            id = restored.Id;
        }
        else
        {
            do { id = Guid.NewGuid(); }
            while (catalog.Find(id) != null);
        }

        var timestamp = DateTime.UtcNow;
        return new CollectionDefinition
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(options.CollectionName)
                ? restored.DisplayName + " (Restored)"
                : options.CollectionName.Trim(),
            CollectionCode = string.IsNullOrWhiteSpace(options.CollectionCode)
                ? restored.CollectionCode
                : options.CollectionCode.Trim(),
            DataFolder = destination,
            Author = restored.Author,
            Institution = restored.Institution,
            OwnershipCategory = restored.OwnershipCategory,
            Description = restored.Description,
            ContactInformation = restored.ContactInformation,
            AcquisitionDate = restored.AcquisitionDate,
            CreatedDateUtc = timestamp,
            ModifiedDateUtc = timestamp,
            IsReadOnly = false
        };
    }

    private static void EnsureNewCollectionIsAllowed(CollectionDefinition restored)
    {
        // Only institution-owned collections are gated; any other category passes whatever edition
        // is active.
        if (restored.OwnershipCategory == CollectionOwnershipCategory.Institutional &&
            FeatureManager.CurrentEdition != CalteMexEdition.Institutional)
        {
            throw new UnauthorizedAccessException(
                "Restoring an institution-owned collection requires an active CalteMex Institutional licence. The backup was validated, but no collection data was extracted or changed.");
        }
    }

    /// <summary>
    /// Copies descriptive fields from the backup only when restoreMetadata is set, but always keeps
    /// the target's ID, creation date and read-only flag, and always points it at the destination
    /// folder with a new modified time.
    /// </summary>
    private static void ApplyRestoredMetadata(
        CollectionDefinition target,
        CollectionDefinition restored,
        string destination,
        bool restoreMetadata)
    {
        // Read before any assignment so that values from the backup cannot overwrite them.
        bool protectedByTarget = target.IsReadOnly;
        Guid id = target.Id;
        DateTime created = target.CreatedDateUtc;
        if (restoreMetadata)
        {
            target.Name = restored.Name;
            target.CollectionCode = restored.CollectionCode;
            target.Author = restored.Author;
            target.Institution = restored.Institution;
            target.OwnershipCategory = restored.OwnershipCategory;
            target.Description = restored.Description;
            target.ContactInformation = restored.ContactInformation;
            target.AcquisitionDate = restored.AcquisitionDate;
        }

        target.Id = id;
        target.DataFolder = destination;
        target.CreatedDateUtc = created;
        target.ModifiedDateUtc = DateTime.UtcNow;
        target.IsReadOnly = protectedByTarget;
    }

    /// <summary>
    /// Undoes whatever part of a replacement had happened, in reverse order: it deletes the new
    /// data only if it was moved in, moves the parked original back only if it was moved out, and
    /// then restores the in-memory entry and selection. It returns the first exception it hits
    /// instead of throwing, and stops there, leaving later steps undone.
    /// </summary>
    private Exception? TryRollback(
        CollectionDefinition liveCollection,
        CollectionDefinition originalCollection,
        CollectionCatalog catalog,
        Guid? originalActiveCollection,
        ref string? stagingFolder,
        ref string? rollbackFolder,
        bool movedOriginal,
        bool movedReplacement,
        IProgress<CollectionOperationProgress>? progress)
    {
        try
        {
            progress?.Report(new CollectionOperationProgress
            {
                Phase = CollectionOperationPhase.RollingBack,
                Message = "Restoring the previous collection after a failed replacement..."
            });

            string targetFolder = Path.GetFullPath(originalCollection.DataFolder);
            // The replacement must be removed first, because Directory.Move fails when the
            // destination folder already exists.
            if (movedReplacement && Directory.Exists(targetFolder))
                Directory.Delete(targetFolder, recursive: true);

            if (movedOriginal && !string.IsNullOrWhiteSpace(rollbackFolder) && Directory.Exists(rollbackFolder))
            {
                Directory.Move(rollbackFolder, targetFolder);
                // Cleared through the ref parameter so the caller sees that the parked copy is
                // back in place.
                rollbackFolder = null;
            }

            // Copies the snapshot back into the registered instance rather than swapping objects,
            // so other references to that entry see the previous values.
            CopyCollectionState(originalCollection, liveCollection);
            catalog.ActiveCollectionId = originalActiveCollection;
            DeleteIfExists(stagingFolder);
            stagingFolder = null;
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }

    private string CreateSafetyBackupPath(CollectionDefinition collection)
    {
        // The directory is created on demand; the file name is built from a sanitized display
        // name.
        Directory.CreateDirectory(_historyLogger.SafetyBackupDirectory);
        string safeName = CollectionBackupHistoryLogger.Sanitize(collection.DisplayName);
        // Local time to the second plus a 32-digit GUID keeps two safety backups of the same
        // collection from colliding, even within the same second.
        string fileName = $"{safeName}_before_restore_{DateTime.Now:yyyy-MM-dd_HHmmss}_{Guid.NewGuid():N}.fossilbackup";
        return Path.Combine(_historyLogger.SafetyBackupDirectory, fileName);
    }

    /// <summary>
    /// Rejects a destination that already exists as a file or folder, or that lies inside or around
    /// any registered collection's folder, whichever side contains the other.
    /// </summary>
    private static void EnsureDestinationIsAvailable(string destination, CollectionCatalog catalog)
    {
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("Restore as new requires a destination folder that does not already exist.");

        foreach (var existing in catalog.Collections)
        {
            // Entries with no data folder cannot overlap and are skipped.
            if (string.IsNullOrWhiteSpace(existing.DataFolder)) continue;
            if (CollectionArchiveSecurity.IsPathInside(destination, existing.DataFolder) ||
                CollectionArchiveSecurity.IsPathInside(existing.DataFolder, destination))
            {
                throw new InvalidOperationException(
                    $"The restore destination overlaps the registered collection '{existing.DisplayName}'.");
            }
        }
    }

    /// <summary>
    /// Returns, without creating it, a hidden-style sibling path such as
    /// "C:\Data\.Cores.restore.&lt;32 hex&gt;.tmp" for owner "C:\Data\Cores". Staying in the same
    /// parent keeps the later Directory.Move on one volume, which Directory.Move requires.
    /// </summary>
    private static string CreateStagingFolder(string ownerFolder, string purpose)
    {
        string parent = Path.GetDirectoryName(Path.GetFullPath(ownerFolder))
            ?? throw new InvalidOperationException("The target folder has no parent folder.");
        string ownerName = Path.GetFileName(Path.TrimEndingDirectorySeparator(ownerFolder));
        string folder;
        do
        {
            // Retried until the name is free as both a folder and a file, though a GUID collision
            // is not expected in practice.
            folder = Path.Combine(parent, "." + ownerName + "." + purpose + "." + Guid.NewGuid().ToString("N") + ".tmp");
        } while (Directory.Exists(folder) || File.Exists(folder));

        return folder;
    }

    /// <summary>
    /// Requires the needed bytes plus a 50 MiB margin: a 200 MiB restore needs at least 250 MiB
    /// free. The check is skipped when the path has no root, when the drive is not ready, or when
    /// DriveInfo rejects the root with an ArgumentException.
    /// </summary>
    private static void EnsureEnoughDiskSpace(string folder, long requiredBytes)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrWhiteSpace(root)) return;
            var drive = new DriveInfo(root);
            const long safetyMarginBytes = 50L * 1024 * 1024;
            if (drive.IsReady && drive.AvailableFreeSpace < requiredBytes + safetyMarginBytes)
                throw new IOException("There is not enough free disk space for the restore operation.");
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Copies the same thirteen properties that CopyCollectionState writes back; a property added
    /// to one must be added to the other or rollback will not restore it.
    /// </summary>
    private static CollectionDefinition CloneForRollback(CollectionDefinition collection) => new()
    {
        Id = collection.Id,
        Name = collection.Name,
        CollectionCode = collection.CollectionCode,
        DataFolder = collection.DataFolder,
        Author = collection.Author,
        Institution = collection.Institution,
        OwnershipCategory = collection.OwnershipCategory,
        Description = collection.Description,
        ContactInformation = collection.ContactInformation,
        AcquisitionDate = collection.AcquisitionDate,
        CreatedDateUtc = collection.CreatedDateUtc,
        ModifiedDateUtc = collection.ModifiedDateUtc,
        IsReadOnly = collection.IsReadOnly
    };

    private static void CopyCollectionState(CollectionDefinition source, CollectionDefinition target)
    {
        target.Id = source.Id;
        target.Name = source.Name;
        target.CollectionCode = source.CollectionCode;
        target.DataFolder = source.DataFolder;
        target.Author = source.Author;
        target.Institution = source.Institution;
        target.OwnershipCategory = source.OwnershipCategory;
        target.Description = source.Description;
        target.ContactInformation = source.ContactInformation;
        target.AcquisitionDate = source.AcquisitionDate;
        target.CreatedDateUtc = source.CreatedDateUtc;
        target.ModifiedDateUtc = source.ModifiedDateUtc;
        target.IsReadOnly = source.IsReadOnly;
    }

    /// <summary>
    /// Every history write in this class goes through here, so a broken log never replaces the real
    /// result or exception.
    /// </summary>
    private void WriteHistory(CollectionBackupHistoryEntry entry)
    {
        try
        {
            _historyLogger.Write(entry);
        }
        catch (Exception)
        {
            // History is audit information. It must never mask a completed operation error.
        }
    }

    /// <summary>
    /// Removes directories only; a path that names a file, or nothing, is left alone.
    /// </summary>
    private static void DeleteIfExists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Cleanup must not hide the true operation result.
        }
    }
}
