/*
 * Creates a throwaway collection data folder under the temp directory, with an empty fossils
 * subfolder, and writes specimen records into it as hand-built JSON. WriteRecord composes each
 * section from name/value pairs, leaving out any null value, and returns the file's path. Dispose
 * deletes the whole folder.
 */
using System.Text;
using CalteMex.Collections;

namespace CalteMex.Tests.Quality;

/// <summary>A collection data folder in the temp directory with specimen records written as JSON.</summary>
internal sealed class TempCollection : IDisposable
{
    public TempCollection()
    {
        // A new Guid per instance keeps parallel tests from sharing a folder.
        Root = Path.Combine(Path.GetTempPath(), "caltemex-quality-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, CollectionPaths.FossilsDirectoryName));
        Paths = new CollectionPaths(Root);
        Definition = new CollectionDefinition { Name = "Quality test", DataFolder = Paths.DataFolder, Institution = "Test Museum" };
    }

    public string Root { get; }
    public CollectionPaths Paths { get; }
    public CollectionDefinition Definition { get; }

    /// <summary>Writes a record; null values are left out of the JSON.</summary>
    public string WriteRecord(string fileName, string? inventory, string? genus = null, string? family = null, string? phylum = null,
        string? period = null, string? locality = null, Guid? uniqueId = null, string? parentId = null)
    {
        // Every section is always written, even when all its values are null. For example, phylum
        // "Bryozoa" alone gives a scientific_classification of {"phylum":"Bryozoa"}.
        var json = new StringBuilder("{");
        // unique_id is always present: a fresh Guid unless one is given, even when the inventory
        // is left out.
        json.Append("\"record_identity\":{").Append(Join(Pair("inventory_number", inventory), Pair("unique_id", (uniqueId ?? Guid.NewGuid()).ToString()))).Append("},");
        json.Append("\"taxonomy_and_identification\":{\"scientific_classification\":{")
            .Append(Join(Pair("phylum", phylum), Pair("family", family), Pair("genus", genus))).Append("}},");
        json.Append("\"geology_and_context\":{\"geological_age\":{").Append(Pair("period", period)).Append("}},");
        json.Append("\"specimen_structure\":{").Append(Pair("parent_specimen_unique_id", parentId)).Append("},");
        json.Append("\"provenance\":{").Append(Pair("locality", locality)).Append("}}");
        string path = Path.Combine(Paths.FossilsFolder, fileName);
        File.WriteAllText(path, json.ToString());
        return path;
    }

    /// <summary>
    /// Empty pairs are dropped so that a null value leaves no stray comma.
    /// </summary>
    private static string Join(params string[] pairs) => string.Join(",", pairs.Where(pair => pair.Length > 0));

    private static string Pair(string name, string? value) => value is null ? string.Empty : "\"" + name + "\":\"" + value + "\"";

    public void Dispose()
    {
        // Cleanup errors are swallowed so a file still held open cannot fail a test that has
        // otherwise passed.
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
