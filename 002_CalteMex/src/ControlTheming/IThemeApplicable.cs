using System.Windows.Forms;

namespace ControlTheming
{
    /// <summary>
    /// One way of styling controls and menu items for a theme; ApplicationThemeManager picks the
    /// implementation that matches the selected theme.
    /// </summary>
    internal interface IThemeApplicable
    {
        CalteMex.Theming.CalteMexTheme CurrentTheme { get; }

        void ApplyTheme(Control control);

        void ApplyTheme(ToolStripItem item);
    }
}
