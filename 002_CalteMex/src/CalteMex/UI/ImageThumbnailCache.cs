/*
 * Decodes image files into size-bounded preview bitmaps and keeps them in one process-wide cache,
 * keyed by full path, last-write ticks, file length and target size, so an edited file no longer
 * matches its old entry. GetPreviewClone resolves the path and checks the cache under Sync. On a
 * miss it decodes outside the lock, then inserts the result, drops other generations of the same
 * path, and evicts least-recently-used entries until the estimated bytes fit the budget. Every
 * non-null result is a new Bitmap copied from the cached one, and cached bitmaps are disposed when
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using CalteMex.Collections;

namespace CalteMex.UI;

/// <summary>Bounded LRU cache for decoded previews.</summary>
/// <remarks>
/// This cache is used for transient UI images only. A stable linked thumbnail
/// file is preferable for specimens and formations because it preserves the
/// small image without requiring the application to retain a decoded bitmap
/// in memory indefinitely. When a source image changes, its file-modification
/// timestamp changes with it, which prevents a new cache generation from
/// matching an earlier decoded preview.
/// </remarks>
public static class ImageThumbnailCache
{
    /// <summary>Approximately 96 MiB of decoded byte contents.</summary>
    private const long MaximumEstimatedBytes = 96L * 1024L * 1024L;

    /// <summary>
    /// Paths differing only in letter case share entries.
    /// </summary>
    private static readonly Dictionary<string, CacheEntry> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Sync = new();
    /// <summary>
    /// Running sum of EstimatedBytes for all entries, changed only while Sync is held.
    /// </summary>
    private static long _estimatedBytes;
    /// <summary>
    /// Stamped on an entry at insert and on each hit; the lowest stamp marks the least recently
    /// used entry.
    /// </summary>
    private static long _accessSequence;

    /// <summary>Returns a UI-owned clone of the cached preview.</summary>
    public static Bitmap? GetPreviewClone(string? filePath, Size targetSize)
    {
        var resolved = PortableFilePathService.Resolve(
            filePath,
            null,
            CollectionDataPathProvider.ImagesFolder,
            CollectionDataPathProvider.DataFolder);
        if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
        {
            return null;
        }

        var bounded = ThumbnailImagePolicy.NormalizeTargetSize(targetSize, new Size(520, 220));
        // For example, a normalized size of 2000x900 becomes 1600x900, and a zero dimension
        // becomes 1.
        var width = Math.Max(1, Math.Min(1600, bounded.Width));
        var height = Math.Max(1, Math.Min(1200, bounded.Height));

        string fullPath;
        long ticks;
        long length;
        try
        {
            fullPath = Path.GetFullPath(resolved);
            var info = new FileInfo(fullPath);
            ticks = info.LastWriteTimeUtc.Ticks;
            length = info.Length;
        }
        catch
        {
            return null;
        }

        // A change in write time or length produces a new key. The "|" after the path lets
        // Invalidate match every generation of one file by prefix.
        var key = $"{fullPath}|{ticks}|{length}|{width}x{height}";
        // The copy is made under the lock so that eviction on another thread cannot dispose the
        // bitmap while it is being copied.
        lock (Sync)
        {
            if (Cache.TryGetValue(key, out var cached))
            {
                cached.LastAccessSequence = ++_accessSequence;
                return new Bitmap(cached.Bitmap);
            }
        }

        // Decoding happens outside the lock so file I/O does not block other callers. Two threads
        // may therefore decode the same key, and the later insert replaces the earlier one.
        var decoded = CreatePreview(fullPath, width, height);
        if (decoded is null)
        {
            return null;
        }

        // Assumes 4 bytes per pixel, so a 520x220 preview counts as 457,600 bytes.
        var entry = new CacheEntry
        {
            Bitmap = decoded,
            EstimatedBytes = (long)decoded.Width * decoded.Height * 4L,
            LastAccessSequence = Interlocked.Increment(ref _accessSequence)
        };

        lock (Sync)
        {
            // Removes every other key for this path, including other sizes, so only the newest
            // entry stays cached.
            InvalidateUnsynchronized(fullPath, key);
            // Disposes an entry with this same key that another thread inserted meanwhile, and
            // subtracts its bytes before this entry is added.
            RemoveUnsynchronized(key);
            Cache[key] = entry;
            _estimatedBytes += entry.EstimatedBytes;
            EvictUntilWithinBudgetUnsynchronized();
            return new Bitmap(entry.Bitmap);
        }
    }

    /// <summary>Removes all cached generations for a source file.</summary>
    public static void Invalidate(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        string normalized;
        try
        {
            // The result must match the GetFullPath form used in keys, or no entries are removed.
            // If resolving throws, the raw string is used as the prefix.
            normalized = PortableFilePathService.Resolve(
                             filePath,
                             null,
                             CollectionDataPathProvider.ImagesFolder,
                             CollectionDataPathProvider.DataFolder)
                         ?? Path.GetFullPath(filePath);
        }
        catch
        {
            normalized = filePath;
        }

        lock (Sync)
        {
            // ToList takes a snapshot so that removing entries does not disturb the dictionary
            // enumeration.
            foreach (var key in Cache.Keys
                         .Where(k => k.StartsWith(normalized + "|", StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                RemoveUnsynchronized(key);
            }
        }
    }

    /// <summary>Clears every cached preview generation.</summary>
    public static void Clear()
    {
        lock (Sync)
        {
            foreach (var entry in Cache.Values)
            {
                // Clones already handed out are separate bitmaps and stay valid.
                entry.Bitmap.Dispose();
            }

            Cache.Clear();
            _estimatedBytes = 0L;
        }
    }

    private static Bitmap? CreatePreview(string fullPath, int width, int height)
    {
        try
        {
            using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            return ThumbnailImagePolicy.CreateContainedThumbnail(image, new Size(width, height), Color.White, true);
        }
        catch
        {
            // Any open or decode failure caches nothing and makes GetPreviewClone return null.
            return null;
        }
    }

    private sealed class CacheEntry
    {
        public required Bitmap Bitmap { get; init; }
        public required long EstimatedBytes { get; init; }
        public long LastAccessSequence { get; set; }
    }

    private static void InvalidateUnsynchronized(string fullPath, string keepKey)
    {
        foreach (var key in Cache.Keys
                     .Where(k => !string.Equals(k, keepKey, StringComparison.OrdinalIgnoreCase)
                                 && k.StartsWith(fullPath + "|", StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            RemoveUnsynchronized(key);
        }
    }

    private static void EvictUntilWithinBudgetUnsynchronized()
    {
        // Stops at one entry, so a single preview larger than 96 MiB is still kept.
        while (_estimatedBytes > MaximumEstimatedBytes && Cache.Count > 1)
        {
            // Each eviction scans all entries to find the lowest access stamp.
            var oldest = Cache
                .OrderBy(k => k.Value.LastAccessSequence)
                .Select(k => k.Key)
                .FirstOrDefault();
            if (oldest is null)
            {
                break;
            }

            RemoveUnsynchronized(oldest);
        }
    }

    private static void RemoveUnsynchronized(string key)
    {
        // A missing key is a no-op, so callers may remove keys that are already gone.
        if (!Cache.Remove(key, out var entry))
        {
            return;
        }

        _estimatedBytes -= entry.EstimatedBytes;
        entry.Bitmap.Dispose();
    }
}
