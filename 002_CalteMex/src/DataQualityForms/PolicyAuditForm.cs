/*
 * Builds a read-only window that lists audit log entries in a grid, newest first, with a help
 * button and a Close button.
 */
using CalteMex.DataQuality;

namespace DataQualityForms;

internal sealed class PolicyAuditForm : Form
{
    public PolicyAuditForm(InstitutionalPolicyAuditLog log)
    {
        Text = "Institutional Data Quality Policy — Audit History";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1100, 650);

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        grid.Columns.Add("When", "When");
        grid.Columns.Add("Actor", "Actor");
        grid.Columns.Add("Action", "Action");
        grid.Columns.Add("Policy", "Policy ID");
        grid.Columns.Add("Details", "Details");

        // A null Entries list gives an empty grid; entries are sorted by UTC time, newest first.
        foreach (var entry in (log.Entries ?? new List<InstitutionalPolicyAuditEntry>()).OrderByDescending(a => a.Utc))
        {
            // Times are shown in local time using the current culture's short date and time
            // pattern; a missing policy ID shows as blank.
            grid.Rows.Add(
                entry.Utc.ToLocalTime().ToString("g"),
                entry.Actor,
                entry.Action.ToString(),
                entry.PolicyId?.ToString("D") ?? string.Empty,
                entry.Details);
        }

        // DialogResult.Cancel together with CancelButton lets both the button and the Esc key
        // close the form when it is shown as a dialog.
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Right-to-left flow puts Close at the far right, with the help button to its left.
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 50,
            Padding = new Padding(10, 8, 10, 8),
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        footer.Controls.Add(close);
        footer.Controls.Add(HelpButtonFactory.CreateHelpButton(this, CalteMex.Help.WinForms.HelpContextIds.InstitutionalPolicyAudit, "Institutional Policy Audit History help"));

        // The grid is added before the bottom-docked footer, so the footer keeps its strip and the
        // grid fills the rest.
        Controls.Add(grid);
        Controls.Add(footer);
        CancelButton = close;
        CalteMex.Theming.ApplicationThemeManager.Register(this);
    }
}
