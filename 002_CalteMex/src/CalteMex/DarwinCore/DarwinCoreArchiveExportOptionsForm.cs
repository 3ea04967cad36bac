/*
 * Builds a modal dialog where the user picks which specimen records go into a Darwin Core Archive,
 * sets the archive options, and fills in the eml.xml dataset metadata. The constructor builds
 * every control up front and pre-fills the scope choice and the metadata from the counts and the
 * optional collection it is given. Clicking Create runs Accept, which validates the input,
 * replaces Options with a fresh DarwinCoreArchiveOptions, and closes the form with
 * DialogResult.OK. Callers should read Options only after an OK result; otherwise it keeps its
 * default values.
 */
using CalteMex.Collections;
using CalteMex.Help.WinForms;

namespace CalteMex.DarwinCore
{
    public sealed class DarwinCoreArchiveExportOptionsForm : Form
    {
        private readonly RadioButton _current;
        private readonly RadioButton _selected;
        private readonly RadioButton _entire;
        private readonly CheckBox _preview;
        private readonly CheckBox _report;
        private readonly CheckBox _history;
        private readonly TextBox _title;
        private readonly TextBox _description;
        private readonly TextBox _creator;
        private readonly TextBox _publisher;
        private readonly TextBox _contact;
        private readonly ComboBox _language;
        private readonly ComboBox _license;

        /// <summary>
        /// Stays a default-valued instance until Accept succeeds, so a cancelled dialog never
        /// exposes half-entered values.
        /// </summary>
        public DarwinCoreArchiveOptions Options { get; private set; } = new();

        /// <summary>
        /// selectedCount and collectionCount only enable the scope choices and set their labels;
        /// collection may be null, in which case the title falls back to a fixed name and the other
        /// metadata boxes start empty.
        /// </summary>
        public DarwinCoreArchiveExportOptionsForm(int selectedCount, int collectionCount, CollectionDefinition? collection)
        {
            Text = "Darwin Core Archive (DwC-A) — PRO";
            StartPosition = FormStartPosition.CenterParent;
            Width = 760;
            Height = 720;
            MinimumSize = new Size(680, 620);
            ShowIcon = false;
            MinimizeBox = false;
            MaximizeBox = true;

            var info = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(700, 0),
                Padding = new Padding(12, 12, 12, 8),
                Text = "Create a Darwin Core Archive ZIP containing occurrence.txt, meta.xml and EML dataset metadata. The occurrence data use the same mapping and blocking validation rules as Darwin Core Readiness and the Phase 6 CSV exporter."
            };

            var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12, 4, 12, 12) };

            var scopeGroup = new GroupBox { Dock = DockStyle.Top, Height = 132, Padding = new Padding(14), Text = "Records" };
            // With nothing selected, both selection-based scopes are disabled. A collectionCount
            // of 0 likewise disables the entire-collection scope.
            _current = new RadioButton
            {
                AutoSize = true,
                Left = 18,
                Top = 28,
                Text = selectedCount > 0 ? "Current specimen (first selected)" : "Current specimen (select a specimen first)",
                Enabled = selectedCount > 0
            };
            _selected = new RadioButton
            {
                AutoSize = true,
                Left = 18,
                Top = 56,
                Text = $"Selected specimens ({selectedCount:N0})",
                Enabled = selectedCount > 0
            };
            _entire = new RadioButton
            {
                AutoSize = true,
                Left = 18,
                Top = 84,
                Text = $"Entire collection ({collectionCount:N0})",
                Enabled = collectionCount > 0
            };
            // Picks the initial scope from the selection: 3 selected checks Selected, 1 checks
            // Current, 0 checks Entire. Entire is checked even when collectionCount is 0 and the
            // button is disabled.
            if (selectedCount > 1) _selected.Checked = true;
            else if (selectedCount == 1) _current.Checked = true;
            else _entire.Checked = true;
            scopeGroup.Controls.Add(_current);
            scopeGroup.Controls.Add(_selected);
            scopeGroup.Controls.Add(_entire);

            var optionGroup = new GroupBox { Dock = DockStyle.Top, Height = 126, Padding = new Padding(14), Text = "Archive options" };
            _preview = new CheckBox { AutoSize = true, Left = 18, Top = 27, Text = "Preview Darwin Core readiness before export", Checked = true };
            _report = new CheckBox { AutoSize = true, Left = 18, Top = 53, Text = "Include CalteMex validation / warnings report in the archive", Checked = true };
            _history = new CheckBox { AutoSize = true, Left = 18, Top = 79, Text = "Include historical identification summary (previousIdentifications)", Checked = true };
            optionGroup.Controls.Add(_preview);
            optionGroup.Controls.Add(_report);
            optionGroup.Controls.Add(_history);

            var metadataGroup = new GroupBox { Dock = DockStyle.Top, Height = 326, Padding = new Padding(12), Text = "Dataset metadata (eml.xml)" };
            // Seven fixed-height rows, one per AddMetadataRow call below. Row 1 is 86 pixels tall
            // so the multiline description box has room to show several lines.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(6), AutoSize = false };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            _title = new TextBox { Dock = DockStyle.Fill, Text = collection?.DisplayName ?? "CalteMex collection" };
            // Whitespace-only descriptions count as missing and get the default text. Otherwise
            // the collection's description is used trimmed; the null-forgiving operators rely on
            // that IsNullOrWhiteSpace check.
            _description = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                Text = string.IsNullOrWhiteSpace(collection?.Description)
                    ? "Paleontological specimen occurrence dataset exported from CalteMex."
                    : collection!.Description!.Trim()
            };
            _creator = new TextBox { Dock = DockStyle.Fill, Text = collection?.Author ?? string.Empty };
            _publisher = new TextBox { Dock = DockStyle.Fill, Text = collection?.Institution ?? string.Empty };
            _contact = new TextBox { Dock = DockStyle.Fill, Text = collection?.ContactInformation ?? string.Empty };
            // DropDown style allows free-typed language codes beyond the four listed. Accept turns
            // a blank entry into "en".
            _language = new ComboBox { Dock = DockStyle.Left, Width = 160, DropDownStyle = ComboBoxStyle.DropDown };
            _language.Items.AddRange(["en", "fr", "en-CA", "fr-CA"]);
            _language.Text = "en";
            // DropDownList restricts the choice to the four items. Their order matters because
            // Accept casts the selected index straight to DarwinCoreArchiveLicense.
            _license = new ComboBox { Dock = DockStyle.Left, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            _license.Items.AddRange(["Not specified (private/internal archive)", "CC0 1.0", "CC BY 4.0", "CC BY-NC 4.0"]);
            _license.SelectedIndex = 0;
            AddMetadataRow(grid, 0, "Dataset title *", _title);
            AddMetadataRow(grid, 1, "Description", _description);
            AddMetadataRow(grid, 2, "Creator / author *", _creator);
            AddMetadataRow(grid, 3, "Publisher / institution", _publisher);
            AddMetadataRow(grid, 4, "Contact", _contact);
            AddMetadataRow(grid, 5, "Language", _language);
            AddMetadataRow(grid, 6, "Dataset licence", _license);
            metadataGroup.Controls.Add(grid);

            var privacy = new Label
            {
                Dock = DockStyle.Top,
                Height = 74,
                Padding = new Padding(4, 8, 4, 4),
                Text = "Privacy: sensitive-locality protection is always enforced. Licence selection applies to the exported dataset; choose it deliberately. A licence is strongly recommended before publishing through GBIF/IPT, but CalteMex allows an unspecified licence for private/internal archive exchange."
            };

            // WinForms docks the last-added control first, so scopeGroup ends up at the top and
            // privacy at the bottom, the reverse of the order the controls are added here.
            body.Controls.Add(privacy);
            body.Controls.Add(metadataGroup);
            body.Controls.Add(optionGroup);
            body.Controls.Add(scopeGroup);

            // Right-to-left flow puts the first-added control rightmost, so Create sits at the
            // right edge, then Cancel, with the help button at the left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10), WrapContents = false };
            var createButton = new Button { Text = "Create archive...", AutoSize = true };
            // Setting DialogResult closes the dialog directly. Create has none, so the dialog
            // stays open until Accept has validated the input.
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            var help = new Button { Text = "?", AutoSize = true, Width = 34 };
            createButton.Click += (_, _) => Accept();
            help.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextIds.DarwinCoreArchive);
            buttons.Controls.Add(createButton);
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(help);

            // body is added first so it is docked last and fills whatever space info (top) and
            // buttons (bottom) leave.
            Controls.Add(body);
            Controls.Add(info);
            Controls.Add(buttons);
            // Enter triggers Create, except in the description box, where AcceptsReturn makes
            // Enter insert a new line instead.
            AcceptButton = createButton;
            CancelButton = cancel;
            HtmlHelpService.SetContext(this, HelpContextIds.DarwinCoreArchive);
        }

        /// <summary>
        /// Puts the caption in column 0 and the editor in column 1 of the given row. The vertical
        /// margin keeps single-line editors from touching the row edges.
        /// </summary>
        private static void AddMetadataRow(TableLayoutPanel grid, int row, string label, Control control)
        {
            var l = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = label };
            control.Margin = new Padding(3, 4, 3, 4);
            grid.Controls.Add(l, 0, row);
            grid.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Checks run in order: scope, then title, then creator. The first failure shows a message,
        /// focuses the offending box where there is one, and returns, leaving Options unchanged.
        /// </summary>
        private void Accept()
        {
            // Resolves to null only when no radio button is checked. That case is reported to the
            // user instead of guessing a scope.
            DarwinCoreExportScope? scope = _current.Checked ? DarwinCoreExportScope.CurrentSpecimen
                : _selected.Checked ? DarwinCoreExportScope.SelectedSpecimens
                : _entire.Checked ? DarwinCoreExportScope.EntireCollection
                : null;
            if (scope is null)
            {
                MessageBox.Show(this, "Choose which specimen records to export.", "Darwin Core Archive", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string title = _title.Text.Trim();
            if (title.Length == 0)
            {
                MessageBox.Show(this, "Enter a dataset title for eml.xml.", "Darwin Core Archive", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _title.Focus();
                return;
            }
            string creator = _creator.Text.Trim();
            if (creator.Length == 0)
            {
                MessageBox.Show(this, "Enter the person or organization responsible for creating the dataset.", "Darwin Core Archive", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _creator.Focus();
                return;
            }
            string language = _language.Text.Trim();
            if (language.Length == 0) language = "en";
            // All text fields are trimmed. Description, publisher and contact may end up empty;
            // only title and creator are required.
            Options = new DarwinCoreArchiveOptions
            {
                Scope = scope.Value,
                ShowReadinessPreview = _preview.Checked,
                IncludeExportReport = _report.Checked,
                IncludeHistoricalIdentificationSummary = _history.Checked,
                DatasetTitle = title,
                DatasetDescription = _description.Text.Trim(),
                Creator = creator,
                Publisher = _publisher.Text.Trim(),
                Contact = _contact.Text.Trim(),
                Language = language,
                License = (DarwinCoreArchiveLicense)Math.Max(0, _license.SelectedIndex)
            };
            // OK is set only here, after Options has been rebuilt, so an OK result always comes
            // with validated options.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
