/*
 * Builds an in-memory list of specimen records from every JSON file under the fossils folder and
 * its subfolders. A file is kept only if it has a record identity section with a usable GUID
 * unique id. Files that fail to read or parse are skipped. Optional location-tracking fields
 * supply home and current location, status and dates. Both lookups search the cached list, which
 * is built on first use and rebuilt only when a caller passes forceReload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Storage;

namespace PhoneScanner
{
    internal sealed class FossilIndex
    {
        private readonly CollectionPaths _paths;

        /// <summary>
        /// Null until the first load; afterwards it holds the last built list, even an empty one,
        /// so repeat calls skip the disk.
        /// </summary>
        private List<SpecimenRecord> _cache;

        public FossilIndex(CollectionPaths paths)
        {
            _paths = paths ?? throw new ArgumentNullException("paths");
        }

        /// <summary>
        /// A reload replaces the cache even when it finds no files, so records from earlier loads
        /// can disappear.
        /// </summary>
        public IReadOnlyList<SpecimenRecord> LoadRecords(bool forceReload = false)
        {
            if (!forceReload && _cache != null)
            {
                return _cache;
            }

            List<SpecimenRecord> records = new List<SpecimenRecord>();

            // A missing folder is cached as an empty result, so later calls without forceReload
            // will not notice the folder once it exists.
            if (!Directory.Exists(_paths.FossilsFolder))
            {
                return _cache = records;
            }

            IEnumerable<string> files = Directory.EnumerateFiles(_paths.FossilsFolder, "*.json", SearchOption.AllDirectories);

            foreach (string filePath in files)
            {
                try
                {
                    string json = SharedJsonFileStore.ReadText(filePath);

                    // Lenient parsing lets hand-edited files that contain comments or a trailing
                    // comma still load.
                    JsonDocumentOptions options = new JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip
                    };

                    using JsonDocument document = JsonDocument.Parse(json, options);

                    JsonElement root = document.RootElement;

                    if (!TryGetProperty(root, "record_identity", out JsonElement identity))
                    {
                        continue;
                    }

                    // A missing, non-string, unparseable or empty id drops the whole file, because
                    // the id is what FindBySpecimenId matches on.
                    if (!TryGetGuid(identity, "unique_id", out Guid specimenId) || specimenId == Guid.Empty)
                    {
                        continue;
                    }

                    string inventoryNumber = GetString(identity, "inventory_number");
                    string title = GetString(identity, "record_title");

                    Guid? homeLocationId = null;
                    Guid? currentLocationId = null;
                    string status = "Unassigned";
                    DateTimeOffset? locationSince = null;
                    DateTimeOffset? expectedReturnDate = null;

                    if (TryGetProperty(root, "location_tracking", out JsonElement tracking))
                    {
                        if (TryGetGuid(tracking, "home_location_id", out Guid homeId))
                        {
                            homeLocationId = homeId;
                        }

                        if (TryGetGuid(tracking, "current_location_id", out Guid currentId))
                        {
                            currentLocationId = currentId;
                        }

                        status = GetString(tracking, "status");

                        // A blank or absent status also falls back to "Unassigned", while a
                        // non-string value such as 3 is kept as its JSON text "3".
                        if (string.IsNullOrWhiteSpace(status))
                        {
                            status = "Unassigned";
                        }

                        locationSince = GetDateTimeOffset(tracking, "location_since");
                        expectedReturnDate = GetDateTimeOffset(tracking, "expected_return_date");
                    }

                    records.Add(new SpecimenRecord(filePath, specimenId, inventoryNumber, title, homeLocationId, currentLocationId, status, locationSince, expectedReturnDate));
                }
                catch
                {
                    // Ignore individual unreadable fossil records so the
                    // location index can still build.
                }
            }

            return _cache = records;
        }

        /// <summary>
        /// Scans the list in load order and returns null if nothing matches, or the first match if
        /// several files share the id.
        /// </summary>
        public SpecimenRecord FindBySpecimenId(Guid id, bool forceReload = false)
        {
            return LoadRecords(forceReload).FirstOrDefault(record => record.SpecimenId == id);
        }

        public SpecimenRecord FindByInventoryNumber(string inventoryNumber, bool forceReload = false)
        {
            // Null becomes empty and the input is trimmed, so " A-12 " matches a stored "a-12". A
            // blank input returns null without loading anything.
            string value = (inventoryNumber ?? string.Empty).Trim();

            if (value.Length == 0)
            {
                return null;
            }

            return LoadRecords(forceReload).FirstOrDefault(record => string.Equals(record.InventoryNumber, value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first property whose name matches ignoring case, so "Record_Identity" is
        /// accepted. A non-object element yields false.
        /// </summary>
        private static bool TryGetProperty(
            JsonElement element,
            string name,
            out JsonElement value
        ) {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = property.Value;
                        return true;
                    }
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Succeeds only when the property holds a string that parses as a GUID.
        /// </summary>
        private static bool TryGetGuid(JsonElement element, string name, out Guid value)
        {
            value = Guid.Empty;

            return TryGetProperty(element, name, out JsonElement property)
                && property.ValueKind == JsonValueKind.String
                && Guid.TryParse(property.GetString(), out value);
        }

        private static string GetString(JsonElement element, string name)
        {
            if (!TryGetProperty(element, name, out JsonElement property))
            {
                return string.Empty;
            }

            // A number or object is returned as its JSON text instead of failing.
            return property.ValueKind == JsonValueKind.String
                ? property.GetString() ?? string.Empty
                : property.ToString();
        }

        /// <summary>
        /// Returns null when the property is missing, is not a string or cannot be parsed. Parsing
        /// uses the current culture's date formats.
        /// </summary>
        private static DateTimeOffset? GetDateTimeOffset(JsonElement element, string name)
        {
            if (!TryGetProperty(element, name, out JsonElement property) || property.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return DateTimeOffset.TryParse(property.GetString(), out DateTimeOffset parsed)
                ? parsed
                : null;
        }
    }
}
