using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.Collections;

namespace CalteMex.DataQuality;

/// <summary>Reads and writes the active collection's own data-quality rules.</summary>
public sealed class DataQualityRuleStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
        Converters = { new JsonStringEnumConverter() }
    };

    public DataQualityRuleStore(CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        FilePath = paths.DataQualityRulesFile;
    }

    public string FilePath { get; }

    /// <summary>A missing file yields an empty rule set.</summary>
    public DataQualityRuleSet Load()
    {
        if (!Storage.SharedJsonFileStore.TryReadText(FilePath, out string json) || string.IsNullOrWhiteSpace(json))
            return new DataQualityRuleSet();

        DataQualityRuleSet set = JsonSerializer.Deserialize<DataQualityRuleSet>(json, JsonOptions) ?? new DataQualityRuleSet();
        set.Rules ??= [];
        set.Rules.RemoveAll(rule => rule is null);
        foreach (DataQualityRule rule in set.Rules)
        {
            rule.Conditions ??= [];
            rule.Requirements ??= [];
        }
        return set;
    }

    public void Save(DataQualityRuleSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        set.SchemaVersion = 1;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        Storage.SharedJsonFileStore.WriteJsonText(FilePath, JsonSerializer.Serialize(set, JsonOptions));
    }
}
