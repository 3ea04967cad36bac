/*
 * Turns a collection analytics snapshot into a node tree for one view mode. Each record is added
 * to the root and then walked down a path of (rank, label) levels chosen by the mode, and it is
 * attached to every node on that path. A record with no usable level goes under a placeholder
 * child of the root. After all records are placed, children are sorted by label and initial
 * expansion is set from the total node count. In taxonomy mode, the fixed ranks are merged with
 * additional ranks by sort order.
 */
using CalteMex.Analytics;

namespace CalteMex.GraphicalCollection;

public static class GraphicalCollectionTreeBuilder
{
    public static GraphicalCollectionNode Build(
        CollectionAnalyticsSnapshot snapshot,
        GraphicalCollectionViewMode mode)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A blank collection name becomes "(not recorded)" through the node constructor.
        var root = new GraphicalCollectionNode(snapshot.CollectionName, "Collection");

        foreach (var record in snapshot.Records)
        {
            // The root gets every record, so its SpecimenCount equals the number of records in the
            // snapshot.
            root.Records.Add(record);

            var levels = GetLevels(record, mode);
            var current = root;
            var hasMeasuredLevel = false;
            string? lastLabel = null;

            foreach (var (rank, rawLabel) in levels)
            {
                var label = (rawLabel ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(label))
                {
                    continue;
                }

                // Collapses consecutive equal labels; for example, Region and Locality both "North
                // Ridge" give a single node, ranked Region.
                if (string.Equals(lastLabel, label, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var child = current.GetOrAddChild(rank, label);
                child.Records.Add(record);
                current = child;
                lastLabel = label;
                hasMeasuredLevel = true;
            }

            // Here current is still the root, so the placeholder child hangs directly under it.
            if (!hasMeasuredLevel)
            {
                current.GetOrAddChild(
                        "Not recorded",
                        mode == GraphicalCollectionViewMode.Taxonomy ? "Unclassified specimens" : "Information not recorded")
                    .Records.Add(record);
            }
        }

        root.SortChildrenRecursively();
        ExpandFirstTwoLevels(root);
        return root;
    }

    private static IReadOnlyList<(string Rank, string Label)> GetLevels(
        AnalyticsRecordSummary record,
        GraphicalCollectionViewMode mode)
    {
        // An unrecognised mode yields no levels, so every record ends up in the placeholder.
        return mode switch
        {
            GraphicalCollectionViewMode.Taxonomy => GetTaxonomyLevels(record),
            GraphicalCollectionViewMode.GeologicalTime => new[]
            {
                ("Eon", record.Eon),
                ("Era", record.Era),
                ("Period", record.Period),
                ("Epoch", record.Epoch),
                ("Stage / Age", record.Stage)
            },
            GraphicalCollectionViewMode.Stratigraphy => new[]
            {
                ("Group", record.Group),
                ("Formation", record.Formation),
                ("Member", record.Member)
            },
            GraphicalCollectionViewMode.Localities => new[]
            {
                ("Country", record.Country),
                ("Province / State", record.ProvinceState),
                ("Region", record.Region),
                ("Locality", record.Locality),
                ("Site", record.SiteCode)
            },
            _ => Array.Empty<(string, string)>()
        };
    }

    private static IReadOnlyList<(string Rank, string Label)> GetTaxonomyLevels(AnalyticsRecordSummary record)
    {
        // The fixed ranks are spaced 100 apart, so an additional rank with SortOrder 350 slots in
        // between Class and Order.
        var levels = new List<(int Order, string Rank, string Label)>
        {
            (100, "Kingdom", record.Kingdom),
            (200, "Phylum", record.Phylum),
            (300, "Class", record.ClassName),
            (400, "Order", record.Order),
            (500, "Family", record.Family),
            (600, "Genus", record.Genus),
            (700, "Species", GetSpeciesLabel(record))
        };

        foreach (var item in record.AdditionalTaxonomy)
        {
            if (string.IsNullOrWhiteSpace(item.TaxonName))
            {
                continue;
            }

            var rank = string.IsNullOrWhiteSpace(item.RankLabel) ? "Additional rank" : item.RankLabel.Trim();
            // Skips extra entries that repeat a fixed rank, matched by key or label, so Genus
            // cannot appear twice on one path.
            if (IsDuplicateTaxonomicRank(item.RankKey, rank))
            {
                continue;
            }

            levels.Add((item.SortOrder, rank, item.TaxonName.Trim()));
        }

        // Blank labels are dropped here; ties in Order are broken by rank name, ignoring case.
        return levels
            .Where(static level => !string.IsNullOrWhiteSpace(level.Label))
            .OrderBy(static level => level.Order)
            .ThenBy(static level => level.Rank, StringComparer.OrdinalIgnoreCase)
            .Select(static level => (level.Rank, level.Label))
            .ToArray();
    }

    private static bool IsDuplicateTaxonomicRank(string? key, string label)
    {
        var safeKey = (key ?? string.Empty).Trim();
        var safeLabel = (label ?? string.Empty).Trim();

        var duplicateRanks = new[] { "kingdom", "phylum", "class", "order", "family", "genus", "species" };
        return duplicateRanks.Any(rank =>
            safeKey.Equals(rank, StringComparison.OrdinalIgnoreCase) ||
            safeLabel.Equals(rank, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetSpeciesLabel(AnalyticsRecordSummary record)
    {
        var species = (record.Species ?? string.Empty).Trim();
        var genus = (record.Genus ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(species))
        {
            return string.Empty;
        }

        // Genus "Tyrannosaurus" with species "rex" gives "Tyrannosaurus rex"; a species already
        // written as "Tyrannosaurus rex" is left unchanged.
        if (!string.IsNullOrWhiteSpace(genus) && !species.StartsWith(genus + " ", StringComparison.OrdinalIgnoreCase))
        {
            return genus + " " + species;
        }

        return species;
    }

    private static void ExpandFirstTwoLevels(GraphicalCollectionNode root)
    {
        var allNodes = root.DescendantsAndSelf().Count();
        // Larger trees open fewer levels; for example, 300 nodes give 3, so nodes at depths 0 to 2
        // are expanded, while 180 or fewer nodes open everything.
        var initialDepth = allNodes switch
        {
            <= 180 => int.MaxValue,
            <= 500 => 3,
            <= 1200 => 2,
            _ => 1
        };

        foreach (var node in root.DescendantsAndSelf())
        {
            node.IsExpanded = node.Depth < initialDepth;
        }

        root.IsExpanded = true;
    }
}
