using CalteMex.Collections;

namespace CalteMex.SpecimenStructures
{
    /// <summary>
    /// Shows the main/sub-specimen hierarchy of the active collection and the structural audit of
    /// its records. Issues the service can mend are repaired from here; a double-click opens the
    /// specimen through the owner's callback.
    /// </summary>
    public sealed class SpecimenStructureManagerForm : Form
    {
        private readonly Action<string>? _openSpecimen;
        private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false };
        private readonly ListView _issues = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
        private readonly Label _summary = new() { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };
        private readonly ToolStripButton _repair = new("Repair selected issue") { Enabled = false };
        private readonly ToolStripButton _repairAll = new("Repair all repairable") { Enabled = false };
        private SpecimenStructureAuditResult? _audit;

        public SpecimenStructureManagerForm(CollectionDefinition collection, Action<string>? openSpecimen)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));
            CollectionId = collection.Id;
            _openSpecimen = openSpecimen;

            Text = "Specimen Structure Manager — " + collection.DisplayName;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1100, 700);
            MinimumSize = new Size(760, 460);

            var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
            var refresh = new ToolStripButton("Refresh");
            var open = new ToolStripButton("Open specimen");
            toolbar.Items.AddRange(new ToolStripItem[] { refresh, open, new ToolStripSeparator(), _repair, _repairAll });

            _issues.Columns.Add("Severity", 80);
            _issues.Columns.Add("Specimen", 150);
            _issues.Columns.Add("Issue", 150);
            _issues.Columns.Add("Details", 420);
            _issues.Columns.Add("Repair", 80);

            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 380 };
            var treeBox = new GroupBox { Text = "Hierarchy", Dock = DockStyle.Fill };
            treeBox.Controls.Add(_tree);
            var issuesBox = new GroupBox { Text = "Structural audit", Dock = DockStyle.Fill };
            issuesBox.Controls.Add(_issues);
            split.Panel1.Controls.Add(treeBox);
            split.Panel2.Controls.Add(issuesBox);

            Controls.Add(split);
            Controls.Add(_summary);
            Controls.Add(toolbar);

            refresh.Click += (_, _) => RefreshView(forceRefresh: true);
            open.Click += (_, _) => OpenPath(SelectedPath());
            _tree.NodeMouseDoubleClick += (_, e) => OpenPath(e.Node?.Tag as string);
            _issues.DoubleClick += (_, _) => OpenPath((SelectedIssue())?.Path);
            _issues.SelectedIndexChanged += (_, _) => _repair.Enabled = SelectedIssue()?.CanAutoRepair == true;
            _repair.Click += (_, _) => RepairSelected();
            _repairAll.Click += (_, _) => RepairAll();
            Shown += (_, _) => RefreshView(forceRefresh: true);
        }

        public Guid CollectionId { get; }

        private void RefreshView(bool forceRefresh)
        {
            UseWaitCursor = true;
            try
            {
                _audit = SpecimenStructureService.Audit(forceRefresh);
                FillTree(SpecimenStructureService.GetIndex());
                FillIssues(_audit);
                _summary.Text = $"{_audit.RecordCount:N0} records · {_audit.MainSpecimenCount:N0} main specimens · {_audit.SubSpecimenCount:N0} sub-specimens · {_audit.PhysicalObjectCount:N0} physical objects — "
                    + (_audit.IsHealthy ? "no structural issues" : $"{_audit.ErrorCount:N0} errors, {_audit.WarningCount:N0} warnings");
                _repairAll.Enabled = _audit.Issues.Any(i => i.CanAutoRepair);
                _repair.Enabled = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        private void FillTree(IReadOnlyList<SpecimenStructureRecordInfo> records)
        {
            var ids = new HashSet<Guid>(records.Where(r => r.UniqueId != Guid.Empty).Select(r => r.UniqueId));
            var children = records
                .Where(r => r.ParentUniqueId.HasValue)
                .GroupBy(r => r.ParentUniqueId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            _tree.BeginUpdate();
            try
            {
                _tree.Nodes.Clear();
                var visited = new HashSet<Guid>();
                // Roots are records without a parent, and records whose parent is not in the
                // collection, so a broken link still shows.
                foreach (var record in records.Where(r => !r.ParentUniqueId.HasValue || !ids.Contains(r.ParentUniqueId.Value)))
                    _tree.Nodes.Add(CreateNode(record, children, visited));
                _tree.ExpandAll();
            }
            finally
            {
                _tree.EndUpdate();
            }
        }

        private static TreeNode CreateNode(SpecimenStructureRecordInfo record, Dictionary<Guid, List<SpecimenStructureRecordInfo>> children, HashSet<Guid> visited)
        {
            string label = record.InventoryOrFile;
            if (!string.IsNullOrWhiteSpace(record.ComponentCode)) label += " [" + record.ComponentCode + "]";
            if (!string.IsNullOrWhiteSpace(record.Taxon)) label += " — " + record.Taxon;
            var node = new TreeNode(label) { Tag = record.Path, ToolTipText = record.Role };
            // A record seen twice is part of a cycle; its children are not walked again.
            if (record.UniqueId != Guid.Empty && visited.Add(record.UniqueId) && children.TryGetValue(record.UniqueId, out var list))
            {
                foreach (var child in list)
                    node.Nodes.Add(CreateNode(child, children, visited));
            }
            return node;
        }

        private void FillIssues(SpecimenStructureAuditResult audit)
        {
            _issues.BeginUpdate();
            try
            {
                _issues.Items.Clear();
                foreach (var issue in audit.Issues)
                {
                    var item = new ListViewItem(issue.Severity.ToString()) { Tag = issue };
                    item.SubItems.Add(issue.InventoryOrFile);
                    item.SubItems.Add(issue.Kind.ToString());
                    item.SubItems.Add(issue.Message);
                    item.SubItems.Add(issue.CanAutoRepair ? "Yes" : "Manual");
                    if (issue.Severity == SpecimenStructureIssueSeverity.Error)
                        item.ForeColor = Color.Firebrick;
                    _issues.Items.Add(item);
                }
            }
            finally
            {
                _issues.EndUpdate();
            }
        }

        private SpecimenStructureIssue? SelectedIssue()
            => _issues.SelectedItems.Count == 0 ? null : _issues.SelectedItems[0].Tag as SpecimenStructureIssue;

        private string? SelectedPath()
            => _issues.Focused ? SelectedIssue()?.Path : _tree.SelectedNode?.Tag as string ?? SelectedIssue()?.Path;

        private void OpenPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || _openSpecimen == null)
                return;
            _openSpecimen(path!);
        }

        private void RepairSelected()
        {
            var issue = SelectedIssue();
            if (issue == null || !issue.CanAutoRepair)
                return;
            try
            {
                SpecimenStructureService.RepairIssue(issue);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Repair", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RefreshView(forceRefresh: true);
        }

        private void RepairAll()
        {
            if (_audit == null)
                return;
            var repairable = _audit.Issues.Where(i => i.CanAutoRepair).ToList();
            if (repairable.Count == 0 || MessageBox.Show(this, $"Repair {repairable.Count:N0} issue(s) automatically?", "Repair",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            var failures = new List<string>();
            foreach (var issue in repairable)
            {
                try
                {
                    SpecimenStructureService.RepairIssue(issue);
                }
                catch (Exception ex)
                {
                    failures.Add(issue.InventoryOrFile + ": " + ex.Message);
                }
            }

            if (failures.Count > 0)
                MessageBox.Show(this, string.Join(Environment.NewLine, failures.Take(20)), "Repair", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            RefreshView(forceRefresh: true);
        }
    }
}
