/*
 * Turns one named dropdown inside a JSON file into a list of DropdownItem2 values, with two
 * process-wide caches in front of the disk. LoadDropdownItems first looks for a finished item list
 * keyed by full path, dropdown key and options signature; on a miss ReadRootElement supplies the
 * parsed document from its own cache keyed by the path as given. Both caches trust an entry only
 * while the file's write time and length still match, and item lists are copied in and out.
 */
using CalteMex.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using WinFormsMdiPrototype;

namespace CalteMex.UI
{
    public static class GenericDropdownLoader
    {
        private sealed class RootElementCacheEntry
        {
            public string FilePath { get; init; } = string.Empty;
            public DateTime LastWriteTimeUtc { get; init; }
            public long FileLength { get; init; }
            public JsonElement RootElement { get; init; }
        }

        private sealed class DropdownItemsCacheEntry
        {
            public string FilePath { get; init; } = string.Empty;
            public string DropdownKey { get; init; } = string.Empty;
            public string OptionsSignature { get; init; } = string.Empty;
            public DateTime LastWriteTimeUtc { get; init; }
            public long FileLength { get; init; }
            public List<DropdownItem2> Items { get; init; } = new();
        }

        /// <summary>
        /// Keys ignore case and are the path exactly as callers pass it, so two spellings of one
        /// file get separate entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RootElementCacheEntry> _jsonCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, DropdownItemsCacheEntry> _dropdownItemsCache = new(StringComparer.OrdinalIgnoreCase);

        public static List<DropdownItem2> LoadDropdownItems(
            string dropdownJsonPath,
            string dropdownKey,
            DropdownDataSourceOptions options = null)
        {
            // Null options means all defaults; Normalize restores any name set to null before the
            // names are used as lookups.
            options ??= new DropdownDataSourceOptions();
            options.Normalize();

            try
            {
                // Blank arguments, paths the dropdown-folder check rejects and missing files give
                // an empty list without touching either cache.
                if (string.IsNullOrWhiteSpace(dropdownJsonPath) ||
                    string.IsNullOrWhiteSpace(dropdownKey) ||
                    !CollectionDataPathProvider.IsWithinDropdownFolder(dropdownJsonPath) ||
                    !File.Exists(dropdownJsonPath))
                {
                    return new List<DropdownItem2>();
                }

                // Write time and length form the stamp both caches compare; a change to either
                // turns older entries into misses.
                var fileInfo = new FileInfo(dropdownJsonPath);
                var lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                var fileLength = fileInfo.Length;
                var optionsSignature = options.BuildCacheSignature();
                var cacheKey = BuildDropdownItemsCacheKey(dropdownJsonPath, dropdownKey, optionsSignature);

                if (_dropdownItemsCache.TryGetValue(cacheKey, out var itemCacheEntry) &&
                    itemCacheEntry != null &&
                    itemCacheEntry.LastWriteTimeUtc == lastWriteTimeUtc &&
                    itemCacheEntry.FileLength == fileLength)
                {
                    return CloneItems(itemCacheEntry.Items);
                }

                var root = ReadRootElement(dropdownJsonPath, lastWriteTimeUtc, fileLength);

                // The path through the JSON is root, dropdowns object, named dropdown, items
                // array; any missing step gives an uncached empty list.
                if (!root.TryGetProperty(options.DropdownsPropertyName, out var dropdownsElement))
                {
                    return new List<DropdownItem2>();
                }

                if (!dropdownsElement.TryGetProperty(dropdownKey, out var targetDropdown))
                {
                    return new List<DropdownItem2>();
                }

                if (!targetDropdown.TryGetProperty(options.ItemsPropertyName, out var itemsElement) ||
                    itemsElement.ValueKind != JsonValueKind.Array)
                {
                    return new List<DropdownItem2>();
                }

                var items = new List<DropdownItem2>();

                foreach (var entry in itemsElement.EnumerateArray())
                {
                    // Each value comes from the entry itself or else from its fields object; a
                    // missing value becomes an empty string.
                    var id = GetStringValue(entry, options.IdPropertyName, options.FieldsPropertyName);
                    var label = GetStringValue(entry, options.LabelPropertyName, options.FieldsPropertyName);
                    var description = GetStringValue(entry, options.DescriptionPropertyName, options.FieldsPropertyName);

                    var nestedRootKey = GetStringValue(entry, options.NestedRootKey, options.FieldsPropertyName);

                    // Entries with an empty or whitespace label are dropped even when they have an
                    // id, so the list can be shorter than the array.
                    if (string.IsNullOrWhiteSpace(label))
                    {
                        continue;
                    }

                    items.Add(new DropdownItem2
                    {
                        Id = id,
                        OriginalId = id,
                        Label = label,
                        Description = description,
                        IsMissing = false,
                        NestedRootKey = nestedRootKey
                    });
                }

                // The cache keeps its own copy, so the list returned below and the cached one
                // share no objects.
                var cacheEntry = new DropdownItemsCacheEntry
                {
                    FilePath = dropdownJsonPath,
                    DropdownKey = dropdownKey,
                    OptionsSignature = optionsSignature,
                    LastWriteTimeUtc = lastWriteTimeUtc,
                    FileLength = fileLength,
                    Items = CloneItems(items)
                };

                _dropdownItemsCache.AddOrUpdate(cacheKey, cacheEntry, (_, __) => cacheEntry);

                return items;
            }
            catch
            {
                // Any exception, such as from unreadable or malformed JSON or a root that is not
                // an object, yields an empty list.
                return new List<DropdownItem2>();
            }
        }

        /// <summary>
        /// Returns the full path of root plus name plus .json only if it stays inside root and
        /// exists; otherwise null, also on exceptions.
        /// </summary>
        public static string ResolveDropdownJsonPath(string repositoryRoot, string fileNameWithoutExtension)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(repositoryRoot) || string.IsNullOrWhiteSpace(fileNameWithoutExtension))
                {
                    return null;
                }

                var root = Path.GetFullPath(repositoryRoot);
                // GetFullPath resolves segments such as .. first, so the folder check judges where
                // the name really points.
                var candidate = Path.GetFullPath(Path.Combine(root, fileNameWithoutExtension + ".json"));

                if (!CollectionDataPathProvider.IsWithinFolder(candidate, root))
                {
                    return null;
                }

                return File.Exists(candidate) ? candidate : null;
            }
            catch
            {
                return null;
            }
        }

        public static void ClearCache()
        {
            _jsonCache.Clear();
            _dropdownItemsCache.Clear();
        }

        public static void ClearCache(string dropdownJsonPath)
        {
            if (string.IsNullOrWhiteSpace(dropdownJsonPath))
            {
                return;
            }

            // The parsed-document map is keyed by the raw path, so only this spelling, ignoring
            // case, is removed there.
            _jsonCache.TryRemove(dropdownJsonPath, out _);

            // Item keys start with the full path and ||, so a prefix match removes every dropdown
            // key and options signature for this file.
            var normalizedPath = NormalizeCacheKeyPart(dropdownJsonPath);

            foreach (var key in _dropdownItemsCache.Keys.ToList())
            {
                if (key.StartsWith(normalizedPath + "||", StringComparison.OrdinalIgnoreCase))
                {
                    _dropdownItemsCache.TryRemove(key, out _);
                }
            }
        }

        private static JsonElement ReadRootElement(string dropdownJsonPath, DateTime lastWriteTimeUtc, long fileLength)
        {
            if (_jsonCache.TryGetValue(dropdownJsonPath, out var cacheEntry) &&
                cacheEntry != null &&
                cacheEntry.LastWriteTimeUtc == lastWriteTimeUtc &&
                cacheEntry.FileLength == fileLength)
            {
                return cacheEntry.RootElement;
            }

            var json = File.ReadAllText(dropdownJsonPath);
            // Comments are skipped and trailing commas accepted, so hand-edited files with either
            // still parse.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // Clone gives an element that stays valid after the using declaration disposes the
            // document.
            var clonedRoot = doc.RootElement.Clone();

            var newEntry = new RootElementCacheEntry
            {
                FilePath = dropdownJsonPath,
                LastWriteTimeUtc = lastWriteTimeUtc,
                FileLength = fileLength,
                RootElement = clonedRoot
            };

            _jsonCache.AddOrUpdate(dropdownJsonPath, newEntry, (_, __) => newEntry);
            // After a fresh parse, item lists built earlier for any dropdown key of this file are
            // dropped and get rebuilt from this content.
            ClearItemsCacheForFile(dropdownJsonPath);
            return clonedRoot;
        }

        private static void ClearItemsCacheForFile(string dropdownJsonPath)
        {
            var normalizedPath = NormalizeCacheKeyPart(dropdownJsonPath);

            foreach (var key in _dropdownItemsCache.Keys.ToList())
            {
                if (key.StartsWith(normalizedPath + "||", StringComparison.OrdinalIgnoreCase))
                {
                    _dropdownItemsCache.TryRemove(key, out _);
                }
            }
        }

        /// <summary>
        /// Example: C:\data\dd.json, key Colors and default options give
        /// C:\data\dd.json||Colors||Dropdowns|Items|Id|Label|Description|Fields|RootKey.
        /// </summary>
        private static string BuildDropdownItemsCacheKey(string path, string dropdownKey, string optionsSignature)
        {
            return $"{NormalizeCacheKeyPart(path)}||{dropdownKey}||{optionsSignature}";
        }

        /// <summary>
        /// A full path lets relative and absolute spellings of one file share a key; if resolution
        /// throws, the trimmed input is used.
        /// </summary>
        private static string NormalizeCacheKeyPart(string value)
        {
            try
            {
                return Path.GetFullPath(value).Trim();
            }
            catch
            {
                return value.Trim();
            }
        }

        /// <summary>
        /// Makes new DropdownItem2 objects carrying Id, OriginalId, Label, Description, IsMissing
        /// and NestedRootKey, so copies share no objects with source.
        /// </summary>
        private static List<DropdownItem2> CloneItems(List<DropdownItem2> source)
        {
            var cloned = new List<DropdownItem2>(source.Count);

            foreach (var item in source)
            {
                cloned.Add(new DropdownItem2
                {
                    Id = item.Id,
                    OriginalId = item.OriginalId,
                    Label = item.Label,
                    Description = item.Description,
                    IsMissing = item.IsMissing,
                    NestedRootKey = item.NestedRootKey
                });
            }

            return cloned;
        }

        /// <summary>
        /// A property directly on the entry wins over the fields object;
        /// {"Label":"A","Fields":{"Label":"B"}} gives A.
        /// </summary>
        private static string GetStringValue(JsonElement entry, string propertyName, string fieldsPropertyName)
        {
            if (entry.TryGetProperty(propertyName, out var direct))
            {
                // A JSON null gives an empty string; a number or other non-string kind makes
                // GetString throw.
                return direct.GetString() ?? string.Empty;
            }

            if (entry.TryGetProperty(fieldsPropertyName, out var fields) &&
                fields.ValueKind == JsonValueKind.Object &&
                fields.TryGetProperty(propertyName, out var nested))
            {
                return nested.GetString() ?? string.Empty;
            }

            return string.Empty;
        }
    }
}
