/*
 * Walks every .json file under a collection folder and its subfolders, parses each one, and pulls
 * an inventory number, genus, site code and GPS coordinates from fixed property paths. Scan drives
 * the loop: GetStringPath resolves each nested path, ParseDouble turns the coordinate strings into
 * numbers, and FilterMatch keeps only files whose genus and site code contain the requested text.
 * A file that fails to open or parse is skipped, and the only state kept between calls is the root
 * path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CalteMex.UI
{
    public sealed class FossilJsonScanner
    {
        /// <summary>
        /// Root folder to scan; its existence is checked only when Scan runs, not here.
        /// </summary>
        private readonly string _root;

        public FossilJsonScanner(string collectionRoot)
        {
            _root = collectionRoot;
        }

        /// <summary>
        /// One matching file: Id holds the full path of the JSON file, and Genus, SiteCode, Lat and
        /// Lng stay null when their paths are absent or hold no string.
        /// </summary>
        public sealed class FossilHit
        {
            public string Id { get; set; } = "";
            public string Inventory { get; set; }
            public string Genus { get; set; }
            public string SiteCode { get; set; }
            public double? Lat { get; set; }
            public double? Lng { get; set; }
        }

        /// <summary>
        /// Null filters become empty, and an empty filter matches every file. Filters are trimmed,
        /// so " mammut " becomes "mammut" and matches a genus of "Mammuthus". Throws
        /// DirectoryNotFoundException when the root is missing at call time.
        /// </summary>
        public List<FossilHit> Scan(string genusFilter, string siteCodeFilter)
        {
            genusFilter = (genusFilter ?? "").Trim();
            siteCodeFilter = (siteCodeFilter ?? "").Trim();

            string efectiveFilterGenesys = (genusFilter.Length == 0) ? "" : genusFilter;
            string efectiveFilterSitecode = (siteCodeFilter.Length == 0) ? "" : siteCodeFilter;

            var results = new List<FossilHit>();

            if (!Directory.Exists(_root))
                throw new DirectoryNotFoundException("Collection root not found: " + _root);

            // AllDirectories makes nested folders part of the scan.
            foreach (var jsonPath in Directory.EnumerateFiles(
                         _root,
                         "*.json",
                         SearchOption.AllDirectories))
            {
                // Any exception for one file, whether it is unreadable or holds invalid JSON,
                // drops only that file and the scan goes on.
                try
                {
                    using var fs = File.OpenRead(jsonPath);
                    using var doc = JsonDocument.Parse(fs);
                    var root = doc.RootElement;


                    // Tries record_identity.inventory_number, then
                    // source_and_assets.source.primary_id, then the file name, so Inventory is
                    // never null: "MX-001.json" with neither path gives "MX-001".
                    var inventoryRecord = GetStringPath(
                    root,
                     "record_identity",
                     "inventory_number") ?? GetStringPath(root,
                        "source_and_assets",
                        "source",
                        "primary_id") ??
                        Path.GetFileNameWithoutExtension(jsonPath);

                    // Both key spellings are tried because TryGetProperty matches names
                    // case-sensitively.
                    var genus =
                        GetStringPath(root,
                            "taxonomy_and_identification",
                            "scientific_classification",
                            "genus") ??
                        GetStringPath(root,
                            "taxonomy_and_identification",
                            "scientific_classification",
                            "Genus");

                    var siteCode =
                        GetStringPath(root,
                            "ai_extensions",
                            "decoded_filename_fields",
                            "SiteCode") ??
                        GetStringPath(root,
                            "geology_and_context",
                            "lithostratigraphy",
                            "locality");

                    // Coordinates are read only when stored as JSON strings; a numeric latitude
                    // such as 19.4 makes GetStringPath return null, so Lat stays null.
                    var latStr = GetStringPath(root,
                        "provenance",
                        "gps_coordinates",
                        "latitude");

                    var lngStr = GetStringPath(root,
                        "provenance",
                        "gps_coordinates",
                        "longitude");

                    var lat = ParseDouble(latStr);
                    var lng = ParseDouble(lngStr);

                    // Filters run after extraction; when a genus filter is set, a file with no
                    // genus is dropped.
                    if (!FilterMatch(genus, efectiveFilterGenesys))
                        continue;

                    if (!FilterMatch(siteCode, efectiveFilterSitecode))
                        continue;

                    results.Add(new FossilHit
                    {
                        Id = jsonPath,
                        Inventory = inventoryRecord,
                        Genus = genus,
                        SiteCode = siteCode,
                        Lat = lat,
                        Lng = lng
                    });
                }
                catch
                {
                    // JSON corrupto -> se ignora
                }
            }

            return results;
        }

        // ------------------------
        // Helpers
        // ------------------------

        private static bool FilterMatch(string value, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return true;

            if (String.IsNullOrWhiteSpace(value))
                return false;

            return value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The invariant culture is tried first, so "19.43" reads as 19.43 on any machine. "19,43"
        /// fails there and is parsed by the current culture instead, giving 19.43 where the comma
        /// is the decimal separator.
        /// </summary>
        private static double? ParseDouble(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            // JSON normalmente usa punto decimal
            if (double.TryParse(s,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var v))
                return v;

            // Fallback por cultura local
            if (double.TryParse(s,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out v))
                return v;

            return null;
        }

        /// <summary>
        /// Steps one property per name and returns null when an intermediate value is not an
        /// object, a name is missing, or the final value is not a JSON string.
        /// </summary>
        private static string? GetStringPath(JsonElement root, params string[] path)
        {
            var element = root;

            foreach (var part in path)
            {
                if (element.ValueKind != JsonValueKind.Object)
                    return null;

                if (!element.TryGetProperty(part, out var next))
                    return null;

                element = next;
            }

            return element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
        }
    }
}
