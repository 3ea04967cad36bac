using System.Reflection;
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

    [Fact]
    public void A_link_to_a_section_stays_on_the_page_or_opens_its_topic()
    {
        using var package = new HelpPackageFixture();
        using var viewer = new HelpViewerForm(HelpRepository.Load(package.Root, cacheRoot: package.CacheRoot), package.Root);
        viewer.Show();
        Pump(TimeSpan.FromMilliseconds(500));
        WebBrowser browser = All(viewer).OfType<WebBrowser>().Single();

        // Mono's WebBrowser loads nothing, so the end of the welcome page's load is raised here, and
        // the user's clicks on links reach the viewer's Navigating handler as the control would send them.
        typeof(WebBrowser).GetMethod("OnDocumentCompleted", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(browser, new object[] { new WebBrowserDocumentCompletedEventArgs(browser.Url) });
        WebBrowserNavigatingEventArgs Click(string link)
        {
            var args = new WebBrowserNavigatingEventArgs(new Uri(new Uri(package.Root + Path.DirectorySeparatorChar).AbsoluteUri + link), "");
            typeof(HelpViewerForm).GetMethod("BrowserOnNavigating", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(viewer, new object[] { browser, args });
            return args;
        }

        Assert.False(Click("index.htm#welcome").Cancel);
        Assert.Equal("index.htm", viewer.CurrentTopicFile);
        Assert.True(Click("storage.htm#moving").Cancel);
        Assert.Equal("storage.htm", viewer.CurrentTopicFile);
        viewer.Close();
    }
}
