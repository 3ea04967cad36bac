/*
 * Lays out one labelled row per field of the entry and fills the rows from a private clone of it.
 * When OK is pressed the identification must be non-blank, or the dialog stays open. Otherwise the
 * dialog builds a second clone from the edited values, exposes it through Result and closes.
 * Cancel or Escape closes without setting Result. Text goes from null to an empty box on load, and
 * from a box through Clean on accept, so values round-trip apart from trimming.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Entities;

namespace WinFormsMdiPrototype;

/// <summary>
/// Adds or edits one identification history entry. The entry passed in is never changed: on OK,
/// Result holds an edited copy (same Id and creation time). Blank text is stored as null.
/// </summary>
public sealed class IdentificationHistoryDialog : Form
{
    /// <summary>
    /// Accept starts every result from a fresh clone of this, so values the form has no field for
    /// stay as the clone holds them.
    /// </summary>
    private readonly IdentificationHistoryEntry _original;
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Short, Width = 140 };
    private readonly CheckBox _dateApproximate = new() { Text = "Approximate date", AutoSize = true };
    private readonly TextBox _identification = new();
    private readonly TextBox _qualifier = new();
    private readonly TextBox _kingdom = new();
    private readonly TextBox _phylum = new();
    private readonly TextBox _class = new();
    private readonly TextBox _order = new();
    private readonly TextBox _family = new();
    private readonly TextBox _genus = new();
    private readonly TextBox _species = new();
    private readonly TextBox _identifiedBy = new();
    private readonly TextBox _confidence = new();
    /// <summary>
    /// AcceptsReturn lets Enter add a line in this box instead of pressing the OK button.
    /// </summary>
    private readonly TextBox _reason = new() { Multiline = true, AcceptsReturn = true, Height = 48, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox _reference = new();
    private readonly TextBox _source = new();
    private readonly TextBox _externalId = new();
    private readonly TextBox _externalUrl = new();
    private readonly CheckBox _isCurrent = new() { Text = "Current identification", AutoSize = true };

    /// <summary>
    /// Null until Accept succeeds, so it stays null after Cancel or a failed validation.
    /// </summary>
    public IdentificationHistoryEntry? Result { get; private set; }

    public IdentificationHistoryDialog(IdentificationHistoryEntry entry, bool isNew)
    {
        // A null entry throws before any control is built. Because the form works on the clone,
        // later changes to the caller's object do not reach the form or Result.
        _original = (entry ?? throw new ArgumentNullException(nameof(entry))).Clone();

        Text = isNew ? "Add identification" : "Edit identification";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 640);
        MinimumSize = new Size(480, 560);

        // The label column is a fixed 150 px and the input column takes the rest. AutoScroll lets
        // the 18 rows scroll when the window is shorter than they are.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, AutoScroll = true };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // WrapContents false keeps the date picker and the "approximate" box on one line.
        var datePanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        datePanel.Controls.Add(_date);
        datePanel.Controls.Add(_dateApproximate);
        AddRow(table, "Date:", datePanel);
        AddRow(table, "Identification:", _identification);
        AddRow(table, "Qualifier:", _qualifier);
        AddRow(table, "Kingdom:", _kingdom);
        AddRow(table, "Phylum:", _phylum);
        AddRow(table, "Class:", _class);
        AddRow(table, "Order:", _order);
        AddRow(table, "Family:", _family);
        AddRow(table, "Genus:", _genus);
        AddRow(table, "Species:", _species);
        AddRow(table, "Identified by:", _identifiedBy);
        AddRow(table, "Confidence:", _confidence);
        AddRow(table, "Reason:", _reason);
        AddRow(table, "Reference:", _reference);
        AddRow(table, "Source:", _source);
        AddRow(table, "External id:", _externalId);
        AddRow(table, "External URL:", _externalUrl);
        // An empty label keeps the checkbox in the input column, aligned with the boxes above it.
        AddRow(table, string.Empty, _isCurrent);

        // DialogResult.None keeps a click from closing the form by itself. Only Accept sets OK,
        // after validation; with OK set here, a blank identification would still close the form.
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Controls flow from the right, so Cancel, added first, sits rightmost with OK to its
        // left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        // Docking lays out later-added controls first, so the bottom strip takes its 46 px before
        // the table fills the rest. Swapping these two lines would let the table run under the
        // buttons.
        Controls.Add(table);
        Controls.Add(buttons);
        // Enter in a single-line box presses OK and so runs Accept; Escape presses Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
        ok.Click += (_, _) => Accept();

        LoadEntry(_original);
    }

    /// <summary>
    /// Each call appends one auto-sized row, with the label in column 0 and the control in column
    /// 1. Text boxes are docked to fill so they stretch with the column; other controls keep their
    /// own size.
    /// </summary>
    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // The post-increment returns the old count, so the first call uses row 0 and RowCount then
        // equals the number of rows added.
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) }, 0, row);
        if (control is TextBox)
            control.Dock = DockStyle.Fill;
        table.Controls.Add(control, 1, row);
    }

    private void LoadEntry(IdentificationHistoryEntry entry)
    {
        // The picker cannot show dates outside its own range, so such a date shows as today.
        _date.Value = entry.IdentificationDate >= _date.MinDate && entry.IdentificationDate <= _date.MaxDate
            ? entry.IdentificationDate
            : DateTime.Today;
        _dateApproximate.Checked = entry.IdentificationDateIsApproximate;
        _identification.Text = entry.Identification ?? string.Empty;
        _qualifier.Text = entry.IdentificationQualifier ?? string.Empty;
        _kingdom.Text = entry.Kingdom ?? string.Empty;
        _phylum.Text = entry.Phylum ?? string.Empty;
        _class.Text = entry.TaxonomicClass ?? string.Empty;
        _order.Text = entry.Order ?? string.Empty;
        _family.Text = entry.Family ?? string.Empty;
        _genus.Text = entry.Genus ?? string.Empty;
        _species.Text = entry.Species ?? string.Empty;
        _identifiedBy.Text = entry.IdentifiedBy ?? string.Empty;
        _confidence.Text = entry.Confidence ?? string.Empty;
        _reason.Text = entry.Reason ?? string.Empty;
        _reference.Text = entry.Reference ?? string.Empty;
        _source.Text = entry.Source ?? string.Empty;
        _externalId.Text = entry.ExternalId ?? string.Empty;
        _externalUrl.Text = entry.ExternalUrl ?? string.Empty;
        _isCurrent.Checked = entry.IsCurrent;
    }

    private void Accept()
    {
        // Whitespace-only text counts as blank. The method returns without closing, so the user
        // can correct the field.
        if (string.IsNullOrWhiteSpace(_identification.Text))
        {
            MessageBox.Show(this, "Enter the identification.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _identification.Focus();
            return;
        }

        // Each successful OK produces a new object; _original itself is never written.
        var result = _original.Clone();
        // Date drops the time of day from the picker's value.
        result.IdentificationDate = _date.Value.Date;
        result.IdentificationDateIsApproximate = _dateApproximate.Checked;
        result.Identification = Clean(_identification.Text);
        result.IdentificationQualifier = Clean(_qualifier.Text);
        result.Kingdom = Clean(_kingdom.Text);
        result.Phylum = Clean(_phylum.Text);
        result.TaxonomicClass = Clean(_class.Text);
        result.Order = Clean(_order.Text);
        result.Family = Clean(_family.Text);
        result.Genus = Clean(_genus.Text);
        result.Species = Clean(_species.Text);
        result.IdentifiedBy = Clean(_identifiedBy.Text);
        result.Confidence = Clean(_confidence.Text);
        result.Reason = Clean(_reason.Text);
        result.Reference = Clean(_reference.Text);
        result.Source = Clean(_source.Text);
        result.ExternalId = Clean(_externalId.Text);
        result.ExternalUrl = Clean(_externalUrl.Text);
        result.IsCurrent = _isCurrent.Checked;

        Result = result;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Example: "  Felis catus " becomes "Felis catus", and "   " or null becomes null. The
    /// null-forgiving operator holds because a null value takes the first branch.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
}
