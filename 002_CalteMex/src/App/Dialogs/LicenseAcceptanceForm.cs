namespace App.Dialogs;

/// <summary>
/// First-run licence agreement. OK only after the user ticks the acceptance box and presses
/// Accept; Decline or closing the window is Cancel, and the caller then stores nothing.
/// </summary>
internal sealed class LicenseAcceptanceForm : Form
{
    private readonly CheckBox _accept = new()
    {
        Text = "I have read and accept the CalteMex licence agreement.",
        AutoSize = true,
        Dock = DockStyle.Left
    };

    private readonly Button _acceptButton = new() { Text = "Accept", DialogResult = DialogResult.OK, Enabled = false, Width = 100 };
    private readonly Button _declineButton = new() { Text = "Decline", DialogResult = DialogResult.Cancel, Width = 100 };

    public LicenseAcceptanceForm(string licenseText)
    {
        Text = "CalteMex Licence Agreement";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 620);
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = true;

        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Text = (licenseText ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n")
        };

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(10, 8, 10, 8) };
        _acceptButton.Dock = DockStyle.Right;
        _declineButton.Dock = DockStyle.Right;
        bar.Controls.Add(_accept);
        bar.Controls.Add(_acceptButton);
        bar.Controls.Add(_declineButton);
        _accept.CheckedChanged += (_, _) => _acceptButton.Enabled = _accept.Checked;

        Controls.Add(text);
        Controls.Add(bar);
        AcceptButton = _acceptButton;
        CancelButton = _declineButton;
    }
}
