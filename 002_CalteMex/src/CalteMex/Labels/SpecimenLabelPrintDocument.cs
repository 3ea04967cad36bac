using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace CalteMex.Labels;

/// <summary>
/// Lays specimen labels out on pages of a template's sheet and prints them. Slots fill left to
/// right, then top to bottom. On Avery sheets the first page starts at the chosen start position,
/// so labels already used on a partly used sheet are skipped; other media always start at slot 0.
/// </summary>
public sealed class SpecimenLabelPrintDocument : IDisposable
{
    private readonly IReadOnlyList<SpecimenLabelRecordData> _records;
    private readonly SpecimenLabelTemplate _template;
    private readonly int _startPosition;
    private readonly bool _drawCutGuides;
    private readonly PrintDocument _document;
    private int _nextRecord;
    private int _pageIndex;

    public SpecimenLabelPrintDocument(
        IReadOnlyList<SpecimenLabelRecordData> records,
        SpecimenLabelTemplate template,
        int startPosition,
        bool drawCutGuides)
    {
        _records = records ?? throw new ArgumentNullException(nameof(records));
        _template = template ?? throw new ArgumentNullException(nameof(template));
        _startPosition = template.Media == SpecimenLabelMedia.AverySheet
            ? Math.Max(0, Math.Min(startPosition, template.LabelsPerPage - 1))
            : 0;
        _drawCutGuides = drawCutGuides && template.Media != SpecimenLabelMedia.AverySheet;

        _document = new PrintDocument { DocumentName = "CalteMex specimen labels" };
        var paper = new PaperSize(
            string.IsNullOrWhiteSpace(template.PaperName) ? "Custom" : template.PaperName,
            (int)Math.Round(template.PaperWidthInches * SpecimenLabelRenderer.UnitsPerInch),
            (int)Math.Round(template.PaperHeightInches * SpecimenLabelRenderer.UnitsPerInch));
        _document.DefaultPageSettings.PaperSize = paper;
        _document.DefaultPageSettings.Landscape = template.Landscape;
        _document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        _document.OriginAtMargins = false;
        _document.BeginPrint += Document_BeginPrint;
        _document.PrintPage += Document_PrintPage;
    }

    public PrintDocument Document => _document;

    /// <summary>
    /// Draws the first page, scaled to fit inside maxWidth × maxHeight pixels, on white paper
    /// with a thin page edge. The caller owns the bitmap.
    /// </summary>
    public Bitmap RenderFirstPagePreview(int maxWidth, int maxHeight)
    {
        SizeF page = PageSize;
        float scale = Math.Min(Math.Max(1, maxWidth) / page.Width, Math.Max(1, maxHeight) / page.Height);
        int width = Math.Max(1, (int)Math.Floor(page.Width * scale));
        int height = Math.Max(1, (int)Math.Floor(page.Height * scale));
        var bitmap = new Bitmap(width, height);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        graphics.ScaleTransform(scale, scale);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        DrawLabels(graphics, 0, 0);
        graphics.ResetTransform();
        using var edge = new Pen(Color.Silver);
        graphics.DrawRectangle(edge, 0, 0, width - 1, height - 1);
        return bitmap;
    }

    /// <summary>Paper size in hundredths of an inch, turned for landscape.</summary>
    private SizeF PageSize
    {
        get
        {
            float w = (float)(_template.PaperWidthInches * SpecimenLabelRenderer.UnitsPerInch);
            float h = (float)(_template.PaperHeightInches * SpecimenLabelRenderer.UnitsPerInch);
            return _template.Landscape ? new SizeF(h, w) : new SizeF(w, h);
        }
    }

    /// <summary>
    /// Draws the labels of one page, starting at record firstRecord, and returns how many it drew.
    /// </summary>
    private int DrawLabels(Graphics graphics, int pageIndex, int firstRecord)
    {
        int firstSlot = pageIndex == 0 ? _startPosition : 0;
        int drawn = 0;
        for (int slot = firstSlot; slot < _template.LabelsPerPage && firstRecord + drawn < _records.Count; slot++)
        {
            RectangleF rectangle = SpecimenLabelRenderer.GetLabelRectangle(_template, slot);
            SpecimenLabelRenderer.DrawLabel(graphics, rectangle, _template, _records[firstRecord + drawn], _drawCutGuides);
            drawn++;
        }

        return drawn;
    }

    private void Document_BeginPrint(object? sender, PrintEventArgs e)
    {
        _nextRecord = 0;
        _pageIndex = 0;
    }

    private void Document_PrintPage(object? sender, PrintPageEventArgs e)
    {
        Graphics graphics = e.Graphics!;
        graphics.PageUnit = GraphicsUnit.Display;
        // Printer graphics start at the printable area; the layout is measured from the paper
        // edge, so the hard margins are taken back.
        graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
        _nextRecord += DrawLabels(graphics, _pageIndex, _nextRecord);
        _pageIndex++;
        e.HasMorePages = _nextRecord < _records.Count;
    }

    public void Dispose()
    {
        _document.BeginPrint -= Document_BeginPrint;
        _document.PrintPage -= Document_PrintPage;
        _document.Dispose();
    }
}
