/*
 * Builds a single .fcbak zip that bundles per-collection backups with shared configuration,
 * security, template and user files, and reads such archives back to check them. CreateBackupAsync
 * settles the options and the destination, and refuses any destination that lies inside a source
 * tree. It then writes every entry into a hidden .partial file beside the destination, hashing
 * each file as it is copied, and writes a manifest last as manifest.json. When verification is on,
 * Inspect rereads that file, compares sizes and SHA-256 hashes against the manifest and validates
 * each embedded collection backup; only then is the partial file renamed into place. Each outcome
 * that reaches the main try block is written to the history, and the scratch folder and any
 * unpublished partial file are removed afterwards.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using CalteMex.Security;
using CalteMex.Storage;

namespace CalteMex.Collections.Backup;

/// <summary>
/// Apart from the history logger, holds no per-run state: paths, warnings and the manifest are all
/// locals of each call.
/// </summary>
public sealed class CalteMexBackupService
{
    private readonly CalteMexBackupHistoryLogger _history = new();
    /// <summary>
    /// Indented output keeps manifest.json readable, and case-insensitive property matching lets
    /// Inspect read manifests whose JSON property casing differs from the class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Produces and publishes one backup file and returns its path, manifest, duration and
    /// collected warnings. Argument, existence and overlap errors are thrown before the try block
    /// and are not logged to the history. Later failures and cancellations are logged and then
    /// rethrown unchanged. Until the final rename, nothing is written at the destination path.
    /// </summary>
    public async Task<CalteMexBackupResult> CreateBackupAsync(
        CollectionCatalog catalog,
        string destinationFile,
        CalteMexBackupOptions? options = null,
        IProgress<CalteMexBackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // A null options means defaults. ApplyScopeSemantics then sets flags on this same object,
        // so an instance passed in by the caller comes back with those flags turned on.
        options ??= new CalteMexBackupOptions();
        ApplyScopeSemantics(options);

        Stopwatch timer = Stopwatch.StartNew();
        List<string> warnings = [];
        // The path is trimmed, unquoted, expanded and given the .fcbak extension before any check,
        // so every later comparison uses the final name.
        string finalDestination = ResolveDestination(destinationFile);
        string finalDirectory = Path.GetDirectoryName(finalDestination)
            ?? throw new InvalidOperationException("The backup destination has no parent folder.");
        Directory.CreateDirectory(finalDirectory);

        // This early refusal saves work; PublishTemporaryFile checks again because a file may
        // appear while the backup runs.
        if (File.Exists(finalDestination) && !options.OverwriteExisting)
            throw new IOException($"The backup file already exists: {finalDestination}");

        // Each selected collection must exist on disk before any output is created and must not
        // contain the destination. A missing folder aborts the whole backup instead of producing
        // an incomplete set.
        List<CollectionDefinition> collections = CollectionsForScope(catalog, options);
        foreach (CollectionDefinition collection in collections)
        {
            if (!Directory.Exists(collection.DataFolder))
                throw new DirectoryNotFoundException($"Collection '{collection.DisplayName}' is unavailable: {collection.DataFolder}");

            if (PathsOverlap(finalDestination, collection.DataFolder))
                throw new InvalidOperationException("The environment backup cannot be stored inside a collection that it is backing up.");
        }

        // The Templates and Users trees are guarded only when they will actually be read;
        // otherwise the destination may sit inside them.
        if (options.IncludeTemplates && PathsOverlap(finalDestination, CalteMexStoragePaths.TemplatesRoot))
            throw new InvalidOperationException("The backup destination cannot be inside the shared Templates folder while templates are included.");

        if (options.IncludePortableUsers && PathsOverlap(finalDestination, CalteMexStoragePaths.UsersRoot))
            throw new InvalidOperationException("The backup destination cannot be inside the portable Users folder while user data is included.");

        // The partial file sits in the destination folder, so publishing is a rename within one
        // directory. The leading dot, random GUID and .partial suffix keep it apart from the
        // target and from other runs.
        string temporaryFile = Path.Combine(finalDirectory,
            $".{Path.GetFileName(finalDestination)}.{Guid.NewGuid():N}.partial");
        // Scratch folder for the component backups, unique per run and removed in the finally
        // block.
        string temporaryRoot = Path.Combine(CalteMexStoragePaths.LocalTempRoot, "Backup", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryRoot);

        // CreatedBy is empty when no user is in the session. The Includes flags record the options
        // after scope semantics have been applied.
        var manifest = new CalteMexBackupManifest
        {
            ApplicationVersion = GetApplicationVersion(),
            CreatedUtc = DateTime.UtcNow,
            CreatedBy = CalteMexSession.CurrentUser?.UserId ?? string.Empty,
            Machine = Environment.MachineName,
            Scope = options.Scope.ToString(),
            SourceSharedRoot = CalteMexStoragePaths.SharedDataRoot,
            IncludesGeneratedThumbnails = options.IncludeGeneratedThumbnails,
            IncludesSharedConfiguration = options.IncludeSharedConfiguration,
            IncludesSecurity = options.IncludeSecurity,
            IncludesTemplates = options.IncludeTemplates,
            IncludesPortableUsers = options.IncludePortableUsers
        };

        try
        {
            progress?.Report(new CalteMexBackupProgress
            {
                Phase = "Preparing",
                Message = "Preparing CalteMex backup...",
                TotalItems = collections.Count
            });

            // Everything in this block writes the zip. The archive gets its central directory and
            // becomes readable only when both usings are disposed, which is why verification runs
            // after the block closes.
            using (var output = new FileStream(
                temporaryFile,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false))
            {
                // collectionIndex counts finished collections, so the report before each one shows
                // how many are already done: 0 of N for the first.
                int collectionIndex = 0;
                foreach (CollectionDefinition collection in collections)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new CalteMexBackupProgress
                    {
                        Phase = "Collections",
                        Message = $"Backing up collection {collection.DisplayName}...",
                        CurrentItem = collection.DisplayName,
                        ItemsProcessed = collectionIndex,
                        TotalItems = collections.Count
                    });

                    // Each collection is first backed up to its own file in the scratch folder,
                    // with verification asked of the collection service. The file is then copied
                    // into this archive and deleted, so at most one component file exists at a
                    // time. Overwriting is allowed because the name is unique within a fresh
                    // folder.
                    string componentFile = Path.Combine(temporaryRoot, $"{collection.Id:N}.fossilbackup");
                    var collectionBackup = new CollectionBackupService();
                    CollectionBackupResult componentResult = await collectionBackup.CreateBackupAsync(
                        collection,
                        componentFile,
                        new CollectionBackupOptions
                        {
                            CompressionLevel = options.CompressionLevel,
                            OverwriteExisting = true,
                            VerifyAfterCreation = true,
                            IncludeGeneratedThumbnails = options.IncludeGeneratedThumbnails
                        },
                        cancellationToken: cancellationToken);

                    // The entry name pairs the GUID in N format with a sanitized display name, so
                    // "Rock Samples" becomes Collections/<32 hex
                    // digits>_Rock_Samples.fossilbackup. The GUID keeps names unique even when two
                    // display names sanitize to the same text.
                    string entryName = $"Collections/{collection.Id:N}_{SafeFileName(collection.DisplayName)}" +
                                       ".fossilbackup";

                    // Stored with NoCompression because the component file was already produced
                    // with options.CompressionLevel by the collection service.
                    CalteMexBackupFileEntry file = await AddFileEntryAsync(
                        archive,
                        componentFile,
                        entryName,
                        CompressionLevel.NoCompression,
                        cancellationToken);

                    manifest.Files.Add(file);
                    manifest.Collections.Add(new CalteMexBackupCollectionEntry
                    {
                        CollectionId = collection.Id,
                        Name = collection.Name,
                        CollectionCode = collection.CollectionCode,
                        ArchiveEntry = entryName,
                        OriginalDataFolder = collection.DataFolder,
                        FileCount = componentResult.Manifest.FileCount,
                        TotalBytes = componentResult.Manifest.TotalUncompressedBytes
                    });
                    // The total adds the collection's uncompressed data size from its own
                    // manifest, whereas the Files entry records the byte count of the component
                    // file itself.
                    manifest.TotalUncompressedBytes += componentResult.Manifest.TotalUncompressedBytes;

                    DeleteFileNoThrow(componentFile);
                    collectionIndex++;
                }

                progress?.Report(new CalteMexBackupProgress
                {
                    Phase = "Shared data",
                    Message = "Adding CalteMex shared configuration and resources...",
                    ItemsProcessed = collections.Count,
                    TotalItems = collections.Count
                });

                // EnumerateSharedSources is lazy, so files are found, and tree warnings collected,
                // while entries are being written. A file that vanishes between discovery and copy
                // makes AddFileEntryAsync throw and fails the backup.
                foreach (BackupSource source in EnumerateSharedSources(options, warnings))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    CalteMexBackupFileEntry file = await AddFileEntryAsync(
                        archive,
                        source.FullPath,
                        source.EntryName,
                        options.CompressionLevel,
                        cancellationToken);

                    manifest.Files.Add(file);
                    // For shared files the recorded size is the number of uncompressed bytes
                    // copied, so it adds straight into the total.
                    manifest.TotalUncompressedBytes += file.Size;
                }

                // The manifest is written last so it can list the hash of every other entry; it is
                // not itself listed in Files and so carries no checksum.
                ZipArchiveEntry manifestEntry = archive.CreateEntry(
                    "manifest.json",
                    CompressionLevel.Optimal);
                using (Stream metadata = manifestEntry.Open())
                {
                    await JsonSerializer.SerializeAsync(metadata, manifest, JsonOptions, cancellationToken);
                }
            }

            // Checked after the archive is closed, so a cancellation requested during the final
            // flush stops the run before the lengthy verification.
            cancellationToken.ThrowIfCancellationRequested();

            if (options.VerifyAfterCreation)
            {
                progress?.Report(new CalteMexBackupProgress
                {
                    Phase = "Validating",
                    Message = "Validating backup checksums before publishing..."
                });

                // Reads the whole partial file back with checksums on, including extracting and
                // validating every embedded collection backup. Any error blocks publishing, and
                // the finally block deletes the partial file.
                CalteMexBackupInspectionResult inspection = Inspect(temporaryFile, true, cancellationToken);
                if (!inspection.IsValid)
                    throw new InvalidDataException("Backup validation failed: " + string.Join("; ", inspection.Errors));

                // Inspection warnings go back to the caller and into the history entry.
                warnings.AddRange(inspection.Warnings);
            }

            cancellationToken.ThrowIfCancellationRequested();
            PublishTemporaryFile(temporaryFile, finalDestination, options.OverwriteExisting);
            // Clearing the path turns the finally block's DeleteFileNoThrow into a no-op, since
            // the partial file is now the published backup.
            temporaryFile = string.Empty;

            timer.Stop();
            // The success entry names collections by Name. The cancel and failure entries list
            // every collection in scope by DisplayName, whether or not it was archived.
            WriteHistory(new CalteMexBackupHistoryEntry
            {
                Operation = "Backup",
                Source = CalteMexStoragePaths.SharedDataRoot,
                Destination = finalDestination,
                Scope = options.Scope.ToString(),
                CollectionNames = [.. manifest.Collections.Select(x => x.Name)],
                FileCount = manifest.Files.Count,
                TotalBytes = manifest.TotalUncompressedBytes,
                DurationMilliseconds = (long)timer.Elapsed.TotalMilliseconds,
                Result = "Success",
                Warnings = [.. warnings]
            });

            progress?.Report(new CalteMexBackupProgress
            {
                Phase = "Completed",
                Message = "Backup completed and validated.",
                ItemsProcessed = manifest.Collections.Count,
                TotalItems = manifest.Collections.Count,
                BytesProcessed = manifest.TotalUncompressedBytes,
                TotalBytes = manifest.TotalUncompressedBytes
            });

            return new CalteMexBackupResult
            {
                BackupFilePath = finalDestination,
                Manifest = manifest,
                Duration = timer.Elapsed,
                Warnings = warnings
            };
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException is caught ahead of the general handler, so cancellations
            // are logged as Cancelled rather than Failed; both handlers rethrow with throw; to
            // keep the original stack.
            timer.Stop();
            WriteHistory(new CalteMexBackupHistoryEntry
            {
                Operation = "Backup",
                Source = CalteMexStoragePaths.SharedDataRoot,
                Destination = finalDestination,
                Scope = options.Scope.ToString(),
                CollectionNames = [.. collections.Select(x => x.DisplayName)],
                DurationMilliseconds = (long)timer.Elapsed.TotalMilliseconds,
                Result = "Cancelled"
            });
            throw;
        }
        catch (Exception exception)
        {
            timer.Stop();
            // Covers every other exception, including failed verification and source files that
            // changed during copying. The message is logged before rethrowing.
            WriteHistory(new CalteMexBackupHistoryEntry
            {
                Operation = "Backup",
                Source = CalteMexStoragePaths.SharedDataRoot,
                Destination = finalDestination,
                Scope = options.Scope.ToString(),
                CollectionNames = [.. collections.Select(x => x.DisplayName)],
                DurationMilliseconds = (long)timer.Elapsed.TotalMilliseconds,
                Result = "Failed",
                Error = exception.Message
            });
            throw;
        }
        finally
        {
            // Runs on every path. After a successful publish temporaryFile is empty, so only the
            // scratch folder is removed.
            DeleteFileNoThrow(temporaryFile);
            DeleteDirectoryNoThrow(temporaryRoot);
        }
    }

    /// <summary>
    /// Checks an .fcbak file and reports problems as Errors instead of throwing. Invalid data, IO,
    /// access, JSON and argument exceptions become error messages, while cancellation and other
    /// exception types propagate. With verifyChecksums false it still checks the presence and size
    /// of every listed entry and validates embedded collection backups without checksums. Manifest
    /// is null in the result when the manifest could not be read.
    /// </summary>
    public CalteMexBackupInspectionResult Inspect(
        string backupFile,
        bool verifyChecksums = true,
        CancellationToken cancellationToken = default)
    {
        List<string> errors = [];
        List<string> warnings = [];
        CalteMexBackupManifest? manifest = null;
        string fullPath = Path.GetFullPath(backupFile);

        try
        {
            if (!File.Exists(fullPath))
                throw new FileNotFoundException("The CalteMex backup file was not found.", fullPath);

            using var archive = ZipFile.OpenRead(fullPath);
            // The 100000 limits on archive entries and manifest files bound the work done for
            // oversized or damaged archives.
            if (archive.Entries.Count > 100000)
                throw new InvalidDataException("The environment backup contains too many archive entries.");

            ZipArchiveEntry? manifestEntry = archive.GetEntry("manifest.json");
            if (manifestEntry is null)
                throw new InvalidDataException("The backup does not contain manifest.json.");

            using (Stream stream = manifestEntry.Open())
                manifest = JsonSerializer.Deserialize<CalteMexBackupManifest>(stream, JsonOptions);

            // Format must match exactly, by ordinal and case-sensitive comparison. Versions above
            // 1 are refused; version 1 and lower are accepted.
            if (manifest is null ||
                !string.Equals(manifest.Format, "CalteMexBackup", StringComparison.Ordinal))
                throw new InvalidDataException("This is not a CalteMex environment backup.");

            if (manifest.BackupFormatVersion > 1)
                throw new InvalidDataException("This backup was created by a newer CalteMex backup format.");

            if (manifest.Files.Count > 100000)
                throw new InvalidDataException("The environment backup manifest contains too many files.");

            // Names are normalized and compared ignoring case, so "Templates\a.json" and
            // "templates/a.json" count as one entry. The first is kept and each later one is
            // reported as a duplicate.
            Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string normalized = NormalizeEntryName(entry.FullName);
                if (!entries.TryAdd(normalized, entry))
                    errors.Add("Duplicate backup entry: " + normalized);
            }

            foreach (CalteMexBackupFileEntry expected in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string entryName = NormalizeEntryName(expected.Path);

                // Errors are collected rather than thrown, so one inspection reports every
                // missing, resized or corrupted entry. A size mismatch skips hashing for that
                // entry.
                if (!entries.TryGetValue(entryName, out ZipArchiveEntry? entry))
                {
                    errors.Add("Missing backup entry: " + expected.Path);
                    continue;
                }

                // entry.Length is the uncompressed length, which is what AddFileEntryAsync counted
                // while copying.
                if (entry.Length != expected.Size)
                {
                    errors.Add($"Size mismatch for {expected.Path}.");
                    continue;
                }

                if (!verifyChecksums)
                    continue;

                using Stream stream = entry.Open();
                string actualHash = Sha256(stream);
                // Convert.ToHexString gives uppercase hex; the case-insensitive comparison also
                // accepts lowercase hashes in a manifest.
                if (!string.Equals(actualHash, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                    errors.Add("Checksum mismatch for " + expected.Path);
            }

            var collectionValidator = new CollectionBackupValidator();
            foreach (CalteMexBackupCollectionEntry collection in manifest.Collections)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A collection whose archive entry is absent is skipped here. When that entry is
                // also listed in Files, the earlier loop has already reported it as missing.
                if (!entries.TryGetValue(NormalizeEntryName(collection.ArchiveEntry), out ZipArchiveEntry? embeddedEntry))
                    continue;

                // Each embedded backup is extracted to a uniquely named temp file because the
                // collection validator takes a file path. The file is deleted in finally even if
                // validation throws.
                string temporaryFile = Path.Combine(
                    CalteMexStoragePaths.LocalTempRoot,
                    "BackupInspect",
                    Guid.NewGuid().ToString("N") + ".fossilbackup");

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(temporaryFile)!);
                    using (Stream source = embeddedEntry.Open())
                    using (FileStream target = new(temporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        source.CopyTo(target);
                    }

                    CollectionBackupValidationResult result = collectionValidator.Validate(
                        temporaryFile,
                        new CollectionBackupValidationOptions { VerifyChecksums = verifyChecksums },
                        cancellationToken: cancellationToken);

                    if (!result.IsValid)
                    {
                        foreach (string error in result.Errors)
                            errors.Add($"Collection '{collection.Name}': {error}");
                    }

                    // Warnings are kept even when the embedded backup is valid, prefixed with the
                    // collection name like errors.
                    foreach (string warning in result.Warnings)
                        warnings.Add($"Collection '{collection.Name}': {warning}");
                }
                finally
                {
                    DeleteFileNoThrow(temporaryFile);
                }
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or
                                                  UnauthorizedAccessException or JsonException or ArgumentException)
        {
            errors.Add(exception.Message);
        }

        return new CalteMexBackupInspectionResult
        {
            BackupFilePath = fullPath,
            Manifest = manifest,
            Errors = errors,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Builds a path under BackupRoot from local time in the pattern
    /// CalteMex_&lt;prefix&gt;_yyyy-MM-dd_HHmmss.fcbak; for example, AllCollections gives a name
    /// starting CalteMex_AllCollections_. An unlisted scope falls back to the prefix Backup. Two
    /// calls within the same second return the same path.
    /// </summary>
    public static string CreateDefaultBackupPath(CalteMexBackupScope scope)
    {
        string prefix = scope switch
        {
            CalteMexBackupScope.CompleteEnvironment => "Full",
            CalteMexBackupScope.AllCollections => "AllCollections",
            CalteMexBackupScope.SelectedCollections => "SelectedCollections",
            CalteMexBackupScope.CurrentCollection => "CurrentCollection",
            CalteMexBackupScope.ConfigurationOnly => "Configuration",
            CalteMexBackupScope.SecurityOnly => "Security",
            _ => "Backup"
        };

        return Path.Combine(
            CalteMexStoragePaths.BackupRoot,
            $"CalteMex_{prefix}_{DateTime.Now:yyyy-MM-dd_HHmmss}.fcbak");
    }

    /// <summary>
    /// Only turns inclusion flags on. CompleteEnvironment forces all four, ConfigurationOnly forces
    /// all but security, and SecurityOnly forces security. For the collection scopes, the caller's
    /// flags stand unchanged.
    /// </summary>
    private static void ApplyScopeSemantics(CalteMexBackupOptions options)
    {
        switch (options.Scope)
        {
            case CalteMexBackupScope.CompleteEnvironment:
                options.IncludeSharedConfiguration = true;
                options.IncludeSecurity = true;
                options.IncludeTemplates = true;
                options.IncludePortableUsers = true;
                break;

            case CalteMexBackupScope.ConfigurationOnly:
                options.IncludeSharedConfiguration = true;
                options.IncludeTemplates = true;
                options.IncludePortableUsers = true;
                break;

            case CalteMexBackupScope.SecurityOnly:
                options.IncludeSecurity = true;
                break;
        }
    }

    /// <summary>
    /// ConfigurationOnly and SecurityOnly select no collections, so those backups carry only shared
    /// files. Ids in SelectedCollectionIds that match nothing are ignored. Sorting by display name
    /// under the current culture fixes the archive and progress order.
    /// </summary>
    private static List<CollectionDefinition> CollectionsForScope(
        CollectionCatalog catalog,
        CalteMexBackupOptions options)
    {
        IEnumerable<CollectionDefinition> selected = options.Scope switch
        {
            CalteMexBackupScope.CompleteEnvironment => catalog.Collections,
            CalteMexBackupScope.AllCollections => catalog.Collections,
            CalteMexBackupScope.SelectedCollections => catalog.Collections.Where(x => options.SelectedCollectionIds.Contains(x.Id)),
            CalteMexBackupScope.CurrentCollection => catalog.Collections.Where(x => x.Id == options.CurrentCollectionId),
            _ => []
        };

        return selected.OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Yields shared files in a fixed order: System/storage.json and System/collections.json when
    /// they exist, then Security/users.json, then the Templates and Users trees. A missing single
    /// file is left out silently instead of failing the backup.
    /// </summary>
    private static IEnumerable<BackupSource> EnumerateSharedSources(
        CalteMexBackupOptions options,
        ICollection<string> warnings)
    {
        if (options.IncludeSharedConfiguration)
        {
            string storageFile = Path.Combine(CalteMexStoragePaths.SystemDataRoot, "storage.json");
            if (File.Exists(storageFile))
                yield return new BackupSource(storageFile, "System/storage.json");

            if (File.Exists(CalteMexStoragePaths.CollectionRegistryPath))
                yield return new BackupSource(CalteMexStoragePaths.CollectionRegistryPath, "System/collections.json");
        }

        if (options.IncludeSecurity && File.Exists(CalteMexStoragePaths.UserDatabasePath))
            yield return new BackupSource(CalteMexStoragePaths.UserDatabasePath, "Security/users.json");

        if (options.IncludeTemplates)
        {
            foreach (BackupSource source in EnumerateTree(
                         CalteMexStoragePaths.TemplatesRoot,
                         "Templates/",
                         warnings))
            {
                yield return source;
            }
        }

        if (options.IncludePortableUsers)
        {
            foreach (BackupSource source in EnumerateTree(CalteMexStoragePaths.UsersRoot, "Users/", warnings))
                yield return source;
        }
    }

    /// <summary>
    /// Walks every file under root and maps it to prefix plus its forward-slash relative path; for
    /// example, root C:\T, file C:\T\a\b.json and prefix Templates/ yield Templates/a/b.json. Files
    /// whose resolved path falls outside root are skipped with a warning, and transient files are
    /// skipped silently. A missing root yields nothing.
    /// </summary>
    private static IEnumerable<BackupSource> EnumerateTree(
        string root,
        string prefix,
        ICollection<string> warnings)
    {
        if (!Directory.Exists(root))
            yield break;

        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            string fullPath = Path.GetFullPath(file);
            if (!PathsOverlap(fullPath, root))
            {
                warnings.Add("Skipped file outside configured shared root: " + file);
                continue;
            }

            string relative = Path.GetRelativePath(root, fullPath).Replace('\\', '/');
            if (IsTransientBackupFile(relative))
                continue;

            yield return new BackupSource(fullPath, prefix + relative);
        }
    }

    /// <summary>
    /// Matches suffixes on the file name only, ignoring case; the .partial rule also covers names
    /// in the form this service uses for its own in-progress archive.
    /// </summary>
    private static bool IsTransientBackupFile(string path)
    {
        string fileName = Path.GetFileName(path);
        return fileName.EndsWith(".caltemex.lock", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".caltemex.tmp", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".partial", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pairs the file to read with the name it gets inside the archive.
    /// </summary>
    private readonly record struct BackupSource(string FullPath, string EntryName);

    /// <summary>
    /// Streams one file into a new archive entry in 128 KiB chunks, hashing the same bytes with
    /// SHA-256 as they are written, so the recorded hash and size describe exactly what was stored.
    /// Entry names are normalized first so they match what Inspect looks up.
    /// </summary>
    private static async Task<CalteMexBackupFileEntry> AddFileEntryAsync(
        ZipArchive archive,
        string sourcePath,
        string entryName,
        CompressionLevel compression,
        CancellationToken cancellationToken)
    {
        entryName = NormalizeEntryName(entryName);
        var sourceInfo = new FileInfo(sourcePath);
        if (!sourceInfo.Exists)
            throw new FileNotFoundException("A backup source file disappeared before it could be copied.", sourcePath);

        long expectedSize = sourceInfo.Length;
        DateTime expectedLastWriteUtc = sourceInfo.LastWriteTimeUtc;
        ZipArchiveEntry entry = archive.CreateEntry(entryName, compression);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;
        byte[] buffer = new byte[128 * 1024];

        // The source is opened letting other processes keep writing to it or deleting it, so the
        // copy cannot rely on it staying still; the check after the loop catches changes.
        using (Stream input = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        using (Stream output = entry.Open())
        {
            while (true)
            {
                int read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (read == 0)
                    break;

                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                size += read;
            }
        }

        // Size and last-write time are compared with the values read before copying. Any
        // difference throws IOException, which fails the whole backup instead of publishing an
        // inconsistent copy.
        var changedSource = new FileInfo(sourcePath);
        if (!changedSource.Exists || changedSource.Length != expectedSize ||
            changedSource.LastWriteTimeUtc != expectedLastWriteUtc)
        {
            throw new IOException(
                $"A shared CalteMex file changed while the backup was being created: {sourcePath}. " +
                "The incomplete backup will not be published.");
        }

        return new CalteMexBackupFileEntry
        {
            Path = entryName,
            Size = size,
            Sha256 = Convert.ToHexString(hash.GetHashAndReset())
        };
    }

    /// <summary>
    /// Hashes the stream from its current position to the end and returns uppercase hex, the same
    /// format AddFileEntryAsync records.
    /// </summary>
    private static string Sha256(Stream input)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(input));
    }

    /// <summary>
    /// Whitespace is trimmed, then surrounding double quotes, then environment variables are
    /// expanded and the path made absolute. A path without the .fcbak extension gets it appended,
    /// so "backup.zip" becomes "backup.zip.fcbak" while "b.FCBAK" is kept as is.
    /// </summary>
    private static string ResolveDestination(string destinationFile)
    {
        if (string.IsNullOrWhiteSpace(destinationFile))
            throw new ArgumentException("A backup destination is required.", nameof(destinationFile));

        string fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(destinationFile.Trim().Trim('"')));
        if (!string.Equals(Path.GetExtension(fullPath), ".fcbak",
                StringComparison.OrdinalIgnoreCase))
        {
            fullPath += ".fcbak";
        }

        return fullPath;
    }

    /// <summary>
    /// Turns backslashes into forward slashes and strips leading slashes, so \Templates\x.json
    /// becomes Templates/x.json and manifest paths compare equal to zip entry names.
    /// </summary>
    private static string NormalizeEntryName(string path) =>
        path.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Replaces each character that is invalid in file names, and each space, with an underscore;
    /// blank input becomes Collection. For example, " Rock Samples " becomes Rock_Samples.
    /// </summary>
    private static string SafeFileName(string value)
    {
        string clean = string.IsNullOrWhiteSpace(value) ? "Collection" : value.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
            clean = clean.Replace(invalid, '_');
        return clean.Replace(' ', '_');
    }

    /// <summary>
    /// True when first is the same path as second or lies beneath it, ignoring case and trailing
    /// separators. Appending a separator to b keeps siblings apart: C:\Data\Col2\x is not inside
    /// C:\Data\Col. The test is one-way, so a parent of second does not count.
    /// </summary>
    private static bool PathsOverlap(string first, string second)
    {
        string a = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string b = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return a.Equals(b, StringComparison.OrdinalIgnoreCase) ||
               a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               a.StartsWith(b + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the destination again because time has passed since the first check; with overwrite
    /// set, File.Move replaces an existing file.
    /// </summary>
    private static void PublishTemporaryFile(string sourcePath, string destinationPath, bool overwrite)
    {
        if (!overwrite && File.Exists(destinationPath))
            throw new IOException("The backup destination already exists.");

        File.Move(sourcePath, destinationPath, overwrite);
    }

    /// <summary>
    /// Prefers the entry assembly's version, which some hosts do not provide, then this assembly's
    /// version, then the literal unknown.
    /// </summary>
    private static string GetApplicationVersion() =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ??
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ??
        "unknown";

    /// <summary>
    /// Used for every logged outcome of CreateBackupAsync. On the cancel and failure paths,
    /// swallowing logger errors also keeps them from replacing the exception being rethrown.
    /// </summary>
    private void WriteHistory(CalteMexBackupHistoryEntry entry)
    {
        try
        {
            _history.Write(entry);
        }
        catch
        {
            // The physical backup result is controlled by the backup operation itself. A later
            // auditing/configuration problem must not delete or invalidate a completed archive.
        }
    }

    /// <summary>
    /// A null or blank path is ignored, which is how the renamed partial file is skipped after
    /// publishing.
    /// </summary>
    private static void DeleteFileNoThrow(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup; never mask the user's original problem.
        }
    }

    /// <summary>
    /// Removes the scratch folder and everything left in it. Failures, such as a file still in use,
    /// are ignored.
    /// </summary>
    private static void DeleteDirectoryNoThrow(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }
}
