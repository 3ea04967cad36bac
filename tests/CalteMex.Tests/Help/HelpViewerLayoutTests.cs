using CalteMex.Help.Core;
using CalteMex.Help.WinForms;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Help;

/// <summary>The help viewer as the user sees it: what its strips leave in view.</summary>
public class HelpViewerLayoutTests
{
    [Fact]
    public void The_tabs_and_the_find_boxes_lie_clear_of_the_menu_and_tool_strips()
    {
        using var package = new HelpPackageFixture();
        using var viewer = new HelpViewerForm(HelpRepository.Load(package.Root, cacheRoot: package.CacheRoot), package.Root);
        viewer.Show();
        Pump(TimeSpan.FromMilliseconds(500));

        Rectangle InViewer(Control control) => viewer.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
        ToolStrip[] strips = viewer.Controls.OfType<ToolStrip>().Where(strip => strip is not StatusStrip).ToArray();
        TabControl tabs = All(viewer).OfType<TabControl>().Single();
        tabs.SelectedIndex = 2; // Search, whose find box sits at the top of its page
        Pump(TimeSpan.FromMilliseconds(200));
        TextBox findBox = All(tabs.SelectedTab).OfType<TextBox>().First();
        Assert.Equal(2, strips.Length);
        Assert.All(strips, strip => Assert.False(InViewer(strip).IntersectsWith(InViewer(tabs)), strip.GetType().Name));
        Assert.All(strips, strip => Assert.False(InViewer(strip).IntersectsWith(InViewer(findBox)), strip.GetType().Name));
        Assert.False(InViewer(strips[0]).IntersectsWith(InViewer(strips[1])));

        // The tool strip's Find box is wide enough to type in and no button lies over it.
        ToolStripTextBox quickFind = strips.SelectMany(strip => strip.Items.OfType<ToolStripTextBox>()).Single();
        Assert.True(quickFind.Bounds.Width >= 100, quickFind.Bounds.ToString());
        Assert.All(quickFind.Owner.Items.Cast<ToolStripItem>().Where(item => item != quickFind), item => Assert.False(item.Bounds.IntersectsWith(quickFind.Bounds), item.Text));
        viewer.Close();
    }
}
