/*
 * Shows the institutional data quality policies from a shared store in a grid, and lets an
 * administrator create, edit, enable or disable, and delete them. Read-only users can view them
 * instead. Each time the grid reloads, it replaces the in-memory policy set with a fresh load from
 * the store and tags every row with its policy object. Each change handler edits that set, saves
 * the whole set with an audit action and a scope summary, then reloads the grid and reselects the
 * affected policy. PolicyScopeForm is opened after the rule editor and writes scope and governance
 * settings straight into the policy it is given, but only when OK is accepted.
 */
using CalteMex.DataQuality;
using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.Security;
using CalteMex.Theming;

namespace DataQualityForms;

/// <summary>Institutional policy manager using the full rule editor.</summary>
internal sealed class InstitutionalPolicyForm : Form
{
    /// <summary>
    /// Passed to every rule editor dialog; a null argument is stored as an empty string.
    /// </summary>
    private readonly string _fossilsFolder;
    /// <summary>
    /// Computed once in the constructor and never re-evaluated, so a change in rights only takes
    /// effect when the form is reopened.
    /// </summary>
    private readonly bool _canAdminister;
    private readonly InstitutionalDataQualityPolicyStore _store = new();
    /// <summary>
    /// Replaced on every ReloadGrid; handlers mutate this instance and save it whole, so changes
    /// always apply to the most recently loaded state.
    /// </summary>
    private InstitutionalDataQualityPolicySet _set = new();
    private readonly DataGridView _grid = new();
    private readonly Button _new = new() { Text = "New Policy...", AutoSize = true };
    private readonly Button _edit = new() { Text = "Edit...", AutoSize = true };
    private readonly Button _toggle = new() { Text = "Enable / Disable", AutoSize = true };
    private readonly Button _delete = new() { Text = "Delete", AutoSize = true };
    private readonly Button _audit = new() { Text = "Audit History...", AutoSize = true };
    private readonly Button _compliance = new() { Text = "Institution Compliance...", AutoSize = true };

    public InstitutionalPolicyForm(string fossilsFolder)
    {
        _fossilsFolder = fossilsFolder ?? string.Empty;
        var entitlement = EntitlementAuthorization.Evaluate(CalteMexFeature.InstitutionalDataQualityPolicy, EntitlementOperation.Administer);
        // Both the feature entitlement and the session's Administrator flag are required; either
        // one alone leaves the form read-only.
        _canAdminister = entitlement.IsAllowed && CalteMexSession.IsAdministrator;
        Text = _canAdminister ? "Institutional Data Quality Policy" : "Institutional Data Quality Policy — Read-only";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(1100, 560); Size = new Size(1320, 700);
        // BuildLayout must come first, because ReloadGrid adds rows by column position and
        // UpdateSelection touches the buttons created there.
        BuildLayout(); ReloadGrid();
        ApplicationThemeManager.Register(this);
    }
    /// <summary>
    /// Yields null when no row is selected or a row's Tag is not a policy; MultiSelect is off, so
    /// at most one row can be selected.
    /// </summary>
    private InstitutionalDataQualityPolicy? Selected => _grid.SelectedRows.Count == 1 ? _grid.SelectedRows[0].Tag as InstitutionalDataQualityPolicy : null;
    private void BuildLayout()
    {
        var note = new Label { Dock = DockStyle.Top, Height = 74, Padding = new Padding(14, 10, 14, 6), Text = (_canAdminister ? string.Empty : "READ-ONLY  •  ") + "Institutional policies are shared across CalteMex workstations. Only Administrators can change them. Locked policies cannot be edited or disabled from a collection, and policy exceptions can require Administrator approval." };
        // The grid is read-only, so the On checkbox cannot be clicked to change a policy; enabling
        // goes through the Toggle button, which saves and audits the change.
        _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.RowHeadersVisible = false; _grid.MultiSelect = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.AutoGenerateColumns = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "On", HeaderText = "On", Width = 42 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Severity", HeaderText = "Severity", Width = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Policy rule", Width = 280 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Scope", HeaderText = "Scope", Width = 230 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Lock", HeaderText = "Governance", Width = 170 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Modified", HeaderText = "Last modified", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 220 });
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10, 8, 10, 8), WrapContents = false };
        buttons.Controls.AddRange([_new, _edit, _toggle, _delete, _audit, _compliance]); buttons.Controls.Add(new Label { Width = 20 });
        buttons.Controls.Add(HelpButtonFactory.CreateHelpButton(this, CalteMex.Help.WinForms.HelpContextIds.InstitutionalDataQualityPolicy, "Institutional Data Quality Policy help"));
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel }; buttons.Controls.Add(close);
        // In read-only mode Edit becomes View and still opens the rule editor, read-only; Audit
        // and Compliance stay available to everyone.
        _new.Enabled = _canAdminister; _toggle.Enabled = _canAdminister; _delete.Enabled = _canAdminister; _edit.Text = _canAdminister ? "Edit..." : "View...";
        _new.Click += New; _edit.Click += Edit; _toggle.Click += Toggle; _delete.Click += Delete; _audit.Click += Audit;
        _compliance.Click += OpenInstitutionalCompliance;
        // RowIndex of -1 is the header row, so double-clicking a column header does not open the
        // editor; routing through Edit keeps the same permission checks.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Edit(this, EventArgs.Empty); }; _grid.SelectionChanged += (_, _) => UpdateSelection();
        // WinForms docks the last-added controls first, so the note and button panel claim their
        // edges and the Fill grid gets only the space between them.
        Controls.Add(_grid); Controls.Add(buttons); Controls.Add(note); CancelButton = close;
    }
    private void ReloadGrid(Guid? selectedId = null)
    {
        _set = _store.Load(); _grid.Rows.Clear();
        var collectionNames = LoadCollectionNames();
        // Sorted by rule name with culture-aware, case-insensitive comparison, so the row order
        // does not follow storage order.
        foreach (var policy in _set.Policies.OrderBy(p => p.Rule.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Collection ids with no matching name, for example a deleted collection, are shown as
            // hyphenated GUID text.
            var scope = policy.ScopeMode == InstitutionalPolicyScopeMode.AllInstitutionalCollections ? "All institutional collections" : string.Join(", ", policy.CollectionIds.Select(id => collectionNames.TryGetValue(id, out var name) ? name : id.ToString("D")));
            // A locked policy that requires approval shows "Locked • Approval required"; an
            // unlocked one without approval shows just "Advisory".
            var governance = (policy.Locked ? "Locked" : "Advisory") + (policy.RequireExceptionApproval ? " • Approval required" : string.Empty);
            // Trim removes the trailing spaces when ModifiedBy is empty. The Tag is what Selected
            // reads back.
            var row = _grid.Rows.Add(policy.Enabled, policy.Rule.Severity, policy.Rule.Name, scope, governance, $"{policy.ModifiedUtc.ToLocalTime():g}  {policy.ModifiedBy}".Trim()); _grid.Rows[row].Tag = policy;
            if (selectedId == policy.PolicyId) _grid.Rows[row].Selected = true;
        }
        // When no id matched, or none was given, the first row is selected. UpdateSelection is
        // called explicitly so the buttons also update when the grid ends up empty.
        if (_grid.Rows.Count > 0 && _grid.SelectedRows.Count == 0) _grid.Rows[0].Selected = true; UpdateSelection();
    }
    /// <summary>
    /// Edit/View only needs a selection, while Toggle and Delete also need administrator rights.
    /// </summary>
    private void UpdateSelection() { var selected = Selected != null; _edit.Enabled = selected; _toggle.Enabled = selected && _canAdminister; _delete.Enabled = selected && _canAdminister; }
    private void New(object? sender, EventArgs e)
    {
        // Repeats the check behind the disabled button, so the handler cannot create a policy
        // without rights even if it is invoked another way.
        if (!_canAdminister) return;
        // Seeds the editor with one condition on Geology.Formation and one requirement on
        // Geology.Period as a starting template.
        var rule = new DataQualityRule { Name = "New institutional data quality policy", Severity = DataQualitySeverity.Warning };
        rule.Conditions = [new DataQualityRuleCondition { FieldId = "Geology.Formation", Operator = DataQualityOperator.Equals }];
        rule.Requirements = [new DataQualityRuleCondition { FieldId = "Geology.Period", Operator = DataQualityOperator.Equals }];
        using var editor = new DataQualityRuleEditorDialog(rule, _fossilsFolder, readOnly: false);
        if (editor.ShowDialog(this) != DialogResult.OK || editor.ResultRule == null) return;
        var policy = new InstitutionalDataQualityPolicy { Rule = editor.ResultRule, CreatedBy = InstitutionalDataQualityPolicyStore.CurrentActor(), ModifiedBy = InstitutionalDataQualityPolicyStore.CurrentActor(), CreatedUtc = DateTime.UtcNow, ModifiedUtc = DateTime.UtcNow };
        // The policy joins the set only after both dialogs return OK; cancelling the scope dialog
        // discards the edited rule as well.
        using var scope = new PolicyScopeForm(policy); if (scope.ShowDialog(this) != DialogResult.OK) return; _set.Policies.Add(policy); _store.Save(_set, InstitutionalPolicyAuditAction.Created, policy, PolicyScopeSummary(policy)); ReloadGrid(policy.PolicyId);
    }
    private void Edit(object? sender, EventArgs e)
    {
        var selected = Selected; if (selected == null) return;
        // Edits happen on a clone, so cancelling either dialog leaves the instance held in _set,
        // and therefore the saved data, untouched.
        var working = selected.Clone(false);
        using var editor = new DataQualityRuleEditorDialog(working.Rule.Clone(false), _fossilsFolder, readOnly: !_canAdminister);
        // A read-only viewer closing the editor with OK still returns here, before anything is
        // changed or saved.
        if (editor.ShowDialog(this) != DialogResult.OK || editor.ResultRule == null || !_canAdminister) return;
        working.Rule = editor.ResultRule;
        using var scope = new PolicyScopeForm(working);
        if (scope.ShowDialog(this) != DialogResult.OK) return;
        working.ModifiedUtc = DateTime.UtcNow; working.ModifiedBy = InstitutionalDataQualityPolicyStore.CurrentActor();
        // Replaces the entry with the same PolicyId in place, keeping its list position; the grid
        // re-sorts by name on reload anyway.
        var index = _set.Policies.FindIndex(p => p.PolicyId == selected.PolicyId); if (index >= 0) _set.Policies[index] = working;
        _store.Save(_set, InstitutionalPolicyAuditAction.Updated, working, PolicyScopeSummary(working)); ReloadGrid(working.PolicyId);
    }
    private void Toggle(object? sender, EventArgs e)
    {
        // The selected object is the same instance held in _set, since rows are tagged from it, so
        // flipping it here changes what Save writes.
        var selected = Selected; if (selected == null || !_canAdminister) return; selected.Enabled = !selected.Enabled; selected.ModifiedUtc = DateTime.UtcNow; selected.ModifiedBy = InstitutionalDataQualityPolicyStore.CurrentActor();
        // The audit action follows the new state: a policy that was off and is now on is recorded
        // as Enabled.
        _store.Save(_set, selected.Enabled ? InstitutionalPolicyAuditAction.Enabled : InstitutionalPolicyAuditAction.Disabled, selected, string.Empty); ReloadGrid(selected.PolicyId);
    }
    private void Delete(object? sender, EventArgs e)
    {
        var selected = Selected; if (selected == null || !_canAdminister) return;
        // Button2 makes No the default, so pressing Enter does not delete the policy.
        if (MessageBox.Show(this, $"Delete institutional policy '{selected.Rule.Name}'?\n\nIts audit history will remain.", "Delete Institutional Policy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // No id is passed, so the reload falls back to selecting the first remaining row.
        _set.Policies.RemoveAll(p => p.PolicyId == selected.PolicyId); _store.Save(_set, InstitutionalPolicyAuditAction.Deleted, selected, string.Empty); ReloadGrid();
    }

    /// <summary>
    /// Maps collection ids to display names for the scope column. Any failure, including the
    /// duplicate-key exception ToDictionary throws for repeated ids, yields an empty map, and the
    /// grid then shows raw ids.
    /// </summary>
    private static IReadOnlyDictionary<Guid, string> LoadCollectionNames()
    {
        try
        {
            var store = new CollectionStore();
            return store.Load().Collections.ToDictionary(c => c.Id, c => c.DisplayName);
        }
        catch
        {
            return new Dictionary<Guid, string>();
        }
    }

    /// <summary>
    /// For example, a policy scoped to three selected collections is summarized as "Scope: 3
    /// selected collection(s)." This text goes into the audit record.
    /// </summary>
    private static string PolicyScopeSummary(InstitutionalDataQualityPolicy policy)
    {
        return policy.ScopeMode == InstitutionalPolicyScopeMode.AllInstitutionalCollections
            ? "Scope: all institutional collections."
            : $"Scope: {policy.CollectionIds.Count} selected collection(s).";
    }

    /// <summary>
    /// The audit history is loaded from the store each time the dialog opens, so it includes
    /// entries saved earlier in this session.
    /// </summary>
    private void Audit(object? sender, EventArgs e) { using var dialog = new PolicyAuditForm(_store.LoadAudit()); dialog.ShowDialog(this); }

    private void OpenInstitutionalCompliance(object? sender, EventArgs e)
    {
        using var dialog = new ComplianceForm();
        dialog.ShowDialog(this);
    }
}

internal sealed class PolicyScopeForm : Form
{
    /// <summary>
    /// This is the caller's own object and it is modified in place; fields are written only when OK
    /// passes validation.
    /// </summary>
    private readonly InstitutionalDataQualityPolicy _policy;
    private readonly RadioButton _all = new() { Text = "All collections marked Institutional", AutoSize = true };
    private readonly RadioButton _selected = new() { Text = "Only selected collections", AutoSize = true };
    private readonly CheckedListBox _collections = new() { Dock = DockStyle.Fill, CheckOnClick = true };
    private readonly CheckBox _locked = new() { Text = "Locked policy (cannot be changed from a collection)", AutoSize = true };
    private readonly CheckBox _approval = new() { Text = "Exceptions require Administrator approval", AutoSize = true };

    public PolicyScopeForm(InstitutionalDataQualityPolicy policy)
    {
        _policy = policy;
        Text = "Institutional Policy Scope & Governance";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(650, 560);
        MinimumSize = new Size(580, 480);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), RowCount = 6, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        // The percentage row gives the collection list all the height the fixed rows leave over.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));

        layout.Controls.Add(new Label { Text = "Choose which registered collections receive this policy.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        layout.Controls.Add(_all, 0, 1);
        layout.Controls.Add(_selected, 0, 2);
        layout.Controls.Add(_collections, 0, 3);
        var flags = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        flags.Controls.Add(_locked);
        flags.Controls.Add(_approval);
        layout.Controls.Add(flags, 0, 4);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = "OK", AutoSize = true };
        buttons.Controls.Add(cancel);
        // With right-to-left flow, the first-added Cancel button sits rightmost, OK to its left,
        // then Help.
        buttons.Controls.Add(ok);
        buttons.Controls.Add(HelpButtonFactory.CreateHelpButton(this, CalteMex.Help.WinForms.HelpContextIds.InstitutionalPolicyScope, "Institutional Policy Scope help"));
        layout.Controls.Add(buttons, 0, 5);
        Controls.Add(layout);

        // Items are checked from the policy's CollectionIds even when the scope is All, so a
        // previous selection reappears if the user switches back.
        foreach (var collection in LoadCollections()) _collections.Items.Add(collection, policy.CollectionIds.Contains(collection.Id));
        _all.Checked = policy.ScopeMode == InstitutionalPolicyScopeMode.AllInstitutionalCollections;
        _selected.Checked = !_all.Checked;
        _locked.Checked = policy.Locked;
        _approval.Checked = policy.RequireExceptionApproval;
        _collections.Enabled = _selected.Checked;
        // Both radio buttons update the list's enabled state, so it follows the scope choice
        // whichever button raises its event.
        _all.CheckedChanged += (_, _) => _collections.Enabled = !_all.Checked;
        _selected.CheckedChanged += (_, _) => _collections.Enabled = _selected.Checked;
        ok.Click += (_, _) =>
        {
            // Selected scope with nothing checked is rejected, and the dialog stays open without
            // changing the policy.
            if (_selected.Checked && _collections.CheckedItems.Count == 0)
            {
                MessageBox.Show(this, "Select at least one collection or choose all institutional collections.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _policy.ScopeMode = _all.Checked ? InstitutionalPolicyScopeMode.AllInstitutionalCollections : InstitutionalPolicyScopeMode.SelectedCollections;
            // The checked ids are stored even in All mode, where the list is disabled but keeps
            // its checks.
            _policy.CollectionIds = _collections.CheckedItems.OfType<CollectionDefinition>().Select(c => c.Id).ToList();
            _policy.Locked = _locked.Checked;
            _policy.RequireExceptionApproval = _approval.Checked;
            DialogResult = DialogResult.OK;
            Close();
        };
        // Enter runs the same OK handler, including validation; Escape cancels without touching
        // the policy.
        AcceptButton = ok; CancelButton = cancel;
        ApplicationThemeManager.Register(this);
    }

    private static IEnumerable<CollectionDefinition> LoadCollections()
    {
        // Ordered by DisplayName with the default comparer; any load failure yields an empty list
        // and the dialog still opens.
        try { return new CollectionStore().Load().Collections.OrderBy(c => c.DisplayName).ToArray(); }
        catch { return Array.Empty<CollectionDefinition>(); }
    }
}
