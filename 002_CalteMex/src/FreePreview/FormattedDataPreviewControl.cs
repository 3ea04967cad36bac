/*
 * Two helpers for live theming and theme preview. FontOverrides swaps a control's font family
 * while remembering how its font was originally set. It keeps per-control state in a weak table,
 * so it can restore either the local font or the inherited one and dispose the fonts it created.
 * ThemePreviewControl draws a mock application window from a ThemeProfile. Setting Profile reloads
 * the texture and MDI background images only when their paths change. OnPaint maps the profile
 * through ThemePalette, picks a compact or full layout by size, and draws panels, buttons and
 * inputs with the theme's colours, corners, font and images.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CalteMex.Theming;

namespace FreePreview;

internal static class FontOverrides
{
    /// <summary>
    /// ConditionalWeakTable keys on the control without keeping it alive, so a disposed and
    /// collected control drops its saved state with no explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, FontState> States = new();

    public static void ApplyFontFamily(Control control, string fontFamily)
    {
        ArgumentNullException.ThrowIfNull(control);

        // A null, empty or whitespace family means "no override": any earlier override is undone
        // instead of setting a blank font.
        fontFamily = fontFamily?.Trim() ?? string.Empty;
        if (fontFamily.Length == 0)
        {
            RestoreFont(control);
            return;
        }

        // Already overridden with this family (compared case-insensitively): nothing to do. This
        // avoids creating and disposing a font on every repeated theme application.
        if (States.TryGetValue(control, out FontState? existingState) &&
            string.Equals(control.Font.Name, fontFamily, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // State is captured only on the first override, so later calls still remember the font the
        // control had before any theming, not an earlier replacement.
        FontState state = existingState ?? CaptureOriginalState(control);
        if (existingState is null)
        {
            States.Add(control, state);
        }

        // Size, style and unit come from the original local font when one existed, otherwise from
        // whatever font the control currently shows, which is inherited from its parent.
        Font sourceFont = state.HadLocalFont ? state.OriginalFont : control.Font;
        Font? replacement = TryCreateFont(fontFamily, sourceFont);
        if (replacement is null)
        {
            // If no usable font can be built for the family, the control goes back to its original
            // font rather than keeping a stale override.
            RestoreFont(control);
            return;
        }

        // The previous override is disposed only after the control has switched to the new font,
        // so the control never holds a disposed font.
        Font? oldApplied = state.AppliedFont;
        state.AppliedFont = replacement;
        control.Font = replacement;
        oldApplied?.Dispose();
    }

    public static void RestoreFont(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);

        // Controls that were never overridden are left untouched.
        if (!States.TryGetValue(control, out FontState? state))
        {
            return;
        }

        Font? appliedFont = state.AppliedFont;
        state.AppliedFont = null;

        // A font that was set locally is put back directly. An inherited font is restored by
        // resetting the property, so the control follows its parent's font again instead of
        // pinning a copy.
        if (state.HadLocalFont)
        {
            control.Font = state.OriginalFont;
        }
        else
        {
            state.FontProperty?.ResetValue(control);
        }

        // The entry is removed so a later ApplyFontFamily captures fresh state. The font this
        // class created is disposed only after the control no longer uses it.
        States.Remove(control);
        appliedFont?.Dispose();
    }

    private static FontState CaptureOriginalState(Control control)
    {
        PropertyDescriptor? fontProperty = TypeDescriptor.GetProperties(control)["Font"];
        // ShouldSerializeValue is true when Font was set on this control rather than inherited. If
        // the descriptor cannot be found, the font is treated as local so restoring reassigns it.
        bool hadLocalFont = fontProperty?.ShouldSerializeValue(control) ?? true;
        return new FontState(fontProperty, hadLocalFont, control.Font);
    }

    /// <summary>
    /// Keeps the source size, style and unit. If the family rejects the style, it retries with
    /// Regular; if that also throws ArgumentException, it returns null so the caller can fall back.
    /// </summary>
    private static Font? TryCreateFont(string fontFamily, Font sourceFont)
    {
        try
        {
            return new Font(fontFamily, sourceFont.Size, sourceFont.Style, sourceFont.Unit);
        }
        catch (ArgumentException)
        {
            try
            {
                return new Font(fontFamily, sourceFont.Size, FontStyle.Regular, sourceFont.Unit);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    private sealed class FontState
    {
        public FontState(PropertyDescriptor? fontProperty, bool hadLocalFont, Font originalFont)
        {
            FontProperty = fontProperty;
            HadLocalFont = hadLocalFont;
            OriginalFont = originalFont;
        }

        public PropertyDescriptor? FontProperty { get; }
        public bool HadLocalFont { get; }
        public Font OriginalFont { get; }
        public Font? AppliedFont { get; set; }
    }
}
/// <summary>
/// Preview surface for theme editing. All drawing comes from the current Profile through
/// ThemePalette, and the two decoded images are owned here and disposed on reload or disposal.
/// </summary>
internal sealed class ThemePreviewControl : Control
{
    private bool _showThemeName = true;
    private ThemeProfile? _profile;
    private Image? _texture;
    private Image? _mdiImage;

    public ThemePreviewControl()
    {
        // Double buffering and ResizeRedraw avoid flicker and make every resize repaint the whole
        // layout, because all positions are computed from the client size.
        DoubleBuffered = true;
        MinimumSize = new Size(260, 150);
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    [DefaultValue(true)]
    public bool ShowThemeName
    {
        get => _showThemeName;
        set
        {
            if (_showThemeName == value)
            {
                return;
            }

            _showThemeName = value;
            Invalidate();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ThemeProfile? Profile
    {
        get => _profile;
        set
        {
            // Image paths are compared case-insensitively, and images are reloaded only when
            // either path changes. Colour or flag edits just repaint without touching the disk.
            bool imageChanged =
                !string.Equals(_profile?.TextureImagePath, value?.TextureImagePath, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_profile?.MdiBackgroundImagePath, value?.MdiBackgroundImagePath, StringComparison.OrdinalIgnoreCase);
            _profile = value;
            if (imageChanged)
            {
                LoadTexture();
            }

            Invalidate();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _texture?.Dispose();
            _mdiImage?.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // With no profile, a system-coloured hint replaces the mock window.
        if (_profile is null)
        {
            e.Graphics.Clear(SystemColors.Control);
            TextRenderer.DrawText(
                e.Graphics,
                "Create or select a custom theme to preview it.",
                Font,
                ClientRectangle,
                SystemColors.ControlText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }

        ThemePalette mapper = ThemePalette.FromProfile(_profile);
        e.Graphics.Clear(mapper.ApplicationBackground);

        // The outer margin shrinks from 12 to 7 pixels when the control is shorter than 210
        // pixels. Below 80x60 of usable area, only the background is drawn.
        int desktopMargin = ClientSize.Height < 210 ? 7 : 12;
        Rectangle desktop = Rectangle.Inflate(ClientRectangle, -desktopMargin, -desktopMargin);
        if (desktop.Width < 80 || desktop.Height < 60)
        {
            return;
        }

        using var workspaceBorder = new Pen(mapper.MdiFormBorder, 2);
        using (var workspace = new SolidBrush(mapper.Surface))
        {
            e.Graphics.FillRectangle(workspace, desktop);
            e.Graphics.DrawRectangle(workspaceBorder, desktop);
        }

        // The title bar is a sixth of the window height clamped to 26–34 pixels; for example a
        // 180-pixel window gets 30.
        int titleHeight = Math.Clamp(desktop.Height / 6, 26, 34);
        Rectangle title = new(desktop.Left, desktop.Top, desktop.Width, titleHeight);
        using (var titleBrush = new SolidBrush(mapper.RaisedSurface))
        {
            e.Graphics.FillRectangle(titleBrush, title);
        }

        using (var titleAccent = new Pen(mapper.Accent, 2))
        {
            e.Graphics.DrawLine(titleAccent, title.Left, title.Bottom - 1, title.Right, title.Bottom - 1);
        }

        using Font title10 = CreateThemedFont(Font, FontStyle.Bold);
        TextRenderer.DrawText(
            e.Graphics,
            ShowThemeName ? _profile.Name : "CalteMex",
            title10,
            new Rectangle(title.Left + 10, title.Top, title.Width - 20, title.Height),
            mapper.PrimaryText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        Rectangle contentArea = Rectangle.FromLTRB(desktop.Left + 10, title.Bottom + 8, desktop.Right - 10, desktop.Bottom - 8);
        if (contentArea.Width < 40 || contentArea.Height < 30)
        {
            return;
        }

        // Compact layout when the content is shorter than 145 or narrower than 520 pixels. Example
        // 300x120 content: buttonHeight = max(36, min(60, 106)) = 60, wideEnough is true,
        // saveWidth = max(112, 165) = 165, then the right column starts 184 pixels in with width
        // 109, which is at least 70, so the "Save" button and sample input are drawn beside the
        // panel.
        if (contentArea.Height < 145 || contentArea.Width < 520)
        {
            DrawImageWithLayout(e.Graphics, contentArea, _mdiImage, ThemeImages.ResolveThemeLayout(_profile.MdiBackgroundImagePath, _profile.MdiBackgroundLayout), mapper.MdiWorkspace);
            using var compactBorder = new Pen(mapper.MdiWorkspaceBorder, 2);
            Rectangle compactWorkspaceBorder = Rectangle.Inflate(contentArea, -1, -1);
            e.Graphics.DrawRectangle(compactBorder, compactWorkspaceBorder);

            int buttonHeight = Math.Max(36, Math.Min(60, contentArea.Height - 14));
            int saveY = Math.Max(contentArea.Top + 7, contentArea.Bottom - buttonHeight - 7);
            bool wideEnough = contentArea.Width >= 240 && buttonHeight >= 52;
            int saveWidth = wideEnough
                ? Math.Max(112, (int)Math.Round(contentArea.Width * 0.55))
                : Math.Max(60, contentArea.Width - 20);
            // The panel width is capped so it always leaves at least the 10-pixel side margins,
            // but never drops below 60 pixels.
            saveWidth = Math.Min(saveWidth, Math.Max(60, contentArea.Width - 20));

            Rectangle compactSave = new(contentArea.Left + 10, saveY, saveWidth, buttonHeight);
            DrawPanel(e.Graphics, compactSave, mapper);

            int idX = compactSave.Right + 9;
            int idWidth = contentArea.Right - idX - 7;
            if (wideEnough && idWidth >= 70)
            {
                int fieldHeight = Math.Clamp(buttonHeight / 2 - 4, 23, 30);
                Rectangle idLabel = new(idX, saveY + 2, idWidth, fieldHeight);
                DrawButton(e.Graphics, idLabel, "Save", mapper);

                int identifierY = idLabel.Bottom + 6;
                int identifierHeight = Math.Max(22, saveY + buttonHeight - identifierY - 2);
                Rectangle identifier = new(idX, identifierY, idWidth, identifierHeight);
                DrawInput(e.Graphics, identifier, "Ammonite sp.", mapper);
            }

            return;
        }

        // Despite its name, this value is the height reserved below the gallery: 28% of the
        // content height clamped to 58–88. Example: height 200 gives 56, raised to 58, leaving a
        // 142-pixel gallery.
        int selectionWidth = Math.Clamp((int)Math.Round(contentArea.Height * 0.28), 58, 88);
        int galleryHeight = Math.Max(70, contentArea.Height - selectionWidth);
        Rectangle gallery = new(contentArea.Left, contentArea.Top, contentArea.Width, galleryHeight);
        DrawImageWithLayout(e.Graphics, gallery, _mdiImage, ThemeImages.ResolveThemeLayout(_profile.MdiBackgroundImagePath, _profile.MdiBackgroundLayout), mapper.MdiWorkspace);
        using (var workspacePen = new Pen(mapper.MdiWorkspaceBorder, 2))
        {
            Rectangle innerWorkspace = Rectangle.Inflate(gallery, -1, -1);
            e.Graphics.DrawRectangle(workspacePen, innerWorkspace);
        }

        // The panel starts 14 pixels above the gallery's bottom edge, so it overlaps the workspace
        // like a docked child window.
        int identificationY = Math.Max(contentArea.Top, gallery.Bottom - 14);
        int identificationHeight = Math.Max(58, contentArea.Bottom - identificationY);
        // The upper bound is held at 200 or more, because Math.Clamp throws when max is below min.
        // Example width 600: round(312) stays 312 within 200–430.
        int identificationWidth = Math.Clamp((int)Math.Round(contentArea.Width * 0.52), 200, Math.Max(200, contentArea.Width - 170));
        Rectangle identification = new(contentArea.Left + 14, identificationY, identificationWidth, identificationHeight);
        DrawPanel(e.Graphics, identification, mapper);

        // The button and field column is drawn only if at least 96 pixels remain to the right of
        // the panel. With the 600-pixel example it gets 252.
        int actionX = identification.Right + 14;
        int actionWidth = contentArea.Right - actionX - 8;
        if (actionWidth >= 96)
        {
            int saveButtonHeight = Math.Min(34, Math.Max(28, identificationHeight / 3));
            Rectangle saveButton = new(actionX, identificationY + 10, actionWidth, saveButtonHeight);
            DrawButton(e.Graphics, saveButton, "Save specimen", mapper);
            int speciesY = saveButton.Bottom + 9;
            int fieldHeight = Math.Min(30, Math.Max(24, contentArea.Bottom - speciesY - 4));
            if (fieldHeight >= 20)
            {
                Rectangle species = new(actionX, speciesY, actionWidth, fieldHeight);
                DrawInput(e.Graphics, species, "Ammonite sp.", mapper);
            }
        }
    }

    /// <summary>
    /// Draws a mock panel using the profile's corner radius, optional clipped texture, outer and
    /// inner borders, accent rule, heading and body text, skipping parts the bounds are too small
    /// for.
    /// </summary>
    private void DrawPanel(Graphics graphics, Rectangle bounds, ThemePalette mapper)
    {
        // A radius of 1 is how CreatePath is told to make a plain rectangle.
        int radius = _profile?.UseRoundedCorners == true ? 12 : 1;
        using GraphicsPath path = CreatePath(bounds, radius);

        if (_profile?.UseTextureOnUserControls == true && _texture is not null)
        {
            // The clip is set to the rounded path so the texture follows the corners. Saving and
            // restoring the graphics state keeps that clip from affecting later drawing.
            var state = graphics.Save();
            try
            {
                graphics.SetClip(path);
                // FitTextureToControl overrides the chosen layout and always stretches the texture
                // over the panel.
                ThemeImageLayout layout = _profile.FitTextureToControl
                    ? ThemeImageLayout.Stretch
                    : _profile.TextureLayout;

                DrawImageWithLayout(graphics, bounds, _texture, layout, mapper.Surface);
            }
            finally
            {
                graphics.Restore(state);
            }
        }
        else
        {
            using var fill = new SolidBrush(mapper.Surface);
            graphics.FillPath(fill, path);
        }

        using var borderPen = new Pen(mapper.WindowBorder, 1.75f);
        graphics.DrawPath(borderPen, path);

        // The optional inner border sits 4 pixels inside and only on panels larger than 12 pixels,
        // so the inset rectangle keeps a positive size.
        if (mapper.ShowControlPanelBorders && bounds.Width > 12 && bounds.Height > 12)
        {
            using GraphicsPath inner = CreatePath(Rectangle.Inflate(bounds, -4, -4), _profile?.UseRoundedCorners == true ? 8 : 1);
            using var innerPen = new Pen(mapper.Border, 1);
            graphics.DrawPath(innerPen, inner);
        }

        // The accent rule sits 31 pixels below the top, or 7 above the bottom on short panels, and
        // is skipped when that would be within 8 pixels of the top.
        int headingY = Math.Min(bounds.Bottom - 7, bounds.Top + 31);
        if (headingY > bounds.Top + 8 && bounds.Width > 24)
        {
            using var accentPen = new Pen(mapper.Accent, 1.5f);
            graphics.DrawLine(accentPen, bounds.Left + 10, headingY, bounds.Right - 10, headingY);
        }

        using Font heading = CreateThemedFont(Font, FontStyle.Bold);
        TextRenderer.DrawText(
            graphics,
            "SPECIMEN",
            heading,
            new Rectangle(bounds.Left + 14, bounds.Top + 10, bounds.Width - 28, 24),
            mapper.Accent,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter);

        // Body text needs at least 54 pixels of height; its area starts 38 pixels down and ends 6
        // above the bottom.
        if (bounds.Height >= 54)
        {
            using Font body = CreateThemedFont(Font, FontStyle.Regular);
            TextRenderer.DrawText(
                graphics,
                "Catalogue, identify, document and preserve.",
                body,
                new Rectangle(bounds.Left + 14, bounds.Top + 38, bounds.Width - 28, bounds.Height - 44),
                mapper.PrimaryText,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        }
    }

    private void DrawInput(Graphics graphics, Rectangle bounds, string text, ThemePalette mapper)
    {
        int radius = _profile?.UseRoundedCorners == true ? 5 : 1;
        using GraphicsPath path = CreatePath(bounds, radius);
        using var fill = new SolidBrush(mapper.InputSurface);
        graphics.FillPath(fill, path);
        // Input borders follow the palette's ShowInputBorders switch; the fill is always drawn.
        if (mapper.ShowInputBorders)
        {
            using var border = new Pen(mapper.InputBorder);
            graphics.DrawPath(border, path);
        }

        using Font body = CreateThemedFont(Font, FontStyle.Regular);
        TextRenderer.DrawText(
            graphics,
            text,
            body,
            Rectangle.Inflate(bounds, -7, -2),
            mapper.PrimaryText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Buttons use the raised surface with an accent outline and base their font on the system
    /// message-box font rather than the control's own font.
    /// </summary>
    private void DrawButton(Graphics graphics, Rectangle bounds, string text, ThemePalette mapper)
    {
        using GraphicsPath path = CreatePath(bounds, mapper.UseRoundedCorners ? 9 : 1);
        using var fill = new SolidBrush(mapper.RaisedSurface);
        using var border = new Pen(mapper.Accent);
        graphics.FillPath(fill, path);
        graphics.DrawPath(border, path);
        using Font font = CreateThemedFont(SystemFonts.MessageBoxFont, FontStyle.Regular);
        TextRenderer.DrawText(
            graphics,
            text,
            font,
            bounds,
            mapper.PrimaryText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Returns a new Font that the caller must dispose, as every caller does with using. An empty
    /// family or one that throws ArgumentException for this style falls back to the source font
    /// with the requested style.
    /// </summary>
    private Font CreateThemedFont(Font source, FontStyle style)
    {
        string fontFamily = _profile?.FontFamily?.Trim() ?? string.Empty;
        if (fontFamily.Length == 0)
        {
            return new Font(source, style);
        }

        try
        {
            return new Font(fontFamily, source.Size, style, source.Unit);
        }
        catch (ArgumentException)
        {
            return new Font(source, style);
        }
    }

    private static void DrawImageWithLayout(
        Graphics graphics,
        Rectangle bounds,
        Image? image,
        ThemeImageLayout layout,
        Color fallbackColour)
    {
        // The fallback colour is painted first, so a missing image, a letterboxed Zoom, a small
        // Center image or a layout with no case here all show that colour.
        using (var fallback = new SolidBrush(fallbackColour))
        {
            graphics.FillRectangle(fallback, bounds);
        }

        if (image is null)
        {
            return;
        }

        switch (layout)
        {
            case ThemeImageLayout.Tile:
                // A TextureBrush anchors its tiles to the drawing origin, not to the corner of
                // bounds, so tiles may start part-way into the area.
                using (var brush = new TextureBrush(image, WrapMode.Tile))
                {
                    graphics.FillRectangle(brush, bounds);
                }
                break;

            case ThemeImageLayout.Center:
                // Offsets go negative when the image is larger than bounds, which crops it evenly
                // on both sides; the intersected clip keeps the overflow inside bounds.
                GraphicsState centerState = graphics.Save();
                graphics.IntersectClip(bounds);
                graphics.DrawImageUnscaled(
                    image,
                    bounds.Left + (bounds.Width - image.Width) / 2,
                    bounds.Top + (bounds.Height - image.Height) / 2);
                graphics.Restore(centerState);
                break;

            case ThemeImageLayout.Stretch:
                graphics.DrawImage(image, bounds);
                break;

            case ThemeImageLayout.Zoom:
                Rectangle target = FitImage(bounds, image.Size);
                graphics.DrawImage(image, target);
                break;
        }
    }

    private void LoadTexture()
    {
        // Both images are always disposed and reloaded together, even if only one path changed.
        _texture?.Dispose();
        _mdiImage?.Dispose();
        _texture = LoadImageWithoutFileLock(_profile?.TextureImagePath);
        _mdiImage = LoadImageWithoutFileLock(_profile?.MdiBackgroundImagePath);
    }

    private static Image? LoadImageWithoutFileLock(string? path)
    {
        // The path is resolved through ThemeImages first; a blank result or a missing file gives
        // no image rather than an error.
        string fullPath = ThemeImages.ResolvePath(path);
        if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
        {
            return null;
        }

        try
        {
            using FileStream stream = new(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using Image source = Image.FromStream(stream);
            // The image is copied into a new Bitmap so the stream and file can close once the
            // method returns. Read-write sharing lets the file stay open elsewhere. Any failure to
            // read or decode yields null.
            return new Bitmap(source);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scales the image uniformly to fit inside bounds and centres it. Example: 800x200 into
    /// 400x200 gives ratio min(0.5, 1) = 0.5, a 400x100 rectangle offset 50 pixels down. A
    /// zero-sized image simply gets the full bounds.
    /// </summary>
    private static Rectangle FitImage(Rectangle bounds, Size imageSize)
    {
        if (imageSize.Width <= 0 || imageSize.Height <= 0)
        {
            return bounds;
        }

        double ratio = Math.Min(
            bounds.Width / (double)imageSize.Width,
            bounds.Height / (double)imageSize.Height);

        // Each side is at least 1 pixel, so a very thin image still gets a rectangle with a
        // positive size.
        int width = Math.Max(1, (int)Math.Round(imageSize.Width * ratio));
        int height = Math.Max(1, (int)Math.Round(imageSize.Height * ratio));

        return new Rectangle(
            bounds.Left + (bounds.Width - width) / 2,
            bounds.Top + (bounds.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// A radius of 1 or less gives a plain rectangle. Otherwise the four corner arcs run clockwise
    /// from the top-left (start angles 180, 270, 0 and 90 degrees), joined into one closed figure.
    /// </summary>
    private static GraphicsPath CreatePath(Rectangle bounds, int radius)
    {
        if (radius <= 1)
        {
            var rectanglePath = new GraphicsPath();
            rectanglePath.AddRectangle(bounds);
            return rectanglePath;
        }

        // The diameter is capped by the shorter side so opposite arcs never overlap. Example:
        // radius 12 on a 100x20 rectangle gives min(24, 20) = 20, making fully rounded ends.
        int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
