/*
 * Collects the record scope, package switches and dataset metadata for a Darwin Core Data Package
 * export, and returns them through the Options property. The constructor builds the controls,
 * preselects a scope from the selection and collection counts, and prefills the metadata from the
 * optional collection definition. The export button runs Commit, which checks the scope, title and
 * creator, fills default language and version values, builds a new options object, sets
 * DialogResult to OK and closes. Cancel closes without running Commit, so Options keeps its
 * default-constructed value and only an OK result means it holds the user's choices.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Help.WinForms;

namespace CalteMex.DarwinCore;

public sealed class DarwinCoreDataPackageExportOptionsForm : Form
{
    /// <summary>
    /// The three radio buttons are added to the same group box, so WinForms lets only one of them
    /// be checked at a time.
    /// </summary>
    private readonly RadioButton _current = new();
    private readonly RadioButton _selected = new();
    private readonly RadioButton _entire = new();
    private readonly CheckBox _preview = new();
    private readonly CheckBox _report = new();
    private readonly CheckBox _history = new();
    private readonly CheckBox _legacyArchive = new();
    private readonly CheckBox _transferZip = new();
    private readonly TextBox _title = new();
    private readonly TextBox _description = new();
    private readonly TextBox _creator = new();
    private readonly TextBox _publisher = new();
    private readonly TextBox _contact = new();
    private readonly ComboBox _language = new();
    private readonly TextBox _version = new();
    private readonly ComboBox _license = new();

    /// <summary>
    /// Only Commit replaces this instance. Until then it holds the model defaults: EntireCollection
    /// scope and an empty title and creator.
    /// </summary>
    public DarwinCoreDataPackageOptions Options { get; private set; } = new();

    public DarwinCoreDataPackageExportOptionsForm(int selectedCount, int collectionCount, CollectionDefinition? collection)
    {
        Text = "Institutional Publishing / DwC Data Package — INSTITUTIONAL";
        StartPosition = FormStartPosition.CenterParent;
        Width = 820;
        Height = 790;
        MinimumSize = new Size(720, 650);
        ShowIcon = false;
        MinimizeBox = false;
        MaximizeBox = true;

        var intro = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Padding = new Padding(12, 12, 12, 8),
            Text = "Create an institutional Darwin Core Data Package (DwC-DP) with relational Event, Occurrence, Material, Identification and Geological Context tables. The package reuses the exact Phase 5-7 Darwin Core readiness mapping and privacy rules."
        };

        var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12, 4, 12, 12) };

        var scopeGroup = new GroupBox
        {
            Dock = DockStyle.Top,
            Height = 132,
            Padding = new Padding(14),
            Text = "Records"
        };
        _current.AutoSize = true;
        _current.Left = 18;
        _current.Top = 28;
        // The current-specimen choice is disabled when nothing is selected, and its caption then
        // tells the user to select a specimen first.
        _current.Text = selectedCount > 0 ? "Current specimen (first selected)" : "Current specimen (select a specimen first)";
        _current.Enabled = selectedCount > 0;
        _selected.AutoSize = true;
        _selected.Left = 18;
        _selected.Top = 56;
        _selected.Text = $"Selected specimens ({selectedCount:N0})";
        _selected.Enabled = selectedCount > 0;
        _entire.AutoSize = true;
        _entire.Left = 18;
        _entire.Top = 84;
        _entire.Text = $"Entire collection ({collectionCount:N0})";
        _entire.Enabled = collectionCount > 0;
        // Commit reads only the Checked states, so this preselection is the scope used if the user
        // changes nothing. For example, 3 selected picks Selected, 1 picks Current, and 0 picks
        // Entire even when collectionCount is 0 and that button is disabled.
        if (selectedCount > 1) _selected.Checked = true;
        else if (selectedCount == 1) _current.Checked = true;
        else _entire.Checked = true;
        scopeGroup.Controls.Add(_current);
        scopeGroup.Controls.Add(_selected);
        scopeGroup.Controls.Add(_entire);

        var optionsGroup = new GroupBox
        {
            Dock = DockStyle.Top,
            Height = 166,
            Padding = new Padding(14),
            Text = "Publishing package"
        };
        _preview.AutoSize = true;
        _preview.Left = 18;
        _preview.Top = 27;
        _preview.Text = "Preview Darwin Core readiness before publishing";
        _preview.Checked = true;
        _report.AutoSize = true;
        _report.Left = 18;
        _report.Top = 53;
        _report.Text = "Include CalteMex validation / warnings report";
        _report.Checked = true;
        _history.AutoSize = true;
        _history.Left = 18;
        _history.Top = 79;
        _history.Text = "Publish full Identification History as Identification rows";
        _history.Checked = true;
        _legacyArchive.AutoSize = true;
        _legacyArchive.Left = 18;
        _legacyArchive.Top = 105;
        _legacyArchive.Text = "Include legacy Darwin Core Archive (DwC-A) companion";
        _legacyArchive.Checked = true;
        _transferZip.AutoSize = true;
        _transferZip.Left = 18;
        _transferZip.Top = 131;
        _transferZip.Text = "Create an additional ZIP transfer bundle";
        _transferZip.Checked = true;
        optionsGroup.Controls.Add(_preview);
        optionsGroup.Controls.Add(_report);
        optionsGroup.Controls.Add(_history);
        optionsGroup.Controls.Add(_legacyArchive);
        optionsGroup.Controls.Add(_transferZip);

        var metadataGroup = new GroupBox
        {
            Dock = DockStyle.Top,
            Height = 364,
            Padding = new Padding(12),
            Text = "Dataset metadata"
        };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 8,
            Padding = new Padding(6),
            AutoSize = false
        };
        // The first column is fixed at 165 px for captions, and the second column takes all
        // remaining width for the inputs.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        // Row 1 is taller, at 86 px, because it holds the multiline description box.
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
        // Rows 2 through 7 are 34 px each, giving eight row styles in total. This matches RowCount
        // and the row indexes 0 to 7 passed to AddRow.
        for (var i = 2; i < 8; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

        _title.Dock = DockStyle.Fill;
        // Falls back to a fixed title when there is no collection or its DisplayName is null.
        _title.Text = collection?.DisplayName ?? "CalteMex collection";
        _description.Dock = DockStyle.Fill;
        _description.Multiline = true;
        _description.AcceptsReturn = true;
        _description.ScrollBars = ScrollBars.Vertical;
        // A null, empty or whitespace-only description gets the generic text. Otherwise the
        // trimmed description is used, and the null-forgiving operators rely on this check.
        _description.Text = string.IsNullOrWhiteSpace(collection?.Description)
            ? "Paleontological specimen dataset exported from CalteMex."
            : collection!.Description!.Trim();
        _creator.Dock = DockStyle.Fill;
        _creator.Text = collection?.Author ?? string.Empty;
        _publisher.Dock = DockStyle.Fill;
        _publisher.Text = collection?.Institution ?? string.Empty;
        _contact.Dock = DockStyle.Fill;
        _contact.Text = collection?.ContactInformation ?? string.Empty;
        _language.Dock = DockStyle.Left;
        _language.Width = 160;
        // DropDown style lets the user type a tag that is not in the list. Commit trims it and
        // turns an empty value into "en".
        _language.DropDownStyle = ComboBoxStyle.DropDown;
        _language.Items.AddRange(["en", "fr", "en-CA", "fr-CA"]);
        _language.Text = "en";
        _version.Dock = DockStyle.Left;
        _version.Width = 120;
        _version.Text = "1.0";
        _license.Dock = DockStyle.Left;
        _license.Width = 260;
        // DropDownList limits the choice to these four items. Commit casts the selected index
        // straight to DarwinCoreArchiveLicense, so index 0 becomes the enum's zero value, and the
        // item order decides which licence is stored.
        _license.DropDownStyle = ComboBoxStyle.DropDownList;
        _license.Items.AddRange(["Not specified (private/internal package)", "CC0 1.0", "CC BY 4.0", "CC BY-NC 4.0"]);
        _license.SelectedIndex = 0;

        AddRow(table, 0, "Dataset title *", _title);
        AddRow(table, 1, "Description", _description);
        AddRow(table, 2, "Creator / author *", _creator);
        AddRow(table, 3, "Publisher / institution", _publisher);
        AddRow(table, 4, "Contact", _contact);
        AddRow(table, 5, "Language", _language);
        AddRow(table, 6, "Dataset version", _version);
        AddRow(table, 7, "Dataset licence", _license);
        metadataGroup.Controls.Add(table);

        var privacy = new Label
        {
            Dock = DockStyle.Top,
            Height = 88,
            Padding = new Padding(4, 8, 4, 4),
            Text = "Privacy: CalteMex always respects each specimen's “Hide sensitive locality data when sharing” setting. The package writer uses the already-protected Darwin Core readiness terms and never reconstructs withheld coordinates, georeference evidence, or original-label locality information. The ZIP option is a transfer convenience; the package root remains the generated folder."
        };

        // With Dock set to Top, the control added last is placed highest. The panel therefore
        // shows, from top to bottom, records, publishing options, metadata, and then the privacy
        // note.
        content.Controls.Add(privacy);
        content.Controls.Add(metadataGroup);
        content.Controls.Add(optionsGroup);
        content.Controls.Add(scopeGroup);

        // RightToLeft flow puts the first button added (export) at the far right, then Cancel,
        // with the help button leftmost.
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(10),
            WrapContents = false
        };
        var export = new Button { Text = "Create publishing package...", AutoSize = true };
        // A button with a DialogResult closes a modal form on click without calling Commit.
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var help = new Button { Text = "?", AutoSize = true, Width = 34 };
        export.Click += (_, _) => Commit();
        help.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextIds.InstitutionalPublishingDarwinCoreDataPackage);
        buttons.Controls.Add(export);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(help);

        // The Fill panel is added first, so it is docked last and takes the space left between the
        // top intro label and the bottom button bar.
        Controls.Add(content);
        Controls.Add(intro);
        Controls.Add(buttons);
        // Enter outside the description box runs Commit via the export button, and Escape cancels.
        AcceptButton = export;
        CancelButton = cancel;
        // Registers the same help context on the form that the "?" button opens directly.
        HtmlHelpService.SetContext(this, HelpContextIds.InstitutionalPublishingDarwinCoreDataPackage);
    }

    private static void AddRow(TableLayoutPanel table, int row, string label, Control input)
    {
        var caption = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = label };
        // The 4 px top and bottom margins keep each input inset inside its 34 px row.
        input.Margin = new Padding(3, 4, 3, 4);
        table.Controls.Add(caption, 0, row);
        table.Controls.Add(input, 1, row);
    }

    private void Commit()
    {
        // Nullable so that the case where no radio button is checked can be detected, and then
        // reported instead of being given a default.
        DarwinCoreExportScope? scope = null;
        if (_current.Checked) scope = DarwinCoreExportScope.CurrentSpecimen;
        else if (_selected.Checked) scope = DarwinCoreExportScope.SelectedSpecimens;
        else if (_entire.Checked) scope = DarwinCoreExportScope.EntireCollection;
        if (scope is null)
        {
            MessageBox.Show(this, "Choose which specimen records to publish.", "Institutional Publishing", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Title and creator are the fields marked with an asterisk. If either is blank after
        // trimming, the user gets a message, focus moves to that box, and the dialog stays open.
        var title = _title.Text.Trim();
        if (title.Length == 0)
        {
            MessageBox.Show(this, "Enter a dataset title.", "Institutional Publishing", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _title.Focus();
            return;
        }
        var creator = _creator.Text.Trim();
        if (creator.Length == 0)
        {
            MessageBox.Show(this, "Enter the person or organization responsible for creating the dataset.", "Institutional Publishing", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _creator.Focus();
            return;
        }
        // An empty language or version falls back to the same values the form prefills and the
        // options class uses as defaults.
        var language = _language.Text.Trim();
        if (language.Length == 0) language = "en";
        var version = _version.Text.Trim();
        if (version.Length == 0) version = "1.0";

        // The remaining text fields are trimmed but may be empty; only title and creator are
        // required.
        Options = new DarwinCoreDataPackageOptions
        {
            Scope = scope.Value,
            ShowReadinessPreview = _preview.Checked,
            IncludeValidationReport = _report.Checked,
            IncludeIdentificationHistory = _history.Checked,
            IncludeLegacyDarwinCoreArchive = _legacyArchive.Checked,
            CreateTransferZip = _transferZip.Checked,
            DatasetTitle = title,
            DatasetDescription = _description.Text.Trim(),
            Creator = creator,
            Publisher = _publisher.Text.Trim(),
            Contact = _contact.Text.Trim(),
            Language = language,
            DatasetVersion = version,
            License = (DarwinCoreArchiveLicense)Math.Max(0, _license.SelectedIndex)
        };
        // Setting OK tells the caller that Options now holds the validated values rather than the
        // defaults.
        DialogResult = DialogResult.OK;
        Close();
    }
}
