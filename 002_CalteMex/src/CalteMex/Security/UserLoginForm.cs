namespace CalteMex.Security;

/// <summary>
/// Sign-in dialog shown at startup when the user database holds more than one account. OK only
/// after a user id and password match; the user is then signed in to <see cref="CalteMexSession"/>.
/// </summary>
public sealed class UserLoginForm : Form
{
    private readonly CalteMexUserStore _store;
    private readonly ComboBox _userId = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly TextBox _password = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly Label _message = new() { Dock = DockStyle.Fill, ForeColor = Color.Firebrick, AutoEllipsis = true };

    public UserLoginForm(CalteMexUserStore store, int userCount)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        Text = "CalteMex Sign In";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 170);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label { Text = "User", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        layout.Controls.Add(_userId, 1, 0);
        layout.Controls.Add(new Label { Text = "Password", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        layout.Controls.Add(_password, 1, 1);
        layout.Controls.Add(_message, 0, 2);
        layout.SetColumnSpan(_message, 2);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var signIn = new Button { Text = "Sign in", AutoSize = true };
        signIn.Click += (_, _) => TrySignIn();
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(signIn);
        layout.Controls.Add(buttons, 0, 3);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        AcceptButton = signIn;
        CancelButton = cancel;

        foreach (CalteMexUser user in _store.LoadUsers().OrderBy(user => user.UserId, StringComparer.CurrentCultureIgnoreCase))
            _userId.Items.Add(user.UserId);
        _message.Text = $"{userCount} CalteMex users share this data folder.";
    }

    private void TrySignIn()
    {
        string userId = _userId.Text.Trim();
        CalteMexUser? user = _store.LoadUsers()
            .FirstOrDefault(candidate => string.Equals(candidate.UserId, userId, StringComparison.OrdinalIgnoreCase));
        if (user == null || !CalteMexUserStore.VerifyPassword(user, _password.Text))
        {
            _message.Text = "The user id or password is not correct.";
            _password.SelectAll();
            _password.Focus();
            return;
        }

        CalteMexSession.SignIn(user);
        DialogResult = DialogResult.OK;
        Close();
    }
}
