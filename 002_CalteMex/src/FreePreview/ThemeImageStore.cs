/*
 * Copies user-chosen images into a per-theme folder under the user themes root, and deletes such
 * folders. SaveThemeImage checks the source file, names the copy after the sanitized slot plus the
 * source extension, overwrites any existing copy, and then invalidates the cached image for that
 * path. DeleteThemeImage removes a theme's whole folder. Both build their paths from names passed
 * through Sanitize.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Distribution;

namespace FreePreview
{
    internal static class ThemeImageStore
    {
        private static string RootFolder => CalteMexPaths.UserThemesRoot;

        public static string SaveThemeImage(string sourcePath, string themeName, string slot)
        {
            // A blank source path returns an empty string and touches no files.
            if (string.IsNullOrWhiteSpace(sourcePath))
                return string.Empty;

            string sourceFullPath = Path.GetFullPath(sourcePath);
            if (!File.Exists(sourceFullPath))
                throw new FileNotFoundException("The selected theme image does not exist.", sourceFullPath);

            string extension = Path.GetExtension(sourceFullPath).ToLowerInvariant();
            // The extension was lowercased, so ".PNG" passes; a copy of the same slot with another
            // extension is left in place.
            if (extension is not ".png" and not ".jpg" and not ".jpeg" and not ".bmp" and not ".gif")
                throw new InvalidOperationException("Theme images must be PNG, JPEG, BMP, or GIF files. Convert WebP images to PNG before selecting them.");

            string safeThemeName = Sanitize(themeName);
            string safeSlot = Sanitize(slot);

            string themeFolder = Path.Combine(RootFolder, safeThemeName);
            Directory.CreateDirectory(themeFolder);

            string destinationBasePath = Path.Combine(themeFolder, safeSlot + extension);
            File.Copy(sourceFullPath, destinationBasePath, overwrite: true);

            // Invalidating after the copy keeps a cached image for this path from hiding the new
            // file.
            ThemeImages.InvalidateCachedImage(destinationBasePath);
            return destinationBasePath;
        }

        public static void DeleteThemeImage(string themeName)
        {
            if (string.IsNullOrWhiteSpace(themeName))
                return;

            try
            {
                string safeThemeName = Sanitize(themeName);
                // Stops names that sanitize to nothing or only dots, such as "..", from resolving
                // to the root or its parent and being deleted recursively.
                if (safeThemeName.Trim('.').Length == 0)
                    return;

                string folder = Path.Combine(RootFolder, safeThemeName);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
            }
            catch
            {
            }
        }

        private static string Sanitize(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Drops invalid file-name characters and all whitespace, so "My Theme" becomes
            // "MyTheme" and distinct names can share a folder.
            return new string(value.Where(c => !invalid.Contains(c) && !char.IsWhiteSpace(c)).ToArray());
        }
    }
}
