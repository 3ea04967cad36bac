/*
 * Edits the image slots held in the record's SourceAndAssets section. Every user action goes
 * through AssignFile, ClearSlot or MakeDefault (or a slot button). Each changes the section's
 * ImageAssetCollection, queues an auto-save and calls RefreshEditorUiFromModel. That refresh
 * rebuilds the slot buttons, the file box, the Default box and the picture from the model, then
 * sets enablement in UpdateEditorState. _slot (1-based) and _refreshingUi are the state those
 * methods share. Settings read once in the constructor control drag-and-drop, the magnifier and
 * the empty-picture message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Entities;
using DataQualityForms;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// The record's four image slots (Source &amp; Assets &gt; images): one slot is shown at a time,
    /// with the magnifier over it while the mouse hovers. A file is chosen with Browse or dropped on
    /// the picture; the slot then stores its path, format, MIME type and pixel size. The default
    /// image is the one lists and labels show.
    /// </summary>
    public sealed class ImageSelectionControl
        : SectionEditorControlBase<MuseumSpecimenRecord, SourceAndAssets>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Used for both the Browse filter and the drag check. Dropped extensions are lower-cased
        /// before the check, so ".JPG" is accepted.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        /// <summary>
        /// Read once at construction; later changes in the settings store need a new control to
        /// take effect.
        /// </summary>
        private readonly ImageSelectionControlSettings _controlSettings;
        private System.ComponentModel.IContainer components;
        private Label SectionTitle;
        private Button[] _slotButtons;
        private PictureBox _picture;
        private ZoomPreviewControl _magnifier;
        private Label _noImage;
        private TextBox _file;
        private Button _browse;
        private Button _clear;
        private CheckBox _isDefault;
        /// <summary>
        /// 1-based: slot button index i shows slot i + 1.
        /// </summary>
        private int _slot = 1;
        /// <summary>
        /// Set during RefreshEditorUiFromModel. Setting _isDefault.Checked there raises
        /// CheckedChanged, and MakeDefault returns early on this flag.
        /// </summary>
        private bool _refreshingUi;

        /// <summary>False while the control fills itself from the record, so that fill queues no save.</summary>
        public override bool IsEditorEnabled => !_refreshingUi && base.IsEditorEnabled;

        public ImageSelectionControl(MuseumSpecimenRecord specimenRecord)
        {
            // A missing UserControlPanels section or a missing entry both fall back to the default
            // settings.
            _controlSettings = AppSettingsStore.Load().UserControlPanels?.ImageSelectionControl ?? new ImageSelectionControlSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, SourceAndAssets> CreateBinder() =>
            new TextBoxBinder<MuseumSpecimenRecord, SourceAndAssets>(
                record => record.SourceAndAssets,
                (record, section) => record.SourceAndAssets = section);

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, SourceAndAssets> binder)
        {
            // The slots are read and written by this control itself.
        }

        protected override SourceAndAssets GetSectionOrNull() => Model?.SourceAndAssets;

        /// <summary>
        /// Returns null only when there is no model. AssignFile checks Model first, so it always
        /// gets a section.
        /// </summary>
        protected override SourceAndAssets GetOrCreateSection()
        {
            if (Model == null)
                return null;

            return Model.SourceAndAssets ??= new SourceAndAssets();
        }

        /// <summary>
        /// Without a default image, the control opens on slot 1.
        /// </summary>
        protected override void OnAfterModelLoaded()
        {
            // A new record opens on its default image.
            _slot = GetSectionOrNull()?.Images?.GetDefaultImageSlot() ?? 1;
        }

        protected override void RefreshEditorUiFromModel()
        {
            _refreshingUi = true;
            try
            {
                ImageAssetCollection images = GetSectionOrNull()?.Images;

                for (int index = 0; index < _slotButtons.Length; index++)
                {
                    // The shown slot is highlighted; slots holding an image are bold.
                    _slotButtons[index].BackColor = index + 1 == _slot ? SystemColors.Highlight : SystemColors.Control;
                    _slotButtons[index].ForeColor = index + 1 == _slot ? SystemColors.HighlightText : SystemColors.ControlText;
                    // Example: if slot 3 holds an image, its button text is bold whether or not
                    // slot 3 is shown.
                    _slotButtons[index].Font = new Font(_slotButtons[index].Font, images?.HasImage(index + 1) == true ? FontStyle.Bold : FontStyle.Regular);
                }

                ImageAsset asset = images?.GetImage(_slot);
                _file.Text = asset?.ExtractedFile ?? string.Empty;
                _isDefault.Checked = images != null && images.GetDefaultImageSlot() == _slot;
                // A reference that resolves to no existing file passes null, so the picture is
                // empty and the message label explains why.
                ShowImage(ResolvePath(asset?.ExtractedFile));
                // UpdateEditorState runs after _isDefault.Checked is set because it reads that
                // value.
                UpdateEditorState();
            }
            finally
            {
                _refreshingUi = false;
            }
        }

        protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
        {
            base.OnCollectionReadOnlyChanged(isReadOnly);
            UpdateEditorState();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The picture box holds the Bitmap copy made in ShowImage; the magnifier shares
                // that same object.
                _picture?.Image?.Dispose();
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Clear and Default need an image in the shown slot. Default is enabled only while
        /// unchecked, so the user can turn it on but never off. Dropping also requires
        /// AllowDragDrop.
        /// </summary>
        private void UpdateEditorState()
        {
            bool editable = !IsCollectionReadOnly && Model != null;
            bool hasImage = GetSectionOrNull()?.Images?.HasImage(_slot) == true;
            _browse.Enabled = editable;
            _clear.Enabled = editable && hasImage;
            _isDefault.Enabled = editable && hasImage && !_isDefault.Checked;
            _picture.AllowDrop = editable && _controlSettings.FileSelection.AllowDragDrop;
        }

        /// <summary>
        /// A rooted path that exists is used as is. Any other reference, including a rooted one
        /// that is missing, goes to the resolver, and the result is null unless a file exists
        /// there.
        /// </summary>
        private string ResolvePath(string reference)
        {
            if (string.IsNullOrWhiteSpace(reference))
                return null;

            if (Path.IsPathRooted(reference) && File.Exists(reference))
                return reference;

            // Relative references are looked up in the record's collection folders.
            string resolved = ImageFolderResolver.ResolveFilePath(reference, this);
            return !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved) ? resolved : null;
        }

        private void ShowImage(string path)
        {
            // The old image is detached from the picture and the magnifier before it is disposed,
            // so neither paints a disposed image.
            Image previous = _picture.Image;
            _picture.Image = null;
            _magnifier.SourceImage = null;
            previous?.Dispose();

            if (path != null)
            {
                try
                {
                    // Read through a stream and copied, so the file is not kept locked.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var loaded = Image.FromStream(stream);
                    _picture.Image = new Bitmap(loaded);
                    _magnifier.SourceImage = _picture.Image;
                }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OutOfMemoryException || ex is UnauthorizedAccessException)
                {
                    // An unreadable file is shown the same way as a missing one.
                    _picture.Image = null;
                }
            }

            _noImage.Visible = _picture.Image == null && _controlSettings.Appearance.ShowNoImageMessage;
            // _file.Text is set before this runs. An empty path shows the configured text; a path
            // without a loaded image shows the error.
            _noImage.Text = string.IsNullOrWhiteSpace(_file.Text)
                ? _controlSettings.Appearance.NoImageMessageText
                : "The image file could not be found or opened.";
        }

        /// <summary>Stores the file in the current slot; the first image of a record becomes its default.</summary>
        private void AssignFile(string path)
        {
            // Read-only state, no model or a missing file end the method without a message.
            if (IsCollectionReadOnly || Model == null || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            int width, height;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // With both flags false, the image is opened only to get its size, without full
                // validation of its data.
                using var image = Image.FromStream(stream, false, false);
                width = image.Width;
                height = image.Height;
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is OutOfMemoryException || ex is UnauthorizedAccessException)
            {
                MessageBox.Show(this, "The file is not an image that CalteMex can read.\n\n" + ex.Message, "Image Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SourceAndAssets section = GetOrCreateSection();
            // Read before GetOrCreateImage adds the slot, so the result reflects only images
            // stored earlier.
            bool hadDefault = section.Images?.GetDefaultImageSlot() != null;
            ImageAsset asset = section.GetOrCreateImage(_slot);
            // Example: "Photo.JPG" gives format "jpg" and MIME "image/jpeg"; "scan.png" gives
            // "png" and "image/png".
            string extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            asset.ExtractedFile = path;
            asset.Format = extension;
            asset.MimeType = extension switch
            {
                "jpg" or "jpeg" => "image/jpeg",
                "tif" or "tiff" => "image/tiff",
                _ => "image/" + extension
            };
            asset.WidthPx = width;
            asset.HeightPx = height;
            if (!hadDefault)
                section.Images!.SetDefaultImage(_slot);

            // The save is queued before the refresh; the refresh runs under _refreshingUi and so
            // queues nothing.
            QueueAutoSave();
            RefreshEditorUiFromModel();
        }

        private void BrowseForFile()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Choose an image for slot " + _slot,
                Filter = "Images|" + string.Join(";", ImageExtensions.Select(e => "*" + e)) + "|All files|*.*",
                InitialDirectory = Directory.Exists(_controlSettings.FileSelection.DefaultImageFolder) ? _controlSettings.FileSelection.DefaultImageFolder : string.Empty
            };

            if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                AssignFile(dialog.FileName);
        }

        private void ClearSlot()
        {
            ImageAssetCollection images = GetSectionOrNull()?.Images;
            if (IsCollectionReadOnly || images == null || !images.HasImage(_slot))
                return;

            // The default button is No, so pressing Enter keeps the image.
            if (MessageBox.Show(this, $"Remove image {_slot} from this record? The file itself is not deleted.", "Image Selection", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            images.SetImage(_slot, null);
            // Another slot with an image takes over as default.
            images.NormalizeDefaultImage();
            QueueAutoSave();
            RefreshEditorUiFromModel();
        }

        private void MakeDefault()
        {
            ImageAssetCollection images = GetSectionOrNull()?.Images;
            // Only a user check acts here. Unchecking, and changes made during the refresh, are
            // ignored.
            if (_refreshingUi || IsCollectionReadOnly || images == null || !_isDefault.Checked)
                return;

            images.SetDefaultImage(_slot);
            QueueAutoSave();
            RefreshEditorUiFromModel();
        }

        /// <summary>
        /// Example: a 504×300 picture showing a 1000×500 image gives scale min(0.504, 0.6) = 0.504.
        /// The image is drawn 504×252, starting 24 px down, so the cursor at (252,150) maps to
        /// pixel (500,250).
        /// </summary>
        private void Picture_MouseMove(object sender, MouseEventArgs e)
        {
            MagnifierSettings settings = _controlSettings.Magnifier;
            Image image = _picture.Image;
            if (!settings.Enable || image == null)
            {
                _magnifier.Visible = false;
                return;
            }

            // The picture is zoomed to fit, so the cursor is mapped back to image pixels.
            float scale = Math.Min(_picture.ClientSize.Width / (float)image.Width, _picture.ClientSize.Height / (float)image.Height);
            // The scale is zero when the picture box has collapsed to no width or height.
            if (scale <= 0)
                return;

            float left = (_picture.ClientSize.Width - image.Width * scale) / 2f;
            float top = (_picture.ClientSize.Height - image.Height * scale) / 2f;
            int x = (int)((e.X - left) / scale);
            int y = (int)((e.Y - top) / scale);
            // The cursor is in the empty band around the zoomed image.
            if (x < 0 || y < 0 || x >= image.Width || y >= image.Height)
            {
                _magnifier.Visible = false;
                return;
            }

            // The crop is at least 10 px, centred on the cursor and clamped inside the image.
            // Example: with crop 100 and x 500, the left edge is 450; with x 20, it is 0. An image
            // smaller than the crop is taken whole along that side.
            int crop = Math.Max(10, settings.CropSizeInImagePx);
            _magnifier.ImageRectToZoom = new Rectangle(
                Math.Max(0, Math.Min(image.Width - crop, x - crop / 2)),
                Math.Max(0, Math.Min(image.Height - crop, y - crop / 2)),
                Math.Min(crop, image.Width),
                Math.Min(crop, image.Height));

            // The magnifier either follows the cursor at the configured offset or sits at the
            // picture's top-right corner. The chosen point is then clamped so the magnifier stays
            // inside this control.
            Point location = settings.FollowCursor
                ? new Point(_picture.Left + e.X + settings.OffsetX, _picture.Top + e.Y + settings.OffsetY)
                : new Point(_picture.Right - _magnifier.Width, _picture.Top);
            _magnifier.Location = new Point(
                Math.Max(0, Math.Min(ClientSize.Width - _magnifier.Width, location.X)),
                Math.Max(0, Math.Min(ClientSize.Height - _magnifier.Height, location.Y)));
            _magnifier.Visible = true;
            // Keeps the magnifier above the picture it overlaps.
            _magnifier.BringToFront();
        }

        /// <summary>
        /// Builds the controls in code. Each slot button sets _slot and refreshes. The picture's
        /// drag-enter allows a copy only when the first dropped file has an image extension, and a
        /// drop assigns that first file. Double-click opens Browse only while Browse is enabled.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();

            SectionTitle = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 20F, FontStyle.Regular, GraphicsUnit.Point),
                Location = new Point(x_Label_Position - 10, 0),
                Name = "ImageSelection",
                Text = "Image Selection"
            };
            Controls.Add(SectionTitle);
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            _slotButtons = new Button[ImageAssetCollection.SlotCount];
            for (int index = 0; index < _slotButtons.Length; index++)
            {
                int slot = index + 1;
                var button = new Button
                {
                    Name = "btnImageSlot" + slot,
                    Text = "Image " + slot,
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(80, 28),
                    Location = new Point(8 + index * 84, 44)
                };
                button.Click += (_, _) =>
                {
                    _slot = slot;
                    RefreshEditorUiFromModel();
                };
                _slotButtons[index] = button;
                Controls.Add(button);
            }

            _picture = new PictureBox
            {
                Name = "picImage",
                Location = new Point(8, 78),
                Size = new Size(504, 300),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _picture.MouseMove += Picture_MouseMove;
            _picture.MouseLeave += (_, _) => _magnifier.Visible = false;
            _picture.DoubleClick += (_, _) => { if (_browse.Enabled) BrowseForFile(); };
            _picture.DragEnter += (_, e) =>
                e.Effect = e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0 &&
                           ImageExtensions.Contains(Path.GetExtension(files[0]).ToLowerInvariant())
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
            _picture.DragDrop += (_, e) =>
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                    AssignFile(files[0]);
            };

            _noImage = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };
            _picture.Controls.Add(_noImage);

            _magnifier = new ZoomPreviewControl
            {
                Visible = false,
                Size = new Size(Math.Max(60, _controlSettings.Magnifier.Size), Math.Max(60, _controlSettings.Magnifier.Size))
            };

            _file = new TextBox
            {
                Name = "txtImageFile",
                ReadOnly = true,
                Location = new Point(8, 388),
                Size = new Size(280, 27),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Visible = _controlSettings.Appearance.ShowExtractedFileRow
            };

            _browse = new Button { Name = "btnBrowseImage", Text = "Browse…", Size = new Size(80, 28), Location = new Point(294, 387), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _browse.Click += (_, _) => BrowseForFile();
            _clear = new Button { Name = "btnClearImage", Text = "Clear", Size = new Size(60, 28), Location = new Point(378, 387), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _clear.Click += (_, _) => ClearSlot();
            // Mono sizes an auto-sized box anchored right from the right edge of its given size (x 512).
            _isDefault = new CheckBox { Name = "chkDefaultImage", Text = "Default", AutoSize = true, Size = new Size(70, 24), Location = new Point(442, 389), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _isDefault.CheckedChanged += (_, _) => MakeDefault();

            Controls.Add(_magnifier);
            Controls.Add(_picture);
            Controls.Add(_file);
            Controls.Add(_browse);
            Controls.Add(_clear);
            Controls.Add(_isDefault);

            Name = nameof(ImageSelectionControl);
            // The positions above are for 424 px. The anchors take their distances at that height, so
            // the final height set after the layout moves the bottom row up with the bottom edge.
            Size = new Size(520, 424);
            MinimumSize = new Size(440, 300);

            CalteMex.UI.UserControlHeaderLayoutManager.Normalize(this, SectionTitle);

            ResumeLayout(false);
            PerformLayout();
            Size = new Size(520, _fix_Height ? _Height : 424);
        }
    }
}
