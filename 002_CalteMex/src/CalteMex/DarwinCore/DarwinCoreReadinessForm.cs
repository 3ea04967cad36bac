/*
 * Shows a read-only dialog for reviewing a list of Darwin Core readiness results that is passed in
 * already computed. The constructor builds the layout and the grid columns, then fills the
 * specimen grid. Each specimen row stores its result in its Tag. Selecting a row rebuilds the term
 * grid, the issue grid and the record summary from that Tag. The form only displays the results;
 * nothing in it edits them or writes a file.
 */
using System.Drawing;
using CalteMex.Help.WinForms;

namespace CalteMex.DarwinCore;

public sealed class DarwinCoreReadinessForm : Form
{
    /// <summary>
    /// Feeds both the header counts in BuildLayout and the rows in PopulateSpecimens; the
    /// constructor rejects null, so it is never null here.
    /// </summary>
    private readonly IReadOnlyList<DarwinCoreReadinessResult> _results;
    private readonly Label _summary = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 9, 10, 9) };
    private readonly DataGridView _specimens = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells, BackgroundColor = SystemColors.Window };
    private readonly DataGridView _terms = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells, BackgroundColor = SystemColors.Window };
    private readonly DataGridView _issues = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells, BackgroundColor = SystemColors.Window };
    private readonly Label _recordSummary = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 7, 8, 7) };
    private readonly Button _help = new() { Text = "?", AutoSize = true, Width = 34 };
    private readonly Button _close = new() { Text = "Close", AutoSize = true };

    public DarwinCoreReadinessForm(IReadOnlyList<DarwinCoreReadinessResult> results)
    {
        _results = results ?? throw new ArgumentNullException(nameof(results));
        Text = "Darwin Core Readiness — PRO";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1180;
        Height = 760;
        MinimumSize = new Size(900, 600);
        ShowIcon = false;
        MinimizeBox = false;
        MaximizeBox = true;
        // Order matters: BuildLayout subscribes SelectionChanged, and BuildColumns must run before
        // PopulateSpecimens because rows are added by column position.
        BuildLayout();
        BuildColumns();
        PopulateSpecimens();
        HtmlHelpService.SetContext(this, HelpContextIds.DarwinCoreReadiness);
    }

    private void BuildLayout()
    {
        // Eligible counts specimens with no errors, while errors and warnings are totals; for
        // error counts 0, 2 and 0, eligible is 2 and errors is 2.
        var eligible = _results.Count(d => d.ErrorCount == 0);
        var errors = _results.Sum(d => d.ErrorCount);
        var warnings = _results.Sum(d => d.WarningCount);
        _summary.Text = $"Darwin Core 2026-05-26 readiness preview — {_results.Count:N0} specimen(s), {eligible:N0} without blocking errors, {errors:N0} error(s), {warnings:N0} warning(s). " +
            "Phase 5 validates and previews mappings only; it does not create an export file.";

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        // Sizes the split once the real client height is known. Both minimums are zeroed first so
        // the new SplitterDistance cannot clash with older limits, then the final minimums are
        // applied.
        static void ConfigureStableSplit(SplitContainer split)
        {
            if (split.IsDisposed) return;
            int height = split.ClientSize.Height - split.SplitterWidth;
            // A client area under 4 pixels leaves the split untouched.
            if (height < 4) return;
            // Panel1 gets at most 180 and Panel2 at most 220, each shrunk to fit small heights.
            // For height 600 the values are 180 and 220, the maximum distance is 380, and the
            // initial distance is 300. For height 100 they are 49 and 50, and the distance is 50.
            int lowerMinimum = Math.Min(180, Math.Max(0, (height - 2) / 2));
            int upperMinimum = Math.Min(220, Math.Max(0, height - lowerMinimum - 1));
            int safeInitial = lowerMinimum;
            int maximumDistance = Math.Max(safeInitial, height - upperMinimum);
            int initial = Math.Max(safeInitial, Math.Min(300, maximumDistance));
            split.Panel1MinSize = 0;
            split.Panel2MinSize = 0;
            split.SplitterDistance = initial;
            split.Panel1MinSize = lowerMinimum;
            split.Panel2MinSize = upperMinimum;
        }

        // Runs on Shown rather than in the constructor, because the client height is only final
        // once the form is displayed.
        Shown += delegate { ConfigureStableSplit(split); };
        var rightTabs = new TabControl { Dock = DockStyle.Fill };
        var termsTab = new TabPage("Mapped Darwin Core terms");
        var issuesTab = new TabPage("Validation / readiness");
        termsTab.Controls.Add(_terms);
        issuesTab.Controls.Add(_issues);
        rightTabs.TabPages.Add(termsTab);
        rightTabs.TabPages.Add(issuesTab);

        var rightPanel = new Panel { Dock = DockStyle.Fill };
        rightPanel.Controls.Add(rightTabs);
        // Later-added controls take their docking edge first, so the record summary sits on top
        // and the tabs fill the space below it.
        rightPanel.Controls.Add(_recordSummary);

        split.Panel1.Controls.Add(_specimens);
        split.Panel2.Controls.Add(rightPanel);

        // Right-to-left flow places Close at the far right with Help to its left.
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10), WrapContents = false };
        bottom.Controls.Add(_close);
        bottom.Controls.Add(_help);
        _close.Click += (_, _) => Close();
        _help.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextIds.DarwinCoreReadiness);
        // Mono's DataGridView clears its selection while the form is disposed, after the detail
        // grids have lost their columns; the details are not refreshed then.
        _specimens.SelectionChanged += (_, _) => { if (!Disposing) ShowSelectedRecord(); };
        Controls.Add(split);
        Controls.Add(bottom);
        // The introduction banner is only added when FeatureIntroductionBanner.ShouldShow allows
        // it.
        if (CalteMex.UI.FeatureIntroductionBanner.ShouldShow)
        {
            var introduction = CalteMex.UI.FeatureIntroductionBanner.Create(
                "Before exporting, CalteMex shows what your collection can actually contribute to Darwin Core and where important gaps remain. It is a practical bridge between personal cataloguing and shareable research data because it tells you what to improve before publication.",
                "PRO; also valuable to INSTITUTIONAL publishing workflows");
            introduction.Dock = DockStyle.Top;
            introduction.Height = 82;
            Controls.Add(introduction);
        }
        // Added last so it docks first and stays above the banner.
        Controls.Add(_summary);
        // Makes Escape close the dialog.
        CancelButton = _close;
    }

    private void BuildColumns()
    {
        // Column order must match the value order passed to Rows.Add in PopulateSpecimens.
        _specimens.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Specimen", Width = 160 });
        _specimens.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Readiness", Width = 80 });
        _specimens.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", Width = 150 });
        _specimens.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Errors", Width = 65 });
        _specimens.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Warnings", Width = 75 });
        _specimens.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Sensitive locality", Width = 105 });
        _specimens.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Record", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 220 });

        _terms.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Class", Width = 130 });
        _terms.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Darwin Core term", Width = 210 });
        _terms.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Value", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 280 });
        _terms.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CalteMex source", Width = 270 });

        _issues.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Severity", Width = 85 });
        _issues.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Term", Width = 190 });
        _issues.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Message", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 420 });
    }

    private void PopulateSpecimens()
    {
        _specimens.Rows.Clear();
        foreach (var result in _results)
        {
            // Rows.Add returns the new row's index. The result is kept in Tag so
            // ShowSelectedRecord can read it back; the score is shown as text with a percent sign.
            var row = _specimens.Rows[_specimens.Rows.Add(result.DisplaySpecimen, result.Score + "%", result.Status, result.ErrorCount, result.WarningCount, result.SensitiveLocalityProtected, result.RecordTitle)];
            row.Tag = result;
        }
        // Selecting the first row makes the details appear as soon as the form opens. An empty
        // list leaves no current row.
        if (_specimens.Rows.Count > 0)
        {
            _specimens.Rows[0].Selected = true;
            _specimens.CurrentCell = _specimens.Rows[0].Cells[0];
        }
        // An explicit call covers the cases where no SelectionChanged event fired, such as an
        // empty list, which then shows the prompt.
        ShowSelectedRecord();
    }

    private void ShowSelectedRecord()
    {
        // With no current row, or a row whose Tag is not a result, both detail grids are cleared
        // and the prompt is shown.
        if (_specimens.CurrentRow?.Tag is not DarwinCoreReadinessResult result)
        {
            _terms.Rows.Clear();
            _issues.Rows.Clear();
            _recordSummary.Text = "Select a specimen to review its Darwin Core mapping.";
            return;
        }

        _recordSummary.Text = $"{result.DisplaySpecimen} — {result.Score}% ready — {result.Status}" + (result.SensitiveLocalityProtected ? " — sensitive locality protected" : string.Empty);

        _terms.Rows.Clear();
        // Terms are sorted by category, then by term, ignoring case under the current culture.
        foreach (var term in result.Terms.OrderBy(d => d.Category, StringComparer.CurrentCultureIgnoreCase).ThenBy(d => d.Term, StringComparer.CurrentCultureIgnoreCase))
            _terms.Rows.Add(term.Category, term.Term, term.Value, term.CalteMexSource);

        _issues.Rows.Clear();
        // Highest severity enum values come first. A null term is shown as an empty cell.
        foreach (var issue in result.Issues.OrderByDescending(d => d.Severity).ThenBy(d => d.Term, StringComparer.CurrentCultureIgnoreCase))
            _issues.Rows.Add(issue.Severity.ToString(), issue.Term ?? string.Empty, issue.Message);
        // A placeholder Info row keeps the issues tab from looking empty when a specimen has no
        // issues.
        if (_issues.Rows.Count == 0)
            _issues.Rows.Add("Info", string.Empty, "No readiness issues detected for the CalteMex Darwin Core profile.");
    }
}
