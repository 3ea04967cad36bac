using System.Reflection;
using CalteMex.Distribution;
using CalteMex.Storage;

namespace CalteMex.Tests.MainWindow;

/// <summary>The main window started on a temp data folder, like the portable program on first start.</summary>
[Collection("CalteMex data folder")]
public sealed class MainWindowTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "caltemex-main-" + Guid.NewGuid().ToString("N"));

    public MainWindowTests()
    {
        CalteMexPaths.DataRoot = Path.Combine(_root, "CalteMexData");
        CalteMexStoragePaths.Reload();
        Assert.True(CalteMexPaths.TryEnsureWritableLayout(out string error), error);
        CalteMexStoragePaths.EnsureFreeLocalStorageReady();
    }

    public void Dispose()
    {
        CalteMexPaths.DataRoot = null!;
        CalteMexStoragePaths.Reload();
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    [Fact]
    public void Each_top_menu_holds_its_items_and_every_command_has_a_handler()
    {
        using var form = new CalteMex.MainForm();
        var menus = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().ToDictionary(item => item.Text.Replace("&", string.Empty));

        Assert.Equal(new[] { "File", "Collection", "Search", "View", "Tools", "Resources", "Window", "Help" }, menus.Keys);
        AssertHolds(menus["File"], "New specimen record...", "Import", "Export / Share", "Print", "Open selected JSON", "Delete selected specimens", "Exit");
        AssertHolds(menus["Collection"], "Select collection", "New Collection Wizard...", "Modify Collection...", "Collection Manager...", "Specimens", "Sites", "Sort index", "Backup & Restore");
        AssertHolds(menus["Search"], "Search collection...", "Full-text search...", "Find specimen by QR / Barcode (Camera)...");
        AssertHolds(menus["View"], "Profile", "Appearance", "Classification view", "Collection map...", "Collection Explorer...", "Collection Analytics & Health...");
        AssertHolds(menus["Tools"], "Data Managers", "Analysis", "Record History", "Options...");
        AssertHolds(Child(menus["Tools"], "Data Managers"), "Taxonomy Manager...", "Taxon Key Builder (PBDB)...", "Dropdown Manager...", "Geological Information Manager...", "Inventory Manager...");
        AssertHolds(menus["Window"], "Cascade", "Tile Horizontal", "Tile Vertical", "Close all");
        AssertHolds(menus["Help"], "CalteMex Help", "Compare Free / Pro features...", "Check for signed updates...", "About");
        Assert.Contains(menus["Resources"].DropDownItems.OfType<ToolStripMenuItem>(), item => item.Text == "Manage resources...");

        // A command joined to no handler would do nothing when clicked.
        foreach (ToolStripMenuItem top in menus.Values)
            foreach (ToolStripMenuItem leaf in Leaves(top))
                Assert.True(HasClickHandler(leaf), "No handler for " + top.Text + " > " + leaf.Text);
    }

    private static void AssertHolds(ToolStripMenuItem menu, params string[] texts)
    {
        string[] present = menu.DropDownItems.OfType<ToolStripMenuItem>().Select(item => item.Text.Replace("&&", "&").Replace("&", string.Empty).Split(new[] { "   [" }, StringSplitOptions.None)[0]).ToArray();
        foreach (string text in texts)
            Assert.Contains(text.Replace("&", string.Empty), present);
    }

    private static ToolStripMenuItem Child(ToolStripMenuItem menu, string text)
        => menu.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == text);

    private static IEnumerable<ToolStripMenuItem> Leaves(ToolStripMenuItem menu)
    {
        foreach (ToolStripMenuItem item in menu.DropDownItems.OfType<ToolStripMenuItem>())
        {
            if (item.DropDownItems.Count > 0)
            {
                foreach (ToolStripMenuItem leaf in Leaves(item))
                    yield return leaf;
            }
            else if (item.Enabled && !item.CheckOnClick && item.Text != "Select collection")
            {
                // Check-on-click items act through CheckedChanged, and the collection list fills
                // itself when it opens.
                yield return item;
            }
        }
    }

    /// <summary>Reads the Click entry of the item's event list (.NET Framework and Mono name its key differently).</summary>
    private static bool HasClickHandler(ToolStripItem item)
    {
        var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component)
            .GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(item)!;
        foreach (string name in new[] { "EventClick", "ClickEvent" })
        {
            object? key = typeof(ToolStripItem).GetField(name, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            if (key != null)
                return events[key] != null;
        }
        return false;
    }
}
