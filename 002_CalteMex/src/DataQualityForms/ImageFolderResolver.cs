/*
 * Resolves a stored image reference to a file path, anchored on the folder of the collection
 * document shown by the form that owns a given control. ResolveFilePath finds that folder and
 * passes it, with any preferred folders, to PortableFilePathService.Resolve. HasDocumentFolder
 * reports whether such a folder can be found. The private helpers build candidate paths under
 * "Images" folders up the directory tree and list distinct search folders in priority order.
 */
using CalteMex.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DataQualityForms {
    internal static class ImageFolderResolver {
        public static string ResolveFilePath(string imageReference, Control ownerControl, params string[] preferredFolders) {
            if (string.IsNullOrWhiteSpace(imageReference)) {
                return null;
            }

            // The bool result is not checked: when no document folder is found, collectionFolder
            // stays null and is passed on as null.
            GetActiveCollectionFolder(ownerControl, out string collectionFolder);
            return PortableFilePathService.Resolve(imageReference, collectionFolder, preferredFolders);
        }

        /// <summary>
        /// Candidates are lazy and ordered. First comes the plain combination. Then, only when an
        /// Images-relative part exists, comes baseFolder itself if it is named Images, then
        /// baseFolder\Images, then each ancestor's Images folder up to the root. For example,
        /// baseFolder C:\a\b with "x.png" gives C:\a\b\Images\x.png, C:\a\Images\x.png, then
        /// C:\Images\x.png.
        /// </summary>
        private static IEnumerable<string> EnumerateImageReferenceCandidates(
            string baseFolder,
            string normalizedPath,
            string imagesRelativePath) {
            yield return Path.Combine(baseFolder, normalizedPath);

            if (string.IsNullOrWhiteSpace(imagesRelativePath)) {
                yield break;
            }

            // The trailing separator is trimmed because Path.GetFileName returns an empty string
            // for a path that ends in one.
            if (string.Equals(Path.GetFileName(baseFolder.TrimEnd(Path.DirectorySeparatorChar)), "Images", StringComparison.OrdinalIgnoreCase)) {
                yield return Path.Combine(baseFolder, imagesRelativePath);
            }

            DirectoryInfo parent = new DirectoryInfo(baseFolder);
            while (parent != null) {
                yield return Path.Combine(parent.FullName, "Images", imagesRelativePath);
                parent = parent.Parent;
            }
        }

        /// <summary>
        /// Only the first "Images" segment counts, matched case-insensitively, and either slash
        /// splits the path. For example, "old/Images/a/b.png" gives "a\b.png" on Windows.
        /// "x/Images" gives an empty string, and a path with no Images segment gives null.
        /// </summary>
        private static string ExtractImagesRelativePath(string normalizedPath) {
            string[] segments = normalizedPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < segments.Length; i++) {
                if (string.Equals(segments[i], "Images", StringComparison.OrdinalIgnoreCase)) {
                    if (i + 1 >= segments.Length) {
                        return string.Empty;
                    }

                    return Path.Combine(segments.Skip(i + 1).ToArray());
                }
            }

            return null;
        }

        public static bool HasDocumentFolder(Control ownerControl) {
            return GetActiveCollectionFolder(ownerControl, out _);
        }

        /// <summary>
        /// CollectionDocumentPath may name a folder, which is used as is, or a file, whose parent
        /// folder is used. Any exception while normalizing it yields false with a null folder.
        /// </summary>
        private static bool GetActiveCollectionFolder(Control ownerControl, out string folder) {
            folder = null;

            if (ownerControl?.FindForm() is not ICollectionSwitchAwareDocument document ||
                string.IsNullOrWhiteSpace(document.CollectionDocumentPath)) {
                return false;
            }

            try {
                string documentPath = Path.GetFullPath(document.CollectionDocumentPath);
                folder = Directory.Exists(documentPath)
                    ? documentPath
                    : Path.GetDirectoryName(documentPath);
                return !string.IsNullOrWhiteSpace(folder);
            } catch {
                folder = null;
                return false;
            }
        }

        /// <summary>
        /// Folders are yielded in priority order: document folder, current directory, application
        /// base, data folder, then the preferred folders. Each is normalized with GetFullPath
        /// before the case-insensitive duplicate check, so a repeat keeps only its first position.
        /// </summary>
        private static IEnumerable<string> EnumerateSearchFolders(Control ownerControl, IEnumerable<string> preferredFolders) {
            HashSet<string> visitedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (GetActiveCollectionFolder(ownerControl, out string activeCollectionFolder)) {
                string normalizedCollectionFolder = Path.GetFullPath(activeCollectionFolder);
                if (visitedFolders.Add(normalizedCollectionFolder)) {
                    yield return normalizedCollectionFolder;
                }
            }

            if (!string.IsNullOrWhiteSpace(Environment.CurrentDirectory)) {
                string normalizedCurrentDirectory = Path.GetFullPath(Environment.CurrentDirectory);
                if (visitedFolders.Add(normalizedCurrentDirectory)) {
                    yield return normalizedCurrentDirectory;
                }
            }

            if (!string.IsNullOrWhiteSpace(AppContext.BaseDirectory)) {
                string normalizedBaseDirectory = Path.GetFullPath(AppContext.BaseDirectory);
                if (visitedFolders.Add(normalizedBaseDirectory)) {
                    yield return normalizedBaseDirectory;
                }
            }

            if (!string.IsNullOrWhiteSpace(CollectionDataPathProvider.DataFolder)) {
                string normalizedDataFolder = Path.GetFullPath(CollectionDataPathProvider.DataFolder);
                if (visitedFolders.Add(normalizedDataFolder)) {
                    yield return normalizedDataFolder;
                }
            }

            // Blank preferred entries are skipped rather than normalized.
            foreach (string folder in preferredFolders) {
                if (string.IsNullOrWhiteSpace(folder)) {
                    continue;
                }

                string normalizedFolder = Path.GetFullPath(folder);
                if (visitedFolders.Add(normalizedFolder)) {
                    yield return normalizedFolder;
                }
            }
        }
    }
}
