/*
 * Draws a list of positive-valued slices as a pie with a side legend or, in HorizontalBar mode, as
 * up to eight labeled bars, and raises PointClicked with the slice under a mouse click. SetPoints
 * stores the data and asks for a repaint. Each paint rebuilds the wedge and rectangle hit lists,
 * and OnMouseClick only searches those lists. Clicks therefore match what was last drawn, and they
 * do nothing before the first paint or when the control is too small to draw. SelectedKey is
 * compared case-insensitively with each slice key and highlights the matching wedge, legend row or
 * bar row.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace DataQualityForms;

internal sealed class ChartControl : Control
{
    /// <summary>
    /// Slices kept by SetPoints in caller order; that order fixes the palette colors, pie angles,
    /// legend rows and which overlapping hit area takes a click.
    /// </summary>
    private readonly List<ChartSlice> _points = new();
    /// <summary>
    /// Clickable rectangles filled during paint: wedge bounding boxes and then legend rows in pie
    /// mode, or whole bar rows in bar mode; searched in insertion order after _pieWedges.
    /// </summary>
    private readonly List<(RectangleF Area, ChartSlice Slice)> _hitAreas = new();
    /// <summary>
    /// Geometry of each drawn wedge, used for exact radius and angle tests on click; it stays empty
    /// in bar mode.
    /// </summary>
    private readonly List<(RectangleF Pie, float Start, float Sweep, ChartSlice Slice)> _pieWedges = new();
    /// <summary>
    /// Ten fill colors chosen by slice index modulo the array length, so the eleventh slice reuses
    /// the first color.
    /// </summary>
    private readonly Color[] _palette =
    {
        Color.FromArgb(66, 133, 244), Color.FromArgb(52, 168, 83), Color.FromArgb(251, 188, 4),
        Color.FromArgb(234, 67, 53), Color.FromArgb(171, 71, 188), Color.FromArgb(0, 172, 193),
        Color.FromArgb(255, 112, 67), Color.FromArgb(124, 179, 66), Color.FromArgb(92, 107, 192),
        Color.FromArgb(120, 144, 156)
    };

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string EmptyText { get; set; } = "No work items";

    public ChartControl()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Cursor = Cursors.Hand;
        MinimumSize = new Size(180, 135);
    }

    /// <summary>
    /// Any value other than HorizontalBar draws a pie. Setting this or SelectedKey does not repaint
    /// by itself; the change shows on the next paint.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ChartKind Mode { get; set; }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? SelectedKey { get; set; }

    /// <summary>
    /// Raised with the clicked slice; the control does not change SelectedKey itself.
    /// </summary>
    public event Action<ChartSlice>? PointClicked;

    public void SetPoints(IEnumerable<ChartSlice> points)
    {
        _points.Clear();
        // Zero and negative values are dropped, so every stored slice gets a visible wedge or bar
        // and the totals used for angles stay positive.
        _points.AddRange(points.Where(point => point.Value > 0));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Cleared before the size check, so a control too small to draw has nothing clickable.
        _hitAreas.Clear();
        _pieWedges.Clear();
        var area = ClientRectangle;
        // Leaves a 7-pixel margin on each side; below 40 pixels in either dimension nothing is
        // drawn.
        area.Inflate(-7, -7);
        if (area.Width < 40 || area.Height < 40) return;

        if (_points.Count == 0 || _points.Sum(point => point.Value) <= 0)
        {
            using var textBrush = new SolidBrush(SystemColors.GrayText);
            using var font = new Font("Segoe UI", 9, FontStyle.Italic);
            var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(EmptyText, font, textBrush, area, format);
            // The cursor shows whether anything is clickable: the default arrow over the empty
            // message and a hand over a chart.
            Cursor = Cursors.Default;
            return;
        }

        Cursor = Cursors.Hand;

        if (Mode == ChartKind.HorizontalBar)
        {
            DrawHorizontalBars(graphics, area);
            return;
        }
        DrawPie(graphics, area);
    }

    private void DrawPie(Graphics graphics, Rectangle area)
    {
        var total = _points.Sum(point => point.Value);
        // Diameter is 38% of the width but at least 80, no taller than the area minus 12, and at
        // most 150; a 300×200 area gives min(188, max(80, 114)) = 114.
        var diameter = Math.Min(area.Height - 12, Math.Max(80, (int)(area.Width * 0.38f)));
        diameter = Math.Min(diameter, 150);
        var pieRect = new RectangleF(area.Left + 2, area.Top + (area.Height - diameter) / 2f, diameter, diameter);
        // GDI+ angles run clockwise from 3 o'clock, so -90 starts the first wedge at 12 o'clock.
        float start = -90;

        for (var index = 0; index < _points.Count; index++)
        {
            var point = _points[index];
            // Values 30 and 10 give sweeps of 270 and 90 degrees.
            var sweep = point.Value * 360f / total;
            using var brush = new SolidBrush(_palette[index % _palette.Length]);
            graphics.FillPie(brush, pieRect, start, sweep);

            var isSelected = string.Equals(SelectedKey, point.Key, StringComparison.OrdinalIgnoreCase);
            // Unselected wedges get a thin outline in the background color, which reads as a gap
            // between wedges; the selected wedge gets a 4-pixel highlight outline.
            using var pen = new Pen(isSelected ? SystemColors.Highlight : BackColor, isSelected ? 4 : 1.5f);
            graphics.DrawPie(pen, pieRect, start, sweep);
            using var pathHitTest = new GraphicsPath();
            pathHitTest.AddPie(Rectangle.Round(pieRect), start, sweep);
            // Clicks inside the circle are matched to the wedge first. The slice's bounding box
            // catches the rest, and where boxes overlap, the slice listed earlier takes the click.
            var bounds = pathHitTest.GetBounds();
            _pieWedges.Add((pieRect, start, sweep, point));
            _hitAreas.Add((bounds, point));
            start += sweep;
        }

        var legendX = pieRect.Right + 12;
        // Legend rows share the area height among the slices but stay between 18 and 24 pixels.
        var rowHeight = Math.Max(18, Math.Min(24, area.Height / (float)Math.Max(1, _points.Count)));
        float y = area.Top + 2;
        using var legendFont = new Font("Segoe UI", 8.5f);
        using var boldFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var textBrush = new SolidBrush(ForeColor);
        for (var index = 0; index < _points.Count; index++)
        {
            var point = _points[index];
            // Rows that would pass the bottom edge are neither drawn nor clickable, because the
            // loop stops here; their wedges can still be clicked.
            if (y + rowHeight > area.Bottom + 1) break;
            var rowRect = new RectangleF(legendX, y, Math.Max(20, area.Right - legendX), rowHeight);
            var selected = string.Equals(SelectedKey, point.Key, StringComparison.OrdinalIgnoreCase);
            if (selected)
            {
                using var selectedBrush = new SolidBrush(Color.FromArgb(35, SystemColors.Highlight));
                graphics.FillRectangle(selectedBrush, rowRect);
            }
            using var swatch = new SolidBrush(_palette[index % _palette.Length]);
            graphics.FillRectangle(swatch, legendX, y + 4, 10, 10);
            var label = $"{point.Label}  {point.Value:N0}";
            graphics.DrawString(label, selected ? boldFont : legendFont, textBrush, legendX + 15, y + 1);
            _hitAreas.Add((rowRect, point));
            y += rowHeight;
        }
    }

    private void DrawHorizontalBars(Graphics graphics, Rectangle area)
    {
        // At least 1, so the bar-width division below never divides by zero.
        var maximum = Math.Max(1, _points.Max(point => point.Value));
        // Only the first eight slices are drawn and clickable.
        var visibleCount = Math.Min(_points.Count, 8);
        // Rows share the area height but are at least 18 pixels high.
        var rowHeight = Math.Max(18, (float)area.Height / Math.Max(1, visibleCount));
        // Labels get up to 105 pixels or 43% of the width, whichever is smaller. Bars start 6
        // pixels after the label and leave 28 pixels on the right for the value text, with a
        // minimum length of 24.
        var labelWidth = Math.Min(105, area.Width * 0.43f);
        var barLeft = area.Left + labelWidth + 6;
        var barWidth = Math.Max(24, area.Right - barLeft - 28);
        using var textFont = new Font("Segoe UI", 8.3f);
        using var selectedFont = new Font("Segoe UI", 8.3f, FontStyle.Bold);
        using var textBrush = new SolidBrush(ForeColor);

        for (var index = 0; index < visibleCount; index++)
        {
            var point = _points[index];
            var top = area.Top + index * rowHeight;
            var rowRect = new RectangleF(area.Left, top, area.Width, rowHeight);
            var selected = string.Equals(SelectedKey, point.Key, StringComparison.OrdinalIgnoreCase);
            if (selected)
            {
                using var selectedBrush = new SolidBrush(Color.FromArgb(35, SystemColors.Highlight));
                graphics.FillRectangle(selectedBrush, rowRect);
            }
            var labelRect = new RectangleF(area.Left, top + 1, labelWidth, rowHeight - 2);
            var format = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            graphics.DrawString(point.Label, selected ? selectedFont : textFont, textBrush, labelRect, format);
            // Bar length scales with the value over the largest value and is at least 2 pixels;
            // barWidth 200, maximum 50 and value 5 give 20.
            var width = Math.Max(2, barWidth * point.Value / maximum);
            var barRect = new RectangleF(barLeft, top + 4, width, Math.Max(8, rowHeight - 8));
            using var barBrush = new SolidBrush(_palette[index % _palette.Length]);
            graphics.FillRectangle(barBrush, barRect);
            graphics.DrawString(point.Value.ToString("N0"), selected ? selectedFont : textFont, textBrush, barLeft + width + 4, top + 2);
            // The whole row, label included, is the click target.
            _hitAreas.Add((rowRect, point));
        }
    }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // In pie mode the wedges are tested first, then the slice boxes, then the legend rows.
        foreach (var wedge in _pieWedges)
        {
            if (WedgeContains(wedge.Pie, wedge.Start, wedge.Sweep, e.Location))
            {
                PointClicked?.Invoke(wedge.Slice);
                return;
            }
        }
        foreach (var (area, point) in _hitAreas)
        {
            if (area.Contains(e.Location))
            {
                PointClicked?.Invoke(point);
                return;
            }
        }
    }

    /// <summary>
    /// Tests a point against a wedge drawn in a square pie rectangle: first the distance from the
    /// center against the radius, then the angle.
    /// </summary>
    private static bool WedgeContains(RectangleF pie, float start, float sweep, PointF location)
    {
        var radius = pie.Width / 2f;
        var dx = location.X - (pie.Left + radius);
        var dy = location.Y - (pie.Top + pie.Height / 2f);
        if (dx * dx + dy * dy > radius * radius) return false;
        // With screen coordinates (y pointing down), Atan2 gives degrees from -180 to 180 that
        // increase clockwise, which matches GDI+ pie angles.
        var angle = (float)(Math.Atan2(dy, dx) * 180 / Math.PI);
        // Brings the angle, measured from the wedge start, into 0..360 even where C#'s % returns a
        // negative; angle -90 with start 180 gives (-270 + 720) % 360 = 90.
        var offset = ((angle - start) % 360 + 720) % 360;
        // The end edge is inclusive, so a point exactly on the border between two wedges goes to
        // the earlier wedge, which is tested first.
        return offset <= sweep;
    }
}
