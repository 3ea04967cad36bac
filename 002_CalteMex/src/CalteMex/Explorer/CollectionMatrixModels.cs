/*
 * Holds the settings of one collection matrix view (row and column dimensions, count mode,
 * unassigned and heat-map flags, and a record filter) plus a named, saved form of those settings.
 * Clone and CopyFilter give the copy its own filter object, so later edits to one view's filter
 * leave the other unchanged.
 */
using System;
using CalteMex.Analytics;

namespace CalteMex.Explorer;

/// <summary>
/// Defaults to Period rows, Phylum columns and specimen counts, with unassigned values and heat map
/// off.
/// </summary>
public sealed class CollectionMatrixViewState
{
    public CollectionMatrixDimension RowDimension { get; set; } =
        CollectionMatrixDimension.Period;

    public CollectionMatrixDimension ColumnDimension { get; set; } =
        CollectionMatrixDimension.Phylum;

    public CollectionMatrixCountMode CountMode { get; set; } =
        CollectionMatrixCountMode.Specimens;

    public bool IncludeUnassigned { get; set; }

    public bool HeatMap { get; set; }

    public CollectionMatrixFilter Filter { get; set; } = new();

    public CollectionMatrixViewState Clone() =>
        new()
        {
            RowDimension = RowDimension,
            ColumnDimension = ColumnDimension,
            CountMode = CountMode,
            IncludeUnassigned = IncludeUnassigned,
            HeatMap = HeatMap,
            Filter = CopyFilter(Filter)
        };

    /// <summary>
    /// A null filter is copied as a new empty filter, so the result is never null.
    /// </summary>
    internal static CollectionMatrixFilter CopyFilter(
        CollectionMatrixFilter? filter)
    {
        filter ??= new CollectionMatrixFilter();

        return new CollectionMatrixFilter
        {
            Country = filter.Country,
            ProvinceState = filter.ProvinceState,
            Locality = filter.Locality,
            SiteCode = filter.SiteCode,
            Formation = filter.Formation,
            Period = filter.Period
        };
    }
}

public sealed class CollectionMatrixSavedView
{
    /// <summary>
    /// Each new instance gets a fresh random identifier unless one is assigned afterward.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public Guid CollectionId { get; set; }
    public CollectionMatrixViewState State { get; set; } = new();
    /// <summary>
    /// Set to the current UTC time when the object is constructed.
    /// </summary>
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}
