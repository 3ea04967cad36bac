/*
 * Holds one user-editable theme as a JSON-serialisable record: an identity, display text, layout
 * flags, image paths and colour slots stored as strings, many defaulting to "System:" names of
 * Windows system colours. Normalize fills missing or blank values and then passes the colours
 * through ThemePalette, building a palette from the profile and writing it back, so a profile
 * should be normalised after loading or editing. Clone copies a profile, optionally as a renamed
 * duplicate with a fresh Id. The static factories get built-in profiles from ThemeCatalog or build
 * a fallback from the current system colours.
 */
using System;
using System.Drawing;
using System.Text.Json.Serialization;
using App.Dialogs;
using FreePreview;

namespace CalteMex.Theming;

public sealed class ThemeProfile
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. Every new instance starts with a unique
    /// Id, including one the JSON deserialiser creates before it sets properties, where a stored Id
    /// then overwrites it.
    /// </summary>
    [JsonPropertyName("Id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("Name")]
    public string Name { get; set; } = "New CalteMex theme";

    [JsonPropertyName("Description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("FontFamily")]
    public string FontFamily { get; set; } = string.Empty;

    [JsonPropertyName("IsDark")]
    public bool IsDark { get; set; }

    [JsonPropertyName("UseRoundedCorners")]
    public bool UseRoundedCorners { get; set; }

    [JsonPropertyName("UseTextureOnUserControls")]
    public bool UseTextureOnUserControls { get; set; }

    [JsonPropertyName("FitTextureToControl")]
    public bool FitTextureToControl { get; set; } = true;

    [JsonPropertyName("TextureImagePath")]
    public string TextureImagePath { get; set; } = string.Empty;

    [JsonPropertyName("TextureLayout")]
    public ThemeImageLayout TextureLayout { get; set; } = ThemeImageLayout.Stretch;

    [JsonPropertyName("MdiBackgroundImagePath")]
    public string MdiBackgroundImagePath { get; set; } = string.Empty;

    [JsonPropertyName("MdiBackgroundLayout")]
    public ThemeImageLayout MdiBackgroundLayout { get; set; } = ThemeImageLayout.Zoom;

    /// <summary>
    /// Colour slots hold text rather than Color; ThemePalette.FromProfile turns them into the Color
    /// values that painting uses, and values such as "System:Control" name a system colour.
    /// </summary>
    [JsonPropertyName("ApplicationBackground")]
    public string ApplicationBackground { get; set; } = "System:Control";

    [JsonPropertyName("MdiWorkspace")]
    public string MdiWorkspace { get; set; } = "System:AppWorkspace";

    [JsonPropertyName("Surface")]
    public string Surface { get; set; } = "System:Control";

    [JsonPropertyName("RaisedSurface")]
    public string RaisedSurface { get; set; } = "System:ControlLight";

    [JsonPropertyName("InputSurface")]
    public string InputSurface { get; set; } = "System:Window";

    [JsonPropertyName("HoverSurface")]
    public string HoverSurface { get; set; } = "System:ControlLightLight";

    [JsonPropertyName("ReadOnlySurface")]
    public string ReadOnlySurface { get; set; } = "System:Control";

    [JsonPropertyName("PrimaryText")]
    public string PrimaryText { get; set; } = "System:ControlText";

    [JsonPropertyName("SecondaryText")]
    public string SecondaryText { get; set; } = "System:GrayText";

    [JsonPropertyName("DisabledText")]
    public string DisabledText { get; set; } = "System:GrayText";

    [JsonPropertyName("Border")]
    public string Border { get; set; } = "System:ControlDark";

    /// <summary>
    /// InputBorder and the window and MDI border slots below start empty instead of naming a
    /// colour; of these, Normalize only guarantees that InputBorder is non-null before the palette
    /// pass.
    /// </summary>
    [JsonPropertyName("InputBorder")]
    public string InputBorder { get; set; } = string.Empty;

    [JsonPropertyName("ShowInputBorders")]
    public bool ShowInputBorders { get; set; } = true;

    [JsonPropertyName("ShowControlPanelBorders")]
    public bool ShowControlPanelBorders { get; set; }

    [JsonPropertyName("WindowBorder")]
    public string WindowBorder { get; set; } = string.Empty;

    [JsonPropertyName("MdiWorkspaceBorder")]
    public string MdiWorkspaceBorder { get; set; } = string.Empty;

    [JsonPropertyName("MdiFormBorder")]
    public string MdiFormBorder { get; set; } = string.Empty;

    [JsonPropertyName("SubtleBorder")]
    public string SubtleBorder { get; set; } = "System:ControlLight";

    [JsonPropertyName("Accent")]
    public string Accent { get; set; } = "System:Highlight";

    [JsonPropertyName("AccentBright")]
    public string AccentBright { get; set; } = "System:HotTrack";

    [JsonPropertyName("Selection")]
    public string Selection { get; set; } = "System:Highlight";

    [JsonPropertyName("LinkColor")]
    public string LinkColor { get; set; } = "System:HotTrack";

    /// <summary>
    /// Anything that formats a profile as text, such as a list control's default item display,
    /// shows its Name.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// MemberwiseClone is a shallow copy, but every member is a string, bool or enum, so the copy
    /// can be edited without affecting the source. Without createNewIdentity both share the same
    /// Id; with it the copy gets a new Id and " Copy" is appended, so "Graphite" becomes "Graphite
    /// Copy".
    /// </summary>
    public ThemeProfile Clone(bool createNewIdentity = false)
    {
        ThemeProfile clone = (ThemeProfile)MemberwiseClone();
        if (createNewIdentity)
        {
            clone.Id = Guid.NewGuid().ToString("N");
            clone.Name = Name + " Copy";
        }

        return clone;
    }

    /// <summary>
    /// Fixes the profile in place so it holds values that a JSON file might leave null or blank.
    /// Example: Name "  Dusk " becomes "Dusk", and a blank or whitespace Name becomes "Custom
    /// CalteMex theme".
    /// </summary>
    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            Id = Guid.NewGuid().ToString("N");
        }

        Name = string.IsNullOrWhiteSpace(Name) ? "Custom CalteMex theme" : Name.Trim();
        Description ??= string.Empty;
        FontFamily = FontFamily?.Trim() ?? string.Empty;
        InputBorder ??= string.Empty;
        TextureImagePath ??= string.Empty;
        MdiBackgroundImagePath ??= string.Empty;

        // A set MDI image path whose layout is None is switched to Zoom, so the image has a layout
        // that places it. The texture gets the same treatment, to Stretch, only when texturing of
        // user controls is switched on.
        if (!string.IsNullOrWhiteSpace(MdiBackgroundImagePath) && MdiBackgroundLayout == ThemeImageLayout.None)
        {
            MdiBackgroundLayout = ThemeImageLayout.Zoom;
        }

        if (UseTextureOnUserControls && !string.IsNullOrWhiteSpace(TextureImagePath) && TextureLayout == ThemeImageLayout.None)
        {
            TextureLayout = ThemeImageLayout.Stretch;
        }

        // Must run after the repairs above, because the palette is built from the repaired values.
        // Writing it back replaces the colour strings with whatever ApplyToProfile produces.
        ThemePalette.FromProfile(this).ApplyToProfile(this);
    }

    /// <summary>
    /// Returns whatever ThemeCatalog.FindProfile gives for the requested theme, so the catalog
    /// decides the content.
    /// </summary>
    public static ThemeProfile CreateBuiltIn(CalteMexTheme theme)
    {
        return ThemeCatalog.FindProfile(theme);
    }

    public static ThemeProfile CreateGraphiteBuiltIn()
    {
        return CreateBuiltIn(CalteMexTheme.CalteMexGraphite);
    }

    public static ThemeProfile CreateDefaultBuiltInTemplate()
    {
        return ThemeCatalog.GetDefaultProfile();
    }

    /// <summary>
    /// Unlike the "System:" defaults, every colour here is read from SystemColors when this runs
    /// and stored through ThemePalette.ToHex, so the profile keeps those values even if system
    /// colours change later. Both image paths are empty and both layouts None, so no images are
    /// applied.
    /// </summary>
    internal static ThemeProfile CreateFallbackProfile() => new()
    {
        Id = "builtin-system-fallback",
        Name = "Regular Windows",
        Description = "Windows system colours and standard WinForms visual styling.",
        FontFamily = string.Empty,
        IsDark = false,
        UseRoundedCorners = false,
        UseTextureOnUserControls = false,
        FitTextureToControl = true,
        TextureImagePath = string.Empty,
        TextureLayout = ThemeImageLayout.None,
        MdiBackgroundImagePath = string.Empty,
        MdiBackgroundLayout = ThemeImageLayout.None,
        ApplicationBackground = ThemePalette.ToHex(SystemColors.Control),
        MdiWorkspace = ThemePalette.ToHex(SystemColors.AppWorkspace),
        Surface = ThemePalette.ToHex(SystemColors.Control),
        RaisedSurface = ThemePalette.ToHex(SystemColors.ControlLight),
        InputSurface = ThemePalette.ToHex(SystemColors.Window),
        HoverSurface = ThemePalette.ToHex(SystemColors.ControlLightLight),
        ReadOnlySurface = ThemePalette.ToHex(SystemColors.Control),
        PrimaryText = ThemePalette.ToHex(SystemColors.ControlText),
        SecondaryText = ThemePalette.ToHex(SystemColors.GrayText),
        DisabledText = ThemePalette.ToHex(SystemColors.GrayText),
        Border = ThemePalette.ToHex(SystemColors.ControlDark),
        InputBorder = ThemePalette.ToHex(SystemColors.WindowFrame),
        ShowInputBorders = true,
        ShowControlPanelBorders = false,
        WindowBorder = ThemePalette.ToHex(SystemColors.ControlDark),
        MdiWorkspaceBorder = ThemePalette.ToHex(SystemColors.ControlDark),
        MdiFormBorder = ThemePalette.ToHex(SystemColors.ControlDark),
        SubtleBorder = ThemePalette.ToHex(SystemColors.ControlLight),
        Accent = ThemePalette.ToHex(SystemColors.Highlight),
        AccentBright = ThemePalette.ToHex(SystemColors.HotTrack),
        Selection = ThemePalette.ToHex(SystemColors.Highlight),
        LinkColor = ThemePalette.ToHex(SystemColors.HotTrack)
    };
}
