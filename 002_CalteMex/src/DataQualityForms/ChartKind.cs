namespace DataQualityForms;

/// <summary>How a <see cref="ChartControl"/> draws its slices.</summary>
internal enum ChartKind
{
    Pie,
    HorizontalBar
}
