/*
 * Builds a modal dialog that prints QR specimen stickers onto Avery label sheets for a set of
 * record files. The constructor runs an entitlement check, builds the controls, loads the records
 * and the sheet catalogue, and then asks for a printer once the form is shown. Picking a sheet
 * runs SheetChanged, which clamps the start position and calls OptionChanged to recompute the page
 * estimate. The records list, the chosen sheet, the start position and the validated printer name
 * are shared state, and CreateDocument combines them into a SpecimenLabelSheetPrinter for preview
 * or printing. The Print and Preview buttons stay disabled until SelectPrinterInteractive has
 * accepted a printer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Help.WinForms;
using CalteMex.Labels;
using CalteMex.Licensing;
using CalteMex.Theming;
using PhoneScanner;

namespace DataQualityForms
{
    internal sealed class QrStickerForm : Form
    {
        /// <summary>
        /// Paths as passed in; LoadRecords drops duplicates case-insensitively, so the same file
        /// listed twice prints only one sticker.
        /// </summary>
        private readonly IReadOnlyList<string> _recordPaths;
        /// <summary>
        /// May be null, in which case null display name, code and institution are passed to each
        /// record load.
        /// </summary>
        private readonly CollectionDefinition? _collection;
        private readonly List<SpecimenLabelRecordData> _records = new();
        /// <summary>
        /// Holds sheets in the same order as the combo items, so an index found here can be used
        /// directly as a combo index.
        /// </summary>
        private IReadOnlyList<AverySheetDefinition> _sheets = Array.Empty<AverySheetDefinition>();
        /// <summary>
        /// Stays null until SelectPrinterInteractive accepts a printer that PrinterSettings reports
        /// as valid; CreateDocument and EnsurePrinterSelected both depend on it.
        /// </summary>
        private string? _selectedPrinterName;

        private readonly Label _printer = new() { AutoSize = true, Text = "No printer selected." };
        private readonly Button _selectPrinter = new() { Text = "Select printer...", AutoSize = true };
        private readonly Button _previewButton = new() { Text = "Print Preview...", AutoSize = true, Enabled = false };
        private readonly Button _printButton = new() { Text = "Print", AutoSize = true, Enabled = false };
        private readonly ComboBox _sheet = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 410 };
        /// <summary>
        /// The maximum is 1 until a sheet is selected; SheetChanged then raises it to that sheet's
        /// LabelsPerPage.
        /// </summary>
        private readonly NumericUpDown _firstPosition = new() { Minimum = 1, Maximum = 1, Value = 1, Width = 72 };
        private readonly CheckBox _showScientificName = new() { Text = "Show scientific name", AutoSize = true, Checked = true };
        private readonly CheckBox _showPayload = new() { Text = "Print encoded FCSPEC text", AutoSize = true, Checked = false };
        private readonly Label _selection = new() { AutoSize = true };
        private readonly Label _sheetInfo = new() { AutoSize = true };
        private readonly Label _jobInfo = new() { AutoSize = true };
        private readonly Label _warning = new() { AutoSize = true, MaximumSize = new Size(760, 0) };

        public QrStickerForm(IReadOnlyList<string> recordPaths, CollectionDefinition? collection)
        {
            // The entitlement check runs before the path argument is validated and before any
            // control is created.
            EntitlementAuthorization.Demand(CalteMexFeature.QrBarcodeTracking, EntitlementOperation.Export);
            _recordPaths = recordPaths ?? throw new ArgumentNullException(nameof(recordPaths));
            _collection = collection;

            Text = "CalteMex — Print specimen QR stickers";
            HtmlHelpService.SetContext(this, HelpContextIds.QrStickerPrinting);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 540);
            Size = new Size(880, 620);

            // Order matters: BuildLayout attaches SelectedIndexChanged before LoadSheets selects a
            // sheet, so the sheet and job texts fill in. Records load first, so OptionChanged
            // already sees the real record count.
            BuildLayout();
            LoadRecords();
            LoadSheets("avery-address-5160");

            // The printer prompt waits for Shown, so its owner window is already on screen.
            Shown += OnShown;
            ApplicationThemeManager.Register(this);
        }

        private void BuildLayout()
        {
            // Of the nine rows, only row 7 (the warning) takes percent sizing, so it absorbs the
            // spare height and the action buttons stay at the bottom.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 9 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            root.Controls.Add(new Label
            {
                Text = "Print QR stickers for selected specimens",
                AutoSize = true,
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8)
            }, 0, 0);

            root.Controls.Add(_selection, 0, 1);

            var printerRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 14, 0, 4) };
            printerRow.Controls.Add(new Label { Text = "Printer:", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            _printer.Margin = new Padding(0, 7, 12, 0);
            _printer.MaximumSize = new Size(480, 0);
            _selectPrinter.Click += SelectPrinter_Click;
            printerRow.Controls.Add(_printer);
            printerRow.Controls.Add(_selectPrinter);
            root.Controls.Add(printerRow, 0, 2);

            var sheetRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 14, 0, 4) };
            sheetRow.Controls.Add(new Label { Text = "Sticker sheet:", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            _sheet.SelectedIndexChanged += SheetChanged;
            sheetRow.Controls.Add(_sheet);
            var browse = new Button { Text = "Browse Avery catalogue...", AutoSize = true, Margin = new Padding(10, 0, 0, 0) };
            browse.Click += BrowseSheets_Click;
            sheetRow.Controls.Add(browse);
            root.Controls.Add(sheetRow, 0, 3);

            root.Controls.Add(_sheetInfo, 0, 4);

            var positionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 14, 0, 4) };
            positionRow.Controls.Add(new Label { Text = "First unused sticker:", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            _firstPosition.ValueChanged += OptionChanged;
            positionRow.Controls.Add(_firstPosition);
            _showScientificName.Margin = new Padding(20, 6, 0, 0);
            _showPayload.Margin = new Padding(20, 6, 0, 0);
            positionRow.Controls.Add(_showScientificName);
            positionRow.Controls.Add(_showPayload);
            root.Controls.Add(positionRow, 0, 5);

            root.Controls.Add(_jobInfo, 0, 6);
            _warning.ForeColor = SystemColors.GrayText;
            _warning.Margin = new Padding(0, 14, 0, 0);
            root.Controls.Add(_warning, 0, 7);

            // Controls flow right to left, so Close, added first, sits rightmost, with Print and
            // then Print Preview to its left.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
            var cancel = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            _printButton.Click += Print_Click;
            _previewButton.Click += Preview_Click;
            actions.Controls.Add(cancel);
            actions.Controls.Add(_printButton);
            actions.Controls.Add(_previewButton);
            root.Controls.Add(actions, 0, 8);
            CancelButton = cancel;
        }

        /// <summary>
        /// A failure on one file is caught and recorded so the remaining files still load. Records
        /// whose UniqueId is Guid.Empty are skipped with a message instead of being printed.
        /// </summary>
        private void LoadRecords()
        {
            _records.Clear();
            var problems = new List<string>();
            foreach (string path in _recordPaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var record = SpecimenLabelRecordData.Load(path, _collection?.DisplayName, _collection?.CollectionCode, _collection?.Institution);
                    if (record.UniqueId == Guid.Empty)
                    {
                        problems.Add(Path.GetFileName(path) + " has no valid record_identity.unique_id.");
                        continue;
                    }
                    _records.Add(record);
                }
                catch (Exception ex)
                {
                    problems.Add(Path.GetFileName(path) + ": " + ex.Message);
                }
            }

            // With no loadable records the text reads "0 selected specimens will be printed."
            _selection.Text = _records.Count == 1
                ? "1 specimen will be printed."
                : $"{_records.Count} selected specimens will be printed.";
            // At most the first six problems are listed, so the label stays a manageable size when
            // many files fail.
            _warning.Text = problems.Count == 0
                ? "Each sticker contains the specimen's stable CalteMex QR code. Print Avery sheets at 100% / Actual Size; do not use Fit to Page."
                : "Some selected records were skipped:\r\n• " + string.Join("\r\n• ", problems.Take(6));
        }

        /// <summary>
        /// Reloads the whole catalogue from the store. It selects the sheet whose Id matches
        /// preferredId ignoring case, or index 0 when the id is blank or not found.
        /// </summary>
        private void LoadSheets(string? preferredId)
        {
            _sheets = AverySheetCatalogueStore.LoadAll();
            _sheet.BeginUpdate();
            // EndUpdate sits in finally so the combo resumes painting even if adding an item
            // throws.
            try
            {
                _sheet.Items.Clear();
                foreach (var sheet in _sheets)
                    _sheet.Items.Add(sheet);
            }
            finally { _sheet.EndUpdate(); }

            int selected = 0;
            if (!string.IsNullOrWhiteSpace(preferredId))
            {
                for (int i = 0; i < _sheet.Items.Count; i++)
                {
                    if (_sheet.Items[i] is AverySheetDefinition sheet && string.Equals(sheet.Id, preferredId, StringComparison.OrdinalIgnoreCase))
                    {
                        selected = i;
                        break;
                    }
                }
            }
            // With an empty catalogue nothing is selected, SheetChanged never runs, and the start
            // position keeps its maximum of 1.
            if (_sheet.Items.Count > 0)
                _sheet.SelectedIndex = Math.Clamp(selected, 0, _sheet.Items.Count - 1);
        }

        private AverySheetDefinition? CurrentSheet => _sheet.SelectedItem as AverySheetDefinition;

        /// <summary>
        /// A sheet chosen in the catalogue browser is selected in place if it is already in the
        /// cached list. Otherwise the catalogue is reloaded and that id is preferred, falling back
        /// to the first sheet if it is still missing.
        /// </summary>
        private void BrowseSheets_Click(object? sender, EventArgs e)
        {
            using var form = new AverySheetCatalogueForm(true, CurrentSheet?.Id);
            if (form.ShowDialog(this) != DialogResult.OK || form.SelectedSheet is null) return;
            int index = _sheets.ToList().FindIndex(sheet => string.Equals(sheet.Id, form.SelectedSheet.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) _sheet.SelectedIndex = index;
            else LoadSheets(form.SelectedSheet.Id);
        }

        private void SheetChanged(object? sender, EventArgs e)
        {
            var sheet = CurrentSheet;
            if (sheet is null)
            {
                _sheetInfo.Text = "No sticker sheet selected.";
                _jobInfo.Text = string.Empty;
                return;
            }

            // Lowering Maximum and Value can raise ValueChanged, which also runs OptionChanged;
            // the explicit call below covers the case where it does not.
            _firstPosition.Maximum = Math.Max(1, sheet.LabelsPerPage);
            if (_firstPosition.Value > _firstPosition.Maximum)
                _firstPosition.Value = _firstPosition.Maximum;

            // Estimated QR side in inches is the smaller of the label height minus 0.08 and 43% of
            // the width, floored at 0. For a 2.625 × 1 in label that is min(0.92, 1.129) = 0.92,
            // which rates excellent. For a 1.75 × 0.5 in label it is min(0.42, 0.753) = 0.42,
            // which rates too small.
            float shortSide = (float)Math.Max(0, Math.Min(sheet.LabelHeightInches - 0.08, sheet.LabelWidthInches * 0.43));
            string quality = shortSide >= 0.8F ? "excellent" : shortSide >= 0.62F ? "good" : shortSide >= 0.5F ? "small" : "too small";
            _sheetInfo.Text = $"{sheet.DisplayName}  •  {sheet.Columns} × {sheet.Rows} = {sheet.LabelsPerPage} stickers/sheet  •  {sheet.LabelWidthInches:0.###} × {sheet.LabelHeightInches:0.###} in  •  QR size: {quality}";
            OptionChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Recomputes the sheet count: the first sheet holds only the positions from the chosen
        /// start onward, and later sheets are full. Example: 30 per sheet, start position 25, 10
        /// records gives first = 24, onFirst = 6, remaining = 4, pages = 1 + ceil(4/30) = 2.
        /// </summary>
        private void OptionChanged(object? sender, EventArgs e)
        {
            var sheet = CurrentSheet;
            if (sheet is null || _records.Count == 0)
            {
                // The record count is checked first, so an empty selection is reported even when
                // no sheet is selected.
                _jobInfo.Text = _records.Count == 0 ? "No printable specimen records are selected." : string.Empty;
                return;
            }
            int first = Math.Max(0, (int)_firstPosition.Value - 1);
            int onFirst = Math.Max(0, sheet.LabelsPerPage - first);
            int remaining = Math.Max(0, _records.Count - onFirst);
            int pages = 1 + (remaining == 0 ? 0 : (int)Math.Ceiling(remaining / (double)sheet.LabelsPerPage));
            _jobInfo.Text = $"Print job: {_records.Count} sticker(s), {pages} sheet(s). First sticker position: {_firstPosition.Value}.";
        }

        /// <summary>
        /// Returns null when no sheet, record or printer is set, or when the user declines the
        /// small-QR warning; callers then just return without an error.
        /// </summary>
        private SpecimenLabelSheetPrinter? CreateDocument()
        {
            var sheet = CurrentSheet;
            if (sheet is null || _records.Count == 0 || string.IsNullOrWhiteSpace(_selectedPrinterName))
                return null;
            // Same size formula as SheetChanged but without the zero floor, so the 0.5 in
            // threshold here matches the "too small" rating shown there.
            double shortSide = Math.Min(sheet.LabelHeightInches - 0.08, sheet.LabelWidthInches * 0.43);
            if (shortSide < 0.5 && MessageBox.Show(this,
                "The selected sticker is very small for a museum QR code and may be difficult to scan after printing.\r\n\r\nContinue anyway?",
                "QR sticker size", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return null;
            // The one-based start position from the spinner becomes a zero-based slot index for
            // the printer.
            return new SpecimenLabelSheetPrinter(_records, sheet, Math.Max(0, (int)_firstPosition.Value - 1),
                _showScientificName.Checked, _showPayload.Checked, _selectedPrinterName);
        }

        /// <summary>
        /// If no printer gets chosen, nothing happens. The printer object is disposed when the
        /// preview dialog closes, and any exception from building or showing it goes to
        /// ShowPrinterError.
        /// </summary>
        private void Preview_Click(object? sender, EventArgs e)
        {
            if (!EnsurePrinterSelected())
                return;

            try
            {
                using var document = CreateDocument();
                if (document is null) return;
                using var preview = new PrintPreviewDialog
                {
                    Document = document.Document,
                    Width = 1080,
                    Height = 820
                };
                preview.ShowDialog(this);
            }
            catch (Exception ex)
            {
                ShowPrinterError(ex);
            }
        }

        /// <summary>
        /// The confirmation comes after CreateDocument, so a small-sticker warning, if any, is
        /// answered before the user confirms the job.
        /// </summary>
        private void Print_Click(object? sender, EventArgs e)
        {
            if (!EnsurePrinterSelected())
                return;

            try
            {
                using var document = CreateDocument();
                if (document is null) return;
                var result = MessageBox.Show(this,
                    $"Print {_records.Count} QR sticker(s) to:\r\n\r\n{_selectedPrinterName}\r\n\r\nContinue?",
                    "Print QR Stickers", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result != DialogResult.Yes)
                    return;

                // Printing is started only after an explicit Yes; any other answer leaves the form
                // open with its settings unchanged.
                document.Document.Print();
            }
            catch (Exception ex)
            {
                ShowPrinterError(ex);
            }
        }

        /// <summary>
        /// Opens the picker only when no printer is set yet, so a printer chosen earlier is not
        /// asked for again.
        /// </summary>
        private void OnShown(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_selectedPrinterName))
                SelectPrinterInteractive();
        }

        private void SelectPrinter_Click(object? sender, EventArgs e) => SelectPrinterInteractive();

        /// <summary>
        /// Returns true when a printer was already set, or when the picker just set one. A
        /// cancelled or rejected choice returns false.
        /// </summary>
        private bool EnsurePrinterSelected()
        {
            if (!string.IsNullOrWhiteSpace(_selectedPrinterName))
                return true;
            SelectPrinterInteractive();
            return !string.IsNullOrWhiteSpace(_selectedPrinterName);
        }

        /// <summary>
        /// Lists installed printer names, skipping blank ones, with case-insensitive duplicates
        /// removed and sorted. Cancelling or choosing an unavailable printer keeps the previous
        /// selection, and every exception is shown through ShowPrinterError.
        /// </summary>
        private void SelectPrinterInteractive()
        {
            try
            {
                var printers = PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                if (printers.Count == 0)
                {
                    MessageBox.Show(this,
                        "Windows reports no installed printers. Install or enable a printer (Microsoft Print to PDF is sufficient for testing), then try again.",
                        "Select printer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string? defaultName = null;
                // A failure while reading the system default printer is ignored; the list then
                // preselects the current choice or the first entry.
                try
                {
                    var defaultSettings = new PrinterSettings();
                    if (defaultSettings.IsValid) defaultName = defaultSettings.PrinterName;
                }
                catch { }

                using var form = new Form
                {
                    Text = "CalteMex — Select printer",
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MinimizeBox = false,
                    MaximizeBox = false,
                    ShowInTaskbar = false,
                    ClientSize = new Size(610, 145)
                };

                var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 3 };
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

                var label = new Label { Text = "Choose the printer to use for this QR sticker job:", AutoSize = true };
                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 560,
                    Margin = new Padding(0, 10, 0, 10)
                };
                combo.Items.AddRange(printers.Cast<object>().ToArray());
                // Preselection order is the printer chosen earlier, then the system default, then
                // the first name in the sorted list.
                string? preferred = _selectedPrinterName ?? defaultName;
                int selectedIndex = preferred is null
                    ? -1
                    : printers.FindIndex(p => string.Equals(p, preferred, StringComparison.CurrentCultureIgnoreCase));
                combo.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;

                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
                var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
                var ok = new Button { Text = "Select", AutoSize = true, DialogResult = DialogResult.OK };
                actions.Controls.Add(cancel);
                actions.Controls.Add(ok);

                root.Controls.Add(label, 0, 0);
                root.Controls.Add(combo, 0, 1);
                root.Controls.Add(actions, 0, 2);
                form.Controls.Add(root);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                ApplicationThemeManager.Register(form);

                // The pattern both checks that an item is selected and binds its name; with
                // DropDownList style the item is one of the listed printer strings.
                if (form.ShowDialog(this) != DialogResult.OK || combo.SelectedItem is not string selected)
                    return;
                var settings = new PrinterSettings { PrinterName = selected };
                // A listed printer can still be unavailable, so it is checked again before being
                // accepted.
                if (!settings.IsValid)
                {
                    MessageBox.Show(this,
                        "The selected printer is not currently available:\r\n\r\n" + selected,
                        "Select printer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Accepting the printer enables Print and Preview and recomputes the job text.
                // Before this, both buttons stay disabled from their initial state.
                _selectedPrinterName = selected;
                _printer.Text = selected;
                _selectPrinter.Text = "Change printer...";
                _printButton.Enabled = true;
                _previewButton.Enabled = true;
                OptionChanged(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ShowPrinterError(ex);
            }
        }

        private void ShowPrinterError(Exception ex)
        {
            // Falls back to a fixed sentence when the exception message is empty, so the Details
            // line is never blank.
            string detail = string.IsNullOrWhiteSpace(ex.Message) ? "Windows did not provide additional details." : ex.Message;
            MessageBox.Show(this,
                "Windows printing is currently unavailable for the selected printer.\r\n\r\n" +
                "Check that the Windows Print Spooler service is running and that the selected printer is installed and reachable. You can also select Microsoft Print to PDF for testing.\r\n\r\n" +
                "Details: " + detail,
                "Print QR Stickers", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
