/*
 * Finds preview images for a feature. It prefers image files in the application's
 * Assets/FreePreview/<feature> folder and falls back to embedded resources under a matching name
 * prefix. Both sources keep only .png, .jpg, .jpeg and .bmp names, sorted by file name ignoring
 * case. GetPreviewFiles returns physical paths as they are. Embedded names are handed to
 * RepositoryImageLoader, whose returned strings become the result. HasPreviewFiles applies the
 * same two checks without loading anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CountryPresets;
using CalteMex.Licensing;

namespace FreePreview;

/// <summary>
/// Discovers FREE preview images without binding them to particular filenames.
/// </summary>
internal static class PreviewAssets
{
    internal const string AssetRootFolderName =
        "FreePreview";

    internal const string EmbeddedResourcePrefix =
        "CalteMex.FreePreview/";

    /// <summary>
    /// Resolves the segments Assets, FreePreview and the feature name through CalteMexPaths.
    /// RelativeAssetFolder joins the same segments with Path.Combine without resolving them.
    /// </summary>
    public static string ResolveAssetFolder(
        CalteMexFeature feature) =>
        CalteMex.Distribution.CalteMexPaths.ResolveApplicationPath(new[]
        {
            "Assets",
            AssetRootFolderName,
            feature.ToString()
        });

    public static string RelativeAssetFolder(
        CalteMexFeature feature) =>
        Path.Combine("Assets", AssetRootFolderName, feature.ToString());

    public static bool HasPreviewFiles(
        CalteMexFeature feature)
    {
        // Embedded resources are examined only when the folder yields no images.
        if (GetPhysicalFiles(feature).Count > 0)
            return true;

        IReadOnlyList<string> names = GetEmbeddedResourceNames(feature);

        return names.Count > 0;
    }

    public static IReadOnlyList<string> GetPreviewFiles(
        CalteMexFeature feature)
    {
        IReadOnlyList<string> physical = GetPhysicalFiles(feature);

        // Physical files replace embedded ones entirely, and the two sources are never merged.
        if (physical.Count > 0)
            return physical;

        IReadOnlyList<string> names = GetEmbeddedResourceNames(feature);

        if (names.Count == 0)
            return Array.Empty<string>();

        return DataQualityForms.RepositoryImageLoader.LoadFromEmbeddedResources(feature.ToString(), typeof(PreviewAssets).Assembly, names);
    }

    private static IReadOnlyList<string> GetPhysicalFiles(CalteMexFeature feature)
    {
        string directory = ResolveAssetFolder(feature);

        // A missing folder counts as empty instead of raising an exception.
        if (!Directory.Exists(directory))
            return Array.Empty<string>();

        // Enumeration failures of the four listed kinds give an empty list. Other exceptions
        // propagate to the caller.
        try
        {
            return Directory
                .EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
                .Where(static v => IsImageFile(v))
                .OrderBy(v => Path.GetFileName(v), StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when
            (ex is IOException or
                   UnauthorizedAccessException or
                   ArgumentException or
                   NotSupportedException)
        {
            return Array.Empty<string>();
        }
    }

    private static IReadOnlyList<string> GetEmbeddedResourceNames(CalteMexFeature feature)
    {
        // For a feature named Foo the prefix is "CalteMex.FreePreview/Foo/", matched ignoring
        // case.
        string prefix =
            EmbeddedResourcePrefix + feature + "/";

        Assembly assembly =
            typeof(PreviewAssets).Assembly;

        // Each resource name is paired with a form that has backslashes turned into slashes, so
        // prefix and extension matching work with either separator. The original name is returned
        // so it can be used for loading.
        return assembly.GetManifestResourceNames()
            .Select(v => new NormalizedPair<string, string>(
                v,
                NormalizePath(v)))
            .Where(v =>
                v.Normalized.StartsWith(
                    prefix,
                    StringComparison.OrdinalIgnoreCase) &&
                IsImageFile(v.Normalized))
            .OrderBy(v => Path.GetFileName(v.Normalized),
                     StringComparer.OrdinalIgnoreCase)
            .Select(v => v.Original)
            .ToArray();
    }

    private static string NormalizePath(string value) =>
        value.Replace('\\', '/');

    /// <summary>
    /// The extension comparison ignores case. A path without an extension gets an empty string and
    /// is rejected.
    /// </summary>
    private static bool IsImageFile(string path)
    {
        string x =
            Path.GetExtension(path);

        return
            x.Equals(
                ".png",
                StringComparison.OrdinalIgnoreCase) ||
            x.Equals(
                ".jpg",
                StringComparison.OrdinalIgnoreCase) ||
            x.Equals(
                ".jpeg",
                StringComparison.OrdinalIgnoreCase) ||
            x.Equals(
                ".bmp",
                StringComparison.OrdinalIgnoreCase);
    }
}
