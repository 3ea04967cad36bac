using System.Drawing;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Help.WinForms;
using CalteMex.Theming;

namespace CalteMex.DataQuality;

/// <summary>
/// Lists the collection's data-quality exceptions with their rule, record, reason and state, and
/// lets an exception be revoked or a pending one approved or rejected. In preview the list is
/// read-only.
/// </summary>
public sealed class ExceptionReviewForm : Form
{
    private readonly DataQualityExceptionStore _store;
    private readonly Dictionary<Guid, string> _ruleNames;
    private readonly bool _readOnly;
    private readonly DataGridView _grid = new();
    private readonly CheckBox _showInactive = new() { Text = "Show revoked, rejected and expired", AutoSize = true };
    private readonly Button _revoke = new() { Text = "Revoke...", AutoSize = true };
    private readonly Button _approve = new() { Text = "Approve", AutoSize = true };
    private readonly Button _reject = new() { Text = "Reject", AutoSize = true };

    public ExceptionReviewForm(CollectionPaths paths, IReadOnlyList<DataQualityRule> rules, bool readOnly)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _store = new DataQualityExceptionStore(paths);
        _ruleNames = (rules ?? Array.Empty<DataQualityRule>())
            .GroupBy(rule => rule.Id)
            .ToDictionary(group => group.Key, group => (group.First().IsInstitutionalPolicy ? "[POLICY] " : string.Empty) + group.First().Name);
        _readOnly = readOnly;

        Text = "Data Quality Exceptions" + (readOnly ? " (read-only)" : string.Empty);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1100, 560);
        MinimumSize = new Size(760, 380);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (string column in new[] { "Rule", "Specimen", "Reason", "Created by", "Created", "Expires", "State" })
            _grid.Columns.Add(column, column);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8), WrapContents = false };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange(new Control[] { _showInactive, _revoke, _approve, _reject, close });
        CancelButton = close;
        Controls.Add(_grid);
        Controls.Add(buttons);

        _showInactive.CheckedChanged += (_, _) => Reload();
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        _revoke.Click += (_, _) => Revoke();
        _approve.Click += (_, _) => Review(true);
        _reject.Click += (_, _) => Review(false);
        Load += (_, _) => Reload();
        HtmlHelpService.SetContext(this, HelpContextIds.DataQualityExceptionManager);
        ApplicationThemeManager.Register(this);
    }

    /// <summary>The CalteMex user signed in, or the operating-system user name.</summary>
    public static string CurrentUserName() => InstitutionalDataQualityPolicyStore.CurrentActor();

    private DataQualityRuleException? Selected => _grid.SelectedRows.Count == 0 ? null : _grid.SelectedRows[0].Tag as DataQualityRuleException;

    private void Reload()
    {
        DataQualityExceptionSet set;
        try
        {
            set = _store.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            MessageBox.Show(this, "The exceptions could not be read.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            set = new DataQualityExceptionSet();
        }

        DateTime now = DateTime.UtcNow;
        _grid.Rows.Clear();
        foreach (DataQualityRuleException entry in set.Exceptions.OrderByDescending(entry => entry.CreatedUtc))
        {
            string state = State(entry, now);
            if (!_showInactive.Checked && state is "Revoked" or "Rejected" or "Expired")
                continue;
            int index = _grid.Rows.Add(
                _ruleNames.TryGetValue(entry.RuleId, out string? name) ? name : "(deleted rule)",
                string.IsNullOrWhiteSpace(entry.InventoryNumberSnapshot) ? entry.RecordRelativePath : entry.InventoryNumberSnapshot,
                entry.Reason,
                entry.CreatedBy,
                entry.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                entry.ExpiresUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? string.Empty,
                state);
            _grid.Rows[index].Tag = entry;
        }
        UpdateButtons();
    }

    private static string State(DataQualityRuleException entry, DateTime now)
    {
        if (entry.RevokedUtc.HasValue)
            return "Revoked";
        if (entry.ApprovalStatus == DataQualityExceptionApprovalStatus.Rejected)
            return "Rejected";
        if (entry.ExpiresUtc.HasValue && entry.ExpiresUtc.Value <= now)
            return "Expired";
        return entry.ApprovalStatus == DataQualityExceptionApprovalStatus.Pending ? "Pending approval" : "Active";
    }

    private void UpdateButtons()
    {
        DataQualityRuleException? entry = Selected;
        _revoke.Enabled = !_readOnly && entry is not null && !entry.RevokedUtc.HasValue;
        bool pending = !_readOnly && entry is not null && !entry.RevokedUtc.HasValue && entry.ApprovalStatus == DataQualityExceptionApprovalStatus.Pending;
        _approve.Enabled = pending;
        _reject.Enabled = pending;
    }

    private void Revoke()
    {
        DataQualityRuleException? entry = Selected;
        if (entry is null || _readOnly)
            return;
        if (MessageBox.Show(this, "Revoke this exception? The violation will be reported again.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            _store.Revoke(entry.ExceptionId, CurrentUserName());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        Reload();
    }

    private void Review(bool approve)
    {
        DataQualityRuleException? entry = Selected;
        if (entry is null || _readOnly)
            return;
        try
        {
            _store.Review(entry.ExceptionId, approve, CurrentUserName());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        Reload();
    }
}
