namespace CalteMex.LocationTracking;

/// <summary>
/// Asks how many specimens each leaf location of a distribution area may take. It starts at the
/// smallest capacity that fits every selected specimen.
/// </summary>
public sealed class DistributionDialog : Form
{
    private readonly NumericUpDown _capacity = new() { Minimum = 1, Maximum = 100000, Width = 120 };

    public int CapacityPerLocation => (int)_capacity.Value;

    public DistributionDialog(string areaPath, int specimenCount, int locationCount)
    {
        Text = "Sequential Distribution";
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.CollectionReorganization);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(520, 200);
        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14) };
        root.Controls.Add(new Label { Text = $"Distribute {specimenCount:N0} specimen(s) in order over the {locationCount:N0} location(s) under:\r\n{areaPath}", AutoSize = true, MaximumSize = new Size(480, 0) });
        root.Controls.Add(new Label { Text = "Specimens per location", AutoSize = true, Margin = new Padding(3, 12, 3, 3) });
        root.Controls.Add(_capacity);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "Distribute", Width = 95, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        Controls.Add(root); Controls.Add(buttons); root.BringToFront();
        AcceptButton = ok; CancelButton = cancel;
        _capacity.Value = Math.Max(1, (specimenCount + Math.Max(1, locationCount) - 1) / Math.Max(1, locationCount));
    }
}
