using CalteMex.Collections;
using CalteMex.Entities;

namespace CalteMex.LocationTracking;

/// <summary>
/// Lists the collection's bulk reorganizations, newest first, with the specimens each one changed.
/// A completed reorganization that has not been rolled back can be rolled back here.
/// </summary>
public sealed class ReorganizationHistoryForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly bool _readOnly;
    private readonly ListView _operations = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
    private readonly ListView _changes = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    private readonly Button _rollback = new() { Text = "Roll Back...", AutoSize = true, Enabled = false };

    public ReorganizationHistoryForm(CollectionPaths paths, bool readOnly)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _readOnly = readOnly;
        Text = "Reorganization History";
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.CollectionReorganization);
        StartPosition = FormStartPosition.CenterParent; Width = 1000; Height = 640; MinimizeBox = false; ShowInTaskbar = false;

        _operations.Columns.Add("Code", 130); _operations.Columns.Add("Performed", 130); _operations.Columns.Add("Title", 260);
        _operations.Columns.Add("Status", 90); _operations.Columns.Add("Specimens", 80); _operations.Columns.Add("By", 120);
        _changes.Columns.Add("Specimen", 140); _changes.Columns.Add("Current before", 240); _changes.Columns.Add("Current after", 240); _changes.Columns.Add("Home after", 240);
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 260 };
        split.Panel1.Controls.Add(_operations);
        split.Panel2.Controls.Add(_changes);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close); buttons.Controls.Add(_rollback);
        Controls.Add(split); Controls.Add(buttons); split.BringToFront();
        CancelButton = close;
        _rollback.Visible = !readOnly;
        _operations.SelectedIndexChanged += (_, _) => ShowSelected();
        _rollback.Click += (_, _) => RollBack();
        LoadOperations();
    }

    private CollectionReorganization? Selected => _operations.SelectedItems.Count == 0 ? null : _operations.SelectedItems[0].Tag as CollectionReorganization;

    private void LoadOperations(Guid? select = null)
    {
        CollectionReorganizationCatalog catalog;
        try { catalog = new CollectionReorganizationStore(_paths).Load(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); catalog = new CollectionReorganizationCatalog(); }
        _operations.BeginUpdate();
        _operations.Items.Clear();
        foreach (var operation in catalog.Operations.OrderByDescending(o => o.PerformedAt))
        {
            var item = new ListViewItem(operation.OperationCode ?? string.Empty) { Tag = operation };
            item.SubItems.Add(operation.PerformedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm"));
            item.SubItems.Add(operation.Title ?? string.Empty);
            item.SubItems.Add(operation.RollbackOperationId is null ? operation.Status ?? string.Empty : "Rolled back");
            item.SubItems.Add(operation.SpecimensAffected.ToString("N0"));
            item.SubItems.Add(operation.PerformedBy ?? string.Empty);
            _operations.Items.Add(item);
            if (operation.OperationId == select) item.Selected = true;
        }
        _operations.EndUpdate();
        ShowSelected();
    }

    private void ShowSelected()
    {
        var operation = Selected;
        _changes.BeginUpdate();
        _changes.Items.Clear();
        foreach (var change in operation?.Changes ?? new List<ReorganizationSpecimenChange>())
        {
            var item = new ListViewItem(change.InventoryNumberSnapshot ?? change.SpecimenId.ToString());
            item.SubItems.Add(change.BeforeCurrentPath ?? string.Empty);
            item.SubItems.Add(change.AfterCurrentPath ?? string.Empty);
            item.SubItems.Add(change.AfterHomePath ?? string.Empty);
            _changes.Items.Add(item);
        }
        _changes.EndUpdate();
        _rollback.Enabled = !_readOnly && operation is { Status: "Completed", RollbackOperationId: null };
    }

    private void RollBack()
    {
        if (Selected is not { } operation) return;
        if (MessageBox.Show(this, $"Roll back {operation.OperationCode}? The {operation.SpecimensAffected:N0} specimen(s) it moved return to their earlier locations.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            var result = new CollectionReorganizationService(_paths).Rollback(operation.OperationId, DateTimeOffset.Now, "Rollback of " + operation.OperationCode);
            MessageBox.Show(this, $"Rollback {result.OperationCode} completed. Specimens restored: {result.SpecimensAffected:N0}", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            LoadOperations(operation.OperationId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
