/*
 * Shows an optional registration dialog that contacts no server itself. It validates an email
 * address, then hands a mailto link with a prefilled subject and body to the system's default mail
 * handler, so the user can review and send it. The constructor lays out six fixed rows, and
 * SubmitRegistration runs only from the Prepare email button or the Enter key.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Mail;
using System.Windows.Forms;
namespace CalteMex.Licensing;
public sealed class FreeRegistrationForm : Form
{
    private readonly TextBox _email = new()
    {
        Dock = DockStyle.Top
    };

    private readonly CheckBox _newsConsent = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Text = "I would also like occasional CalteMex product news (optional)."
    };
    public FreeRegistrationForm()
    {
        Text = "Optional CalteMex FREE registration";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(515, 270);
        MinimumSize = new Size(475, 300);
        ShowIcon = false;
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18),
            ColumnCount = 1,
            RowCount = 6
        };
        // Row heights follow the add order below: explanation, prompt, email box, consent box, a
        // stretching notice row, then the button strip. The Percent row takes any extra height on
        // resize.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "FREE works immediately, offline, without registration or a licence key. Registering is optional and does not unlock or change any features."
        }, 0, 0);
        layout.Controls.Add(new Label
        {
            Text = "Email address (only if you choose to register):",
            Dock = DockStyle.Fill
        }, 0, 1);
        layout.Controls.Add(_email, 0, 2);
        layout.Controls.Add(_newsConsent, 0, 3);
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Continue opens an email draft addressed to CalteMex Support. Review and SEND it yourself to request registration. Nothing is submitted automatically. News consent is separate."
        }, 0, 4);
        // RightToLeft flow puts the first-added control at the right edge, so Not now sits to the
        // right of Prepare email.
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        Button cancel = new()
        {
            Text = "Not now",
            AutoSize = true
        };
        cancel.Click += (_, _) => Close();
        Button ok = new()
        {
            Text = "Prepare email",
            AutoSize = true
        };
        ok.Click += (_, _) => SubmitRegistration();
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(buttons, 0, 5);
        Controls.Add(layout);
        // Enter triggers Prepare email and Escape triggers Not now.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private void SubmitRegistration()
    {
        string email = _email.Text.Trim();
        try
        {
            MailAddress address = new(email);
            if (!string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException();
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // An empty box makes MailAddress throw ArgumentException and a malformed one throws
            // FormatException. Both land here and leave the form open.
            MessageBox.Show(this, "Please enter a valid email address, or choose Not now.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string subject = "CalteMex FREE voluntary registration";
        string body = "Hello CalteMex Support,\r\n\r\nI would like to register as a CalteMex FREE user.\r\nMy email address: " + email + "\r\nOptional product-news consent: " + (_newsConsent.Checked ? "Yes" : "No") + "\r\n\r\nThank you.";
        // EscapeDataString percent-encodes subject and body, so spaces, CRLF breaks and any & or ?
        // typed in the address cannot split the query string.
        string url = "mailto:registration@collector-desk.example?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body);
        try
        {
            // UseShellExecute lets the operating system route the mailto URL to the registered
            // mail program rather than treat it as an executable path.
            _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            MessageBox.Show(this, "Your email program should display a draft. Registration is only requested if you send that email. FREE remains available either way.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (Exception)
        {
            // After a launch failure the form stays open, so the user can retry or cancel.
            MessageBox.Show(this, "No email program could be opened. You can email registration@collector-desk.example manually whenever you like. Registration is optional.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
