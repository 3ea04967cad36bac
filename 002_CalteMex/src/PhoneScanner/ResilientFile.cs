/*
 * Reads and writes files with retries, for files that another process may still hold open, and
 * turns record references into absolute file paths. Each read method calls `OpenFileStream` with
 * one attempt and no delay, so only the outer loop retries and sleeps. `WriteAllBytesAtomic`
 * writes to a uniquely named temporary file and then moves it over the target. `TryResolvePath`
 * tries a rooted path alone, or else candidate folders from `CollectionDataPathProvider` in a
 * fixed order; a folder resolves to its alphabetically first image.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using CalteMex.Collections;

namespace PhoneScanner
{
    internal static class ResilientFile
    {
        /// <summary>
        /// With the defaults, a call makes up to 40 attempts and sleeps 250 ms between them, 39
        /// sleeps in all, so about 9.75 s of waiting before it gives up.
        /// </summary>
        public const int DefaultRetryCount = 40;
        public const int DefaultRetryDelayMilliseconds = 250;

        public static JsonDocument ReadJsonDocument(
            string path,
            int retryCount = DefaultRetryCount,
            int retryDelayMilliseconds = DefaultRetryDelayMilliseconds)
        {
            // A retry count of zero or less still allows one attempt.
            int maxAttempts = Math.Max(1, retryCount);
            Exception last = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // A `JsonException` is retried like a lock error, so a record that is not yet
                    // complete gets another chance to parse. An `IOException` thrown by the
                    // single-attempt open also lands in this catch.
                    using (FileStream stream = OpenFileStream(path, 1, 0, "JSON specimen record"))
                        return JsonDocument.Parse(stream);
                }
                catch (Exception ex) when (
                    ex is IOException ||
                    ex is UnauthorizedAccessException ||
                    ex is JsonException)
                {
                    last = ex;
                    DelayBeforeRetry(attempt, maxAttempts, retryDelayMilliseconds);
                }
            }

            // The final exception wraps the last failure as its inner exception, so the real cause
            // stays available.
            throw new IOException(
                $"Unable to read a stable JSON specimen record after {maxAttempts} attempt(s): " +
                $"'{path}'. The file may still be open for writing or locked by another process.",
                last);
        }

        /// <summary>
        /// Serves as both a public helper and the inner open step of the read methods.
        /// </summary>
        public static FileStream OpenFileStream(
            string path,
            int retryCount,
            int retryDelayMilliseconds,
            string description)
        {
            int maxAttempts = Math.Max(1, retryCount);
            Exception last = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Sharing Read, Write and Delete lets the file be opened while another process
                    // still writes, replaces or deletes it. Reading uses a 64 KiB buffer hinted
                    // for sequential access.
                    return new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete,
                        bufferSize: 64 * 1024,
                        options: FileOptions.SequentialScan);
                }
                catch (Exception ex) when (
                    ex is IOException ||
                    ex is UnauthorizedAccessException)
                {
                    last = ex;
                    DelayBeforeRetry(attempt, maxAttempts, retryDelayMilliseconds);
                }
            }

            throw new IOException(
                $"Unable to open the {description} after {maxAttempts} attempt(s): '{path}'.",
                last);
        }

        public static byte[] ReadFileBytes(
            string path,
            int retryCount = DefaultRetryCount,
            int retryDelayMilliseconds = DefaultRetryDelayMilliseconds,
            string description = "file")
        {
            int maxAttempts = Math.Max(1, retryCount);
            Exception last = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // The whole file is copied into memory inside the attempt, so a failure
                    // partway through the copy is retried from the start, and no stream is left
                    // open once the method returns.
                    using (FileStream source = OpenFileStream(path, 1, 0, description))
                    using (MemoryStream copy = new MemoryStream())
                    {
                        source.CopyTo(copy);
                        return copy.ToArray();
                    }
                }
                catch (Exception ex) when (
                    ex is IOException ||
                    ex is UnauthorizedAccessException)
                {
                    last = ex;
                    DelayBeforeRetry(attempt, maxAttempts, retryDelayMilliseconds);
                }
            }

            throw new IOException(
                $"Unable to read the {description} after {maxAttempts} attempt(s): '{path}'.",
                last);
        }

        public static void WriteAllBytesAtomic(
            string path,
            byte[] content,
            int retryCount = DefaultRetryCount,
            int retryDelayMilliseconds = DefaultRetryDelayMilliseconds)
        {
            // Null content is rejected before any directory or file is created.
            if (content == null) throw new ArgumentNullException("content");

            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath) ?? ".";
            // Creating the directory happens outside the retry loop, so a failure there is not
            // retried.
            Directory.CreateDirectory(directory);

            int maxAttempts = Math.Max(1, retryCount);
            Exception last = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Each attempt uses a fresh name. For a target of `report.docx` the name is
                // `.report.docx.` followed by 32 hex digits and `.writing`, so `CreateNew` does
                // not collide with an earlier leftover.
                string temporaryPath = Path.Combine(
                    directory,
                    "." + Path.GetFileName(fullPath) + "." +
                    Guid.NewGuid().ToString("N") + ".writing");

                try
                {
                    using (FileStream destination = new FileStream(
                        temporaryPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 64 * 1024,
                        options: FileOptions.SequentialScan))
                    {
                        destination.Write(content, 0, content.Length);
                        // Flushing to disk before the move means the target is replaced only by
                        // fully written content.
                        destination.Flush(true);
                    }

                    // The overwrite flag replaces an existing target. Readers see either the old
                    // file or the new one, never a half-written file.
                    File.Move(temporaryPath, fullPath, true);
                    return;
                }
                catch (Exception ex) when (
                    ex is IOException ||
                    ex is UnauthorizedAccessException)
                {
                    last = ex;
                    TryDeleteFile(temporaryPath);
                    DelayBeforeRetry(attempt, maxAttempts, retryDelayMilliseconds);
                }
                finally
                {
                    // After a successful move the temporary file no longer exists, so this does
                    // nothing. It also cleans up when an exception the catch does not handle
                    // escapes.
                    TryDeleteFile(temporaryPath);
                }
            }

            throw new IOException(
                $"Unable to write the generated Word document after {maxAttempts} attempt(s): " +
                $"'{fullPath}'.",
                last);
        }

        /// <summary>
        /// Returns `TryResolvePath`'s best guess even when nothing exists on disk. That guess is
        /// the first valid candidate path, or an empty string if the reference is blank.
        /// </summary>
        public static string ResolvePath(string path, string rawReference)
        {
            string resolved;
            TryResolvePath(path, rawReference, out resolved);
            return resolved;
        }

        public static bool TryResolvePath(string path, string rawReference, out string resolvedPath)
        {
            resolvedPath = string.Empty;

            // Surrounding whitespace and double quotes are removed, so a pasted `"C:\img\a.jpg"`
            // is handled the same as the bare path.
            string reference = TextNormalizer.CollapseWhitespace(rawReference).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(reference))
                return false;

            // Environment variables such as `%USERPROFILE%` are expanded before the path is
            // checked for a root.
            reference = Environment.ExpandEnvironmentVariables(reference);

            Uri uri;
            // An absolute `file:` URI is turned into its local path. Other URI schemes are left as
            // they are.
            if (Uri.TryCreate(reference, UriKind.Absolute, out uri) && uri.IsFile)
                reference = uri.LocalPath;

            List<string> candidates = new List<string>();
            if (Path.IsPathRooted(reference))
            {
                candidates.Add(reference);
            }
            else
            {
                // Relative references are tried against the record's folder first, then the
                // images, documents and data folders, and blank folders are skipped. For a record
                // at `C:\Data\rec\r.json` and the reference `photos\a.jpg`, the first candidate is
                // `C:\Data\rec\photos\a.jpg`.
                string recordFolder = GetRecordFolder(path);
                if (!string.IsNullOrWhiteSpace(recordFolder))
                    candidates.Add(Path.Combine(recordFolder, reference));

                if (!string.IsNullOrWhiteSpace(CollectionDataPathProvider.ImagesFolder))
                    candidates.Add(Path.Combine(
                        CollectionDataPathProvider.ImagesFolder,
                        reference));

                if (!string.IsNullOrWhiteSpace(CollectionDataPathProvider.DocumentsFolder))
                    candidates.Add(Path.Combine(
                        CollectionDataPathProvider.DocumentsFolder,
                        reference));

                if (!string.IsNullOrWhiteSpace(CollectionDataPathProvider.DataFolder))
                    candidates.Add(Path.Combine(
                        CollectionDataPathProvider.DataFolder,
                        reference));
            }

            // Candidates that reduce to the same full path, ignoring case, are checked only once.
            HashSet<string> seen = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

            foreach (string candidate in candidates)
            {
                string fullPath;
                if (!TryGetFullPath(candidate, out fullPath) || !seen.Add(fullPath))
                    continue;

                // The first valid candidate is kept as the fallback result, even if it does not
                // exist.
                if (string.IsNullOrWhiteSpace(resolvedPath))
                    resolvedPath = fullPath;

                if (File.Exists(fullPath))
                {
                    resolvedPath = fullPath;
                    return true;
                }

                string representative;
                // A reference that names a folder resolves to an image inside it. An empty folder
                // goes on to the next candidate.
                if (Directory.Exists(fullPath) &&
                    TryFindRepresentativeImage(fullPath, out representative))
                {
                    resolvedPath = representative;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks only at top-level files. The winner is the supported image whose name sorts first
        /// under ordinal, case-insensitive comparison: `img_001.png` beats `IMG_002.jpg`, and
        /// `10.jpg` sorts before `2.jpg`. Access and path errors give false instead of throwing.
        /// </summary>
        private static bool TryFindRepresentativeImage(string folderPath, out string filePath)
        {
            filePath = string.Empty;

            try
            {
                string best = null;
                string bestName = null;

                foreach (string candidate in Directory.EnumerateFiles(
                    folderPath,
                    "*",
                    SearchOption.TopDirectoryOnly))
                {
                    if (!SupportedImageExtensions.Contains(
                        Path.GetExtension(candidate)))
                        continue;

                    string name = Path.GetFileName(candidate);
                    if (best == null ||
                        StringComparer.OrdinalIgnoreCase.Compare(name, bestName) < 0)
                    {
                        best = candidate;
                        bestName = name;
                    }
                }

                if (best == null)
                    return false;

                filePath = Path.GetFullPath(best);
                return true;
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is ArgumentException ||
                ex is NotSupportedException ||
                ex is PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// Works out the folder that relative references start from. A blank record path gives the
        /// data folder, and a relative record path is combined with the data folder first.
        /// </summary>
        private static string GetRecordFolder(string recordPath)
        {
            string dataFolder = CollectionDataPathProvider.DataFolder
                ?? string.Empty;

            if (string.IsNullOrWhiteSpace(recordPath))
                return dataFolder;

            string candidate = recordPath;
            if (!Path.IsPathRooted(candidate) &&
                !string.IsNullOrWhiteSpace(dataFolder))
                candidate = Path.Combine(dataFolder, candidate);

            string fullPath;
            if (!TryGetFullPath(candidate, out fullPath))
                return dataFolder;

            // The record path may itself name a folder; otherwise the folder containing the record
            // file is used.
            if (Directory.Exists(fullPath))
                return fullPath;

            // `GetDirectoryName` returns null for a root path, and the data folder is used in that
            // case.
            return Path.GetDirectoryName(fullPath) ?? dataFolder;
        }

        /// <summary>
        /// Turns `Path.GetFullPath`'s argument and format exceptions into a false result, so a
        /// malformed candidate is skipped instead of stopping the search.
        /// </summary>
        private static bool TryGetFullPath(string path, out string fullPath)
        {
            try
            {
                fullPath = Path.GetFullPath(path);
                return true;
            }
            catch (Exception ex) when (
                ex is ArgumentException ||
                ex is NotSupportedException ||
                ex is PathTooLongException)
            {
                fullPath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Skips the sleep after the last attempt and when the delay is zero or negative.
        /// </summary>
        private static void DelayBeforeRetry(int attempt, int max, int delayMs)
        {
            if (attempt < max && delayMs > 0)
                Thread.Sleep(delayMs);
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // A temporary-file cleanup failure should not hide the write error.
            }
        }

        /// <summary>
        /// Case-insensitive, so `.JPG` matches. Entries include the leading dot, because
        /// `Path.GetExtension` returns it.
        /// </summary>
        private static readonly HashSet<string> SupportedImageExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff",
                ".svg", ".ico"
            };
    }
}
