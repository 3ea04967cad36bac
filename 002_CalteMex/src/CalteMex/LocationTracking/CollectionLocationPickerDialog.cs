/*
 * Modal dialog that shows a location catalogue as a fully expanded tree and lets the user choose
 * one active location. The constructor lays out the controls, calls Populate to fill the tree
 * through the recursive CreateNode (which also finds the node for an initial id), and then
 * attaches the selection handlers. A choice can be made with the Select button, with Enter through
 * AcceptButton, or by double-clicking. Each of these accepts only an active location, stores it in
 * SelectedLocation and closes with OK, while inactive locations stay visible in grey.
 */
using CalteMex.Entities;

namespace CalteMex.LocationTracking;

public sealed class CollectionLocationPickerDialog : Form
{
    private readonly CollectionLocationCatalog _catalog;
    private readonly TreeView _tree = new();
    private readonly Label _pathLabel = new();

    public CollectionLocation? SelectedLocation { get; private set; }

    public CollectionLocationPickerDialog(CollectionLocationCatalog catalog, Guid? selectedLocationId = null, string title = "Select Collection Location")
    {
        // A null catalogue gives an empty tree instead of an exception, because every later lookup
        // reads _catalog.
        _catalog = catalog ?? new CollectionLocationCatalog();
        // The help context depends on whether the title contains "Home", ignoring case; any other
        // title uses the location editor context.
        Text = title; Help.WinForms.HtmlHelpService.SetContext(this, title.Contains("Home", StringComparison.OrdinalIgnoreCase) ? Help.WinForms.HelpContextIds.SelectHomeLocation : Help.WinForms.HelpContextIds.CollectionLocationEditor); StartPosition = FormStartPosition.CenterParent; Width = 650; Height = 560; MinimizeBox = false; ShowInTaskbar = false;
        var intro = new Label { Dock = DockStyle.Top, Height = 42, Padding = new Padding(10, 10, 10, 4), Text = "Select the exact physical location for this specimen. Inactive locations are shown but cannot be selected." };
        Controls.Add(intro);
        _pathLabel.Dock = DockStyle.Bottom; _pathLabel.Height = 42; _pathLabel.Padding = new Padding(10, 4, 10, 8); _pathLabel.AutoEllipsis = true; _pathLabel.Text = "Location: (none selected)";
        Controls.Add(_pathLabel);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // Starts disabled; the AfterSelect handler enables it only while an active location is
        // selected.
        var btnSelect = new Button { Text = "Select", Width = 95, Enabled = false };
        var btnCancel = new Button { Text = "Cancel", Width = 95, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(btnSelect); buttons.Controls.Add(btnCancel); Controls.Add(buttons);

        // BringToFront places the fill-docked tree last in docking order, so it takes only the
        // space left by the top label, the bottom label and the button bar.
        _tree.Dock = DockStyle.Fill; _tree.HideSelection = false; _tree.FullRowSelect = true; Controls.Add(_tree); _tree.BringToFront();
        // Populate runs before AfterSelect is attached, so preselecting the initial node does not
        // enable Select or update the path label until the user selects a node again.
        Populate(selectedLocationId);
        _tree.AfterSelect += (_, _) =>
        {
            var loc = _tree.SelectedNode?.Tag as CollectionLocation;
            btnSelect.Enabled = loc is not null && loc.Active;
            // Shows the full ancestor path and falls back to the bare name when that path is
            // blank.
            _pathLabel.Text = loc is null ? "Location: (none selected)" : "Location: " + (CollectionLocationStore.GetDisplayPath(_catalog, loc.Id) is var path && !string.IsNullOrWhiteSpace(path) ? path : loc.Name);
        };
        _tree.NodeMouseDoubleClick += (_, e) => { if (e.Node.Tag is CollectionLocation loc && loc.Active) { SelectedLocation = loc; DialogResult = DialogResult.OK; Close(); } };
        btnSelect.Click += (_, _) =>
        {
            // Re-checks the node itself instead of relying on the button's enabled state.
            if (_tree.SelectedNode?.Tag is not CollectionLocation loc || !loc.Active) return;
            SelectedLocation = loc; DialogResult = DialogResult.OK; Close();
        };
        AcceptButton = btnSelect;
        CancelButton = btnCancel;
    }

    /// <summary>
    /// Rebuilds the tree from the root locations (ParentId null), inactive ones included, expands
    /// everything, and selects and scrolls to the node for selectedLocationId if one was found.
    /// EndUpdate sits in finally so that drawing resumes even if loading throws.
    /// </summary>
    private void Populate(Guid? selectedLocationId)
    {
        _tree.BeginUpdate();
        try
        {
            _tree.Nodes.Clear();
            TreeNode? selected = null;
            foreach (var root in CollectionLocationStore.GetChildren(_catalog, null, true))
            {
                var node = CreateNode(root, ref selected, selectedLocationId);
                _tree.Nodes.Add(node);
            }
            _tree.ExpandAll();
            if (selected is not null) { _tree.SelectedNode = selected; selected.EnsureVisible(); }
        }
        finally
        {
            _tree.EndUpdate();
        }
    }

    /// <summary>
    /// Builds the node and all of its descendants depth-first. selected is passed by ref so that a
    /// match at any depth is reported back, and a later match overwrites an earlier one.
    /// </summary>
    private TreeNode CreateNode(CollectionLocation loc, ref TreeNode? selected, Guid? selectedLocationId)
    {
        var suffix = string.IsNullOrWhiteSpace(loc.Type) ? "Location" : loc.Type;
        var external = string.Equals(loc.Scope, "External", StringComparison.OrdinalIgnoreCase) ? "  [External]" : string.Empty;
        // Example: Name "Shelf 1", Code "S1", blank Type and Scope "external" give "Shelf 1  [S1]
        // — Location  [External]".
        var text = $"{loc.Name}  [{loc.Code}]  — {suffix}{external}";
        if (!loc.Active) text += "  (inactive)";
        var node = new TreeNode(text) { Tag = loc };
        if (!loc.Active) node.ForeColor = SystemColors.GrayText;
        if (selectedLocationId == loc.Id) selected = node;
        foreach (var child in CollectionLocationStore.GetChildren(_catalog, loc.Id, true))
            node.Nodes.Add(CreateNode(child, ref selected, selectedLocationId));
        return node;
    }
}
