/*
 * Holds a taxonomy in two shapes, seven legacy per-rank lists and a unified Taxa list whose items
 * carry a RankKey, plus rank definitions. Normalize reconciles them: it fills null lists, restores
 * default and core rank definitions, cleans every item, merges keyed items from Taxa and the
 * legacy lists into one Taxa list, and sorts it by rank order and name. GetAllTaxa,
 * GetRankDefinitions, FindTaxon and ResolveLineage call Normalize first; GetRank does not. Rank
 * keys are compared after NormalizeRankKey.
 */
namespace CalteMex.Entities;

public sealed class UnifiedTaxonomyDocument
{
    public List<TaxonItem> Kingdoms { get; set; } = [];

    public List<TaxonItem> Phyla { get; set; } = [];

    public List<TaxonItem> Classes { get; set; } = [];

    public List<TaxonItem> Orders { get; set; } = [];

    public List<TaxonItem> Families { get; set; } = [];

    public List<TaxonItem> Genera { get; set; } = [];

    public List<TaxonItem> Species { get; set; } = [];

    public List<TaxonomicRankDefinition> RankDefinitions { get; set; } = [];

    /// <summary>
    /// After Normalize this holds each keyed item once, ignoring key case, legacy-list items
    /// included.
    /// </summary>
    public List<TaxonItem> Taxa { get; set; } = [];

    public List<TaxonItem> GetRank(string rank)
    {
        // "Family " selects the family list; an unknown rank gets a fresh empty list and falls to
        // the Taxa filter. A non-empty legacy list is returned as the document's own list, so
        // caller edits change the document.
        var normalizedRank = NormalizeRankKey(rank);
        var typedRank = normalizedRank switch
        {
            "kingdom" => Kingdoms,
            "phylum" => Phyla,
            "class" => Classes,
            "order" => Orders,
            "family" => Families,
            "genus" => Genera,
            "species" => Species,
            _ => new List<TaxonItem>(),
        };

        // Most legacy datasets use the explicit rank buckets above.
        if (typedRank.Count > 0)
            return typedRank;

        // Unified datasets keep every rank in the single RankKey-tagged
        // collection; filter it so one-list-per-rank callers keep working.
        return Taxa
            .Where(item => string.Equals(NormalizeRankKey(item.RankKey), normalizedRank, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public IReadOnlyList<TaxonItem> GetAllTaxa()
    {
        // Normalize assigns a new Taxa list, so a list returned here is not updated by later
        // Normalize calls.
        Normalize();
        return Taxa;
    }

    public IReadOnlyList<TaxonomicRankDefinition> GetRankDefinitions()
    {
        Normalize();
        // Disabled definitions are left out; ties on SortOrder fall back to DisplayLabel ignoring
        // case.
        return RankDefinitions
            .Where(definition => definition.IsEnabled)
            .OrderBy(definition => definition.SortOrder)
            .ThenBy(definition => definition.DisplayLabel, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public TaxonItem? FindTaxon(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        Normalize();
        return Taxa.FirstOrDefault(item => string.Equals(item.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<TaxonItem> ResolveLineage(string taxonKey)
    {
        Normalize();
        // Taking the first of each case-insensitive group keeps ToDictionary from throwing on
        // duplicate keys.
        var byKey = Taxa
            .Where(item => !string.IsNullOrWhiteSpace(item.Key))
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var chain = new List<TaxonItem>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? cursor = taxonKey;

        // Walks upward, preferring LineageParentKey over ParentKey; the visited set stops a cycle,
        // and a blank or unknown key ends the walk, so an unknown start key gives an empty list.
        while (!string.IsNullOrWhiteSpace(cursor)
               && visited.Add(cursor!)
               && byKey.TryGetValue(cursor!, out var current))
        {
            chain.Add(current);
            cursor = string.IsNullOrWhiteSpace(current.LineageParentKey)
                ? current.ParentKey
                : current.LineageParentKey;
        }

        // Reversal puts the root first: species S under genus G under family F yields [F, G, S].
        chain.Reverse();
        return chain;
    }

    public void Normalize()
    {
        Kingdoms ??= [];
        Phyla ??= [];
        Classes ??= [];
        Orders ??= [];
        Families ??= [];
        Genera ??= [];
        Species ??= [];
        RankDefinitions ??= [];
        Taxa ??= [];

        // Must precede the sort below, because GetRankSortOrder looks up these definitions.
        EnsureStandardRankDefinitions();

        var byKey = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in Taxa.Where(item => item is not null))
        {
            // A Taxa item with a blank RankKey stays blank, since its own rank is the fallback;
            // items with a blank Key are left out of the rebuilt Taxa.
            NormalizeItem(item, item.RankKey);
            if (!string.IsNullOrWhiteSpace(item.Key))
                byKey[item.Key] = item;
        }

        // Merged after Taxa and in this order, so a repeated key keeps the later item: a Species
        // entry replaces a Taxa entry with the same key. The legacy lists stay populated and are
        // merged again on each call.
        AddLegacyRank(Kingdoms, "kingdom", byKey);
        AddLegacyRank(Phyla, "phylum", byKey);
        AddLegacyRank(Classes, "class", byKey);
        AddLegacyRank(Orders, "order", byKey);
        AddLegacyRank(Families, "family", byKey);
        AddLegacyRank(Genera, "genus", byKey);
        AddLegacyRank(Species, "species", byKey);

        // Items whose rank has no definition get int.MaxValue and sort last, then by Name ignoring
        // case.
        Taxa = byKey.Values
            .OrderBy(item => GetRankSortOrder(item))
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns a new list each call; the seven ranks flagged core match the legacy lists, and
    /// clade, informal group and unranked allow multiple.
    /// </summary>
    public static IReadOnlyList<TaxonomicRankDefinition> CreateDefaultRankDefinitions()
    {
        // The core ranks remain strongly supported for older datasets. The
        // additional entries cover subranks, clades and informal groups.
        return new List<TaxonomicRankDefinition>
        {
            Rank("domain", "Domain", 50),
            Rank("superkingdom", "Superkingdom", 75),
            Rank("kingdom", "Kingdom", 100, true),
            Rank("subkingdom", "Subkingdom", 125),
            Rank("superphylum", "Superphylum", 175),
            Rank("phylum", "Phylum", 200, true),
            Rank("subphylum", "Subphylum", 225),
            Rank("superclass", "Superclass", 275),
            Rank("class", "Class", 300, true),
            Rank("subclass", "Subclass", 325),
            Rank("infraclass", "Infraclass", 350),
            Rank("superorder", "Superorder", 375),
            Rank("order", "Order", 400, true),
            Rank("suborder", "Suborder", 425),
            Rank("infraorder", "Infraorder", 440),
            Rank("superfamily", "Superfamily", 450),
            Rank("family", "Family", 500, true),
            Rank("subfamily", "Subfamily", 550),
            Rank("tribe", "Tribe", 575),
            Rank("subtribe", "Subtribe", 590),
            Rank("genus", "Genus", 600, true),
            Rank("subgenus", "Subgenus", 625),
            Rank("species", "Species", 700, true),
            Rank("subspecies", "Subspecies", 725),
            Rank("variety", "Variety", 750),
            Rank("form", "Form", 775),
            Rank("clade", "Clade", 800, allowMultiple: true),
            Rank("informal_group", "Informal group", 825, allowMultiple: true),
            Rank("unranked", "Unranked", 850, allowMultiple: true)
        };
    }

    private static TaxonomicRankDefinition Rank(string key, string label, int order, bool core = false, bool allowMultiple = false) => new()
    {
        Key = key,
        Label = label,
        SortOrder = order,
        IsCoreRank = core,
        AllowMultiple = allowMultiple,
        IsEnabled = true
    };

    private void EnsureStandardRankDefinitions()
    {
        var defaults = CreateDefaultRankDefinitions();
        // Keys are grouped after normalizing, so "Sub-Family" and "sub_family" count as one and
        // the first wins; definitions with a blank key are not indexed.
        var existingByKey = RankDefinitions
            .Where(definition => !string.IsNullOrWhiteSpace(definition.Key))
            .GroupBy(definition => NormalizeRankKey(definition.Key), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // A persisted taxonomy recovers its empty/legacy rank list here. The
        // additional ranks remain user-adjustable; the traditional core ranks
        // remain available even if an old taxonomy file was saved with an
        // incomplete definition set.
        foreach (var definition in defaults)
        {
            var key = NormalizeRankKey(definition.Key);
            if (!existingByKey.TryGetValue(key, out var existing))
            {
                existing = definition.Clone();
                RankDefinitions.Add(existing);
                existingByKey[key] = existing;
            }

            // Core ranks are forced enabled, single-valued and back to their default sort order
            // even if the file changed them; only a non-blank label survives.
            if (definition.IsCoreRank)
            {
                existing.IsCoreRank = true;
                existing.IsEnabled = true;
                existing.AllowMultiple = false;
                existing.SortOrder = definition.SortOrder;
                if (string.IsNullOrWhiteSpace(existing.Label))
                    existing.Label = definition.Label;
            }
        }

        // Covers custom definitions too: a blank label is derived from the key, and a blank key
        // gets "Additional rank".
        foreach (var definition in RankDefinitions)
        {
            definition.Key = NormalizeRankKey(definition.Key);
            definition.Label = string.IsNullOrWhiteSpace(definition.Label)
                ? FriendlyRankLabel(definition.Key)
                : definition.Label.Trim();
        }
    }

    private static void AddLegacyRank(IEnumerable<TaxonItem> source, string fallbackRank, IDictionary<string, TaxonItem> byKey)
    {
        foreach (var item in source.Where(item => item is not null))
        {
            NormalizeItem(item, fallbackRank);
            if (!string.IsNullOrWhiteSpace(item.Key))
                byKey[item.Key] = item;
        }
    }

    private static void NormalizeItem(TaxonItem item, string fallbackRank)
    {
        // Null Key and Name become empty strings and blank parent keys become null, so later
        // checks see one empty form.
        item.Key = (item.Key ?? string.Empty).Trim();
        item.ParentKey = string.IsNullOrWhiteSpace(item.ParentKey) ? null : item.ParentKey.Trim();
        item.LineageParentKey = string.IsNullOrWhiteSpace(item.LineageParentKey) ? null : item.LineageParentKey.Trim();
        item.RankKey = NormalizeRankKey(string.IsNullOrWhiteSpace(item.RankKey) ? fallbackRank : item.RankKey);
        item.Name = (item.Name ?? string.Empty).Trim();
    }

    private int GetRankSortOrder(TaxonItem item)
    {
        var definition = RankDefinitions.FirstOrDefault(candidate =>
            string.Equals(candidate.Key, NormalizeRankKey(item.RankKey), StringComparison.OrdinalIgnoreCase));
        return definition?.SortOrder ?? int.MaxValue;
    }

    public static string NormalizeRankKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Lower-cases, turns each non-letter, non-digit into an underscore and trims outer
        // underscores: " Informal Group " gives "informal_group" and "--" gives empty. Runs are
        // not collapsed, so "a  b" gives "a__b".
        var normalized = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '_')
            .ToArray());
        return normalized.Trim('_');
    }

    public static string FriendlyRankLabel(string? rankKey)
    {
        var normalized = NormalizeRankKey(rankKey);
        if (string.IsNullOrWhiteSpace(normalized))
            return "Additional rank";

        // Empty parts are dropped, so "a__b" gives "A B" and "informal_group" gives "Informal
        // Group".
        return string.Join(" ", normalized
            .Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
    }
}
