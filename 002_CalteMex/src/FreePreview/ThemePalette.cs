/*
 * Turns a ThemeProfile's color strings into concrete colors, using a Windows system color for each
 * entry that is blank or cannot be parsed, and can write the colors back to a profile as hex
 * strings. FromProfile parses every string through ParseColor, resolving the border colors first
 * so that later borders can fall back to earlier ones, then hands the finished palette to
 * ColorRegistry before returning it. Colors for alternating grid rows, grid headers and text on
 * accent or selection surfaces are not stored; Blend and ContrastOn recompute them on each read. A
 * static helper also maps theme image layouts onto WinForms layouts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Theming;

namespace FreePreview;

/// <summary>
/// Color palette derived from a ThemeProfile for application of theme to FOSSIL.
/// </summary>
internal sealed class ThemePalette
{
    public required Color ApplicationBackground { get; init; }
    public required Color MdiWorkspace { get; init; }
    public required Color Surface { get; init; }
    public required Color RaisedSurface { get; init; }
    public required Color InputSurface { get; init; }
    public required Color HoverSurface { get; init; }
    public required Color ReadOnlySurface { get; init; }

    public required Color PrimaryText { get; init; }
    public required Color SecondaryText { get; init; }
    public required Color DisabledText { get; init; }

    public required Color Border { get; init; }
    public required Color InputBorder { get; init; }
    public required Color WindowBorder { get; init; }
    public required Color MdiWorkspaceBorder { get; init; }
    public required Color MdiFormBorder { get; init; }
    public required Color SubtleBorder { get; init; }

    public required Color Accent { get; init; }
    public required Color AccentBright { get; init; }
    public required Color Selection { get; init; }
    public required Color LinkColor { get; init; }

    public required bool IsDark { get; init; }
    public required bool UseRoundedCorners { get; init; }
    public required bool ShowInputBorders { get; init; }
    public required bool ShowControlPanelBorders { get; init; }

    public static ThemePalette FromProfile(ThemeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile, nameof(profile));

        // The borders are resolved before the object initializer because InputBorder and
        // WindowBorder fall back to Border, MdiWorkspaceBorder falls back to SubtleBorder, and
        // MdiFormBorder falls back to WindowBorder. A profile that sets only Border therefore gets
        // that same color for InputBorder, WindowBorder and MdiFormBorder.
        Color border = ParseColor(profile.Border, SystemColors.ControlDark);
        Color inputBorder = ParseColor(profile.InputBorder, border);
        Color windowBorder = ParseColor(profile.WindowBorder, border);
        Color subtleBorder = ParseColor(profile.SubtleBorder, SystemColors.ControlLight);

        Color mdiWorkspaceBorder = ParseColor(profile.MdiWorkspaceBorder, subtleBorder);
        Color mdiFormBorder = ParseColor(profile.MdiFormBorder, windowBorder);

        ThemePalette palette = new()
        {
            ApplicationBackground = ParseColor(profile.ApplicationBackground, SystemColors.Control),
            MdiWorkspace = ParseColor(profile.MdiWorkspace, SystemColors.AppWorkspace),
            Surface = ParseColor(profile.Surface, SystemColors.Control),
            RaisedSurface = ParseColor(profile.RaisedSurface, SystemColors.ControlLight),
            InputSurface = ParseColor(profile.InputSurface, SystemColors.Window),
            HoverSurface = ParseColor(profile.HoverSurface, SystemColors.ControlLightLight),
            ReadOnlySurface = ParseColor(profile.ReadOnlySurface, SystemColors.Control),

            PrimaryText = ParseColor(profile.PrimaryText, SystemColors.ControlText),
            SecondaryText = ParseColor(profile.SecondaryText, SystemColors.GrayText),
            DisabledText = ParseColor(profile.DisabledText, SystemColors.GrayText),

            Border = border,
            InputBorder = inputBorder,
            WindowBorder = windowBorder,
            MdiWorkspaceBorder = mdiWorkspaceBorder,
            MdiFormBorder = mdiFormBorder,
            SubtleBorder = subtleBorder,

            Accent = ParseColor(profile.Accent, SystemColors.Highlight),
            AccentBright = ParseColor(profile.AccentBright, SystemColors.HotTrack),
            Selection = ParseColor(profile.Selection, SystemColors.Highlight),
            LinkColor = ParseColor(profile.LinkColor, SystemColors.HotTrack),

            IsDark = profile.IsDark,
            UseRoundedCorners = profile.UseRoundedCorners,
            ShowInputBorders = profile.ShowInputBorders,
            ShowControlPanelBorders = profile.ShowControlPanelBorders,
        };

        // This call must come after every init property is set, because RegisterColors reads all
        // the stored colors and also the computed AlternatingSurface, HeaderSurface and
        // OnAccentText. Each call adds to one shared static set, and this code never removes
        // anything from it.
        ColorRegistry.RegisterColors(palette);
        return palette;
    }

    /// <summary>
    /// Alternating-row background for DataGridView. Blends InputSurface toward
    /// RaisedSurface so it reads as a half-step between base and raised.
    /// </summary>
    public Color AlternatingSurface
    {
        get
        {
            // Each channel is 62% InputSurface plus 38% RaisedSurface. For example, a white input
            // surface (255) and a raised surface of 200 give 255*0.62 + 200*0.38 = 234.1, which
            // rounds to 234.
            return Blend(InputSurface, RaisedSurface, 0.38);
        }
    }

    /// <summary>
    /// DataGridView column-header background. Lifts the raised surface toward the
    /// accent color so headers read as structural elements, while keeping
    /// the surface's family.
    /// </summary>
    public Color HeaderSurface
    {
        get
        {
            // Each channel moves 18% of the way from RaisedSurface toward Accent, so the header
            // stays close to the raised surface.
            return Blend(RaisedSurface, Accent, 0.18);
        }
    }

    /// <summary>
    /// Text drawn on top of an Accent-colored surface (e.g., button text on
    /// an accent button, tab header label on a selected accent tab). Dark themes
    /// use the primary text color; light themes pick near-black or near-white
    /// by accent luminance.
    /// </summary>
    public Color OnAccentText
    {
        get
        {
            // In dark themes PrimaryText is returned no matter how light the accent is, so the
            // luminance check applies only to light themes.
            if (IsDark)
            {
                return PrimaryText;
            }
            return ContrastOn(Accent);
        }
    }

    /// <summary>
    /// Text drawn on top of a Selection-colored surface (selected cells,
    /// selected list items, etc.). Luminance-based contrast picker
    /// against the selection color.
    /// </summary>
    public Color SelectionText
    {
        get
        {
            return ContrastOn(Selection);
        }
    }

    /// <summary>
    /// ToHex writes only RGB, so any alpha in a palette color is lost when it is written back. Of
    /// the four flags, only ShowInputBorders and ShowControlPanelBorders are copied.
    /// </summary>
    public void ApplyToProfile(ThemeProfile profile)
    {
        profile.ApplicationBackground = ToHex(ApplicationBackground);
        profile.MdiWorkspace = ToHex(MdiWorkspace);
        profile.Surface = ToHex(Surface);
        profile.RaisedSurface = ToHex(RaisedSurface);
        profile.InputSurface = ToHex(InputSurface);
        profile.HoverSurface = ToHex(HoverSurface);
        profile.ReadOnlySurface = ToHex(ReadOnlySurface);

        profile.PrimaryText = ToHex(PrimaryText);
        profile.SecondaryText = ToHex(SecondaryText);
        profile.DisabledText = ToHex(DisabledText);

        profile.Border = ToHex(Border);
        profile.InputBorder = ToHex(InputBorder);
        profile.ShowInputBorders = ShowInputBorders;
        profile.ShowControlPanelBorders = ShowControlPanelBorders;
        profile.WindowBorder = ToHex(WindowBorder);
        profile.MdiWorkspaceBorder = ToHex(MdiWorkspaceBorder);
        profile.MdiFormBorder = ToHex(MdiFormBorder);
        profile.SubtleBorder = ToHex(SubtleBorder);

        profile.Accent = ToHex(Accent);
        profile.AccentBright = ToHex(AccentBright);
        profile.Selection = ToHex(Selection);
        profile.LinkColor = ToHex(LinkColor);
    }

    /// <summary>
    /// A value starting with "System:" names a SystemColors property, with the prefix and the name
    /// both matched without regard to case, so "system: highlight" gives SystemColors.Highlight.
    /// Any other value is parsed by ColorTranslator.FromHtml. Null, blank, unknown or unparsable
    /// input returns the fallback and does not throw.
    /// </summary>
    public static Color ParseColor(string? source, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return fallback;
        }

        string trimmed = source.Trim();
        if (trimmed.StartsWith("System:", StringComparison.OrdinalIgnoreCase))
        {
            string systemName = trimmed.Substring("System:".Length).Trim();
            try
            {
                System.Reflection.PropertyInfo? prop = typeof(
                    SystemColors
                ).GetProperty(
                    systemName,
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.IgnoreCase
                );
                // A property that exists but is not of type Color is treated as an unknown name,
                // and the method falls through to the fallback.
                if (prop is not null && prop.PropertyType == typeof(Color))
                {
                    object? value = prop.GetValue(null);
                    if (value is Color color)
                    {
                        return color;
                    }
                }
            }
            catch
            {
                // Any exception from the reflection lookup or the property read is swallowed, and
                // the fallback is returned.
                return fallback;
            }
            return fallback;
        }

        try
        {
            // FromHtml accepts hex forms and named colors and throws on other text; the catch
            // turns that into the fallback.
            return ColorTranslator.FromHtml(trimmed);
        }
        catch
        {
            return fallback;
        }
    }

    public static string ToHex(Color color)
    {
        // For example, Color.FromArgb(128, 30, 144, 255) becomes "#1E90FF" and its alpha of 128 is
        // dropped.
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    public static Color Blend(Color a, Color b, double ratio)
    {
        // The ratio is clamped, so 0 or less returns a's channels and 1 or more returns b's. Each
        // result is a weighted average of two values in the 0–255 range, so it stays in that range
        // and Color.FromArgb accepts it.
        ratio = Math.Clamp(ratio, 0.0, 1.0);
        double inverse = 1.0 - ratio;

        int alpha = (int)Math.Round(a.A * inverse + b.A * ratio);
        int red = (int)Math.Round(a.R * inverse + b.R * ratio);
        int green = (int)Math.Round(a.G * inverse + b.G * ratio);
        int blue = (int)Math.Round(a.B * inverse + b.B * ratio);

        return Color.FromArgb(alpha, red, green, blue);
    }

    public static ImageLayout ToImageLayout(ThemeImageLayout layout)
    {
        // Any value without its own case, including ThemeImageLayout.None, maps to
        // ImageLayout.None.
        return layout switch
        {
            ThemeImageLayout.Tile => ImageLayout.Tile,
            ThemeImageLayout.Center => ImageLayout.Center,
            ThemeImageLayout.Stretch => ImageLayout.Stretch,
            ThemeImageLayout.Zoom => ImageLayout.Zoom,
            _ => ImageLayout.None,
        };
    }

    private static Color ContrastOn(Color background)
    {
        // The luminance weights are the standard Rec. 601 luma weights, scaled to 0–1. Pure blue
        // (0,0,255) gives 0.114, which is at or below 0.58, so the result is WhiteSmoke. Yellow
        // (255,255,0) gives 0.886, so the result is the near-black (25,25,25).
        double luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255.0;
        if (luminance > 0.58)
        {
            return Color.FromArgb(25, 25, 25);
        }
        return Color.WhiteSmoke;
    }
}
