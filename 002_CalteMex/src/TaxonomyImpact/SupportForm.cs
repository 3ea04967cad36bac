/*
 * Builds a support dialog laid out as four stacked rows: a header bar, a hero picture, explanatory
 * text with an acknowledgment checkbox, and a footer of buttons. The Continue button starts
 * disabled and carries DialogResult.OK, and the checkbox handler enables it only while the box is
 * checked; Exit carries DialogResult.Cancel. The Donate and Visit buttons hand a URL to the shell,
 * and a message box shows the address if that fails. The hero image is copied from the Assets
 * folder into a bitmap the form owns, painted by a nested picture box that fills and crops, and
 * released in Dispose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TaxonomyImpact
{
	/// <summary>
	/// Custom support dialog for The Fossil Forum and CalteMex. The photograph is loaded
	/// from the application's Assets folder into a detached bitmap that the form owns.
	/// </summary>
	internal sealed class SupportForm : Form
	{
		private const string FossilForumUrl = "https://www.thefossilforum.com/";
		private const string FossilForumDonationUrl = "https://www.thefossilforum.com/";

		private readonly PictureBox _heroPicture;
		private readonly CheckBox _acknowledgmentCheckBox;
		private readonly Button _continueButton;
		/// <summary>
		/// Form-owned copy of the hero asset; stays null when the file is missing or unreadable,
		/// and is disposed in Dispose.
		/// </summary>
		private Image? _heroImage;

		public SupportForm()
		{
			Text = "CalteMex — Support The Fossil Forum";
			StartPosition = FormStartPosition.CenterScreen;
			AutoScaleMode = AutoScaleMode.Dpi;
			// Sizes are given at 96 DPI; AutoScaleMode.Dpi scales them on higher-DPI displays.
			ClientSize = new Size(960, 700);
			MinimumSize = new Size(860, 660);
			BackColor = Color.FromArgb(246, 242, 233);
			ForeColor = Color.FromArgb(28, 43, 51);
			Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
			FormBorderStyle = FormBorderStyle.Sizable;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowIcon = false;
			ShowInTaskbar = true;

			var root = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				BackColor = BackColor,
				ColumnCount = 1,
				RowCount = 4,
				Margin = Padding.Empty,
				Padding = Padding.Empty
			};
			// Header 64, hero 330 and footer 86 are fixed, so the content row gets the rest; at
			// the initial 700-pixel client height that leaves 700 - 64 - 330 - 86 = 220 pixels.
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 330F));
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
			Controls.Add(root);

			root.Controls.Add(CreateHeaderBar(), 0, 0);

			// HeroPictureBox paints without calling the base OnPaint, so the image is drawn by its
			// own cover scaling and SizeMode.Zoom does not decide the layout.
			_heroPicture = new HeroPictureBox
			{
				Dock = DockStyle.Fill,
				BackColor = Color.FromArgb(221, 212, 194),
				SizeMode = PictureBoxSizeMode.Zoom,
				Margin = Padding.Empty,
				AccessibleName = "Illustration of the worldwide fossil community"
			};
			root.Controls.Add(_heroPicture, 0, 1);

			// The out parameters let helper methods assign readonly fields, which may only be set
			// during construction.
			var content = CreateContentPanel(out _acknowledgmentCheckBox);
			root.Controls.Add(content, 0, 2);

			var footer = CreateFooterBar(out _continueButton);
			root.Controls.Add(footer, 0, 3);

			// Attached only after both the checkbox and the Continue button exist, because the
			// handler reads one and writes the other.
			_acknowledgmentCheckBox.CheckedChanged += AcknowledgmentCheckBox_CheckedChanged;
			AcceptButton = _continueButton;
			// Runs last, after _heroPicture has been created, because it assigns that control's
			// Image.
			LoadHeroImage();
		}

		private static Control CreateHeaderBar()
		{
			var panel = new Panel
			{
				Dock = DockStyle.Fill,
				BackColor = Color.FromArgb(31, 58, 72),
				Margin = Padding.Empty,
				Padding = new Padding(28, 0, 28, 0)
			};

			var label = new Label
			{
				AutoSize = false,
				Dock = DockStyle.Fill,
				TextAlign = ContentAlignment.MiddleLeft,
				Text = "CALTEMEX  •  COMMUNITY-SUPPORTED SOFTWARE",
				ForeColor = Color.White,
				Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold, GraphicsUnit.Point),
				AccessibleRole = AccessibleRole.StaticText
			};

			panel.Controls.Add(label);
			return panel;
		}

		private static Control CreateContentPanel(out CheckBox acknowledgmentCheckBox)
		{
			var panel = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				BackColor = Color.FromArgb(246, 242, 233),
				ColumnCount = 1,
				RowCount = 4,
				Padding = new Padding(30, 16, 30, 10),
				Margin = Padding.Empty
			};
			panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			// The body row takes the leftover height; its fixed-size, fill-docked label wraps the
			// long text inside it.
			panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

			var title = new Label
			{
				AutoSize = true,
				Dock = DockStyle.Top,
				Margin = new Padding(0, 0, 0, 7),
				Text = "Support the community that helps fossil knowledge grow",
				ForeColor = Color.FromArgb(24, 66, 79),
				Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold, GraphicsUnit.Point),
				AccessibleRole = AccessibleRole.StaticText
			};
			panel.Controls.Add(title, 0, 0);

			var body = new Label
			{
				AutoSize = false,
				Dock = DockStyle.Fill,
				Margin = new Padding(0, 0, 0, 7),
				Text = "CalteMex is offered on an honor-system basis. Before continuing, please support The Fossil Forum with a donation. The forum brings collectors, enthusiasts, and paleontologists together to identify fossils, share collections and field experiences, discuss geology and preparation, and connect discoveries with science.",
				ForeColor = Color.FromArgb(43, 55, 60),
				Font = new Font("Segoe UI", 10.25F, FontStyle.Regular, GraphicsUnit.Point)
			};
			panel.Controls.Add(body, 0, 1);

			acknowledgmentCheckBox = new CheckBox
			{
				AutoSize = true,
				Dock = DockStyle.Top,
				Margin = new Padding(0, 3, 0, 5),
				Text = "I understand that CalteMex is provided in exchange for supporting The Fossil Forum.",
				ForeColor = Color.FromArgb(28, 43, 51),
				Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold, GraphicsUnit.Point),
				AccessibleDescription = "Select this acknowledgment to enable Continue to CalteMex."
			};
			panel.Controls.Add(acknowledgmentCheckBox, 0, 2);

			var attribution = new Label
			{
				AutoSize = true,
				Dock = DockStyle.Top,
				Margin = Padding.Empty,
				Text = "CalteMex is an independent project and is not operated by The Fossil Forum.",
				ForeColor = Color.FromArgb(91, 91, 86),
				Font = new Font("Segoe UI", 8.5F, FontStyle.Italic, GraphicsUnit.Point)
			};
			panel.Controls.Add(attribution, 0, 3);

			return panel;
		}

		private Control CreateFooterBar(out Button continueButton)
		{
			var footer = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				BackColor = Color.FromArgb(231, 225, 212),
				ColumnCount = 2,
				RowCount = 1,
				Padding = new Padding(26, 18, 26, 18),
				Margin = Padding.Empty
			};
			// Column 0 stretches so the right-hand group, sized to its buttons, stays pinned to
			// the right edge.
			footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

			var leftButtons = new FlowLayoutPanel
			{
				AutoSize = true,
				Dock = DockStyle.Fill,
				FlowDirection = FlowDirection.LeftToRight,
				WrapContents = false,
				Margin = Padding.Empty
			};

			var donateButton = CreateFooterButton("Donate to The Fossil Forum", 210);
			donateButton.BackColor = Color.FromArgb(190, 126, 38);
			donateButton.ForeColor = Color.White;
			donateButton.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
			donateButton.AccessibleDescription = "Opens The Fossil Forum home page, where the Make a Donation panel is available.";
			donateButton.Click += DonateButton_Click;
			leftButtons.Controls.Add(donateButton);

			var visitButton = CreateFooterButton("Visit the Forum", 132);
			visitButton.BackColor = Color.FromArgb(219, 229, 230);
			visitButton.ForeColor = Color.FromArgb(24, 66, 79);
			visitButton.Click += VisitForumButton_Click;
			leftButtons.Controls.Add(visitButton);

			footer.Controls.Add(leftButtons, 0, 0);

			// With right-to-left flow the first control added, Continue, sits at the far right and
			// Exit appears to its left.
			var rightButtons = new FlowLayoutPanel
			{
				AutoSize = true,
				Dock = DockStyle.Fill,
				FlowDirection = FlowDirection.RightToLeft,
				WrapContents = false,
				Margin = Padding.Empty
			};

			continueButton = CreateFooterButton("Continue to CalteMex", 176);
			// Stays disabled until the acknowledgment is checked; DialogResult.OK makes a click
			// close a modal dialog with that result.
			continueButton.Enabled = false;
			continueButton.DialogResult = DialogResult.OK;
			continueButton.BackColor = Color.FromArgb(31, 58, 72);
			continueButton.ForeColor = Color.White;
			continueButton.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold, GraphicsUnit.Point);
			rightButtons.Controls.Add(continueButton);

			var exitButton = CreateFooterButton("Exit", 78);
			// Closes a modal dialog with Cancel without any acknowledgment.
			exitButton.DialogResult = DialogResult.Cancel;
			exitButton.BackColor = Color.FromArgb(246, 242, 233);
			exitButton.ForeColor = Color.FromArgb(62, 65, 65);
			rightButtons.Controls.Add(exitButton);

			footer.Controls.Add(rightButtons, 1, 0);
			return footer;
		}

		private static Button CreateFooterButton(string text, int width)
		{
			// Each button gets a 10-pixel right margin, which spaces the buttons inside their flow
			// panels.
			return new Button
			{
				Text = text,
				Width = width,
				Height = 42,
				Margin = new Padding(0, 0, 10, 0),
				FlatStyle = FlatStyle.Flat,
				UseVisualStyleBackColor = false,
				Cursor = Cursors.Hand
			};
		}

		private void LoadHeroImage()
		{
			var path = Path.Combine(
				AppContext.BaseDirectory,
				"Assets",
				"TheFossilForumSupportHero.png");

			// With no asset the picture stays empty and only its background colour is painted.
			if (!File.Exists(path))
				return;

			try
			{
				// FileShare.ReadWrite allows the open even while another process holds the file
				// open for writing.
				using var fileStream = new FileStream(
					path,
					FileMode.Open,
					FileAccess.Read,
					FileShare.ReadWrite);
				// An image read with FromStream depends on its stream, which is disposed at the
				// end of this block, so only the copy made below is kept.
				using var image = Image.FromStream(fileStream);

				// A detached, independently disposable bitmap avoids holding a file lock.
				_heroImage = new Bitmap(image);
				_heroPicture.Image = _heroImage;
			}
			catch
			{
				// If the asset is unavailable, retain a polished branded header area.
			}
		}

		private void OpenExternalSite(string url)
		{
			try
			{
				// UseShellExecute hands the URL to the shell, which opens it in the default
				// browser instead of trying to run it as a program.
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				// Shows the URL itself so the user can still open it by hand.
				MessageBox.Show(
					this,
					"CalteMex could not open your web browser. You can visit:\r\n\r\n" + url + "\r\n\r\n" + ex.Message,
					"Open The Fossil Forum",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Detached before disposal so the picture box never paints an image that has
				// already been disposed.
				_heroPicture.Image = null;
				_heroImage?.Dispose();
				_heroImage = null;
			}

			base.Dispose(disposing);
		}

		private void AcknowledgmentCheckBox_CheckedChanged(object? sender, EventArgs e)
		{
			// Mirrors the checkbox on each change, so unchecking disables Continue again.
			_continueButton.Enabled = _acknowledgmentCheckBox.Checked;
		}

		private void DonateButton_Click(object? sender, EventArgs e)
		{
			OpenExternalSite(FossilForumDonationUrl);
		}

		private void VisitForumButton_Click(object? sender, EventArgs e)
		{
			OpenExternalSite(FossilForumUrl);
		}

		/// <summary>
		/// Applies High Quality interpolation for this single hero bitmap without changing
		/// the default interpolation used by pin-point thumbnails and photographs elsewhere.
		/// </summary>
		private sealed class HeroPictureBox : PictureBox
		{
			public HeroPictureBox()
			{
				// Double buffering reduces flicker when the image is repainted during resizing.
				DoubleBuffered = true;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				// The base paint is skipped, so the background must be cleared here or stale
				// pixels would remain.
				e.Graphics.Clear(BackColor);

				if (Image is null || ClientSize.Width <= 0 || ClientSize.Height <= 0)
					return;

				// Taking the larger ratio makes the image cover the whole box and crops the
				// overflow evenly. For a 960×330 box and a 1200×600 image the ratios are 0.8 and
				// 0.55, so the scale is 0.8, the drawn size is 960×480, and top is (330 - 480) / 2
				// = -75, cropping 75 pixels at the top and at the bottom.
				var scale = Math.Max(
					(float)ClientSize.Width / Image.Width,
					(float)ClientSize.Height / Image.Height);

				var scaledWidth = Image.Width * scale;
				var scaledHeight = Image.Height * scale;
				var left = (ClientSize.Width - scaledWidth) / 2f;
				var top = (ClientSize.Height - scaledHeight) / 2f;

				// These settings apply only to this control's Graphics, so other drawing keeps its
				// own interpolation.
				e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
				e.Graphics.DrawImage(Image, left, top, scaledWidth, scaledHeight);
			}
		}
	}
}
