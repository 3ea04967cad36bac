/*
 * Copies taxonomy JSON files into a Backups subfolder beside them, named with a local timestamp to
 * the second, and returns that folder's path. It returns null when there is nothing to back up.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;

namespace CountryPresets
{
    internal static class TaxonomyBackup
    {
        public static string? BackupJsonFile(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            var directory = Path.GetDirectoryName(filePath);

            // GetDirectoryName gives an empty result for a bare file name such as "data.json", so
            // such a relative path returns null even when the file exists.
            if (string.IsNullOrWhiteSpace(directory))
                return null;

            var backupRoot = Path.Combine(
                directory,
                "Backups",
                "TaxonomyJsonBackup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));

            Directory.CreateDirectory(backupRoot);

            var fileName = Path.GetFileName(filePath);
            var destinationPath = Path.Combine(backupRoot, fileName);

            // Overwrite is off, so backing up the same file twice within one second targets the
            // same folder and throws.
            File.Copy(filePath, destinationPath, overwrite: false);

            return backupRoot;
        }

        public static string? BackupJsonDirectory(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
                return null;

            // Only top-level .json files are taken, so the Backups subfolder is never copied into
            // itself. Names starting with "~" are skipped.
            var files = Directory
                .EnumerateFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly)
                .Where(path => !Path.GetFileName(path).StartsWith("~", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // No matching files means no backup folder is created.
            if (files.Count == 0)
                return null;

            var backupRoot = Path.Combine(
                directoryPath,
                "Backups",
                "TaxonomyJsonBackup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));

            Directory.CreateDirectory(backupRoot);

            foreach (var filePath in files)
            {
                var fileName = Path.GetFileName(filePath);
                var destinationPath = Path.Combine(backupRoot, fileName);

                // A duplicate destination throws partway through the loop, and files already
                // copied stay in the backup folder.
                File.Copy(filePath, destinationPath, overwrite: false);
            }

            return backupRoot;
        }
    }
}
