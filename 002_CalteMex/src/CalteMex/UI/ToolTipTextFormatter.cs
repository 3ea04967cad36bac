namespace CalteMex.UI
{
    /// <summary>
    /// The program's controls name the help core's tooltip wrapper as CalteMex.UI.ToolTipTextFormatter;
    /// this passes their calls on to it.
    /// </summary>
    public static class ToolTipTextFormatter
    {
        public static string Wrap(string? text, int maxLineLength = CalteMex.Help.Core.ToolTipTextFormatter.DefaultLineLength)
            => CalteMex.Help.Core.ToolTipTextFormatter.Wrap(text, maxLineLength);
    }
}
