/*
 * Carries the theme active before and the theme active after a change, for SelectedThemeChanged.
 */
namespace CalteMex.Theming;

public sealed class ApplicationThemeChangedEventArgs : EventArgs
{
    public ApplicationThemeChangedEventArgs(CalteMexTheme previousTheme, CalteMexTheme selectedTheme)
    {
        PreviousTheme = previousTheme;
        SelectedTheme = selectedTheme;
    }

    public CalteMexTheme PreviousTheme { get; }

    public CalteMexTheme SelectedTheme { get; }
}
