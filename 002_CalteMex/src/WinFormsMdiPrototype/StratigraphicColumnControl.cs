/*
 * Shows a stratigraphic column image for a museum specimen record in a themed, scrolling area,
 * with a button that opens a builder dialog for the record. When the feature is preview-only, the
 * constructor builds a reduced layout with a FreePreviewPanel instead. In that mode SetModel
 * passes the record's stratigraphic sections to the panel and loads no image. Otherwise SetModel
 * loads the image from the record's stored path, crops it, clears its background colour and swaps
 * it into an auto-sizing picture box. A builder session that ends with OK and changes refreshes
 * the preview and raises DataChanged, then SaveRequested.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Stratigraphy;
using CalteMex.Theming;
using CalteMex.UI;
using FreePreview;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public sealed class StratigraphicColumnControl : UserControl, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>, ICollectionReadOnlyAwareControl
    {
        /// <summary>
        /// Never null: both the constructor and SetModel substitute a new empty record for null.
        /// </summary>
        private MuseumSpecimenRecord _model;
        private const int HeaderHeight = 40;
        private readonly Label _title = new Label();
        private readonly Panel _header = new Panel();
        private readonly Button _open = new Button();
        private readonly Panel _imageScroll = new Panel();
        private readonly PictureBox _imagePreview = new PictureBox();
        /// <summary>
        /// Set once in the constructor and decides the layout; in reduced mode the header, button
        /// and image area are never configured or added, and no theme handlers are attached.
        /// </summary>
        private readonly bool _useReducedFreePreview;
        /// <summary>
        /// Only created in reduced mode, so it stays null otherwise, hence the null-conditional
        /// call in SetModel.
        /// </summary>
        private FreePreviewPanel _freePreview;

        [Browsable(false)]
        public bool IsCollectionReadOnly { get; private set; }
        /// <summary>
        /// In reduced preview mode this is always false, whatever Enabled, Visible or the read-only
        /// flag say.
        /// </summary>
        public bool IsEditorEnabled => !_useReducedFreePreview && Enabled && Visible && !IsCollectionReadOnly;
        public event EventHandler DataChanged;
        public event EventHandler<RecordChangedEventArgs> SaveRequested;

        public StratigraphicColumnControl(MuseumSpecimenRecord record)
        {
            _model = record ?? new MuseumSpecimenRecord();
            // Evaluated before any layout, because both initializers and SetModel branch on it.
            _useReducedFreePreview = PreviewAccess.IsPreviewOnly(CalteMexFeature.StratigraphicColumnBuilder);
            if (_useReducedFreePreview)
                InitializeReducedFreePreview();
            else
                Initialize();
            // Runs after layout so UpdateImagePreview finds the picture box and scroll panel
            // already in place.
            SetModel(_model);
            if (!_useReducedFreePreview)
            {
                ApplicationThemeManager.SelectedThemeChanged += ApplicationThemeManager_SelectedThemeChanged;
                // ApplyTheme runs again once the window handle exists, in addition to the call at
                // the end of Initialize.
                HandleCreated += StratigraphicColumnControl_HandleCreated;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The theme event is static, so unsubscribing stops the manager from holding a
                // reference to this disposed control.
                ApplicationThemeManager.SelectedThemeChanged -= ApplicationThemeManager_SelectedThemeChanged;
            }

            base.Dispose(disposing);
        }

        private void ApplicationThemeManager_SelectedThemeChanged(object sender, ApplicationThemeChangedEventArgs e)
        {
            // A static event can still fire after disposal; touching child controls then would
            // fail.
            if (IsDisposed || Disposing)
            {
                return;
            }

            if (InvokeRequired)
            {
                // If the handle goes away between the check and the call, BeginInvoke throws
                // InvalidOperationException and this theme update is dropped.
                try { BeginInvoke(new Action(ApplyTheme)); } catch (InvalidOperationException) { }
                return;
            }

            ApplyTheme();
        }

        private void ApplyTheme()
        {
            if (_useReducedFreePreview || IsDisposed || _imageScroll.IsDisposed)
            {
                return;
            }

            if (ApplicationThemeManager.TryGetActivePalette(out ThemePalette themeState))
            {
                // With no active profile, the built-in default template supplies the texture
                // settings.
                ThemeProfile profile = ApplicationThemeManager.GetActiveThemeProfile() ?? ThemeProfile.CreateDefaultBuiltInTemplate();
                // A texture is used only when the profile enables it and gives a non-blank path;
                // otherwise any earlier texture is removed so the flat surface colour shows.
                if (profile.UseTextureOnUserControls && !string.IsNullOrWhiteSpace(profile.TextureImagePath))
                {
                    ThemeImages.ApplyThemeImage(_imageScroll, profile.TextureImagePath, profile.TextureLayout, themeState.Surface, profile.FitTextureToControl);
                }
                else
                {
                    ThemeImages.RemoveThemeImage(_imageScroll);
                    _imageScroll.BackColor = themeState.Surface;
                }

                _header.BackColor = themeState.RaisedSurface;
                _title.ForeColor = themeState.Accent;
            }
            else
            {
                // No active palette: fall back to system colours and drop any texture.
                ThemeImages.RemoveThemeImage(_imageScroll);
                _imageScroll.BackColor = SystemColors.Control;
                _header.BackColor = SystemColors.Control;
                _title.ForeColor = SystemColors.ControlText;
            }

            // Invalidate(true) also repaints child controls, so the transparent picture box
            // redraws over the new background.
            _imageScroll.Invalidate(true);
        }


        /// <summary>
        /// Reduced layout: a large title marked PRO above a FreePreviewPanel, with no header,
        /// button or image area.
        /// </summary>
        private void InitializeReducedFreePreview()
        {
            AutoScaleMode = AutoScaleMode.Font;
            Size = new Size(500, 350);
            MinimumSize = new Size(320, 280);
            Padding = new Padding(12, 6, 12, 10);

            _title.AutoSize = true;
            _title.Font = new Font("Segoe UI", 20F);
            _title.Text = "Stratigraphic Column [PRO]";
            _title.Name = "StratigraphicColumn";
            _title.Location = new Point(16, 4);
            Controls.Add(_title);

            // Placed just below the title and anchored on all sides, so it stretches with the
            // control.
            _freePreview = new FreePreviewPanel(CalteMexFeature.StratigraphicColumnBuilder)
            {
                Location = new Point(0, 44), Size = new Size(500, 296), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(_freePreview);
        }

        private void Initialize()
        {
            AutoScaleMode = AutoScaleMode.Font;
            Size = new Size(500, 380);
            MinimumSize = new Size(320, 280);
            Padding = Padding.Empty;

            // The header is docked at the top with a fixed height; the image area below is
            // positioned by hand rather than docked.
            _header.Dock = DockStyle.Top;
            _header.Height = HeaderHeight;
            _header.Tag = "CalteMex.Theme.TitleSurface";
            _header.BackColor = Color.Transparent;
            Controls.Add(_header);

            _title.AutoSize = false;
            _title.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            // Starting colour only; ApplyTheme replaces it with the palette accent or the system
            // text colour.
            _title.ForeColor = Color.FromArgb(141, 177, 120);
            _title.Text = "Stratigraphic Column";
            _title.Name = "StratigraphicColumn";
            _title.Location = new Point(6, 10);
            _title.Size = new Size(265, 22);
            _header.Controls.Add(_title);

            _open.Text = "Builder";
            _open.AutoSize = false;
            _open.Size = new Size(78, 28);
            _open.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _open.Location = new Point(414, 5);
            _open.Click += OpenButton_Click;
            FeatureUiManager.MarkButton(_open, CalteMexFeature.StratigraphicColumnBuilder);
            _header.Controls.Add(_open);
            // Keeps the button 12 px from the right edge but never left of x = 210; a 500 px
            // header gives 500 - 78 - 12 = 410, a 250 px header gives 160, clamped to 210.
            _header.Resize += (sender, EventArgs) => _open.Left = Math.Max(210, _header.ClientSize.Width - _open.Width - 12);

            _imageScroll.Dock = DockStyle.None;
            _imageScroll.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _imageScroll.Location = new Point(0, HeaderHeight);
            // Full width, height less the header, clamped at 0; a 380 px control gives 340.
            _imageScroll.Size = new Size(ClientSize.Width, Math.Max(0, ClientSize.Height - HeaderHeight));
            Resize += (sender, EventArgs) => _imageScroll.Bounds = new Rectangle(0, HeaderHeight, ClientSize.Width, Math.Max(0, ClientSize.Height - HeaderHeight));
            _imageScroll.AutoScroll = true;
            ApplicationThemeManager.PreserveCustomAppearance(_imageScroll);
            // ApplyTheme reruns on each resize because the texture may be fitted to the control
            // size.
            _imageScroll.Resize += (sender, EventArgs) => ApplyTheme();
            _imageScroll.BorderStyle = BorderStyle.None;
            // Hidden until an image is loaded; UpdateImagePreview toggles it.
            _imageScroll.Visible = false;

            // AutoSize makes the picture box as large as the image, so the AutoScroll panel shows
            // scrollbars when it is larger than the visible area.
            _imagePreview.SizeMode = PictureBoxSizeMode.AutoSize;
            _imagePreview.BackColor = Color.Transparent;
            _imagePreview.Location = Point.Empty;
            _imageScroll.Controls.Add(_imagePreview);
            Controls.Add(_imageScroll);
            // The image area is added after the header, so this keeps the header above it in
            // z-order.
            _header.BringToFront();
            _imageScroll.AutoScrollPosition = Point.Empty;
            ApplyTheme();
        }

        public void SetModel(MuseumSpecimenRecord model)
        {
            _model = model ?? new MuseumSpecimenRecord();
            if (_useReducedFreePreview)
            {
                // Reduced mode shows the section data and skips image loading.
                _freePreview?.ShowObject(_model.GeologyAndContext?.StratigraphicSections);
                return;
            }

            UpdateImagePreview();
            FeatureUiManager.MarkButton(_open, CalteMexFeature.StratigraphicColumnBuilder);
        }

        /// <summary>
        /// Only stores the flag; no control is disabled here. It is read when the builder opens and
        /// by IsEditorEnabled.
        /// </summary>
        public void SetCollectionReadOnly(bool isReadOnly)
        {
            IsCollectionReadOnly = isReadOnly;
        }

        /// <summary>
        /// The dialog is read-only if the caller forces it or the collection is read-only.
        /// </summary>
        private void OpenBuilder(bool forceReadOnly)
        {
            using StratigraphicColumnBuilderForm form = new StratigraphicColumnBuilderForm(_model, forceReadOnly || IsCollectionReadOnly);
            // A cancelled dialog or one without changes refreshes nothing and raises no events.
            if (form.ShowDialog(FindForm()) != DialogResult.OK || !form.HasChanges)
            {
                return;
            }

            UpdateImagePreview();
            // DataChanged fires before SaveRequested, and SaveRequested carries the current
            // _model.
            DataChanged?.Invoke(this, EventArgs.Empty);
            SaveRequested?.Invoke(this, new RecordChangedEventArgs(_model));
        }

        private void UpdateImagePreview()
        {
            string path = _model.GeologyAndContext?.StratigraphicColumnImagePath;
            Image image = null;
            try
            {
                // A blank or missing path leaves image null, which hides the image area; the file
                // is opened with FileShare.ReadWrite so another process may still hold it open.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using Image original = Image.FromStream(stream);
                    // Crops up to 55 px from the top and 95 px from the left, always leaving at
                    // least one row and column; a 400x300 image gives source (95, 55, 305, 245), a
                    // 60x40 image gives a 1x1 source at (59, 39).
                    int crop = Math.Min(55, Math.Max(0, original.Height - 1));
                    int leftCrop = Math.Min(95, Math.Max(0, original.Width - 1));
                    Rectangle source = new Rectangle(leftCrop, crop, original.Width - leftCrop, original.Height - crop);
                    // 32-bit ARGB so individual pixels can be made transparent.
                    var transparent = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                    using (Graphics graphics = Graphics.FromImage(transparent))
                    {
                        graphics.Clear(Color.Transparent);
                        graphics.DrawImage(original, new Rectangle(0, 0, transparent.Width, transparent.Height), source, GraphicsUnit.Pixel);
                    }

                    // The top-left pixel of the cropped image is taken as the background colour.
                    Color topLeftTransparentCandidate = transparent.GetPixel(0, 0);
                    for (int y = 0; y < transparent.Height; y++)
                    {
                        for (int x = 0; x < transparent.Width; x++)
                        {
                            Color c = transparent.GetPixel(x, y);
                            // Delta is the largest per-channel RGB difference, ignoring alpha;
                            // against (250, 250, 250), a pixel (240, 245, 255) gives max(10, 5, 5)
                            // = 10, which is within 12 and gets cleared.
                            int delta = Math.Max(Math.Abs(c.R - topLeftTransparentCandidate.R), Math.Max(Math.Abs(c.G - topLeftTransparentCandidate.G), Math.Abs(c.B - topLeftTransparentCandidate.B)));
                            if (delta <= 12)
                            {
                                transparent.SetPixel(x, y, Color.Transparent);
                            }
                        }
                    }
                    // The new bitmap passes to the picture box; the stream and original are
                    // disposed by their using declarations.
                    image = transparent;
                }
            }
            catch (Exception)
            {
                // Any failure while opening, decoding or processing ends with no preview, and the
                // image area is hidden.
                image?.Dispose();
                image = null;
            }

            // The old image is disposed only after the picture box points at the new one.
            Image oldImage = _imagePreview.Image;
            _imagePreview.Image = image;
            oldImage?.Dispose();

            _imageScroll.Visible = image != null;
            if (image != null)
            {
                // Scroll reset now, and again after pending messages when a handle exists, in case
                // layout moves it.
                _imageScroll.AutoScrollPosition = Point.Empty;
                if (_imageScroll.IsHandleCreated)
                {
                    _imageScroll.BeginInvoke(new Action(ResetImageScrollPosition));
                }
            }
        }

        private void StratigraphicColumnControl_HandleCreated(object sender, EventArgs e)
        {
            ApplyTheme();
        }

        private void OpenButton_Click(object sender, EventArgs e)
        {
            // Inside a FossilSiteViewForm the button defers to that form, and the entitlement path
            // below is not used.
            if (FindForm() is FossilSiteViewForm siteForm)
            {
                siteForm.OpenStratigraphicColumnAt();
                return;
            }

            // FeatureUiManager.Execute chooses between the two actions: the first keeps the
            // collection's read-only setting, the second always opens read-only.
            FeatureUiManager.Execute(FindForm(), CalteMexFeature.StratigraphicColumnBuilder,
                () => OpenBuilder(IsCollectionReadOnly), () => OpenBuilder(forceReadOnly: true),
                operation: EntitlementOperation.View);
        }

        private void ResetImageScrollPosition()
        {
            // Queued through BeginInvoke, so it may run after the panel has been disposed.
            if (_imageScroll.IsDisposed)
            {
                return;
            }

            _imageScroll.AutoScrollPosition = Point.Empty;
        }
    }
}
