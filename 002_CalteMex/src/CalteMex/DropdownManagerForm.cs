using CalteMex.UI.Dropdowns;
using DropdownListDefinition = CalteMex.UI.Dropdowns.DropdownDefinition;
using DropdownListItem = CalteMex.UI.Dropdowns.DropdownItem;

namespace CalteMex.UI;

/// <summary>
/// Dropdown Manager: the dropdown profiles of a folder (or the one profile file given), their
/// lists, and the values of each list. Every change is saved to the profile at once through
/// DropdownCatalogStore.
/// </summary>
public sealed class DropdownManagerForm : Form
{
    private readonly DropdownCatalogStore _store = new();
    private readonly bool _readOnly;
    private readonly bool _allowListChanges;
    private readonly bool _allowItemChanges;
    private readonly ToolStrip _siteTool = new() { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStrip _leftTool = new() { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStrip _tool = new() { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripComboBox _profiles = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly ListBox _lists = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly ListBox _items = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private SiteDropdownCatalogRoot _root = new();

    public DropdownManagerForm(string dropdownPath, bool readOnly = false, bool allowListChanges = true, bool allowItemChanges = true, string? initialListKey = null)
    {
        _readOnly = readOnly;
        _allowListChanges = allowListChanges && !readOnly;
        _allowItemChanges = allowItemChanges && !readOnly;
        Text = readOnly ? "Dropdown Manager [Read-only]" : "Dropdown Manager";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Size = new Size(900, 600);
        MinimumSize = new Size(640, 400);

        _siteTool.Items.Add(new ToolStripLabel("Profile:"));
        _siteTool.Items.Add(_profiles);
        _leftTool.Items.Add(new ToolStripButton("New list...", null, (_, _) => AddList()) { Enabled = _allowListChanges });
        _leftTool.Items.Add(new ToolStripButton("Delete list", null, (_, _) => DeleteList()) { Enabled = _allowListChanges });
        _tool.Items.Add(new ToolStripButton("Add value...", null, (_, _) => EditItem(null)) { Enabled = _allowItemChanges });
        _tool.Items.Add(new ToolStripButton("Edit value...", null, (_, _) => EditItem(_items.SelectedItem as ItemEntry)) { Enabled = _allowItemChanges });
        _tool.Items.Add(new ToolStripButton("Delete value", null, (_, _) => DeleteItem()) { Enabled = _allowItemChanges });

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 280 };
        split.Panel1.Controls.Add(_lists);
        split.Panel1.Controls.Add(_leftTool);
        split.Panel2.Controls.Add(_items);
        split.Panel2.Controls.Add(_tool);
        Controls.Add(split);
        Controls.Add(_siteTool);

        _profiles.SelectedIndexChanged += (_, _) => LoadProfile();
        _lists.SelectedIndexChanged += (_, _) => ShowItems();
        _items.DoubleClick += (_, _) =>
        {
            if (_allowItemChanges)
                EditItem(_items.SelectedItem as ItemEntry);
        };

        IEnumerable<FossilSiteDropdownFileInfo> files = File.Exists(dropdownPath)
            ? new[] { new FossilSiteDropdownFileInfo { FilePath = dropdownPath, SiteName = Path.GetFileNameWithoutExtension(dropdownPath) } }
            : _store.DiscoverSiteFiles(dropdownPath);
        foreach (FossilSiteDropdownFileInfo file in files)
            _profiles.Items.Add(file);
        if (_profiles.Items.Count > 0)
            _profiles.SelectedIndex = 0;

        if (!string.IsNullOrWhiteSpace(initialListKey))
            _lists.SelectedItem = _lists.Items.Cast<string>().FirstOrDefault(key => key.Equals(initialListKey, StringComparison.OrdinalIgnoreCase));
    }

    private string? ProfilePath => (_profiles.SelectedItem as FossilSiteDropdownFileInfo)?.FilePath;

    private DropdownListDefinition? SelectedList
        => _lists.SelectedItem is string key && _root.Dropdowns.TryGetValue(key, out DropdownListDefinition? list) ? list : null;

    private void LoadProfile()
    {
        _root = ProfilePath == null ? new SiteDropdownCatalogRoot() : _store.Load(ProfilePath);
        _lists.Items.Clear();
        foreach (string key in _root.Dropdowns.Keys.OrderBy(key => key, StringComparer.CurrentCultureIgnoreCase))
            _lists.Items.Add(key);
        if (_lists.Items.Count > 0)
            _lists.SelectedIndex = 0;
        else
            ShowItems();
    }

    private void ShowItems()
    {
        _items.Items.Clear();
        foreach (DropdownListItem item in SelectedList?.Items ?? new List<DropdownListItem>())
            _items.Items.Add(new ItemEntry(item));
    }

    private void Save()
    {
        if (_readOnly || ProfilePath == null)
            return;
        _store.Save(ProfilePath, _root);
    }

    private void AddList()
    {
        string? key = Prompt("New list", "Name of the new dropdown list:", string.Empty);
        if (string.IsNullOrWhiteSpace(key) || ProfilePath == null)
            return;
        if (_root.Dropdowns.Keys.Any(existing => existing.Equals(key, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "A list named '" + key + "' already exists.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _root.Dropdowns[key!] = new DropdownListDefinition();
        Save();
        LoadProfile();
        _lists.SelectedItem = key;
    }

    private void DeleteList()
    {
        if (_lists.SelectedItem is not string key)
            return;
        if (MessageBox.Show(this, "Delete the list '" + key + "' and its values?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        _root.Dropdowns.Remove(key);
        Save();
        LoadProfile();
    }

    /// <summary>A null entry adds a value to the selected list.</summary>
    private void EditItem(ItemEntry? entry)
    {
        DropdownListDefinition? list = SelectedList;
        if (list == null)
            return;
        string? label = Prompt(entry == null ? "Add value" : "Edit value", "Value:", entry?.Item.Label ?? string.Empty);
        if (string.IsNullOrWhiteSpace(label))
            return;

        if (entry == null)
        {
            var item = new DropdownListItem { Label = label!.Trim() };
            item.EnsureId();
            list.Items.Add(item);
        }
        else
        {
            entry.Item.Label = label!.Trim();
        }
        Save();
        ShowItems();
    }

    private void DeleteItem()
    {
        if (SelectedList is not { } list || _items.SelectedItem is not ItemEntry entry)
            return;
        list.Items.Remove(entry.Item);
        Save();
        ShowItems();
    }

    private string? Prompt(string title, string label, string value)
    {
        using var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(420, 110)
        };
        var text = new TextBox { Left = 12, Top = 34, Width = 396, Text = value };
        var ok = new Button { Text = "OK", Left = 232, Top = 70, Width = 84, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 324, Top = 70, Width = 84, DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange(new Control[] { new Label { Text = label, Left = 12, Top = 12, AutoSize = true }, text, ok, cancel });
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK ? text.Text.Trim() : null;
    }

    private sealed class ItemEntry
    {
        public ItemEntry(DropdownListItem item) => Item = item;

        public DropdownListItem Item { get; }

        public override string ToString()
            => !string.IsNullOrWhiteSpace(Item.Label) ? Item.Label! : string.Join(" | ", Item.Fields?.Values ?? Enumerable.Empty<string>());
    }
}
