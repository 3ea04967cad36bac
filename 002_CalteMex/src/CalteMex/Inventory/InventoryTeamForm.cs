using CalteMex.Entities;

namespace CalteMex.Inventory;

/// <summary>Edits the list of users assigned to an inventory session, one user per line.</summary>
public sealed class InventoryTeamForm : Form
{
    private readonly TextBox _users = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };

    /// <summary>Trimmed, blank lines dropped, duplicates removed ignoring case.</summary>
    public IReadOnlyList<string> AssignedUsers { get; private set; } = Array.Empty<string>();

    public InventoryTeamForm(InventorySession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        Text = "Inventory Team — " + session.InventoryNumber;
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.InventoryTeam);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(420, 360);
        var intro = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(10, 10, 10, 0), Text = "Users assigned to this inventory, one per line." };
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        panel.Controls.Add(_users);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "OK", Width = 90 };
        var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        Controls.Add(panel); Controls.Add(intro); Controls.Add(buttons);
        CancelButton = cancel;
        _users.Text = string.Join(Environment.NewLine, session.AssignedUsers ?? []);
        ok.Click += (_, _) =>
        {
            AssignedUsers = _users.Lines.Select(line => line.Trim()).Where(line => line.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}
