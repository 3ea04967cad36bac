/*
 * Expands the configured dropdown folder into existing directories for profile discovery. A fully
 * qualified folder is used as given. A relative one is tried under every ancestor of the
 * application base directory, then of the current directory, nearest first.
 * EnumerateExistingDirectories normalizes each candidate, keeps only directories that exist and
 * drops duplicates ignoring case, so a folder reached from both starting points is listed once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalteMex.Collections;
using CalteMex.Distribution;

namespace WinFormsMdiPrototype
{
    public partial class RecordIdentityControl
    {
        #region Active-collection profile discovery

        /// <summary>
        /// Yields nothing when no dropdown folder is configured, which leaves the dropdown list
        /// holding only the record's own stored value.
        /// </summary>
        private static IEnumerable<string> GetDropdownFolderCandidates()
        {
            string dropdownFolder = CollectionDataPathProvider.DropdownFolder;
            if (string.IsNullOrWhiteSpace(dropdownFolder)) yield break;

            yield return dropdownFolder;
        }

        private static IEnumerable<string> EnumerateExistingDirectories(IEnumerable<string> candidates)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in candidates)
            {
                foreach (string path in DiscoverTaxonomyFolderCandidates(candidate))
                {
                    if (string.IsNullOrWhiteSpace(path)) continue;

                    string fullPath;
                    try { fullPath = Path.GetFullPath(path); } catch { continue; }

                    if (!Directory.Exists(fullPath) || !seen.Add(fullPath)) continue;
                    yield return fullPath;
                }
            }
        }
        #endregion

        private static IEnumerable<string> DiscoverTaxonomyFolderCandidates(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate)) yield break;
            string value = candidate.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(value)) yield break;

            if (Path.IsPathFullyQualified(value))
            {
                yield return value;
                yield break;
            }

            // Example: relative "Dropdowns" with base directory D:\App\bin yields
            // D:\App\bin\Dropdowns, D:\App\Dropdowns and D:\Dropdowns, then the same walk from the
            // current directory.
            foreach (string root in GetTaxonomySearchRoots())
            {
                yield return Path.Combine(root, value);
            }
        }

        private static IEnumerable<string> GetTaxonomySearchRoots()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() }
                .Where(path => !string.IsNullOrWhiteSpace(path)))
            {
                DirectoryInfo? directory;
                try { directory = new DirectoryInfo(start); } catch { continue; }

                // Climbs until Parent is null at the root, so every level up to and including the
                // root is tried.
                while (directory != null)
                {
                    yield return directory.FullName;
                    directory = directory.Parent;
                }
            }
        }
    }
}
