/*
 * Writes a finished collection matrix to disk as either a CSV file or an Excel workbook. The
 * matrix is a grid of category rows and columns, with a count in each cell and totals along the
 * edges. Both outputs read the same CollectionMatrixResult and presentation context. The CSV puts
 * a block of metadata lines first, then a blank line, then the header, one line per row and a
 * totals line. The workbook puts the grid on a "Matrix" sheet and the same metadata on a "Details"
 * sheet. Cell counts come from matrix.GetCount by row and column index, while row, column and
 * grand totals are read from the matrix rather than recomputed here.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Font = DocumentFormat.OpenXml.Spreadsheet.Font;

namespace CalteMex.Explorer;

public static class CollectionMatrixExporter
{
    /// <summary>
    /// Each constant is a position in the CellFormats list built by CreateStylesheet: 1 is the bold
    /// 14pt title, 2 a bold label, 3 the bold, grey-filled, bordered and centred header, 4 bold
    /// bordered totals, and 5 wrapping, top-aligned metadata. Index 0 is the default format.
    /// Reordering the formats there changes what each constant means.
    /// </summary>
    private const uint TitleStyle = 1;
    private const uint LabelStyle = 2;
    private const uint HeaderStyle = 3;
    private const uint TotalStyle = 4;
    private const uint MetadataStyle = 5;

    public static void ExportCsv(
        string path,
        CollectionMatrixResult matrix,
        CollectionMatrixPresentationContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(matrix);
        ArgumentNullException.ThrowIfNull(context);

        // For a bare file name such as "matrix.csv", GetDirectoryName gives an empty string, so no
        // folder is created. CreateDirectory does nothing when the folder already exists.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writes UTF-8 with a byte order mark, so readers can detect the encoding of non-ASCII
        // names.
        File.WriteAllText(path, BuildCsvText(matrix, context), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>
    /// Builds the whole CSV in memory without touching disk; ExportCsv only adds folder creation
    /// and the file write.
    /// </summary>
    public static string BuildCsvText(
        CollectionMatrixResult matrix,
        CollectionMatrixPresentationContext context)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        ArgumentNullException.ThrowIfNull(context);

        var csv = new StringBuilder();
        WriteCsvLine(csv, "Collection Matrix");
        WriteCsvLine(csv, "Collection", context.CollectionName);
        // In a custom .NET format ':' is the culture's time separator and the culture's calendar
        // applies, so this line can differ between user locales.
        WriteCsvLine(csv, "Generated", context.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture));
        WriteCsvLine(csv, "Rows", CollectionMatrixService.GetDisplayName(matrix.RowDimension));
        WriteCsvLine(csv, "Columns", CollectionMatrixService.GetDisplayName(matrix.ColumnDimension));
        WriteCsvLine(csv, "Count", CollectionMatrixService.GetCountModeDisplayName(matrix.CountMode));
        // A null, empty or whitespace-only filter summary is written as "None"; any other value is
        // trimmed.
        WriteCsvLine(csv, "Filters", NormalizeForExport(context.FilterSummary));
        WriteCsvLine(csv, "Include unassigned", matrix.IncludesUnassigned ? "Yes" : "No");
        WriteCsvLine(csv, "Heat map (screen display)", context.HeatMapEnabled ? "On" : "Off");
        // Counts use the invariant culture, so the digits and minus sign stay the same whatever
        // the user's locale.
        WriteCsvLine(csv, "Source specimens", matrix.SourceSpecimens.ToString(CultureInfo.InvariantCulture));
        WriteCsvLine(csv, "Included specimens", matrix.IncludedSpecimens.ToString(CultureInfo.InvariantCulture));
        WriteCsvLine(csv, "Omitted specimens", matrix.OmittedSpecimens.ToString(CultureInfo.InvariantCulture));
        // The blank line separates the metadata block from the grid.
        csv.AppendLine();

        // Every grid line has Columns.Count + 2 fields: a label, one field per column, and a
        // total. The first header field names the row dimension.
        var header = new List<string>(matrix.Columns.Count + 2)
        {
            CollectionMatrixService.GetDisplayName(matrix.RowDimension)
        };
        header.AddRange(matrix.Columns.Select(column => column.Value));
        header.Add("Total");
        WriteCsvLine(csv, header);

        // With 2 rows and 3 columns, each of the 2 lines holds the row value, 3 cell counts and
        // that row's Total, which makes 5 fields.
        for (var rowIndex = 0; rowIndex < matrix.Rows.Count; rowIndex++)
        {
            var line = new List<string>(matrix.Columns.Count + 2)
            {
                matrix.Rows[rowIndex].Value
            };

            for (var columnIndex = 0; columnIndex < matrix.Columns.Count; columnIndex++)
            {
                line.Add(matrix.GetCount(rowIndex, columnIndex).ToString(CultureInfo.InvariantCulture));
            }

            line.Add(matrix.Rows[rowIndex].Total.ToString(CultureInfo.InvariantCulture));
            WriteCsvLine(csv, line);
        }

        // Column totals and the final grand total are taken as stored in the matrix, not summed
        // from the lines above.
        var totalLine = new List<string>(matrix.Columns.Count + 2)
        {
            "Total"
        };
        totalLine.AddRange(matrix.Columns.Select(column => column.Total.ToString(CultureInfo.InvariantCulture)));
        totalLine.Add(matrix.GrandTotal.ToString(CultureInfo.InvariantCulture));
        WriteCsvLine(csv, totalLine);
        return csv.ToString();
    }

    public static void ExportExcel(
        string path,
        CollectionMatrixResult matrix,
        CollectionMatrixPresentationContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(matrix);
        ArgumentNullException.ThrowIfNull(context);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The using declaration disposes the package at the end of the method, and that writes and
        // closes the file.
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();

        // The stylesheet is created before any cell sets a StyleIndex, and those indexes point
        // into its CellFormats.
        var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
        stylesPart.Stylesheet = CreateStylesheet();
        stylesPart.Stylesheet.Save();

        // The order of Sheet entries in this element gives the tab order: Matrix first, then
        // Details.
        var sheets = workbookPart.Workbook.AppendChild(new Sheets());

        var matrixWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var matrixSheetData = new SheetData();
        // Columns goes before SheetData, as the worksheet schema orders them. Column A is 24 wide
        // for row labels. The second range runs from B to the Total column, so 3 matrix columns
        // give Max = 5 (B to E), and 0 columns leave only B.
        matrixWorksheetPart.Worksheet = new Worksheet(
            new Columns(
                new Column
                {
                    Min = 1,
                    Max = 1,
                    Width = 24,
                    CustomWidth = true
                },
                new Column
                {
                    Min = 2,
                    Max = (uint)Math.Max(2, matrix.Columns.Count + 2),
                    Width = 15,
                    CustomWidth = true
                }),
            matrixSheetData);

        sheets.Append(new Sheet
        {
            Id = workbookPart.GetIdOfPart(matrixWorksheetPart),
            SheetId = 1,
            Name = "Matrix"
        });

        // Rows are 1-based: the header is row 1, data rows are 2 to n+1, and the total row is n+2.
        uint rowIndex = 1;
        var headerRow = new List<Cell>(matrix.Columns.Count + 2)
        {
            CreateTextCell(CollectionMatrixService.GetDisplayName(matrix.RowDimension), HeaderStyle)
        };
        headerRow.AddRange(matrix.Columns.Select(column => CreateTextCell(column.Value, HeaderStyle)));
        headerRow.Add(CreateTextCell("Total", HeaderStyle));
        AppendRow(matrixSheetData, rowIndex++, headerRow);

        for (var rowOffset = 0; rowOffset < matrix.Rows.Count; rowOffset++)
        {
            var cells = new List<Cell>(matrix.Columns.Count + 2)
            {
                CreateTextCell(matrix.Rows[rowOffset].Value)
            };

            for (var columnOffset = 0; columnOffset < matrix.Columns.Count; columnOffset++)
            {
                // Cell counts use style 0, so only the header and total cells stand out.
                cells.Add(CreateNumberCell(matrix.GetCount(rowOffset, columnOffset)));
            }

            cells.Add(CreateNumberCell(matrix.Rows[rowOffset].Total, TotalStyle));
            AppendRow(matrixSheetData, rowIndex++, cells);
        }

        var totalRow = new List<Cell>(matrix.Columns.Count + 2)
        {
            CreateTextCell("Total", TotalStyle)
        };
        totalRow.AddRange(matrix.Columns.Select(column => CreateNumberCell(column.Total, TotalStyle)));
        totalRow.Add(CreateNumberCell(matrix.GrandTotal, TotalStyle));
        // This is the last row, so rowIndex is not advanced.
        AppendRow(matrixSheetData, rowIndex, totalRow);

        // A new Worksheet has no SheetViews, so one is created and inserted at position 0. This
        // puts it ahead of Columns and SheetData, as the schema requires.
        var matrixSheetViews = matrixWorksheetPart.Worksheet.GetFirstChild<SheetViews>() ?? new SheetViews();
        if (matrixSheetViews.Parent is null)
        {
            matrixWorksheetPart.Worksheet.InsertAt(matrixSheetViews, 0);
        }

        // Freezes the first row and first column, with scrolling starting at B2, so the header and
        // row labels stay visible.
        var matrixSheetView = new SheetView { WorkbookViewId = 0 };
        matrixSheetView.Append(new Pane
        {
            VerticalSplit = 1D,
            HorizontalSplit = 1D,
            TopLeftCell = "B2",
            ActivePane = PaneValues.BottomRight,
            State = PaneStateValues.Frozen
        });
        matrixSheetViews.Append(matrixSheetView);

        var detailsWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var detailsSheetData = new SheetData();
        // The Details sheet has a 24-wide label column and a 64-wide value column. Values use the
        // wrapping style, so long filter summaries wrap inside the cell.
        detailsWorksheetPart.Worksheet = new Worksheet(
            new Columns(
                new Column
                {
                    Min = 1,
                    Max = 1,
                    Width = 24,
                    CustomWidth = true
                },
                new Column
                {
                    Min = 2,
                    Max = 2,
                    Width = 64,
                    CustomWidth = true
                }),
            detailsSheetData);

        sheets.Append(new Sheet
        {
            Id = workbookPart.GetIdOfPart(detailsWorksheetPart),
            SheetId = 2,
            Name = "Details"
        });

        // Row 1 holds the title. Each AppendDetailRow call then fills the next row and moves
        // detailsRow forward through the ref.
        uint detailsRow = 1;
        AppendRow(detailsSheetData, detailsRow++, new[] { CreateTextCell("Collection Matrix", TitleStyle) });
        AppendDetailRow(detailsSheetData, ref detailsRow, "Collection", context.CollectionName);
        AppendDetailRow(detailsSheetData, ref detailsRow, "Generated", context.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture));
        AppendDetailRow(detailsSheetData, ref detailsRow, "Rows", CollectionMatrixService.GetDisplayName(matrix.RowDimension));
        AppendDetailRow(detailsSheetData, ref detailsRow, "Columns", CollectionMatrixService.GetDisplayName(matrix.ColumnDimension));
        AppendDetailRow(detailsSheetData, ref detailsRow, "Count", CollectionMatrixService.GetCountModeDisplayName(matrix.CountMode));
        AppendDetailRow(detailsSheetData, ref detailsRow, "Filters", NormalizeForExport(context.FilterSummary));
        AppendDetailRow(detailsSheetData, ref detailsRow, "Include unassigned", matrix.IncludesUnassigned ? "Yes" : "No");
        AppendDetailRow(detailsSheetData, ref detailsRow, "Heat map (screen display)", context.HeatMapEnabled ? "On" : "Off");
        // Unlike the CSV, these counts are formatted with the current culture, because they are
        // stored as text for reading.
        AppendDetailRow(detailsSheetData, ref detailsRow, "Source specimens", matrix.SourceSpecimens.ToString(CultureInfo.CurrentCulture));
        AppendDetailRow(detailsSheetData, ref detailsRow, "Included specimens", matrix.IncludedSpecimens.ToString(CultureInfo.CurrentCulture));
        AppendDetailRow(detailsSheetData, ref detailsRow, "Omitted specimens", matrix.OmittedSpecimens.ToString(CultureInfo.CurrentCulture));

        // Each part is saved explicitly before the document is disposed.
        matrixWorksheetPart.Worksheet.Save();
        detailsWorksheetPart.Worksheet.Save();
        workbookPart.Workbook.Save();
    }

    private static string NormalizeForExport(string value)
        => string.IsNullOrWhiteSpace(value) ? "None" : value.Trim();

    private static void WriteCsvLine(StringBuilder csv, params string[] values)
    {
        WriteCsvLine(csv, (IEnumerable<string>)values);
    }

    private static void WriteCsvLine(StringBuilder csv, IEnumerable<string> values)
    {
        csv.AppendLine(string.Join(",", values.Select(EscapeCsv)));
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, a double quote, CR or LF, and doubles any
    /// embedded quotes. For example, a "b,c" becomes "a ""b,c""". Null becomes an empty field, and
    /// leading or trailing spaces alone do not trigger quoting.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        var normalized = value ?? string.Empty;
        var requiresQuotes = normalized.Contains(',')
                             || normalized.Contains('"')
                             || normalized.Contains('\r')
                             || normalized.Contains('\n');

        if (normalized.Contains('"'))
        {
            normalized = normalized.Replace("\"", "\"\"");
        }

        return requiresQuotes
            ? $"\"{normalized}\""
            : normalized;
    }

    /// <summary>
    /// Advances the caller's counter through ref, so consecutive calls fill consecutive rows.
    /// </summary>
    private static void AppendDetailRow(SheetData sheetData, ref uint rowIndex, string label, string value)
    {
        AppendRow(sheetData, rowIndex++, new[]
        {
            CreateTextCell(label, LabelStyle),
            CreateTextCell(value, MetadataStyle)
        });
    }

    /// <summary>
    /// Only the row gets an explicit index. The cells have no CellReference, so their column
    /// position follows their order in the sequence.
    /// </summary>
    private static void AppendRow(SheetData sheetData, uint rowIndex, IEnumerable<Cell> cells)
    {
        var row = new Row { RowIndex = rowIndex };
        row.Append(cells);
        sheetData.Append(row);
    }

    /// <summary>
    /// Inline strings keep the text inside each cell, so no shared string table part is needed.
    /// Null is written as empty text.
    /// </summary>
    private static Cell CreateTextCell(string value, uint styleIndex = 0)
    {
        return new Cell
        {
            DataType = CellValues.InlineString,
            StyleIndex = styleIndex,
            InlineString = new InlineString(new Text(value ?? string.Empty))
        };
    }

    /// <summary>
    /// The value is written in invariant form, as the cell XML expects numbers.
    /// </summary>
    private static Cell CreateNumberCell(int value, uint styleIndex = 0)
    {
        return new Cell
        {
            DataType = CellValues.Number,
            StyleIndex = styleIndex,
            CellValue = new CellValue(value.ToString(CultureInfo.InvariantCulture))
        };
    }

    /// <summary>
    /// Fonts are 0 default, 1 bold 14pt and 2 bold. The first two fills are the standard None and
    /// Gray125 entries, and fill 2 is the solid grey used by the header. Borders are 0 none and 1
    /// thin on all four sides.
    /// </summary>
    private static Stylesheet CreateStylesheet()
    {
        return new Stylesheet(
            new Fonts(
                new Font(),
                new Font(new Bold(), new FontSize { Val = 14 }),
                new Font(new Bold()))
            {
                // Each Count is set to match the number of children listed.
                Count = 3
            },
            new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FFE7E7E7" }, new BackgroundColor { Indexed = 64 })
                {
                    PatternType = PatternValues.Solid
                }))
            {
                Count = 3
            },
            new Borders(
                new Border(),
                new Border(
                    new LeftBorder { Style = BorderStyleValues.Thin },
                    new RightBorder { Style = BorderStyleValues.Thin },
                    new TopBorder { Style = BorderStyleValues.Thin },
                    new BottomBorder { Style = BorderStyleValues.Thin },
                    new DiagonalBorder()))
            {
                Count = 2
            },
            new CellStyleFormats(new CellFormat())
            {
                Count = 1
            },
            new CellFormats(
                new CellFormat(),
                new CellFormat { FontId = 1, ApplyFont = true },
                new CellFormat { FontId = 2, ApplyFont = true },
                new CellFormat
                {
                    FontId = 2,
                    FillId = 2,
                    BorderId = 1,
                    ApplyFont = true,
                    ApplyFill = true,
                    ApplyBorder = true,
                    Alignment = new Alignment
                    {
                        Horizontal = HorizontalAlignmentValues.Center,
                        Vertical = VerticalAlignmentValues.Center
                    }
                },
                new CellFormat
                {
                    FontId = 2,
                    BorderId = 1,
                    ApplyFont = true,
                    ApplyBorder = true
                },
                new CellFormat
                {
                    Alignment = new Alignment
                    {
                        WrapText = true,
                        Vertical = VerticalAlignmentValues.Top
                    },
                    ApplyAlignment = true
                })
            {
                // Six formats are listed, matching indexes 0 to 5.
                Count = 6
            },
            new CellStyles(
                new CellStyle
                {
                    Name = "Normal",
                    FormatId = 0,
                    BuiltinId = 0
                })
            {
                Count = 1
            });
    }
}
