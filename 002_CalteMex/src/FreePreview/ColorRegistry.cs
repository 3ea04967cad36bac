using System.Collections.Generic;
using System.Drawing;

namespace FreePreview;

/// <summary>
/// Registry of every color produced by a theme palette. Other code can ask
/// whether a given color is one of the known theme colors.
/// </summary>
internal static class ColorRegistry
{
    /// <summary>
    /// Registration and lookup share this lock, so calls from several threads don't corrupt the
    /// set.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Colors are stored as ARGB ints, so a system color and a literal with the same ARGB value
    /// count as the same color.
    /// </summary>
    private static readonly HashSet<int> KnownColors = new HashSet<int>();

    /// <summary>
    /// Register a complete palette as known. Called from
    /// ThemePalette.FromProfile before the palette is returned.
    /// </summary>
    public static void RegisterColors(ThemePalette palette)
    {
        lock (SyncRoot)
        {
            KnownColors.Add(palette.ApplicationBackground.ToArgb());
            KnownColors.Add(palette.MdiWorkspace.ToArgb());
            KnownColors.Add(palette.Surface.ToArgb());
            KnownColors.Add(palette.RaisedSurface.ToArgb());
            KnownColors.Add(palette.InputSurface.ToArgb());
            KnownColors.Add(palette.HoverSurface.ToArgb());
            KnownColors.Add(palette.ReadOnlySurface.ToArgb());

            KnownColors.Add(palette.PrimaryText.ToArgb());
            KnownColors.Add(palette.SecondaryText.ToArgb());
            KnownColors.Add(palette.DisabledText.ToArgb());

            KnownColors.Add(palette.Border.ToArgb());
            KnownColors.Add(palette.InputBorder.ToArgb());
            KnownColors.Add(palette.WindowBorder.ToArgb());
            KnownColors.Add(palette.MdiWorkspaceBorder.ToArgb());
            KnownColors.Add(palette.MdiFormBorder.ToArgb());
            KnownColors.Add(palette.SubtleBorder.ToArgb());

            KnownColors.Add(palette.Accent.ToArgb());
            KnownColors.Add(palette.AccentBright.ToArgb());
            KnownColors.Add(palette.Selection.ToArgb());
            KnownColors.Add(palette.LinkColor.ToArgb());

            // Derived colors are computed from the palette's current values at the moment of
            // registration. Adding a color that is already present has no effect.
            KnownColors.Add(palette.AlternatingSurface.ToArgb());
            KnownColors.Add(palette.HeaderSurface.ToArgb());
            KnownColors.Add(palette.OnAccentText.ToArgb());
        }
    }

    /// <summary>
    /// Matches on the full ARGB value, so the alpha must match as well as the RGB.
    /// </summary>
    public static bool ContainsColor(Color c)
    {
        lock (SyncRoot)
        {
            return KnownColors.Contains(c.ToArgb());
        }
    }
}
