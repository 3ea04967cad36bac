/*
 * Displays a rule test's violations as a dialog with a bold header (title and count), a read-only
 * grid with one row per violation, and a bottom bar holding Close and Help. The rows are filled
 * once in the constructor, and the list itself is not kept.
 */
using CalteMex.DataQuality;
using CalteMex.Theming;

namespace DataQualityForms;

/// <summary>Shows the records that violate a rule currently being edited.</summary>
internal sealed class RuleTestResultsForm : Form
{
    public RuleTestResultsForm(string title, IReadOnlyList<DataQualityRuleViolation> violations)
    {
        Text = "Rule Test Results";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(720, 420);
        Size = new Size(900, 560);

        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 58,
            Padding = new Padding(12, 8, 12, 4),
            Text = title + "\n" + violations.Count.ToString("N0") + " violation" + (violations.Count == 1 ? string.Empty : "s") + " found."
        };
        header.Font = new Font(Font, FontStyle.Bold);

        // Columns are defined by hand and the grid is unbound, so Rows.Add values must follow the
        // column order: inventory, taxon, file.
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Inventory", Width = 170 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Taxon", Width = 220 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Record file", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 260 });
        foreach (DataQualityRuleViolation violation in violations)
            grid.Rows.Add(string.IsNullOrWhiteSpace(violation.InventoryNumber) ? "(not recorded)" : violation.InventoryNumber, violation.Taxon, Path.GetFileName(violation.RecordPath));

        var closeButton = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
        var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 8, 10, 8), FlowDirection = FlowDirection.RightToLeft };
        buttonPanel.Controls.Add(closeButton);
        buttonPanel.Controls.Add(HelpButtonFactory.CreateHelpButton(this, CalteMex.Help.WinForms.HelpContextIds.DataQualityRuleTestResults, "Rule Test Results help"));
        // WinForms docks the last-added control first, so the Fill grid is added first and takes
        // only the space left after the header and button bar.
        Controls.Add(grid);
        Controls.Add(buttonPanel);
        Controls.Add(header);
        // Enter and Escape both press Close, which sets DialogResult to OK.
        AcceptButton = closeButton;
        CancelButton = closeButton;
        ApplicationThemeManager.Register(this);
    }
}
