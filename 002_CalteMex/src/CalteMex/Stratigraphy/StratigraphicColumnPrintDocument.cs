/*
 * Prints a bitmap across as many pages as it needs, scaled to fit the margin width and cut into
 * strips that are each one page tall. BeginPrint resets the source row to the top of the bitmap,
 * so every print run starts from the beginning. Each PrintPage call then draws the next strip and
 * moves the source row past it.
 */
using System.Drawing;
using System.Drawing.Printing;

namespace CalteMex.Stratigraphy;

public sealed class StratigraphicColumnPrintDocument : IDisposable
{
    private readonly Bitmap _bitmap;
    private readonly PrintDocument _document;
    private int _sourceY;

    public StratigraphicColumnPrintDocument(
        Bitmap bitmap,
        string documentName)
    {
        // The class keeps its own clone of the bitmap, and Dispose releases that clone together
        // with the PrintDocument.
        _bitmap = (Bitmap)(bitmap ?? throw new ArgumentNullException(nameof(bitmap))).Clone();
        _document = new PrintDocument
        {
            DocumentName = documentName
        };

        _document.BeginPrint += Document_BeginPrint;
        _document.PrintPage += Document_PrintPage;
    }

    public PrintDocument Document => _document;

    private void Document_BeginPrint(
        object? sender,
        PrintEventArgs e) =>
        _sourceY = 0;

    private void Document_PrintPage(
        object? sender,
        PrintPageEventArgs e)
    {
        Rectangle marginBounds = e.MarginBounds;
        // Example: an 800-px-wide bitmap on a 400-unit-wide margin gives a scale of 0.5, so a
        // 600-unit-tall margin takes 1200 source rows. A 2000-row bitmap then prints rows 0–1199
        // on page 1 and the remaining 800 rows, drawn 400 units tall, on page 2.
        float scale = marginBounds.Width / (float)Math.Max(1, _bitmap.Width);
        int sliceHeight = Math.Max(
            1,
            (int)Math.Floor(marginBounds.Height / Math.Max(scale, 0.01f)));

        // Limit the slice to the rows that are left, so the last page never reads past the bottom
        // of the bitmap.
        sliceHeight = Math.Min(
            sliceHeight,
            _bitmap.Height - _sourceY);

        Rectangle sourceRectangle = new(
            0,
            _sourceY,
            _bitmap.Width,
            sliceHeight);

        int destinationHeight = Math.Max(1, (int)Math.Round(sliceHeight * scale));

        Rectangle destinationRectangle = new(
            marginBounds.Left,
            marginBounds.Top,
            marginBounds.Width,
            destinationHeight);

        e.Graphics.DrawImage(
            _bitmap,
            destinationRectangle,
            sourceRectangle,
            GraphicsUnit.Pixel);

        _sourceY += sliceHeight;
        e.HasMorePages = _sourceY < _bitmap.Height;
    }

    public void Dispose()
    {
        _document.Dispose();
        _bitmap.Dispose();
    }
}
