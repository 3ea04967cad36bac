using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalteMex.Collections.Backup;

/// <summary>
/// Writes one collection's data folder into a ".fossilbackup" zip: its files under
/// CollectionData/, the catalogue entry as collection.json and a manifest with each file's size
/// and SHA-256. The archive is written to a hidden temporary file beside the destination,
/// optionally verified, then moved into place; every outcome is logged to the history.
/// </summary>
public sealed class CollectionBackupService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly CollectionBackupValidator _validator;
    private readonly CollectionBackupHistoryLogger _historyLogger;

    public CollectionBackupService()
        : this(null, null)
    {
    }

    public CollectionBackupService(
        CollectionBackupValidator? validator,
        CollectionBackupHistoryLogger? historyLogger)
    {
        _validator = validator ?? new CollectionBackupValidator();
        _historyLogger = historyLogger ?? new CollectionBackupHistoryLogger();
    }

    /// <summary>
    /// Throws on bad arguments before anything is logged. After that, every outcome is written to
    /// the history as Success, Cancelled or Failed, and failures are rethrown.
    /// </summary>
    public async Task<CollectionBackupResult> CreateBackupAsync(
        CollectionDefinition collection,
        string destinationFile,
        CollectionBackupOptions? options = null,
        IProgress<CollectionOperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(collection);
        if (string.IsNullOrWhiteSpace(destinationFile))
            throw new ArgumentException("A backup destination is required.", nameof(destinationFile));
        options ??= new CollectionBackupOptions();

        var stopwatch = Stopwatch.StartNew();
        // Whitespace and surrounding quotes are trimmed so a pasted, quoted path works. The full
        // path lets the inside-folder check and the existence tests compare absolute paths.
        string destination = Path.GetFullPath(destinationFile.Trim().Trim('"'));
        string? temporaryFile = null;
        var warnings = new List<string>();
        // The manifest is built before the try block so a failure's history entry still names the
        // collection. Its counts stay zero if copying never finished.
        var manifest = new CollectionBackupManifest
        {
            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
            CreatedUtc = DateTime.UtcNow,
            Machine = Environment.MachineName,
            IncludesGeneratedThumbnails = options.IncludeGeneratedThumbnails,
            Collection = new CollectionBackupCollectionInfo
            {
                OriginalCollectionId = collection.Id,
                Name = collection.Name,
                CollectionCode = collection.CollectionCode,
                OriginalDataFolder = collection.DataFolder
            }
        };

        try
        {
            var paths = new CollectionPaths(collection.DataFolder);
            if (!Directory.Exists(paths.DataFolder))
                throw new DirectoryNotFoundException($"Collection '{collection.DisplayName}' is unavailable: {paths.DataFolder}");

            // A backup stored in the data folder would be picked up as data by later backups of
            // that folder.
            if (CollectionArchiveSecurity.IsPathInside(destination, paths.DataFolder))
                throw new InvalidOperationException("A collection backup cannot be stored inside the collection it backs up.");

            if (File.Exists(destination) && !options.OverwriteExisting)
                throw new IOException($"The backup file already exists: {destination}");

            string destinationFolder = Path.GetDirectoryName(destination)
                ?? throw new InvalidOperationException("The backup destination has no parent folder.");
            Directory.CreateDirectory(destinationFolder);

            progress?.Report(new CollectionOperationProgress
            {
                Phase = CollectionOperationPhase.Preparing,
                Message = "Listing collection files..."
            });

            List<(string FullPath, string Relative)> sources = EnumerateSources(paths, options.IncludeGeneratedThumbnails);
            // This total only drives progress reporting. The manifest records the bytes actually
            // read, which can differ if files change in the meantime.
            long totalBytes = sources.Sum(source => new FileInfo(source.FullPath).Length);

            // A leading dot, a fresh GUID and the ".partial" suffix give each run its own name.
            // CreateNew fails instead of overwriting, and EnumerateSources skips ".partial" files.
            temporaryFile = Path.Combine(destinationFolder, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.partial");
            long processedBytes = 0;
            // The archive must be disposed, which completes the zip, before it is validated or
            // moved. That is why this is a block rather than a using declaration.
            using (var output = new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 128 * 1024))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false))
            {
                foreach ((string fullPath, string relative) in sources)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new CollectionOperationProgress
                    {
                        Phase = CollectionOperationPhase.Copying,
                        Message = "Backing up collection files...",
                        CurrentFile = relative,
                        FilesProcessed = manifest.Files.Count,
                        TotalFiles = sources.Count,
                        BytesProcessed = processedBytes,
                        TotalBytes = totalBytes
                    });

                    CollectionBackupFileEntry file = await AddFileAsync(archive, fullPath, relative, options.CompressionLevel, cancellationToken);
                    manifest.Files.Add(file);
                    processedBytes += file.Size;
                }

                manifest.FileCount = manifest.Files.Count;
                manifest.TotalUncompressedBytes = processedBytes;

                ZipArchiveEntry collectionEntry = archive.CreateEntry(CollectionBackupValidator.CollectionEntryName, CompressionLevel.Optimal);
                using (Stream stream = collectionEntry.Open())
                    await JsonSerializer.SerializeAsync(stream, collection, JsonOptions, cancellationToken);

                // Written last, once Files and the totals are complete.
                ZipArchiveEntry manifestEntry = archive.CreateEntry(CollectionBackupValidator.ManifestEntryName, CompressionLevel.Optimal);
                using (Stream stream = manifestEntry.Open())
                    await JsonSerializer.SerializeAsync(stream, manifest, JsonOptions, cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (options.VerifyAfterCreation)
            {
                // Passing null options means checksums are verified too.
                CollectionBackupValidationResult validation = _validator.Validate(temporaryFile, null, progress, cancellationToken);
                if (!validation.IsValid)
                    throw new InvalidDataException("Backup validation failed: " + string.Join("; ", validation.Errors));
                warnings.AddRange(validation.Warnings);
            }

            // This repeats the first check, because a file may have appeared at the destination
            // while the archive was being written.
            if (File.Exists(destination) && !options.OverwriteExisting)
                throw new IOException($"The backup file already exists: {destination}");
            File.Move(temporaryFile, destination, options.OverwriteExisting);
            // Cleared so the finally block does not delete the file that now sits at the
            // destination.
            temporaryFile = null;

            stopwatch.Stop();
            progress?.Report(new CollectionOperationProgress
            {
                Phase = CollectionOperationPhase.Completed,
                Message = "Collection backup completed.",
                FilesProcessed = manifest.FileCount,
                TotalFiles = manifest.FileCount,
                BytesProcessed = manifest.TotalUncompressedBytes,
                TotalBytes = manifest.TotalUncompressedBytes
            });
            WriteHistory(collection, destination, manifest, stopwatch, "Success", null, warnings);

            return new CollectionBackupResult
            {
                BackupFilePath = destination,
                Manifest = manifest,
                Duration = stopwatch.Elapsed,
                Warnings = warnings
            };
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            WriteHistory(collection, destination, manifest, stopwatch, "Cancelled", null, warnings);
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            WriteHistory(collection, destination, manifest, stopwatch, "Failed", ex.Message, warnings);
            throw;
        }
        finally
        {
            try
            {
                // Runs on failure and cancellation alike. On success temporaryFile is null, so
                // nothing is deleted.
                if (temporaryFile is not null && File.Exists(temporaryFile))
                    File.Delete(temporaryFile);
            }
            catch
            {
                // Best-effort cleanup; the operation's own result is what counts.
            }
        }
    }

    /// <summary>
    /// Every file of the data folder with its path relative to it, "/"-separated, in a stable
    /// order. Lock, temporary and ".partial" files are left out, and so are generated thumbnails
    /// unless they are asked for.
    /// </summary>
    private static List<(string FullPath, string Relative)> EnumerateSources(CollectionPaths paths, bool includeThumbnails)
    {
        var result = new List<(string, string)>();
        foreach (string file in Directory.EnumerateFiles(paths.DataFolder, "*", SearchOption.AllDirectories))
        {
            string fileName = Path.GetFileName(file);
            // These suffix tests ignore case.
            if (fileName.EndsWith(".caltemex.lock", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith(".caltemex.tmp", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!includeThumbnails && CollectionArchiveSecurity.IsPathInside(file, paths.ThumbnailsFolder))
                continue;

            // For example, "Images\a.jpg" becomes "Images/a.jpg", so entry names and manifest
            // paths are the same on every platform.
            string relative = Path.GetRelativePath(paths.DataFolder, file).Replace('\\', '/');
            result.Add((file, relative));
        }

        // An ordinal sort makes the archive order independent of the order the file system
        // enumerates in.
        result.Sort((left, right) => string.CompareOrdinal(left.Item2, right.Item2));
        return result;
    }

    /// <summary>
    /// Hashes and counts the same bytes it writes into the entry, so the manifest matches the
    /// archive even if the source changes afterwards. ReadWrite and Delete sharing lets a file that
    /// is still open elsewhere be read.
    /// </summary>
    private static async Task<CollectionBackupFileEntry> AddFileAsync(
        ZipArchive archive,
        string sourcePath,
        string relative,
        CompressionLevel compression,
        CancellationToken cancellationToken)
    {
        ZipArchiveEntry entry = archive.CreateEntry(CollectionBackupValidator.DataPrefix + relative, compression);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;
        byte[] buffer = new byte[128 * 1024];
        using (Stream input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 128 * 1024))
        using (Stream output = entry.Open())
        {
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer, 0, read, cancellationToken);
                size += read;
            }
        }

        return new CollectionBackupFileEntry
        {
            Path = relative,
            Size = size,
            Sha256 = Convert.ToHexString(hash.GetHashAndReset())
        };
    }

    private void WriteHistory(
        CollectionDefinition collection,
        string destination,
        CollectionBackupManifest manifest,
        Stopwatch stopwatch,
        string result,
        string? error,
        List<string> warnings)
    {
        try
        {
            _historyLogger.Write(new CollectionBackupHistoryEntry
            {
                Operation = "Backup",
                CollectionId = collection.Id,
                CollectionName = collection.DisplayName,
                Source = collection.DataFolder,
                Destination = destination,
                FileCount = manifest.FileCount,
                TotalBytes = manifest.TotalUncompressedBytes,
                DurationMilliseconds = (long)stopwatch.Elapsed.TotalMilliseconds,
                Result = result,
                Error = error,
                Warnings = warnings.ToList()
            });
        }
        catch
        {
            // History is audit information; it never changes the backup's own outcome.
        }
    }
}
