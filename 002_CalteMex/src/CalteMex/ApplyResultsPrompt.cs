/*
 * A fixed-size modal dialog asks whether search results should replace the main list, and shows
 * how many items would be applied. It also offers a "don't ask again" checkbox. The caller reads
 * Yes or No from ShowDialog and then reads the checkbox through DontAskAgainChecked.
 */
using System.Windows.Forms;

namespace CalteMex
{
    public sealed class ApplyResultsPrompt : Form
    {
        private readonly CheckBox _cb;

        /// <summary>
        /// Reads the checkbox directly, so callers query it after ShowDialog returns.
        /// </summary>
        public bool DontAskAgainChecked => _cb.Checked;

        public ApplyResultsPrompt(int resultCount)
        {
            Text = "Apply the results";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            Width = 520;
            Height = 210;

            var lbl = new Label
            {
                Left = 14,
                Top = 14,
                Width = 480,
                Height = 70,
                Text =
                    $"Apply search results to the main list\n\n" +
                    $"This will replace the current list with {resultCount} item(s)."
            };

            _cb = new CheckBox
            {
                Left = 14,
                Top = 92,
                Width = 480,
                Text = "Don't ask again (apply automatically)"
            };

            // Both buttons carry a DialogResult, so a click closes the dialog with that value and
            // needs no click handler.
            var btnYes = new Button
            {
                Text = "Yes",
                DialogResult = DialogResult.Yes,
                Width = 90,
                Left = 300,
                Top = 125
            };

            var btnNo = new Button
            {
                Text = "No",
                DialogResult = DialogResult.No,
                Width = 90,
                Left = 395,
                Top = 125
            };

            Controls.Add(lbl);
            Controls.Add(_cb);
            Controls.Add(btnYes);
            Controls.Add(btnNo);

            // Enter triggers Yes and Escape triggers No. Closing through the title bar returns
            // Cancel instead, which callers see as neither answer.
            AcceptButton = btnYes;
            CancelButton = btnNo;
        }
    }
}
