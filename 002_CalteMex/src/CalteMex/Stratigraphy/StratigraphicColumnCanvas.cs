/*
 * Draws a measured stratigraphic section as a scrollable WinForms control: beds are stacked as
 * rectangles whose heights are 150 pixels per metre times a zoom factor, with horizons, station
 * markers, member and formation brackets, a metre scale and a legend around them. Property setters
 * and resizing only mark the layout dirty. EnsureLayout then rebuilds the bed rectangles, hit
 * regions and per-object bounds before any paint, hit test or scroll-into-view uses them. OnPaint
 * draws everything in unscrolled content coordinates shifted by the scroll offset, and the mouse
 * handlers turn client points into the same coordinates before hit testing. CreateExportBitmap
 * briefly resizes the control and reuses OnPaint to render into a bitmap.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using CalteMex.Entities;
using CalteMex.UI;

namespace CalteMex.Stratigraphy;

/// <summary>
/// Draws a fully scrollable graphical measured section using a fixed metric scale.
/// </summary>
public sealed class StratigraphicColumnCanvas : UserControl
{
    /// <summary>
    /// At zoom 1 a 1 m bed is 150 px tall. The export bitmap also uses this value as its DPI.
    /// </summary>
    private const float DefaultPixelsPerMeter = 150F;
    /// <summary>
    /// SetZoom clamps every zoom into this range, so the zoom runs from 40 % to 400 %.
    /// </summary>
    private const float MinimumZoom = 0.4F;
    private const float MaximumZoom = 4F;
    /// <summary>
    /// Content y at which the uppermost bed starts. The legend also starts here, and FitToViewport
    /// subtracts it from the usable height.
    /// </summary>
    private const float TopMargin = 58F;
    private const float BottomMargin = 46F;
    /// <summary>
    /// Content x of the vertical metre axis, left of the bed column.
    /// </summary>
    private const float ScaleX = 74F;
    private const float ColumnX = 112F;
    private const float ColumnWidth = 220F;
    /// <summary>
    /// Height used for beds with no positive thickness, scaled by zoom: 28 px at 100 %, 11.2 px at
    /// 40 %.
    /// </summary>
    private const float UnknownThicknessPixels = 28F;
    /// <summary>
    /// In thin-bed readability mode, the minimum bed height before zoom. It also sets the height of
    /// station hit areas and the row step in the legend's phylum list.
    /// </summary>
    private const float MinimumReadableBedPixels = 18F;

    /// <summary>
    /// Kept in insertion order. HitTest scans from the end, so targets added later win where they
    /// overlap.
    /// </summary>
    private readonly List<HitTarget> _hitTargets = [];
    /// <summary>
    /// Maps each bed, horizon, member and formation object to its content rectangle, so a selection
    /// can be scrolled into view.
    /// </summary>
    private readonly Dictionary<object, RectangleF> _objectBounds = new();
    private readonly ToolTip _toolTip = new();

    private StratigraphicSectionDefinition? _section;
    private object? _selectedObject;
    private float _zoom = 1F;
    private bool _showLithologyPatterns = true;
    private bool _makeThinBedsReadable;
    /// <summary>
    /// Starts true, so the first paint, hit test or export builds the layout.
    /// </summary>
    private bool _layoutDirty = true;
    private bool _showPhylumIcons;
    /// <summary>
    /// Scrollable content size computed by EnsureLayout. It is also written to AutoScrollMinSize.
    /// </summary>
    private Size _virtualSize;
    private List<BedVisual> _bedVisuals = [];
    private List<StationVisual> _stationVisuals = [];
    /// <summary>
    /// Markers for any section. EnsureLayout keeps only those whose SectionId matches the current
    /// section.
    /// </summary>
    private IReadOnlyList<StratigraphicStationMarker> _stationMarkers = [];
    private IReadOnlyList<StratigraphicSpecimenListItem> _specimens = [];
    private bool _showStationMarkers = true;
    private bool _showSedimentarySymbols = true;
    private bool _showFossilSymbols = true;
    private bool _showLegend = true;

    public StratigraphicColumnCanvas()
    {
        // Double buffering stops the layered drawing from flickering. AutoScroll makes the scroll
        // bars follow AutoScrollMinSize. Selectable and TabStop let OnMouseDown take focus, so
        // wheel input comes here.
        DoubleBuffered = true;
        ResizeRedraw = true;
        AutoScroll = true;
        BackColor = SystemColors.Window;
        TabStop = true;
        SetStyle(ControlStyles.Selectable, true);
    }

    /// <summary>
    /// Raised after an annotation or bed is selected with the mouse.
    /// </summary>
    public event EventHandler? SelectedObjectChanged;

    /// <summary>
    /// Raised after zoom changes.
    /// </summary>
    public event EventHandler? ZoomChanged;

    /// <summary>
    /// Assigning the same instance again does nothing. A new section replaces the selection and
    /// forces a relayout.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public StratigraphicSectionDefinition? Section
    {
        get => _section;
        set
        {
            if (ReferenceEquals(_section, value))
            {
                return;
            }

            _section = value;
            // The section itself becomes the selection. It gets no entry in _objectBounds, so
            // EnsureSelectedObjectVisible does not scroll for it.
            _selectedObject = value;
            InvalidateLayout();
        }
    }

    public object? SelectedObject => _selectedObject;

    /// <summary>
    /// Rounds the zoom factor to a whole percentage, for example 1.15 gives 115 and 0.4 gives 40.
    /// </summary>
    public int ZoomPercent => (int)Math.Round(_zoom * 100F);

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowLithologyPatterns
    {
        get => _showLithologyPatterns;
        set
        {
            if (_showLithologyPatterns == value)
            {
                return;
            }

            _showLithologyPatterns = value;
            // Patterns only change how beds are filled, not their geometry, so a repaint is
            // enough.
            Invalidate();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool MakeThinBedsReadable
    {
        get => _makeThinBedsReadable;
        set
        {
            if (_makeThinBedsReadable == value)
            {
                return;
            }

            _makeThinBedsReadable = value;
            // Thin-bed mode changes bed heights in GetBedHeight, so the whole layout has to be
            // rebuilt.
            InvalidateLayout();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<StratigraphicStationMarker> StationMarkers
    {
        get => _stationMarkers;
        set
        {
            // Null becomes an empty list. Without an equality check, every assignment triggers a
            // relayout, even of the same list.
            _stationMarkers = value ?? [];
            InvalidateLayout();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<StratigraphicSpecimenListItem> Specimens
    {
        get => _specimens;
        set
        {
            _specimens = value ?? [];
            InvalidateLayout();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowStationMarkers
    {
        get => _showStationMarkers;
        set
        {
            if (_showStationMarkers == value)
            {
                return;
            }

            _showStationMarkers = value;
            // Station markers create hit targets during layout, so toggling them rebuilds it
            // rather than only repainting.
            InvalidateLayout();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowSedimentarySymbols
    {
        get => _showSedimentarySymbols;
        set
        {
            if (_showSedimentarySymbols == value)
            {
                return;
            }

            _showSedimentarySymbols = value;
            // Symbols are drawn beside the beds and add no hit targets, so a repaint is enough.
            Invalidate();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowFossilSymbols
    {
        get => _showFossilSymbols;
        set
        {
            if (_showFossilSymbols == value)
            {
                return;
            }

            _showFossilSymbols = value;
            Invalidate();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowLegend
    {
        get => _showLegend;
        set
        {
            if (_showLegend == value)
            {
                return;
            }

            _showLegend = value;
            // The legend flag changes the content width computed in EnsureLayout, so scroll
            // extents must be recomputed.
            InvalidateLayout();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowPhylumIcons
    {
        get => _showPhylumIcons;
        set
        {
            if (_showPhylumIcons == value)
            {
                return;
            }

            _showPhylumIcons = value;
            InvalidateLayout();
        }
    }

    /// <summary>
    /// Renders the whole column into a new bitmap that the caller owns and must dispose. maxWidth
    /// must be at least 640 and maxHeight at least 360, because Math.Clamp throws when its minimum
    /// exceeds its maximum.
    /// </summary>
    public Bitmap CreateExportBitmap(int maxWidth = 2200, int maxHeight = 12000)
    {
        EnsureLayout();

        var previousSize = Size;
        // AutoScrollPosition reports the offset as negative numbers, while its setter takes
        // positive ones, so both parts are negated to restore the scroll later.
        var previousScroll = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y);
        var previousAutoScroll = AutoScroll;

        try
        {
            // Content of 1152 x 2000 gives a render size of 1156 x 2004. Content of 500 px width
            // is widened to 640.
            var renderWidth = Math.Clamp(_virtualSize.Width + 4, 640, maxWidth);
            var renderHeight = Math.Clamp(_virtualSize.Height + 4, 360, maxHeight);

            // Scrolling is switched off and the control is resized to the export size. The layout
            // is then forced dirty, so it is rebuilt for this size even if the resize changed
            // nothing.
            AutoScroll = false;
            Size = new Size(renderWidth, renderHeight);
            _layoutDirty = true;
            EnsureLayout();

            // The height comes from the rebuilt content size, capped by maxHeight. The 360 px
            // floor used for the control size does not apply here.
            var bitmap = new Bitmap(renderWidth, Math.Min(_virtualSize.Height + 4, maxHeight), PixelFormat.Format32bppArgb);
            bitmap.SetResolution(DefaultPixelsPerMeter, DefaultPixelsPerMeter);

            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(BackColor);
            var paintArgs = new PaintEventArgs(graphics, new Rectangle(Point.Empty, bitmap.Size));
            // Calls the control's own paint path, including base.OnPaint and any Paint handlers,
            // against the bitmap's Graphics.
            OnPaint(paintArgs);

            return bitmap;
        }
        finally
        {
            // Runs even when rendering throws. It restores size, scrolling and scroll position,
            // then marks the layout dirty so the on-screen layout is rebuilt for the original
            // size.
            Size = previousSize;
            AutoScroll = previousAutoScroll;
            if (previousAutoScroll)
            {
                AutoScrollPosition = previousScroll;
            }

            _layoutDirty = true;
            Invalidate();
        }
    }

    public void SetZoomPercent(int percent)
    {
        // For example, 150 becomes a factor of 1.5. Out-of-range values are clamped by SetZoom.
        SetZoom(percent / 100F);
    }

    public void ZoomIn()
    {
        // Each step adds 0.15, so three steps from 100 % reach 145 %. At 3.95 a step would reach
        // 4.1 and is clamped to 4.
        SetZoom(_zoom + 0.15F);
    }

    public void ZoomOut()
    {
        SetZoom(_zoom - 0.15F);
    }

    public void ResetZoom()
    {
        SetZoom(1F);
    }

    public void FitToViewport()
    {
        // Does nothing without a section or before the control has a visible height.
        if (_section is null || ClientSize.Height <= 0)
        {
            return;
        }

        // Measures the column at zoom 1 through the same GetBedHeight rules used for drawing.
        var unscaledHeight = GetTotalSectionHeight(1F);
        if (unscaledHeight <= 0F)
        {
            ResetZoom();
            return;
        }

        // With a client height of 800 the usable height is 800 - 58 - 46 - 12 = 684. A column 1368
        // px tall at zoom 1 then gets zoom 0.5. Because the 2 px floor on bed height does not
        // scale with zoom, the fit is approximate.
        var availableHeight = Math.Max(120F, ClientSize.Height - TopMargin - BottomMargin - 12F);
        SetZoom(Math.Clamp(availableHeight / unscaledHeight, MinimumZoom, MaximumZoom));
        // Scrolls back to the top after fitting, so the whole column starts in view.
        AutoScrollPosition = Point.Empty;
    }

    public void RefreshSectionLayout()
    {
        InvalidateLayout();
    }

    /// <summary>
    /// Unlike a click, this does not raise SelectedObjectChanged.
    /// </summary>
    public void SelectObject(object? value, bool ensureVisible = false)
    {
        _selectedObject = value;
        Invalidate();

        if (ensureVisible)
        {
            EnsureSelectedObjectVisible();
        }
    }

    /// <summary>
    /// Centres the selected object vertically and resets horizontal scroll. Objects without
    /// recorded bounds, such as the section itself, are ignored.
    /// </summary>
    public void EnsureSelectedObjectVisible()
    {
        EnsureLayout();

        if (_selectedObject is null || !_objectBounds.TryGetValue(_selectedObject, out var bounds))
        {
            return;
        }

        // A bed with top 1000 and height 60, in a 400 px tall client, gives a scroll of 1000 + 30
        // - 200 = 830. Negative results are clamped to 0.
        var verticalTarget = Math.Max(0, (int)Math.Round(bounds.Top + (bounds.Height / 2F) - (ClientSize.Height / 2F)));
        AutoScrollPosition = new Point(0, verticalTarget);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The content width and minimum height depend on ClientSize, so every resize rebuilds the
        // layout.
        InvalidateLayout();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // With Ctrl held, each wheel event zooms by exactly one step, whatever the size of Delta.
        // The base handler is skipped, so the view does not scroll.
        if ((ModifierKeys & Keys.Control) == Keys.Control)
        {
            if (e.Delta > 0)
            {
                ZoomIn();
            }
            else
            {
                ZoomOut();
            }

            return;
        }

        base.OnMouseWheel(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The layout must be current so the hit targets match what is on screen.
        EnsureLayout();

        var point = GetScrolledPoint(e.Location);
        var target = HitTest(point);
        // Shows the hand cursor over any bed, horizon or station hit area.
        Cursor = target is null ? Cursors.Default : Cursors.Hand;
        var toolTipText = target?.ToolTip ?? string.Empty;
        // The tooltip is only set again when the text changes, so the shown tip is not reset on
        // every mouse move.
        if (!string.Equals(_toolTip.GetToolTip(this), toolTipText, StringComparison.Ordinal))
        {
            _toolTip.SetToolTip(this, ToolTipTextFormatter.Wrap(toolTipText, 72));
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes focus so later wheel input reaches this control.
        Focus();
        EnsureLayout();

        var target = HitTest(GetScrolledPoint(e.Location));
        // A click on empty space keeps the current selection.
        if (target is null)
        {
            return;
        }

        // For a station marker, the model is the marker's anchor bed or horizon, so that object is
        // selected.
        _selectedObject = target.Model;
        Invalidate();
        SelectedObjectChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        EnsureLayout();
        var graphics = e.Graphics;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Layout rectangles are in content coordinates. Shifting by the negative
        // AutoScrollPosition maps them to the scrolled client area, and the placeholder messages
        // scroll with them.
        graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);

        if (_section is null)
        {
            DrawMessage(graphics, "Select or create a measured section to display its graphical column.");
            return;
        }

        if (_bedVisuals.Count == 0)
        {
            DrawHeader(graphics);
            DrawMessage(graphics, "This measured section does not contain any beds yet.");
            return;
        }

        // Drawing order sets the stacking. Station dots and unit brackets are painted after the
        // beds, so they lie on top of the bed fills.
        DrawHeader(graphics);
        DrawScaleBar(graphics);
        DrawBeds(graphics);
        DrawStationMarkers(graphics);
        DrawUnitTabs(graphics);
        DrawLegend(graphics);
        DrawFootnote(graphics);
    }

    private void SetZoom(float value)
    {
        value = Math.Clamp(value, MinimumZoom, MaximumZoom);
        // A change below 0.001 counts as none, so ZoomIn at the 400 % limit raises no ZoomChanged
        // event and causes no relayout.
        if (Math.Abs(_zoom - value) < 0.001F)
        {
            return;
        }

        _zoom = value;
        InvalidateLayout();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Defers the rebuild. Only the dirty flag is set, and the rebuild happens on the next
    /// EnsureLayout, usually from the paint it requests.
    /// </summary>
    private void InvalidateLayout()
    {
        _layoutDirty = true;
        Invalidate();
    }

    private void EnsureLayout()
    {
        if (!_layoutDirty)
        {
            return;
        }

        // The flag is cleared before rebuilding, and every cached collection is emptied so nothing
        // stale from an earlier section survives.
        _layoutDirty = false;
        _hitTargets.Clear();
        _objectBounds.Clear();
        _bedVisuals = [];
        _stationVisuals = [];

        // The content is at least 790 px wide, even in a narrow control.
        var viewportWidth = Math.Max(ClientSize.Width - 2, 790);
        if (_section is null)
        {
            _virtualSize = new Size(viewportWidth, Math.Max(ClientSize.Height, 300));
            AutoScrollMinSize = _virtualSize;
            return;
        }

        var positions = StratigraphicSectionService.GetBedPositions(_section);
        var y = TopMargin;

        // Walks the positions from last to first, stacking each bed below the previous one from
        // TopMargin down. The first position therefore ends up lowest, next to the "Base of
        // section" footnote.
        for (var index = positions.Count - 1; index >= 0; index--)
        {
            var position = positions[index];
            var height = GetBedHeight(position.Bed, _zoom);
            var rect = new RectangleF(ColumnX, y, ColumnWidth, height);
            var visual = new BedVisual(position, rect);
            _bedVisuals.Add(visual);
            _objectBounds[position.Bed] = rect;
            _hitTargets.Add(new HitTarget(position.Bed, rect, BuildBedTooltip(position)));

            // Only horizons positioned inside the bed's thickness get a hit strip. Each strip is
            // 12 px tall and reaches 5 px past both sides of the bed. It is added after its bed,
            // so it wins over that bed in HitTest.
            foreach (var horizon in position.Bed.Horizons ?? [])
            {
                if (TryGetHorizonScreenY(visual, horizon, out var horizonY))
                {
                    var hitRect = new RectangleF(rect.Left - 5F, horizonY - 6F, rect.Width + 10F, 12F);
                    _objectBounds[horizon] = hitRect;
                    _hitTargets.Add(new HitTarget(horizon, hitRect, BuildHorizonTooltip(position.Bed, horizon)));
                }
            }

            y += height;
        }

        // Each member and formation is bounded by the union of its beds' rectangles. Beds of the
        // same unit that are not adjacent are therefore covered by one span.
        foreach (var memberGroup in _bedVisuals.GroupBy(x => x.Placement.Member))
        {
            _objectBounds[memberGroup.Key] = Union(memberGroup.Select(x => x.Rect));
        }

        foreach (var formationGroup in _bedVisuals.GroupBy(x => x.Placement.Formation))
        {
            _objectBounds[formationGroup.Key] = Union(formationGroup.Select(x => x.Rect));
        }

        if (_showStationMarkers && _section is not null)
        {
            var markerIndex = 0;
            // Markers whose bed id has no drawn bed are skipped. Bed ids are compared
            // case-insensitively.
            foreach (var marker in _stationMarkers.Where(IsForCurrentSection))
            {
                var visual = _bedVisuals.FirstOrDefault(x => string.Equals(x.Placement.Bed.Id, marker.BedId, StringComparison.OrdinalIgnoreCase));
                if (visual is null)
                {
                    continue;
                }

                var anchorTarget = (object)visual.Placement.Bed;
                // A marker sits at the middle of its bed unless a horizon or a position above the
                // bed base gives it a more exact place.
                var anchorY = visual.Rect.Top + (visual.Rect.Height / 2F);
                if (!string.IsNullOrWhiteSpace(marker.HorizonId))
                {
                    // When a horizon id is given but does not match any horizon, the marker stays
                    // at the middle of the bed. Its PositionAboveBedBaseM is then not used.
                    var horizon = visual.Placement.Bed.Horizons?.FirstOrDefault(x => string.Equals(x.Id, marker.HorizonId, StringComparison.OrdinalIgnoreCase));
                    if (horizon is not null)
                    {
                        anchorTarget = horizon;
                        if (TryGetHorizonScreenY(visual, horizon, out var horizonY))
                        {
                            anchorY = horizonY;
                        }
                    }
                }
                else if (visual.Placement.Bed.ThicknessM is > 0 && marker.PositionAboveBedBaseM is >= 0 && marker.PositionAboveBedBaseM <= visual.Placement.Bed.ThicknessM)
                {
                    // A 2 m bed drawn 300 px tall with its bottom at 658, and a marker 0.5 m above
                    // its base, gives fraction 0.25 and y = 658 - 75 = 583.
                    var fraction = (float)(marker.PositionAboveBedBaseM.Value / visual.Placement.Bed.ThicknessM.Value);
                    anchorY = visual.Rect.Bottom - (visual.Rect.Height * fraction);
                }

                // Staggers markers into four columns 43 px apart: offsets 9, 52, 95 and 138, then
                // back to 9 for the fifth. Skipped markers do not advance markerIndex.
                var x = visual.Rect.Left + 9F + ((markerIndex++ % 4) * 43F);
                var hitRect = new RectangleF(x - 5F, anchorY - 9F, 42F, MinimumReadableBedPixels);
                _stationVisuals.Add(new StationVisual(marker, anchorTarget, x, anchorY, hitRect));
                // Added after all beds and horizons, so a station's hit area takes precedence over
                // them.
                _hitTargets.Add(new HitTarget(
                    anchorTarget,
                    hitRect,
                    $"Field station {marker.StationDisplayName}\nSession: {marker.SessionName}\nClick to select its bed/horizon."));
            }
        }

        // The content is at least 1152 px wide with the legend and 922 px without it. These
        // figures leave room for the annotation, bracket and legend columns to the right.
        var legendWidth = 332F + (_showLegend ? 820F : 590F);
        _virtualSize = new Size(
            Math.Max(viewportWidth, (int)Math.Ceiling(legendWidth)),
            Math.Max(ClientSize.Height, (int)Math.Ceiling(y + BottomMargin)));
        AutoScrollMinSize = _virtualSize;
    }

    /// <summary>
    /// Sums bed heights at the given zoom without margins. It fetches the positions again instead
    /// of reading the cached layout, so it works even when the layout is dirty.
    /// </summary>
    private float GetTotalSectionHeight(float zoom)
    {
        if (_section is null)
        {
            return 0F;
        }

        return StratigraphicSectionService.GetBedPositions(_section).Sum(position => GetBedHeight(position.Bed, zoom));
    }

    /// <summary>
    /// At zoom 1, a 0.01 m bed computes to 1.5 px. It is drawn at 2 px normally and at 18 px in
    /// readability mode. Beds without a positive thickness use UnknownThicknessPixels.
    /// </summary>
    private float GetBedHeight(StratigraphicBedDefinition bed, float zoom)
    {
        float height;
        if (bed.ThicknessM is > 0)
        {
            height = (float)bed.ThicknessM.Value * DefaultPixelsPerMeter * zoom;
            if (_makeThinBedsReadable)
            {
                // This floor scales with zoom, so heights in readability mode stay proportional to
                // the zoom factor.
                height = Math.Max(height, MinimumReadableBedPixels * zoom);
            }
            else
            {
                height = Math.Max(height, 2F);
            }
        }
        else
        {
            height = UnknownThicknessPixels * zoom;
        }

        // No bed is ever drawn less than 2 px tall, so every bed stays visible and clickable.
        return Math.Max(2F, height);
    }

    private void DrawHeader(Graphics graphics)
    {
        using var titleFont = new Font(Font.FontFamily, Math.Max(10F, Font.Size + 2F), FontStyle.Bold);
        using var metadataFont = new Font(Font.FontFamily, Math.Max(7F, Font.Size - 1F), FontStyle.Regular);
        using var brush = new SolidBrush(ForeColor);

        // A blank section name falls back to a generic title.
        var title = string.IsNullOrWhiteSpace(_section?.Name) ? "Measured Section" : _section.Name!.Trim();
        graphics.DrawString(title, titleFont, brush, new PointF(12F, 10F));

        var thickness = StratigraphicSectionService.GetTotalThickness(_section);
        // Summarises total thickness and bed count, plus base elevation and thin-bed mode when
        // they apply.
        var metadata = $"{thickness:0.###} m measured • {StratigraphicSectionService.GetBedCount(_section)} beds";
        if (_section?.BaseElevationM is { } elevation)
        {
            metadata += $" • base elevation {elevation:0.###} m";
        }

        if (_makeThinBedsReadable)
        {
            metadata += " • thin-bed readability mode";
        }

        graphics.DrawString(metadata, metadataFont, brush, new PointF(13F, 34F));
    }

    private void DrawScaleBar(Graphics graphics)
    {
        var thickness = StratigraphicSectionService.GetTotalThickness(_section);
        // Without a positive total thickness, no axis is drawn.
        if (thickness <= 0 || _bedVisuals.Count == 0)
        {
            return;
        }

        using var axisPen = new Pen(SystemColors.ControlDarkDark, 1F);
        using var tickPen = new Pen(SystemColors.ControlDark, 1F);
        using var textBrush = new SolidBrush(ForeColor);
        using var tickFont = new Font(Font.FontFamily, Math.Max(7F, Font.Size - 1F));

        // The axis runs from the top of the uppermost bed rectangle to the bottom of the lowest.
        var topY = _bedVisuals.Min(x => x.Rect.Top);
        var bottomY = _bedVisuals.Max(x => x.Rect.Bottom);
        graphics.DrawLine(axisPen, ScaleX, topY, ScaleX, bottomY);

        var tickInterval = StratigraphicSectionService.GetRecommendedScaleInterval(thickness);
        // The loop allows one twentieth of an interval past the total. For 9.98 m with a 1 m
        // interval, the tick at 10 is still drawn, and MetersToScreenY clamps it to the top of the
        // column.
        for (decimal value = 0M; value <= thickness + (tickInterval / 20M); value += tickInterval)
        {
            var y = MetersToScreenY(value);
            graphics.DrawLine(tickPen, ScaleX - 6F, y, ScaleX + 6F, y);
            // Sections thinner than 1 m get two decimals, so sub-metre ticks stay distinct.
            var label = value.ToString(thickness < 1M ? "0.00" : "0.0");
            var size = graphics.MeasureString(label, tickFont);
            graphics.DrawString(label, tickFont, textBrush, ScaleX - size.Width - 9F, y - (size.Height / 2F));
        }

        using var format = new StringFormat { Alignment = StringAlignment.Center };
        // Save and Restore keep the scroll translation that OnPaint applied. The -90 degree
        // rotation makes the caption read bottom to top, centred along the axis.
        var stateSave = graphics.Save();
        graphics.TranslateTransform(21F, (topY + bottomY) / 2F);
        graphics.RotateTransform(-90F);
        graphics.DrawString("metres above section base", tickFont, textBrush, 0F, 0F, format);
        graphics.Restore(stateSave);
    }

    /// <summary>
    /// Maps a height above the section base to screen y. It finds the bed whose BaseM to TopM range
    /// contains the value and interpolates inside that bed's drawn rectangle, so exaggerated thin
    /// beds are handled. A bed spanning 2 to 4 m, with its bottom at 500 and height 300, puts 3 m
    /// at 350.
    /// </summary>
    private float MetersToScreenY(decimal meters)
    {
        if (_bedVisuals.Count == 0)
        {
            return TopMargin;
        }

        var thickness = StratigraphicSectionService.GetTotalThickness(_section);
        // Values are clamped to the section, so ticks past the total land on the top of the
        // column.
        meters = Math.Clamp(meters, 0M, thickness);

        foreach (var visual in _bedVisuals)
        {
            var position = visual.Placement;
            // Beds without a positive thickness are skipped, because they cover no measured
            // interval. Stacked beds share their edges, so a boundary value gives the same y
            // whichever bed matches first.
            if (position.Bed.ThicknessM is > 0 && meters >= position.BaseM && meters <= position.TopM)
            {
                var localThickness = position.TopM - position.BaseM;
                if (localThickness <= 0)
                {
                    return visual.Rect.Bottom;
                }

                var fraction = (float)((meters - position.BaseM) / localThickness);
                return visual.Rect.Bottom - (visual.Rect.Height * fraction);
            }
        }

        // Fallback when no bed matched: 0 m maps to the bottom of the column and any other value
        // to its top.
        return meters <= 0M ? _bedVisuals.Max(x => x.Rect.Bottom) : _bedVisuals.Min(x => x.Rect.Top);
    }

    private void DrawBeds(Graphics graphics)
    {
        using var bedPen = new Pen(SystemColors.ControlDarkDark, 1.15F);
        using var selectedPen = new Pen(SystemColors.Highlight, 3F);
        using var horizonPen = new Pen(SystemColors.ControlDarkDark, 1F) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        using var selectedHorizonPen = new Pen(SystemColors.Highlight, 2.5F) { DashStyle = System.Drawing.Drawing2D.DashStyle.Solid };
        using var textBrush = new SolidBrush(ForeColor);
        using var titleFont = new Font(Font.FontFamily, Math.Max(7F, Font.Size - 0.3F), FontStyle.Bold);
        using var detailFont = new Font(Font.FontFamily, Math.Max(7F, Font.Size - 1F), FontStyle.Regular);
        using var compactFont = new Font(Font.FontFamily, Math.Max(6.5F, Font.Size - 1.5F), FontStyle.Regular);

        foreach (var visual in _bedVisuals)
        {
            var bed = visual.Placement.Bed;
            var rect = visual.Rect;
            // Each bed gets its own brush from its lithology and motif. The brush is disposed
            // right after filling.
            using (var fill = CreateLithologyBrush(bed))
            {
                graphics.FillRectangle(fill, rect);
            }

            graphics.DrawRectangle(bedPen, rect.X, rect.Y, rect.Width, rect.Height);
            if (_selectedObject == bed)
            {
                // The selection outline is drawn 1.5 px outside the bed edge, so it does not cover
                // the bed's own border.
                graphics.DrawRectangle(selectedPen, rect.X - 1.5F, rect.Y - 1.5F, rect.Width + 3F, rect.Height + 3F);
            }

            DrawBedText(graphics, visual, titleFont, detailFont, compactFont, textBrush);
            DrawBedGraphicAnnotations(graphics, visual, compactFont, textBrush);

            // Only horizons positioned inside the bed get a line, pennant and name. The others are
            // counted as unpositioned by DrawBedText.
            foreach (var horizon in bed.Horizons ?? [])
            {
                if (!TryGetHorizonScreenY(visual, horizon, out var horizonY))
                {
                    continue;
                }

                var isSelected = _selectedObject == horizon;
                var pen = isSelected ? selectedHorizonPen : horizonPen;
                graphics.DrawLine(pen, rect.Left, horizonY, rect.Right, horizonY);

                // A small triangle just right of the column, pointing left at the horizon line.
                var pennant = new[]
                {
                    new PointF(rect.Right + 2F, horizonY),
                    new PointF(rect.Right + 10F, horizonY - 5F),
                    new PointF(rect.Right + 10F, horizonY + 5F)
                };
                using var pennantBrush = new SolidBrush(isSelected ? SystemColors.Highlight : SystemColors.ControlDarkDark);
                graphics.FillPolygon(pennantBrush, pennant);
                graphics.DrawString(horizon.Name ?? "Horizon", compactFont, textBrush, rect.Right + 14F, horizonY - (compactFont.Height / 2F));
            }
        }
    }

    private void DrawBedText(Graphics graphics, BedVisual visual, Font titleFont, Font detailFont, Font compactFont, Brush textBrush)
    {
        var bed = visual.Placement.Bed;
        var rect = visual.Rect;
        var label = string.IsNullOrWhiteSpace(bed.Name) ? "Bed" : bed.Name!.Trim();
        var lithology = string.IsNullOrWhiteSpace(bed.Lithology) ? "Lithology not recorded" : bed.Lithology!.Trim();
        var thicknessText = bed.ThicknessM is > 0 ? $"{bed.ThicknessM:0.###} m" : "thickness not recorded";

        // Text inside the bed needs at least 34 px of height. Both name and lithology need at
        // least 53 px, in the smaller detail font. The clip height never exceeds 34 px.
        if (rect.Height >= 34F)
        {
            var text = rect.Height >= 53F ? $"{label}\n{lithology}" : label;
            var clipRect = new RectangleF(rect.Left + 6F, rect.Top + 4F, rect.Width - 12F, Math.Min(rect.Height - 6F, 34F));
            DrawHaloText(graphics, text, rect.Height >= 53F ? detailFont : titleFont, clipRect, 5F, 3F, rect.Height >= 53F ? 2 : 1);
        }

        // The annotation block starts 84 px right of the column. A grey leader line joins it to
        // the middle of the bed.
        var annotationX = rect.Right + 84F;
        var annotationMiddleY = rect.Top + (rect.Height / 2F);
        graphics.DrawLine(Pens.Gray, rect.Right + 10F, annotationMiddleY, annotationX - 7F, annotationMiddleY);
        graphics.DrawString($"{label} — {thicknessText}", titleFont, textBrush, annotationX, annotationMiddleY - titleFont.Height - 1F);
        graphics.DrawString(lithology, compactFont, textBrush, annotationX, annotationMiddleY + 1F);

        var detailY = annotationMiddleY + compactFont.Height + 2F;
        // Only an explicitly chosen motif is named, and only when the bed is at least 18 px tall.
        if (bed.GraphicMotif != StratigraphicGraphicMotif.Auto && rect.Height >= 18F)
        {
            graphics.DrawString($"Motif: {FormatMotif(bed.GraphicMotif)}", compactFont, textBrush, annotationX, detailY);
            detailY += compactFont.Height + 1F;
        }

        // Counts horizons that cannot be placed inside this bed, so they are not lost from view
        // even though no line is drawn for them.
        var horizonCount = (bed.Horizons ?? []).Count(horizon => !HasPositionWithinBed(bed, horizon));
        if (horizonCount > 0 && rect.Height >= 18F)
        {
            graphics.DrawString($"+ {horizonCount} unpositioned horizon{(horizonCount == 1 ? string.Empty : "s")}", compactFont, textBrush, annotationX, detailY);
        }
    }

    /// <summary>
    /// Stacks symbol lines in the gap just right of the column (x = 112 + 220 + 14 = 346). It stops
    /// once the next line would start lower than one text height above the bed's bottom, so symbols
    /// stay inside the bed's vertical band.
    /// </summary>
    private void DrawBedGraphicAnnotations(Graphics graphics, BedVisual visual, Font compactFont, Brush textBrush)
    {
        var bed = visual.Placement.Bed;
        var x = visual.Rect.Right + 14F;
        var y = visual.Rect.Top + 3F;
        var maximumY = visual.Rect.Bottom - compactFont.Height;

        if (_showSedimentarySymbols)
        {
            // Shows at most three non-blank structures per bed, fewer if the bed is too short.
            foreach (var structure in (bed.SedimentaryStructures ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Take(3))
            {
                if (y > maximumY)
                {
                    break;
                }

                var symbol = SedimentaryStructureSymbol(structure);
                graphics.DrawString(symbol, compactFont, textBrush, x, y);
                y += compactFont.Height + 1F;
            }
        }

        if (_showFossilSymbols && !string.IsNullOrWhiteSpace(bed.FossilContent) && y <= maximumY)
        {
            graphics.DrawString("◆ fossil", compactFont, textBrush, x, y);
            y += compactFont.Height + 1F;
        }

        if (_showPhylumIcons && y <= maximumY)
        {
            var badges = GetPhylumBadges(bed);
            if (badges.Count > 0)
            {
                var iconX = x;
                var iconY = y;
                var iconHeight = Math.Max(13F, compactFont.Height + 1F);
                foreach (var badge in badges.Take(5))
                {
                    if (iconY > maximumY)
                    {
                        break;
                    }

                    var width = DrawPhylumBadge(graphics, badge, compactFont, iconX, iconY, iconHeight);
                    iconX += width + 4F;
                    // Badges wrap back to x = 346 once the next start exceeds 402. With badges
                    // about 30 px wide, the first ends at 380 and the second passes 402, so rows
                    // hold about two badges.
                    if (iconX > 402F)
                    {
                        iconX = x;
                        iconY += iconHeight + 3F;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keywords are tested in order, and the first match wins, so "cross-laminated ripples" becomes
    /// the ripple symbol. Anything unmatched is cut to 13 characters, for example "hummocky
    /// stratification" becomes "• hummocky stra…".
    /// </summary>
    private static string SedimentaryStructureSymbol(string value)
    {
        var normalised = value.Trim().ToLowerInvariant();
        if (normalised.Contains("ripple")) return "≈ ripple";
        if (normalised.Contains("cross")) return "↗ cross-bed";
        if (normalised.Contains("bioturb") || normalised.Contains("burrow")) return "∿ bioturb.";
        if (normalised.Contains("graded")) return "▽ graded";
        if (normalised.Contains("mud crack") || normalised.Contains("desicc")) return "⌁ cracks";
        if (normalised.Contains("lamin")) return "≡ laminae";
        return "• " + (value.Length <= 13 ? value : value.Substring(0, 13) + "…");
    }

    private void DrawStationMarkers(Graphics graphics)
    {
        if (!_showStationMarkers || _stationVisuals.Count == 0)
        {
            return;
        }

        using var markerBrush = new SolidBrush(SystemColors.Highlight);
        using var textBrush = new SolidBrush(SystemColors.WindowText);
        using var markerPen = new Pen(SystemColors.WindowText, 1F);
        using var font = new Font(Font.FontFamily, Math.Max(6.5F, Font.Size - 1.5F), FontStyle.Bold);

        foreach (var visual in _stationVisuals)
        {
            // An 8 px dot centred on the anchor point, with the label starting just right of it.
            var rect = new RectangleF(visual.X - 4F, visual.Y - 4F, 8F, 8F);
            graphics.FillEllipse(markerBrush, rect);
            graphics.DrawEllipse(markerPen, rect);
            graphics.DrawString(visual.Marker.DisplayLabel, font, textBrush, visual.X + 5F, visual.Y - font.Height / 2F);
        }
    }

    private void DrawUnitTabs(Graphics graphics)
    {
        if (_bedVisuals.Count == 0)
        {
            return;
        }

        using var memberPen = new Pen(SystemColors.ControlDark, 1F);
        using var formationPen = new Pen(SystemColors.ControlDarkDark, 1.5F);
        using var selectedPen = new Pen(SystemColors.Highlight, 2.5F);
        using var textBrush = new SolidBrush(ForeColor);
        using var memberFont = new Font(Font.FontFamily, Math.Max(7F, Font.Size - 1F), FontStyle.Italic);
        using var formationFont = new Font(Font.FontFamily, Math.Max(7F, Font.Size - 0.5F), FontStyle.Bold);

        // Members get a thin bracket at x = 632, with the label at 648. Formations get a heavier
        // one at 712, with the label at 728. Either turns to the highlight pen when its unit is
        // selected.
        foreach (var group in _bedVisuals.GroupBy(x => x.Placement.Member))
        {
            var bounds = Union(group.Select(x => x.Rect));
            DrawUnitBracket(graphics, 632F, bounds, _selectedObject == group.Key ? selectedPen : memberPen);
            var label = string.IsNullOrWhiteSpace(group.Key.Name) ? "Member" : group.Key.Name!.Trim();
            DrawRotatedLabel(graphics, label, memberFont, textBrush, 648F, bounds);
        }

        foreach (var group in _bedVisuals.GroupBy(x => x.Placement.Formation))
        {
            var bounds = Union(group.Select(x => x.Rect));
            DrawUnitBracket(graphics, 712F, bounds, _selectedObject == group.Key ? selectedPen : formationPen);
            var label = string.IsNullOrWhiteSpace(group.Key.Name) ? "Formation" : group.Key.Name!.Trim();
            DrawRotatedLabel(graphics, label, formationFont, textBrush, 728F, bounds);
        }
    }

    /// <summary>
    /// A vertical line with 8 px ticks pointing left at the unit's top and bottom.
    /// </summary>
    private static void DrawUnitBracket(Graphics graphics, float x, RectangleF bounds, Pen pen)
    {
        var top = bounds.Top;
        var bottom = bounds.Bottom;
        graphics.DrawLine(pen, x, top, x, bottom);
        graphics.DrawLine(pen, x - 8F, top, x, top);
        graphics.DrawLine(pen, x - 8F, bottom, x, bottom);
    }

    private static void DrawRotatedLabel(Graphics graphics, string text, Font font, Brush brush, float x, RectangleF bounds)
    {
        // The label is drawn horizontally in a 150 px wide box that spans the unit's height, at
        // least 18 px. It is centred vertically and cut with an ellipsis when too long.
        var clipArea = new RectangleF(x, bounds.Top, 150F, Math.Max(18F, bounds.Height));
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter
        };

        graphics.DrawString(text, font, brush, clipArea, format);
    }

    private void DrawLegend(Graphics graphics)
    {
        if (!_showLegend || _section is null)
        {
            return;
        }

        // The legend column starts at x = 907, level with the top of the beds.
        var legendX = 907F;
        var legendY = TopMargin;
        using var legendFont = new Font(Font.FontFamily, Math.Max(7.5F, Font.Size - 0.5F), FontStyle.Bold);
        using var entryFont = new Font(Font.FontFamily, Math.Max(6.5F, Font.Size - 1.5F), FontStyle.Regular);
        using var textBrush = new SolidBrush(ForeColor);
        using var borderPen = new Pen(SystemColors.ControlDarkDark);

        graphics.DrawString("LEGEND", legendFont, textBrush, legendX, legendY);
        legendY += legendFont.Height + 5F;

        // Takes up to nine lithologies, distinct ignoring case, in bed-position order. Blank ones
        // are grouped as "Unrecorded".
        var lithologies = StratigraphicSectionService.GetBedPositions(_section)
            .Select(x => string.IsNullOrWhiteSpace(x.Bed.Lithology) ? "Unrecorded" : x.Bed.Lithology!.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Take(9)
            .ToList();

        foreach (var lithology in lithologies)
        {
            var swatchRect = new RectangleF(legendX, legendY + 1F, 24F, 12F);
            // Swatches always use the Auto motif, so they show the pattern inferred from the
            // lithology name, not any motif set on a bed. "Unrecorded" gets the fallback pattern.
            using (var fill = lithology == "Unrecorded" ? CreateLithologyBrush(null, StratigraphicGraphicMotif.Auto) : CreateLithologyBrush(lithology, StratigraphicGraphicMotif.Auto))
            {
                graphics.FillRectangle(fill, swatchRect);
                graphics.DrawRectangle(borderPen, swatchRect.X, swatchRect.Y, swatchRect.Width, swatchRect.Height);
            }

            graphics.DrawString(lithology, entryFont, textBrush, legendX + 31F, legendY);
            legendY += Math.Max(16F, entryFont.Height + 3F);
        }

        if (_showSedimentarySymbols)
        {
            legendY += 5F;
            graphics.DrawString("Symbols", legendFont, textBrush, legendX, legendY);
            legendY += legendFont.Height + 2F;
            // A fixed list of five entries, independent of which structures the beds record.
            foreach (var symbol in new[]
            {
                "≈ ripple marks", "↗ cross-bedding", "∿ bioturbation", "▽ graded bedding", "≡ lamination"
            })
            {
                graphics.DrawString(symbol, entryFont, textBrush, legendX, legendY);
                legendY += entryFont.Height + 2F;
            }
        }

        if (_showFossilSymbols)
        {
            legendY += 2F;
            graphics.DrawString("◆ fossil content recorded", entryFont, textBrush, legendX, legendY);
            legendY += entryFont.Height + 2F;
        }

        if (_showPhylumIcons)
        {
            var badges = GetSectionPhylumBadges();
            if (badges.Count > 0)
            {
                legendY += 5F;
                graphics.DrawString("Phylum icons", legendFont, textBrush, legendX, legendY);
                legendY += legendFont.Height + 2F;
                // Lists at most ten phyla found anywhere in the section. Each badge is followed by
                // its full label.
                foreach (var badge in badges.Take(10))
                {
                    var width = DrawPhylumBadge(graphics, badge, entryFont, legendX, legendY, Math.Max(14F, entryFont.Height + 2F));
                    graphics.DrawString(badge.Label, entryFont, textBrush, legendX + width + 6F, legendY);
                    legendY += Math.Max(entryFont.Height + 4F, MinimumReadableBedPixels);
                }
            }
        }
    }

    private void DrawFootnote(Graphics graphics)
    {
        if (_bedVisuals.Count == 0)
        {
            return;
        }

        using var footnoteBrush = new SolidBrush(SystemColors.GrayText);
        using var footnoteFont = new Font(Font.FontFamily, Math.Max(6.5F, Font.Size - 1.5F));
        // Placed 13 px below the lowest bed, aligned with the left edge of the column.
        var y = _bedVisuals.Max(x => x.Rect.Bottom) + 13F;
        var note = "Base of section";
        if (_makeThinBedsReadable)
        {
            note += " • Display is not strictly proportional where thin beds are enlarged.";
        }

        graphics.DrawString(note, footnoteFont, footnoteBrush, ColumnX, y);
    }

    private void DrawMessage(Graphics graphics, string message)
    {
        using var brush = new SolidBrush(SystemColors.GrayText);
        using var font = new Font(Font.FontFamily, Math.Max(9F, Font.Size));
        // A centred text box near the top of the content, at least 260 px wide.
        var rect = new RectangleF(20F, 103F, Math.Max(260F, ClientSize.Width - 40F), 80F);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString(message, font, brush, rect, format);
    }

    private Brush CreateLithologyBrush(StratigraphicBedDefinition bed)
    {
        return CreateLithologyBrush(bed.Lithology, bed.GraphicMotif);
    }

    /// <summary>
    /// The caller owns the returned brush and must dispose it. With patterns off or motif None, the
    /// fill is plain white. Otherwise it is a grey hatch on white.
    /// </summary>
    private Brush CreateLithologyBrush(string? lithology, StratigraphicGraphicMotif motif)
    {
        if (!_showLithologyPatterns || motif == StratigraphicGraphicMotif.None)
        {
            return new SolidBrush(Color.White);
        }

        var hatchStyle = motif == StratigraphicGraphicMotif.Auto
            ? InferHatchStyle(lithology)
            : ToHatchStyle(motif);

        return new HatchBrush(hatchStyle, Color.FromArgb(155, 155, 155), Color.White);
    }

    /// <summary>
    /// Substring tests run in order, so earlier rules win. "sandy limestone" contains "sand" and
    /// gets DottedDiamond rather than the limestone grid. "silty mudstone" gets the silt pattern.
    /// Unmatched or empty text gets the sparse Percent05 pattern.
    /// </summary>
    private static System.Drawing.Drawing2D.HatchStyle InferHatchStyle(string? lithology)
    {
        var value = (lithology ?? string.Empty).Trim().ToLowerInvariant();
        return value switch
        {
            _ when value.Contains("conglomerate") || value.Contains("breccia") => System.Drawing.Drawing2D.HatchStyle.LargeConfetti,
            _ when value.Contains("sandstone") || value.Contains("sand") => System.Drawing.Drawing2D.HatchStyle.DottedDiamond,
            _ when value.Contains("siltstone") || value.Contains("silt") => System.Drawing.Drawing2D.HatchStyle.Percent20,
            _ when value.Contains("shale") => System.Drawing.Drawing2D.HatchStyle.NarrowHorizontal,
            _ when value.Contains("mudstone") || value.Contains("mud") => System.Drawing.Drawing2D.HatchStyle.Horizontal,
            _ when value.Contains("dolostone") || value.Contains("dolomite") => System.Drawing.Drawing2D.HatchStyle.DiagonalCross,
            _ when value.Contains("limestone") || value.Contains("lime") => System.Drawing.Drawing2D.HatchStyle.LargeGrid,
            _ when value.Contains("marl") => System.Drawing.Drawing2D.HatchStyle.LightDownwardDiagonal,
            _ when value.Contains("chert") => System.Drawing.Drawing2D.HatchStyle.ZigZag,
            _ when value.Contains("coal") => System.Drawing.Drawing2D.HatchStyle.Percent75,
            _ when value.Contains("igneous") || value.Contains("basalt") || value.Contains("granite") => System.Drawing.Drawing2D.HatchStyle.DashedDownwardDiagonal,
            _ => System.Drawing.Drawing2D.HatchStyle.Percent05
        };
    }

    /// <summary>
    /// Maps an explicit motif to a hatch style. Grid and LargeGrid both give LargeGrid, and any
    /// other value gets Percent05.
    /// </summary>
    private static System.Drawing.Drawing2D.HatchStyle ToHatchStyle(StratigraphicGraphicMotif motif)
    {
        return motif switch
        {
            StratigraphicGraphicMotif.Dots => System.Drawing.Drawing2D.HatchStyle.Percent10,
            StratigraphicGraphicMotif.FineDots => System.Drawing.Drawing2D.HatchStyle.Percent05,
            StratigraphicGraphicMotif.HorizontalLines => System.Drawing.Drawing2D.HatchStyle.Horizontal,
            StratigraphicGraphicMotif.DenseHorizontalLines => System.Drawing.Drawing2D.HatchStyle.NarrowHorizontal,
            StratigraphicGraphicMotif.Grid => System.Drawing.Drawing2D.HatchStyle.LargeGrid,
            StratigraphicGraphicMotif.LargeGrid => System.Drawing.Drawing2D.HatchStyle.LargeGrid,
            StratigraphicGraphicMotif.DiagonalCross => System.Drawing.Drawing2D.HatchStyle.DiagonalCross,
            StratigraphicGraphicMotif.DiagonalForward => System.Drawing.Drawing2D.HatchStyle.LightUpwardDiagonal,
            StratigraphicGraphicMotif.DiagonalBackward => System.Drawing.Drawing2D.HatchStyle.LightDownwardDiagonal,
            StratigraphicGraphicMotif.ZigZag => System.Drawing.Drawing2D.HatchStyle.ZigZag,
            StratigraphicGraphicMotif.Brick => System.Drawing.Drawing2D.HatchStyle.HorizontalBrick,
            StratigraphicGraphicMotif.Pebbles => System.Drawing.Drawing2D.HatchStyle.LargeConfetti,
            StratigraphicGraphicMotif.Sand => System.Drawing.Drawing2D.HatchStyle.DottedDiamond,
            StratigraphicGraphicMotif.Silt => System.Drawing.Drawing2D.HatchStyle.Percent20,
            StratigraphicGraphicMotif.Wave => System.Drawing.Drawing2D.HatchStyle.Wave,
            _ => System.Drawing.Drawing2D.HatchStyle.Percent05
        };
    }

    private static string FormatMotif(StratigraphicGraphicMotif motif)
    {
        // Puts a space before each inner capital, so DenseHorizontalLines becomes "Dense
        // Horizontal Lines".
        return string.Concat(motif.ToString().Select((character, index) => index > 0 && char.IsUpper(character) ? " " + character : character.ToString()));
    }

    /// <summary>
    /// Draws at most maximumLines lines over a translucent white box with a grey border. The box is
    /// sized to the widest measured line plus padding, but never exceeds the given rectangle.
    /// </summary>
    private static void DrawHaloText(Graphics graphics, string text, Font font, RectangleF rect, float horizontalPadding, float verticalPadding, int maximumLines)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        using var textBrush = new SolidBrush(Color.FromArgb(24, 24, 24));
        using var haloBrush = new SolidBrush(Color.FromArgb(210, 255, 255, 255));
        using var haloPen = new Pen(Color.FromArgb(175, 175, 175));
        var lines = text.Split('\n').Take(Math.Max(1, maximumLines)).ToArray();
        var width = 0F;
        var height = verticalPadding * 2F;

        foreach (var line in lines)
        {
            var measured = graphics.MeasureString(line, font);
            width = Math.Max(width, measured.Width);
            height += measured.Height;
        }

        var background = new RectangleF(
            rect.Left,
            rect.Top,
            Math.Min(rect.Width, width + (horizontalPadding * 2F)),
            Math.Min(rect.Height, height));

        graphics.FillRectangle(haloBrush, background);
        graphics.DrawRectangle(haloPen, background.X, background.Y, background.Width, background.Height);

        var y = background.Top + verticalPadding;
        foreach (var line in lines)
        {
            graphics.DrawString(line, font, textBrush, background.Left + horizontalPadding, y);
            y += font.GetHeight(graphics);
        }
    }

    /// <summary>
    /// Collects the distinct phyla of one bed, keyed case-insensitively. Specimens whose position
    /// is on this bed are read first, then the bed's fossil text, and the result is sorted by
    /// label.
    /// </summary>
    private IReadOnlyList<PhylumBadge> GetPhylumBadges(StratigraphicBedDefinition bed)
    {
        var result = new Dictionary<string, PhylumBadge>(StringComparer.OrdinalIgnoreCase);
        foreach (var specimen in _specimens)
        {
            if (!string.Equals(specimen.Position?.BedId, bed.Id, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The phylum field is tried first. The taxon is only read when the phylum gives no
            // match.
            if (TryGetPhylumBadge(specimen.Phylum, out var phylum))
            {
                result[phylum.Key] = phylum;
            }
            else if (TryGetPhylumBadge(specimen.Taxon, out phylum))
            {
                result[phylum.Key] = phylum;
            }
        }

        if (!string.IsNullOrWhiteSpace(bed.FossilContent))
        {
            // "crinoid stems; brachiopods" splits into two tokens, which give Echinodermata and
            // Brachiopoda, sorted as Brachiopoda, Echinodermata.
            foreach (var token in bed.FossilContent.Split([',', ';', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (TryGetPhylumBadge(token, out var phylum))
                {
                    result[phylum.Key] = phylum;
                }
            }
        }

        return result.Values.OrderBy(x => x.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Merges the badges of every bed in the section, without duplicates, for the legend.
    /// </summary>
    private IReadOnlyList<PhylumBadge> GetSectionPhylumBadges()
    {
        if (_section is null)
        {
            return [];
        }

        var result = new Dictionary<string, PhylumBadge>(StringComparer.OrdinalIgnoreCase);
        foreach (var position in StratigraphicSectionService.GetBedPositions(_section))
        {
            foreach (var badge in GetPhylumBadges(position.Bed))
            {
                result[badge.Key] = badge;
            }
        }

        return result.Values.OrderBy(x => x.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Matches lowercase substrings in a fixed order, and the first rule that matches decides.
    /// "Trilobite" gives Arthropoda, while blank or unmatched text returns false.
    /// </summary>
    private static bool TryGetPhylumBadge(string? value, out PhylumBadge badge)
    {
        var text = (value ?? string.Empty).Trim().ToLowerInvariant();
        badge = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (text.Contains("brachiop")) { badge = new PhylumBadge("brachiopoda", "Brachiopoda", "BRA"); return true; }
        if (text.Contains("bryozo")) { badge = new PhylumBadge("bryozoa", "Bryozoa", "BRY"); return true; }
        if (text.Contains("trilob") || text.Contains("arthrop")) { badge = new PhylumBadge("arthropoda", "Arthropoda", "ART"); return true; }
        if (text.Contains("crinoid") || text.Contains("echino") || text.Contains("blastoid") || text.Contains("echinoderm")) { badge = new PhylumBadge("echinodermata", "Echinodermata", "ECH"); return true; }
        if (text.Contains("gastrop") || text.Contains("bivalv") || text.Contains("cephalop") || text.Contains("nautil") || text.Contains("scaphop") || text.Contains("mollusc")) { badge = new PhylumBadge("mollusca", "Mollusca", "MOL"); return true; }
        if (text.Contains("coral") || text.Contains("cnid")) { badge = new PhylumBadge("cnidaria", "Cnidaria", "CNI"); return true; }
        if (text.Contains("stromatoporo") || text.Contains("sponge") || text.Contains("porifer")) { badge = new PhylumBadge("porifera", "Porifera", "POR"); return true; }
        if (text.Contains("graptolit") || text.Contains("hemichord")) { badge = new PhylumBadge("hemichordata", "Hemichordata", "HEM"); return true; }
        return false;
    }

    /// <summary>
    /// The badge is at least height + 8 px wide, or the code width plus 12 if that is larger. It
    /// returns the width so callers can place the next item.
    /// </summary>
    private static float DrawPhylumBadge(Graphics graphics, PhylumBadge badge, Font font, float x, float y, float height)
    {
        var size = graphics.MeasureString(badge.Code, font);
        var width = Math.Max(height + 8F, size.Width + 12F);
        var rect = new RectangleF(x, y, width, height);
        using var fill = new SolidBrush(Color.FromArgb(228, 248, 251, 255));
        using var pen = new Pen(Color.FromArgb(100, 120, 150));
        using var text = new SolidBrush(Color.FromArgb(35, 45, 60));
        graphics.FillRectangle(fill, rect);
        graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        graphics.DrawString(badge.Code, font, text, rect.Left + (rect.Width - size.Width) / 2F, rect.Top + (rect.Height - size.Height) / 2F - 1F);
        return width;
    }

    /// <summary>
    /// Returns RectangleF.Empty for no input. Otherwise it grows the first rectangle to cover every
    /// later one.
    /// </summary>
    private static RectangleF Union(IEnumerable<RectangleF> rectangles)
    {
        using var enumerator = rectangles.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            return RectangleF.Empty;
        }

        var result = enumerator.Current;
        while (enumerator.MoveNext())
        {
            result = RectangleF.Union(result, enumerator.Current);
        }

        return result;
    }

    /// <summary>
    /// True only for a bed of positive thickness and a horizon position from 0 up to that
    /// thickness, both ends included.
    /// </summary>
    private static bool HasPositionWithinBed(StratigraphicBedDefinition bed, StratigraphicHorizonDefinition horizon)
    {
        return bed.ThicknessM is > 0 && horizon.PositionAboveBedBaseM is >= 0 && horizon.PositionAboveBedBaseM <= bed.ThicknessM;
    }

    /// <summary>
    /// A 4 m bed drawn with its bottom at 800 and height 600 puts a horizon 1 m above its base at
    /// 800 - 150 = 650. Drawn heights are used, so horizons follow exaggerated thin beds.
    /// </summary>
    private static bool TryGetHorizonScreenY(BedVisual visual, StratigraphicHorizonDefinition horizon, out float y)
    {
        var bed = visual.Placement.Bed;
        if (!HasPositionWithinBed(bed, horizon))
        {
            y = 0F;
            return false;
        }

        var fraction = (float)(horizon.PositionAboveBedBaseM!.Value / bed.ThicknessM!.Value);
        y = visual.Rect.Bottom - (visual.Rect.Height * fraction);
        return true;
    }

    /// <summary>
    /// Scans the targets newest first. Stations beat horizons, and horizons beat their own bed.
    /// Where a horizon strip reaches into the bed drawn below it, that bed wins, because it was
    /// added later.
    /// </summary>
    private HitTarget? HitTest(PointF point)
    {
        for (var index = _hitTargets.Count - 1; index >= 0; index--)
        {
            var target = _hitTargets[index];
            if (target.Bounds.Contains(point))
            {
                return target;
            }
        }

        return null;
    }

    /// <summary>
    /// Scrolled 300 px down, AutoScrollPosition.Y is -300, so a click at client y 50 maps to
    /// content y 350.
    /// </summary>
    private PointF GetScrolledPoint(Point point)
    {
        return new PointF(point.X - AutoScrollPosition.X, point.Y - AutoScrollPosition.Y);
    }

    private static string BuildBedTooltip(StratigraphicBedPosition position)
    {
        var thickness = position.Bed.ThicknessM is > 0 ? $"{position.Bed.ThicknessM:0.###} m" : "thickness not recorded";
        var lithology = string.IsNullOrWhiteSpace(position.Bed.Lithology) ? "Lithology not recorded" : position.Bed.Lithology!.Trim();
        return $"{position.Bed.Name}\n{lithology} • {thickness}\nClick to select and edit.";
    }

    private static string BuildHorizonTooltip(StratigraphicBedDefinition bed, StratigraphicHorizonDefinition horizon)
    {
        // Any position of 0 or more is shown, even one beyond the bed's thickness that is never
        // drawn as a line.
        var position = horizon.PositionAboveBedBaseM is { } value && value >= 0
            ? $"{value:0.###} m above bed base"
            : "position not recorded";
        return $"{horizon.Name}\n{bed.Name} • {position}\nClick to select and edit.";
    }

    /// <summary>
    /// Assumes a current section. It is only called from EnsureLayout after _section has been
    /// checked for null.
    /// </summary>
    private bool IsForCurrentSection(StratigraphicStationMarker marker)
    {
        return string.Equals(marker.SectionId, _section!.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Key removes duplicate phyla, Label is shown in the legend, and Code is the short text inside
    /// the badge.
    /// </summary>
    private readonly record struct PhylumBadge(string Key, string Label, string Code);

    /// <summary>
    /// Pairs a bed position with its content-space rectangle from the latest layout.
    /// </summary>
    private sealed record BedVisual(
        StratigraphicBedPosition Placement,
        RectangleF Rect);

    /// <summary>
    /// X and Y are the centre of the marker dot. Target is the bed or horizon a click selects.
    /// </summary>
    private sealed record StationVisual(
        StratigraphicStationMarker Marker,
        object Target,
        float X,
        float Y,
        RectangleF HitBounds);


    /// <summary>
    /// Model becomes the selection when clicked. Bounds are in content coordinates, and ToolTip is
    /// the text shown on hover.
    /// </summary>
    private sealed record HitTarget(
        object Model,
        RectangleF Bounds,
        string ToolTip);
}
