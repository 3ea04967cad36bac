/*
 * Shows a modal dialog that collects settings for a specimen images catalogue export, either as
 * PNG/JPEG page images or as one of two Word outputs, and packs them into a CompositeOptions. The
 * constructor sets defaults and, when advanced features are not allowed, locks the [PRO] controls
 * before BuildLayout places every control in an eleven-row table. Create checks the folder and
 * file name and derives the extension from the output kind and image type. It then creates the
 * folder, asks before replacing existing output, stores Options and closes with OK. Preview mode
 * reuses the same form, shows every option enabled and never creates a folder or asks about
 * overwriting; it opens as a nested dialog from the "Preview Pro options..." button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Help.WinForms;

namespace TaxonomyImpact
{
    internal sealed class CatalogueOptionsForm : Form
    {
        private readonly ExportOutputKind _outputKind;
        private readonly bool _previewMode;
        private readonly bool _advancedFeaturesAllowed;
        private readonly TextBox _folderText = new TextBox();
        private readonly TextBox _fileNameText = new TextBox();
        private readonly ComboBox _imageType = new ComboBox();
        private readonly RadioButton _shortId = new RadioButton { Text = "Short ID", Checked = true, AutoSize = true };
        private readonly RadioButton _longId = new RadioButton { Text = "Long ID", AutoSize = true };
        private readonly RadioButton _shortDescription = new RadioButton { Text = "Short (Taxon)", Checked = true, AutoSize = true };
        private readonly RadioButton _longDescription = new RadioButton { Text = "Long (Taxonomic Identification)", AutoSize = true };
        private readonly ComboBox _orientation = new ComboBox();
        private readonly CheckBox _includeScaleBar = new CheckBox { Text = "Include scale bar", Checked = true, AutoSize = true };
        private readonly CheckBox _stretchImages = new CheckBox { Text = "Stretch images", Checked = false, AutoSize = true };
        /// <summary>
        /// Columns range from 1 to 6 and start at 3. Free mode lowers the maximum to 3, and
        /// OrientationChanged resets the value whenever the orientation changes.
        /// </summary>
        private readonly NumericUpDown _columns = new NumericUpDown { Minimum = 1, Maximum = 6, Value = 3, Width = 70, TextAlign = HorizontalAlignment.Center };
        private readonly CheckBox _addLeftBinderMargin = new CheckBox { Text = "Add left margin", AutoSize = true };
        /// <summary>
        /// The margin is in inches (the row's "in" label), from 0.25 to 2.00 in 0.25 steps. It
        /// stays disabled until _addLeftBinderMargin is checked.
        /// </summary>
        private readonly NumericUpDown _leftBinderMargin = new NumericUpDown { Minimum = .25M, Maximum = 2.00M, DecimalPlaces = 2, Increment = .25M, Value = .50M, Width = 70, TextAlign = HorizontalAlignment.Center, Enabled = false };
        private readonly TextBox _customText = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 72 };
        /// <summary>
        /// Stays null unless Create passes validation; Create sets it just before setting
        /// DialogResult to OK.
        /// </summary>
        public CompositeOptions Options { get; private set; }

        public CatalogueOptionsForm(
            ExportOutputKind outputKind,
            string configuredFolder,
            bool previewMode = false,
            bool advancedFeaturesAllowed = true)
        {
            _outputKind = outputKind;
            _previewMode = previewMode;
            // Preview mode forces advanced features on, so the preview shows every option enabled
            // even if the caller passed false.
            _advancedFeaturesAllowed = advancedFeaturesAllowed || previewMode;
            // Only the PNG kind gets the plain title; both Word kinds share the Word title.
            string dialogTitle = outputKind == ExportOutputKind.Png ? "Specimen Images Catalogue options" : "Specimen Images Catalogue Word options";
            Text = _previewMode ? dialogTitle + " — Pro Preview" : dialogTitle;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(720, 600);
            HtmlHelpService.SetContext(this, HelpContextIds.SpecimenImagesCatalogueOptions);
            _folderText.Text = DefaultFolder(configuredFolder, outputKind);
            // The yyyyMMdd-HHmmss stamp gives exports started in different seconds distinct
            // default names.
            _fileNameText.Text = "Specimen-Images-Catalogue-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            _imageType.DropDownStyle = ComboBoxStyle.DropDownList;
            _imageType.Items.AddRange(new object[] { "PNG", "JPEG" });
            // Item order matters: Create maps index 1 to Jpeg and every other index to Png.
            _imageType.SelectedIndex = 0;
            _orientation.DropDownStyle = ComboBoxStyle.DropDownList;
            _orientation.Items.AddRange(new object[] { "Landscape", "Portrait" });
            // Index 0 is Landscape and index 1 is Portrait in both Create and OrientationChanged.
            // The handler is attached after this line, so the initial selection does not reset
            // _columns.
            _orientation.SelectedIndex = 0;
            _orientation.SelectedIndexChanged += OrientationChanged;
            _addLeftBinderMargin.CheckedChanged += LeftMarginChanged;
            // In free mode the scale bar is unchecked as well as disabled, so Create passes false
            // for it. Long description and the binder margin cannot be selected because their
            // defaults (Short, unchecked) are kept and the controls are disabled.
            if (!_advancedFeaturesAllowed)
            {
                _includeScaleBar.Checked = false;
                _includeScaleBar.Text = "Include scale bar [PRO]";
                _includeScaleBar.Enabled = false;
                _longDescription.Text = "Long (Taxonomic Identification) [PRO]";
                _longDescription.Enabled = false;
                _addLeftBinderMargin.Text = "Add left margin [PRO]";
                _addLeftBinderMargin.Enabled = false;
                _leftBinderMargin.Enabled = false;
                // Both values that OrientationChanged sets (2 and 3) fit within this lowered
                // maximum.
                _columns.Maximum = 3;
            }
            BuildLayout();
        }

        private void BuildLayout()
        {
            // Column widths are 126 px for labels, the remaining width for inputs and 92 px for
            // the trailing Browse button. Rows 0 to 7 have fixed heights, row 8 holds the custom
            // text, row 9 holds the note and takes the leftover height, and row 10 holds the
            // buttons.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 3, RowCount = 11 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 102));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Button browse = new Button { Text = "Browse...", Dock = DockStyle.Fill, Margin = new Padding(4) };
            browse.Click += BrowseFolder;
            AddRow(root, 0, "Output folder", _folderText, browse);
            AddRow(root, 1, "File name", _fileNameText);
            AddRow(root, 2, _outputKind == ExportOutputKind.Png ? "Image type" : "Embedded image type", _imageType);
            AddRow(root, 3, "Orientation", _orientation);
            FlowLayoutPanel idPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 7, 0, 0) };
            idPanel.Controls.Add(_shortId); idPanel.Controls.Add(_longId); AddRow(root, 4, "Specimen ID", idPanel);
            FlowLayoutPanel descriptionPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 7, 0, 0) };
            descriptionPanel.Controls.Add(_shortDescription); descriptionPanel.Controls.Add(_longDescription); AddRow(root, 5, "Description", descriptionPanel);
            FlowLayoutPanel layoutPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
            layoutPanel.Controls.Add(_includeScaleBar); layoutPanel.Controls.Add(_stretchImages);
            layoutPanel.Controls.Add(new Label { Text = "Columns", AutoSize = true, Margin = new Padding(24, 6, 4, 0) });
            layoutPanel.Controls.Add(_columns);
            AddRow(root, 6, "Layout", layoutPanel);
            FlowLayoutPanel binderPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
            binderPanel.Controls.Add(_addLeftBinderMargin); binderPanel.Controls.Add(_leftBinderMargin); binderPanel.Controls.Add(new Label { Text = "in", AutoSize = true, Margin = new Padding(4, 6, 0, 0) });
            AddRow(root, 7, "Binder", binderPanel);
            Label customLabel = NewLabel("Custom text");
            customLabel.TextAlign = ContentAlignment.TopLeft;
            customLabel.Padding = new Padding(0, 6, 0, 0);
            root.Controls.Add(customLabel, 0, 8);
            _customText.Dock = DockStyle.Fill; _customText.Margin = new Padding(4);
            root.Controls.Add(_customText, 1, 8); root.SetColumnSpan(_customText, 2);
            // The note joins a mode prefix with a description of the output kind. The prefix is
            // the preview notice, the free-edition notice or empty. The description is the
            // WordDocument text, the WordCataloguePages text or, for any other kind, the PNG text.
            Label note = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ForeColor = SystemColors.GrayText,
                Text = (_previewMode
                    ? "PRO PREVIEW — explore the catalogue settings safely. No folder or output file will be created. "
                    : (!_advancedFeaturesAllowed
                        ? "CalteMex Free creates the basic image catalogue. Options marked [PRO] (long descriptions, scale bars and binder margins) require CalteMex Pro. "
                        : string.Empty)) +
                    (_outputKind == ExportOutputKind.WordDocument ? "Choose Portrait or Landscape page orientation. Images and captions are stored in separate Word table cells. Select Taxon or Taxonomic Identification, optionally stretch images, and enable a left binder margin when the printed catalogue will be bound." : (_outputKind == ExportOutputKind.WordCataloguePages ? "Creates a Word document using the same rendered 8.5 x 11 catalogue pages as Create Specimen Images Catalogue. Large selections are paginated automatically, one catalogue image per Word page. Taxon, scale bars, auto-fit rows and the left binder margin are preserved exactly." : "Choose Portrait or Landscape output. The catalogue can show the Taxon or the longer Taxonomic Identification. Large selections are automatically split into numbered 8.5 x 11 catalogue page files. CalteMex may slightly reduce image height when that makes one additional complete row fit. Enable a left binder margin to reserve printable space for binding or hole punching. Short ID uses the first numeric part of the inventory number.")),
                Padding = new Padding(4, 8, 4, 0)
            };
            root.Controls.Add(note, 1, 9); root.SetColumnSpan(note, 2);
            // Right-to-left flow puts the first control added at the right edge. Cancel ends up
            // rightmost, then Create, then the optional preview button, with help at the left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            // Create has no DialogResult, so clicking it does not close the form by itself. Its
            // handler can validate and return with the dialog still open, while Cancel closes the
            // dialog directly.
            Button cancel = new Button { Text = "Cancel", Width = 92, DialogResult = DialogResult.Cancel }; Button create = new Button { Text = _previewMode ? "Close Preview" : "Create", Width = _previewMode ? 112 : 92 }; Button help = new Button { Text = "?", Width = 42, TabStop = false, AccessibleName = "Specimen Images Catalogue help" };
            create.Click += Create; help.Click += ShowHelp; HtmlHelpService.SetContext(help, HelpContextIds.SpecimenImagesCatalogueOptions);
            buttons.Controls.Add(cancel); buttons.Controls.Add(create);
            // The preview form is built with previewMode true, so it never shows this button again
            // and previews cannot nest further.
            if (!_advancedFeaturesAllowed && !_previewMode)
            {
                Button exploreProOptions = new Button
                {
                    Text = "Preview Pro options...",
                    AutoSize = true
                };
                exploreProOptions.Click += OpenProPreview;
                buttons.Controls.Add(exploreProOptions);
            }
            buttons.Controls.Add(help);
            root.Controls.Add(buttons, 0, 10); root.SetColumnSpan(buttons, 3);
            Controls.Add(root);
            // Enter runs Create's validation and Escape cancels.
            AcceptButton = create;
            CancelButton = cancel;
        }

        /// <summary>
        /// Puts the label in column 0 and the control in column 1. With no trailing control, the
        /// control spans into column 2; otherwise the trailing control takes column 2.
        /// </summary>
        private static void AddRow(TableLayoutPanel root, int row, string label, Control control, Control trailing = null)
        {
            root.Controls.Add(NewLabel(label), 0, row);
            control.Dock = DockStyle.Fill; control.Margin = new Padding(4);
            root.Controls.Add(control, 1, row);
            if (trailing == null) root.SetColumnSpan(control, 2);
            else root.Controls.Add(trailing, 2, row);
        }

        private static Label NewLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false };
        }

        private void BrowseFolder(object sender, EventArgs e)
        {
            // The preview hides the new-folder button so browsing cannot create folders. The start
            // path is used only if it exists, otherwise the dialog opens with an empty path.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = "Select the output folder for the Specimen Images Catalogue",
                ShowNewFolderButton = !_previewMode,
                SelectedPath = Directory.Exists(_folderText.Text) ? _folderText.Text : string.Empty
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) _folderText.Text = dialog.SelectedPath;
            }
        }

        private void Create(object sender, EventArgs e)
        {
            // Environment variables are expanded before validation, so an entry such as
            // %USERPROFILE%\Catalogue resolves to a real path.
            string folder = Environment.ExpandEnvironmentVariables(_folderText.Text.Trim());
            if (string.IsNullOrWhiteSpace(folder)) { Warn("Select an output folder."); return; }
            string fileName = CleanFileName(_fileNameText.Text);
            if (string.IsNullOrWhiteSpace(fileName)) { Warn("Enter a valid file name."); return; }
            SnapshotImageFormat imageType = _imageType.SelectedIndex == 1 ? SnapshotImageFormat.Jpeg : SnapshotImageFormat.Png;
            // The PNG kind gets .jpg or .png from the image type. Both Word kinds always get
            // .docx, and there the image type only sets the embedded image format.
            string extension = _outputKind == ExportOutputKind.Png ? (imageType == SnapshotImageFormat.Jpeg ? ".jpg" : ".png") : ".docx";
            // Any typed extension is replaced: "report.v2" with JPEG becomes "report.jpg", because
            // only the part after the last dot is dropped.
            fileName = Path.GetFileNameWithoutExtension(fileName) + extension;
            string output;
            try
            {
                // GetFullPath resolves a relative path against the current directory and throws on
                // malformed paths, so preview mode still rejects bad paths without creating
                // anything.
                folder = Path.GetFullPath(folder);
                if (!_previewMode) Directory.CreateDirectory(folder);
            }
            catch (Exception exception) { Warn((_previewMode ? "The output folder path is not valid." : "The output folder could not be created.") + Environment.NewLine + exception.Message); return; }
            output = Path.Combine(folder, fileName);
            if (!_previewMode)
            {
                bool relatedPngPageExists = false;
                if (_outputKind == ExportOutputKind.Png)
                {
                    // PNG output may be split into numbered pages. For "Cat.png" the pattern is
                    // "Cat-Page-*.png", so leftover pages from an earlier run also trigger the
                    // replace prompt.
                    string pattern = Path.GetFileNameWithoutExtension(fileName) + "-Page-*" + extension;
                    relatedPngPageExists = Directory.EnumerateFiles(folder, pattern)
                        .Any();
                }
                // Any answer other than Yes returns and keeps the dialog open with Options unset,
                // so the user can change the name.
                if ((File.Exists(output) || relatedPngPageExists) && MessageBox.Show(this, (relatedPngPageExists ? "An output file or numbered catalogue page with this base name already exists. Replace the existing catalogue output?" : "The output file already exists. Replace it?") + Environment.NewLine + Environment.NewLine + output, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            // The margin becomes 0 when the checkbox is unchecked, whatever the spinner shows.
            // Custom text is trimmed, and columns convert to int without loss because the spinner
            // has no decimal places.
            Options = new CompositeOptions(_outputKind, output, imageType, _shortId.Checked ? DateFormatLength.ShortId : DateFormatLength.LongId, _shortDescription.Checked ? TaxonLabelMode.Short : TaxonLabelMode.Long, _orientation.SelectedIndex == 1 ? PageOrientation.Portrait : PageOrientation.Landscape, _includeScaleBar.Checked, _stretchImages.Checked, _customText.Text.Trim(), decimal.ToInt32(_columns.Value), _addLeftBinderMargin.Checked ? decimal.ToDouble(_leftBinderMargin.Value) : 0d);
            // Setting DialogResult to OK before closing makes ShowDialog return OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Uses the form title as the caption and an information icon for all validation messages.
        /// </summary>
        private void Warn(string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Null becomes empty, each invalid file-name character becomes '_', and leading and
        /// trailing dots and spaces are removed. For example, " a:b. " becomes "a_b", and "..."
        /// becomes empty, which Create rejects.
        /// </summary>
        private static string CleanFileName(string value)
        {
            string result = (value ?? string.Empty).Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars()) result = result.Replace(invalid, '_');
            return result.Trim('.', ' ');
        }

        /// <summary>
        /// Uses the configured folder first, then a subfolder of the collection's images or
        /// documents folder depending on the kind, and finally My Documents.
        /// </summary>
        private static string DefaultFolder(string configuredFolder, ExportOutputKind outputKind)
        {
            if (!string.IsNullOrWhiteSpace(configuredFolder)) return configuredFolder;
            string collectionRoot = outputKind == ExportOutputKind.Png ? CalteMex.Collections.CollectionDataPathProvider.ImagesFolder : CalteMex.Collections.CollectionDataPathProvider.DocumentsFolder;
            if (!string.IsNullOrWhiteSpace(collectionRoot))
            {
                return Path.Combine(collectionRoot, outputKind == ExportOutputKind.Png ? "SpecimenImagesCatalogue" : "WordExports");
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        private void OrientationChanged(object sender, EventArgs e)
        {
            // Overwrites any column count the user chose: Portrait sets 2 columns and Landscape
            // sets 3.
            _columns.Value = _orientation.SelectedIndex == 1 ? 2 : 3;
        }

        private void LeftMarginChanged(object sender, EventArgs e)
        {
            // Keeps the margin spinner usable only while the margin is requested.
            _leftBinderMargin.Enabled = _addLeftBinderMargin.Checked;
        }

        private void ShowHelp(object sender, EventArgs e)
        {
            HtmlHelpService.ShowContext(this, HelpContextIds.SpecimenImagesCatalogueOptions);
        }

        private void OpenProPreview(object sender, EventArgs e)
        {
            // The preview starts from the folder currently typed here. Its result and Options are
            // discarded, so nothing chosen in the preview flows back into this dialog.
            using (CatalogueOptionsForm preview = new CatalogueOptionsForm(
                _outputKind,
                _folderText.Text,
                previewMode: true,
                advancedFeaturesAllowed: true))
            {
                preview.ShowDialog(this);
            }
        }
    }
}
