using CalteMex.Help.WinForms;

namespace CalteMex.UI;

/// <summary>
/// F1 help for tool windows built on tabs: each tab page opens its own topic, and the tab strip
/// opens the topic of the tab shown. Pages are matched by their title.
/// </summary>
public static class ToolTabContextHelp
{
    public sealed record TabHelp(int TopicId, string Title);

    public static void Configure(Form form, TabControl tabs, IReadOnlyDictionary<string, TabHelp> topics)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(tabs);
        ArgumentNullException.ThrowIfNull(topics);

        foreach (TabPage page in tabs.TabPages)
        {
            if (topics.TryGetValue(page.Text, out TabHelp? help))
            {
                HtmlHelpService.SetContext(page, help.TopicId);
                page.ToolTipText = "Press F1 for help on " + help.Title + ".";
            }
        }
        tabs.ShowToolTips = true;

        void FollowSelectedTab()
        {
            if (tabs.SelectedTab is { } page && topics.TryGetValue(page.Text, out TabHelp? help))
                HtmlHelpService.SetContext(tabs, help.TopicId);
        }

        tabs.SelectedIndexChanged += (_, _) => FollowSelectedTab();
        FollowSelectedTab();
    }
}
