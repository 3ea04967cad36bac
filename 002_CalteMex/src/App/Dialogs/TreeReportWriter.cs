/*
 * Renders the same TaxonomyResult as an indented text tree with box-drawing connectors. Write
 * builds a lookup from parent key to children and picks as roots the taxa that have no parent key
 * or whose parent is not among the taxa. WriteNode then recurses depth-first from each root,
 * sharing one counter by ref, so displayLimit caps the number of nodes printed across the whole
 * tree. Roots and siblings are sorted by their position in RankOrder, then by name, and the other
 * taxa follow as a separately capped flat list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CountryPresets;

namespace App.Dialogs
{
    internal static class TreeReportWriter
    {
        /// <summary>
        /// This sets the sort position for each rank, matched case-insensitively. GetRankRank gives
        /// any other rank 999, so such ranks sort after Species.
        /// </summary>
        private static readonly Dictionary<string, int> RankOrder =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Kingdom"] = 1,
                ["Phylum"] = 2,
                ["Class"] = 3,
                ["Order"] = 4,
                ["Family"] = 5,
                ["Genus"] = 6,
                ["Species"] = 7
            };

        public static void WriteTreeToConsole(TaxonomyResult result, int displayLimit)
        {
            Console.OutputEncoding = global::System.Text.Encoding.UTF8;
            Write(Console.Out, result, displayLimit);
        }

        public static void WriteTreeToFile(string path, TaxonomyResult result, int displayLimit)
        {
            using StreamWriter writer = new StreamWriter(path, append: false, encoding: global::System.Text.Encoding.UTF8);
            Write(writer, result, displayLimit);
        }

        private static void Write(TextWriter writer, TaxonomyResult result, int displayLimit)
        {
            writer.WriteLine("PBDB BASIC LINNEAN TAXONOMY TREE");
            writer.WriteLine("================================");
            writer.WriteLine();

            writer.WriteLine($"Total Linnean taxa : {result.Taxa.Count}");
            writer.WriteLine($"Other taxa         : {result.OtherTaxa.Count}");
            writer.WriteLine($"Evidence rows      : {result.Evidence.Count}");
            writer.WriteLine();

            List<TaxonNode> allTaxa = result.Taxa
                .OrderBy(x => GetRankRank(x.Rank))
                .ThenBy(x => x.Name)
                .ToList();

            // This is the set of known keys, compared case-insensitively, and it is used to find
            // taxa whose parent is absent.
            HashSet<string> allKeys = allTaxa
                .Select(x => x.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Children are grouped by ParentKey, using the same case-insensitive comparison as the
            // key set, so "ab" and "AB" fall under one parent.
            Dictionary<string, List<TaxonNode>> children =
                allTaxa
                    .Where(x => !string.IsNullOrWhiteSpace(x.ParentKey))
                    .GroupBy(x => x.ParentKey!, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        x => x.Key,
                        x => x.OrderBy(y => GetRankRank(y.Rank)).ThenBy(y => y.Name).ToList(),
                        StringComparer.OrdinalIgnoreCase);

            // A taxon whose ParentKey names a key that does not exist becomes a root. For example,
            // a Genus pointing to an absent Family prints at top level.
            List<TaxonNode> roots = allTaxa
                .Where(x => string.IsNullOrWhiteSpace(x.ParentKey) || !allKeys.Contains(x.ParentKey!))
                .OrderBy(x => GetRankRank(x.Rank))
                .ThenBy(x => x.Name)
                .ToList();

            // One counter is shared by all roots and their subtrees, so the limit applies to the
            // tree as a whole.
            int count = 0;
            for (int i = 0; i < roots.Count; i++)
            {
                // The last flag picks the closing connector and decides whether the rows below
                // carry a vertical bar.
                bool last = i == roots.Count - 1;
                WriteNode(writer, roots[i], children, "", last, ref count, displayLimit);
            }

            writer.WriteLine();
            writer.WriteLine("OTHER TAXA / NON-BASIC RANKS");
            writer.WriteLine("============================");
            writer.WriteLine();

            // The other taxa are sorted by name, then by rank, and capped by displayLimit
            // independently of the tree's counter.
            foreach (OtherTaxon other in result.OtherTaxa
                .OrderBy(x => x.Name)
                .ThenBy(x => x.Rank)
                .Take(displayLimit))
            {
                writer.WriteLine($"- {other.Name} [{other.Rank}]");
                writer.WriteLine($"  Mapping: {other.MappingStatus}");
                if (!string.IsNullOrWhiteSpace(other.Notes))
                    writer.WriteLine($"  Notes: {other.Notes}");
            }
        }

        private static void WriteNode(
            TextWriter writer,
            TaxonNode node,
            Dictionary<string, List<TaxonNode>> children,
            string prefix,
            bool last,
            ref int count,
            int displayLimit)
        {
            // Once the limit is reached, each further call prints "..." at its own indentation and
            // returns. The callers' loops keep going, so one "..." appears for each remaining
            // sibling under an already printed parent, and for each remaining root.
            if (count >= displayLimit)
            {
                writer.WriteLine(prefix + "...");
                return;
            }

            count++;

            string connector = last ? "└── " : "├── ";
            string synthetic = node.IsSynthetic ? " synthetic" : "";
            // Hide direct-rank and inferred-kingdom mappings to reduce noise.
            string mapping = (node.MappingStatus == "PBDB direct rank" || node.MappingStatus == "Inferred kingdom") ? "" : $" - {node.MappingStatus}";
            string notes = string.IsNullOrWhiteSpace(node.MappingStatus) ? " " : $" ";

            // Example: with prefix "│   ", last false, name Felidae, rank Family and mapping
            // "Manual", this prints "│   ├── Felidae [Family] - Manual".
            writer.WriteLine($"{prefix}{connector}{node.Name} [{node.Rank}{synthetic}]{mapping}{notes}");

            if (!string.IsNullOrWhiteSpace(node.Notes))
            {
                // The note is indented to the child depth, so it sits under the node's own line
                // rather than beside a sibling connector.
                string detailPrefix = prefix + (last ? "    " : "│   ");
                writer.WriteLine($"{detailPrefix}Note: {node.Notes}");
            }

            // Under a last node the column is left blank; otherwise a vertical bar continues down
            // to this node's next sibling.
            string childPrefix = prefix + (last ? "    " : "│   ");

            // A node with no entry in the lookup is a leaf.
            if (!children.TryGetValue(node.Key, out var kids))
                return;

            for (int i = 0; i < kids.Count; i++)
            {
                bool childLast = i == kids.Count - 1;
                WriteNode(writer, kids[i], children, childPrefix, childLast, ref count, displayLimit);
            }
        }

        private static int GetRankRank(string rank)
        {
            // This ranking drives every ordering in this file; ranks not in RankOrder all tie at
            // 999 and are then sorted by name.
            return RankOrder.TryGetValue(rank, out int value)
                ? value
                : 999;
        }
    }
}
