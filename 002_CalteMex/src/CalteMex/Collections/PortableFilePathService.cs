/*
 * Converts file references between absolute paths and portable forms for storage, and turns stored
 * forms back into absolute paths at run time. For storage, a rooted path becomes relative to the
 * collection Data folder, the shared data root or the application folder, or becomes an alias.
 * Resolve works the other way: it probes a lazily built list of base folders, including the
 * parents of each folder when a known dependency folder name appears in the path. It counts its
 * own nesting in a per-thread counter and falls back to ResolveCore past a limit. The two JSON
 * entry points parse a document, rewrite matching string values in place through TryNormalize or
 * ShouldResolveJsonPath, and reserialize only if something changed.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalteMex.Storage;

namespace CalteMex.Collections;

/// <summary>
/// Stores collection file references so the database remains usable when the project folder moves.
/// Files under the collection Data folder, the shared data folder or the application folder
/// are stored relative to that folder; other rooted references keep their rooted identity.
/// </summary>
public static class PortableFilePathService
{
    /// <summary>
    /// Nesting limit for Resolve on one thread. Once it is reached, Resolve hands off to
    /// ResolveCore, which skips the alias service and the collection data path provider.
    /// </summary>
    private const int MaxResolveDepth = 24;

    /// <summary>
    /// Resolve increments this on entry and decrements it in its finally block, so it returns to
    /// its prior value after each call even when an exception escapes.
    /// </summary>
    [ThreadStatic]
    // Tracks recursive redirect resolution on the current thread only.
    private static int _resolveDepth;

    /// <summary>
    /// Read on every access, so it always follows the storage paths class. It serves as a fixed
    /// base folder when resolving and as the last root for the relative storage form.
    /// </summary>
    public static string ApplicationFolder => CalteMexStoragePaths.ApplicationRoot;

    /// <summary>
    /// Converts an absolute path under the active project or Data folder into a portable path.
    /// Root-relative strings are left unchanged because they are already portable.
    /// </summary>
    public static string NormalizeForStorage(string? path, string? documentPath = null)
    {
        // Blank input yields an empty string rather than null, unlike Resolve.
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        // Whitespace is trimmed first, then surrounding double quotes, then %NAME% variables are
        // expanded, so a quoted "%TEMP%\a.png" becomes the expanded temp folder followed by
        // \a.png.
        var value = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));

        // Aliases and http, https or ftp URLs are already portable and bypass all file-path
        // handling.
        if (CollectionPathAliasService.IsAliasReference(value) || IsWebUrl(value))
            return value;

        // Any failure in URI parsing, the path APIs or the helper services lands in the catch,
        // which returns the prepared value instead of throwing.
        try
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile)
                value = uri.LocalPath;

            // A relative input only has its separators unified; it is never probed against any
            // folder.
            if (!Path.IsPathRooted(value))
                return NormalizeSeparators(value);

            // Resolving first lets a rooted path follow a known legacy moved location before it is
            // made relative. If Resolve returns nothing, the full form of the input is stored.
            var resolved = Resolve(value, documentPath);
            if (string.IsNullOrWhiteSpace(resolved))
                return Path.GetFullPath(value);

            // Roots are tried in a fixed order: Data folder, then shared data root, then
            // application folder, and the first containing root wins. With Data at D:\Proj\Data,
            // the path D:\Proj\Data\Images\a.png is stored as Images\a.png. The non-blank check
            // keeps an empty base away from GetRelativePath.
            if (CollectionDataPathProvider.IsWithinDataFolder(resolved) &&
                !string.IsNullOrWhiteSpace(CollectionDataPathProvider.DataFolder))
            {
                return NormalizeSeparators(
                    Path.GetRelativePath(
                        CollectionDataPathProvider.DataFolder,
                        resolved));
            }

            // Reached only when the path is outside the Data folder or no Data folder is set.
            if (CollectionDataPathProvider.IsWithinFolder(
                    resolved,
                    CalteMexStoragePaths.SharedDataRoot))
            {
                return NormalizeSeparators(
                    Path.GetRelativePath(
                        CalteMexStoragePaths.SharedDataRoot,
                        resolved));
            }

            // The application folder is the last root tried before the provider's own conversion.
            if (CollectionDataPathProvider.IsWithinFolder(
                    resolved,
                    ApplicationFolder))
            {
                return NormalizeSeparators(
                    Path.GetRelativePath(
                        ApplicationFolder,
                        resolved));
            }

            // Any other location is left to the collection data provider.
            return NormalizeSeparators(
                CollectionDataPathProvider.NormalizeForStorage(
                    resolved));
        }
        catch
        {
            // The returned value has already been trimmed and expanded, and may have been
            // converted from a file URI before the failure.
            return value;
        }
    }

    /// <summary>
    /// Resolves a stored or user-entered path using the current collection state.
    /// A relative path is first tested beside the document that owns it, then beside the
    /// active collection folder and application folder.
    /// </summary>
    public static string? Resolve(
        string? path,
        string? documentPath = null,
        params string[] preferredFolders)
    {
        // Blank input yields null here, while NormalizeForStorage returns an empty string.
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Past the limit, the counter is not incremented and aliases and legacy redirects are not
        // consulted.
        if (_resolveDepth >= MaxResolveDepth)
            return ResolveCore(path, documentPath, preferredFolders);

        // The increment comes before the try, so the finally block's decrement always pairs with
        // it.
        _resolveDepth++;

        try
        {
            var value = Environment.ExpandEnvironmentVariables(
                path.Trim().Trim('"'));

            // The inner catch turns any failure into null, while the outer finally still restores
            // the depth counter.
            try
            {
                // Aliases are resolved before any path handling.
                if (CollectionPathAliasService.TryResolve(value, out var aliasResolved))
                    return aliasResolved;

                // Converting the file URI after the alias lookup means aliases see the raw text.
                if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                    uri.IsFile)
                {
                    value = uri.LocalPath;
                }

                // Rooted paths are kept as they are unless a moved legacy
                // location is known for them.
                if (Path.IsPathRooted(value))
                {
                    // The filesystem is not checked for rooted paths. GetFullPath only collapses
                    // dot segments, so C:\A\..\B\x.png becomes C:\B\x.png before the legacy
                    // lookup.
                    var rootedPath = Path.GetFullPath(value);
                    return CollectionPathAliasService.ResolveLegacyMovedPath(rootedPath) ?? rootedPath;
                }

                // Separators are unified so that splitting and combining see a single separator
                // kind.
                var relativePath = NormalizeSeparators(value);

                // The set is case-insensitive, so each distinct path is tested on disk only once
                // across all base folders and parent walks.
                var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Holds the first candidate built, from the document folder when one is given. If
                // nothing exists, it is returned so the caller still receives an absolute path.
                string? firstResolvedCandidate = null;

                // The folders are produced lazily, so later base folders are never computed once
                // an earlier candidate exists.
                var folders = EnumerateBaseFolders(
                    documentPath,
                    preferredFolders);


                // A project-relative reference such as:
                //   Images/Documents/Image_0021.bmp
                //
                // can move with a renamed root folder, so the dependency folder
                // is also searched for in each base folder and its parents.
                SplitAtDependencyFolder(
                    relativePath,
                    out var dependencyRootName,
                    out var dependencySuffix);

                // This is true only when some path segment equals one of the known dependency
                // folder names.
                var hasDependencyPath =
                    !string.IsNullOrWhiteSpace(dependencyRootName);

                // Each base folder gets its direct combination and then its parent walk before the
                // next folder is tried. A cascaded hit under the document folder therefore wins
                // over a direct hit under the Data folder.
                foreach (var folder in folders)
                {
                    string candidate;

                    // A combination that GetFullPath rejects skips just this folder instead of
                    // aborting the search.
                    try
                    {
                        candidate = Path.GetFullPath(
                            Path.Combine(folder, relativePath));
                    }
                    catch
                    {
                        continue;
                    }

                    // A candidate already tested from another base folder is not probed again and
                    // cannot become the first candidate.
                    if (candidates.Add(candidate))
                    {
                        firstResolvedCandidate ??= candidate;

                        if (File.Exists(candidate) ||
                            Directory.Exists(candidate))
                        {
                            return candidate;
                        }
                    }

                    if (!hasDependencyPath)
                        continue;

                    // The walk climbs from the base folder to the filesystem root and tries
                    // ancestor\root\suffix at each level. With base D:\P\Sub and path
                    // Old\Images\Documents\a.bmp, it tries D:\P\Sub\Images\Documents\a.bmp, then
                    // D:\P\Images\Documents\a.bmp, then D:\Images\Documents\a.bmp. The Old segment
                    // is dropped.
                    var currentFolder =
                        new DirectoryInfo(folder);

                    while (currentFolder != null)
                    {
                        // An empty suffix means the path ended at the dependency folder, so the
                        // folder itself is tested.
                        var cascadedCandidate =
                            string.IsNullOrWhiteSpace(dependencySuffix)
                            ? Path.Combine(
                                currentFolder.FullName,
                                dependencyRootName!)
                            : Path.Combine(
                                currentFolder.FullName,
                                dependencyRootName!,
                                dependencySuffix);

                        cascadedCandidate =
                            Path.GetFullPath(cascadedCandidate);

                        // A path already tested still moves the walk up one level, because a
                        // higher ancestor may give a new candidate.
                        if (!candidates.Add(cascadedCandidate))
                        {
                            currentFolder = currentFolder.Parent;
                            continue;
                        }

                        if (File.Exists(cascadedCandidate) ||
                            Directory.Exists(cascadedCandidate))
                        {
                            return cascadedCandidate;
                        }

                        currentFolder = currentFolder.Parent;
                    }
                }

                // The provider is consulted only after every base folder has failed. Its non-blank
                // answer beats the unchecked first candidate.
                var providerResolved =
                    CollectionDataPathProvider.ResolvePath(
                        relativePath,
                        preferredFolders);

                if (!string.IsNullOrWhiteSpace(providerResolved))
                    return providerResolved;

                // This may be a path that does not exist, or null if every base folder failed
                // GetFullPath.
                return firstResolvedCandidate;
            }
            catch
            {
                return null;
            }
        }
        finally
        {
            _resolveDepth--;
        }
    }

    // Keeps recursion bounded even if aliases or migrated roots ever point to another alias.
    // The defensive path remains side-effect free and preserves root-relative references.
    private static string? ResolveCore(
        string path,
        string? documentPath,
        IEnumerable<string> preferredFolders)
    {
        // Unlike Resolve, this path does no alias lookup, no legacy redirect, no dependency folder
        // walk and no provider call.
        try
        {
            var value = Environment.ExpandEnvironmentVariables(
                path.Trim().Trim('"'));

            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile)
                value = uri.LocalPath;

            // A rooted path returns normalized without any existence check.
            if (Path.IsPathRooted(value))
                return Path.GetFullPath(value);

            var relativePath = NormalizeSeparators(value);
            // Each fallback folder is combined directly with the relative path; there is no parent
            // walk.
            foreach (var folder in EnumerateFallbackFolders(
                         documentPath,
                         preferredFolders))
            {
                // GetFullPath is not guarded per folder here, so a failure ends in the outer catch
                // and returns null.
                var candidate = Path.GetFullPath(
                    Path.Combine(folder, relativePath));

                if (File.Exists(candidate) || Directory.Exists(candidate))
                    return candidate;
            }

            // When nothing exists, the result is the path under the application folder rather than
            // the first candidate tried.
            return Path.GetFullPath(
                Path.Combine(ApplicationFolder, relativePath));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Expands stored path dependencies for native JSON consumers without mutating the source
    /// document. Relative path values are resolved using the active collection/project
    /// roots; Web URLs, aliases, absolute local paths, and unrelated values remain unchanged.
    /// </summary>
    public static string? ResolveJsonPathsForRuntime(
        string? json,
        string? jsonDocumentPath = null)
    {
        // Null or blank text is returned exactly as given.
        if (string.IsNullOrWhiteSpace(json))
            return json;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            // Text that is not valid JSON is returned unchanged rather than reported.
            return json;
        }

        // A document that is just the JSON literal null parses to a null node.
        if (root == null)
            return json;

        // When no value changed, the original text is returned unaltered, so formatting changes
        // only if at least one value was rewritten.
        if (!RewritePathValues(root, jsonDocumentPath, parentKey: null))
            return json;

        return root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Walks the tree depth first, replaces qualifying strings in place and reports whether any
    /// changed. For array elements, the key of the nearest enclosing object member is used, so
    /// every string in "imagePaths": [...] is judged against "imagePaths".
    /// </summary>
    private static bool RewritePathValues(
        JsonNode node,
        string? jsonDocumentPath,
        string? parentKey)
    {
        var changed = false;

        switch (node)
        {
        case JsonObject obj:
            // The members are copied first, so replacing a value inside the loop does not alter
            // the sequence being enumerated.
            foreach (var pair in obj.ToList())
            {
                if (pair.Value is JsonValue val &&
                    val.TryGetValue<string>(out var strValue) &&
                    ShouldResolveJsonPath(pair.Key, strValue, jsonDocumentPath, out var resolvedValue))
                {
                    obj[pair.Key] = resolvedValue;
                    changed = true;
                    continue;
                }

                // Non-string values are walked with this member's key. Number and boolean values
                // contain nothing and report no change.
                if (pair.Value != null)
                    changed |= RewritePathValues(pair.Value, jsonDocumentPath, pair.Key);
            }
            break;

        case JsonArray arr:
            // Array elements are replaced by index and inherit the parent key instead of a key of
            // their own.
            for (var i = 0; i < arr.Count; i++)
            {
                var item = arr[i];

                if (item is JsonValue val &&
                    val.TryGetValue<string>(out var strValue) &&
                    ShouldResolveJsonPath(parentKey, strValue, jsonDocumentPath, out var resolvedValue))
                {
                    arr[i] = resolvedValue;
                    changed = true;
                    continue;
                }

                if (item != null)
                    changed |= RewritePathValues(item, jsonDocumentPath, parentKey);
            }
            break;
        }

        return changed;
    }

    /// <summary>
    /// Returns true only when the value should be replaced. resolved is always assigned, holding
    /// the original value when the result is false.
    /// </summary>
    private static bool ShouldResolveJsonPath(
        string? key,
        string? value,
        string? jsonDocumentPath,
        out string resolved)
    {
        resolved = value ?? string.Empty;

        // Aliases and web URLs stay as written, so consumers receive them unexpanded.
        if (string.IsNullOrWhiteSpace(value) ||
            CollectionPathAliasService.IsAliasReference(value) ||
            IsWebUrl(value))
        {
            return false;
        }

        var candidate = Environment.ExpandEnvironmentVariables(
            value.Trim().Trim('"'));

        bool isRooted;

        try
        {
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) &&
                uri.IsFile)
            {
                candidate = uri.LocalPath;
            }

            // A malformed file URI or path counts as not rooted instead of throwing.
            isRooted = Path.IsPathRooted(candidate);
        }
        catch
        {
            isRooted = false;
        }

        // Relative values are considered only when the key sounds path-like or the value itself
        // looks like a path. Under key "title", "Notes" is skipped but "cover.png" is considered
        // because of its extension.
        var looksLikePath =
            IsDependencyPathKey(key) ||
            LooksLikeRelativeDependencyPath(value);

        if (!CollectionPathAliasService.IsAliasReference(value) &&
            !isRooted &&
            !looksLikePath)
        {
            return false;
        }

        // Resolve receives the original value and repeats its own trimming, expansion and URI
        // conversion.
        var resolvedPath = Resolve(value, jsonDocumentPath);

        if (string.IsNullOrWhiteSpace(resolvedPath))
            return false;

        // A relative value is rewritten only if its resolved target exists, so Resolve's unchecked
        // fallback candidate never reaches the JSON. Rooted values are rewritten even when
        // missing.
        if (!isRooted &&
            !CollectionPathAliasService.IsAliasReference(value) &&
            !File.Exists(resolvedPath) &&
            !Directory.Exists(resolvedPath))
        {
            return false;
        }

        resolved = Path.GetFullPath(resolvedPath);

        // The comparison ignores case, so a value that differs from its full form only in letter
        // case, such as c:\x\a.png against C:\x\a.png, is left as written.
        return !string.Equals(
            value,
            resolved,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Underscores and hyphens are removed before the substring checks. "image_path", "ImageFile"
    /// and "source-folder" all match, and so does "profile" because it contains "file"; "caption"
    /// does not.
    /// </summary>
    private static bool IsDependencyPathKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;

        var normalized = key
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);

        return normalized.Contains("path", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("file", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("image", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("document", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("folder", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("directory", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A value counts as a path if it starts with a dot, contains either slash, or has an
    /// extension. "a/b" and "v1.2" count; "Notes" does not.
    /// </summary>
    private static bool LooksLikeRelativeDependencyPath(string value)
    {
        var trimmed = value.Trim();

        if (trimmed.StartsWith(".", StringComparison.Ordinal) ||
            trimmed.Contains('\\') ||
            trimmed.Contains('/'))
        {
            return true;
        }

        try
        {
            // Any exception from GetExtension is treated as not a path.
            return !string.IsNullOrWhiteSpace(Path.GetExtension(trimmed));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Normalizes path-like strings inside CalteMex JSON. Ordinary text values are left
    /// unchanged because only rooted paths are converted.
    /// </summary>
    public static string? NormalizeJsonPathsForStorage(
        string? json,
        string? jsonDocumentPath = null,
        bool normalizeCollectionPaths = true)
        {
            // The flow mirrors ResolveJsonPathsForRuntime, but only rooted values are converted,
            // with no key context and no existence checks.
            if (string.IsNullOrWhiteSpace(json))
                return json;

            JsonNode? root;

            try
            {
                root = JsonNode.Parse(json);
            }
            catch (JsonException)
            {
                return json;
            }

            if (root == null)
                return json;

            // This call goes to the bool overload, which passes every string to TryNormalize
            // regardless of its key.
            if (!RewritePathValues(
                    root,
                    jsonDocumentPath,
                    normalizeCollectionPaths))
            {
                return json;
            }

            return root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        /// <summary>
        /// Recurses through objects and arrays, replacing each string that TryNormalize converts
        /// and reporting whether anything changed.
        /// </summary>
        private static bool RewritePathValues(
            JsonNode node,
            string? jsonDocumentPath,
            bool normalizeCollectionPaths)
        {
            var changed = false;

            switch (node)
            {
            case JsonObject obj:
                foreach (var pair in obj.ToList())
                {
                    if (pair.Value is JsonValue val &&
                        val.TryGetValue<string>(
                            out var strValue) &&
                        TryNormalize(
                            strValue,
                            jsonDocumentPath,
                            normalizeCollectionPaths,
                            out var normalized))
                    {
                        obj[pair.Key] = normalized;
                        changed = true;
                        continue;
                    }

                    if (pair.Value != null)
                    {
                        changed |=
                            RewritePathValues(
                                pair.Value,
                                jsonDocumentPath,
                                normalizeCollectionPaths);
                    }
                }

                break;

            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    var item = arr[i];
                    if (item is JsonValue val &&
                        val.TryGetValue<string>(
                            out var strValue) &&
                        TryNormalize(
                            strValue,
                            jsonDocumentPath,
                            normalizeCollectionPaths,
                            out var normalized))
                    {
                        arr[i] = normalized;
                        changed = true;
                        continue;
                    }

                    if (item != null)
                    {
                        changed |=
                            RewritePathValues(
                                item,
                                jsonDocumentPath,
                                normalizeCollectionPaths);
                    }
                }

                break;
            }

            return changed;
        }

        /// <summary>
        /// Converts a rooted value to a portable form. It returns true only when the new text
        /// differs, by ordinal comparison, from the original.
        /// </summary>
        private static bool TryNormalize(
            string? value,
            string? jsonDocumentPath,
            bool normalizeCollectionPaths,
            out string normalized)
        {
            normalized = value ?? string.Empty;

            // Aliases, web URLs and blank values are already as portable as they can be.
            if (string.IsNullOrWhiteSpace(value) ||
                CollectionPathAliasService.IsAliasReference(value) ||
                IsWebUrl(value))
                return false;

            var candidate =
                Environment.ExpandEnvironmentVariables(
                    value.Trim().Trim('"'));

            try
            {
                if (Uri.TryCreate(
                        candidate,
                        UriKind.Absolute,
                        out var uri) &&
                    uri.IsFile)
                {
                    candidate = uri.LocalPath;
                }

                // Relative values are treated as already portable and are never rewritten.
                if (!Path.IsPathRooted(candidate))
                    return false;

                var absolute =
                    Path.GetFullPath(candidate);

                // The root order matches NormalizeForStorage. With normalizeCollectionPaths false,
                // the Data folder step and the alias step are skipped, but the shared root and
                // application folder still apply.
                if (normalizeCollectionPaths &&
                    CollectionDataPathProvider.IsWithinDataFolder(
                        absolute) &&
                    !string.IsNullOrWhiteSpace(
                        CollectionDataPathProvider.DataFolder))
                {
                    normalized = NormalizeSeparators(
                        Path.GetRelativePath(
                            CollectionDataPathProvider.DataFolder,
                            absolute));
                    // The ordinal, case-sensitive comparison here differs from the
                    // case-insensitive comparison used for runtime resolution.
                    return !string.Equals(
                        value,
                        normalized,
                        StringComparison.Ordinal);
                }

                if (CollectionDataPathProvider.IsWithinFolder(
                        absolute,
                        CalteMexStoragePaths.SharedDataRoot))
                {
                    normalized = NormalizeSeparators(
                        Path.GetRelativePath(
                            CalteMexStoragePaths.SharedDataRoot,
                            absolute));
                    return !string.Equals(
                        value,
                        normalized,
                        StringComparison.Ordinal);
                }

                if (CollectionDataPathProvider.IsWithinFolder(
                        absolute,
                        ApplicationFolder))
                {
                    normalized = NormalizeSeparators(
                        Path.GetRelativePath(
                            ApplicationFolder,
                            absolute));
                    return !string.Equals(
                        value,
                        normalized,
                        StringComparison.Ordinal);
                }

                // The alias service's result is accepted only if it is an alias reference, so a
                // path outside every root is otherwise left rooted.
                if (normalizeCollectionPaths)
                {
                    var aliased =
                        CollectionPathAliasService.NormalizeForStorage(
                            absolute);

                    if (CollectionPathAliasService
                        .IsAliasReference(aliased))
                    {
                        normalized = aliased;

                        return !string.Equals(
                            value,
                            normalized,
                            StringComparison.Ordinal);
                    }
                }

                // A rooted path outside all roots, with no alias available, keeps its original
                // text.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the first segment, reading left to right, that equals one of the listed names
        /// ignoring case. rootName takes the listed spelling, and suffix holds the remaining
        /// segments joined with the platform separator. For "images/Documents/x.bmp" this gives
        /// "Images" and "Documents\x.bmp"; with no match, both stay null.
        /// </summary>
        private static void SplitAtDependencyFolder(
            string normalizedPath,
            out string? rootName,
            out string? suffix)
        {
            rootName = null;
            suffix = null;

            var dependencyFolders = new[]
            {
                "Images",
                "Documents",
                "Taxonomy",
                "Dropdown",
                "Geology",
                "Exhibitions",
                "FieldSessions",
                "Fossils",
                "Sites"
            };

            // Empty entries are removed, so doubled or leading separators produce no empty
            // segments.
            var parts = normalizedPath.Split(
                new[]
                {
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                },
                StringSplitOptions.RemoveEmptyEntries);

            for (var index = 0; index < parts.Length; index++)
            {
                var part = parts[index];

                var matchedFolder =
                    dependencyFolders.FirstOrDefault(
                        folder => string.Equals(
                            folder,
                            part,
                            StringComparison.OrdinalIgnoreCase));

                if (matchedFolder == null)
                    continue;

                rootName = matchedFolder;
                // A match on the last segment yields an empty suffix, not null, which the walk in
                // Resolve treats as the folder itself.
                suffix = index + 1 < parts.Length
                    ? Path.Combine(
                        parts.Skip(index + 1).ToArray())
                    : string.Empty;
                return;
            }
        }

        /// <summary>
        /// Yields base folders in a fixed order: document folder, preferred folders, collection
        /// Data folder, shared data root, application folder, current directory. Folders already
        /// yielded are skipped, compared ignoring case.
        /// </summary>
        private static IEnumerable<string> EnumerateBaseFolders(
        string? documentPath,
        IEnumerable<string> preferredFolders)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Use only the directory containing the current document/project file.
        var documentFolder = GetExistingDirectoryFromPath(documentPath);
        if (!string.IsNullOrWhiteSpace(documentFolder) &&
            visited.Add(documentFolder))
        {
            yield return documentFolder;
        }

        foreach (var folder in preferredFolders)
        {
            if (string.IsNullOrWhiteSpace(folder))
                continue;

            // A relative preferred folder is resolved against the current directory.
            var fullFolder = Path.GetFullPath(folder);
            if (visited.Add(fullFolder))
                yield return fullFolder;
        }

        // The Data folder of the currently open collection.
        if (!string.IsNullOrWhiteSpace(
                CollectionDataPathProvider.DataFolder))
        {
            var collectionDataFolder = Path.GetFullPath(
                CollectionDataPathProvider.DataFolder);

            if (visited.Add(collectionDataFolder))
                yield return collectionDataFolder;
        }

        // Also resolve against the shared data folder.
        var sharedDataRoot =
            CalteMexStoragePaths.SharedDataRoot;

        // The shared root is added as given, without GetFullPath, so duplicate detection compares
        // its exact text.
        if (!string.IsNullOrWhiteSpace(sharedDataRoot) &&
            visited.Add(sharedDataRoot))
        {
            yield return sharedDataRoot;
        }

        var applicationFolder = ApplicationFolder;
        if (visited.Add(applicationFolder))
            yield return applicationFolder;

        // The process's current directory is the last place searched.
        if (!string.IsNullOrWhiteSpace(Environment.CurrentDirectory))
        {
            var currentFolder = Path.GetFullPath(Environment.CurrentDirectory);
            if (visited.Add(currentFolder))
                yield return currentFolder;
        }
    }

    // Used by the bounded fallback resolution: skips the collection Data folder
    // and ignores preferred folders that are not valid paths.
    private static IEnumerable<string> EnumerateFallbackFolders(
        string? documentPath,
        IEnumerable<string> preferredFolders)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var documentFolder = GetExistingDirectoryFromPath(documentPath);
        if (!string.IsNullOrWhiteSpace(documentFolder) &&
            visited.Add(documentFolder))
        {
            yield return documentFolder;
        }

        foreach (var folder in preferredFolders)
        {
            if (string.IsNullOrWhiteSpace(folder))
                continue;

            string fullFolder;

            try
            {
                fullFolder = Path.GetFullPath(folder);
            }
            catch
            {
                continue;
            }

            if (visited.Add(fullFolder))
                yield return fullFolder;
        }

        var sharedDataRoot =
            CalteMexStoragePaths.SharedDataRoot;

        if (!string.IsNullOrWhiteSpace(sharedDataRoot) &&
            visited.Add(sharedDataRoot))
        {
            yield return sharedDataRoot;
        }

        var applicationFolder = ApplicationFolder;
        if (visited.Add(applicationFolder))
            yield return applicationFolder;

        if (!string.IsNullOrWhiteSpace(Environment.CurrentDirectory))
        {
            var currentFolder = Path.GetFullPath(Environment.CurrentDirectory);
            if (visited.Add(currentFolder))
                yield return currentFolder;
        }
    }

    /// <summary>
    /// An existing directory is returned as it is. Otherwise the parent of the path is returned
    /// whether or not that file exists, so D:\P\proj.cmx gives D:\P. A root path yields null from
    /// GetDirectoryName.
    /// </summary>
    private static string? GetExistingDirectoryFromPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            var full = Path.GetFullPath(path);
            return Directory.Exists(full)
                ? full
                : Path.GetDirectoryName(full);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// On Windows this turns / into \. On Unix-like systems both separator properties are '/', so
    /// backslashes are left in place.
    /// </summary>
    private static string NormalizeSeparators(string path)
    {
        return path.Replace(
            Path.AltDirectorySeparatorChar,
            Path.DirectorySeparatorChar);
    }
    
    /// <summary>
    /// Only http, https and ftp count; other schemes such as mailto fall through to path handling.
    /// Relative strings fail the absolute parse and return false.
    /// </summary>
    private static bool IsWebUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               !uri.IsFile &&
               (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase));
    }
}
