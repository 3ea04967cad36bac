using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CalteMex.Collections;
using CalteMex.Storage;

namespace CalteMex.UI;

/// <summary>
/// Durable thumbnail storage for UI images.
/// </summary>
/// <remarks>
/// Each linked image owns one stable JPEG thumbnail file in the shared storage
/// tree. The database stores only the thumbnail file name, not an absolute path,
/// so the collection remains relocatable between same-brand installations.
/// </remarks>
public static class LinkedThumbnailStore
{
    private static readonly Size DefaultTargetSize = new(520, 220);

    /// <summary>
    /// Small in-process cache for cross-form portrait navigation. Disk remains the
    /// source of truth; this cache deliberately has a byte cap and only retains
    /// decoded preview bitmaps.
    /// </summary>
    private static readonly object MemoryCacheSync = new();
    /// <summary>
    /// Keyed by the full resolved thumbnail path, so the same file reached through different stored
    /// spellings of its name shares one entry.
    /// </summary>
    private static readonly Dictionary<string, MemoryEntry> MemoryCache = new(StringComparer.OrdinalIgnoreCase);
    private const int MaximumMemoryCacheEntries = 160;
    /// <summary>
    /// Either cap triggers eviction. At 520x220 (457,600 bytes each), 64 MiB holds about 146
    /// bitmaps, fewer than the 160-entry cap.
    /// </summary>
    private const long MaximumMemoryCacheBytes = 64L * 1024L * 1024L;
    private static long _memoryCacheBytes;
    private static long _memoryCacheSequence;

    private sealed class MemoryEntry
    {
        public required Bitmap Bitmap { get; init; }
        public required long EstimatedBytes { get; init; }
        public long LastAccessSequence { get; set; }
        /// <summary>
        /// Records when the file's existence was last confirmed, which drives the ten-second
        /// revalidation.
        /// </summary>
        public DateTime LastDiskValidationUtc { get; set; }
    }

    public enum ThumbnailKind
    {
        Specimen,
        GoogleMap,
        Formation,
        Drawing,
        Macrostrat
    }

    /// <summary>Generates a collision-resistant filename with a safe extension.</summary>
    public static string CreateFileName(ThumbnailKind kind)
        => $"{KindToken(kind)}_{Guid.NewGuid():N}.jpg";

    /// <summary>
    /// Normalizes a database value to a plain file name. Absolute paths are
    /// stripped to the terminal file name so older messy values do not redirect
    /// reads outside the selected thumbnail directory.
    /// </summary>
    public static string? NormalizeStoredFileName(string? storedFileName)
    {
        if (string.IsNullOrWhiteSpace(storedFileName))
        {
            return null;
        }

        try
        {
            // Surrounding quotes and any directory part are removed, so "\"C:\old\x.jpg\"" becomes
            // "x.jpg". A value ending in a separator yields an empty name and therefore null.
            var fileName = Path.GetFileName(storedFileName.Trim().Trim('"'));
            return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Combines the active thumbnail directory with a stored file name.</summary>
    public static string? ResolvePath(ThumbnailKind kind, string? storedFileName)
    {
        var fileName = NormalizeStoredFileName(storedFileName);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        try
        {
            return Path.Combine(ResolveFolder(kind), fileName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Loads a thumbnail as a UI-owned clone.</summary>
    public static Bitmap? TryLoad(
        ThumbnailKind kind,
        string? storedFileName,
        Size targetSize,
        string? sourcePath = null,
        bool requireCurrentSource = false)
    {
        var path = ResolvePath(kind, storedFileName);
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (requireCurrentSource && !IsCurrentForSource(path, sourcePath))
        {
            return null;
        }

        Bitmap? cachedClone = null;
        DateTime now = DateTime.UtcNow;
        DateTime lastDiskValidationUtc = DateTime.MinValue;

        lock (MemoryCacheSync)
        {
            if (MemoryCache.TryGetValue(path, out var entry))
            {
                entry.LastAccessSequence = ++_memoryCacheSequence;
                lastDiskValidationUtc = entry.LastDiskValidationUtc;
                // Cloned under the lock so a concurrent eviction cannot dispose the cached bitmap
                // mid-copy.
                cachedClone = new Bitmap(entry.Bitmap);
            }
        }

        if (cachedClone is not null)
        {
            // Most cache hits avoid the File.Exists call. Revalidate once per
            // ten seconds in case an external tool deleted the stable thumbnail.
            if ((now - lastDiskValidationUtc) < MemoryCacheDiskValidationInterval)
            {
                return cachedClone;
            }

            if (File.Exists(path))
            {
                lock (MemoryCacheSync)
                {
                    // The entry is looked up again because it may have been evicted or replaced
                    // between the two locks; it is stamped only if still present.
                    if (MemoryCache.TryGetValue(path, out var entry))
                    {
                        entry.LastDiskValidationUtc = now;
                    }
                }

                return cachedClone;
            }

            // The thumbnail vanished from disk, so the clone is discarded and the stale entry
            // dropped. Callers see the same null as for a missing file.
            cachedClone.Dispose();
            EvictFromMemoryCache(path);
            return null;
        }

        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Reading all bytes first releases the file handle before decoding, so a later TrySave
            // can replace the file. Copying into a new Bitmap lets the stream be disposed.
            using var stream = new MemoryStream(File.ReadAllBytes(path), writable: false);
            using var image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            var decoded = new Bitmap(image);
            // The cache takes ownership of decoded and disposes it on eviction; the caller
            // receives a separate clone.
            CachePreview(path, decoded);
            return new Bitmap(decoded);
        }
        catch
        {
            // A corrupt or unreadable file also clears any entry cached for that path.
            EvictFromMemoryCache(path);
            return null;
        }
    }

    /// <summary>
    /// Decodes a stable thumbnail into the centralized in-memory cache without
    /// cloning it back to the caller. Used by the background preload coordinator.
    /// </summary>
    public static bool WarmMemoryCache(ThumbnailKind kind, string? storedFileName)
    {
        var path = ResolvePath(kind, storedFileName);
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        lock (MemoryCacheSync)
        {
            // Already cached: only the LRU position is refreshed, with no disk check.
            if (MemoryCache.TryGetValue(path, out var existing))
            {
                existing.LastAccessSequence = ++_memoryCacheSequence;
                return true;
            }
        }

        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(path), writable: false);
            using var image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            CachePreview(path, new Bitmap(image));
            return true;
        }
        catch
        {
            EvictFromMemoryCache(path);
            return false;
        }
    }

    /// <summary>
    /// Saves or replaces a stable JPEG thumbnail for a previously given file
    /// name. Existing, legacy absolute, and extensionless names are preserved
    /// where possible so stored portable specimen columns continue to work.
    /// Returns false on failure and never deletes an existing thumbnail.
    /// </summary>
    public static bool TrySave(
        ThumbnailKind kind,
        Image source,
        string? existingStoredFileName,
        Size targetSize,
        out string storedFileName,
        long sourceFileLength = 0L)
    {
        ArgumentNullException.ThrowIfNull(source);

        var existing = NormalizeStoredFileName(existingStoredFileName);
        var fileName = ResolveStableFileName(existing, kind);
        var folder = ResolveFolder(kind);
        var finalPath = Path.Combine(folder, fileName);
        string? temporaryPath = null;

        try
        {
            Directory.CreateDirectory(folder);

            if (!ThumbnailImagePolicy.TryCreateCompactJpeg(
                    source,
                    ThumbnailImagePolicy.NormalizeTargetSize(targetSize, DefaultTargetSize),
                    sourceFileLength,
                    out var compactJpegBytes,
                    out _))
            {
                // On failure the out value is the existing name or empty, never the newly
                // generated name.
                storedFileName = existing ?? string.Empty;
                return false;
            }

            // The JPEG is written in full under a temporary name in the same folder before it
            // takes the final name, so the final path never holds a partly written file.
            temporaryPath = finalPath + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temporaryPath, compactJpegBytes);
            File.Move(temporaryPath, finalPath, overwrite: true);
            // Cleared so the finally block does not try to delete a file that has already been
            // moved.
            temporaryPath = null;
            // Refreshes the cache from the bytes just written, replacing any stale decoded bitmap
            // without rereading the disk.
            CachePreview(finalPath, compactJpegBytes);

            // Delete a prior canonical thumbnail only after the new file exists.
            if (!string.IsNullOrWhiteSpace(existing)
                && !string.Equals(existing, fileName, StringComparison.OrdinalIgnoreCase))
            {
                // Names differ only when the stored name was rewritten, for example "x.png" saved
                // as "x.jpg". The old file is removed once the new one exists.
                Delete(kind, existing);
            }

            storedFileName = fileName;
            return true;
        }
        catch
        {
            storedFileName = existing ?? string.Empty;
            return false;
        }
        finally
        {
            // Only reached with a path when writing or moving failed, so the orphaned temporary
            // file is removed.
            if (!string.IsNullOrWhiteSpace(temporaryPath))
            {
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                    // Best effort only.
                }
            }
        }
    }

    /// <summary>
    /// Refreshes the single linked thumbnail from its currently linked source file.
    /// Intended for explicit user intent (import, thumbnail view, or relink), not paint.
    /// </summary>
    public static bool TrySaveFromFile(
        ThumbnailKind kind,
        string? sourcePath,
        string? existingStoredFileName,
        Size targetSize,
        out string storedFileName)
    {
        // Preset so every early false return reports the current normalized name.
        storedFileName = NormalizeStoredFileName(existingStoredFileName) ?? string.Empty;
        var resolved = PortableFilePathService.Resolve(
            sourcePath,
            null,
            CollectionDataPathProvider.ImagesFolder,
            CollectionDataPathProvider.DataFolder);
        if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
        {
            return false;
        }

        try
        {
            using var stream = new FileStream(
                resolved,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            long sourceFileLength = 0L;
            try
            {
                sourceFileLength = new FileInfo(resolved).Length;
            }
            catch
            {
                // Metadata is only an optimization.
            }

            // The image is used while its stream is still open, as Image.FromStream requires.
            return TrySave(kind, image, existingStoredFileName, targetSize, out storedFileName, sourceFileLength);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes an owned thumbnail. Does not touch the source image file.
    /// </summary>
    public static void Delete(ThumbnailKind kind, string? storedFileName)
    {
        var path = ResolvePath(kind, storedFileName);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Evicted before deleting so memory never serves a removed thumbnail, even if the delete
        // fails.
        EvictFromMemoryCache(path);

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // A stale thumbnail is cosmetic and should not block database updates.
        }
    }

    /// <summary>Clears all decoded thumbnails held by the centralized preload cache.</summary>
    public static void ClearMemoryCache()
    {
        lock (MemoryCacheSync)
        {
            foreach (var entry in MemoryCache.Values)
            {
                entry.Bitmap.Dispose();
            }

            MemoryCache.Clear();
            _memoryCacheBytes = 0L;
        }
    }

    /// <summary>Removes one decoded thumbnail after its stable file has been explicitly replaced.</summary>
    public static void InvalidateMemory(ThumbnailKind kind, string? storedFileName)
    {
        var path = ResolvePath(kind, storedFileName);
        if (!string.IsNullOrWhiteSpace(path))
        {
            EvictFromMemoryCache(path);
        }
    }

    private static void CachePreview(string path, byte[] jpegBytes)
    {
        try
        {
            using var stream = new MemoryStream(jpegBytes, writable: false);
            using var image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            CachePreview(path, new Bitmap(image));
        }
        catch
        {
            EvictFromMemoryCache(path);
        }
    }

    private static void CachePreview(string path, Bitmap decoded)
    {
        // Estimate byte pressure from the retained uncompressed bitmap. Thumbnail
        // maximums are small, so this gives a predictable memory ceiling.
        long estimatedBytes = Math.Max(1, decoded.Width) * (long)Math.Max(1, decoded.Height) * 4L;

        lock (MemoryCacheSync)
        {
            if (MemoryCache.TryGetValue(path, out var previous))
            {
                _memoryCacheBytes -= previous.EstimatedBytes;
                // Replacing a path disposes only the cached bitmap; clones already returned remain
                // valid.
                previous.Bitmap.Dispose();
                MemoryCache.Remove(path);
            }

            MemoryCache[path] = new MemoryEntry
            {
                Bitmap = decoded,
                EstimatedBytes = estimatedBytes,
                LastAccessSequence = ++_memoryCacheSequence,
                LastDiskValidationUtc = DateTime.UtcNow
            };
            _memoryCacheBytes += estimatedBytes;
            EvictUntilWithinBudget();
        }
    }

    private static readonly TimeSpan MemoryCacheDiskValidationInterval = TimeSpan.FromSeconds(10);

    private static void EvictFromMemoryCache(string path)
    {
        lock (MemoryCacheSync)
        {
            if (!MemoryCache.Remove(path, out var entry))
            {
                return;
            }

            _memoryCacheBytes -= entry.EstimatedBytes;
            entry.Bitmap.Dispose();
        }
    }

    private static void EvictUntilWithinBudget()
    {
        // At least one entry always remains, even if it alone exceeds the byte cap.
        while ((MemoryCache.Count > MaximumMemoryCacheEntries || _memoryCacheBytes > MaximumMemoryCacheBytes)
               && MemoryCache.Count > 1)
        {
            var oldest = MemoryCache.OrderBy(k => k.Value.LastAccessSequence).Select(k => k.Key).FirstOrDefault();
            if (oldest is null || !MemoryCache.Remove(oldest, out var entry))
            {
                break;
            }

            _memoryCacheBytes -= entry.EstimatedBytes;
            entry.Bitmap.Dispose();
        }
    }

    private static long GetFileLength(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return 0L;
        }

        var resolved = PortableFilePathService.Resolve(
            path,
            null,
            CollectionDataPathProvider.ImagesFolder,
            CollectionDataPathProvider.DataFolder);
        if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
        {
            return 0L;
        }

        try
        {
            return new FileInfo(resolved).Length;
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Leaves an existing canonical cache file in place when its linked source file has
    /// not been modified since the cache was written. Missing or unreadable sources
    /// are treated as current so offline installations and relocated portable files
    /// do not create an avoidable regeneration storm.
    /// </summary>
    public static bool IsCurrentForSource(string? thumbnailPath, string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return true;
        }

        var resolved = PortableFilePathService.Resolve(
            sourcePath,
            null,
            CollectionDataPathProvider.ImagesFolder,
            CollectionDataPathProvider.DataFolder);
        if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
        {
            return true;
        }

        try
        {
            // Equal timestamps count as current; only a strictly newer source means regeneration.
            // A null thumbnail path throws and is treated as current.
            return File.GetLastWriteTimeUtc(resolved) <= File.GetLastWriteTimeUtc(thumbnailPath);
        }
        catch
        {
            return true;
        }
    }

    private static string ResolveStableFileName(string? existing, ThumbnailKind kind)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return CreateFileName(kind);
        }

        // The existing stem is reused with a .jpg extension, so "Spec 1.png" becomes "Spec 1.jpg"
        // and "abc" becomes "abc.jpg".
        var stem = Path.GetFileNameWithoutExtension(existing);
        if (string.IsNullOrWhiteSpace(stem))
        {
            return CreateFileName(kind);
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            stem = stem.Replace(invalid, '_');
        }

        // A stem made only of dots or spaces falls back to a generated name.
        stem = stem.Trim('.', ' ');
        return stem.Length == 0 ? CreateFileName(kind) : stem + ".jpg";
    }

    private static string ResolveFolder(ThumbnailKind kind)
    {
        var active = kind switch
        {
            ThumbnailKind.Specimen => CollectionDataPathProvider.SpecimenThumbnailsFolder,
            ThumbnailKind.GoogleMap => CollectionDataPathProvider.GoogleMapThumbnailsFolder,
            ThumbnailKind.Formation => CollectionDataPathProvider.FormationDrawingThumbnailsFolder,
            ThumbnailKind.Drawing => CollectionDataPathProvider.DrawingThumbnailsFolder,
            ThumbnailKind.Macrostrat => CollectionDataPathProvider.MacrostratThumbnailsFolder,
            _ => CollectionDataPathProvider.ThumbnailsFolder
        };

        if (!string.IsNullOrWhiteSpace(active))
        {
            return Path.GetFullPath(active);
        }

        // Used only when the provider supplies no folder for this kind.
        return Path.Combine(
            CalteMexStoragePaths.SharedThumbnailCacheRoot,
            KindToFolderName(kind));
    }

    private static string KindToFolderName(ThumbnailKind kind)
        => kind switch
        {
            ThumbnailKind.Specimen => "Specimens",
            ThumbnailKind.GoogleMap => "GoogleMap",
            ThumbnailKind.Formation => "FormationDrawings",
            ThumbnailKind.Drawing => "Drawings",
            ThumbnailKind.Macrostrat => "Macrostrat",
            _ => "Thumbnails"
        };

    private static string KindToken(ThumbnailKind kind)
        => kind switch
        {
            ThumbnailKind.Specimen => "specimen",
            ThumbnailKind.GoogleMap => "googlemap",
            ThumbnailKind.Formation => "formation",
            ThumbnailKind.Drawing => "drawing",
            ThumbnailKind.Macrostrat => "macrostrat",
            _ => "thumbnail"
        };
}
