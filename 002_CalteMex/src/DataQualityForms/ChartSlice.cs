/*
 * Immutable chart data point whose key and label become empty strings when passed null.
 */
namespace DataQualityForms;

internal sealed class ChartSlice
{
    public ChartSlice(string key, string label, int value)
    {
        Key = key ?? string.Empty;
        Label = label ?? string.Empty;
        Value = value;
    }

    public string Key { get; }
    public string Label { get; }
    public int Value { get; }
}
