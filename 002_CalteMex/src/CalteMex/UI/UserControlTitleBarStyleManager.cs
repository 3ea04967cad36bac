/*
 * Applies one shared set of title-bar settings (height, padding, font, colors, alignment,
 * rounding) to heading labels registered from UserControls, and reapplies it when settings or the
 * app theme change. Registrations hold weak references to the label, its host and an optional
 * TableLayoutPanel, and entries whose controls were collected or disposed are pruned, with their
 * fonts disposed, under the lock. The two public registration methods pick a layout kind and go
 * through Register, which stores or reuses an entry and applies the current settings at once.
 * NotifySettingsChanged and ReapplyCurrentTheme copy the list under the lock and apply outside it,
 * and each application is marshalled to the label's UI thread when needed. Theme colors replace
 * the configured colors only when the configured pair matches one exact pair.
 */
using System.Drawing;
using CalteMex.Theming;
using FreePreview;

namespace CalteMex.UI;

/// <summary>
/// Keeps the visible section/page heading aligned with the actual UserControl height.
/// </summary>
public static class UserControlTitleBarStyleManager
{
    /// <summary>
    /// Guards Registrations and every write to _currentSettings; control work is done after the
    /// lock is released.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Entries hold only weak references, so registering a control does not keep it alive; stale
    /// entries leave only through PruneDeadRegistrationsWhileLocked.
    /// </summary>
    private static readonly List<TitleBarRegistration> Registrations = [];
    /// <summary>
    /// Replaced by NotifySettingsChanged and by any Register call that passes non-null settings, so
    /// the latest registration's settings also reach all earlier ones on the next reapply.
    /// </summary>
    private static UserControlTitleBarSettings _currentSettings = new();

    /// <summary>
    /// Overlay legacy section title labels and keep them tied to the UserControl.
    /// </summary>
    public static void RegisterSection(
        UserControl sectionControl,
        Label titleLabel,
        UserControlTitleBarSettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(sectionControl);
        ArgumentNullException.ThrowIfNull(titleLabel);

        // An overlay label is sized to this host's client width, so a label with no parent falls
        // back to the section control itself.
        var headerHost = titleLabel.Parent ?? sectionControl;
        ApplicationThemeManager.PreserveCustomAppearance(titleLabel);
        Register(
            titleLabel,
            headerHost,
            TitleBarLayoutKind.SectionOverlay,
            rowLayout: null,
            rowIndex: -1,
            settings);
    }

    /// <summary>
    /// Register a designer-owned header host whose row takes space in the UserControl layout.
    /// </summary>
    public static void RegisterStructuredHeader(
        Control headerHost,
        Label titleLabel,
        TableLayoutPanel? rowLayout = null,
        int rowIndex = -1,
        UserControlTitleBarSettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(headerHost);
        ArgumentNullException.ThrowIfNull(titleLabel);

        ApplicationThemeManager.PreserveCustomAppearance(headerHost);
        ApplicationThemeManager.PreserveCustomAppearance(titleLabel);
        Register(titleLabel, headerHost, TitleBarLayoutKind.StructuredHeader, rowLayout, rowIndex, settings);
    }

    /// <summary>
    /// Apply settings immediately to every live registered section title.
    /// </summary>
    public static void NotifySettingsChanged(UserControlTitleBarSettings? settings)
    {
        List<TitleBarRegistration> snapshot;
        lock (SyncRoot)
        {
            // A null argument resets to a freshly constructed settings object rather than keeping
            // the old one.
            _currentSettings = settings ?? new UserControlTitleBarSettings();
            PruneDeadRegistrationsWhileLocked();
            // The snapshot lets ApplyRegistration run without holding the lock, and concurrent
            // registrations cannot change the list while it is enumerated.
            snapshot = [.. Registrations];
        }

        foreach (var registration in snapshot)
            ApplyRegistration(registration, _currentSettings);
    }

    /// <summary>
    /// Reapply the most recent settings after the main app theme changes.
    /// </summary>
    public static void ReapplyCurrentTheme()
    {
        List<TitleBarRegistration> snapshot;
        UserControlTitleBarSettings settings;
        lock (SyncRoot)
        {
            PruneDeadRegistrationsWhileLocked();
            snapshot = [.. Registrations];
            settings = _currentSettings;
        }

        foreach (var registration in snapshot)
            ApplyRegistration(registration, settings);
    }

    /// <summary>
    /// Clamped title bar height in pixels.
    /// </summary>
    public static int GetEffectiveHeight(UserControlTitleBarSettings? settings = null)
        => Math.Clamp((settings ?? _currentSettings).Height, 34, 96);

    /// <summary>
    /// Clamped right inset in pixels.
    /// </summary>
    public static int GetEffectiveRightPadding(UserControlTitleBarSettings? settings = null)
        => Math.Clamp((settings ?? _currentSettings).RightPadding, 0, 240);

    /// <summary>
    /// Registration is keyed on the label instance: a second call for the same label reuses the
    /// first entry, keeping its original host, layout kind, row layout and row index.
    /// </summary>
    private static void Register(
        Label titleLabel,
        Control headerHost,
        TitleBarLayoutKind layoutKind,
        TableLayoutPanel? rowLayout,
        int rowIndex,
        UserControlTitleBarSettings? settings)
    {
        TitleBarRegistration registration;
        lock (SyncRoot)
        {
            if (settings is not null)
                _currentSettings = settings;

            PruneDeadRegistrationsWhileLocked();
            // Pruning first means a collected or disposed label never matches, so a new entry is
            // created instead.
            registration = Registrations.FirstOrDefault(r =>
                r.TitleLabel.TryGetTarget(out var label) && ReferenceEquals(label, titleLabel))
                ?? new TitleBarRegistration(titleLabel, headerHost, layoutKind, rowLayout, rowIndex);

            // Only a newly created entry fails this test, which keeps one entry per live label.
            if (!Registrations.Contains(registration))
                Registrations.Add(registration);
        }

        // Applied with the global settings, not the argument, which may be null.
        ApplyRegistration(registration, _currentSettings);
    }

    /// <summary>
    /// Skips entries whose label or host is gone or disposed; otherwise applies on the label's UI
    /// thread, queuing the work when called from another thread after the handle exists, and
    /// running inline otherwise, including before the handle is created.
    /// </summary>
    private static void ApplyRegistration(TitleBarRegistration registration, UserControlTitleBarSettings settings)
    {
        if (!registration.TitleLabel.TryGetTarget(out var titleLabel) ||
            !registration.HeaderHost.TryGetTarget(out var headerHost) ||
            titleLabel.IsDisposed ||
            headerHost.IsDisposed)
        {
            return;
        }

        // Disposal is checked again because a queued BeginInvoke can run after the control has
        // closed.
        void apply()
        {
            if (titleLabel.IsDisposed || headerHost.IsDisposed)
                return;

            ApplySettings(registration, titleLabel, headerHost, settings);
        }

        if (titleLabel.IsHandleCreated && titleLabel.InvokeRequired)
        {
            try
            {
                // BeginInvoke does not wait, so callers on worker threads return before the
                // changes are visible.
                titleLabel.BeginInvoke(apply);
            }
            catch (InvalidOperationException)
            {
                // The control may close between the liveness check and marshal.
            }
        }
        else
        {
            apply();
        }
    }

    /// <summary>
    /// Clamps every numeric setting before use, reuses the cached font when nothing about it
    /// changed, then lays the label out either as a filled child of a padded header host or as a
    /// full-width strip overlaid at the top of the host.
    /// </summary>
    private static void ApplySettings(
        TitleBarRegistration registration,
        Label titleLabel,
        Control headerHost,
        UserControlTitleBarSettings settings)
    {
        var height = GetEffectiveHeight(settings);
        // Ranges: left padding 0..80, right padding 0..240, font size 6..48 points, height 34..96
        // via GetEffectiveHeight.
        var left = Math.Clamp(settings.LeftPadding, 0, 80);
        var right = Math.Clamp(settings.RightPadding, 0, 240);
        var fontSize = (float)Math.Clamp(settings.FontSize, 6d, 48d);
        var isDefaultHeaderStyle = ShouldUseThemeHeaderColors(settings);
        var hasSharedTheme = ApplicationThemeManager.TryGetActivePalette(out var themeSettings);
        // Theme colors need both an active palette and the exact default color pair; rounding
        // depends only on the palette's rounded-corner flag.
        var useThemeHeaderColors = hasSharedTheme && isDefaultHeaderStyle;
        var usePremiumSurface = hasSharedTheme && themeSettings.UseRoundedCorners;

        var managedBackground = useThemeHeaderColors
            ? themeSettings.RaisedSurface
            : ParseColor(settings.BackgroundColor, SystemColors.ControlLight);
        var managedForeground = useThemeHeaderColors
            ? themeSettings.Accent
            : ParseColor(settings.ForegroundColor, SystemColors.ControlText);

        var style = FontStyle.Regular;
        if (settings.Bold) style |= FontStyle.Bold;
        if (settings.Italic) style |= FontStyle.Italic;
        if (settings.Underline) style |= FontStyle.Underline;

        // A blank family name becomes Segoe UI, and other names are trimmed before comparison and
        // creation.
        var requestedFontFamily = string.IsNullOrWhiteSpace(settings.FontFamily)
            ? "Segoe UI"
            : settings.FontFamily.Trim();
        var titleFont = registration.ManagedFont;
        // A new Font is built only when the family differs ignoring case, the size differs by at
        // least 0.01 points, or the style differs; e.g. 11.004 against a cached 11.0 reuses the
        // cached font.
        if (titleFont is null ||
            !string.Equals(registration.ManagedFontFamily, requestedFontFamily, StringComparison.OrdinalIgnoreCase) ||
            Math.Abs(registration.ManagedFontSize - fontSize) >= 0.01f ||
            registration.ManagedFontStyle != style)
        {
            try
            {
                // An ArgumentException here falls back to Segoe UI with the same size and style.
                titleFont = new Font(requestedFontFamily, fontSize, style, GraphicsUnit.Point);
            }
            catch (ArgumentException)
            {
                requestedFontFamily = "Segoe UI";
                titleFont = new Font(requestedFontFamily, fontSize, style, GraphicsUnit.Point);
            }

            registration.ManagedFont = titleFont;
            registration.ManagedFontFamily = requestedFontFamily;
            registration.ManagedFontSize = fontSize;
            registration.ManagedFontStyle = style;
            // Each created font stays in OwnedFonts until the registration is pruned, even after a
            // newer font replaces it.
            registration.OwnedFonts.Add(titleFont);
        }

        // Only assigns when the label holds a different Font object.
        if (!ReferenceEquals(titleLabel.Font, titleFont))
            titleLabel.Font = titleFont;

        titleLabel.BackColor = managedBackground;
        titleLabel.ForeColor = managedForeground;
        titleLabel.TextAlign = MapTextAlignment(settings.TextAlignment);
        titleLabel.AutoEllipsis = settings.AutoEllipsis;
        titleLabel.TabStop = false;
        titleLabel.Margin = Padding.Empty;

        if (registration.LayoutKind == TitleBarLayoutKind.StructuredHeader)
        {
            headerHost.BackColor = managedBackground;
            // Centers a content height of 30 inside the row: height 40 gives (40 - 30) / 2 = 5
            // pixels above and below, and the minimum 34 gives 2.
            var verticalPadding = Math.Max(0, (height - 30) / 2);
            headerHost.Padding = new Padding(left, verticalPadding, left, verticalPadding);

            titleLabel.AutoSize = false;
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.Padding = Padding.Empty;

            // The row is resized only when a live row layout was given and the index is within
            // RowStyles, so the default index -1 leaves the row untouched.
            if (registration.RowLayout is not null &&
                registration.RowLayout.TryGetTarget(out var rowLayout) &&
                !rowLayout.IsDisposed &&
                registration.RowIndex >= 0 &&
                registration.RowIndex < rowLayout.RowStyles.Count)
            {
                var rowStyle = rowLayout.RowStyles[registration.RowIndex];
                rowStyle.SizeType = SizeType.Absolute;
                rowStyle.Height = height;
            }

            // Here the host is passed as the surface to round and the label as the one to unround,
            // the reverse of the overlay call below.
            ApplyHeaderSurface(headerHost, titleLabel, usePremiumSurface, height);
            UserControlHeaderLayoutManager.RefreshHeaderAppearance(headerHost, titleLabel);
        }
        else
        {
            // Layout is suspended while dock, anchor, location, size and padding change together,
            // so the label is laid out once on resume.
            titleLabel.SuspendLayout();
            try
            {
                titleLabel.Dock = DockStyle.None;
                titleLabel.AutoSize = false;
                titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                titleLabel.Location = Point.Empty;
                // Math.Max keeps the width at least 1 when the host's client width is 0; the right
                // anchor then stretches the label as the host widens.
                titleLabel.Size = new Size(Math.Max(1, headerHost.ClientSize.Width), height);
                titleLabel.Padding = new Padding(left, 0, right, 0);
                // Brought to the front so the overlay draws over sibling controls in the same
                // area.
                titleLabel.BringToFront();

                if (headerHost is UserControl sectionUserControl)
                    UserControlHeaderLayoutManager.Normalize(sectionUserControl, titleLabel);
            }
            finally
            {
                titleLabel.ResumeLayout();
            }

            ApplyHeaderSurface(titleLabel, headerHost, usePremiumSurface, height);
        }
    }

    /// <summary>
    /// The first control gets rounding only with the premium surface, and the second always has its
    /// rounding removed.
    /// </summary>
    private static void ApplyHeaderSurface(
        Control titleLabel,
        Control headerHost,
        bool usePremiumSurface,
        int height)
    {
        RoundedButtonStyler.RemoveRounding(headerHost);

        if (usePremiumSurface)
        {
            // Radius is a third of the height, clamped to 8..18: height 34 gives 11, height 48
            // gives 16, height 96 gives 32, clamped to 18.
            var radius = Math.Clamp(height / 3, 8, 18);
            RoundedButtonStyler.ApplyRounding(titleLabel, radius);
        }
        else
        {
            RoundedButtonStyler.RemoveRounding(titleLabel);
        }
    }

    /// <summary>
    /// Any value other than Center or Right, including undefined enum values, maps to middle-left.
    /// </summary>
    private static ContentAlignment MapTextAlignment(UserControlTitleBarTextAlignment alignment) => alignment switch
    {
        UserControlTitleBarTextAlignment.Center => ContentAlignment.MiddleCenter,
        UserControlTitleBarTextAlignment.Right => ContentAlignment.MiddleRight,
        _ => ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// Both colors must match these exact strings after trimming, ignoring case; a blank or
    /// differently written color keeps the configured colors.
    /// </summary>
    private static bool ShouldUseThemeHeaderColors(UserControlTitleBarSettings settings)
        => string.Equals(NormalizeImmutableString(settings.BackgroundColor), "#E3E3E3", StringComparison.OrdinalIgnoreCase) &&
           string.Equals(NormalizeImmutableString(settings.ForegroundColor), "#1F1F1F", StringComparison.OrdinalIgnoreCase);

    private static string NormalizeImmutableString(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    /// <summary>
    /// Returns the fallback for blank text, text ColorTranslator cannot parse (any exception), or a
    /// parse that yields Color.Empty.
    /// </summary>
    private static Color ParseColor(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        try
        {
            var parsed = ColorTranslator.FromHtml(value.Trim());
            return parsed.IsEmpty ? fallback : parsed;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries not yet visited; an entry stays only
    /// while both label and host are alive and not disposed.
    /// </summary>
    private static void PruneDeadRegistrationsWhileLocked()
    {
        for (var i = Registrations.Count - 1; i >= 0; i--)
        {
            var registration = Registrations[i];
            var hasTitleLabel = registration.TitleLabel.TryGetTarget(out var titleLabel) && !titleLabel.IsDisposed;
            var hasHost = registration.HeaderHost.TryGetTarget(out var headerHost) && !headerHost.IsDisposed;
            if (hasTitleLabel && hasHost)
                continue;

            // Only fonts this manager created are disposed, and only when the entry is dropped.
            foreach (var font in registration.OwnedFonts)
            {
                try
                {
                    font.Dispose();
                }
                catch
                {
                    // Finalization or container teardown may have already released the font.
                }
            }

            registration.OwnedFonts.Clear();
            registration.ManagedFont = null;
            Registrations.RemoveAt(i);
        }
    }

    /// <summary>
    /// SectionOverlay places the label over its host; StructuredHeader docks it inside a host that
    /// has its own layout row.
    /// </summary>
    private enum TitleBarLayoutKind
    {
        SectionOverlay,
        StructuredHeader
    }

    /// <summary>
    /// Per-label state: weak control references, fixed layout choices, and the cached font with the
    /// family, size and style it was built from.
    /// </summary>
    private sealed class TitleBarRegistration
    {
        public TitleBarRegistration(
            Label titleLabel,
            Control headerHost,
            TitleBarLayoutKind layoutKind,
            TableLayoutPanel? rowLayout,
            int rowIndex)
        {
            TitleLabel = new WeakReference<Label>(titleLabel);
            HeaderHost = new WeakReference<Control>(headerHost);
            LayoutKind = layoutKind;
            // Stays null when no row layout was given, which ApplySettings treats as having no row
            // to resize.
            RowLayout = rowLayout is null ? null : new WeakReference<TableLayoutPanel>(rowLayout);
            RowIndex = rowIndex;
        }

        public WeakReference<Label> TitleLabel { get; }
        public WeakReference<Control> HeaderHost { get; }
        public TitleBarLayoutKind LayoutKind { get; }
        public WeakReference<TableLayoutPanel>? RowLayout { get; }
        public int RowIndex { get; }
        public List<Font> OwnedFonts { get; } = [];
        public Font? ManagedFont { get; set; }
        public string ManagedFontFamily { get; set; } = string.Empty;
        public float ManagedFontSize { get; set; }
        public FontStyle ManagedFontStyle { get; set; }
    }
}
