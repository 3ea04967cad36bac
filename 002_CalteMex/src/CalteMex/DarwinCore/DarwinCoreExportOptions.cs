/*
 * Holds the choices and the outcome for a Simple Darwin Core CSV export, plus the modal dialog
 * that collects those choices. The dialog takes the selected and collection counts, uses them to
 * enable and preselect one of three scope radio buttons, and shows three option checkboxes.
 * Pressing Export runs Accept, which copies the controls into a new DarwinCoreExportOptions and
 * closes with DialogResult.OK. A caller reads Options only after ShowDialog returns OK, because
 * Cancel leaves the default instance in place.
 */
using System.Windows.Forms;

namespace CalteMex.DarwinCore;

/// <summary>
/// Scope and format options for Simple Darwin Core CSV export.
/// </summary>
public sealed class DarwinCoreExportOptions
{
    /// <summary>
    /// Defaults are selected specimens with all three flags on, and the dialog's checkboxes start
    /// in the same state.
    /// </summary>
    public DarwinCoreExportScope Scope { get; set; } = DarwinCoreExportScope.SelectedSpecimens;

    public bool ShowReadinessPreview { get; set; } = true;

    public bool IncludeExportReport { get; set; } = true;

    public bool IncludeHistoricalIdentificationSummary { get; set; } = true;
}

/// <summary>Outcome of an approved Darwin Core CSV export.</summary>
public sealed class DarwinCoreExportSummary
{
    public string CsvPath { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, unlike CsvPath, which starts as an empty string.
    /// </summary>
    public string? ReportPath { get; init; }

    public int EvaluatedCount { get; init; }

    public int ExportedCount { get; init; }

    /// <summary>Records with blocking readiness errors that were excluded from the CSV.</summary>
    public int BlockedCount { get; init; }

    public int ExportedWithWarningsCount { get; init; }

    /// <summary>Exported records whose sensitive locality is withheld.</summary>
    public int SensitiveLocalityProtectedCount { get; init; }

    public int ColumnCount { get; init; }
}

/// <summary>
/// Modal dialog collecting Simple Darwin Core CSV export choices.
/// </summary>
public sealed class DarwinCoreExportOptionsForm : Form
{
    /// <summary>
    /// All three radio buttons share recordsGroup as their parent, so Windows Forms keeps at most
    /// one of them checked, and Accept relies on that when it reads the first checked one.
    /// </summary>
    private readonly RadioButton _current;
    private readonly RadioButton _selected;
    private readonly RadioButton _entire;
    private readonly CheckBox _preview;
    private readonly CheckBox _report;
    private readonly CheckBox _history;

    /// <summary>
    /// Replaced only in Accept, so after Cancel or closing the window this is still a
    /// default-constructed instance.
    /// </summary>
    public DarwinCoreExportOptions Options { get; private set; } = new();

    public DarwinCoreExportOptionsForm(int selectedCount, int collectionCount)
    {
        Text = "Darwin Core Export — PRO";
        StartPosition = FormStartPosition.CenterParent;
        Width = 620;
        Height = 500;
        MinimumSize = new System.Drawing.Size(560, 460);
        ShowIcon = false;
        MinimizeBox = false;
        MaximizeBox = false;

        var note = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12, 12, 12, 8),
            Text = "Create a Simple Darwin Core CSV using the same mapping and validation shown by "
                + "Darwin Core Readiness. Records with blocking readiness errors are not written "
                + "to the CSV."
        };

        var recordsGroup = new GroupBox
        {
            Dock = DockStyle.Top,
            Height = 142,
            Padding = new Padding(14),
            Text = "Records"
        };

        // With no selection, this button is disabled and its label asks the user to select a
        // specimen, and so is the "Selected specimens" button below it.
        _current = new RadioButton
        {
            AutoSize = true,
            Left = 18,
            Top = 30,
            Text = selectedCount > 0
                ? "Current specimen (first selected)"
                : "Current specimen (select a specimen first)",
            Enabled = selectedCount > 0
        };
        _selected = new RadioButton
        {
            AutoSize = true,
            Left = 18,
            Top = 60,
            Text = $"Selected specimens ({selectedCount:N0})",
            Enabled = selectedCount > 0
        };
        _entire = new RadioButton
        {
            AutoSize = true,
            Left = 18,
            Top = 90,
            Text = $"Entire collection ({collectionCount:N0})",
            Enabled = collectionCount > 0
        };
        // Preselection follows the selection size: 3 selected chooses Selected specimens, 1
        // chooses Current specimen, and 0 falls back to Entire collection. That fallback stays
        // checked even when collectionCount is 0 and the button is disabled.
        if (selectedCount > 1)
        {
            _selected.Checked = true;
        }
        else if (selectedCount == 1)
        {
            _current.Checked = true;
        }
        else
        {
            _entire.Checked = true;
        }

        recordsGroup.Controls.Add(_current);
        recordsGroup.Controls.Add(_selected);
        recordsGroup.Controls.Add(_entire);

        var optionsGroup = new GroupBox
        {
            Dock = DockStyle.Top,
            Height = 135,
            Padding = new Padding(14),
            Text = "Export options"
        };

        _preview = new CheckBox
        {
            AutoSize = true,
            Left = 18,
            Top = 30,
            Text = "Preview Darwin Core readiness before export",
            Checked = true
        };

        _report = new CheckBox
        {
            AutoSize = true,
            Left = 18,
            Top = 58,
            Text = "Create companion validation / warnings report",
            Checked = true
        };

        _history = new CheckBox
        {
            AutoSize = true,
            Left = 18,
            Top = 86,
            Text = "Include historical identification summary (previousIdentifications)",
            Checked = true
        };

        optionsGroup.Controls.Add(_preview);
        optionsGroup.Controls.Add(_report);
        optionsGroup.Controls.Add(_history);

        var privacy = new Label
        {
            Dock = DockStyle.Top,
            Height = 64,
            Padding = new Padding(12, 10, 12, 6),
            Text = "Privacy: CalteMex always respects each specimen's "
                + "“Hide sensitive locality data when sharing” setting. Protected locality, "
                + "coordinates, advanced georeference evidence, and original-label locality "
                + "evidence remain withheld in this export."
        };

        // With RightToLeft flow, the first control added (Export) sits at the right edge, and Help
        // ends up leftmost.
        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10),
            WrapContents = false
        };

        var exportButton = new Button { Text = "Export...", AutoSize = true };
        var cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var helpButton = new Button { Text = "?", AutoSize = true, Width = 34 };

        // Export goes through Accept instead of having a preset DialogResult, so the dialog closes
        // only after Accept has built Options.
        exportButton.Click += delegate { Accept(); };
        helpButton.Click += delegate
        {
            CalteMex.Help.WinForms.HtmlHelpService.ShowContext(this, CalteMex.Help.WinForms.HelpContextIds.DarwinCoreExport);
        };

        buttonPanel.Controls.Add(exportButton);
        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(helpButton);

        // Windows Forms docks controls from the last added to the first. The bottom button panel
        // is therefore placed first, and the top-docked items stack as note, records, options,
        // privacy from top to bottom; reordering these Add calls reorders the layout.
        Controls.Add(privacy);
        Controls.Add(optionsGroup);
        Controls.Add(recordsGroup);
        Controls.Add(note);
        Controls.Add(buttonPanel);

        // Enter triggers Export (and so Accept), while Escape triggers Cancel, whose DialogResult
        // closes the form without touching Options.
        AcceptButton = exportButton;
        CancelButton = cancelButton;

        CalteMex.Help.WinForms.HtmlHelpService.SetContext(this, CalteMex.Help.WinForms.HelpContextIds.DarwinCoreExport);
    }

    private void Accept()
    {
        // The first checked button in the order current, selected, entire decides the scope, and
        // null means none is checked.
        DarwinCoreExportScope? scope =
            _current.Checked ? DarwinCoreExportScope.CurrentSpecimen
            : _selected.Checked ? DarwinCoreExportScope.SelectedSpecimens
            : _entire.Checked ? DarwinCoreExportScope.EntireCollection
            : null;

        // The dialog stays open with Options unchanged, so the user can pick a scope and press
        // Export again.
        if (scope is null)
        {
            MessageBox.Show(
                this,
                "Choose which specimen records to export.",
                "Darwin Core Export",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        Options = new DarwinCoreExportOptions
        {
            Scope = scope.Value,
            ShowReadinessPreview = _preview.Checked,
            IncludeExportReport = _report.Checked,
            IncludeHistoricalIdentificationSummary = _history.Checked
        };

        // Setting OK here is what lets ShowDialog's caller tell an accepted export from a
        // cancelled one.
        DialogResult = DialogResult.OK;
        Close();
    }
}
