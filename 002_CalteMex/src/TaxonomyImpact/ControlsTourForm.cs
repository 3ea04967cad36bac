/*
 * Steps the user through a fixed table of three title-and-text pages, one at a time. ShowStep is
 * the only place that moves _step and refreshes the title, text, counter and button states. Back
 * calls it with one less and Next with one more until the last page, where Next reads Finish, sets
 * Completed and closes with OK. Closing any other way, including Esc through CancelButton, leaves
 * Completed false. DoNotShowAgain can be read after either outcome.
 */
namespace CalteMex.AppInfrastructure
{
    /// <summary>
    /// A short guided tour of the controls every record panel shares in its header. Completed is
    /// set only by Finish on the last step; DoNotShowAgain mirrors the check box.
    /// </summary>
    internal sealed class ControlsTourForm : Form
    {
        private static readonly (string Title, string Text)[] Steps =
        {
            ("Collapse and expand a panel",
                "The collapse button in a panel's header folds the panel down to its title bar and opens it again. " +
                "Folded panels keep their values; the state is remembered the next time the record opens."),
            ("Contextual help",
                "The \"?\" badge in a header opens the help topic for that panel, so the meaning of its fields is one click away."),
            ("Full screen",
                "Panels with a full-screen button (maps, drawings, images) can be opened on the whole screen. " +
                "Press Esc or close that window to return to the record.")
        };

        private readonly Label _title = new() { Dock = DockStyle.Top, Height = 36, Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12f, FontStyle.Bold) };
        private readonly Label _text = new() { Dock = DockStyle.Fill };
        private readonly Label _progress = new() { AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly CheckBox _doNotShowAgain = new() { Text = "Do not show this again", AutoSize = true };
        private readonly Button _back = new() { Text = "< Back", Width = 90 };
        private readonly Button _next = new() { Text = "Next >", Width = 90 };
        private readonly Button _close = new() { Text = "Close", Width = 90, DialogResult = DialogResult.Cancel };
        /// <summary>
        /// Index into Steps of the page shown, kept in the range 0 to Steps.Length - 1 by ShowStep.
        /// </summary>
        private int _step;

        public ControlsTourForm()
        {
            Text = "Panel controls tour";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 260);
            CancelButton = _close;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            // The strip flows right to left, so the first control added, Close, sits at the right
            // edge and the progress label at the left end.
            buttons.Controls.AddRange(new Control[] { _close, _next, _back, _doNotShowAgain, _progress });
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
            body.Controls.Add(_text);
            body.Controls.Add(_title);
            // The Fill panel is added before the Bottom button strip, and inside body the Fill
            // text before the Top title. Docking therefore reserves the edge strips first and the
            // fill takes what is left.
            Controls.Add(body);
            Controls.Add(buttons);

            _back.Click += (_, _) => ShowStep(_step - 1);
            // On the last page this handler finishes instead of advancing; with three pages that
            // is when _step is 2.
            _next.Click += (_, _) =>
            {
                if (_step < Steps.Length - 1)
                {
                    ShowStep(_step + 1);
                    return;
                }

                Completed = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            ShowStep(0);
        }

        public bool Completed { get; private set; }

        public bool DoNotShowAgain => _doNotShowAgain.Checked;

        private void ShowStep(int step)
        {
            // Clamping makes out-of-range calls harmless: ShowStep(-1) shows page 0, and
            // ShowStep(5) shows page 2 with the counter "3 of 3".
            _step = Math.Max(0, Math.Min(step, Steps.Length - 1));
            _title.Text = Steps[_step].Title;
            _text.Text = Steps[_step].Text;
            _progress.Text = $"{_step + 1} of {Steps.Length}";
            _back.Enabled = _step > 0;
            _next.Text = _step == Steps.Length - 1 ? "Finish" : "Next >";
        }
    }
}
