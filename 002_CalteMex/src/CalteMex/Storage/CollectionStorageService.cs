/*
 * Prepares a collection's folder layout on disk: each typed image and thumbnail folder from the
 * CollectionPaths is created, then thumbnails from two subfolders of the general thumbnails folder
 * are copied into their typed counterparts. Copies never overwrite files already present, so
 * repeated calls only fill gaps. File-system failures are swallowed in both steps, so the method
 * does not throw for the exception types it catches.
 */
using System.Text.Json;
using CalteMex.Collections;

namespace CalteMex.Storage;

/// <summary>Creates collection-scoped typed image folders and legacy compatibility paths.</summary>
public static class CollectionStorageService
{
    public static void EnsureCollectionStorage(CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Each folder is created on its own, so a failure on one does not stop the others.
        string[] typedDirectories =
        {
            paths.ImagesFolder,
            paths.DrawingsFolder,
            paths.ThumbnailsFolder,
            paths.SpecimenThumbnailsFolder,
            paths.FormationDrawingThumbnailsFolder,
            paths.DrawingThumbnailsFolder,
            paths.GoogleMapThumbnailsFolder,
            paths.MacrostratThumbnailsFolder
        };
        foreach (string directory in typedDirectories) EnsureDirectory(directory);

        // Copy thumbnails from the former untyped stores into the typed stores.
        CopyMissingDirectory(Path.Combine(paths.ThumbnailsFolder, "SpecimenImages"), paths.SpecimenThumbnailsFolder);
        // These copies run after the typed folders are created, so a destination normally already
        // exists.
        CopyMissingDirectory(Path.Combine(paths.ThumbnailsFolder, "DrawingColoring"), paths.DrawingThumbnailsFolder);
    }

    private static void EnsureDirectory(string directoryPath)
    {
        // CreateDirectory does nothing when the folder exists, which keeps this step repeatable.
        try { Directory.CreateDirectory(directoryPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }

    private static void CopyMissingDirectory(string sourceDirectory, string destinationDirectory)
    {
        try
        {
            // Comparing full paths case-insensitively stops a folder from being copied onto itself
            // if both paths resolve to the same place.
            if (!Directory.Exists(sourceDirectory) || string.Equals(Path.GetFullPath(sourceDirectory), Path.GetFullPath(destinationDirectory), StringComparison.OrdinalIgnoreCase)) return;
            Directory.CreateDirectory(destinationDirectory);
            foreach (string sourceFile in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
                string destinationFile = Path.Combine(destinationDirectory, relativePath);
                // An existing typed copy wins over the older one.
                if (File.Exists(destinationFile)) continue;
                string? parent = Path.GetDirectoryName(destinationFile);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                // If a copy fails, the catch below ends the whole loop, but files already copied
                // stay in place.
                File.Copy(sourceFile, destinationFile, overwrite: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }
}
