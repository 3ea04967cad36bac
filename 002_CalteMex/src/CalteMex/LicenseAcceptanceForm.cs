namespace App.Dialogs;

/// <summary>
/// Shows the licence agreement. With acceptance required the buttons are Accept (OK) and Decline
/// (Cancel); otherwise there is a single Close.
/// </summary>
internal sealed class LicenseAcceptanceForm : Form
{
    public LicenseAcceptanceForm(string licenseText, bool requireAcceptance = true)
    {
        Text = "CalteMex — Licence Agreement";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = requireAcceptance;
        ClientSize = new Size(640, 480);

        var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = licenseText };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        if (requireAcceptance)
        {
            var decline = new Button { Text = "Decline", AutoSize = true, DialogResult = DialogResult.Cancel };
            var accept = new Button { Text = "Accept", AutoSize = true, DialogResult = DialogResult.OK };
            buttons.Controls.Add(decline);
            buttons.Controls.Add(accept);
            CancelButton = decline;
        }
        else
        {
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
            buttons.Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
        }

        Controls.Add(text);
        Controls.Add(buttons);
    }
}
