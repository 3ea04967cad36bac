/*
 * Builds the support text in memory, writes it as the only entry of a zip at a temporary
 * "<zip>.tmp" path, and then replaces any existing file at the target with that zip.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace CalteMex;

/// <summary>
/// Writes the safe support bundle: a zip holding one text file with general application and
/// runtime information. No collection data, logs, paths, settings, identities or licence
/// material is included.
/// </summary>
internal static class SupportBundleService
{
    public static void Create(string zipPath, DateTime createdUtc)
    {
        Assembly assembly = typeof(SupportBundleService).Assembly;
        // The runtime line reads "Mono" when the Mono.Runtime type exists and ".NET Framework"
        // otherwise; the screen size becomes "unknown" when there is no primary screen.
        var text = new StringBuilder()
            .AppendLine("CalteMex safe support bundle")
            .AppendLine("Created (UTC): " + createdUtc.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture))
            .AppendLine("Application version: " + assembly.GetName().Version)
            .AppendLine("Edition: " + CalteMex.Licensing.CalteMexLicenseSession.Current.State)
            .AppendLine("Runtime: " + (Type.GetType("Mono.Runtime") != null ? "Mono " : ".NET Framework ") + Environment.Version)
            .AppendLine("Operating system: " + Environment.OSVersion)
            .AppendLine("64-bit process: " + Environment.Is64BitProcess)
            .AppendLine("Processors: " + Environment.ProcessorCount)
            .AppendLine("Culture: " + System.Globalization.CultureInfo.CurrentUICulture.Name)
            .AppendLine("Screen: " + (Screen.PrimaryScreen?.Bounds.Size.ToString() ?? "unknown"));

        string fullPath = Path.GetFullPath(zipPath);
        string temporaryPath = fullPath + ".tmp";
        // Leaving this block disposes the writer before the archive, so the entry is flushed
        // before the zip is finalised and its file released for the move.
        using (var archive = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
        {
            ZipArchiveEntry entry = archive.CreateEntry("support-info.txt");
            using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            writer.Write(text.ToString());
        }

        // File.Move without overwrite fails when the target exists, so an older bundle is deleted
        // first.
        if (File.Exists(fullPath))
            File.Delete(fullPath);
        File.Move(temporaryPath, fullPath);
    }
}
