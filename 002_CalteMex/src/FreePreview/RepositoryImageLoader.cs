using System.Reflection;
using CalteMex.Storage;

namespace DataQualityForms;

/// <summary>
/// Writes embedded preview images to the local cache so they can be shown as files. An image
/// already cached with the same length is reused.
/// </summary>
internal static class RepositoryImageLoader
{
    public static IReadOnlyList<string> LoadFromEmbeddedResources(string category, Assembly assembly, IReadOnlyList<string> resourceNames)
    {
        string folder = Path.Combine(CalteMexStoragePaths.LocalCacheRoot, "FreePreview", category);
        var files = new List<string>();
        foreach (string name in resourceNames)
        {
            try
            {
                using Stream? source = assembly.GetManifestResourceStream(name);
                if (source == null)
                    continue;
                string target = Path.Combine(folder, Path.GetFileName(name.Replace('\\', '/').Split('/').Last()));
                if (!File.Exists(target) || new FileInfo(target).Length != source.Length)
                {
                    Directory.CreateDirectory(folder);
                    using FileStream output = File.Create(target);
                    source.CopyTo(output);
                }

                files.Add(target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return files;
    }
}
