/*
 * Loads taxonomy records for seven ranks from JSON, taken either from one combined file or from
 * seven per-rank files. Each rank gets two case-insensitive indexes: one from key to record, and
 * one from name to key. ResolveLineage picks a starting record by rank and key or name, then
 * follows ParentKey links upward to kingdom to build a TaxonLineage for the classification
 * control. The combined-file path returns quietly, leaving the lookup empty, when the file is
 * missing or outside the taxonomy folder. The per-rank path throws in those cases. For a duplicate
 * key the last record loaded wins; for a duplicate name the first key seen wins.
 */
using System;
using CalteMex.ProfileSupport;
using CalteMex.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;
using CalteMex;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;


using System.Linq;




namespace WinFormsMdiPrototype
{
    public sealed class TaxonomyJsonLookup : ScientificClassificationViewControl.ITaxonomyLookup
    {
        /// <summary>
        /// Shared by both loaders. Property names match case-insensitively, so "key", "Key" and
        /// "KEY" all fill TaxonEntry.Key, and JSON comments and trailing commas are tolerated.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
            new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };

        // Fast lookups by Key (GUID)
        private readonly Dictionary<string, TaxonEntry> _kingdomByKey = new Dictionary<string, TaxonEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each rank has its own map, so the same key string can exist in several ranks without
        /// collision; lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, TaxonEntry> _phylumByKey = new Dictionary<string, TaxonEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _classByKey = new Dictionary<string, TaxonEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _orderByKey = new Dictionary<string, TaxonEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _familyByKey = new Dictionary<string, TaxonEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _genusByKey = new Dictionary<string, TaxonEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _speciesByKey = new Dictionary<string, TaxonEntry>(StringComparer.OrdinalIgnoreCase);

        // Secondary indexes so values given as Name instead of Key still resolve
        private readonly Dictionary<string, string> _kingdomKeyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Name maps only point into the matching rank's key map; a name whose key is absent from
        /// that map resolves to nothing.
        /// </summary>
        private readonly Dictionary<string, string> _phylumKeyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _classKeyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _orderKeyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _familyKeyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _genusKeyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _speciesKeyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Combined constructor: single JSON file containing all seven ranks.
        public TaxonomyJsonLookup(string taxonomyJsonPath)
        {
            // Never throws for a missing or out-of-folder path, only for unreadable or malformed
            // JSON; the lookup is then simply empty and every ResolveLineage call returns null.
            LoadCombinedTaxonomyJson(taxonomyJsonPath);
        }

        private void LoadCombinedTaxonomyJson(string path)
        {
            // Checks the folder first, so a path outside the taxonomy folder is rejected before
            // the file system is touched.
            if (!CollectionDataPathProvider.IsWithinTaxonomyFolder(path) || !File.Exists(path))
            {
                return;
            }

            // These settings mirror JsonOpts so the outer document accepts the same comments and
            // trailing commas the per-array deserialization accepts; without them parsing would
            // fail before any array is read.
            var docOpts = new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            // LoadArray copies each array's raw text while the document is still open, so the
            // disposal at the end of this block does not invalidate the loaded records.
            using (var doc = JsonDocument.Parse(File.ReadAllText(path), docOpts))
            {
                // Array names are matched exactly as written. A missing array leaves that rank
                // empty; for example, with no "Genera" array a species still resolves, but its
                // genus and every higher rank come back null.
                LoadArray(doc.RootElement, "Kingdoms", _kingdomByKey, _kingdomKeyByName);
                LoadArray(doc.RootElement, "Phyla", _phylumByKey, _phylumKeyByName);
                LoadArray(doc.RootElement, "Classes", _classByKey, _classKeyByName);
                LoadArray(doc.RootElement, "Orders", _orderByKey, _orderKeyByName);
                LoadArray(doc.RootElement, "Families", _familyByKey, _familyKeyByName);
                LoadArray(doc.RootElement, "Genera", _genusByKey, _genusKeyByName);
                LoadArray(doc.RootElement, "Species", _speciesByKey, _speciesKeyByName);
            }
        }

        private static void LoadArray(JsonElement root, string arrayName, Dictionary<string, TaxonEntry> byKey, Dictionary<string, string> keyByName)
        {
            // A property that is absent or not an array is skipped rather than treated as an
            // error, so partial files still load.
            if (!root.TryGetProperty(arrayName, out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            // The array is re-serialized to text and deserialized as a list so the same
            // case-insensitive options apply as in the per-rank files.
            var list = JsonSerializer.Deserialize<List<TaxonEntry>>(arr.GetRawText(), JsonOpts) ?? new List<TaxonEntry>();
            foreach (var it in list)
            {
                PutIndex(it, byKey, keyByName);
            }
        }

        // Per-rank constructor: points to seven separate JSON files (one per rank).
        public TaxonomyJsonLookup(
            string kingdomsJsonPath,
            string phylaJsonPath,
            string classesJsonPath,
            string ordersJsonPath,
            string familiesJsonPath,
            string generaJsonPath,
            string speciesJsonPath)
        {
            // Load each source into the same maps used for lookups.
            LoadInto(kingdomsJsonPath, _kingdomByKey, _kingdomKeyByName);
            // Ranks load in order, and LoadInto throws on a bad path, so one bad path aborts
            // construction after the earlier ranks have been read.
            LoadInto(phylaJsonPath, _phylumByKey, _phylumKeyByName);
            LoadInto(classesJsonPath, _classByKey, _classKeyByName);
            LoadInto(ordersJsonPath, _orderByKey, _orderKeyByName);
            LoadInto(familiesJsonPath, _familyByKey, _familyKeyByName);
            LoadInto(generaJsonPath, _genusByKey, _genusKeyByName);
            LoadInto(speciesJsonPath, _speciesByKey, _speciesKeyByName);
        }

        /// <summary>
        /// Throws FileNotFoundException only when the profile resolves to a blank path; a non-blank
        /// path that is missing or outside the folder still yields an empty lookup through the
        /// combined constructor.
        /// </summary>
        public static TaxonomyJsonLookup FromActiveCollectionProfile(string taxonomyProfileName)
        {
            string taxonomyJsonPath = ProfileAwareDropdownResolver.ResolveTaxonomyProfileFile(taxonomyProfileName);
            if (string.IsNullOrWhiteSpace(taxonomyJsonPath))
            {
                throw new FileNotFoundException(
                    "The taxonomy profile was not found in the active collection.",
                    taxonomyProfileName);
            }

            return new TaxonomyJsonLookup(taxonomyJsonPath);
        }


        // Matches the control’s expected signature.
        public ScientificClassificationViewControl.TaxonLineage ResolveLineage(string rank, string value)
        {
            // Blank rank or value means no selection, reported as null rather than an exception.
            if (string.IsNullOrWhiteSpace(rank))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // The value is trimmed once here so the key lookup in ResolveByKeyOrName sees "K1"
            // even when the caller passed " K1 ".
            rank = NormalizeRank(rank);
            value = value.Trim();

            // An unrecognised rank falls to the default arm, leaving start null so the method
            // returns null.
            TaxonEntry start = rank switch
            {
                "KINGDOM" => TaxonomyJsonLookup.ResolveByKeyOrName(_kingdomByKey, _kingdomKeyByName, value),
                "PHYLUM" => TaxonomyJsonLookup.ResolveByKeyOrName(_phylumByKey, _phylumKeyByName, value),
                "CLASS" => TaxonomyJsonLookup.ResolveByKeyOrName(_classByKey, _classKeyByName, value),
                "ORDER" => TaxonomyJsonLookup.ResolveByKeyOrName(_orderByKey, _orderKeyByName, value),
                "FAMILY" => TaxonomyJsonLookup.ResolveByKeyOrName(_familyByKey, _familyKeyByName, value),
                "GENUS" => TaxonomyJsonLookup.ResolveByKeyOrName(_genusByKey, _genusKeyByName, value),
                "SPECIES" => TaxonomyJsonLookup.ResolveByKeyOrName(_speciesByKey, _speciesKeyByName, value),
                _ => null
            };
            if (start == null || start.Key == null)
            {
                return null;
            }

            // Ranks below the starting rank stay null, because lineage is only filled upward.
            TaxonEntry sp = null, gen = null, fam = null, ord = null, cls = null, phy = null, kin = null;

            // Hydrate lineage upward from the selected rank
            switch (rank)
            {
                // Each step reads the previous record with ?. so a broken link ends the chain
                // quietly. For example, if a species has ParentKey "G9" and no genus has key "G9",
                // then genus through kingdom are all null and only Species is set.
                case "SPECIES":
                    sp = start;
                    gen = TaxonomyJsonLookup.ResolveByKey(_genusByKey, sp.ParentKey);
                    fam = TaxonomyJsonLookup.ResolveByKey(_familyByKey, gen?.ParentKey);
                    ord = TaxonomyJsonLookup.ResolveByKey(_orderByKey, fam?.ParentKey);
                    cls = TaxonomyJsonLookup.ResolveByKey(_classByKey, ord?.ParentKey);
                    phy = TaxonomyJsonLookup.ResolveByKey(_phylumByKey, cls?.ParentKey);
                    kin = TaxonomyJsonLookup.ResolveByKey(_kingdomByKey, phy?.ParentKey);
                    break;
                case "GENUS":
                    gen = start;
                    fam = TaxonomyJsonLookup.ResolveByKey(_familyByKey, gen.ParentKey);
                    ord = TaxonomyJsonLookup.ResolveByKey(_orderByKey, fam?.ParentKey);
                    cls = TaxonomyJsonLookup.ResolveByKey(_classByKey, ord?.ParentKey);
                    phy = TaxonomyJsonLookup.ResolveByKey(_phylumByKey, cls?.ParentKey);
                    kin = TaxonomyJsonLookup.ResolveByKey(_kingdomByKey, phy?.ParentKey);
                    break;
                case "FAMILY":
                    fam = start;
                    ord = TaxonomyJsonLookup.ResolveByKey(_orderByKey, fam.ParentKey);
                    cls = TaxonomyJsonLookup.ResolveByKey(_classByKey, ord?.ParentKey);
                    phy = TaxonomyJsonLookup.ResolveByKey(_phylumByKey, cls?.ParentKey);
                    kin = TaxonomyJsonLookup.ResolveByKey(_kingdomByKey, phy?.ParentKey);
                    break;
                case "ORDER":
                    ord = start;
                    cls = TaxonomyJsonLookup.ResolveByKey(_classByKey, ord.ParentKey);
                    phy = TaxonomyJsonLookup.ResolveByKey(_phylumByKey, cls?.ParentKey);
                    kin = TaxonomyJsonLookup.ResolveByKey(_kingdomByKey, phy?.ParentKey);
                    break;
                case "CLASS":
                    cls = start;
                    phy = TaxonomyJsonLookup.ResolveByKey(_phylumByKey, cls.ParentKey);
                    kin = TaxonomyJsonLookup.ResolveByKey(_kingdomByKey, phy?.ParentKey);
                    break;
                case "PHYLUM":
                    phy = start;
                    kin = TaxonomyJsonLookup.ResolveByKey(_kingdomByKey, phy.ParentKey);
                    break;
                case "KINGDOM":
                    kin = start;
                    break;
            }

            // Each rank shows its trimmed Name, or its Key when the name is blank, or null when no
            // record was found.
            return new ScientificClassificationViewControl.TaxonLineage(
                Kingdom: TaxonomyJsonLookup.ToPublicName(kin),
                Phylum: TaxonomyJsonLookup.ToPublicName(phy),
                Class: TaxonomyJsonLookup.ToPublicName(cls),
                Order: TaxonomyJsonLookup.ToPublicName(ord),
                Family: TaxonomyJsonLookup.ToPublicName(fam),
                Genus: TaxonomyJsonLookup.ToPublicName(gen),
                Species: TaxonomyJsonLookup.ToPublicName(sp)
            );
        }

        /// <summary>
        /// Spaces and underscores are removed before matching, so "Family ", "fam ily" and
        /// "FAMI_LY" all become "FAMILY". Anything else is returned trimmed and upper-cased with
        /// its spaces kept, and then matches no rank in ResolveLineage.
        /// </summary>
        private static string NormalizeRank(string rank)
        {
            string key = rank.Trim().Replace(" ", "").Replace("_", "").ToUpperInvariant();

            return key switch
            {
                "KINGDOM" => "KINGDOM",
                "PHYLUM" => "PHYLUM",
                "CLASS" => "CLASS",
                "ORDER" => "ORDER",
                "FAMILY" => "FAMILY",
                "GENUS" => "GENUS",
                "SPECIES" => "SPECIES",
                _ => rank.Trim().ToUpperInvariant()
            };
        }

        /// <summary>
        /// Blank or null keys, including a null ParentKey passed through ?., short-circuit to null.
        /// The key is trimmed to match how loaders store keys, and the dictionary ignores case.
        /// </summary>
        private static TaxonEntry ResolveByKey(Dictionary<string, TaxonEntry> byKey, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            byKey.TryGetValue(key.Trim(), out var rec);
            return rec;
        }
        /// <summary>
        /// Whitespace-only names count as missing, so a record with Name "  " and Key "K1" displays
        /// as "K1".
        /// </summary>
        private static string ToPublicName(TaxonEntry rec)
        {
            if (rec == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(rec.Name))
            {
                return rec.Name.Trim();
            }

            if (!string.IsNullOrWhiteSpace(rec.Key))
            {
                return rec.Key.Trim();
            }

            return null;
        }

        /// <summary>
        /// Lookup order decides ties: an exact key match wins over a name match. So if one record's
        /// Name equals another record's Key, the keyed record is returned. The final trimmed retry
        /// only helps callers that pass untrimmed text.
        /// </summary>
        private static TaxonEntry ResolveByKeyOrName(
            Dictionary<string, TaxonEntry> byKey,
            Dictionary<string, string> keyByName,
            string value)
        {
            if (byKey.TryGetValue(value, out var byKeyResult))
            {
                return byKeyResult;
            }

            // A name hit still needs its key in byKey; both loaders add the key entry before the
            // name entry, so a stored name always leads to a record.
            if (keyByName.TryGetValue(value, out var key) && byKey.TryGetValue(key, out var byNameResult))
            {
                return byNameResult;
            }

            string trimmed = value.Trim();
            if (keyByName.TryGetValue(trimmed, out key) && byKey.TryGetValue(key, out byNameResult))
            {
                return byNameResult;
            }

            return null;
        }

        /// <summary>
        /// Records without a key are dropped entirely and cannot be found by name either.
        /// </summary>
        private static void PutIndex(TaxonEntry rec, Dictionary<string, TaxonEntry> byKey, Dictionary<string, string> keyByName)
        {
            if (string.IsNullOrWhiteSpace(rec.Key))
            {
                return;
            }

            string key = rec.Key.Trim();
            // Overwrites, so for a duplicate key the last record in the array wins.
            byKey[key] = rec;

            if (!string.IsNullOrWhiteSpace(rec.Name))
            {
                string name = rec.Name.Trim();
                // First name wins. For example, with records "Aus"/K1 then "Aus"/K2, looking up
                // "Aus" gives K1, while K2 stays reachable only by its key.
                if (!keyByName.ContainsKey(name))
                {
                    keyByName[name] = key;
                }
            }
        }


        // Helper to load one source and populate the secondary maps consistently.
        private static void LoadInto(
            string path,
            Dictionary<string, TaxonEntry> byKey,
            Dictionary<string, string> keyByName)
        {
            // Unlike the combined loader, this path throws on an out-of-folder or missing file, so
            // the per-rank constructor fails loudly.
            if (!CollectionDataPathProvider.IsWithinTaxonomyFolder(path))
            {
                throw new InvalidOperationException("The taxonomy file is outside the active collection.");
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Taxonomy JSON file not found: " + path, path);
            }

            var json = File.ReadAllText(path);
            // Each per-rank file must hold a top-level JSON array of records, not an object with
            // named arrays.
            var list = JsonSerializer.Deserialize<List<TaxonEntry>>(json, JsonOpts) ?? new List<TaxonEntry>();

            // Applies the same rules as PutIndex: keyless records are skipped, the last record
            // wins for a key, and the first key wins for a name.
            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                if (string.IsNullOrWhiteSpace(r.Key))
                    continue;

                var key = r.Key.Trim();
                byKey[key] = r;

                // Map Name -> Key so UI code that still provides Name will resolve.
                if (!string.IsNullOrWhiteSpace(r.Name))
                {
                    var name = r.Name.Trim();
                    if (!keyByName.ContainsKey(name))
                        keyByName[name] = key;
                }
            }
        }

        // Minimal DTO for deserialization
        private sealed class TaxonEntry
        {
            /// <summary>
            /// Key identifies the record within its rank, and ParentKey holds the Key of its parent
            /// in the next rank up.
            /// </summary>
            public string Key { get; set; }
            public string ParentKey { get; set; }
            public string Name { get; set; }
            public string Author { get; set; }
            public string Reference { get; set; }
        }
    }
}
