using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.Entities;

namespace CalteMex.UI
{
    /// <summary>
    /// The seven core ranks, rising from Kingdom to Species. Code walks a lineage by stepping one
    /// value up or down, so the order must not change.
    /// </summary>
    public enum TaxonomyLevel
    {
        Kingdom,
        Phylum,
        Class,
        Order,
        Family,
        Genus,
        Species
    }

    /// <summary>
    /// Editable copy of one taxonomy profile file (the format TaxonomyJsonLoader reads). The core
    /// ranks keep one list each (Kingdoms ... Species); taxa of any other rank are kept apart as
    /// additional taxa in the unified Taxa list. Root properties this store does not know survive a
    /// load and save.
    /// </summary>
    public sealed class TaxonomyStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        private readonly Dictionary<TaxonomyLevel, List<TaxonRow>> _levels = new();
        private List<TaxonRow> _additionalTaxa = new();
        private List<TaxonomicRankDefinition> _rankDefinitions = new();
        private Dictionary<string, JsonElement>? _extraRootFields;
        private readonly Dictionary<string, TaxonRow> _byKey = new(StringComparer.OrdinalIgnoreCase);

        public TaxonomyStore()
        {
            foreach (TaxonomyLevel level in Enum.GetValues<TaxonomyLevel>())
                _levels[level] = new List<TaxonRow>();
            _rankDefinitions = UnifiedTaxonomyDocument.CreateDefaultRankDefinitions().Select(d => d.Clone()).ToList();
        }

        /// <summary>
        /// A missing file loads as an empty taxonomy; a file that is not valid JSON throws.
        /// </summary>
        public void LoadFromPath(string path)
        {
            foreach (var list in _levels.Values)
                list.Clear();
            _additionalTaxa = new List<TaxonRow>();
            _extraRootFields = null;

            TaxonomyFile file = File.Exists(path)
                ? JsonSerializer.Deserialize<TaxonomyFile>(File.ReadAllText(path), JsonOptions) ?? new TaxonomyFile()
                : new TaxonomyFile();

            _extraRootFields = file.ExtraJsonFields;
            AddRows(TaxonomyLevel.Kingdom, file.Kingdoms);
            AddRows(TaxonomyLevel.Phylum, file.Phyla);
            AddRows(TaxonomyLevel.Class, file.Classes);
            AddRows(TaxonomyLevel.Order, file.Orders);
            AddRows(TaxonomyLevel.Family, file.Families);
            AddRows(TaxonomyLevel.Genus, file.Genera);
            AddRows(TaxonomyLevel.Species, file.Species);

            // Unified files keep every rank in Taxa: core-rank rows go to their level list.
            foreach (TaxonRow row in file.Taxa ?? new List<TaxonRow>())
            {
                if (row == null)
                    continue;
                if (TryGetLevel(row.RankKey, out TaxonomyLevel level))
                    AddRows(level, new List<TaxonRow> { row });
                else
                {
                    row.RankKey = UnifiedTaxonomyDocument.NormalizeRankKey(row.RankKey);
                    _additionalTaxa.Add(row);
                }
            }

            // The document restores the standard ranks missing from an older file.
            var document = new UnifiedTaxonomyDocument { RankDefinitions = file.RankDefinitions ?? new List<TaxonomicRankDefinition>() };
            document.Normalize();
            _rankDefinitions = document.RankDefinitions;
            RebuildAllIndexes();
        }

        public void SaveToPath(string path)
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var file = new TaxonomyFile
            {
                Kingdoms = _levels[TaxonomyLevel.Kingdom],
                Phyla = _levels[TaxonomyLevel.Phylum],
                Classes = _levels[TaxonomyLevel.Class],
                Orders = _levels[TaxonomyLevel.Order],
                Families = _levels[TaxonomyLevel.Family],
                Genera = _levels[TaxonomyLevel.Genus],
                Species = _levels[TaxonomyLevel.Species],
                RankDefinitions = _rankDefinitions,
                Taxa = _additionalTaxa,
                ExtraJsonFields = _extraRootFields
            };

            // Written beside the target first, so a failed write never leaves a half file.
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(file, JsonOptions));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }

        /// <summary>
        /// The live list of a core rank: rows added to it belong to the store.
        /// </summary>
        public List<TaxonRow> GetAll(TaxonomyLevel level) => _levels[level];

        public void AddAdditionalTaxon(TaxonRow row)
        {
            row.RankKey = UnifiedTaxonomyDocument.NormalizeRankKey(row.RankKey);
            _additionalTaxa.Add(row);
        }

        /// <summary>
        /// Core ranks from Kingdom to Species, then the additional taxa.
        /// </summary>
        public IEnumerable<TaxonRow> EnumerateAllTaxa()
        {
            foreach (TaxonomyLevel level in Enum.GetValues<TaxonomyLevel>())
                foreach (TaxonRow row in _levels[level])
                    yield return row;
            foreach (TaxonRow row in _additionalTaxa)
                yield return row;
        }

        public IReadOnlyList<TaxonomicRankDefinition> GetRankDefinitions() => _rankDefinitions;

        public void SetRankDefinitions(IEnumerable<TaxonomicRankDefinition> definitions)
        {
            _rankDefinitions = definitions.Where(d => d != null).ToList();
        }

        /// <summary>
        /// Rows added straight to the lists are found by key only after this runs.
        /// </summary>
        public void RebuildAllIndexes()
        {
            _byKey.Clear();
            foreach (TaxonRow row in EnumerateAllTaxa())
            {
                if (row == null || string.IsNullOrWhiteSpace(row.Key))
                    continue;
                string key = row.Key.Trim();
                if (!_byKey.ContainsKey(key))
                    _byKey[key] = row;
            }
        }

        public TaxonRow? FindByKey(string? key)
            => string.IsNullOrWhiteSpace(key) ? null : _byKey.GetValueOrDefault(key!.Trim());

        /// <summary>
        /// One message per problem: a row without key or name, a key used twice, a parent or lineage
        /// parent key that names no taxon, a rank without a rank definition. Blank drafts are
        /// skipped. Messages are stable, so two runs can be compared.
        /// </summary>
        public IReadOnlyList<string> Validate()
        {
            var errors = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var definedRanks = new HashSet<string>(
                _rankDefinitions.Select(d => UnifiedTaxonomyDocument.NormalizeRankKey(d.Key)),
                StringComparer.OrdinalIgnoreCase);

            foreach (TaxonRow row in EnumerateAllTaxa())
            {
                if (row == null || row.IsBlankDraft)
                    continue;

                string rank = string.IsNullOrWhiteSpace(row.RankKey) ? "taxon" : row.RankKey!;
                string label = $"{UnifiedTaxonomyDocument.FriendlyRankLabel(rank)} '{row.Name}' [{row.Key}]";

                if (string.IsNullOrWhiteSpace(row.Key))
                {
                    errors.Add($"{label} has no key.");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(row.Name))
                    errors.Add($"{label} has no name.");

                if (!seen.Add(row.Key.Trim()))
                    errors.Add($"Taxon key '{row.Key.Trim()}' is used more than once.");

                if (!string.IsNullOrWhiteSpace(row.ParentKey) && FindByKey(row.ParentKey) == null)
                    errors.Add($"{label}: parent key '{row.ParentKey!.Trim()}' was not found.");

                if (!string.IsNullOrWhiteSpace(row.LineageParentKey) && FindByKey(row.LineageParentKey) == null)
                    errors.Add($"{label}: lineage parent key '{row.LineageParentKey!.Trim()}' was not found.");

                if (!string.IsNullOrWhiteSpace(row.RankKey) && !definedRanks.Contains(UnifiedTaxonomyDocument.NormalizeRankKey(row.RankKey)))
                    errors.Add($"{label}: rank '{row.RankKey}' has no rank definition.");
            }

            return errors;
        }

        private void AddRows(TaxonomyLevel level, List<TaxonRow>? rows)
        {
            if (rows == null)
                return;
            string rankKey = level.ToString().ToLowerInvariant();
            foreach (TaxonRow row in rows)
            {
                if (row == null)
                    continue;
                // Legacy rank lists leave RankKey blank; the list names the rank.
                row.RankKey = rankKey;
                _levels[level].Add(row);
            }
        }

        private static bool TryGetLevel(string? rankKey, out TaxonomyLevel level)
            => Enum.TryParse(UnifiedTaxonomyDocument.NormalizeRankKey(rankKey), true, out level);

        private sealed class TaxonomyFile
        {
            public List<TaxonRow>? Kingdoms { get; set; }
            public List<TaxonRow>? Phyla { get; set; }
            public List<TaxonRow>? Classes { get; set; }
            public List<TaxonRow>? Orders { get; set; }
            public List<TaxonRow>? Families { get; set; }
            public List<TaxonRow>? Genera { get; set; }
            public List<TaxonRow>? Species { get; set; }
            public List<TaxonomicRankDefinition>? RankDefinitions { get; set; }
            public List<TaxonRow>? Taxa { get; set; }

            [JsonExtensionData]
            public Dictionary<string, JsonElement>? ExtraJsonFields { get; set; }
        }
    }
}
