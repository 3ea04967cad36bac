/*
 * Builds raster thumbnails for stored images and caches them on disk, keyed by category and by the
 * resolved source path. GetThumbnail probes a fixed, ordered list of cache locations and checks
 * the first hit against the source's write time. It rebuilds from the source through
 * LoadRasterBitmap when nothing is cached, when the cache is stale or when it can't be read.
 * SaveThumbnail writes a compact JPEG to a temporary file, moves it over the primary path, then
 * deletes the PNG at that same location. Every cache path comes from one builder that joins a root
 * folder, a sanitized file stem and a hash of a source key. Apart from the default size, no state
 * is kept in memory; the callers coordinate only through files on disk.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CalteMex.Collections;
using CalteMex.Storage;
using CalteMex.UI;

namespace App.Dialogs;

internal static class ThumbnailCache
{
    /// <summary>
    /// Serves as the fallback for size normalization and as the size cache files are generated at,
    /// except for trophy cards, which store their own requested size.
    /// </summary>
    private static readonly Size DefaultThumbnailTarget = new(520, 220);

    /// <summary>
    /// The caller owns the returned bitmap, and this method does not dispose source. The target
    /// size is normalized first, with DefaultThumbnailTarget as the fallback, so an unusable size
    /// is replaced before the image is fitted.
    /// </summary>
    public static Bitmap CreateThumbnail(Image source, Size target)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Coloring Book thumbnails include white line art. The explicit white background keeps
        // transparent PNG exports readable inside the light gallery thumbnail card.
        return ThumbnailImagePolicy.CreateContainedThumbnail(
            source,
            NormalizeTargetSize(target),
            Color.White,
            true);
    }

    /// <summary>
    /// Fixed-size thumbnail generation using the default target size.
    /// See <see cref="CreateThumbnail(Image, Size)"/> for a custom size.
    /// </summary>
    public static Bitmap CreateDefaultThumbnail(Image source)
    {
        return CreateThumbnail(source, DefaultThumbnailTarget);
    }

    /// <summary>
    /// Cache raster thumbnails as compact JPEGs, never as dimension-preserving PNGs.
    /// </summary>
    public static bool SaveThumbnail(
        Image source,
        string sourcePath,
        string category,
        Size target,
        out string thumbnailPath)
    {
        // The file always goes to the primary location: portable key, default root and a .jpg
        // suffix. This is null when the source path is blank or can't be resolved, and then
        // nothing is written.
        thumbnailPath = GetRasterThumbnailCachePath(sourcePath, category, png: false);
        if (thumbnailPath == null)
        {
            return false;
        }

        string tempPath = null;
        try
        {
            var directory = Path.GetDirectoryName(thumbnailPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return false;
            }

            Directory.CreateDirectory(directory);
            // Passed to the JPEG policy together with the normalized size. It is 0 when the source
            // file can't be found or read.
            var sourceLength = GetSourceFileLength(sourcePath);
            // Despite its name, this holds the normalized target size, not the dimensions of the
            // source image.
            var sourceSize = NormalizeTargetSize(target);
            if (!ThumbnailImagePolicy.TryCreateCompactJpeg(source, sourceSize, sourceLength, out byte[] jpegBytes, out _))
            {
                // When no compact JPEG can be produced, the non-stable cached variants for this
                // source are deleted so that an older thumbnail is not served later.
                InvalidateRasterThumbnail(sourcePath, category);
                return false;
            }

            // Writing under a unique temporary name and then moving it over the target means a
            // reader only ever sees a complete file. The random suffix keeps concurrent saves from
            // sharing one temp file.
            tempPath = thumbnailPath + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(tempPath, jpegBytes);
            File.Move(tempPath, thumbnailPath, overwrite: true);
            // Clearing tempPath after a successful move tells the finally block there is nothing
            // left to delete.
            tempPath = null;
            // Drops the PNG that sits at the same primary location, so that only the compact JPEG
            // remains there.
            DeleteLegacyRasterThumbnail(sourcePath, category);
            return true;
        }
        catch
        {
            // Any I/O or encoding failure reports false. A half-written temp file is removed by
            // the finally block.
            return false;
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(tempPath))
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // Best-effort only.
                }
            }
        }
    }

    public static Bitmap GetThumbnail(string path, string category, Size targetSize, bool usedForTrophyCard = false)
    {
        targetSize = NormalizeTargetSize(targetSize);
        // Cache files are stored at the default size, so they can be reused at any display size. A
        // trophy card instead stores exactly the size it asks for.
        var decodeTargetSize = usedForTrophyCard ? targetSize : DefaultThumbnailTarget;
        var primaryPath = GetRasterThumbnailCachePath(path, category, png: false);
        var primaryPngPath = GetRasterThumbnailCachePath(path, category, png: true);
        var absoluteKeyPath = GetAbsoluteKeyThumbnailCachePath(path, category, png: false);
        var absoluteKeyPngPath = GetAbsoluteKeyThumbnailCachePath(path, category, png: true);
        var legacyFolderPath = GetLegacyFolderThumbnailCachePath(path, category, png: false);
        var legacyFolderPngPath = GetLegacyFolderThumbnailCachePath(path, category, png: true);
        var legacyAbsoluteKeyPath = GetLegacyFolderAbsoluteKeyThumbnailCachePath(path, category, png: false);
        var legacyAbsoluteKeyPngPath = GetLegacyFolderAbsoluteKeyThumbnailCachePath(path, category, png: true);
        var stablePath = GetStableThumbnailCachePath(path, category, png: false);
        var stablePngPath = GetStableThumbnailCachePath(path, category, png: true);
        // The first existing file wins, in this order: primary JPEG and PNG, absolute-key, legacy
        // folder, legacy absolute-key, then the stable local cache. Variants that resolve to the
        // primary path come back null and are skipped.
        var cachedPath = FirstExistingFile(
            primaryPath,
            primaryPngPath,
            absoluteKeyPath,
            absoluteKeyPngPath,
            legacyFolderPath,
            legacyFolderPngPath,
            legacyAbsoluteKeyPath,
            legacyAbsoluteKeyPngPath,
            stablePath,
            stablePngPath);
        if (cachedPath == null)
        {
            // With no cache file, the source is decoded and a fresh thumbnail is saved as a side
            // effect.
            return LoadRasterBitmap(path, category, targetSize, decodeTargetSize);
        }

        try
        {
            // A source written after the cache file makes the cache stale. Equal timestamps count
            // as fresh.
            if (!CacheIsNotOlderThanSource(path, cachedPath))
            {
                InvalidateRasterThumbnail(path, category);
                return LoadRasterBitmap(path, category, targetSize, decodeTargetSize);
            }

            // The bytes are read fully into memory so the cache file is not held open, while the
            // MemoryStream stays alive as long as the decoded Image needs it.
            var cachedBytes = File.ReadAllBytes(cachedPath);
            using var stream = new MemoryStream(cachedBytes);
            using var cached = Image.FromStream(stream);
            using var generatedThumbnail = CreateThumbnail(cached, targetSize);

            var sourceLength = GetSourceFileLength(path);
            // The hit is re-saved in three cases: it is not the primary file, it is a trophy-card
            // image larger than the target, or it is not smaller than the source. Example: a
            // 300,000-byte source with a 320,000-byte cache file sets notSmallerThanSource. A
            // source length of 0 (unknown) never triggers the size rule.
            var notPrimaryCache = primaryPath == null || !string.Equals(cachedPath, primaryPath, StringComparison.OrdinalIgnoreCase);
            var oversized = usedForTrophyCard && (cached.Width > targetSize.Width || cached.Height > targetSize.Height);
            var notSmallerThanSource = sourceLength > 0 && !(cachedBytes.Length < sourceLength);
            if (notPrimaryCache || oversized || notSmallerThanSource)
            {
                // After a successful re-save, the thumbnail is decoded from the new compact file.
                // LoadThumbnail returns null if that file can't be read.
                if (SaveThumbnail(cached, path, category, decodeTargetSize, out var compactPath) &&
                    !string.IsNullOrWhiteSpace(compactPath) &&
                    File.Exists(compactPath))
                {
                    return LoadThumbnail(compactPath, targetSize);
                }

                // If re-saving failed while the cache file was bloated, the primary file is
                // removed so it is not picked up again. The thumbnail already built from it is
                // still returned below.
                if (notSmallerThanSource && primaryPath != null)
                {
                    try
                    {
                        if (File.Exists(primaryPath))
                        {
                            File.Delete(primaryPath);
                        }
                    }
                    catch
                    {
                        // Best-effort only.
                    }
                }
            }

            // A copy is returned because generatedThumbnail is disposed when this scope ends.
            return new Bitmap(generatedThumbnail);
        }
        catch
        {
            // A stale/corrupt cache should never block opening the page. Rebuild from source.
            InvalidateRasterThumbnail(path, category);
            return LoadRasterBitmap(path, category, targetSize, decodeTargetSize);
        }
    }

    public static Bitmap GetThumbnail(string path, string category)
    {
        // Uses the default size and the non-trophy decode path.
        return GetThumbnail(path, category, DefaultThumbnailTarget, false);
    }

    public static void RemoveThumbnails(string sourcePath, string category)
    {
        // Deletes the eight non-stable variants. The stable local cache file is not touched.
        InvalidateRasterThumbnail(sourcePath, category);
    }

    /// <summary>
    /// Returns null on any read or decode failure instead of throwing. Reading all bytes first
    /// keeps the file from staying locked.
    /// </summary>
    private static Bitmap LoadThumbnail(string path, Size targetSize)
    {
        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var image = Image.FromStream(stream);
            return CreateThumbnail(image, targetSize);
        }
        catch
        {
            return null;
        }
    }

    private static bool CacheIsNotOlderThanSource(string sourcePath, string cachePath)
    {
        // A missing source, or timestamps that can't be read, both count as fresh, so in those
        // cases the existing cache is kept.
        var source = GetStoredFilePath(sourcePath);
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            return true;
        }

        try
        {
            return File.GetLastWriteTimeUtc(source) <= File.GetLastWriteTimeUtc(cachePath);
        }
        catch
        {
            return true;
        }
    }

    private static long GetSourceFileLength(string sourcePath)
    {
        // A result of 0 means the length is unknown, and callers then skip any size comparison.
        var source = GetStoredFilePath(sourcePath);
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            return 0;
        }

        try
        {
            return new FileInfo(source).Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// targetSize is the size returned to the caller. generatedSize is the size written to the
    /// cache.
    /// </summary>
    private static Bitmap LoadRasterBitmap(string path, string category, Size targetSize, Size generatedSize)
    {
        var source = GetStoredFilePath(path);
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            return null;
        }

        try
        {
            // Stream directly from file.
            using (var fileStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var image = Image.FromStream(fileStream, useEmbeddedColorManagement: false, validateImageData: false))
            {
                var thumb = CreateThumbnail(image, targetSize);
                // The thumbnail decoded back from the saved JPEG is preferred, so the first
                // display matches later cache hits. The directly built thumb is then disposed.
                if (SaveThumbnail(image, source, category, generatedSize, out var thumbnailPath) &&
                    !string.IsNullOrWhiteSpace(thumbnailPath) &&
                    File.Exists(thumbnailPath))
                {
                    var cachedThumb = LoadThumbnail(thumbnailPath, targetSize);
                    if (cachedThumb != null)
                    {
                        thumb.Dispose();
                        return cachedThumb;
                    }
                }

                return thumb;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for a blank path. Otherwise the path is resolved through the portable path
    /// service, looking in the images folder first and then the data folder.
    /// </summary>
    private static string GetStoredFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        return PortableFilePathService.Resolve(
            path,
            documentPath: null,
            preferredFolders: new[]
            {
                CollectionDataPathProvider.ImagesFolder,
                CollectionDataPathProvider.DataFolder
            });
    }

    private static Size NormalizeTargetSize(Size target)
    {
        return ThumbnailImagePolicy.NormalizeTargetSize(target, DefaultThumbnailTarget);
    }

    /// <summary>
    /// Null candidates are skipped: those that are unresolvable or that coincide with the primary
    /// path. Each deletion is attempted on its own, so one failure doesn't stop the rest.
    /// </summary>
    private static void InvalidateRasterThumbnail(string sourcePath, string category)
    {
        foreach (var path in new[]
        {
            GetRasterThumbnailCachePath(sourcePath, category, png: false),
            GetRasterThumbnailCachePath(sourcePath, category, png: true),
            GetAbsoluteKeyThumbnailCachePath(sourcePath, category, png: false),
            GetAbsoluteKeyThumbnailCachePath(sourcePath, category, png: true),
            GetLegacyFolderThumbnailCachePath(sourcePath, category, png: false),
            GetLegacyFolderThumbnailCachePath(sourcePath, category, png: true),
            GetLegacyFolderAbsoluteKeyThumbnailCachePath(sourcePath, category, png: false),
            GetLegacyFolderAbsoluteKeyThumbnailCachePath(sourcePath, category, png: true)
        })
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Ignore delete failures; GetThumbnail already tolerates cache misses.
            }
        }
    }

    private static void DeleteLegacyRasterThumbnail(string sourcePath, string category)
    {
        // Only the PNG at the primary location is removed here. The other legacy variants are left
        // for GetThumbnail to migrate or for invalidation to clear.
        var path = GetRasterThumbnailCachePath(sourcePath, category, png: true);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort only: the compact thumbnail is already available.
        }
    }

    /// <summary>
    /// The primary location uses the portable source key under the category's default root.
    /// </summary>
    private static string GetRasterThumbnailCachePath(string sourcePath, string category, bool png)
    {
        return GetRasterThumbnailCachePath(sourcePath, category, png, portableKey: true, legacyFolder: false, stableCache: false);
    }

    private static string GetAbsoluteKeyThumbnailCachePath(string sourcePath, string category, bool png)
    {
        // Returns null when this variant equals the primary path. The same file is then neither
        // probed twice nor treated as a non-primary hit that needs migrating.
        var path = GetRasterThumbnailCachePath(sourcePath, category, png, portableKey: false, legacyFolder: false, stableCache: false);
        var primaryPath = GetRasterThumbnailCachePath(sourcePath, category, png);
        if (!string.Equals(path, primaryPath, StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        return null;
    }

    private static string GetLegacyFolderThumbnailCachePath(string sourcePath, string category, bool png)
    {
        // Same rule as the absolute-key variant, but rooted under the general thumbnails folder.
        var path = GetRasterThumbnailCachePath(sourcePath, category, png, portableKey: true, legacyFolder: true, stableCache: false);
        var primaryPath = GetRasterThumbnailCachePath(sourcePath, category, png);
        if (!string.Equals(path, primaryPath, StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        return null;
    }

    private static string GetLegacyFolderAbsoluteKeyThumbnailCachePath(string sourcePath, string category, bool png)
    {
        var path = GetRasterThumbnailCachePath(sourcePath, category, png, portableKey: false, legacyFolder: true, stableCache: false);
        var primaryPath = GetRasterThumbnailCachePath(sourcePath, category, png);
        if (!string.Equals(path, primaryPath, StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        return null;
    }

    /// <summary>
    /// Unlike the other variants, this path is not compared with the primary one, and invalidation
    /// does not delete it.
    /// </summary>
    private static string GetStableThumbnailCachePath(string sourcePath, string category, bool png)
    {
        return GetRasterThumbnailCachePath(sourcePath, category, png, portableKey: false, legacyFolder: false, stableCache: true);
    }

    /// <summary>
    /// Root choice goes stable cache first, then legacy folder, then the default root. The file
    /// name is a 72-character-max stem, "_", the first 20 hex characters of a SHA-256 of the source
    /// key, then the suffix. Example: "Quartz.png" in the "SpecimenImages" category becomes
    /// "Quartz_&lt;20 hex&gt;.thumbnail.jpg" under the specimen thumbnails folder.
    /// </summary>
    private static string GetRasterThumbnailCachePath(
        string sourcePath,
        string category,
        bool png,
        bool portableKey,
        bool legacyFolder,
        bool stableCache)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return null;
        }

        try
        {
            var source = GetStoredFilePath(sourcePath);
            if (string.IsNullOrWhiteSpace(source))
            {
                return null;
            }

            // Making the path absolute lets relative and absolute references to the same file
            // produce the same absolute key.
            source = Path.GetFullPath(source);
            string cacheRoot;
            if (stableCache)
            {
                cacheRoot = Path.Combine(CalteMexStoragePaths.LocalCacheRoot, "Thumbnails", SanitizeCategory(category));
            }
            else if (legacyFolder)
            {
                if (string.IsNullOrWhiteSpace(CollectionDataPathProvider.ThumbnailsFolder))
                {
                    return null;
                }

                cacheRoot = Path.Combine(CollectionDataPathProvider.ThumbnailsFolder, SanitizeCategory(category));
            }
            else
            {
                cacheRoot = GetDefaultThumbnailCacheRoot(category);
            }

            var baseName = SanitizeFileStem(Path.GetFileNameWithoutExtension(source), 72);
            // The absolute key is upper-cased, so paths that differ only in letter case hash
            // alike.
            var sourceKey = portableKey ? GetPortableVariantSourceKey(sourcePath, source) : source.ToUpperInvariant();
            // The 64-character hex digest is cut to 20 characters (80 bits), which keeps file
            // names short.
            var sourceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceKey))).Substring(0, 20);
            var suffix = png ? ".thumbnail.png" : ".thumbnail.jpg";
            return Path.Combine(cacheRoot, baseName + "_" + sourceHash + suffix);
        }
        catch
        {
            // Any failure yields null, which every caller treats as "no such cache file".
            return null;
        }
    }

    /// <summary>
    /// The key uses the path relative to the data folder if possible, otherwise the portable stored
    /// form, otherwise the raw reference. The prefixes keep the three kinds apart. Example: a data
    /// folder D:\Col with source D:\Col\Images\a.png gives "COLLECTION:IMAGES\A.PNG".
    /// </summary>
    private static string GetPortableVariantSourceKey(string rawPath, string resolvedSourcePath)
    {
        try
        {
            var dataFolder = CollectionDataPathProvider.DataFolder;
            if (!string.IsNullOrWhiteSpace(dataFolder) &&
                CollectionDataPathProvider.IsWithinFolder(resolvedSourcePath, dataFolder))
            {
                var relative = Path.GetRelativePath(dataFolder, resolvedSourcePath);
                return "COLLECTION:" + NormalizeVariantSourceText(relative);
            }

            var portable = PortableFilePathService.NormalizeForStorage(resolvedSourcePath, documentPath: null);
            if (!string.IsNullOrWhiteSpace(portable))
            {
                return "PORTABLE:" + NormalizeVariantSourceText(portable);
            }
        }
        catch
        {
            // If portable normalization fails, fall back to the raw path reference below.
        }

        return "REFERENCE:" + NormalizeVariantSourceText(rawPath);
    }

    private static string NormalizeVariantSourceText(string value)
    {
        // Whitespace is trimmed before quotes, then separators are unified and the text is
        // upper-cased. On Windows, ' "images/a.png" ' becomes "IMAGES\A.PNG".
        return (value ?? string.Empty)
            .Trim()
            .Trim('"')
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .ToUpperInvariant();
    }

    /// <summary>
    /// Three known categories map to dedicated folders, and any other category gets a subfolder of
    /// the thumbnails folder. A blank result falls back to the shared cache root.
    /// </summary>
    private static string GetDefaultThumbnailCacheRoot(string category)
    {
        string root;

        switch (category)
        {
            case "SpecimenImages":
                root = CollectionDataPathProvider.SpecimenThumbnailsFolder;
                break;
            case "FormationDrawings":
                root = CollectionDataPathProvider.FormationDrawingThumbnailsFolder;
                break;
            case "DrawingColoring":
                root = CollectionDataPathProvider.DrawingThumbnailsFolder;
                break;
            default:
                root = CollectionDataPathProvider.ThumbnailsFolder is null
                    ? null
                    : Path.Combine(CollectionDataPathProvider.ThumbnailsFolder, SanitizeCategory(category));
                break;
        }

        if (!string.IsNullOrWhiteSpace(root))
        {
            return root;
        }

        return Path.Combine(CalteMexStoragePaths.SharedThumbnailCacheRoot, SanitizeCategory(category));
    }

    /// <summary>
    /// Blank candidates are skipped. The order of the arguments sets the priority.
    /// </summary>
    private static string FirstExistingFile(params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static string SanitizeCategory(string value)
    {
        // Category folder names are capped at 48 characters.
        return SanitizeFileStem(value, 48);
    }

    /// <summary>
    /// Invalid file-name characters become '_', leading and trailing dots and spaces are removed,
    /// an empty result becomes "image", and the rest is truncated to maxLength. On Windows, " .a:b.
    /// " becomes "a_b".
    /// </summary>
    private static string SanitizeFileStem(string value, int maxLength)
    {
        var safe = string.IsNullOrWhiteSpace(value) ? "image" : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '_');
        }

        safe = safe.Trim('.', ' ');
        if (safe.Length == 0)
        {
            safe = "image";
        }

        return safe.Length <= maxLength ? safe : safe.Substring(0, maxLength);
    }

}
