/*
 * Copies a record's field values out of a JSON document into a case-insensitive lookup, and models
 * the result of checking a rule against that record. Capture stores the record's unique id and
 * each catalog field that has JSON paths, passing every value through SetValue. Later rule checks
 * read these values with GetValue.
 */
namespace CalteMex.DataQuality;

public readonly record struct DataQualityRuleEvaluation(bool Applies, bool RequirementsSatisfied)
{
    /// <summary>
    /// A rule that does not apply is never a violation, even when its requirements fail.
    /// </summary>
    public bool IsViolation => Applies && !RequirementsSatisfied;
}

public sealed record DataQualityRuleViolation(
    DataQualityRule Rule,
    string RecordPath,
    string InventoryNumber,
    string Taxon);

public sealed class DataQualityRecordContext
{
    /// <summary>
    /// Field ids match regardless of case, so "Taxon" and "taxon" share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public string RecordPath { get; init; } = string.Empty;
    public string RelativeRecordPath { get; init; } = string.Empty;
    public Guid? UniqueId { get; init; }
    public IReadOnlyDictionary<string, string> Values => _values;

    public string GetValue(string fieldId)
        => _values.TryGetValue(fieldId ?? string.Empty, out var value)
            ? value
            : string.Empty;

    public void SetValue(string fieldId, string? value)
    {
        if (string.IsNullOrWhiteSpace(fieldId))
            return;

        // Null becomes empty and values are trimmed, so GetValue cannot tell a stored blank from a
        // missing field.
        _values[fieldId] = (value ?? string.Empty).Trim();
    }

    public static DataQualityRecordContext Capture(
        System.Text.Json.JsonElement root,
        string recordPath,
        string? collectionDataFolder = null)
    {
        var uniqueIdText = DataQualityFieldCatalog.GetValue(root, "Record.UniqueId");
        Guid? uniqueId = Guid.TryParse(uniqueIdText, out var parsed) && parsed != Guid.Empty
            ? parsed
            : null;

        string relativePath = recordPath;
        if (!string.IsNullOrWhiteSpace(collectionDataFolder))
        {
            try
            {
                // For example, folder "/data" and path "/data/a/r.json" give "a/r.json"; if this
                // throws, the full path is kept.
                relativePath = Path.GetRelativePath(collectionDataFolder, recordPath);
            }
            catch
            {
                relativePath = recordPath;
            }
        }

        var context = new DataQualityRecordContext
        {
            RecordPath = recordPath,
            RelativeRecordPath = relativePath,
            UniqueId = uniqueId
        };

        foreach (var definition in DataQualityFieldCatalog.All.Where(definition => definition.JsonPaths.Count > 0))
            context.SetValue(definition.Id, DataQualityFieldCatalog.GetValue(root, definition.Id));

        return context;
    }
}
