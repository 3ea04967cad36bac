/*
 * Shows a completion dialog with a transfer summary, fixed notices, a link to the site, an opt-in
 * desktop bookmark and a promotional picture. The constructor normalises its inputs, sets the
 * window properties, builds the layout and only then loads the picture, because the picture step
 * writes into the PictureBox that the layout step creates. The picture comes from a file when one
 * is given and readable; otherwise one is drawn in code. The "Open website" and Close buttons both
 * write the bookmark first if the box is ticked, then act. The link label only opens the site.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public sealed class FossilMobileTransferCompleteForm : Form
    {
        private readonly string _websiteUrl;
        private readonly string _summaryText;
        private readonly string _promotionalImagePath;
        private LinkLabel _lnkWebsite;
        private CheckBox _chkCreateBookmark;
        private Button _btnOpenWebsite;
        private Button _btnClose;
        private PictureBox _picPromo;

        /// <summary>
        /// promotionalImagePath may be null or point to a missing file; either way a drawn
        /// placeholder is shown instead.
        /// </summary>
        public FossilMobileTransferCompleteForm(string websiteUrl, string summaryText, string promotionalImagePath = null)
        {
            // A null or blank URL becomes empty. With an empty URL, OpenWebsite does nothing and
            // bookmark creation throws, which shows a warning.
            _websiteUrl = websiteUrl?.Trim() ?? string.Empty;
            _summaryText = summaryText ?? string.Empty;
            _promotionalImagePath = promotionalImagePath;

            InitializeComponent();
            InitializeUi();
            LoadPromotionalImage();
        }

        /// <summary>
        /// Sets window properties only; the controls are built by InitializeUi.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Fossils Mobile - Transfer Complete";
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimumSize = new Size(760, 480);
            this.Size = new Size(860, 540);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
        }

        /// <summary>
        /// Builds a two-column grid split 62/38. The left column stacks the text, link, checkbox
        /// and buttons; the right column shows the promotional picture.
        /// </summary>
        private void InitializeUi()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(18)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            Controls.Add(root);

            // Controls added to this one-column grid fill its eight rows in the order they are
            // added. This makes txtLegal the fifth control and the only one in the 100% row, so it
            // takes whatever height is left over. Inserting or reordering Add calls shifts which
            // control gets that row.
            TableLayoutPanel leftPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 8,
                ColumnCount = 1,
                Padding = new Padding(0, 0, 14, 0)
            };
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(leftPanel, 0, 0);

            Label lblTitle = new Label
            {
                Text = "Transfer to Fossils Mobile completed",
                AutoSize = true,
                Font = new Font(Font.FontFamily, 13.5F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 10)
            };
            leftPanel.Controls.Add(lblTitle);

            // Read-only so the summary can be selected and scrolled but not edited.
            TextBox txtSummary = new TextBox
            {
                Text = _summaryText,
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Height = 95,
                Margin = new Padding(0, 0, 0, 12)
            };
            leftPanel.Controls.Add(txtSummary);

            Label lblDemo = new Label
            {
                Text = "This Fossils Mobile website is currently provided as a temporary demonstration site. It is free for a period of two months and may be changed, removed, reset, or replaced without notice.",
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 64,
                Margin = new Padding(0, 0, 0, 8)
            };
            leftPanel.Controls.Add(lblDemo);

            Label lblSecurity = new Label
            {
                Text = "Security notice: as a security measure to prevent fake accounts and phishing websites, all temporary URLs are currently password-protected.",
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 56,
                Margin = new Padding(0, 0, 0, 8)
            };
            leftPanel.Controls.Add(lblSecurity);

            TextBox txtLegal = new TextBox
            {
                Text =
                "Copyright and responsibility notice:" + Environment.NewLine +
                "The Fossils Mobile website, its interface, layout, presentation, content structure, and related import/export workflow are provided for demonstration and evaluation purposes only." + Environment.NewLine +
                "No guarantee is provided regarding availability, data persistence, accuracy, completeness, security, or suitability for production use. " +
                "The author and maintainers accept no responsibility for data loss, service interruption, incorrect information, unauthorized access, or any direct or indirect consequence resulting from the use of this temporary demo website.",
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 10)
            };
            leftPanel.Controls.Add(txtLegal);

            _lnkWebsite = new LinkLabel
            {
                Text = _websiteUrl,
                AutoSize = true,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(0, 0, 0, 8)
            };
            _lnkWebsite.LinkClicked += LnkWebsite_LinkClicked;
            leftPanel.Controls.Add(_lnkWebsite);

            _chkCreateBookmark = new CheckBox
            {
                Text = "Create a desktop bookmark for Fossils Mobile",
                AutoSize = true,
                Checked = false,
                Margin = new Padding(0, 0, 0, 12)
            };
            leftPanel.Controls.Add(_chkCreateBookmark);

            // With RightToLeft flow, the first button added sits at the far right. Close therefore
            // appears right of "Open website".
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                Height = 40,
                Margin = new Padding(0)
            };

            // Setting DialogResult.OK makes a modal ShowDialog return OK. The Click handler still
            // runs first, so a ticked bookmark is written before the form closes.
            _btnClose = new Button
            {
                Text = "Close",
                Width = 110,
                Height = 32,
                DialogResult = DialogResult.OK
            };
            _btnClose.Click += BtnClose_Click;

            _btnOpenWebsite = new Button
            {
                Text = "Open website",
                Width = 130,
                Height = 32
            };
            _btnOpenWebsite.Click += BtnOpenWebsite_Click;

            buttonPanel.Controls.Add(_btnClose);
            buttonPanel.Controls.Add(_btnOpenWebsite);
            leftPanel.Controls.Add(buttonPanel);

            Panel previewPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            root.Controls.Add(previewPanel, 1, 0);

            _picPromo = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };
            previewPanel.Controls.Add(_picPromo);

            // Enter and Esc both click Close, so keyboard dismissal also goes through the bookmark
            // handling in BtnClose_Click.
            AcceptButton = _btnClose;
            CancelButton = _btnClose;
        }

        /// <summary>
        /// Any failure while reading or decoding the file is swallowed. The drawn placeholder is
        /// shown at its minimum size instead.
        /// </summary>
        private void LoadPromotionalImage()
        {
            try
            {
                // Any fallback size passed here is raised to at least 280x420 by
                // CreatePromoPreviewImage. For example, a box measuring 100x50 before layout still
                // gets a 280x420 image.
                if (!string.IsNullOrWhiteSpace(_promotionalImagePath) && File.Exists(_promotionalImagePath))
                {
                    // FileShare.ReadWrite lets the file be opened even while another process has
                    // it open for writing.
                    using (var fs = new FileStream(_promotionalImagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var img = Image.FromStream(fs))
                    {
                        // The image is copied into a new Bitmap because an Image made by
                        // FromStream depends on its stream staying open. The copy outlives the
                        // disposal of both the stream and the decoded image.
                        _picPromo.Image = new Bitmap(img);
                    }
                    return;
                }
                _picPromo.Image = CreatePromoPreviewImage(_picPromo.Width <= 0 ? 280 : _picPromo.Width, _picPromo.Height <= 0 ? 420 : _picPromo.Height);
            }
            catch
            {
                _picPromo.Image = CreatePromoPreviewImage(280, 420);
            }
        }

        /// <summary>
        /// Returns a new Bitmap that the caller owns, never smaller than 280x420; larger sizes are
        /// kept. All positions are offsets from a 24-pixel margin. At 280x420 the border is
        /// (24,24,232,372) and each text box is 280-48-36 = 196 pixels wide.
        /// </summary>
        private static Image CreatePromoPreviewImage(int width, int height)
        {
            width = Math.Max(width, 280);
            height = Math.Max(height, 420);

            Bitmap bmp = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(245, 248, 250));

                using (Font titleFont = new Font("Segoe UI", 20F, FontStyle.Bold))
                using (Font subFont = new Font("Segoe UI", 10F, FontStyle.Regular))
                using (Font smallFont = new Font("Segoe UI", 9F, FontStyle.Italic))
                using (Pen pen = new Pen(Color.FromArgb(70, 90, 110), 2))
                using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(40, 55, 70)))
                using (SolidBrush mutedBrush = new SolidBrush(Color.FromArgb(90, 105, 120)))
                {
                    int pad = 24;
                    Rectangle outer = new Rectangle(pad, pad, width - pad * 2, height - pad * 2);
                    g.DrawRectangle(pen, outer);

                    g.DrawString("Fossils", titleFont, textBrush, pad + 18, pad + 28);
                    g.DrawString("Mobile", titleFont, textBrush, pad + 18, pad + 64);

                    g.DrawString("Temporary demo website", subFont, mutedBrush, new RectangleF(pad + 18, pad + 118, width - pad * 2 - 36, 50));
                    g.DrawString("View selected fossils,\nphotos and scientific details\nfrom a mobile-friendly website.", subFont, textBrush,
                        new RectangleF(pad + 18, pad + 180, width - pad * 2 - 36, 120));

                    // Centred horizontally and placed 165 pixels above the bottom edge. At 280x420
                    // the ellipse is at (85,255) and measures 110x70. Its horizontal line runs at
                    // y=290 from x=105 to x=175, and its vertical lines sit at x=123 and x=157.
                    Rectangle phone = new Rectangle(width / 2 - 55, height - 165, 110, 70);
                    g.DrawEllipse(pen, phone);
                    g.DrawLine(pen, phone.Left + 20, phone.Top + 35, phone.Right - 20, phone.Top + 35);
                    g.DrawLine(pen, phone.Left + 38, phone.Top + 18, phone.Left + 38, phone.Bottom - 18);
                    g.DrawLine(pen, phone.Right - 38, phone.Top + 18, phone.Right - 38, phone.Bottom - 18);

                    // Placed 70 pixels above the bottom, so it stays below the ellipse, which ends
                    // 95 pixels above the bottom.
                    g.DrawString("Demo only - no production guarantee", smallFont, mutedBrush,
                        new RectangleF(pad + 18, height - 70, width - pad * 2 - 36, 40));
                }
            }
            return bmp;
        }

        /// <summary>
        /// Returns silently on an empty URL. Launch errors are reported in a warning box rather
        /// than thrown.
        /// </summary>
        private void OpenWebsite()
        {
            if (string.IsNullOrWhiteSpace(_websiteUrl))
            {
                return;
            }

            try
            {
                // UseShellExecute lets the operating system pick the registered handler for the
                // URL, typically the default browser. Without it the URL would be treated as an
                // executable path.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = _websiteUrl,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Unable to open the Fossils Mobile website." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Fossils Mobile",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Does nothing unless the box is ticked. Errors are shown to the user and not rethrown, so
        /// the caller's next step (open or close) still runs.
        /// </summary>
        private void HandleBookmarkCreationIfRequested()
        {
            if (!_chkCreateBookmark.Checked)
            {
                return;
            }

            try
            {
                CreateDesktopBookmark(_websiteUrl);
                // Unticking after success stops a later click on the other button from writing the
                // file again and repeating the message. On failure the box stays ticked, so the
                // next click retries.
                _chkCreateBookmark.Checked = false;

                MessageBox.Show(
                    this,
                    "A Fossils Mobile bookmark has been created on your desktop.",
                    "Fossils Mobile",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "The bookmark could not be created." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Fossils Mobile",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Writes an Internet Shortcut file with a fixed name on the desktop. An existing file of
        /// that name is overwritten, not duplicated. Throws on an empty URL or a missing desktop
        /// folder; the caller turns either into a warning.
        /// </summary>
        private static void CreateDesktopBookmark(string websiteUrl)
        {
            if (string.IsNullOrWhiteSpace(websiteUrl))
            {
                throw new InvalidOperationException("The Fossils Mobile URL is empty.");
            }

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(desktopPath) || !Directory.Exists(desktopPath))
            {
                throw new DirectoryNotFoundException("The desktop folder could not be found.");
            }

            string extension = ".url";
            string outputPath = Path.Combine(desktopPath, "Fossils Mobile" + extension);

            StringBuilder sb = new StringBuilder();
            // INI-style layout: a [InternetShortcut] section whose URL key holds the address the
            // shortcut opens.
            sb.AppendLine("[InternetShortcut]");
            sb.AppendLine("URL=" + websiteUrl.Trim());
            sb.AppendLine("IconIndex=0");

            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// The PictureBox does not dispose the image it displays. This form created that Bitmap in
        /// both the file and drawn paths, so it frees it here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _picPromo?.Image?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Opens the site only; unlike the "Open website" button, the link never writes the
        /// bookmark.
        /// </summary>
        private void LnkWebsite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenWebsite();
        }

        private void BtnOpenWebsite_Click(object sender, EventArgs e)
        {
            // The bookmark is handled before launching the browser, so its message box appears
            // first.
            HandleBookmarkCreationIfRequested();
            OpenWebsite();
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            // Bookmark handling runs before Close, while the form and its checkbox still exist.
            HandleBookmarkCreationIfRequested();
            Close();
        }
    }
}
