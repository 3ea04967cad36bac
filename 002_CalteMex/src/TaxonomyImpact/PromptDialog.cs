/*
 * A modal prompt with a heading, a body text, an optional "don't show again" checkbox and up to
 * three buttons. The caller supplies each button's text and the DialogResult it returns; after
 * ShowDialog it reads DialogResult and DoNotShowAgain. Empty or whitespace secondary or cancel
 * text leaves that button out.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TaxonomyImpact;

internal sealed class PromptDialog : Form
{
    private readonly CheckBox? _doNotShowAgain;
    /// <summary>
    /// False when the checkbox was never created.
    /// </summary>
    public bool DoNotShowAgain => _doNotShowAgain?.Checked ?? false;
	public PromptDialog(string caption, string heading, string text, string primaryText, DialogResult primaryResult, string secondaryText, DialogResult secondaryResult, string cancelText, DialogResult cancelResult, bool showDoNotShowAgain)
	{
		Text = caption;
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		ShowInTaskbar = false;
		AutoScaleMode = AutoScaleMode.Dpi;
		// Made taller when the extra checkbox row is present.
		ClientSize = new Size(660, (showDoNotShowAgain ? 350 : 315));
		Padding = new Padding(22);

		var layout = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = showDoNotShowAgain ? 4 : 3,
			Margin = Padding.Empty,
			Padding = Padding.Empty
		};
		// Rows: 54 px heading, the body takes the remaining height, an optional 38 px checkbox
		// row, then a 54 px button row.
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		if (showDoNotShowAgain)
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));

		var headingLabel = new Label
		{
			Dock = DockStyle.Fill,
			Text = heading,
			Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 13.5f, FontStyle.Bold),
			TextAlign = ContentAlignment.MiddleLeft
		};

		var body = new Label
		{
			Dock = DockStyle.Fill,
			Text = text,
			Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10.5f, FontStyle.Regular),
			TextAlign = ContentAlignment.TopLeft,
			Padding = new Padding(0, 8, 0, 4)
		};

		layout.Controls.Add(headingLabel, 0, 0);
		layout.Controls.Add(body, 0, 1);

		// Buttons go in row 2, or in row 3 when the checkbox takes row 2.
		var buttonRowIndex = 2;
		if (showDoNotShowAgain)
		{
			_doNotShowAgain = new CheckBox
			{
				Dock = DockStyle.Fill,
				Text = "Don't show this suggestion again",
				Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10.0f, FontStyle.Regular),
				AutoSize = true
			};
			layout.Controls.Add(_doNotShowAgain, 0, 2);
			buttonRowIndex = 3;
		}

		// Right-to-left flow puts the first-added primary button at the right edge, with secondary
		// and cancel further left.
		var buttonGroup = new FlowLayoutPanel
		{
			Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.RightToLeft,
			WrapContents = false,
			Padding = new Padding(0, 8, 0, 0)
		};

		var primaryButton = new Button
		{
			Text = primaryText,
			AutoSize = true,
			MinimumSize = new Size(120, 34),
			Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10.0f),
			DialogResult = primaryResult
		};
		buttonGroup.Controls.Add(primaryButton);
		// Enter triggers the primary button, which is always created, even with empty text.
		AcceptButton = primaryButton;

		if (!string.IsNullOrWhiteSpace(secondaryText))
		{
			var secondaryButton = new Button
			{
				Text = secondaryText,
				AutoSize = true,
				MinimumSize = new Size(105, 34),
				Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10.0f),
				DialogResult = secondaryResult
			};
			buttonGroup.Controls.Add(secondaryButton);
			// Escape maps to the cancel button if there is one, otherwise to the secondary; with
			// neither, no CancelButton is set.
			if (string.IsNullOrWhiteSpace(cancelText))
				CancelButton = secondaryButton;
		}

		if (!string.IsNullOrWhiteSpace(cancelText))
		{
			var cancelButton = new Button
			{
				Text = cancelText,
				AutoSize = true,
				MinimumSize = new Size(95, 34),
				Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10.0f),
				DialogResult = cancelResult
			};
			buttonGroup.Controls.Add(cancelButton);
			CancelButton = cancelButton;
		}

		layout.Controls.Add(buttonGroup, 0, buttonRowIndex);
		Controls.Add(layout);
	}
}
