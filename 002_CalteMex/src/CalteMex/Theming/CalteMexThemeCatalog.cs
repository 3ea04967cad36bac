using App.Dialogs;

namespace CalteMex.Theming;

/// <summary>One built-in theme as the theme lists show it.</summary>
public sealed record CalteMexThemeDefinition(CalteMexTheme Id, string Name, string Description);

/// <summary>
/// The built-in themes (from ThemeAssets/BuiltInThemes.json through App.Dialogs.ThemeCatalog, in
/// catalogue order) and the rule that keeps a stored theme value usable.
/// </summary>
public static class CalteMexThemeCatalog
{
    public static IReadOnlyList<CalteMexThemeDefinition> BuiltIn =>
        ThemeCatalog.All
            .Select(entry => new CalteMexThemeDefinition(entry.Theme, entry.Profile.Name, entry.Profile.Description ?? string.Empty))
            .ToList();

    /// <summary>
    /// Custom and every built-in theme stay as they are; a value that names no theme (an old or
    /// hand-edited settings file) becomes the default template theme.
    /// </summary>
    public static CalteMexTheme Normalize(CalteMexTheme theme) =>
        theme == CalteMexTheme.Custom || ThemeCatalog.IsSelectableTheme(theme)
            ? theme
            : ThemeCatalog.DefaultCustomTemplateTheme;
}
