/*
 * Shows a blocking modal message window built on the fly: a wrapped text label above an OK button,
 * with an optional countdown that closes the window by itself after five seconds.
 */
namespace CalteMex;

public static class CustomBox
{
    public static void Show(string text, string title, int fontSize = 14, bool useAutoClose = false, bool centerText = false)
    {
        using var prompt = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent
        };

        // The width uses the golden ratio: 300 × 1.618 is 485.4, and the cast truncates it to 485.
        int baseHeight = 300;
        int baseWidth = (int)(baseHeight * 1.618); // ≈ 485
        prompt.Size = new Size(baseWidth, baseHeight);

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(20)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 30));

        var label = new Label
        {
            Text = text,
            Font = new Font("Segoe UI", fontSize),
            Dock = DockStyle.Fill,
            TextAlign = centerText ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft,
            MaximumSize = new Size(baseWidth - 40, 0) // autoriser le retour à la ligne
        };

        var okButton = new Button
        {
            Text = useAutoClose ? "OK (5)" : "OK",
            DialogResult = DialogResult.OK,
            Size = new Size(120, 40),
            Anchor = AnchorStyles.None
        };

        if (useAutoClose)
        {
            int secondsLeft = 5;
            // The timer ticks once a second; the ticks show 4, 3, 2 and 1 on the button, and the
            // fifth tick brings the count to 0, stops the timer and closes the window.
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (_, __) =>
            {
                secondsLeft--;
                if (secondsLeft > 0)
                {
                    okButton.Text = $"OK ({secondsLeft})";
                }
                else
                {
                    timer.Stop();
                    prompt.Close();
                }
            };
            timer.Start();
        }

        panel.Controls.Add(label, 0, 0);
        panel.Controls.Add(okButton, 0, 1);
        prompt.Controls.Add(panel);

        // Blocks until the user clicks OK, closes the window or the countdown ends; the result is
        // ignored, and the using statement disposes the form when it returns.
        prompt.ShowDialog();
    }
}
