using System;
using System.Collections.Generic;

namespace CalteMex.Explorer;

/// <summary>
/// Calculation options for a collection matrix.
/// </summary>
public sealed class CollectionMatrixBuildOptions
{
    /// <summary>
    /// Which counts to calculate.
    /// </summary>
    public CollectionMatrixCountMode CountMode { get; init; }

    /// <summary>
    /// Whether specimens without either taxonomic value are retained.
    /// </summary>
    public bool IncludeUnassigned { get; init; }
}

/// <summary>
/// Optional metadata filters applied before calculation.
/// </summary>
public sealed class CollectionMatrixFilter
{
    /// <summary>
    /// Country.
    /// </summary>
    public string Country { get; init; } = string.Empty;

    /// <summary>
    /// Province or state.
    /// </summary>
    public string ProvinceState { get; init; } = string.Empty;

    /// <summary>
    /// Locality.
    /// </summary>
    public string Locality { get; init; } = string.Empty;

    /// <summary>
    /// Site code.
    /// </summary>
    public string SiteCode { get; init; } = string.Empty;

    /// <summary>
    /// Formation.
    /// </summary>
    public string Formation { get; init; } = string.Empty;

    /// <summary>
    /// Period.
    /// </summary>
    public string Period { get; init; } = string.Empty;

    /// <summary>
    /// True when no metadata filters are active.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Country) &&
        string.IsNullOrWhiteSpace(ProvinceState) &&
        string.IsNullOrWhiteSpace(Locality) &&
        string.IsNullOrWhiteSpace(SiteCode) &&
        string.IsNullOrWhiteSpace(Formation) &&
        string.IsNullOrWhiteSpace(Period);

    /// <summary>
    /// Indicates whether a specimen summary satisfies the filters.
    /// </summary>
    public bool Matches(
        CalteMex.Analytics.AnalyticsRecordSummary record)
    {
        // Only a null record throws; null field values inside it are allowed.
        ArgumentNullException.ThrowIfNull(record);

        // All six conditions must hold; any blank filter field accepts every value, including a
        // missing one.
        return
            Matches(record.Country, Country) &&
            Matches(record.ProvinceState, ProvinceState) &&
            Matches(record.Locality, Locality) &&
            Matches(record.SiteCode, SiteCode) &&
            Matches(record.Formation, Formation) &&
            Matches(record.Period, Period);
    }

    /// <summary>
    /// Formats active filters for the workbook.
    /// </summary>
    public string ToSummary()
    {
        var values = new List<string>();

        Add(values, "Country", Country);
        Add(values, "Province/State", ProvinceState);
        Add(values, "Locality", Locality);
        Add(values, "Site", SiteCode);
        Add(values, "Formation", Formation);
        Add(values, "Period", Period);

        // Fields appear in a fixed order and only when set, e.g. "Country: Canada  •  Period:
        // Devonian"; with none set the text is "None".
        return values.Count == 0
            ? "None"
            : string.Join("  •  ", values);
    }

    /// <summary>
    /// Builds a stable cache key for the filter state.
    /// </summary>
    public string ToCacheKey()
    {
        // The unit separator keeps field boundaries apart, so Locality "AB" with an empty Site
        // differs from Locality "A" with Site "B".
        const string separator = "\u001F";

        // Every field is written even when blank, so each value keeps its position. Filters
        // differing only in spacing or case share a key.
        return string.Join(
            separator,
            Normalize(Country),
            Normalize(ProvinceState),
            Normalize(Locality),
            Normalize(SiteCode),
            Normalize(Formation),
            Normalize(Period));
    }

    private static bool Matches(string? value, string? filter)
    {
        // A whitespace-only filter counts as unset, the same rule IsEmpty uses.
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        // Both sides are trimmed and compared ignoring case under the current culture. A null
        // record value never equals a set filter.
        return string.Equals(
            value?.Trim(),
            filter.Trim(),
            StringComparison.CurrentCultureIgnoreCase);
    }

    private static void Add(
        List<string> values,
        string label,
        string? value)
    {
        // Blank values are skipped and the rest trimmed, so the summary lists only active filters.
        if (!string.IsNullOrWhiteSpace(value))
        {
            values.Add(label + ": " + value.Trim());
        }
    }

    private static string Normalize(string? value)
    {
        // Null becomes empty. Upper-casing uses the invariant culture, so the key does not change
        // with the user's locale.
        return (value ?? string.Empty)
            .Trim()
            .ToUpperInvariant();
    }
}

/// <summary>
/// Row or column index entry.
/// </summary>
public sealed class CollectionMatrixAxisItem
{
    /// <summary>
    /// Axis value.
    /// </summary>
    public string Value { get; init; } = string.Empty;

    /// <summary>
    /// Total for this row or column.
    /// </summary>
    public int Total { get; init; }
}

/// <summary>
/// Aggregated data for one taxon-by-taxon matrix.
/// </summary>
public sealed class CollectionMatrixResult
{
    /// <summary>
    /// Row dimension.
    /// </summary>
    public CollectionMatrixDimension RowDimension { get; init; }

    /// <summary>
    /// Column dimension.
    /// </summary>
    public CollectionMatrixDimension ColumnDimension { get; init; }

    /// <summary>
    /// Count mode used for calculation.
    /// </summary>
    public CollectionMatrixCountMode CountMode { get; init; }

    /// <summary>
    /// Whether the retained dataset includes the Unassigned label.
    /// </summary>
    public bool IncludesUnassigned { get; init; }

    /// <summary>
    /// Specimens represented in the matrix.
    /// </summary>
    public int IncludedSpecimens { get; init; }

    /// <summary>
    /// Specimens excluded by current options.
    /// </summary>
    public int OmittedSpecimens { get; init; }

    /// <summary>
    /// Total specimens before filtering.
    /// </summary>
    public int SourceSpecimens { get; init; }

    /// <summary>
    /// Rows in display order.
    /// </summary>
    public IReadOnlyList<CollectionMatrixAxisItem> Rows { get; init; } =
        Array.Empty<CollectionMatrixAxisItem>();

    /// <summary>
    /// Columns in display order.
    /// </summary>
    public IReadOnlyList<CollectionMatrixAxisItem> Columns { get; init; } =
        Array.Empty<CollectionMatrixAxisItem>();

    /// <summary>
    /// Count matrix indexed as [row, column].
    /// </summary>
    public int[,] Counts { get; init; } = new int[0, 0];

    /// <summary>
    /// Total of all displayed counts.
    /// </summary>
    public int GrandTotal { get; init; }

    /// <summary>
    /// Gets one displayed count.
    /// </summary>
    public int GetCount(int rowIndex, int columnIndex)
    {
        // Indexes are not checked here. Counts must be at least Rows.Count by Columns.Count,
        // because the printer reads every visible row and column pair; anything smaller throws
        // IndexOutOfRangeException.
        return Counts[rowIndex, columnIndex];
    }
}
