namespace CalteMex.Labels;

/// <summary>
/// Edits a custom label-sheet definition and saves it to the shared catalogue. With loadAsCopy
/// the sheet is saved as a new custom definition, leaving the original as it was.
/// </summary>
public sealed class AverySheetEditorForm : Form
{
    private readonly AverySheetDefinition _working;
    private readonly TextBox _name = new() { Dock = DockStyle.Fill };
    private readonly TextBox _manufacturer = new() { Dock = DockStyle.Fill };
    private readonly TextBox _codes = new() { Dock = DockStyle.Fill };
    private readonly TextBox _description = new() { Dock = DockStyle.Fill };
    private readonly ComboBox _profile = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _landscape = new() { Text = "Landscape", AutoSize = true };
    private readonly Dictionary<string, NumericUpDown> _numbers = new();

    public AverySheetDefinition? ResultDefinition { get; private set; }

    public AverySheetEditorForm(AverySheetDefinition sheet, bool loadAsCopy)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        _working = sheet.Clone();
        if (loadAsCopy)
        {
            var fresh = AverySheetCatalogueStore.CreateCustomDefault();
            _working.Id = fresh.Id;
            _working.Name = "Copy of " + sheet.Name;
            _working.IsBuiltIn = false;
            _working.SourcePath = string.Empty;
        }

        Text = loadAsCopy ? "Duplicate Label Sheet" : "Edit Label Sheet";
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.AdvancedLabelLibraryAveryCatalogue);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(560, 600);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, AutoScroll = true };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Row(string caption, Control control)
        {
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            root.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            root.Controls.Add(control);
        }
        NumericUpDown Number(string key, decimal value, decimal max, int decimals)
        {
            var number = new NumericUpDown { DecimalPlaces = decimals, Increment = decimals == 0 ? 1 : 0.0625m, Minimum = 0, Maximum = max, Width = 100 };
            number.Value = Math.Max(0, Math.Min(max, value));
            _numbers[key] = number;
            return number;
        }

        Row("Name", _name);
        Row("Manufacturer", _manufacturer);
        Row("Product codes (comma separated)", _codes);
        Row("Description", _description);
        Row("Content", _profile);
        Row("Paper width (in)", Number("pw", (decimal)_working.PaperWidthInches, 30, 4));
        Row("Paper height (in)", Number("ph", (decimal)_working.PaperHeightInches, 30, 4));
        Row("", _landscape);
        Row("Label width (in)", Number("lw", (decimal)_working.LabelWidthInches, 30, 4));
        Row("Label height (in)", Number("lh", (decimal)_working.LabelHeightInches, 30, 4));
        Row("Left margin (in)", Number("lm", (decimal)_working.LeftMarginInches, 10, 4));
        Row("Top margin (in)", Number("tm", (decimal)_working.TopMarginInches, 10, 4));
        Row("Horizontal gap (in)", Number("hg", (decimal)_working.HorizontalGapInches, 10, 4));
        Row("Vertical gap (in)", Number("vg", (decimal)_working.VerticalGapInches, 10, 4));
        Row("Columns", Number("cols", _working.Columns, 50, 0));
        Row("Rows", Number("rows", _working.Rows, 100, 0));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "Save", Width = 90 };
        var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        Controls.Add(root); Controls.Add(buttons); root.BringToFront();
        AcceptButton = ok; CancelButton = cancel;

        _profile.Items.AddRange(new object[] { "AutoSpecimen", "CompactSpecimen", "DetailedSpecimen", "LegacyAveryLines" });
        _name.Text = _working.Name;
        _manufacturer.Text = _working.Manufacturer;
        _codes.Text = string.Join(", ", _working.ProductCodes ?? []);
        _description.Text = _working.Description;
        _profile.SelectedItem = _profile.Items.Contains(_working.ContentProfile) ? _working.ContentProfile : "AutoSpecimen";
        _landscape.Checked = _working.Landscape;
        ok.Click += (_, _) => Save();
    }

    private void Save()
    {
        double D(string key) => (double)_numbers[key].Value;
        _working.Name = _name.Text.Trim();
        _working.Manufacturer = _manufacturer.Text.Trim();
        _working.ProductCodes = _codes.Text.Split(',').Select(code => code.Trim()).Where(code => code.Length > 0).ToList();
        _working.Description = _description.Text.Trim();
        _working.ContentProfile = _profile.SelectedItem as string ?? "AutoSpecimen";
        _working.PaperWidthInches = D("pw");
        _working.PaperHeightInches = D("ph");
        _working.Landscape = _landscape.Checked;
        _working.LabelWidthInches = D("lw");
        _working.LabelHeightInches = D("lh");
        _working.LeftMarginInches = D("lm");
        _working.TopMarginInches = D("tm");
        _working.HorizontalGapInches = D("hg");
        _working.VerticalGapInches = D("vg");
        _working.Columns = (int)_numbers["cols"].Value;
        _working.Rows = (int)_numbers["rows"].Value;
        try
        {
            AverySheetCatalogueStore.SaveCustom(_working);
            ResultDefinition = _working;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is InvalidDataException or UnauthorizedAccessException or IOException)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
