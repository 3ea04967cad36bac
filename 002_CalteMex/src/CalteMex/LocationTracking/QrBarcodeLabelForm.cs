using System.Drawing.Printing;
using PhoneScanner;

namespace CalteMex.LocationTracking;

/// <summary>
/// Shows the QR code of a location or specimen scan code with its caption and path, and prints it
/// as one small label or copies the code text.
/// </summary>
public sealed class QrBarcodeLabelForm : Form
{
    private readonly string _caption;
    private readonly string _path;
    private readonly string _code;
    private readonly Bitmap _qr;

    public QrBarcodeLabelForm(string caption, string path, string code)
    {
        _caption = caption ?? string.Empty;
        _path = path ?? string.Empty;
        _code = code ?? string.Empty;
        _qr = LabelImageFactory.CreateQrBitmap(_code, 8);
        Text = "QR Code — " + _caption;
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.QrBarcodeLabels);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(460, 560);

        var picture = new PictureBox { Dock = DockStyle.Top, Height = 340, SizeMode = PictureBoxSizeMode.Zoom, Image = _qr, BackColor = Color.White };
        var text = new Label { Dock = DockStyle.Top, Height = 110, Padding = new Padding(12), Text = _caption + "\r\n" + _path + "\r\n\r\n" + _code, TextAlign = ContentAlignment.TopCenter };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.Cancel };
        var print = new Button { Text = "Print...", Width = 90 };
        var copy = new Button { Text = "Copy Code", Width = 100 };
        buttons.Controls.Add(close); buttons.Controls.Add(print); buttons.Controls.Add(copy);
        Controls.Add(text); Controls.Add(picture); Controls.Add(buttons);
        CancelButton = close;
        copy.Click += (_, _) => { if (_code.Length > 0) Clipboard.SetText(_code); };
        print.Click += (_, _) => Print();
    }

    private void Print()
    {
        using var document = new PrintDocument { DocumentName = _caption };
        document.PrintPage += (_, e) =>
        {
            // A 1.5-inch code at the top left of the page with its caption and path beside it.
            var bounds = new RectangleF(e.MarginBounds.Left, e.MarginBounds.Top, 150, 150);
            e.Graphics!.DrawImage(_qr, bounds);
            using var font = new Font("Segoe UI", 9f);
            e.Graphics.DrawString(_caption + "\n" + _path + "\n" + _code, font, Brushes.Black, new RectangleF(bounds.Right + 12, bounds.Top, 400, 150));
        };
        using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
        try
        {
            if (dialog.ShowDialog(this) == DialogResult.OK) document.Print();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _qr.Dispose();
        base.Dispose(disposing);
    }
}
