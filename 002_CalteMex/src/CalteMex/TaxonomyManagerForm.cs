/*
 * Shows a dialog that lists the .json taxonomy profiles in one folder and the taxa of the selected
 * profile as a tree, and lets the user import into a profile or delete one. A change of list
 * selection copies the profile name into the import box and rebuilds the tree through
 * ShowSelectedProfile. Import and delete both end by calling LoadProfiles, which re-reads the
 * folder and reselects a profile, so the list and tree are rebuilt from the files on disk. Both
 * also set TaxonomyOrSpecimensChanged, which stays readable after the dialog closes.
 */
using CalteMex.Entities;

namespace CalteMex;

/// <summary>
/// Lists the taxonomy profiles of the collection's taxonomy folder and the taxa of the selected
/// one, and imports or removes profiles. TaxonomyOrSpecimensChanged tells the main window to
/// reload the open specimens afterwards.
/// </summary>
internal sealed class TaxonomyManagerForm : Form
{
    /// <summary>
    /// The folder may not exist yet; LoadProfiles then shows an empty list, and ImportProfile
    /// creates the folder before writing into it.
    /// </summary>
    private readonly string _taxonomyFolder;
    private readonly ListBox _profiles = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TreeView _taxa = new() { Dock = DockStyle.Fill, HideSelection = false };
    private readonly Label _summary = new() { Dock = DockStyle.Bottom, Height = 24, ForeColor = SystemColors.GrayText };
    /// <summary>
    /// Serves as the import target: selecting a profile overwrites it with that profile's name, and
    /// the user can type a new name instead.
    /// </summary>
    private readonly TextBox _profileName = new() { Width = 220, Text = "New_Taxonomy_Profile" };

    public TaxonomyManagerForm(string taxonomyFolder)
    {
        _taxonomyFolder = taxonomyFolder;
        Text = "Taxonomy Manager";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Size = new Size(1000, 680);
        MinimumSize = new Size(700, 450);

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 280 };
        split.Panel1.Controls.Add(_profiles);
        // The Top label is added after the Fill list because WinForms lays out the last-added
        // docked control first; in this order the label takes the top strip and the list fills
        // what is left.
        split.Panel1.Controls.Add(new Label { Dock = DockStyle.Top, Height = 22, Text = "Taxonomy profiles" });
        split.Panel2.Controls.Add(_taxa);
        split.Panel2.Controls.Add(_summary);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
        var delete = new Button { Text = "Delete profile", AutoSize = true };
        var lineage = new Button { Text = "Import lineage...", AutoSize = true };
        var pbdb = new Button { Text = "Import from PBDB...", AutoSize = true };
        // With RightToLeft flow the first control added sits furthest right, so the row reads from
        // the left as the label, the name box, the two import buttons, Delete and Close.
        buttons.Controls.AddRange(new Control[] { close, delete, lineage, pbdb, _profileName, new Label { Text = "Import into profile:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) } });
        // Escape presses Close, which returns OK as well, so the dialog result carries no
        // information; TaxonomyOrSpecimensChanged is the only signal of a change.
        CancelButton = close;

        pbdb.Click += (_, _) => ImportProfile(false);
        lineage.Click += (_, _) => ImportProfile(true);
        delete.Click += (_, _) => DeleteSelectedProfile();
        _profiles.SelectedIndexChanged += (_, _) =>
        {
            // SelectedItem is null while the index is -1, for example after the list is emptied;
            // the type test leaves the name box unchanged in that case.
            if (_profiles.SelectedItem is string selected)
                _profileName.Text = selected;
            ShowSelectedProfile();
        };

        Controls.Add(split);
        Controls.Add(buttons);
        // No preferred name is given, so the first profile in sorted order is selected.
        LoadProfiles(null);
    }

    /// <summary>True once a profile was imported or deleted.</summary>
    public bool TaxonomyOrSpecimensChanged { get; private set; }

    /// <summary>
    /// For a selected item "Fossils" this gives the taxonomy folder plus "Fossils.json"; it is null
    /// when nothing is selected.
    /// </summary>
    private string? SelectedProfilePath => _profiles.SelectedItem is string name ? Path.Combine(_taxonomyFolder, name + ".json") : null;

    /// <summary>
    /// Lists only top-level *.json files whose names do not start with "~", sorted
    /// case-insensitively by path, and shows each one without its extension. Selects the requested
    /// name when it is listed, otherwise the first profile, otherwise nothing.
    /// </summary>
    private void LoadProfiles(string? select)
    {
        _profiles.Items.Clear();
        if (Directory.Exists(_taxonomyFolder))
        {
            foreach (string file in Directory.EnumerateFiles(_taxonomyFolder, "*.json", SearchOption.TopDirectoryOnly)
                         .Where(file => !Path.GetFileName(file).StartsWith("~", StringComparison.Ordinal))
                         .OrderBy(file => file, StringComparer.CurrentCultureIgnoreCase))
                _profiles.Items.Add(Path.GetFileNameWithoutExtension(file));
        }

        int index = select == null ? -1 : _profiles.Items.IndexOf(select);
        _profiles.SelectedIndex = index >= 0 ? index : (_profiles.Items.Count > 0 ? 0 : -1);
        // Items.Clear leaves the index at -1, so setting an index of 0 or more raises
        // SelectedIndexChanged, which redraws the tree. With an empty list the index stays -1, no
        // event fires, and this call clears the tree and shows the "no profile" summary.
        if (_profiles.Items.Count == 0)
            ShowSelectedProfile();
    }

    /// <summary>Shows the taxa as a tree, children under their parent key.</summary>
    private void ShowSelectedProfile()
    {
        // EndUpdate sits in the finally block so the tree redraws again even after the early
        // return for no selection.
        _taxa.BeginUpdate();
        try
        {
            _taxa.Nodes.Clear();
            string? path = SelectedProfilePath;
            if (path == null)
            {
                _summary.Text = "No taxonomy profile in " + _taxonomyFolder;
                return;
            }

            List<TaxonItem> items = TaxonomyJsonLoader.LoadDocument(path).GetAllTaxa().ToList();
            // Two passes: the first makes one node for each item that has a key, and the second
            // attaches it. Because of this, a parent listed after its child still receives it.
            // Keys match case-insensitively, so a ParentKey "A" finds key "a". Items without a key
            // are not shown.
            var nodes = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
            foreach (TaxonItem item in items)
            {
                string label = string.IsNullOrWhiteSpace(item.RankKey) ? item.Name : item.Name + " (" + item.RankKey + ")";
                if (!string.IsNullOrWhiteSpace(item.Key))
                    nodes[item.Key] = new TreeNode(label) { ToolTipText = item.Author ?? string.Empty };
            }
            foreach (TaxonItem item in items)
            {
                if (string.IsNullOrWhiteSpace(item.Key) || !nodes.TryGetValue(item.Key, out TreeNode? node))
                    continue;
                // A node becomes a root when it has no parent key, when that key has no node, or
                // when the key points back to the node itself.
                if (!string.IsNullOrWhiteSpace(item.ParentKey) && nodes.TryGetValue(item.ParentKey, out TreeNode? parent) && parent != node)
                    parent.Nodes.Add(node);
                else
                    _taxa.Nodes.Add(node);
            }
            // The count includes keyless items that the tree does not show; N0 adds group
            // separators, giving for example "1,234 taxa — " and then the path.
            _summary.Text = $"{items.Count:N0} taxa — {path}";
        }
        finally
        {
            _taxa.EndUpdate();
        }
    }

    private void ImportProfile(bool lineage)
    {
        // A listed profile is imported into as named (setup names may hold spaces). For a new
        // profile only letters, digits, underscore and hyphen are kept in the file name.
        string name = _profiles.Items.Contains(_profileName.Text.Trim()) ? _profileName.Text.Trim()
            : string.Concat(_profileName.Text.Trim().Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-'));
        // Example: typed "My Fossils!" that is not listed becomes "MyFossils", while "!!!" filters
        // down to nothing and only brings up this message.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this, "Enter a profile name using letters, numbers, underscore, or hyphen.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Directory.CreateDirectory(_taxonomyFolder);
        string path = Path.Combine(_taxonomyFolder, name + ".json");
        using Form importer = lineage
            ? new global::TaxonomyImpact.LineageImportForm(path, name)
            : new global::TaxonomyImpact.PbdbImportForm2(path, name);
        // The import dialog's result is not checked, so the change flag is set and the list
        // reloaded even when the import was cancelled. If no file was written under the name,
        // LoadProfiles falls back to the first profile.
        importer.ShowDialog(this);
        TaxonomyOrSpecimensChanged = true;
        LoadProfiles(name);
    }

    private void DeleteSelectedProfile()
    {
        string? path = SelectedProfilePath;
        if (path == null || !File.Exists(path))
            return;
        // Button2 makes No the default, so pressing Enter does not delete.
        if (MessageBox.Show(this, "Delete the taxonomy profile '" + Path.GetFileNameWithoutExtension(path) + "'? Specimens that use it keep their stored names.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        File.Delete(path);
        TaxonomyOrSpecimensChanged = true;
        // The deleted name is gone, so the first remaining profile is selected, or the empty
        // summary is shown.
        LoadProfiles(null);
    }
}
