/*
 * Reads and writes a specimen record as a JSON file. Loading reads the text, makes stored paths
 * usable at runtime, migrates older layouts, then deserializes case-insensitively while skipping
 * comments and allowing trailing commas. Parse failures become InvalidDataException. Saving passes
 * a mutation guard first, serializes indented with property names unchanged, rewrites paths into
 * their stored form and hands the text to the versioned writer.
 */
using DataQualityForms;
using CalteMex.Collections;
using CalteMex.Backup;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Storage;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

public static class MuseumJsonLoader
{
    public static MuseumSpecimenRecord LoadFromFile(string path)
    {
        var json = SharedJsonFileStore.ReadText(path, true);
        json = PortableFilePathService.ResolveJsonPathsForRuntime(json, path);
        // Migration runs after path resolution, so it works on text that already holds runtime
        // paths.
        json = LegacyJsonMigrator.MigrateLegacyJson(json);

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
        };

        try
        {
            var record = JsonSerializer.Deserialize<MuseumSpecimenRecord>(json, options);
            // Deserialize returns null when the JSON is the literal null, which is reported as
            // invalid data rather than returned.
            if (record == null)
            {
                throw new InvalidDataException("Le JSON n'a pas pu être désérialisé (résultat null).");
            }

            return record;
        }
        catch (JsonException ex)
        {
            // The wrapper keeps the file path in the message and the parser error as the inner
            // exception.
            throw new InvalidDataException($"Le fichier JSON du spécimen est invalide : {path}", ex);
        }
    }

    public static void SaveToFile(string path, MuseumSpecimenRecord record)
    {
        // The guard runs before the null check, so a denied save fails in the guard even when the
        // record is null.
        CollectionMutationGuard.Demand("save a specimen record");
        if (record == null) throw new ArgumentNullException(nameof(record));

        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
            PropertyNamingPolicy = null,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        var json = JsonSerializer.Serialize(record, options);
        json = PortableFilePathService.NormalizeJsonPathsForStorage(json, path, true);
        RecordVersionService.WriteJsonText(path, json, "Museum record save");
    }
}
