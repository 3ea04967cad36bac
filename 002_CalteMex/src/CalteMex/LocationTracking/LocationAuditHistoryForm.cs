using CalteMex.Collections;
using CalteMex.Entities;

namespace CalteMex.LocationTracking;

/// <summary>Lists the completed location audits, newest first, with each audit's items.</summary>
public sealed class LocationAuditHistoryForm : Form
{
    private readonly ListView _audits = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
    private readonly ListView _items = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

    public LocationAuditHistoryForm(CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        Text = "Location Audit History";
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.LocationAuditHistory);
        StartPosition = FormStartPosition.CenterParent; Width = 980; Height = 620; MinimizeBox = false; ShowInTaskbar = false;
        _audits.Columns.Add("Audit", 130); _audits.Columns.Add("Location", 300); _audits.Columns.Add("Completed", 130);
        _audits.Columns.Add("Found", 70); _audits.Columns.Add("Missing", 70); _audits.Columns.Add("Unexpected", 80); _audits.Columns.Add("Auditor", 120);
        _items.Columns.Add("Specimen", 150); _items.Columns.Add("Status", 110); _items.Columns.Add("Expected", 280); _items.Columns.Add("Observed", 280);
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 240 };
        split.Panel1.Controls.Add(_audits);
        split.Panel2.Controls.Add(_items);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);
        Controls.Add(split); Controls.Add(buttons); split.BringToFront();
        CancelButton = close;

        LocationAuditCatalog catalog;
        try { catalog = new LocationAuditStore(paths).Load(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); catalog = new LocationAuditCatalog(); }
        foreach (var audit in catalog.Audits.OrderByDescending(a => a.CompletedAt ?? a.StartedAt))
        {
            var item = new ListViewItem(audit.AuditNumber) { Tag = audit };
            item.SubItems.Add(audit.LocationPathSnapshot ?? string.Empty);
            item.SubItems.Add((audit.CompletedAt ?? audit.StartedAt).LocalDateTime.ToString("yyyy-MM-dd HH:mm"));
            item.SubItems.Add(audit.Items.Count(i => i.Status == "ExpectedFound").ToString());
            item.SubItems.Add(audit.Items.Count(i => i.Status == "Missing").ToString());
            item.SubItems.Add(audit.Items.Count(i => i.Status == "Unexpected").ToString());
            item.SubItems.Add(audit.Auditor ?? string.Empty);
            _audits.Items.Add(item);
        }
        _audits.SelectedIndexChanged += (_, _) => ShowItems();
    }

    private void ShowItems()
    {
        _items.BeginUpdate();
        _items.Items.Clear();
        if (_audits.SelectedItems.Count > 0 && _audits.SelectedItems[0].Tag is LocationAudit audit)
        {
            foreach (var entry in audit.Items)
            {
                var item = new ListViewItem(entry.InventoryNumberSnapshot ?? entry.RecordTitleSnapshot ?? entry.SpecimenId.ToString());
                item.SubItems.Add(entry.Status);
                item.SubItems.Add(entry.ExpectedPathSnapshot ?? string.Empty);
                item.SubItems.Add(entry.ObservedPathSnapshot ?? string.Empty);
                _items.Items.Add(item);
            }
        }
        _items.EndUpdate();
    }
}
