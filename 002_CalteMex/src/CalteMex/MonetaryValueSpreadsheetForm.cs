/*
 * Builds a window that scans every JSON file under a specimen repository folder, pulls the
 * estimated monetary value and identifying fields out of each, and shows them in a filterable,
 * sortable, printable grid. ReloadData reads the files through TryReadRow into _allRows and
 * refills the quick-look combo boxes. Every filter control's change event then calls
 * ApplyFilterAndSort, which narrows and orders _allRows into _filteredRows, rebinds the grid and
 * refreshes the per-currency totals. The JSON readers share TryGetPath, which walks dotted
 * property paths with a case-insensitive fallback. Printing pages through _filteredRows using
 * _printRowIndex, which BeginPrint resets so each preview or print job starts at the first row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace CalteMex
{
    /// <summary>
    /// Owns every control and the print document; the two row lists and the print index further
    /// down are its only changing state.
    /// </summary>
    public sealed class MonetaryValueSpreadsheetForm : Form
    {
        /// <summary>
        /// One grid and print row per readable JSON file. TryReadRow fills every string property
        /// with a non-null value, so filtering and display code can treat blank and missing alike.
        /// </summary>
        private sealed class SpreadsheetRow
        {
            public string Inventory { get; set; } = string.Empty;
            public string UniqueId { get; set; } = string.Empty;
            public string Taxon { get; set; } = string.Empty;
            /// <summary>
            /// Null when the file has no amount or it cannot be read as a number; such rows are
            /// hidden while "Only records with amount" is checked.
            /// </summary>
            public double? Amount { get; set; }
            public string Currency { get; set; } = string.Empty;
            public string Usage { get; set; } = string.Empty;
            public string EstimatedBy { get; set; } = string.Empty;
            /// <summary>
            /// Parsed from AssessmentDateRaw; null when the raw text is blank or parses under
            /// neither the current nor the invariant culture.
            /// </summary>
            public DateTime? AssessmentDate { get; set; }
            public string AssessmentDateRaw { get; set; } = string.Empty;
            public string Note { get; set; } = string.Empty;
            public string FileName { get; set; } = string.Empty;
            public string FilePath { get; set; } = string.Empty;

            /// <summary>
            /// Display text bound to the Amount column and printed, e.g. 1234.5 becomes "1,234.50"
            /// under an English culture, and empty when there is no amount. Sorting and totals use
            /// Amount, not this text.
            /// </summary>
            public string AmountText
            {
                get => this.Amount.HasValue ? this.Amount.Value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
            }

            /// <summary>
            /// Shows a parsed date as yyyy-MM-dd, e.g. 2021-03-07, and otherwise falls back to the
            /// raw file text so unparsed dates still appear.
            /// </summary>
            public string AssessmentDateText
            {
                get => this.AssessmentDate.HasValue
                    ? this.AssessmentDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture)
                    : this.AssessmentDateRaw;
            }
        }

        /// <summary>
        /// Sits between the grid and a BindingList over _filteredRows; ApplyFilterAndSort replaces
        /// its DataSource on every pass.
        /// </summary>
        private readonly BindingSource _bindingSource = new BindingSource();
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _txtKeyword = new TextBox();
        private readonly ComboBox _cboCurrency = new ComboBox();
        private readonly ComboBox _cboUsage = new ComboBox();
        private readonly ComboBox _cboEstimatedBy = new ComboBox();
        private readonly ComboBox _cboSort = new ComboBox();
        /// <summary>
        /// A value of 0 in either box switches that bound off; see ApplyFilterAndSort.
        /// </summary>
        private readonly NumericUpDown _numMinValue = new NumericUpDown();
        private readonly NumericUpDown _numMaxValue = new NumericUpDown();
        private readonly DateTimePicker _dtFrom = new DateTimePicker();
        private readonly DateTimePicker _dtTo = new DateTimePicker();
        private readonly CheckBox _chkOnlyWithAmount = new CheckBox();
        private readonly Label _lblStatus = new Label();
        private readonly Button _btnRefresh = new Button();
        private readonly Button _btnClear = new Button();
        private readonly Button _btnPrintPreview = new Button();
        private readonly Button _btnPrint = new Button();
        private readonly PrintDocument _printDocument = new PrintDocument();
        /// <summary>
        /// Null is stored as empty so ReloadData's blank check reports it as an invalid folder.
        /// </summary>
        private readonly string _specimensRepositoryRoot;

        /// <summary>
        /// Every row read by the last successful reload; only ReloadData replaces it.
        /// </summary>
        private List<SpreadsheetRow> _allRows = new List<SpreadsheetRow>();
        /// <summary>
        /// Current filtered and sorted rows; the grid, the status line and printing all read this
        /// same list.
        /// </summary>
        private List<SpreadsheetRow> _filteredRows = new List<SpreadsheetRow>();
        /// <summary>
        /// Index of the next row to print; it carries across PrintPage calls so each page resumes
        /// where the previous one stopped.
        /// </summary>
        private int _printRowIndex;

        /// <summary>
        /// Builds the controls, grid and print document up front; no file is read until the form's
        /// Load event.
        /// </summary>
        public MonetaryValueSpreadsheetForm(string specimensRepositoryRoot)
        {
            this._specimensRepositoryRoot = specimensRepositoryRoot ?? string.Empty;

            this.Text = "Monetary value spreadsheet";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Width = 1280;
            this.Height = 760;
            this.MinimumSize = new Size(980, 600);

            CalteMex.Help.WinForms.HtmlHelpService.SetContext(this, CalteMex.Help.WinForms.HelpContextIds.MonetaryValueSpreadsheet);

            this.InitializeLayout();
            this.InitializeGrid();
            this.InitializePrintDocument();

            // Files are read once the form loads, and again on each Refresh click.
            this.Load += (_, _) => this.ReloadData();
        }

        /// <summary>
        /// Stacks four rows in one column: the title, a wrapping filter bar, the grid taking all
        /// remaining height through the 100 percent row, and the status label.
        /// </summary>
        private void InitializeLayout()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label title = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 42,
                Padding = new Padding(12, 10, 12, 4),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Text = "Fossil monetary value spreadsheet"
            };

            FlowLayoutPanel filterPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(8),
                WrapContents = true
            };

            this._txtKeyword.Width = 220;
            this._txtKeyword.PlaceholderText = "Keyword, taxon, inventory, note...";
            // Every filter control re-runs ApplyFilterAndSort on change, so the grid follows each
            // keystroke or selection with no apply button.
            this._txtKeyword.TextChanged += (_, _) => this.ApplyFilterAndSort();

            this._cboCurrency.Width = 120;
            // DropDownList limits the choice to listed values, whose index 0 is "(All)" once
            // RebuildComboBox has run.
            this._cboCurrency.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cboCurrency.SelectedIndexChanged += (_, _) => this.ApplyFilterAndSort();

            this._cboUsage.Width = 150;
            this._cboUsage.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cboUsage.SelectedIndexChanged += (_, _) => this.ApplyFilterAndSort();

            this._cboEstimatedBy.Width = 170;
            this._cboEstimatedBy.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cboEstimatedBy.SelectedIndexChanged += (_, _) => this.ApplyFilterAndSort();

            this._numMinValue.Width = 100;
            // Minimum stays at its default of 0, and 0 means no bound, so the usable range is 0.01
            // to 100,000,000.
            this._numMinValue.Maximum = 100000000;
            this._numMinValue.DecimalPlaces = 2;
            this._numMinValue.ThousandsSeparator = true;
            this._numMinValue.ValueChanged += (_, _) => this.ApplyFilterAndSort();

            this._numMaxValue.Width = 100;
            this._numMaxValue.Maximum = 100000000;
            this._numMaxValue.DecimalPlaces = 2;
            this._numMaxValue.ThousandsSeparator = true;
            this._numMaxValue.ValueChanged += (_, _) => this.ApplyFilterAndSort();

            this._dtFrom.Width = 130;
            this._dtFrom.Format = DateTimePickerFormat.Short;
            // The picker's check box is the on/off switch for this date bound; while unchecked the
            // bound is ignored.
            this._dtFrom.ShowCheckBox = true;
            this._dtFrom.Checked = false;
            this._dtFrom.ValueChanged += (_, _) => this.ApplyFilterAndSort();

            this._dtTo.Width = 130;
            this._dtTo.Format = DateTimePickerFormat.Short;
            this._dtTo.ShowCheckBox = true;
            this._dtTo.Checked = false;
            this._dtTo.ValueChanged += (_, _) => this.ApplyFilterAndSort();

            this._chkOnlyWithAmount.Text = "Only records with amount";
            this._chkOnlyWithAmount.AutoSize = true;
            // Checked before the handler is attached, so construction runs no filter pass.
            this._chkOnlyWithAmount.Checked = true;
            this._chkOnlyWithAmount.CheckedChanged += (_, _) => this.ApplyFilterAndSort();

            this._cboSort.Width = 190;
            this._cboSort.DropDownStyle = ComboBoxStyle.DropDownList;
            // These texts are matched literally by ApplySort's switch, so renaming an item here
            // needs the same change there.
            this._cboSort.Items.AddRange(new object[]
            {
                "Value: highest first",
                "Value: lowest first",
                "Inventory",
                "Taxon",
                "Currency",
                "Usage",
                "Assessment date: newest",
                "Assessment date: oldest",
                "File name"
            });
            // Selected before the handler is attached, like the check box above.
            this._cboSort.SelectedIndex = 0;
            this._cboSort.SelectedIndexChanged += (_, _) => this.ApplyFilterAndSort();

            this._btnRefresh.Text = "Refresh";
            this._btnRefresh.Width = 90;
            this._btnRefresh.Click += (_, _) => this.ReloadData();

            this._btnClear.Text = "Clear filters";
            this._btnClear.Width = 100;
            this._btnClear.Click += (_, _) => this.ClearFilters();

            this._btnPrintPreview.Text = "Print preview";
            this._btnPrintPreview.Width = 110;
            this._btnPrintPreview.Click += (_, _) => this.PrintPreview();

            this._btnPrint.Text = "Print";
            this._btnPrint.Width = 80;
            this._btnPrint.Click += (_, _) => this.Print();

            Button helpButton = new Button
            {
                Text = "?",
                Width = 42,
                Height = this._btnPrint.Height,
                TabStop = false
            };
            helpButton.Click += (_, _) => CalteMex.Help.WinForms.HtmlHelpService.ShowContext(this, CalteMex.Help.WinForms.HelpContextIds.MonetaryValueSpreadsheet);
            CalteMex.Help.WinForms.HtmlHelpService.SetContext(helpButton, CalteMex.Help.WinForms.HelpContextIds.MonetaryValueSpreadsheet);

            // Each labeled control goes into its own small panel so the label and its control wrap
            // together as one unit in the filter bar.
            this.AddLabeledControl(filterPanel, "Search", this._txtKeyword);
            this.AddLabeledControl(filterPanel, "Currency", this._cboCurrency);
            this.AddLabeledControl(filterPanel, "Usage", this._cboUsage);
            this.AddLabeledControl(filterPanel, "Estimated by", this._cboEstimatedBy);
            this.AddLabeledControl(filterPanel, "Min", this._numMinValue);
            this.AddLabeledControl(filterPanel, "Max", this._numMaxValue);
            this.AddLabeledControl(filterPanel, "From", this._dtFrom);
            this.AddLabeledControl(filterPanel, "To", this._dtTo);
            // The check box carries its own text, so it needs no label panel.
            filterPanel.Controls.Add(this._chkOnlyWithAmount);
            this.AddLabeledControl(filterPanel, "Order", this._cboSort);
            filterPanel.Controls.Add(this._btnRefresh);
            filterPanel.Controls.Add(this._btnClear);
            filterPanel.Controls.Add(this._btnPrintPreview);
            filterPanel.Controls.Add(this._btnPrint);
            filterPanel.Controls.Add(helpButton);

            this._lblStatus.Dock = DockStyle.Bottom;
            this._lblStatus.Height = 28;
            this._lblStatus.Padding = new Padding(10, 6, 10, 4);
            this._lblStatus.ForeColor = SystemColors.GrayText;

            root.Controls.Add(title, 0, 0);
            root.Controls.Add(filterPanel, 0, 1);
            root.Controls.Add(this._grid, 0, 2);
            root.Controls.Add(this._lblStatus, 0, 3);

            this.Controls.Add(root);
        }

        /// <summary>
        /// Wraps a label, given a trailing colon, and the control in a left-to-right flow panel,
        /// then adds that pair to panel.
        /// </summary>
        private void AddLabeledControl(FlowLayoutPanel panel, string labelText, Control control)
        {
            FlowLayoutPanel item = new FlowLayoutPanel
            {
                AutoSize = true,
                Margin = new Padding(4, 2, 8, 4),
                FlowDirection = FlowDirection.LeftToRight
            };

            item.Controls.Add(new Label
            {
                AutoSize = true,
                Text = labelText + ":",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 5, 2, 0)
            });
            item.Controls.Add(control);

            panel.Controls.Add(item);
        }

        /// <summary>
        /// Sets up a read-only grid with single full-row selection; columns are defined by hand and
        /// bound by property name.
        /// </summary>
        private void InitializeGrid()
        {
            this._grid.Dock = DockStyle.Fill;
            this._grid.ReadOnly = true;
            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToResizeRows = false;
            // With auto-generation off, only the nine columns added below appear, so UniqueId,
            // FilePath, the raw date text and the numeric Amount stay hidden.
            this._grid.AutoGenerateColumns = false;
            this._grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this._grid.MultiSelect = false;
            this._grid.RowHeadersVisible = false;
            this._grid.BackgroundColor = SystemColors.Window;
            this._grid.BorderStyle = BorderStyle.FixedSingle;
            this._grid.DataSource = this._bindingSource;

            this.AddColumn("Inventory", nameof(SpreadsheetRow.Inventory), 120);
            this.AddColumn("Taxon", nameof(SpreadsheetRow.Taxon), 180);
            // Bound to the formatted text rather than the number, and right-aligned like numeric
            // data.
            this.AddColumn("Amount", nameof(SpreadsheetRow.AmountText), 95, DataGridViewContentAlignment.MiddleRight);
            this.AddColumn("Currency", nameof(SpreadsheetRow.Currency), 85);
            this.AddColumn("Usage", nameof(SpreadsheetRow.Usage), 140);
            this.AddColumn("Estimated by", nameof(SpreadsheetRow.EstimatedBy), 140);
            this.AddColumn("Assessment date", nameof(SpreadsheetRow.AssessmentDateText), 110);
            this.AddColumn("Note", nameof(SpreadsheetRow.Note), 260);
            this.AddColumn("File", nameof(SpreadsheetRow.FileName), 190);

            // Double-clicking a row opens its source JSON file.
            this._grid.CellDoubleClick += this.HandleGridCellDoubleClick;
        }

        /// <summary>
        /// Adds a fixed-width text column bound to dataPropertyName; alignment defaults to
        /// middle-left.
        /// </summary>
        private void AddColumn(
            string headerText,
            string dataPropertyName,
            int width,
            DataGridViewContentAlignment alignment = DataGridViewContentAlignment.MiddleLeft)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
            {
                HeaderText = headerText,
                DataPropertyName = dataPropertyName,
                Width = width,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            };
            column.DefaultCellStyle.Alignment = alignment;
            this._grid.Columns.Add(column);
        }

        /// <summary>
        /// PaperSize dimensions are in hundredths of an inch, so 850 by 1100 is an 8.5 by 11 inch
        /// sheet, printed landscape with 0.35 inch margins.
        /// </summary>
        private void InitializePrintDocument()
        {
            this._printDocument.DocumentName = "Fossil monetary value spreadsheet";
            this._printDocument.DefaultPageSettings.PaperSize = new PaperSize("Letter", 850, 1100);
            this._printDocument.DefaultPageSettings.Landscape = true;
            this._printDocument.DefaultPageSettings.Margins = new Margins(35, 35, 35, 35);
            // BeginPrint resets the row cursor; without it a print after a preview would start
            // past the last row and print a page with only headers.
            this._printDocument.BeginPrint += this.HandlePrintPageBeginPrint;
            this._printDocument.PrintPage += this.HandlePrintDocumentPrintPage;
        }

        /// <summary>
        /// Rescans the repository, replaces _allRows, refills the combo boxes and re-applies the
        /// current filters; on an invalid folder it warns and keeps the old rows.
        /// </summary>
        private void ReloadData()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(this._specimensRepositoryRoot) ||
                    !Directory.Exists(this._specimensRepositoryRoot))
                {
                    MessageBox.Show(
                        this,
                        "The specimens repository folder is not valid.",
                        "Monetary value spreadsheet",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // The finally block restores the cursor on every path, including the early return
                // above and a thrown exception.
                Cursor = Cursors.WaitCursor;

                // Searches every subfolder. Files that fail to read or parse give null from
                // TryReadRow and are dropped, so one bad file does not stop the load. The list is
                // built before it is assigned, so an enumeration error leaves the previous
                // _allRows in place.
                this._allRows = Directory
                    .EnumerateFiles(this._specimensRepositoryRoot, "*.json", SearchOption.AllDirectories)
                    .Select(this.TryReadRow)
                    .Where(x => x != null)
                    .Cast<SpreadsheetRow>()
                    .ToList();

                // The combo lists are rebuilt before filtering so the filter reads selections that
                // exist in the new data.
                this.BuildQuickLookLists();
                this.ApplyFilterAndSort();
            }
            catch (Exception ex)
            {
                // Errors such as a folder that cannot be enumerated are shown as a message rather
                // than thrown.
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Monetary value spreadsheet",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Fills each quick-look combo with the distinct values found in the loaded rows.
        /// </summary>
        private void BuildQuickLookLists()
        {
            this.RebuildComboBox(this._cboCurrency, this._allRows.Select(x => x.Currency));
            this.RebuildComboBox(this._cboUsage, this._allRows.Select(x => x.Usage));
            this.RebuildComboBox(this._cboEstimatedBy, this._allRows.Select(x => x.EstimatedBy));
        }

        /// <summary>
        /// Keeps the previous selection when the new list still holds it, otherwise falls back to
        /// "(All)". Clearing and reselecting raises SelectedIndexChanged, so each rebuild can
        /// re-run ApplyFilterAndSort.
        /// </summary>
        private void RebuildComboBox(ComboBox comboBox, IEnumerable<string> values)
        {
            string selected = comboBox.SelectedItem as string;

            comboBox.Items.Clear();
            comboBox.Items.Add("(All)");

            // Blank values are skipped, values are trimmed and merged ignoring case, keeping the
            // first spelling seen, then sorted for the current culture. E.g. "EUR", " eur", "USD"
            // gives "(All)", "EUR", "USD".
            foreach (string value in values
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            {
                comboBox.Items.Add(value);
            }

            // Items.Contains uses the items' own equality, so the saved text must match an entry
            // exactly, case included.
            if (!string.IsNullOrWhiteSpace(selected) && comboBox.Items.Contains(selected))
            {
                comboBox.SelectedItem = selected;
            }
            else
            {
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Resets every filter to its off value and restores the default order. The final explicit
        /// call refreshes the grid even when no control actually changed and so no event fired.
        /// </summary>
        private void ClearFilters()
        {
            this._txtKeyword.Text = string.Empty;
            this._numMinValue.Value = 0;
            this._numMaxValue.Value = 0;
            this._dtFrom.Checked = false;
            this._dtTo.Checked = false;
            this._chkOnlyWithAmount.Checked = true;

            if (this._cboCurrency.Items.Count > 0) this._cboCurrency.SelectedIndex = 0;
            if (this._cboUsage.Items.Count > 0) this._cboUsage.SelectedIndex = 0;
            if (this._cboEstimatedBy.Items.Count > 0) this._cboEstimatedBy.SelectedIndex = 0;
            this._cboSort.SelectedIndex = 0;

            this.ApplyFilterAndSort();
        }

        /// <summary>
        /// Builds a lazy chain of filters over _allRows, each added only while its control is
        /// active, so all active filters combine with AND. It then sorts, materializes the result
        /// into _filteredRows, rebinds the grid and updates the status line.
        /// </summary>
        private void ApplyFilterAndSort()
        {
            IEnumerable<SpreadsheetRow> rows = this._allRows;

            if (this._chkOnlyWithAmount.Checked)
            {
                rows = rows.Where(x => x.Amount.HasValue);
            }

            // The text is trimmed, so a keyword made only of spaces disables the search.
            string keyword = (this._txtKeyword.Text ?? string.Empty).Trim();

            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // Case-insensitive substring match across eight text fields; the amount and date
                // are not searched. E.g. "ammon" matches a taxon "Ammonite".
                rows = rows.Where(x =>
                    ContainsText(x.Inventory, keyword) ||
                    ContainsText(x.UniqueId, keyword) ||
                    ContainsText(x.Taxon, keyword) ||
                    ContainsText(x.Currency, keyword) ||
                    ContainsText(x.Usage, keyword) ||
                    ContainsText(x.EstimatedBy, keyword) ||
                    ContainsText(x.Note, keyword) ||
                    ContainsText(x.FileName, keyword));
            }

            // Index 0 is "(All)" and -1 means the list is not filled yet, so only a real value
            // filters.
            if (this._cboCurrency.SelectedIndex > 0)
            {
                string selected = this._cboCurrency.SelectedItem?.ToString();
                // Matching trims and ignores case, mirroring how RebuildComboBox merged the
                // values.
                rows = rows.Where(x => EqualsText(x.Currency, selected));
            }

            if (this._cboUsage.SelectedIndex > 0)
            {
                string selected = this._cboUsage.SelectedItem?.ToString();
                rows = rows.Where(x => EqualsText(x.Usage, selected));
            }

            if (this._cboEstimatedBy.SelectedIndex > 0)
            {
                string selected = this._cboEstimatedBy.SelectedItem?.ToString();
                rows = rows.Where(x => EqualsText(x.EstimatedBy, selected));
            }

            // Zero means no lower bound. Rows without an amount are dropped by either bound even
            // while the amount check box is off, and a minimum above the maximum lets no row
            // through.
            if (this._numMinValue.Value > 0)
            {
                double min = (double)this._numMinValue.Value;
                rows = rows.Where(x => x.Amount.HasValue && x.Amount.Value >= min);
            }

            if (this._numMaxValue.Value > 0)
            {
                double max = (double)this._numMaxValue.Value;
                rows = rows.Where(x => x.Amount.HasValue && x.Amount.Value <= max);
            }

            // Dates compare by day only; rows whose date is missing or unparsed are excluded
            // whenever either date bound is on.
            if (this._dtFrom.Checked)
            {
                DateTime from = this._dtFrom.Value.Date;
                rows = rows.Where(x => x.AssessmentDate.HasValue && x.AssessmentDate.Value.Date >= from);
            }

            if (this._dtTo.Checked)
            {
                DateTime to = this._dtTo.Value.Date;
                rows = rows.Where(x => x.AssessmentDate.HasValue && x.AssessmentDate.Value.Date <= to);
            }

            rows = this.ApplySort(rows);

            this._filteredRows = rows.ToList();
            // The BindingList wraps the same list instance, so the grid and printing see the same
            // rows in the same order.
            this._bindingSource.DataSource = new BindingList<SpreadsheetRow>(this._filteredRows);

            this.UpdateStatus();
        }

        /// <summary>
        /// Maps the sort combo text to a LINQ ordering. Missing amounts and dates get a sentinel
        /// that puts them last in both directions: double.MinValue when sorting highest first,
        /// double.MaxValue when lowest first, and the DateTime equivalents for dates. A null
        /// selection falls to the default highest-first order.
        /// </summary>
        private IEnumerable<SpreadsheetRow> ApplySort(IEnumerable<SpreadsheetRow> rows)
        {
            string selected = this._cboSort.SelectedItem?.ToString() ?? "Value: highest first";

            return selected switch
            {
                "Value: lowest first" => rows.OrderBy(x => x.Amount ?? double.MaxValue).ThenBy(x => x.Inventory),
                "Inventory" => rows.OrderBy(x => x.Inventory, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(x => x.Amount ?? double.MinValue),
                "Taxon" => rows.OrderBy(x => x.Taxon, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Inventory, StringComparer.CurrentCultureIgnoreCase),
                "Currency" => rows.OrderBy(x => x.Currency, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(x => x.Amount ?? double.MinValue),
                "Usage" => rows.OrderBy(x => x.Usage, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(x => x.Amount ?? double.MinValue),
                "Assessment date: newest" => rows.OrderByDescending(x => x.AssessmentDate ?? DateTime.MinValue).ThenBy(x => x.Inventory, StringComparer.CurrentCultureIgnoreCase),
                "Assessment date: oldest" => rows.OrderBy(x => x.AssessmentDate ?? DateTime.MaxValue).ThenBy(x => x.Inventory, StringComparer.CurrentCultureIgnoreCase),
                "File name" => rows.OrderBy(x => x.FileName, StringComparer.CurrentCultureIgnoreCase),
                _ => rows.OrderByDescending(x => x.Amount ?? double.MinValue).ThenBy(x => x.Inventory, StringComparer.CurrentCultureIgnoreCase)
            };
        }

        /// <summary>
        /// Sums amounts per currency over the shown rows, grouping currencies ignoring case. E.g.
        /// 100 "EUR", 50 "eur" and 20 "USD" give "150.00 EUR | 20.00 USD". Rows with an amount but
        /// no currency count in the record total but in no currency total.
        /// </summary>
        private void UpdateStatus()
        {
            IEnumerable<string> totals = this._filteredRows
                .Where(x => x.Amount.HasValue && !string.IsNullOrWhiteSpace(x.Currency))
                .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => $"{x.Sum(v => v.Amount.GetValueOrDefault()):N2} {x.Key}");

            string totalText = string.Join(" | ", totals);
            // With no currency totals the status shows only the counts, e.g. "12 record(s) shown /
            // 40 total."
            this._lblStatus.Text = string.IsNullOrWhiteSpace(totalText)
                ? $"{this._filteredRows.Count:N0} record(s) shown / {this._allRows.Count:N0} total."
                : $"{this._filteredRows.Count:N0} record(s) shown / {this._allRows.Count:N0} total. Totals: {totalText}";
        }

        /// <summary>
        /// Reads one JSON file into a row, or returns null on any failure: unreadable file, invalid
        /// JSON, or an error while reading fields. Fields with several candidate paths take the
        /// first non-blank one; Inventory falls back to the file name without extension, so
        /// "AM-0042.json" gives "AM-0042", and Taxon falls back to "(not specified)".
        /// </summary>
        private SpreadsheetRow TryReadRow(string filePath)
        {
            try
            {
                string text = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                using JsonDocument document = JsonDocument.Parse(text);
                JsonElement root = document.RootElement;

                double? amount = this.GetNumber(root, "administration_and_value.estimated_monetary_value.amount");
                string currency = this.GetDisplayString(root, "administration_and_value.estimated_monetary_value.currency");
                string usage = this.GetDisplayString(root, "administration_and_value.estimated_monetary_value.usage");
                string estimatedBy = this.GetDisplayString(root, "administration_and_value.estimated_monetary_value.estimate_by");
                // The raw text is kept alongside the parsed date so an unparsed value still shows
                // in the grid and on paper.
                string assessmentDateRaw = this.GetString(root, "administration_and_value.estimated_monetary_value.Assessment_Date");
                string note = this.GetString(root, "administration_and_value.estimated_monetary_value.note");

                SpreadsheetRow row = new SpreadsheetRow
                {
                    Inventory = this.FirstNotEmpty(
                        this.GetString(root, "record_identity.inventory_number"),
                        this.GetString(root, "record_identity.inventory"),
                        this.GetString(root, "record_identity.catalog_number"),
                        this.GetString(root, "record_identity.collection_number"),
                        Path.GetFileNameWithoutExtension(filePath)),
                    UniqueId = this.FirstNotEmpty(
                        this.GetString(root, "record_identity.unique_id"),
                        this.GetString(root, "record_identity.guid"),
                        this.GetString(root, "record_identity.id")),
                    Taxon = this.FirstNotEmpty(
                        this.GetString(root, "taxonomy_and_identification.scientific_classification.taxon"),
                        this.GetString(root, "taxonomy_and_identification.scientific_classification.species"),
                        this.GetString(root, "taxonomy_and_identification.scientific_classification.genus"),
                        this.GetString(root, "taxonomy_and_identification.taxonomic_identification.taxon"),
                        this.GetString(root, "taxonomy_and_identification.taxon"),
                        "(not specified)"),
                    Amount = amount,
                    Currency = currency ?? string.Empty,
                    Usage = usage ?? string.Empty,
                    EstimatedBy = estimatedBy ?? string.Empty,
                    AssessmentDate = this.ParseDateTime(assessmentDateRaw),
                    AssessmentDateRaw = assessmentDateRaw ?? string.Empty,
                    Note = note ?? string.Empty,
                    FileName = Path.GetFileName(filePath),
                    FilePath = filePath
                };

                return row;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a scalar at the path as text: strings as stored and untrimmed, numbers in their
        /// JSON spelling, booleans as "true" or "false". Missing paths, null, objects and arrays
        /// give null.
        /// </summary>
        private string GetString(JsonElement root, string paths)
        {
            if (!this.TryGetPath(root, paths, out JsonElement element))
            {
                return null;
            }

            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // JsonElement.ToString on a number returns its raw JSON text, so 1.50 stays
                    // "1.50".
                    return element.ToString();
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                default:
                    return null;
            }
        }

        /// <summary>
        /// JSON numbers are read directly. Strings are parsed with NumberStyles.Any, so currency
        /// symbols, group separators and parentheses are accepted. A plain number with a dot
        /// decimal and no group separators is read invariantly first, so "1.234" reads as 1.234
        /// under any culture. Otherwise the current culture is tried before the invariant one.
        /// Anything else, including a missing value, gives null.
        /// </summary>
        private double? GetNumber(JsonElement root, string paths)
        {
            if (!this.TryGetPath(root, paths, out JsonElement element))
            {
                return null;
            }

            if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out double number))
            {
                return number;
            }

            if (element.ValueKind == JsonValueKind.String)
            {
                string text = element.GetString();

                // Float allows a sign, an exponent and surrounding spaces but no group separators
                // or currency symbols, e.g. " -2.5e3 " reads as -2500.
                if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double plainNumber))
                {
                    return plainNumber;
                }

                // E.g. "€1.234,50" fails the first parse, then reads as 1234.5 under a German
                // culture; "(25)" reads as -25.
                if (double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double localNumber))
                {
                    return localNumber;
                }

                if (double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double invariantNumber))
                {
                    return invariantNumber;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a value that may be stored either as a plain string or as an object. A string is
        /// returned untrimmed; an object yields the trimmed first non-blank of label, value, text,
        /// description and id, each tried lower-case then capitalized; anything else gives null.
        /// E.g. {"label": "", "id": "USD"} gives "USD".
        /// </summary>
        private string GetDisplayString(JsonElement root, string paths)
        {
            if (!this.TryGetPath(root, paths, out JsonElement element))
            {
                return null;
            }

            if (element.ValueKind == JsonValueKind.String)
            {
                return element.GetString();
            }

            if (element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            return this.FirstNotEmpty(
                this.GetPropertyAsDisplay(element, "label"),
                this.GetPropertyAsDisplay(element, "Label"),
                this.GetPropertyAsDisplay(element, "value"),
                this.GetPropertyAsDisplay(element, "Value"),
                this.GetPropertyAsDisplay(element, "text"),
                this.GetPropertyAsDisplay(element, "Text"),
                this.GetPropertyAsDisplay(element, "description"),
                this.GetPropertyAsDisplay(element, "Description"),
                this.GetPropertyAsDisplay(element, "id"),
                this.GetPropertyAsDisplay(element, "Id"));
        }

        /// <summary>
        /// Reads a direct child by exact name and converts scalars the same way GetString does.
        /// There is no case-insensitive fallback here, which is why GetDisplayString asks for both
        /// spellings.
        /// </summary>
        private string GetPropertyAsDisplay(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!element.TryGetProperty(propertyName, out JsonElement child))
            {
                return null;
            }

            switch (child.ValueKind)
            {
                case JsonValueKind.String:
                    return child.GetString();
                case JsonValueKind.Number:
                    return child.ToString();
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Walks a dotted path one property at a time. Each step tries the exact name first, then
        /// the first property in document order whose name matches ignoring case; stepping into a
        /// non-object fails. Empty segments are dropped, so an empty path returns root itself with
        /// true.
        /// </summary>
        private bool TryGetPath(JsonElement root, string path, out JsonElement found)
        {
            found = root;
            // E.g. the segment "Assessment_Date" still finds a property spelled "assessment_date".
            foreach (string part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (found.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                if (found.TryGetProperty(part, out JsonElement child))
                {
                    found = child;
                    continue;
                }

                bool foundChild = false;
                foreach (JsonProperty property in found.EnumerateObject())
                {
                    if (string.Equals(property.Name, part, StringComparison.OrdinalIgnoreCase))
                    {
                        found = property.Value;
                        foundChild = true;
                        break;
                    }
                }

                if (!foundChild)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tries the current culture first, then the invariant one. So "03/04/2021" is read
        /// day-first under a day-first culture, and the invariant month-first reading is used only
        /// when the first parse fails.
        /// </summary>
        private DateTime? ParseDateTime(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            if (DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out DateTime localDate))
            {
                return localDate;
            }

            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime invariantDate))
            {
                return invariantDate;
            }

            return null;
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, trimmed; if none
        /// qualifies, an empty string.
        /// </summary>
        private string FirstNotEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Ordinal case-insensitive substring test; blank values never match.
        /// </summary>
        private bool ContainsText(string value, string keyword)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Trims both sides and ignores case; two nulls count as equal.
        /// </summary>
        private bool EqualsText(string value, string selected)
        {
            return string.Equals(value?.Trim(), selected?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the file with the program the shell associates with it. A blank or missing path
        /// does nothing, and launch errors are shown in a message box.
        /// </summary>
        private void OpenJsonFile(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return;
                }

                // UseShellExecute is needed to open a document rather than run an executable; its
                // default is false on .NET Core and later.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Open JSON",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Previews the same print document that Print sends, so both share the pagination in
        /// HandlePrintDocumentPrintPage.
        /// </summary>
        private void PrintPreview()
        {
            if (this._filteredRows.Count == 0)
            {
                MessageBox.Show(this, "There is nothing to print.", "Print", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using PrintPreviewDialog dialog = new PrintPreviewDialog
            {
                Document = this._printDocument,
                Width = 1100,
                Height = 800,
                StartPosition = FormStartPosition.CenterParent
            };

            dialog.ShowDialog(this);
        }

        /// <summary>
        /// The dialog writes the chosen printer settings into _printDocument, and printing starts
        /// only when the user confirms.
        /// </summary>
        private void Print()
        {
            if (this._filteredRows.Count == 0)
            {
                MessageBox.Show(this, "There is nothing to print.", "Print", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using PrintDialog dialog = new PrintDialog
            {
                Document = this._printDocument,
                UseEXDialog = true
            };

            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                this._printDocument.Print();
            }
        }

        private void HandlePrintPageBeginPrint(object sender, PrintEventArgs e)
        {
            this._printRowIndex = 0;
        }

        /// <summary>
        /// Draws one page: the title, the record count with print time, the column headers, then as
        /// many rows as fit. When the next row would cross the bottom margin it sets HasMorePages
        /// and returns, leaving _printRowIndex on that row for the next page; title and headers
        /// repeat on every page.
        /// </summary>
        private void HandlePrintDocumentPrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle margin = e.MarginBounds;

            using Font titleFont = new Font("Segoe UI", 11, FontStyle.Bold);
            using Font headerFont = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            using Font cellFont = new Font("Segoe UI", 7f, FontStyle.Regular);
            using Font smallFont = new Font("Segoe UI", 6.5f, FontStyle.Regular);
            using Pen borderPen = new Pen(Color.Black, 1);
            using Pen lightPen = new Pen(Color.LightGray, 1);
            using SolidBrush blackBrush = new SolidBrush(Color.Black);

            float y = margin.Top;

            g.DrawString("Fossil monetary value spreadsheet", titleFont, blackBrush, margin.Left, y);
            y += titleFont.GetHeight(g) + 3;

            string printedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);
            string subTitle = $"{this._filteredRows.Count:N0} record(s) — Printed {printedAt}";
            g.DrawString(subTitle, smallFont, blackBrush, margin.Left, y);
            y += smallFont.GetHeight(g) + 8;

            // The relative widths add up to 1.00, so the columns span the full margin width; the
            // grid's File column is not printed.
            PrintColumn[] columns = new[]
            {
                new PrintColumn("Inventory", 0.12f),
                new PrintColumn("Taxon", 0.20f),
                new PrintColumn("Amount", 0.10f),
                new PrintColumn("Currency", 0.08f),
                new PrintColumn("Usage", 0.14f),
                new PrintColumn("Estimated by", 0.14f),
                new PrintColumn("Date", 0.10f),
                new PrintColumn("Note", 0.12f)
            };

            float tableWidth = margin.Width;
            // E.g. landscape Letter with 0.35 inch margins gives a 1030-unit table in hundredths
            // of an inch, so Taxon at 0.20 is 206 units wide.
            float[] widths = columns.Select(x => tableWidth * x.RelativeWidth).ToArray();

            // Row height is one line of the cell font plus 7 units of padding, since cells never
            // wrap.
            float rowHeight = cellFont.GetHeight(g) + 7;
            float headerHeight = headerFont.GetHeight(g) + 8;

            this.DrawHeader(g, margin.Left, y, widths, headerHeight, columns, headerFont, blackBrush, borderPen);
            y += headerHeight;

            while (this._printRowIndex < this._filteredRows.Count)
            {
                // The fit test runs before drawing, so a row never straddles the bottom margin.
                if (y + rowHeight > margin.Bottom)
                {
                    e.HasMorePages = true;
                    return;
                }

                SpreadsheetRow row = this._filteredRows[this._printRowIndex];

                // The order must match the columns array above, because DrawRow pairs values with
                // widths by index.
                string[] cells = new[]
                {
                    row.Inventory,
                    row.Taxon,
                    row.AmountText,
                    row.Currency,
                    row.Usage,
                    row.EstimatedBy,
                    row.AssessmentDateText,
                    row.Note
                };

                this.DrawRow(g, margin.Left, y, widths, rowHeight, cells, cellFont, blackBrush, lightPen);

                y += rowHeight;
                this._printRowIndex++;
            }

            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws each column title in a bordered cell, advancing x by that column's width.
        /// </summary>
        private void DrawHeader(
            Graphics g,
            float startX,
            float y,
            float[] widths,
            float height,
            PrintColumn[] columns,
            Font font,
            Brush brush,
            Pen pen)
        {
            float x = startX;

            for (int i = 0; i < columns.Length; i++)
            {
                RectangleF rect = new RectangleF(x, y, widths[i], height);
                g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                g.DrawString(columns[i].Title, font, brush, rect, CreateCellStringFormat());
                x += widths[i];
            }
        }

        /// <summary>
        /// Draws one bordered cell per value, left to right, with the same index pairing of values
        /// and widths.
        /// </summary>
        private void DrawRow(
            Graphics g,
            float startX,
            float y,
            float[] widths,
            float height,
            string[] values,
            Font font,
            Brush brush,
            Pen pen)
        {
            float x = startX;

            for (int i = 0; i < values.Length; i++)
            {
                RectangleF rect = new RectangleF(x, y, widths[i], height);
                g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);

                string text = values[i] ?? string.Empty;
                // Text longer than 55 characters is cut to 52 plus "...", 55 in total; the string
                // format then trims further with an ellipsis if the cell is narrower.
                if (text.Length > 55)
                {
                    text = text.Substring(0, 52) + "...";
                }

                g.DrawString(text, font, brush, rect, CreateCellStringFormat());
                x += widths[i];
            }
        }

        /// <summary>
        /// Single line, left aligned, vertically centered, ending in an ellipsis when text
        /// overflows the cell rectangle.
        /// </summary>
        private StringFormat CreateCellStringFormat()
        {
            return new StringFormat
            {
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap,
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center
            };
        }

        private void HandleGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A negative RowIndex is the header row.
            if (e.RowIndex < 0)
            {
                return;
            }

            // Reads the binding source's current item, relying on the double click in full-row
            // mode having made the clicked row current.
            if (this._bindingSource.Current is SpreadsheetRow row)
            {
                this.OpenJsonFile(row.FilePath);
            }
        }

        /// <summary>
        /// Title and share of the table width for one printed column.
        /// </summary>
        private sealed class PrintColumn
        {
            public PrintColumn(string title, float relativeWidth)
            {
                this.Title = title;
                this.RelativeWidth = relativeWidth;
            }

            public string Title { get; }
            public float RelativeWidth { get; }
        }
    }
}
