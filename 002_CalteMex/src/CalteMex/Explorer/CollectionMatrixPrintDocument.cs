/*
 * Lays out a CollectionMatrixResult as landscape GDI+ print pages, splitting the grid into slices
 * of rows within blocks of columns. The constructor builds the PrintDocument and hooks BeginPrint
 * and PrintPage. BeginPrint resets the row, column and page cursors. Each PrintPage call draws a
 * title, three metadata lines, a header row, one slice of data rows, the column-total row when the
 * slice ends the rows, and a footer. It then moves the cursors to the next row slice, or to the
 * next column block once the rows are done. Dispose unhooks both handlers before disposing the
 * document.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;

namespace CalteMex.Explorer;

/// <summary>
/// Windows GDI+ print document for the calculated matrix.
/// </summary>
public sealed class CollectionMatrixPrintDocument : IDisposable
{
    /// <summary>
    /// Row-label and total widths are reserved on every page, so only the value columns between
    /// them change from page to page; widths are in the same units as MarginBounds.
    /// </summary>
    private const float RowLabelWidth = 150f;
    /// <summary>
    /// Used twice: as the divisor that decides how many value columns fit, and as the upper limit
    /// on each printed value column's width.
    /// </summary>
    private const float ValueColumnWidth = 78f;
    private const float TotalColumnWidth = 82f;
    private const float MinimumValueColumnWidth = 54f;
    /// <summary>
    /// DataRowHeight also sizes the column-total row, so row-fitting maths treats that row like any
    /// data row.
    /// </summary>
    private const float HeaderRowHeight = 34f;
    private const float DataRowHeight = 23f;

    private readonly CollectionMatrixResult _matrix;
    private readonly CollectionMatrixPresentationContext _context;

    /// <summary>
    /// Cursors into the matrix for the next page, carried between PrintPage calls; rows advance
    /// inside a column block before the column block advances.
    /// </summary>
    private int _rowStart;
    private int _columnStart;
    /// <summary>
    /// Incremented at the start of each page, so the first page prints as 1.
    /// </summary>
    private int _pageNumber;

    /// <summary>
    /// Print document for the matrix.
    /// </summary>
    public PrintDocument Document { get; }

    /// <summary>
    /// Creates a printable matrix document.
    /// </summary>
    public CollectionMatrixPrintDocument(
        CollectionMatrixResult matrix,
        CollectionMatrixPresentationContext context)
    {
        _matrix = matrix ?? throw new ArgumentNullException(nameof(matrix));
        _context = context ?? throw new ArgumentNullException(nameof(context));

        Document = new PrintDocument
        {
            DocumentName = BuildDocumentName(context.CollectionName)
        };

        // Margins are in hundredths of an inch: 40 left and right, 45 top and bottom, all applied
        // to a landscape page.
        Document.DefaultPageSettings.Landscape = true;
        Document.DefaultPageSettings.Margins = new Margins(40, 40, 45, 45);

        // BeginPrint must reset the cursors, or a second print or preview run would resume from
        // where the last run stopped.
        Document.BeginPrint += OnBeginPrint;
        Document.PrintPage += OnPrintPage;
    }

    /// <summary>
    /// Releases printing resources.
    /// </summary>
    public void Dispose()
    {
        // Handlers are removed before disposal so the PrintDocument keeps no references back to
        // this object.
        Document.BeginPrint -= OnBeginPrint;
        Document.PrintPage -= OnPrintPage;
        Document.Dispose();
    }

    /// <summary>
    /// Runs once per print job before the first PrintPage and puts the job back at the first row,
    /// first column block and page zero.
    /// </summary>
    private void OnBeginPrint(object? sender, PrintEventArgs e)
    {
        _rowStart = 0;
        _columnStart = 0;
        _pageNumber = 0;
    }

    private void OnPrintPage(object? sender, PrintPageEventArgs e)
    {
        var graphics = e.Graphics!;
        var bounds = e.MarginBounds;

        _pageNumber++;

        // Fonts, pens and brushes are created for each page and released by the using declarations
        // when the handler returns.
        using var titleFont = new Font("Segoe UI", 13f, FontStyle.Bold);
        using var metadataFont = new Font("Segoe UI", 7.5f, FontStyle.Regular);
        using var headerFont = new Font("Segoe UI", 7.2f, FontStyle.Bold);
        using var cellFont = new Font("Segoe UI", 7.2f, FontStyle.Regular);

        using var totalFont = new Font(
            "Segoe UI",
            7.2f,
            FontStyle.Bold);

        using var borderPen = new Pen(
            Color.Black,
            0.8f);

        using var gridPen = new Pen(
            Color.Gray,
            0.5f);

        using var textBrush = new SolidBrush(Color.Black);

        using var headerBrush = new SolidBrush(
            Color.FromArgb(235, 235, 235));

        using var totalBrush = new SolidBrush(
            Color.FromArgb(245, 245, 245));

        // Running vertical cursor; each drawn block advances it, and the space left below it
        // decides how many rows fit.
        float y = bounds.Top;

        graphics.DrawString(
            "CalteMex Collection Matrix",
            titleFont,
            textBrush,
            bounds.Left,
            y);

        y += titleFont.GetHeight(graphics) + 3f;

        var dimensions =
            CollectionMatrixService.GetDisplayName(_matrix.RowDimension) +
            " × " +
            CollectionMatrixService.GetDisplayName(_matrix.ColumnDimension);

        PrintMetadataLine(
            graphics,
            $"Collection: {_context.CollectionName}   •   {dimensions}   •   Count: {CollectionMatrixService.GetCountModeDisplayName(_matrix.CountMode)}",
            metadataFont,
            textBrush,
            bounds,
            ref y);

        PrintMetadataLine(
            graphics,
            $"Filters: {DisplayValue(_context.FilterSummary)}   •   Include unassigned: {(_matrix.IncludesUnassigned ? "Yes" : "No")}   •   Screen heat map: {(_context.HeatMapEnabled ? "On" : "Off")}",
            metadataFont,
            textBrush,
            bounds,
            ref y);

        PrintMetadataLine(
            graphics,
            $"Source specimens: {_matrix.SourceSpecimens:N0}   •   Included: {_matrix.IncludedSpecimens:N0}   •   Omitted: {_matrix.OmittedSpecimens:N0}   •   Generated: {_context.GeneratedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture)}",
            metadataFont,
            textBrush,
            bounds,
            ref y);

        y += 7f;

        // Width left for value columns after the row label and total column, floored at the
        // minimum so even a narrow page keeps one column.
        var availableWidth =
            Math.Max(
                MinimumValueColumnWidth,
                bounds.Width - RowLabelWidth - TotalColumnWidth);

        // Despite its name this is a column count, not a width. Example: a 1020-wide page gives
        // 1020 - 150 - 82 = 788, and 788 / 78 ≈ 10.1.
        var valueColumnWidth = availableWidth / ValueColumnWidth;

        // Clamped to at least one and at most the columns still unprinted. Example: 23 columns
        // with _columnStart 20 leaves 3, so 3 are shown even though 10 would fit.
        var visibleColumns =
            Math.Min(
                Math.Max(
                    1,
                    (int)Math.Floor(valueColumnWidth)),
                Math.Max(0, _matrix.Columns.Count - _columnStart));

        // An empty column list yields zero value columns, so rows print only their label and Total
        // cells.
        if (_matrix.Columns.Count == 0)
        {
            visibleColumns = 0;
        }

        // Shares the available width among the visible columns but caps each at 78 and floors it
        // at 54. Example: 3 columns over 788 gives 262.7, capped to 78. With no columns it falls
        // back to 78, though no value cell uses it.
        var valueColumnPrintWidth =
            visibleColumns > 0
                ? Math.Max(
                    MinimumValueColumnWidth,
                    Math.Min(
                        ValueColumnWidth,
                        availableWidth / visibleColumns))
                : ValueColumnWidth;

        // Subtracts the header row and a 20-unit allowance above the bottom margin before fitting
        // data rows.
        var availableRowSpace =
            bounds.Bottom - y - HeaderRowHeight - 20f;

        // At least two rows per page, even when little space is left. Example: 601 units of space
        // / 23 ≈ 26.1 gives 26 rows.
        var maxDataRows =
            Math.Max(
                2,
                (int)Math.Floor(availableRowSpace / DataRowHeight));

        var remainingRows =
            Math.Max(0, _matrix.Rows.Count - _rowStart);

        // When more rows remain than fit beside a total row, the totals cannot go on this page.
        var reservesRowForColumnTotal =
            remainingRows > maxDataRows - 1;

        // With 26 rows per page: 40 remaining prints 26; exactly 26 prints 25, so one row carries
        // over with the totals instead of totals standing alone; 25 or fewer prints all of them
        // plus the totals.
        var dataRowsThisPage =
            reservesRowForColumnTotal
                ? remainingRows == maxDataRows
                    ? Math.Max(1, maxDataRows - 1)
                    : maxDataRows
                : remainingRows;

        // True when this slice uses up the remaining rows, including zero rows; only then is the
        // column-total row drawn.
        var isFinalRowPage =
            dataRowsThisPage == remainingRows;

        PrintHeaderRow(
            graphics,
            bounds.Left,
            y,
            RowLabelWidth,
            valueColumnPrintWidth,
            visibleColumns,
            headerFont,
            borderPen,
            headerBrush);

        y += HeaderRowHeight;

        for (var rowOffset = 0; rowOffset < dataRowsThisPage; rowOffset++)
        {
            // Absolute row index into the matrix, offset from the current row cursor.
            var rowIndex = _rowStart + rowOffset;

            PrintDataRow(
                graphics,
                bounds.Left,
                y,
                rowIndex,
                RowLabelWidth,
                valueColumnPrintWidth,
                visibleColumns,
                cellFont,
                totalFont,
                gridPen,
                textBrush);

            y += DataRowHeight;
        }

        // The column-total row closes every column block, so it repeats once for each block.
        if (isFinalRowPage)
        {
            PrintColumnGrandTotalRow(
                graphics,
                bounds.Left,
                y,
                RowLabelWidth,
                valueColumnPrintWidth,
                visibleColumns,
                totalFont,
                borderPen,
                textBrush,
                totalBrush);

            y += DataRowHeight;
        }

        var columnRange =
            BuildColumnRangeLabel(visibleColumns);

        using var pageFormat = new StringFormat
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Center
        };

        var footerHeight =
            metadataFont.GetHeight(graphics) + 4f;

        var footerRect = new RectangleF(
            bounds.Left,
            bounds.Bottom - footerHeight,
            bounds.Width,
            footerHeight);

        graphics.DrawString(
            $"Page {_pageNumber}   •   {columnRange}",
            metadataFont,
            textBrush,
            footerRect,
            pageFormat);

        // Rows come first: a column block's rows are all printed before the next block starts.
        if (!isFinalRowPage)
        {
            _rowStart += dataRowsThisPage;
            e.HasMorePages = true;
            return;
        }

        // Each new column block restarts at the first row. Example: 50 rows and 23 columns at 26
        // rows and 10 columns per page prints 6 pages: each of 3 blocks uses 26 rows, then 24 rows
        // plus totals.
        _rowStart = 0;

        if (_columnStart + visibleColumns < _matrix.Columns.Count)
        {
            // Math.Max keeps the column cursor moving, so pagination cannot loop on the same
            // block.
            _columnStart += Math.Max(1, visibleColumns);
            e.HasMorePages = true;
            return;
        }

        e.HasMorePages = false;
    }

    /// <summary>
    /// Draws the row-dimension name, the headings of the current column block and a Total heading,
    /// stepping x by the same widths as the data rows so the columns line up.
    /// </summary>
    private void PrintHeaderRow(
        Graphics graphics,
        float left,
        float top,
        float rowLabelWidth,
        float valueColumnWidth,
        int visibleColumns,
        Font font,
        Pen pen,
        Brush brush)
    {
        DrawCell(
            graphics,
            CollectionMatrixService.GetDisplayName(_matrix.RowDimension),
            left,
            top,
            rowLabelWidth,
            HeaderRowHeight,
            font,
            pen,
            brush,
            StringAlignment.Near);

        var x = left + rowLabelWidth;

        for (var offset = 0; offset < visibleColumns; offset++)
        {
            var columnIndex = _columnStart + offset;

            DrawCell(
                graphics,
                _matrix.Columns[columnIndex].Value,
                x,
                top,
                valueColumnWidth,
                HeaderRowHeight,
                font,
                pen,
                brush,
                StringAlignment.Center);

            x += valueColumnWidth;
        }

        DrawCell(
            graphics,
            "Total",
            x,
            top,
            TotalColumnWidth,
            HeaderRowHeight,
            font,
            pen,
            brush,
            StringAlignment.Center);
    }

    /// <summary>
    /// Cells get no fill and use the explicit text brush. The Total cell prints the row's stored
    /// total, not the sum of the visible columns, so the same value repeats on every column block's
    /// pages.
    /// </summary>
    private void PrintDataRow(
        Graphics graphics,
        float left,
        float top,
        int rowIndex,
        float rowLabelWidth,
        float valueColumnWidth,
        int visibleColumns,
        Font cellFont,
        Font totalFont,
        Pen pen,
        Brush textBrush)
    {
        DrawCell(
            graphics,
            _matrix.Rows[rowIndex].Value,
            left,
            top,
            rowLabelWidth,
            DataRowHeight,
            cellFont,
            pen,
            null,
            StringAlignment.Near,
            textBrush);

        var x = left + rowLabelWidth;

        for (var offset = 0; offset < visibleColumns; offset++)
        {
            var columnIndex = _columnStart + offset;

            DrawCell(
                graphics,
                _matrix.GetCount(rowIndex, columnIndex).ToString("N0", CultureInfo.CurrentCulture),
                x,
                top,
                valueColumnWidth,
                DataRowHeight,
                cellFont,
                pen,
                null,
                StringAlignment.Far,
                textBrush);

            x += valueColumnWidth;
        }

        DrawCell(
            graphics,
            _matrix.Rows[rowIndex].Total.ToString("N0", CultureInfo.CurrentCulture),
            x,
            top,
            TotalColumnWidth,
            DataRowHeight,
            totalFont,
            pen,
            null,
            StringAlignment.Far,
            textBrush);
    }

    /// <summary>
    /// Shaded row with each visible column's stored total and the matrix GrandTotal in the last
    /// cell.
    /// </summary>
    private void PrintColumnGrandTotalRow(
        Graphics graphics,
        float left,
        float top,
        float rowLabelWidth,
        float valueColumnWidth,
        int visibleColumns,
        Font totalFont,
        Pen pen,
        Brush textBrush,
        Brush totalBrush)
    {
        DrawCell(
            graphics,
            "Total",
            left,
            top,
            rowLabelWidth,
            DataRowHeight,
            totalFont,
            pen,
            totalBrush,
            StringAlignment.Near,
            textBrush);

        var x = left + rowLabelWidth;

        for (var offset = 0; offset < visibleColumns; offset++)
        {
            var columnIndex = _columnStart + offset;

            DrawCell(
                graphics,
                _matrix.Columns[columnIndex].Total.ToString("N0", CultureInfo.CurrentCulture),
                x,
                top,
                valueColumnWidth,
                DataRowHeight,
                totalFont,
                pen,
                totalBrush,
                StringAlignment.Far,
                textBrush);

            x += valueColumnWidth;
        }

        DrawCell(
            graphics,
            _matrix.GrandTotal.ToString("N0", CultureInfo.CurrentCulture),
            x,
            top,
            TotalColumnWidth,
            DataRowHeight,
            totalFont,
            pen,
            totalBrush,
            StringAlignment.Far,
            textBrush);
    }

    /// <summary>
    /// Draws one cell: an optional background fill, an always-drawn border, then single-line text
    /// cut with an ellipsis. Null text prints as empty, and a missing text brush falls back to
    /// black.
    /// </summary>
    private static void DrawCell(
        Graphics graphics,
        string text,
        float x,
        float y,
        float width,
        float height,
        Font font,
        Pen pen,
        Brush? fill,
        StringAlignment alignment,
        Brush? textBrush = null)
    {
        var rect = new RectangleF(x, y, width, height);

        if (fill is not null)
        {
            graphics.FillRectangle(fill, rect);
        }

        graphics.DrawRectangle(
            pen,
            rect.X,
            rect.Y,
            rect.Width,
            rect.Height);

        using var format = new StringFormat
        {
            Alignment = alignment,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };

        // Shrinks the text area by 4 on each side and 1 top and bottom; a 78-wide cell leaves 70
        // for text.
        var textRect = RectangleF.Inflate(rect, -4f, -1f);

        graphics.DrawString(
            text ?? string.Empty,
            font,
            textBrush ?? Brushes.Black,
            textRect,
            format);
    }

    /// <summary>
    /// Measures the text wrapped to the page width, so a long line takes several lines. It uses the
    /// larger of one font line plus 2 and the measured height plus 1, then moves y below it through
    /// the ref parameter.
    /// </summary>
    private static void PrintMetadataLine(
        Graphics graphics,
        string text,
        Font font,
        Brush brush,
        RectangleF bounds,
        ref float y)
    {
        var size = graphics.MeasureString(
            text,
            font,
            (int)Math.Max(1, bounds.Width));

        var height = Math.Max(
            font.GetHeight(graphics) + 2f,
            size.Height + 1f);

        graphics.DrawString(
            text,
            font,
            brush,
            new RectangleF(
                bounds.Left,
                y,
                bounds.Width,
                height));

        y += height;
    }

    /// <summary>
    /// Builds a 1-based range clipped to the column count. Example: _columnStart 20, 3 visible, 23
    /// columns gives "columns 21-23 of 23".
    /// </summary>
    private string BuildColumnRangeLabel(int visibleColumns)
    {
        if (_matrix.Columns.Count == 0)
        {
            return "No taxonomic columns";
        }

        var first = _columnStart + 1;
        var last = Math.Min(
            _matrix.Columns.Count,
            _columnStart + visibleColumns);

        return $"{CollectionMatrixService.GetDisplayName(_matrix.ColumnDimension)} columns {first}-{last} of {_matrix.Columns.Count}";
    }

    /// <summary>
    /// Blank or whitespace-only filter summaries print as "None"; otherwise the value is trimmed.
    /// </summary>
    private static string DisplayValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "None"
            : value.Trim();
    }

    /// <summary>
    /// Falls back to "Collection" when the name is blank, so the document name always has a suffix.
    /// </summary>
    private static string BuildDocumentName(string collectionName)
    {
        var safeName = string.IsNullOrWhiteSpace(collectionName)
            ? "Collection"
            : collectionName.Trim();

        return "CalteMex Collection Matrix - " + safeName;
    }
}
