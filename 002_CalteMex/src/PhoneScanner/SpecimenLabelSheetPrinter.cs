/*
 * Prints specimen QR stickers onto label sheets through System.Drawing printing. The constructor
 * checks the entitlement, the arguments and the printer, then wires three PrintDocument events
 * that share a record cursor. BeginPrint resets the cursor. QueryPageSettings picks paper that
 * matches the sheet. PrintPage fills label slots from the cursor until the page is full or the
 * records run out. Only the first page starts at the caller's start slot; later pages start at
 * slot zero. Each label shows a QR image of the specimen scan code beside its text, and a record
 * without an id gets a red placeholder instead.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using CalteMex.Labels;
using CalteMex.Licensing;
using CalteMex.LocationTracking;

namespace PhoneScanner;

internal sealed class SpecimenLabelSheetPrinter : IDisposable
{
    private readonly IReadOnlyList<SpecimenLabelRecordData> _records;
    private readonly AverySheetDefinition _sheet;
    /// <summary>
    /// Zero-based slot on the first page where printing begins.
    /// </summary>
    private readonly int _startPosition;
    private readonly bool _showScientificName;
    private readonly bool _showPayload;
    /// <summary>
    /// The cursor and first-page flag are shared between the BeginPrint and PrintPage handlers.
    /// Resetting them in BeginPrint makes a second print of the same document start again from
    /// record zero.
    /// </summary>
    private int _nextRecordIndex;
    private bool _firstPage;

    public SpecimenLabelSheetPrinter(
        IReadOnlyList<SpecimenLabelRecordData> records,
        AverySheetDefinition sheet,
        int firstPosition,
        bool showScientificName,
        bool showPayload,
        string? printerName)
    {
        // The entitlement check runs before any argument is inspected.
        EntitlementAuthorization.Demand(
            CalteMexFeature.QrBarcodeTracking,
            EntitlementOperation.Export);
        _records = records ?? throw new ArgumentNullException(nameof(records));
        // The null check, validation and every later read use the cloned sheet, not the caller's
        // instance.
        _sheet = sheet?.Clone() ?? throw new ArgumentNullException(nameof(sheet));
        AverySheetCatalogueStore.Validate(_sheet);
        // Example with 30 labels per page: 45 becomes 29 and -3 becomes 0. With zero labels per
        // page the upper bound is Max(0, -1) = 0, so the slot is 0.
        _startPosition = Math.Clamp(firstPosition, 0, Math.Max(0, _sheet.LabelsPerPage - 1));
        _showScientificName = showScientificName;
        _showPayload = showPayload;
        // This check comes after the sheet checks, so a null sheet is reported before a missing
        // printer.
        if (string.IsNullOrWhiteSpace(printerName))
            throw new ArgumentException(
                "A printer must be selected before creating the QR sticker print job.",
                nameof(printerName));

        Document = new PrintDocument
        {
            DocumentName = "CalteMex specimen QR stickers",
            OriginAtMargins = false
        };
        Document.PrinterSettings.PrinterName = printerName.Trim();
        if (!Document.PrinterSettings.IsValid)
            throw new InvalidPrinterException(Document.PrinterSettings);

        Document.BeginPrint += (_, _) =>
        {
            _nextRecordIndex = 0;
            _firstPage = true;
        };
        Document.QueryPageSettings += (_, e) =>
        {
            // PaperSize works in hundredths of an inch, so 8.5 x 11 inches becomes 850 x 1100.
            // Max(1, …) keeps a zero dimension from producing an empty size.
            int width = Math.Max(1, (int)Math.Round(_sheet.PaperWidthInches * 100));
            int height = Math.Max(1, (int)Math.Round(_sheet.PaperHeightInches * 100));
            e.PageSettings.Landscape = _sheet.Landscape;
            e.PageSettings.Margins = new Margins(0, 0, 0, 0);
            PaperSize? paperSize = null;
            try
            {
                // The first driver size wins if its name matches case-insensitively or both
                // dimensions are within 2 hundredths of an inch.
                paperSize = e.PageSettings.PrinterSettings.PaperSizes
                    .Cast<PaperSize>()
                    .FirstOrDefault(p =>
                        string.Equals(p.PaperName, _sheet.PaperName, StringComparison.CurrentCultureIgnoreCase) ||
                        (Math.Abs(p.Width - width) <= 2 && Math.Abs(p.Height - height) <= 2));
            }
            catch
            {
                // Fall back to a custom media size if the driver cannot enumerate sizes.
            }
            e.PageSettings.PaperSize = paperSize ?? new PaperSize(_sheet.PaperName, width, height);
        };
        Document.PrintPage += (_, e) =>
        {
            // On a printer, Display units are hundredths of an inch, the same unit GetLabelBounds
            // returns, so label rectangles need no scaling.
            e.Graphics!.PageUnit = GraphicsUnit.Display;
            // Move the origin from the printable area to the physical paper edge.
            e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
            // Only the first page honours the start slot; later pages fill from slot zero.
            int firstPosition = _firstPage ? _startPosition : 0;
            for (int pos = firstPosition;
                 pos < _sheet.LabelsPerPage && _nextRecordIndex < _records.Count;
                 pos++)
            {
                RectangleF rect = GetLabelBounds(_sheet, pos);
                DrawLabel(e.Graphics, rect, _records[_nextRecordIndex]);
                _nextRecordIndex++;
            }
            _firstPage = false;
            // Another page is requested while any record is still unprinted.
            e.HasMorePages = _nextRecordIndex < _records.Count;
        };
    }

    public PrintDocument Document { get; }

    /// <summary>
    /// Converts a slot into a rectangle in hundredths of an inch, filling row by row. With 3
    /// columns, slot 7 is column 1, row 2, so X = (LeftMargin + 1 × (LabelWidth + HorizontalGap)) ×
    /// 100. A Columns value below 1 is treated as 1.
    /// </summary>
    internal static RectangleF GetLabelBounds(AverySheetDefinition sheet, int position)
    {
        int columns = Math.Max(1, sheet.Columns);
        int column = position % columns;
        int row = position / columns;
        return new RectangleF(
            (float)((sheet.LeftMarginInches +
                     column * (sheet.LabelWidthInches + sheet.HorizontalGapInches)) * 100),
            (float)((sheet.TopMarginInches +
                     row * (sheet.LabelHeightInches + sheet.VerticalGapInches)) * 100),
            (float)(sheet.LabelWidthInches * 100),
            (float)(sheet.LabelHeightInches * 100));
    }

    private void DrawLabel(
        Graphics graphics, RectangleF bounds, SpecimenLabelRecordData record)
    {
        graphics.SmoothingMode = SmoothingMode.HighQuality;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        graphics.FillRectangle(Brushes.White, bounds);

        // A record with an empty Guid has no scan code, so a placeholder is drawn instead of a QR
        // image.
        if (record.UniqueId == Guid.Empty)
        {
            DrawMissingIdentifier(graphics, bounds, record);
            return;
        }

        string payload = LocationScanCodeService.ForSpecimen(record.UniqueId);
        // For a 262 x 100 label, padding is max(2.5, 100 × 0.035) = 3.5, and qrSize is min(100 −
        // 7, 262 × 0.43) = 93. So the QR image fills the height and stays square.
        float padding = Math.Max(2.5f, Math.Min(bounds.Width, bounds.Height) * 0.035f);
        float qrSize = Math.Max(20f, Math.Min(bounds.Height - padding * 2, bounds.Width * 0.43f));
        var qrBounds = new RectangleF(bounds.X + padding, bounds.Y + padding, qrSize, qrSize);
        using (Bitmap qr = LabelImageFactory.CreateQrBitmap(payload, 10))
        {
            // Nearest-neighbour sampling with half-pixel offset keeps QR modules sharp when
            // scaled. The previous modes are restored so later text drawing is unaffected.
            InterpolationMode oldInterpolation = graphics.InterpolationMode;
            PixelOffsetMode oldPixelOffset = graphics.PixelOffsetMode;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(qr, qrBounds);
            graphics.InterpolationMode = oldInterpolation;
            graphics.PixelOffsetMode = oldPixelOffset;
        }

        float textX = qrBounds.Right + padding;
        // The text column takes the space to the right of the QR image and is kept at least 1 unit
        // wide.
        float textWidth = Math.Max(1, bounds.Right - padding - textX);
        var textBounds = new RectangleF(
            textX, bounds.Y + padding, textWidth, Math.Max(1, bounds.Height - padding * 2));
        // Falls back to the catalog id, then to the literal "Specimen".
        string inventory = FirstNonEmpty(record["InventoryNumber"], record["CatalogId"], "Specimen");
        // Font sizes scale with label height within fixed bounds. A height of 100 gives a title of
        // 11.5, clamped to 10; a detail size of 7.8, clamped to 7.2; and a payload size of 5.4,
        // clamped to 5.2.
        float titleSize = Math.Clamp(bounds.Height * 0.115f, 5.2f, 10f);
        float detailSize = Math.Clamp(bounds.Height * 0.078f, 4.3f, 7.2f);
        float payloadSize = Math.Clamp(bounds.Height * 0.054f, 3.7f, 5.2f);
        using var titleFont = new Font("Segoe UI", titleSize, FontStyle.Bold, GraphicsUnit.Point);
        using var detailFont = new Font("Segoe UI", detailSize, FontStyle.Regular, GraphicsUnit.Point);
        using var notationFont = new Font("Segoe UI", detailSize, FontStyle.Italic, GraphicsUnit.Point);
        using var payloadFont = new Font("Consolas", payloadSize, FontStyle.Regular, GraphicsUnit.Point);
        using var format = new StringFormat
        {
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.LineLimit
        };
        float y = textBounds.Y;
        // The title gets at most 32% of the text height, so the lines below it keep some room.
        float titleHeight = Math.Min(textBounds.Height * 0.32f, titleFont.GetHeight(graphics) * 1.25f);
        graphics.DrawString(
            inventory,
            titleFont,
            Brushes.Black,
            new RectangleF(textBounds.X, y, textBounds.Width, titleHeight),
            format);
        y += titleHeight;

        // The name is skipped when fewer than 8 units remain below the title.
        if (_showScientificName && y < textBounds.Bottom - 8)
        {
            string scientificName = FirstNonEmpty(
                record["ScientificName"],
                record["FossilName"],
                record["TaxonomicIdentification"]);
            if (!string.IsNullOrWhiteSpace(scientificName))
            {
                // Allows roughly two lines of italic text, limited to the remaining height.
                float nameHeight = Math.Min(
                    textBounds.Bottom - y,
                    detailFont.GetHeight(graphics) * 2.3f);
                graphics.DrawString(
                    scientificName,
                    notationFont,
                    Brushes.Black,
                    new RectangleF(textBounds.X, y, textBounds.Width, nameHeight),
                    format);
                y += nameHeight;
            }
        }

        // The payload line sits near the bottom of the text area, but never above the current y,
        // so it cannot overlap the name.
        if (_showPayload && y < textBounds.Bottom - 4)
        {
            float payloadHeight = payloadFont.GetHeight(graphics) * 1.4f;
            graphics.DrawString(
                payload,
                payloadFont,
                Brushes.Black,
                new RectangleF(
                    textBounds.X,
                    Math.Max(y, textBounds.Bottom - payloadFont.GetHeight(graphics) * 1.35f),
                    textBounds.Width,
                    payloadHeight),
                format);
        }
    }

    /// <summary>
    /// Draws a dark red inset border and the record's inventory number, source file name or
    /// "Specimen", followed by a NO UNIQUE ID line.
    /// </summary>
    private static void DrawMissingIdentifier(
        Graphics graphics, RectangleF bounds, SpecimenLabelRecordData record)
    {
        using var border = new Pen(Color.DarkRed, 1);
        graphics.DrawRectangle(
            border, bounds.X + 2, bounds.Y + 2, Math.Max(1, bounds.Width - 4), Math.Max(1, bounds.Height - 4));
        using var font = new Font("Segoe UI", 6f, FontStyle.Bold);
        string name = FirstNonEmpty(
            record["InventoryNumber"],
            Path.GetFileNameWithoutExtension(record.SourcePath),
            "Specimen");
        graphics.DrawString(
            name + "\nNO UNIQUE ID", font, Brushes.DarkRed, bounds);
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string if every
    /// value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;

    /// <summary>
    /// Disposing the printer releases its PrintDocument.
    /// </summary>
    public void Dispose() => Document.Dispose();
}
