/*
 * Checks ZIP entry names and extraction targets for collection backups. NormalizeArchivePath turns
 * an entry name into a canonical relative form or throws InvalidDataException, and
 * GetSafeExtractionPath builds on it to return a full path that must stay under the destination
 * folder. The other helpers check an entry's Unix mode bits, its allowed top-level name, and
 * whether one path lies within another.
 */
using System.IO;
using System.IO.Compression;


namespace CalteMex.Collections.Backup;

public static class CollectionArchiveSecurity
{
    public static string NormalizeArchivePath(string archivePath)
    {
        if (string.IsNullOrWhiteSpace(archivePath))
            throw new InvalidDataException("The archive contains an empty entry name.");

        // Backslashes become forward slashes, and the split below drops the empty segments that
        // doubled slashes leave, so "a\b//c" comes back as "a/b/c".
        var normalized = archivePath
            .Replace('\\', '/')
            .TrimStart('/');

        // Both checks look at the raw name, so a drive letter, any colon or a rooted form is
        // rejected before the trimmed version is used.
        if (Path.IsPathRooted(archivePath) || archivePath.Contains(':'))
            throw new InvalidDataException($"The archive entry is rooted: {archivePath}");

        var segments = normalized.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length == 0 ||
            segments.Any(segment => segment == "." || segment == ".."))
        {
            throw new InvalidDataException(
                $"The archive entry contains an unsafe path: {archivePath}");
        }

        return string.Join('/', segments);
    }

    public static string GetSafeExtractionPath(string destinationRoot, string relativePath)
    {
        var normalized = NormalizeArchivePath(relativePath);

        var destination = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(destinationRoot));

        var target = Path.GetFullPath(Path.Combine(
            destination,
            normalized.Replace('/', Path.DirectorySeparatorChar)));

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // Appending the separator stops a sibling such as "/data/out-2" from passing as inside
        // "/data/out".
        if (!target.StartsWith(destination + Path.DirectorySeparatorChar, comparison))
        {
            throw new InvalidDataException(
                $"The archive entry escapes the destination folder: {relativePath}");
        }

        return target;
    }

    public static bool IsSymbolicLink(ZipArchiveEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Per the zip format, the high 16 bits hold the Unix mode; the file-type bits equal to
        // 0xA000 mean a symbolic link.
        return ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000;
    }

    public static bool IsAllowedRootEntry(string normalizedPath)
    {
        // The JSON names match in any case; the "CollectionData/" prefix is case-sensitive and
        // expects forward slashes.
        return string.Equals(
                normalizedPath,
                "backup-manifest.json",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                normalizedPath,
                "collection.json",
                StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.StartsWith(
                "CollectionData/",
                StringComparison.Ordinal);
    }

    public static bool IsPathInside(string candidatePath, string rootPath)
    {
        var candidate = Path.GetFullPath(candidatePath);

        var root = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(rootPath));

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // Unlike GetSafeExtractionPath, the root itself counts as inside.
        return string.Equals(candidate, root, comparison) ||
            candidate.StartsWith(
                root + Path.DirectorySeparatorChar,
                comparison);
    }
}
