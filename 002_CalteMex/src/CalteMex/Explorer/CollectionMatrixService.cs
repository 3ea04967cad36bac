/*
 * Builds a cross-tabulation of record summaries, with geological values on the rows and taxonomic
 * values on the columns, and returns the records behind any row, column or cell. Build classifies
 * each record through GetDimensionValue and orders the distinct values on each axis with
 * OrderValues. It then fills a count grid either with specimen counts or with distinct-taxon
 * counts from GetDistinctTaxonKey. ApplyFilter is a separate step callers can run on the records
 * before Build. GetMatchingRecords uses the same value extraction and unassigned rule, so a
 * drill-down returns the records that produced a cell's count. The only shared state is the static
 * dimension lists and rank tables, which are set once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalteMex.Analytics;

namespace CalteMex.Explorer;

public static class CollectionMatrixService
{
    /// <summary>
    /// Label that replaces a blank dimension value when unassigned values are included; OrderValues
    /// matches this exact string to move it to the end of chronological axes.
    /// </summary>
    public const string UnassignedValue =
        "(Unassigned)";

    /// <summary>
    /// Only these dimensions are accepted as rows and only ColumnDimensions as columns, so
    /// ValidateDimensions rejects a swapped pair such as Phylum rows with Period columns.
    /// </summary>
    private static readonly
        CollectionMatrixDimension[] RowDimensions =
    [
        CollectionMatrixDimension.Era,
        CollectionMatrixDimension.Period,
        CollectionMatrixDimension.Epoch,
        CollectionMatrixDimension.Formation
    ];

    private static readonly
        CollectionMatrixDimension[] ColumnDimensions =
    [
        CollectionMatrixDimension.Phylum,
        CollectionMatrixDimension.Class,
        CollectionMatrixDimension.Order,
        CollectionMatrixDimension.Family,
        CollectionMatrixDimension.Genus
    ];

    /// <summary>
    /// Rank tables use each name's list position as its sort key, so earlier entries sort first;
    /// lookups ignore case, and names missing from a table sort after all listed ones.
    /// </summary>
    private static readonly
        IReadOnlyDictionary<string, int> EraOrder =
            CreateRankMap(
                "Eoarchean",
                "Paleoarchean",
                "Mesoarchean",
                "Neoarchean",
                "Paleoproterozoic",
                "Mesoproterozoic",
                "Neoproterozoic",
                "Paleozoic",
                "Mesozoic",
                "Cenozoic");

    private static readonly
        IReadOnlyDictionary<string, int> PeriodOrder =
            CreateRankMap(
                "Siderian",
                "Rhyacian",
                "Orosirian",
                "Statherian",
                "Calymmian",
                "Ectasian",
                "Stenian",
                "Tonian",
                "Cryogenian",
                "Ediacaran",
                "Cambrian",
                "Ordovician",
                "Silurian",
                "Devonian",
                "Carboniferous",
                "Permian",
                "Triassic",
                "Jurassic",
                "Cretaceous",
                "Paleogene",
                "Neogene",
                "Quaternary");

    /// <summary>
    /// Informal names such as Early Cambrian and series names such as Terreneuvian each get their
    /// own rank, so either spelling sorts by its place in this list.
    /// </summary>
    private static readonly
        IReadOnlyDictionary<string, int> EpochOrder =
            CreateRankMap(
                "Early Cambrian",
                "Terreneuvian",
                "Cambrian Series 2",
                "Middle Cambrian",
                "Miaolingian",
                "Late Cambrian",
                "Furongian",
                "Early Ordovician",
                "Middle Ordovician",
                "Late Ordovician",
                "Llandovery",
                "Wenlock",
                "Ludlow",
                "Pridoli",
                "Early Devonian",
                "Middle Devonian",
                "Late Devonian",
                "Mississippian",
                "Pennsylvanian",
                "Cisuralian",
                "Guadalupian",
                "Lopingian",
                "Early Triassic",
                "Middle Triassic",
                "Late Triassic",
                "Early Jurassic",
                "Middle Jurassic",
                "Late Jurassic",
                "Early Cretaceous",
                "Late Cretaceous",
                "Paleocene",
                "Eocene",
                "Oligocene",
                "Miocene",
                "Pliocene",
                "Pleistocene",
                "Holocene");

    public static IReadOnlyList<CollectionMatrixDimension>
        AvailableRowDimensions =>
            RowDimensions;

    public static IReadOnlyList<CollectionMatrixDimension>
        AvailableColumnDimensions =>
            ColumnDimensions;

    /// <summary>
    /// Uses a freshly constructed options object, so counts follow whatever that object holds by
    /// default.
    /// </summary>
    public static CollectionMatrixResult Build(
        IReadOnlyList<AnalyticsRecordSummary> records,
        CollectionMatrixDimension rowDimension,
        CollectionMatrixDimension columnDimension)
    {
        return Build(
            records,
            rowDimension,
            columnDimension,
            new CollectionMatrixBuildOptions());
    }

    public static CollectionMatrixResult Build(
        IReadOnlyList<AnalyticsRecordSummary> records,
        CollectionMatrixDimension rowDimension,
        CollectionMatrixDimension columnDimension,
        CollectionMatrixBuildOptions options)
    {
        ArgumentNullException.ThrowIfNull(records);
        // A null options argument is treated the same as the default options.
        options ??=
            new CollectionMatrixBuildOptions();

        ValidateDimensions(
            rowDimension,
            columnDimension);

        // Case-insensitive keys merge differently cased spellings into one axis value, and TryAdd
        // keeps the first spelling seen: "Jurassic" followed by "JURASSIC" gives one row labelled
        // "Jurassic".
        var rowDisplayValues =
            new Dictionary<string, string>(
                StringComparer.CurrentCultureIgnoreCase);

        var columnDisplayValues =
            new Dictionary<string, string>(
                StringComparer.CurrentCultureIgnoreCase);

        var classified =
            new List<(
                AnalyticsRecordSummary Record,
                string Row,
                string Column)>();

        // Stays zero when unassigned values are included, because GetDimensionValue then never
        // returns an empty string.
        var omittedSpecimens = 0;

        foreach (var record in records)
        {
            var rowValue =
                GetDimensionValue(
                    record,
                    rowDimension,
                    options.IncludeUnassigned);

            var columnValue =
                GetDimensionValue(
                    record,
                    columnDimension,
                    options.IncludeUnassigned);

            // A record with a blank row or column value (and unassigned excluded) lands in no
            // cell, so it is counted in OmittedSpecimens instead.
            if (rowValue.Length == 0 ||
                columnValue.Length == 0)
            {
                omittedSpecimens++;

                continue;
            }

            rowDisplayValues.TryAdd(
                rowValue,
                rowValue);

            columnDisplayValues.TryAdd(
                columnValue,
                columnValue);

            classified.Add(
                (
                    record,
                    rowValue,
                    columnValue
                ));
        }

        // Axis positions are fixed here; the index dictionaries and the count grid all follow this
        // order.
        var rows =
            OrderValues(
                rowDisplayValues.Values,
                rowDimension)
                .ToArray();

        var columns =
            OrderValues(
                columnDisplayValues.Values,
                columnDimension)
                .ToArray();

        // Uses the same case-insensitive comparer as the display dictionaries, so every classified
        // Row and Column value finds its index.
        var rowIndexes =
            rows
                .Select(
                    (value, index) =>
                        (value, index))
                .ToDictionary(
                    x => x.value,
                    x => x.index,
                    StringComparer.CurrentCultureIgnoreCase);

        var columnIndexes =
            columns
                .Select(
                    (value, index) =>
                        (value, index))
                .ToDictionary(
                    x => x.value,
                    x => x.index,
                    StringComparer.CurrentCultureIgnoreCase);

        // Cells that receive no records stay zero.
        var counts =
            new int[rows.Length, columns.Length];

        var rowTotals =
            new int[rows.Length];

        var columnTotals =
            new int[columns.Length];

        int grandTotal;

        // Each classified record adds one to its cell, its row total and its column total, so
        // totals are plain sums. Example: three Jurassic/Mollusca records and two
        // Jurassic/Arthropoda records give cells 3 and 2 and a Jurassic total of 5.
        if (options.CountMode ==
            CollectionMatrixCountMode.Specimens)
        {
            foreach (var item in classified)
            {
                var rowIndex =
                    rowIndexes[item.Row];

                var columnIndex =
                    columnIndexes[item.Column];

                counts[rowIndex, columnIndex]++;
                rowTotals[rowIndex]++;
                columnTotals[columnIndex]++;
            }

            grandTotal =
                classified.Count;
        }
        else
        {
            // Distinct-taxa mode collects taxon keys into sets for each cell, row and column and
            // for the whole grid; cell sets are only created when a taxon first reaches that cell.
            var cellTaxa =
                new HashSet<string>[
                    rows.Length,
                    columns.Length];

            var taxaByRow =
                new HashSet<string>[rows.Length];

            var taxaByColumn =
                new HashSet<string>[columns.Length];

            var allTaxa =
                new HashSet<string>(
                    StringComparer.CurrentCultureIgnoreCase);

            for (var row = 0; row < rows.Length; row++)
            {
                taxaByRow[row] =
                    new HashSet<string>(
                        StringComparer
                            .CurrentCultureIgnoreCase);
            }

            for (var column = 0;
                 column < columns.Length;
                 column++)
            {
                taxaByColumn[column] =
                    new HashSet<string>(
                        StringComparer
                            .CurrentCultureIgnoreCase);
            }

            foreach (var item in classified)
            {
                var taxon =
                    GetDistinctTaxonKey(item.Record);

                // A record with no taxon key still counts as included and has already created its
                // row and column, but it adds nothing here, so such a row can show a total of
                // zero.
                if (taxon.Length == 0)
                {
                    continue;
                }

                var rowIndex =
                    rowIndexes[item.Row];

                var columnIndex =
                    columnIndexes[item.Column];

                (cellTaxa[rowIndex, columnIndex] ??=
                    new HashSet<string>(
                        StringComparer
                            .CurrentCultureIgnoreCase))
                    .Add(taxon);

                taxaByRow[rowIndex].Add(taxon);
                taxaByColumn[columnIndex].Add(taxon);

                allTaxa.Add(taxon);
            }

            // Totals are set sizes, not sums: if one taxon key appears in two cells of a row,
            // those cells add up to 2 but the row total is 1.
            for (var row = 0; row < rows.Length; row++)
            {
                rowTotals[row] =
                    taxaByRow[row].Count;

                for (var column = 0;
                     column < columns.Length;
                     column++)
                {
                    // A cell whose set was never created holds no taxa and reads as zero.
                    counts[row, column] =
                        cellTaxa[row, column]?.Count
                        ?? 0;
                }
            }

            for (var column = 0;
                 column < columns.Length;
                 column++)
            {
                columnTotals[column] =
                    taxaByColumn[column].Count;
            }

            grandTotal =
                allTaxa.Count;
        }

        // IncludedSpecimens counts classified records in both modes, so SourceSpecimens always
        // equals IncludedSpecimens plus OmittedSpecimens.
        return new CollectionMatrixResult
        {
            RowDimension = rowDimension,
            ColumnDimension = columnDimension,
            CountMode = options.CountMode,
            IncludesUnassigned = options.IncludeUnassigned,

            Rows =
                rows
                    .Select(
                        (value, index) =>
                            new CollectionMatrixAxisItem
                            {
                                Value = value,
                                Total = rowTotals[index]
                            })
                    .ToArray(),

            Columns =
                columns
                    .Select(
                        (value, index) =>
                            new CollectionMatrixAxisItem
                            {
                                Value = value,
                                Total = columnTotals[index]
                            })
                    .ToArray(),

            Counts = counts,
            IncludedSpecimens = classified.Count,
            OmittedSpecimens = omittedSpecimens,
            SourceSpecimens = records.Count,
            GrandTotal = grandTotal
        };
    }

    /// <summary>
    /// A null or empty filter returns the same list instance. Otherwise it returns a new array of
    /// the records the filter's Matches accepts, in input order.
    /// </summary>
    public static IReadOnlyList<AnalyticsRecordSummary>
        ApplyFilter(
            IReadOnlyList<AnalyticsRecordSummary> records,
            CollectionMatrixFilter? filter)
    {
        ArgumentNullException.ThrowIfNull(records);

        if (filter is null ||
            filter.IsEmpty)
        {
            return records;
        }

        return records
            .Where(filter.Matches)
            .ToArray();
    }

    /// <summary>
    /// A null row or column value leaves that axis unconstrained, so passing only a row value
    /// returns a whole row. Values are compared after the same trimming and unassigned substitution
    /// Build uses. With includeUnassigned true, "(Unassigned)" selects the records with a blank
    /// value.
    /// </summary>
    public static IReadOnlyList<AnalyticsRecordSummary>
        GetMatchingRecords(
            IReadOnlyList<AnalyticsRecordSummary> records,
            CollectionMatrixDimension rowDimension,
            string? rowValue,
            CollectionMatrixDimension columnDimension,
            string? columnValue,
            bool includeUnassigned)
    {
        ArgumentNullException.ThrowIfNull(records);

        ValidateDimensions(
            rowDimension,
            columnDimension);

        IEnumerable<AnalyticsRecordSummary> matches =
            records;

        if (rowValue is not null)
        {
            matches = matches.Where(record =>
                string.Equals(
                    GetDimensionValue(
                        record,
                        rowDimension,
                        includeUnassigned),
                    rowValue,
                    StringComparison
                        .CurrentCultureIgnoreCase));
        }

        if (columnValue is not null)
        {
            matches = matches.Where(record =>
                string.Equals(
                    GetDimensionValue(
                        record,
                        columnDimension,
                        includeUnassigned),
                    columnValue,
                    StringComparison
                        .CurrentCultureIgnoreCase));
        }

        // Sorted by padded catalog number, then scientific name, then path, all case-insensitively
        // in the current culture, so the order is stable for a given culture.
        return matches
            .OrderBy(
                record => CatalogKey(
                    record.InventoryNumber),
                StringComparer
                    .CurrentCultureIgnoreCase)
            .ThenBy(
                record => record.ScientificName,
                StringComparer
                    .CurrentCultureIgnoreCase)
            .ThenBy(
                record => record.Path,
                StringComparer
                    .CurrentCultureIgnoreCase)
            .ToArray();
    }

    public static string GetDisplayName(
        CollectionMatrixDimension dimension) =>
            dimension switch
            {
                CollectionMatrixDimension.Class =>
                    "Class",

                _ => dimension.ToString()
            };

    /// <summary>
    /// Any mode other than DistinctTaxa is shown as "Specimens".
    /// </summary>
    public static string GetCountModeDisplayName(
        CollectionMatrixCountMode mode) =>
            mode switch
            {
                CollectionMatrixCountMode.DistinctTaxa =>
                    "Distinct taxa",

                _ => "Specimens"
            };

    /// <summary>
    /// Trims the raw field, so "  Jurassic " becomes "Jurassic". A null or whitespace-only field
    /// becomes an empty string, or UnassignedValue when includeUnassigned is true.
    /// </summary>
    public static string GetDimensionValue(
        AnalyticsRecordSummary record,
        CollectionMatrixDimension dimension,
        bool includeUnassigned)
    {
        ArgumentNullException.ThrowIfNull(record);

        var value =
            Normalize(
                GetRawValue(record, dimension));

        if (value.Length == 0 &&
            includeUnassigned)
        {
            return UnassignedValue;
        }

        return value;
    }

    /// <summary>
    /// Picks the most specific name available: genus plus species, then genus alone, then Taxon,
    /// then the first non-blank of Family, Order, ClassName and Phylum. If all of these are blank
    /// it returns an empty string.
    /// </summary>
    public static string GetDistinctTaxonKey(
        AnalyticsRecordSummary record)
    {
        ArgumentNullException.ThrowIfNull(record);

        var genus =
            Normalize(record.Genus);

        var species =
            Normalize(record.Species);

        if (genus.Length > 0 &&
            species.Length > 0)
        {
            // Example: Genus "Olenellus " and Species "gilberti" give "Olenellus gilberti".
            return
                genus + " " + species;
        }

        if (genus.Length > 0)
        {
            return genus;
        }

        var taxon =
            Normalize(record.Taxon);

        if (taxon.Length > 0)
        {
            return taxon;
        }

        return FirstNonEmpty(
            record.Family,
            record.Order,
            record.ClassName,
            record.Phylum);
    }

    /// <summary>
    /// Throws before any counting starts, so Build and GetMatchingRecords never work with a
    /// dimension outside the allowed row or column list.
    /// </summary>
    private static void ValidateDimensions(
        CollectionMatrixDimension rowDimension,
        CollectionMatrixDimension columnDimension)
    {
        if (!RowDimensions.Contains(rowDimension))
        {
            throw new ArgumentOutOfRangeException(
                nameof(rowDimension),
                "Collection Matrix rows must be geological dimensions.");
        }

        if (!ColumnDimensions.Contains(columnDimension))
        {
            throw new ArgumentOutOfRangeException(
                nameof(columnDimension),
                "Collection Matrix columns must be taxonomic dimensions.");
        }
    }

    /// <summary>
    /// A dimension with no matching field yields an empty string, which callers treat as a blank
    /// value.
    /// </summary>
    private static string GetRawValue(
        AnalyticsRecordSummary record,
        CollectionMatrixDimension dimension) =>
            dimension switch
            {
                CollectionMatrixDimension.Era =>
                    record.Era,

                CollectionMatrixDimension.Period =>
                    record.Period,

                CollectionMatrixDimension.Epoch =>
                    record.Epoch,

                CollectionMatrixDimension.Formation =>
                    record.Formation,

                CollectionMatrixDimension.Phylum =>
                    record.Phylum,

                CollectionMatrixDimension.Class =>
                    record.ClassName,

                CollectionMatrixDimension.Order =>
                    record.Order,

                CollectionMatrixDimension.Family =>
                    record.Family,

                CollectionMatrixDimension.Genus =>
                    record.Genus,

                _ => string.Empty
            };

    /// <summary>
    /// Era, Period and Epoch are sorted chronologically using their rank tables. Every other
    /// dimension, Formation included, is sorted alphabetically after trimming; there
    /// UnassignedValue sorts among the ordinary values instead of last.
    /// </summary>
    private static IEnumerable<string> OrderValues(
        IEnumerable<string> values,
        CollectionMatrixDimension dimension)
    {
        var chronology =
            dimension switch
            {
                CollectionMatrixDimension.Era =>
                    EraOrder,

                CollectionMatrixDimension.Period =>
                    PeriodOrder,

                CollectionMatrixDimension.Epoch =>
                    EpochOrder,

                _ => null
            };

        if (chronology is null)
        {
            return values
                .OrderBy(
                    Normalize,
                    StringComparer
                        .CurrentCultureIgnoreCase);
        }

        // Unassigned goes last, then rank, then name. Example: {"Triassic", "(Unassigned)",
        // "Cambrian", "Foo"} as periods sorts to Cambrian (rank 10), Triassic (16), Foo
        // (int.MaxValue), then (Unassigned).
        return values
            .OrderBy(
                value =>
                    value == UnassignedValue
                        ? 1
                        : 0)
            .ThenBy(
                value =>
                    chronology.TryGetValue(
                        value,
                        out var rank)
                        ? rank
                        : int.MaxValue)
            .ThenBy(
                Normalize,
                StringComparer
                    .CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// If a name appears twice, the later index overwrites the earlier one.
    /// </summary>
    private static IReadOnlyDictionary<string, int> CreateRankMap(
        params string[] values)
    {
        var map =
            new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);

        for (var index = 0;
             index < values.Length;
             index++)
        {
            map[values[index]] = index;
        }

        return map;
    }

    /// <summary>
    /// Null becomes an empty string and surrounding whitespace is removed; inner spacing and case
    /// are left as they are.
    /// </summary>
    private static string Normalize(string? value) =>
        value?.Trim() ?? string.Empty;

    private static string FirstNonEmpty(
        params string?[] values)
    {
        foreach (var value in values)
        {
            var normalized = Normalize(value);

            if (normalized.Length > 0)
            {
                return normalized;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Left-padding with zeros to 20 characters makes numeric catalog numbers compare by size: "9"
    /// becomes "00000000000000000009", which sorts before "00000000000000000010". Values longer
    /// than 20 characters are left unpadded, and blank numbers all share the fixed key "~~~~".
    /// </summary>
    private static string CatalogKey(string value)
    {
        var normalized = Normalize(value);

        if (normalized.Length == 0)
        {
            return "~~~~";
        }

        return normalized.PadLeft(20, '0');
    }
}
