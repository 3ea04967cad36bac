/*
 * Displays a private copy of a bitmap on a letterboxed canvas and paints elliptical markers, a
 * credit line and an optional labelled scale bar over it. Markers are stored as corner fractions
 * from 0 to 1 of the image. Mouse down, move and up build a marker by clamping pointer positions
 * to fractions, and ToRect maps fractions back to pixels for whatever rectangle is drawn. Every
 * overlay size is a ratio times the drawn width, so DrawOverlay serves both the screen and
 * GetCroppedRenderedBitmap, which printing also uses. Markers reach the ImageAsset only through
 * ReloadPreviewState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Entities;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Shows an image with its circle markers, scale bar and credit line, and lets the user draw or
    /// remove markers. Marker corners are stored as fractions of the image size, so they fit any
    /// resolution; the scale bar is given as ratios of the image width. The editor works on its own
    /// copy of the image; ReloadPreviewState writes the markers back into the image asset.
    /// </summary>
    public sealed class AnnotatedImagePreviewForm : Form
    {
        /// <summary>
        /// The form's own copy of the constructor's image, disposed with the form. All drawing and
        /// exports read this copy, not the caller's bitmap.
        /// </summary>
        private readonly Bitmap _source;
        private readonly ImageAsset _asset;
        private readonly string _creditText;
        /// <summary>
        /// Cloned from the asset at construction. Edits stay here until ReloadPreviewState writes
        /// them back.
        /// </summary>
        private readonly List<ImageMarkerAnnotation> _markers;
        private readonly Panel _canvas;
        private readonly ToolStrip _toolbar;
        private readonly ToolStripButton _removeLastButton;
        private readonly ToolStripButton _clearButton;

        /// <summary>
        /// Scale bar settings. Each ratio is multiplied by the drawn image width, so a widthRatio
        /// of 0.1 gives a bar 300 px long on a 3000 px image and 90 px long on a 900 px display of
        /// it.
        /// </summary>
        private bool _showScaleBar;
        private double _widthRatio;
        private double _heightRatio;
        private double _fontSizeRatio;
        private double _outline1Ratio;
        private double _outline2Ratio;
        private double _textOutlineOffsetRatio;
        private double _marginRatio;
        private double _textGapRatio;
        private string _scaleBarLabel;
        private bool _readOnly;

        // The marker being dragged, in image fractions, while the mouse button is down.
        private PointF? _dragStart;
        /// <summary>
        /// Latest pointer position as an image fraction; it has meaning only while _dragStart has a
        /// value.
        /// </summary>
        private PointF _dragEnd;

        public AnnotatedImagePreviewForm(
            Bitmap image,
            MuseumSpecimenRecord record,
            ImageAsset asset,
            string title,
            string creditText,
            string userName,
            bool showScaleBar,
            double widthRatio,
            double heightRatio,
            double fontSizeRatio,
            double outline1Ratio,
            double outline2Ratio,
            double textOutlineOffsetRatio,
            double marginRatio,
            double textGapRatio,
            string scaleBarLabel,
            string sourcePath,
            bool readOnly)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            if (record == null) throw new ArgumentNullException(nameof(record));
            _asset = asset ?? throw new ArgumentNullException(nameof(asset));
            // new Bitmap(image) creates a separate bitmap, so the caller may dispose image once
            // the form exists.
            _source = new Bitmap(image);
            _creditText = creditText ?? string.Empty;
            // Null markers are dropped while cloning.
            _markers = (asset.AnnotationSettings?.Markers ?? new List<ImageMarkerAnnotation>())
                .Where(m => m != null)
                .Select(m => m.Clone())
                .ToList();

            // The window title is the title and user name, with the source file name between them
            // when a path is given.
            Text = string.IsNullOrWhiteSpace(sourcePath)
                ? $"{title} — {userName}"
                : $"{title} — {System.IO.Path.GetFileName(sourcePath)} — {userName}";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 650);

            // Double buffering avoids flicker, since the canvas repaints on every mouse move
            // during a drag.
            _canvas = new DoubleBufferedPanel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(32, 32, 32) };
            _canvas.Paint += Canvas_Paint;
            _canvas.Resize += (_, _) => _canvas.Invalidate();
            _canvas.MouseDown += Canvas_MouseDown;
            _canvas.MouseMove += Canvas_MouseMove;
            _canvas.MouseUp += Canvas_MouseUp;

            _toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            _toolbar.Items.Add(new ToolStripLabel("Drag on the image to circle a feature."));
            _removeLastButton = new ToolStripButton("Remove last marker");
            _removeLastButton.Click += (_, _) => RemoveLastMarker();
            _clearButton = new ToolStripButton("Clear markers");
            _clearButton.Click += (_, _) => ClearMarkers();
            _toolbar.Items.Add(new ToolStripSeparator());
            _toolbar.Items.Add(_removeLastButton);
            _toolbar.Items.Add(_clearButton);

            // The Fill canvas is added before the Top toolbar, so docking gives the toolbar its
            // strip first.
            Controls.Add(_canvas);
            Controls.Add(_toolbar);

            // These calls come last because they invalidate _canvas and call UpdateButtons on the
            // toolbar buttons, which must already exist.
            ApplyScaleBarSettings(showScaleBar, widthRatio, heightRatio, fontSizeRatio, outline1Ratio, outline2Ratio,
                textOutlineOffsetRatio, marginRatio, textGapRatio, scaleBarLabel);
            ApplyReadOnlyMode(readOnly);
        }

        /// <summary>Turns the form into a borderless child panel that fills its host.</summary>
        public void ConfigureAsEmbeddedPanel()
        {
            // A form must stop being top-level before it can be added to another control's
            // Controls collection.
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            Dock = DockStyle.Fill;
        }

        public void ApplyReadOnlyMode(bool readOnly)
        {
            _readOnly = readOnly;
            // Clearing _dragStart cancels any drag in progress, so switching to read-only mid-drag
            // adds no marker.
            _dragStart = null;
            _toolbar.Enabled = !readOnly;
            _canvas.Cursor = readOnly ? Cursors.Default : Cursors.Cross;
            UpdateButtons();
            _canvas.Invalidate();
        }

        public void ApplyScaleBarSettings(
            bool showScaleBar,
            double widthRatio,
            double heightRatio,
            double fontSizeRatio,
            double outline1Ratio,
            double outline2Ratio,
            double textOutlineOffsetRatio,
            double marginRatio,
            double textGapRatio,
            string scaleBarLabel)
        {
            _showScaleBar = showScaleBar;
            _widthRatio = widthRatio;
            _heightRatio = heightRatio;
            _fontSizeRatio = fontSizeRatio;
            _outline1Ratio = outline1Ratio;
            _outline2Ratio = outline2Ratio;
            _textOutlineOffsetRatio = textOutlineOffsetRatio;
            _marginRatio = marginRatio;
            _textGapRatio = textGapRatio;
            _scaleBarLabel = scaleBarLabel ?? string.Empty;
            _canvas.Invalidate();
        }

        /// <summary>
        /// Writes the editor's markers into the image asset's annotation settings. No markers leaves
        /// no settings object. A read-only editor changes nothing.
        /// </summary>
        public void ReloadPreviewState()
        {
            if (_readOnly)
                return;

            // With no markers, the whole AnnotationSettings is set to null rather than left
            // holding an empty list.
            if (_markers.Count == 0)
            {
                _asset.AnnotationSettings = null;
                return;
            }

            // An existing settings object is kept and only its Markers list is replaced, built
            // from clones of the editor's markers.
            _asset.AnnotationSettings ??= new AnnotationSettings();
            _asset.AnnotationSettings.Markers = _markers.Select(m => m.Clone()).ToList();
        }

        /// <summary>The image at full resolution with markers, scale bar and credit drawn in. The caller owns it.</summary>
        public Bitmap GetCroppedRenderedBitmap()
        {
            // Drawn at the source's own size. Passing _source.Width as imageWidth makes every
            // ratio resolve to full-resolution pixels.
            var rendered = new Bitmap(_source.Width, _source.Height);
            using (var graphics = Graphics.FromImage(rendered))
            {
                graphics.DrawImage(_source, 0, 0, _source.Width, _source.Height);
                DrawOverlay(graphics, new RectangleF(0, 0, _source.Width, _source.Height), _source.Width);
            }

            return rendered;
        }

        /// <summary>A copy of the image without any overlay. The caller owns it.</summary>
        public Bitmap GetSourceBitmapCopy() => new Bitmap(_source);

        /// <summary>Prints the rendered image fitted to one page, after the print dialog.</summary>
        public void PrintRenderedImage(IWin32Window owner)
        {
            using var rendered = GetCroppedRenderedBitmap();
            using var document = new PrintDocument { DocumentName = Text };
            document.PrintPage += (_, e) =>
            {
                var bounds = e.MarginBounds;
                // Fits the image inside the margins while keeping its aspect. A 3000×2000 image on
                // 650×900 margin bounds gets scale min(0.217, 0.45), about 650×433, and is centred
                // with about 233 units above and below.
                float scale = Math.Min(bounds.Width / (float)rendered.Width, bounds.Height / (float)rendered.Height);
                var size = new SizeF(rendered.Width * scale, rendered.Height * scale);
                e.Graphics.DrawImage(rendered, bounds.Left + (bounds.Width - size.Width) / 2f, bounds.Top + (bounds.Height - size.Height) / 2f, size.Width, size.Height);
                e.HasMorePages = false;
            };

            using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
            // Printing happens only after OK. The using declarations dispose the rendered bitmap
            // and the document when the method returns, after Print.
            if (dialog.ShowDialog(owner) == DialogResult.OK)
                document.Print();
        }

        protected override void Dispose(bool disposing)
        {
            // _source is the form's own copy, so it is released with the form.
            if (disposing)
                _source.Dispose();

            base.Dispose(disposing);
        }

        private RectangleF GetImageDisplayRect()
        {
            var client = _canvas.ClientRectangle;
            if (client.Width <= 0 || client.Height <= 0)
                return RectangleF.Empty;

            // Letterbox fit: on a 900×625 canvas, a 3000×2000 image scales by min(0.3, 0.3125) =
            // 0.3 to 900×600 and is placed at top 12.5. An empty rectangle skips both painting and
            // mouse mapping.
            float scale = Math.Min(client.Width / (float)_source.Width, client.Height / (float)_source.Height);
            var size = new SizeF(_source.Width * scale, _source.Height * scale);
            return new RectangleF((client.Width - size.Width) / 2f, (client.Height - size.Height) / 2f, size.Width, size.Height);
        }

        private void Canvas_Paint(object sender, PaintEventArgs e)
        {
            var rect = GetImageDisplayRect();
            if (rect.Width <= 0 || rect.Height <= 0)
                return;

            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(_source, rect);
            DrawOverlay(e.Graphics, rect, rect.Width);

            // The drag preview is dashed red and drawn after the overlay, so it appears above the
            // saved markers.
            if (_dragStart is PointF start)
            {
                using var pen = new Pen(Color.Red, 2f) { DashStyle = DashStyle.Dash };
                e.Graphics.DrawEllipse(pen, ToRect(rect, start.X, start.Y, _dragEnd.X, _dragEnd.Y));
            }
        }

        /// <summary>Draws markers, scale bar and credit over the image shown in <paramref name="rect"/>, whose width is <paramref name="imageWidth"/> pixels.</summary>
        private void DrawOverlay(Graphics graphics, RectangleF rect, float imageWidth)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Marker pens scale with the drawn width but never go under 2 px: 10 px at 3000 px
            // wide, 3 px at 900.
            float markerWidth = Math.Max(2f, imageWidth / 300f);
            foreach (var marker in _markers)
            {
                using var pen = new Pen(ParseColor(marker.Color), markerWidth);
                graphics.DrawEllipse(pen, ToRect(rect, marker.X1, marker.Y1, marker.X2, marker.Y2));
            }

            // The margin is at least 1 px and font sizes at least 6 px, so small previews stay
            // legible.
            float margin = (float)Math.Max(1.0, _marginRatio * imageWidth);
            float fontSize = (float)Math.Max(6.0, _fontSizeRatio * imageWidth);

            if (!string.IsNullOrWhiteSpace(_creditText))
            {
                using var creditFont = new Font("Segoe UI", fontSize * 0.8f, FontStyle.Regular, GraphicsUnit.Pixel);
                // The credit sits at the bottom left, raised by the margin and its own line
                // height, in a font 80% of the label size.
                DrawOutlinedText(graphics, _creditText, creditFont, new PointF(rect.Left + margin, rect.Bottom - margin - creditFont.GetHeight(graphics)), imageWidth);
            }

            // A zero or negative width ratio hides the bar even when _showScaleBar is set; the
            // credit has already been drawn by then.
            if (!_showScaleBar || _widthRatio <= 0)
                return;

            float barWidth = (float)(_widthRatio * imageWidth);
            float barHeight = (float)Math.Max(1.0, _heightRatio * imageWidth);
            // Bar height is a ratio of the image width, not its height. The bar is anchored at the
            // bottom right, inside the margin.
            var bar = new RectangleF(rect.Right - margin - barWidth, rect.Bottom - margin - barHeight, barWidth, barHeight);
            using (var fill = new SolidBrush(Color.Black))
            using (var outline1 = new Pen(Color.White, (float)Math.Max(1.0, _outline1Ratio * imageWidth)))
            using (var outline2 = new Pen(Color.Black, (float)Math.Max(1.0, _outline2Ratio * imageWidth)))
            {
                graphics.FillRectangle(fill, bar);
                // The black outline traces the bar's edge. The white one is drawn outside it,
                // pushed out by the black pen's width, giving the black bar a white frame.
                graphics.DrawRectangle(outline2, bar.X, bar.Y, bar.Width, bar.Height);
                graphics.DrawRectangle(outline1, bar.X - outline2.Width, bar.Y - outline2.Width, bar.Width + 2 * outline2.Width, bar.Height + 2 * outline2.Width);
            }

            if (string.IsNullOrWhiteSpace(_scaleBarLabel))
                return;

            using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
            var textSize = graphics.MeasureString(_scaleBarLabel, font);
            float gap = (float)(_textGapRatio * imageWidth);
            // The label is centred over the bar and sits one gap above its top edge.
            DrawOutlinedText(graphics, _scaleBarLabel, font, new PointF(bar.Left + (bar.Width - textSize.Width) / 2f, bar.Top - gap - textSize.Height), imageWidth);
        }

        /// <summary>Four offset passes in white form a halo that keeps black text readable on any rock.</summary>
        private void DrawOutlinedText(Graphics graphics, string text, Font font, PointF location, float imageWidth)
        {
            // The offset is at least 1 px, so the halo still shows when the ratio times the width
            // rounds to nothing.
            float offset = (float)Math.Max(1.0, _textOutlineOffsetRatio * imageWidth);
            using var halo = new SolidBrush(Color.White);
            using var ink = new SolidBrush(Color.Black);
            graphics.DrawString(text, font, halo, location.X - offset, location.Y);
            graphics.DrawString(text, font, halo, location.X + offset, location.Y);
            graphics.DrawString(text, font, halo, location.X, location.Y - offset);
            graphics.DrawString(text, font, halo, location.X, location.Y + offset);
            graphics.DrawString(text, font, ink, location);
        }

        private static RectangleF ToRect(RectangleF rect, double x1, double y1, double x2, double y2)
        {
            // Min and Abs make the result independent of drag direction. Corners (0.6, 0.2) and
            // (0.4, 0.5) on a 900×600 rect at top 12.5 give left 360, top 132.5, width 180 and
            // height 180.
            float left = rect.Left + (float)(Math.Min(x1, x2) * rect.Width);
            float top = rect.Top + (float)(Math.Min(y1, y2) * rect.Height);
            return new RectangleF(left, top, (float)(Math.Abs(x2 - x1) * rect.Width), (float)(Math.Abs(y2 - y1) * rect.Height));
        }

        private static Color ParseColor(string color)
        {
            try
            {
                // A blank colour, or one that ColorTranslator.FromHtml cannot parse, falls back to
                // red instead of failing the paint.
                return string.IsNullOrWhiteSpace(color) ? Color.Red : ColorTranslator.FromHtml(color);
            }
            catch (Exception)
            {
                return Color.Red;
            }
        }

        private bool TryToImageFraction(Point location, out PointF fraction)
        {
            var rect = GetImageDisplayRect();
            fraction = PointF.Empty;
            if (rect.Width <= 0 || rect.Height <= 0)
                return false;

            // Clamped to 0..1, so a drag that leaves the image pins to its edge instead of storing
            // a marker outside it.
            fraction = new PointF(
                Math.Max(0f, Math.Min(1f, (location.X - rect.Left) / rect.Width)),
                Math.Max(0f, Math.Min(1f, (location.Y - rect.Top) / rect.Height)));
            return true;
        }

        private void Canvas_MouseDown(object sender, MouseEventArgs e)
        {
            // Only a left-button press on a non-empty canvas in edit mode starts a drag. The start
            // is also copied to _dragEnd, so a release without movement has zero size.
            if (_readOnly || e.Button != MouseButtons.Left || !TryToImageFraction(e.Location, out var start))
                return;

            _dragStart = start;
            _dragEnd = start;
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Mouse movement matters only while a drag is under way.
            if (_dragStart == null || !TryToImageFraction(e.Location, out var end))
                return;

            _dragEnd = end;
            _canvas.Invalidate();
        }

        private void Canvas_MouseUp(object sender, MouseEventArgs e)
        {
            if (_dragStart is not PointF start)
                return;

            // The drag ends here whether or not a marker is added.
            _dragStart = null;
            // A click without a drag adds nothing.
            if (Math.Abs(_dragEnd.X - start.X) > 0.005f && Math.Abs(_dragEnd.Y - start.Y) > 0.005f)
            {
                // Both extents had to exceed 0.005 of the image, about 15 px on a 3000 px image,
                // so a purely horizontal or vertical drag is dropped too.
                _markers.Add(new ImageMarkerAnnotation { X1 = start.X, Y1 = start.Y, X2 = _dragEnd.X, Y2 = _dragEnd.Y });
                UpdateButtons();
            }

            _canvas.Invalidate();
        }

        private void RemoveLastMarker()
        {
            // The method checks again here even though the buttons are disabled in these cases.
            if (_readOnly || _markers.Count == 0)
                return;

            _markers.RemoveAt(_markers.Count - 1);
            UpdateButtons();
            _canvas.Invalidate();
        }

        private void ClearMarkers()
        {
            if (_readOnly || _markers.Count == 0)
                return;

            _markers.Clear();
            UpdateButtons();
            _canvas.Invalidate();
        }

        /// <summary>
        /// Both buttons need edit mode and at least one marker. Each change to _markers or
        /// _readOnly is followed by a call here.
        /// </summary>
        private void UpdateButtons()
        {
            _removeLastButton.Enabled = !_readOnly && _markers.Count > 0;
            _clearButton.Enabled = !_readOnly && _markers.Count > 0;
        }

        private sealed class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                DoubleBuffered = true;
                // ResizeRedraw repaints the whole canvas on resize, since the letterbox rectangle
                // and every overlay size depend on its size.
                ResizeRedraw = true;
            }
        }
    }
}
