using System.Globalization;
using System.Text;
using System.Text.Json;
using CountryPresets;

namespace App.Dialogs;

/// <summary>Writes a built taxonomy as taxonomy-result.json in the output folder.</summary>
internal static class JsonExporter
{
    public const string FileName = "taxonomy-result.json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string ExportToFolder(string outputFolder, TaxonomyResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Directory.CreateDirectory(outputFolder);
        string path = Path.Combine(outputFolder, FileName);
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            result.Taxa,
            result.OtherTaxa,
            result.Evidence
        }, Options), new UTF8Encoding(false));
        return path;
    }
}

/// <summary>Writes the taxa, the other taxon entries and the evidence rows as CSV files.</summary>
internal static class CsvExporter
{
    public static void WriteAllCsv(string outputFolder, TaxonomyResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Directory.CreateDirectory(outputFolder);
        Write(Path.Combine(outputFolder, "taxa.csv"),
            new[] { "Key", "ParentKey", "Rank", "Name", "Author", "PbdbNo", "OccurrenceCount", "Synthetic", "Source", "Confidence", "MappingStatus", "WikipediaUrl", "Notes" },
            result.Taxa.Select(t => new object?[] { t.Key, t.ParentKey, t.Rank, t.Name, t.Author, t.PbdbNo, t.OccurrenceCount, t.IsSynthetic, t.Source, t.ConfidenceLevel, t.MappingStatus, t.WikipediaUrl, t.Notes }));
        Write(Path.Combine(outputFolder, "other-taxa.csv"),
            new[] { "Name", "Rank", "Source", "MappingStatus", "OccurrenceNo", "CollectionNo", "Notes" },
            result.OtherTaxa.Select(t => new object?[] { t.Name, t.Rank, t.Source, t.MappingStatus, t.OccurrenceNo, t.CollectionNo, t.Notes }));
        Write(Path.Combine(outputFolder, "evidence.csv"),
            new[] { "OccurrenceNo", "CollectionNo", "AcceptedName", "AcceptedRank", "IdentifiedName", "Phylum", "Class", "Order", "Family", "Genus", "EarlyInterval", "LateInterval", "MaxMa", "MinMa", "Country", "State", "Latitude", "Longitude", "ReferenceNo", "Reference" },
            result.Evidence.Select(o => new object?[] { o.OccurrenceNo, o.CollectionNo, o.AcceptedName, o.AcceptedRank, o.IdentifiedName, o.Phylum, o.ClassName, o.Order, o.Family, o.Genus, o.EarlyInterval, o.LateInterval, o.MaxMa, o.MinMa, o.Country, o.State, o.Latitude, o.Longitude, o.ReferenceNo, o.ReferenceFormatted }));
    }

    private static void Write(string path, string[] header, IEnumerable<object?[]> rows)
    {
        var text = new StringBuilder();
        text.AppendLine(string.Join(",", header.Select(Escape)));
        foreach (object?[] row in rows)
            text.AppendLine(string.Join(",", row.Select(value => Escape(Convert.ToString(value, CultureInfo.InvariantCulture)))));
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    private static string Escape(string? value)
    {
        value ??= string.Empty;
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
