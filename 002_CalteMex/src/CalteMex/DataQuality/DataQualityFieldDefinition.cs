/*
 * Describes one record field that data-quality rules can check: its ID, display name, category,
 * value type (text by default) and the JSON paths its value is read from.
 */
namespace CalteMex.DataQuality;

public sealed class DataQualityFieldDefinition
{
    public DataQualityFieldDefinition(
        string id,
        string displayName,
        string category,
        DataQualityFieldType fieldType = DataQualityFieldType.Text,
        params string[] jsonPaths)
    {
        Id = id;
        DisplayName = displayName;
        Category = category;
        FieldType = fieldType;
        // The paths array is stored as passed; calling with no paths gives an empty list.
        JsonPaths = jsonPaths;
    }


    public string Id { get; }

    public string DisplayName { get; }

    public string Category { get; }

    public DataQualityFieldType FieldType { get; }

    public IReadOnlyList<string> JsonPaths { get; }

    /// <summary>
    /// Joins category and name with a spaced dash, e.g. "A — B".
    /// </summary>
    public string FullDisplayName => Category + " — "
        + DisplayName;
}
