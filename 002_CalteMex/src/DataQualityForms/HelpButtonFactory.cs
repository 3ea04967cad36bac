using CalteMex.Help.WinForms;
using CalteMex.Help.Core;

namespace DataQualityForms;

/// <summary>Builds the "?" button that opens a help topic for a data-quality dialog.</summary>
internal static class HelpButtonFactory
{
    public static Button CreateHelpButton(Control owner, int contextId, string tooltip)
    {
        var button = new Button
        {
            Text = "?",
            Width = 34,
            Height = 28,
            TabStop = false,
            AccessibleName = tooltip
        };
        button.Click += (_, _) => HtmlHelpService.ShowContext(owner, contextId);
        var toolTip = new ToolTip();
        toolTip.SetToolTip(button, ToolTipTextFormatter.Wrap(tooltip, 72));
        button.Disposed += (_, _) => toolTip.Dispose();
        HtmlHelpService.SetContext(button, contextId);
        return button;
    }
}
