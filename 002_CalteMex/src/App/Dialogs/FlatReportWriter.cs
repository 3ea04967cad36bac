/*
 * Renders a TaxonomyResult as a flat, plain-text report, either to the console or to a UTF-8 file,
 * through one shared Write method. Write prints total counts first. It then gives one section for
 * each of the seven Linnean ranks in fixed order, using WriteRank, and ends with a list of the
 * other taxa. displayLimit caps each rank section and the other-taxa list separately, not the
 * report as a whole.
 */
using System;
using System.IO;
using System.Linq;
using CountryPresets;

namespace App.Dialogs
{
    internal static class FlatReportWriter
    {
        public static void WriteToConsole(TaxonomyResult result, int displayLimit)
        {
            // Console.OutputEncoding is process-wide, so this also changes how any later console
            // output in the process is encoded.
            Console.OutputEncoding = global::System.Text.Encoding.UTF8;
            Write(Console.Out, result, displayLimit);
        }

        public static void WriteToFile(string path, TaxonomyResult result, int displayLimit)
        {
            using StreamWriter writer = new StreamWriter(path, append: false, encoding: global::System.Text.Encoding.UTF8);
            // append: false means an existing file is overwritten. The using declaration disposes
            // the writer when the method returns, which flushes the file.
            Write(writer, result, displayLimit);
        }

        private static void Write(TextWriter writer, TaxonomyResult result, int displayLimit)
        {
            writer.WriteLine("PBDB BASIC LINNEAN TAXONOMY REPORT");
            writer.WriteLine("===================================");
            writer.WriteLine();

            // These counts are the full totals; displayLimit applies only to the listings below.
            writer.WriteLine($"Total Linnean taxa : {result.Taxa.Count}");
            writer.WriteLine($"Other taxa         : {result.OtherTaxa.Count}");
            writer.WriteLine($"Evidence rows      : {result.Evidence.Count}");
            writer.WriteLine();

            // Taxa whose Rank is not one of these seven names appear in no section here, but they
            // are still included in the total above.
            WriteRank(writer, result, "Kingdom", displayLimit);
            WriteRank(writer, result, "Phylum", displayLimit);
            WriteRank(writer, result, "Class", displayLimit);
            WriteRank(writer, result, "Order", displayLimit);
            WriteRank(writer, result, "Family", displayLimit);
            WriteRank(writer, result, "Genus", displayLimit);
            WriteRank(writer, result, "Species", displayLimit);

            writer.WriteLine();
            writer.WriteLine("OTHER TAXA / NON-BASIC RANKS");
            writer.WriteLine("============================");
            writer.WriteLine();

            // Other taxa keep their source order here, unlike the rank sections, which are sorted
            // by name.
            foreach (OtherTaxon item in result.OtherTaxa.Take(displayLimit))
            {
                writer.WriteLine($"{item.Name} [{item.Rank}]");
                writer.WriteLine($"  Source : {item.Source}");
                writer.WriteLine($"  Mapping: {item.MappingStatus}");
                writer.WriteLine($"  Notes  : {item.Notes}");
                writer.WriteLine();
            }
        }

        private static void WriteRank(
            TextWriter writer,
            TaxonomyResult result,
            string rank,
            int displayLimit)
        {
            // The rank is matched case-insensitively. Sorting happens before Take, so each section
            // shows the first displayLimit names alphabetically.
            var rows = result.Taxa
                .Where(x => x.Rank.Equals(rank, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Name)
                .Take(displayLimit)
                .ToList();

            writer.WriteLine();
            writer.WriteLine(rank.ToUpperInvariant());
            // The underline matches the rank's length, so "Kingdom" gets 7 dashes.
            writer.WriteLine(new string('-', rank.Length));
            writer.WriteLine();

            // A rank with no taxa still gets its heading, followed by "(none)", so all seven
            // sections always appear.
            if (rows.Count == 0)
            {
                writer.WriteLine("(none)");
                writer.WriteLine();
                return;
            }

            foreach (TaxonNode item in rows)
            {
                // A null name prints as an empty line, and the indented detail lines follow it.
                writer.WriteLine(item.Name ?? "");

                if (!string.IsNullOrWhiteSpace(item.ParentKey))
                    writer.WriteLine($"  ParentKey : {item.ParentKey}");

                if (item.PbdbNo.HasValue)
                    writer.WriteLine($"  PBDB No.  : {item.PbdbNo.Value}");

                writer.WriteLine($"  Key       : {item.Key}");
                writer.WriteLine($"  Source    : {item.Source}");
                writer.WriteLine($"  Confidence: {item.ConfidenceLevel}");
                writer.WriteLine($"  Mapping  : {item.MappingStatus}");
                writer.WriteLine($"  Count     : {item.OccurrenceCount}");

                if (item.IsSynthetic)
                    writer.WriteLine("  Synthetic : yes");

                if (!string.IsNullOrWhiteSpace(item.Notes))
                    writer.WriteLine($"  Notes     : {item.Notes}");

                writer.WriteLine();
            }
        }
    }
}
