/*
 * Draws labels onto a GDI+ surface whose coordinates are hundredths of an inch. GetLabelRectangle
 * turns a slot index into a cell of the template's grid. DrawLabel fills the background, draws the
 * border, then draws each template element in list order, expanded from the record into its own
 * fraction of the label. Last comes an optional cut guide. Color strings pass through ParseColor
 * with fallbacks, and fonts through BuildFont with Segoe UI as the default family.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace CalteMex.Labels;

/// <summary>
/// Draws one specimen label (record data + template) into a rectangle of a GDI+ surface.
/// </summary>
public static class SpecimenLabelRenderer
{
    /// <summary>Printer/canvas units: hundredths of an inch, which is the GraphicsUnit.Display scale.</summary>
    public const float UnitsPerInch = 100f;

    /// <summary>
    /// Slots fill across the columns, then down, and Columns below 1 counts as 1. With the
    /// defaults, slot 4 is column 1, row 1: x = 35 + 1 × (2.5 + 0.15) × 100 = 300 and y = 35 + 1 ×
    /// (1.5 + 0.15) × 100 = 200. Rows is not used here.
    /// </summary>
    public static RectangleF GetLabelRectangle(SpecimenLabelTemplate template, int slotIndex)
    {
        var columns = Math.Max(1, template.Columns);
        var column = slotIndex % columns;
        var row = slotIndex / columns;
        var x = (float)((template.LeftMarginInches * UnitsPerInch) + column * ((template.LabelWidthInches + template.HorizontalGapInches) * UnitsPerInch));
        var y = (float)((template.TopMarginInches * UnitsPerInch) + row * ((template.LabelHeightInches + template.VerticalGapInches) * UnitsPerInch));
        var width = (float)(template.LabelWidthInches * UnitsPerInch);
        var height = (float)(template.LabelHeightInches * UnitsPerInch);
        return new RectangleF(x, y, width, height);
    }

    public static void DrawLabel(Graphics graphics, RectangleF labelRect, SpecimenLabelTemplate template, SpecimenLabelRecordData record, bool drawCutGuide)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(record);

        // These settings stay on the caller's Graphics after the method returns.
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // UseRecordColors swaps in the record's colors. Blank or unparsable text falls back to
        // white and black.
        var backgroundColor = ParseColor(template.UseRecordColors ? record.BackgroundColor : template.BackgroundColor, Color.White);
        var textColor = ParseColor(template.UseRecordColors ? record.TextColor : template.TextColor, Color.Black);
        var borderColor = ParseColor(template.BorderColor, Color.Black);

        using (var background = new SolidBrush(backgroundColor))
            graphics.FillRectangle(background, labelRect);

        DrawBorder(graphics, labelRect, template, borderColor);

        foreach (var element in template.Elements)
        {
            // Elements are skipped when every placeholder is empty, and also when the expanded
            // text is blank after trimming.
            if (element.HideWhenFieldsEmpty && record.ReferencedFieldsAreEmpty(element.Text))
                continue;

            var expanded = record.Expand(element.Text).Trim();
            if (string.IsNullOrWhiteSpace(expanded))
                continue;

            // Fractions are clamped to 0..1, with width and height at least 1% of the label. X 0.1
            // and Width 0.8 on a label at x 35 with width 250 give a box at x 60 with width 200. X
            // + Width is not clamped, so the box can run past the label edge.
            var rect = new RectangleF(
                labelRect.X + labelRect.Width * Clamp01(element.X),
                labelRect.Y + labelRect.Height * Clamp01(element.Y),
                labelRect.Width * Math.Max(0.01f, Clamp01(element.Width)),
                labelRect.Height * Math.Max(0.01f, Clamp01(element.Height)));

            // A blank or unparsable element color uses the label text color.
            var elementColor = string.IsNullOrWhiteSpace(element.Color) ? textColor : ParseColor(element.Color, textColor);
            DrawText(graphics, rect, expanded, element, elementColor);
        }

        // Avery sheet media never gets the dashed guide, which is drawn exactly on the label edge.
        if (drawCutGuide && template.Media != SpecimenLabelMedia.AverySheet)
        {
            using var guidePen = new Pen(Color.FromArgb(150, Color.Gray), 0.6f) { DashStyle = DashStyle.Dash };
            graphics.DrawRectangle(guidePen, labelRect.X, labelRect.Y, labelRect.Width, labelRect.Height);
        }
    }

    private static void DrawText(Graphics graphics, RectangleF rect, string text, SpecimenLabelElement element, Color color)
    {
        var fontStyle = FontStyle.Regular;
        if (element.Bold)
            fontStyle |= FontStyle.Bold;
        if (element.Italic)
            fontStyle |= FontStyle.Italic;

        using var format = BuildStringFormat(element);
        // The minimum is capped at the maximum, and both are at least 1 pt.
        var maximumSize = Math.Max(1f, element.FontSizePt);
        var minimumSize = Math.Max(1f, Math.Min(maximumSize, element.MinimumFontSizePt));
        var fontSize = maximumSize;

        if (element.AutoFit)
        {
            // Step the size down until the string fits the element rectangle, so long names
            // shrink instead of spilling past the label edge.
            for (var candidate = maximumSize; candidate >= minimumSize; candidate -= 0.35f)
            {
                // Each probe font is disposed at the end of its iteration.
                using var probeFont = BuildFont(element.FontFamily, candidate, fontStyle);
                // A zero extent leaves that direction unbounded, so the measured size can exceed the rectangle.
                var measured = graphics.MeasureString(text, probeFont, new SizeF(element.SingleLine ? 0f : rect.Width, 0f), format);
                // Allows 0.75 units, about 1/133 inch, of overshoot. With max 8 and min 5 the
                // candidates are 8, 7.65, … 5.2.
                if (measured.Height <= rect.Height + 0.75f && measured.Width <= rect.Width + 0.75f)
                {
                    fontSize = candidate;
                    break;
                }
                // If no candidate fits, the minimum size is used even though it was not measured.
                fontSize = minimumSize;
            }
        }

        using var font = BuildFont(element.FontFamily, fontSize, fontStyle);
        using var brush = new SolidBrush(color);
        // Text that still overflows is clipped to the box and ends in an ellipsis, as set in the
        // format.
        graphics.DrawString(text, font, brush, rect, format);
    }

    private static StringFormat BuildStringFormat(SpecimenLabelElement element)
    {
        // Copies the typographic format so the shared instance is not changed. NoWrap is added
        // only for single-line elements.
        var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = ParseAlignment(element.Alignment),
            LineAlignment = ParseAlignment(element.VerticalAlignment),
            Trimming = StringTrimming.EllipsisCharacter
        };
        if (element.SingleLine)
            format.FormatFlags |= StringFormatFlags.NoWrap;
        return format;
    }

    private static StringAlignment ParseAlignment(string? value)
    {
        // Case-insensitive. Anything other than "Center", "Far", "Right" or "Bottom", including
        // null, "Left" and "Top", maps to Near.
        return value?.Trim().ToUpperInvariant() switch
        {
            "CENTER" => StringAlignment.Center,
            "FAR" or "RIGHT" or "BOTTOM" => StringAlignment.Far,
            _ => StringAlignment.Near
        };
    }

    private static Font BuildFont(string? familyName, float sizePoints, FontStyle style)
    {
        try
        {
            // A blank family name uses Segoe UI.
            return new Font(string.IsNullOrWhiteSpace(familyName) ? "Segoe UI" : familyName, sizePoints, style, GraphicsUnit.Point);
        }
        catch
        {
            // Unknown typeface names fall back rather than aborting the run.
            return new Font("Segoe UI", sizePoints, style, GraphicsUnit.Point);
        }
    }

    private static void DrawBorder(Graphics graphics, RectangleF labelRect, SpecimenLabelTemplate template, Color borderColor)
    {
        // A null style means single. Only "None" skips the border, and any value other than
        // "Double" draws one frame.
        var style = template.BorderStyle?.Trim() ?? "Single";
        if (style.Equals("None", StringComparison.OrdinalIgnoreCase))
            return;

        // The pen is at least 0.35 units wide. Frames sit 1.5 units inside the label, plus a
        // second at 5 units for "Double".
        using var pen = new Pen(borderColor, Math.Max(0.35f, template.BorderWidth));
        var inset = InsetRect(labelRect, 1.5f);
        graphics.DrawRectangle(pen, inset.X, inset.Y, inset.Width, inset.Height);

        if (style.Equals("Double", StringComparison.OrdinalIgnoreCase))
        {
            var second = InsetRect(labelRect, 5f);
            graphics.DrawRectangle(pen, second.X, second.Y, second.Width, second.Height);
        }
    }

    private static RectangleF InsetRect(RectangleF rect, float inset)
    {
        // Width and height never drop below 1, even when the inset exceeds half the label.
        return new RectangleF(rect.X + inset, rect.Y + inset, Math.Max(1f, rect.Width - inset * 2f), Math.Max(1f, rect.Height - inset * 2f));
    }

    public static Color ParseColor(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        try
        {
            // FromHtml accepts "#RRGGBB" forms and color names. An empty result falls back.
            var parsed = ColorTranslator.FromHtml(value.Trim());
            return parsed.IsEmpty ? fallback : parsed;
        }
        catch
        {
            // If FromHtml throws, the trimmed text is retried through Color.FromName.
            var named = Color.FromName(value.Trim());
            return named.IsKnownColor || named.IsNamedColor ? named : fallback;
        }
    }

    private static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
}
