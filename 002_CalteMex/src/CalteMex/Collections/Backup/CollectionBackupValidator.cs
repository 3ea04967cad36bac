using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalteMex.Collections.Backup;

/// <summary>
/// Checks a ".fossilbackup" archive before anything is extracted from it: only the manifest, the
/// catalogue entry and CollectionData/ may stand at its root, no entry may be rooted, climb out
/// or be a link, and every file of the manifest must be present with its size and checksum.
/// Problems are reported as errors, never thrown.
/// </summary>
public sealed class CollectionBackupValidator
{
    public const string ManifestEntryName = "backup-manifest.json";
    public const string CollectionEntryName = "collection.json";
    public const string DataPrefix = "CollectionData/";

    /// <summary>
    /// Checked before any entry is examined, so an oversized archive is refused at once.
    /// </summary>
    private const int MaximumEntries = 1_000_000;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A quick look that checks structure, sizes and the manifest but not the checksums.
    /// </summary>
    public CollectionBackupValidationResult Inspect(string backupFile)
        => Validate(backupFile, new CollectionBackupValidationOptions { VerifyChecksums = false });

    /// <summary>
    /// Only the listed exception types are turned into errors. Cancellation and any other exception
    /// propagate to the caller.
    /// </summary>
    public CollectionBackupValidationResult Validate(
        string backupFile,
        CollectionBackupValidationOptions? options = null,
        IProgress<CollectionOperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new CollectionBackupValidationOptions();
        List<string> errors = [];
        List<string> warnings = [];
        CollectionBackupManifest? manifest = null;
        CollectionDefinition? collection = null;
        string fullPath = Path.GetFullPath(backupFile);

        try
        {
            if (!File.Exists(fullPath))
                throw new FileNotFoundException("The collection backup file was not found.", fullPath);

            using ZipArchive archive = ZipFile.OpenRead(fullPath);
            if (archive.Entries.Count > MaximumEntries)
                throw new InvalidDataException("The collection backup contains too many archive entries.");

            // Names are matched ignoring case, so two entries differing only in case count as
            // duplicates.
            Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string normalized;
                try
                {
                    // A name that cannot be normalised is recorded as an error. Scanning continues
                    // so that every problem is reported.
                    normalized = CollectionArchiveSecurity.NormalizeArchivePath(entry.FullName);
                }
                catch (InvalidDataException ex)
                {
                    errors.Add(ex.Message);
                    continue;
                }

                // Folder entries carry no data.
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal) && entry.Length == 0)
                    continue;

                // A name ending in "/" that does hold data is not skipped and still goes through
                // these checks.
                if (CollectionArchiveSecurity.IsSymbolicLink(entry))
                    errors.Add("The archive contains a symbolic link: " + normalized);
                else if (!CollectionArchiveSecurity.IsAllowedRootEntry(normalized))
                    errors.Add("The archive contains an unexpected entry: " + normalized);
                else if (!entries.TryAdd(normalized, entry))
                    errors.Add("Duplicate backup entry: " + normalized);
            }

            // A missing manifest or collection.json ends validation through the catch below, which
            // records it as an error.
            if (!entries.TryGetValue(ManifestEntryName, out ZipArchiveEntry? manifestEntry))
                throw new InvalidDataException("This is not a CalteMex collection backup: backup-manifest.json is missing.");

            using (Stream stream = manifestEntry.Open())
                manifest = JsonSerializer.Deserialize<CollectionBackupManifest>(stream, JsonOptions);

            if (manifest is null || !string.Equals(manifest.Format, CollectionBackupManifest.FormatName, StringComparison.Ordinal))
                throw new InvalidDataException("This is not a CalteMex collection backup.");

            if (manifest.BackupFormatVersion > 1)
                throw new InvalidDataException("This backup was created by a newer CalteMex collection backup format.");

            if (!entries.TryGetValue(CollectionEntryName, out ZipArchiveEntry? collectionEntry))
                throw new InvalidDataException("The backup does not contain collection.json.");

            using (Stream stream = collectionEntry.Open())
                collection = JsonSerializer.Deserialize<CollectionDefinition>(stream, JsonOptions);

            if (collection is null)
                errors.Add("The backed-up collection entry is empty.");

            // Inconsistent totals are recorded as errors but do not stop the per-file checks.
            if (manifest.FileCount != manifest.Files.Count)
                errors.Add($"The manifest lists {manifest.Files.Count:N0} file(s) but records {manifest.FileCount:N0}.");

            if (manifest.TotalUncompressedBytes != manifest.Files.Sum(file => file.Size))
                errors.Add("The manifest's total size does not match its files.");

            HashSet<string> listed = new(StringComparer.OrdinalIgnoreCase);
            long processedBytes = 0;
            int processedFiles = 0;
            foreach (CollectionBackupFileEntry expected in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string relative;
                try
                {
                    relative = CollectionArchiveSecurity.NormalizeArchivePath(expected.Path);
                }
                catch (InvalidDataException ex)
                {
                    errors.Add(ex.Message);
                    continue;
                }

                // The key carries the prefix so it can be compared directly with archive entry
                // names.
                string entryName = DataPrefix + relative;
                if (!listed.Add(entryName))
                {
                    errors.Add("The manifest lists a file twice: " + relative);
                    continue;
                }

                if (!entries.TryGetValue(entryName, out ZipArchiveEntry? entry))
                {
                    errors.Add("Missing backup entry: " + relative);
                    continue;
                }

                // The recorded uncompressed length is compared first, so an entry of the wrong
                // size is never hashed.
                if (entry.Length != expected.Size)
                {
                    errors.Add($"Size mismatch for {relative}.");
                    continue;
                }

                if (options.VerifyChecksums)
                {
                    progress?.Report(new CollectionOperationProgress
                    {
                        Phase = CollectionOperationPhase.Validating,
                        Message = "Verifying backup checksums...",
                        CurrentFile = relative,
                        FilesProcessed = processedFiles,
                        TotalFiles = manifest.FileCount,
                        BytesProcessed = processedBytes,
                        TotalBytes = manifest.TotalUncompressedBytes
                    });

                    using Stream stream = entry.Open();
                    using SHA256 sha = SHA256.Create();
                    string actual = Convert.ToHexString(sha.ComputeHash(stream));
                    if (!string.Equals(actual, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                        errors.Add("Checksum mismatch for " + relative);
                }

                // These counters advance even when checksums are not verified. Files that failed
                // an earlier check are not counted.
                processedBytes += expected.Size;
                processedFiles++;
            }

            // Data the manifest does not list is never extracted; it is only reported.
            foreach (string name in entries.Keys)
            {
                if (name.StartsWith(DataPrefix, StringComparison.Ordinal) && !listed.Contains(name))
                    warnings.Add("The archive holds a file that the manifest does not list: " + name.Substring(DataPrefix.Length));
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or
                                              UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            errors.Add(exception.Message);
        }

        // Manifest and Collection are returned even when errors exist, so callers must check
        // IsValid before using them.
        return new CollectionBackupValidationResult
        {
            BackupFilePath = fullPath,
            Manifest = manifest,
            Collection = collection,
            Errors = errors,
            Warnings = warnings
        };
    }
}
