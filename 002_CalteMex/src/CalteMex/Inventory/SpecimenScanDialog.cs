using CalteMex.LocationTracking;

namespace CalteMex.Inventory;

/// <summary>
/// Takes one specimen code from a scanner. No camera decoder ships with this build, so the code
/// comes from a barcode/QR scanner that types into the focused box (or is typed by hand): an
/// FCSPEC scan code or a bare specimen GUID. The dialog closes as soon as a valid code is entered.
/// </summary>
public sealed class SpecimenScanDialog : Form
{
    private readonly TextBox _code = new() { Dock = DockStyle.Top };
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 40, ForeColor = Color.Firebrick };

    public Guid? ScannedSpecimenId { get; private set; }

    public SpecimenScanDialog(string title, string message)
    {
        Text = title;
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.InventoryQrBarcodeScanning);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(520, 200);
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        panel.Controls.Add(_status);
        panel.Controls.Add(_code);
        panel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 56, Text = message + "\r\nScan the code into the box below, or type it and press Enter." });
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "OK", Width = 90 };
        var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        Controls.Add(panel); Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;
        ok.Click += (_, _) => Accept();
        Shown += (_, _) => _code.Focus();
    }

    private void Accept()
    {
        string raw = _code.Text.Trim();
        Guid id = Guid.Empty;
        bool valid = LocationScanCodeService.TryParse(raw, out LocationScanCode? code)
            ? code!.Kind == LocationScanCodeKind.Specimen && (id = code.Id) != Guid.Empty
            : Guid.TryParse(raw, out id) && id != Guid.Empty;
        if (!valid)
        {
            _status.Text = "This is not a CalteMex specimen code.";
            _code.SelectAll();
            _code.Focus();
            return;
        }

        ScannedSpecimenId = id;
        DialogResult = DialogResult.OK;
        Close();
    }
}
