/*
 * Edits the formation drawing image of a specimen record. A path text box and two track bars are
 * bound to the ImageAsset under GeologyAndContext, the path is resolved to an image file or a
 * folder, and the result appears either as a compact preview or, in fullscreen, inside an embedded
 * annotated image editor. Settings come from an optional JSON section and load before any control
 * is built, because timers, track-bar ranges and sizes read them. Once InitializeUiExtensions has
 * run, every layout request goes to UpdateFormationEditorLayout; the hover-driven small and
 * full-auto layouts are used when that setup is skipped, as in the designer. Images come from a
 * linked thumbnail store first, and on a miss a background task writes the thumbnail and reloads
 * it on the UI thread if the record and path are unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Entities;
using App.Dialogs;
using DataQualityForms;
using CalteMex.Theming;
using CalteMex.UI;
using FreePreview;
using TaxonomyImpact;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Section editor for the FormationDrawing ImageAsset. It supplies the base class with the
    /// binder, the section getters and the model-to-UI refresh, and adds its own file/folder
    /// handling, slideshow, magnifier, scale bar and fullscreen editor on top.
    /// </summary>
    public class FormationDrawingControl : SectionEditorControlBase<MuseumSpecimenRecord, ImageAsset>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Tunable values read from the "FormationDrawingControlSettings" JSON section. Property
        /// initializers give the defaults for any key the JSON omits, and ApplyDefaults repairs
        /// keys that are present but null or out of range.
        /// </summary>
        private sealed class RuntimeSettings
        {
            public int SaveTimerInterval { get; set; } = 400;
            /// <summary>
            /// Interval of _hoverCheckTimer, which polls whether the cursor has really left the
            /// control after a MouseLeave.
            /// </summary>
            public int HoverCheckIntervalMs { get; set; } = 60;
            /// <summary>
            /// Initial slideshow interval. The constructor assigns it to the timer directly, so the
            /// minimum below is applied only when AutoRotateIntervalMs is set later.
            /// </summary>
            public int AutoRotateIntervalMs { get; set; } = 1200;
            public int MinimumAutoRotateIntervalMs { get; set; } = 200;

            public string ControlName { get; set; } = "ImageAssetControl";
            public int ControlWidth { get; set; } = 520;
            public string SectionName { get; set; } = "FormationDrawing";
            public string SectionTitleText { get; set; } = "Stratigraphy";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            public BorderStyle ControlBorderStyle { get; set; }
            public int SectionTitleXOffset { get; set; } = -10;
            public int SectionTitleY { get; set; }
            /// <summary>
            /// Both scale-value settings default to 0. ApplyScaleTrackValue treats 0 as "no scale
            /// bar", so a fresh control starts with the bar hidden and the length slider disabled.
            /// </summary>
            public int ScaleValueMinimum { get; set; }
            public int ScaleValueDefault { get; set; }

            public bool MagnifierEnabled { get; set; } = true;
            /// <summary>
            /// The magnifier is a square of this many client pixels. CropSizeInImagePx is the side
            /// of the square of source-image pixels it shows, centred on the cursor's image pixel
            /// (half = 150 by default).
            /// </summary>
            public int MagnifierSize { get; set; } = 220;
            public int CropSizeInImagePx { get; set; } = 300;
            public int MagnifierOffsetX { get; set; } = 16;
            public int MagnifierOffsetY { get; set; } = 16;
            /// <summary>
            /// Minimum gap kept between the magnifier and the edges of this control's client area
            /// when it follows the cursor.
            /// </summary>
            public int MagnifierScreenMargin { get; set; } = 2;

            public bool ShowScaleBarByDefault { get; set; } = true;
            public double MicronsPerPixel { get; set; } = 75.0;
            public int ScaleBarMarginPx { get; set; } = 12;
            public int ScaleBarHeightPx { get; set; } = 6;
            /// <summary>
            /// Units run from smallest to largest. The scale-value track bar's maximum is
            /// Units.Length × StepsPerUnit (4 × 99 = 396 by default), and ApplyScaleTrackValue maps
            /// each slider position to one unit and one step.
            /// </summary>
            public string[] Units { get; set; } = new[] { "mm", "cm", "dm", "m" };
            public int StepsPerUnit { get; set; } = 99;
            /// <summary>
            /// Each step's value is (step + 1) / ScaleValueDivisor, so with 99 steps and divisor 10
            /// every unit covers 0.1 to 9.9.
            /// </summary>
            public double ScaleValueDivisor { get; set; } = 10.0;
            /// <summary>
            /// Range of the scale-length track bar, and the bounds the painted bar length is
            /// clamped to.
            /// </summary>
            public int MinScaleBarPx { get; set; } = 10;
            public int MaxScaleBarPx { get; set; } = 300;
            public double DefaultRealValue { get; set; } = 1.0;
            public string DefaultUnit { get; set; } = "mm";
            /// <summary>
            /// Starting bar length in screen pixels, and the fallback for the slider when no
            /// FormationDrawing asset exists.
            /// </summary>
            public int DefaultScaleBarPixels { get; set; } = 80;

            public int MinimumContentWidth { get; set; } = 200;
            public int DefaultImageHeight { get; set; } = 220;
            public int MinimumImageHeight { get; set; } = 120;
            public int ImageBottomGap { get; set; } = 6;
            public int StatusBottomGap { get; set; } = 10;
            public int ExtractedFileLabelYOffset { get; set; } = 4;
            public int BrowseButtonSize { get; set; } = 27;
            public int MinimumFileTextWidth { get; set; } = 120;
            public int BrowseButtonGap { get; set; } = 8;
            public int TrackBarRightOffset { get; set; } = 90;
            /// <summary>
            /// Negative offsets lift the two track bars above the file row in the small layout, so
            /// they sit beside the status label instead of taking their own rows.
            /// </summary>
            public int ScaleValueYOffset { get; set; } = -30;
            public int ScaleLengthYOffset { get; set; } = -35;
            public int TrackBarWidth { get; set; } = 100;
            public int TrackBarHeight { get; set; } = 13;
            public int TrackBar1BottomGap { get; set; } = 6;
            public int TrackBar2BottomGap { get; set; } = 12;
            public Color ScaleValueTrackBarBackColor { get; set; } = Color.White;
            public Color ScaleLengthTrackBarBackColor { get; set; } = Color.Black;
            public int PictureTop { get; set; } = 90;
            public int PictureRightMargin { get; set; } = 12;
            public int PictureBottomMargin { get; set; } = 10;

            public string ImageFileLabelText { get; set; } = "Image file";
            public string ImageFolderLabelText { get; set; } = "Image folder";
            public string BrowseButtonText { get; set; } = "…";
            public Padding BrowseButtonPadding { get; set; }
            public Padding BrowseButtonMargin { get; set; }
            public FlatStyle BrowseButtonFlatStyle { get; set; } = FlatStyle.System;

            public string NoImageOverlayText { get; set; } = "No image selected.\r\nCliquez … pour choisir, ou glissez-déposez un fichier image / dossier ici.";
            public ContentAlignment NoImageOverlayTextAlign { get; set; } = ContentAlignment.MiddleCenter;
            public Color NoImageOverlayBackColor { get; set; } = Color.Transparent;
            public Color NoImageOverlayForeColor { get; set; } = Color.DimGray;
            public string NoImageOverlayFontFamily { get; set; } = "Segoe UI";
            public float NoImageOverlayFontSize { get; set; } = 11f;
            public FontStyle NoImageOverlayFontStyle { get; set; } = FontStyle.Italic;

            public string BrowseImageMenuText { get; set; } = "Image file…";
            public string BrowseFolderMenuText { get; set; } = "Folder…";
            public string OpenFileDialogTitle { get; set; } = "Select an image";
            public string OpenFileDialogFilter { get; set; } = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|All files|*.*";
            public string FolderDialogDescription { get; set; } = "Select a folder containing images";
            /// <summary>
            /// Compared case-insensitively against Path.GetExtension, which returns the extension
            /// with its leading dot, so entries need the dot too.
            /// </summary>
            public string[] SupportedImageExtensions { get; set; } = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

            public string NoImageSelectedText { get; set; } = "No image selected.";
            /// <summary>
            /// Status-line formats. {0} is a path or file name; in FolderSlideFormat {1} is the
            /// one-based slide index and {2} the number of images in the folder.
            /// </summary>
            public string NotFoundFormat { get; set; } = "Not found: {0}";
            public string ErrorFormat { get; set; } = "Error: {0}";
            public string EmptyFolderFormat { get; set; } = "Folder has no images: {0}";
            public string FolderSingleImageFormat { get; set; } = "{0}  (folder)";
            public string FolderSlideFormat { get; set; } = "{0}  ({1}/{2})";

            public int TrackBarControlHeight { get; set; } = 28;
            public int ScaleValueSmallChange { get; set; } = 1;
            public int ScaleValueLargeChange { get; set; } = 10;
            public int ScaleValueTickFrequency { get; set; } = 10;
            public int ScaleLengthSmallChange { get; set; } = 1;
            public int ScaleLengthLargeChange { get; set; } = 10;
            public int ScaleLengthTickFrequency { get; set; } = 10;
            public TickStyle TrackBarTickStyle { get; set; } = TickStyle.BottomRight;
            /// <summary>
            /// Both track bars are mirrored, which changes the direction in which the slider is
            /// drawn and moved.
            /// </summary>
            public RightToLeft TrackBarRightToLeft { get; set; } = RightToLeft.Yes;
            public int TrackBarDefaultWidth { get; set; } = 65;
            public int TrackBarDefaultHeight { get; set; } = 10;
            public Color ScaleBarFillColor { get; set; } = Color.Black;
            public Color ScaleBarOutlineColor1 { get; set; } = Color.White;
            public Color ScaleBarOutlineColor2 { get; set; } = Color.Black;
            public float ScaleBarOutlineThickness1 { get; set; } = 2f;
            public float ScaleBarOutlineThickness2 { get; set; } = 1f;
            /// <summary>
            /// {0} is the real value printed with one decimal and {1} is the unit, giving a label
            /// such as "0.5 mm" (the decimal separator follows the current culture).
            /// </summary>
            public string ScaleBarLabelFormat { get; set; } = "{0:0.0} {1}";
            public string ScaleBarFontFamily { get; set; } = "Segoe UI";
            public float ScaleBarFontSize { get; set; } = 9f;
            public FontStyle ScaleBarFontStyle { get; set; } = FontStyle.Bold;
            public int ScaleBarTextGap { get; set; } = 4;
            public Color ScaleBarTextOutlineColor { get; set; } = Color.White;
            public Color ScaleBarTextColor { get; set; } = Color.Black;

            public bool AutoRotateEnabled { get; set; } = true;

            /// <summary>
            /// Builds an instance whose values have already passed through ApplyDefaults. It is
            /// used as the starting point and as the fallback whenever loading from JSON fails.
            /// </summary>
            public static RuntimeSettings CreateDefault()
            {
                RuntimeSettings settings = new();

                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Resets null strings and arrays, and non-positive sizes and intervals, to their
            /// built-in defaults. Margins may be zero, and only some properties are checked;
            /// colours, enums and paddings are taken as they come.
            /// </summary>
            public void ApplyDefaults()
            {
                if (SaveTimerInterval <= 0) SaveTimerInterval = 400;
                if (HoverCheckIntervalMs <= 0) HoverCheckIntervalMs = 60;
                if (AutoRotateIntervalMs <= 0) AutoRotateIntervalMs = 1200;
                if (MinimumAutoRotateIntervalMs <= 0) MinimumAutoRotateIntervalMs = 200;

                if (ControlName == null) ControlName = "ImageAssetControl";
                if (ControlWidth <= 0) ControlWidth = 520;
                if (SectionName == null) SectionName = "FormationDrawing";
                if (SectionTitleText == null) SectionTitleText = "Stratigraphy";
                if (SectionTitleFontFamily == null) SectionTitleFontFamily = "Segoe UI";
                if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20f;
                if (MagnifierSize <= 0) MagnifierSize = 220;
                if (CropSizeInImagePx <= 0) CropSizeInImagePx = 300;
                if (MicronsPerPixel <= 0) MicronsPerPixel = 75.0;
                if (ScaleBarMarginPx < 0) ScaleBarMarginPx = 12;
                if (ScaleBarHeightPx <= 0) ScaleBarHeightPx = 6;
                if (Units == null) Units = new[] { "mm", "cm", "dm", "m" };
                if (StepsPerUnit <= 0) StepsPerUnit = 99;
                if (ScaleValueDivisor <= 0) ScaleValueDivisor = 10.0;
                if (MinScaleBarPx <= 0) MinScaleBarPx = 10;
                // This runs after MinScaleBarPx has been repaired, so an inverted range from JSON
                // (for example max 5, min 10) falls back to a maximum of 300.
                if (MaxScaleBarPx < MinScaleBarPx) MaxScaleBarPx = 300;
                if (DefaultRealValue <= 0) DefaultRealValue = 1.0;
                if (DefaultUnit == null) DefaultUnit = "mm";
                if (DefaultScaleBarPixels <= 0) DefaultScaleBarPixels = 80;

                if (MinimumContentWidth <= 0) MinimumContentWidth = 200;
                if (DefaultImageHeight <= 0) DefaultImageHeight = 220;
                if (MinimumImageHeight <= 0) MinimumImageHeight = 120;
                if (BrowseButtonSize <= 0) BrowseButtonSize = 27;
                if (MinimumFileTextWidth <= 0) MinimumFileTextWidth = 120;
                if (TrackBarWidth <= 0) TrackBarWidth = 100;
                if (TrackBarHeight <= 0) TrackBarHeight = 13;
                if (PictureTop <= 0) PictureTop = 90;
                if (PictureRightMargin < 0) PictureRightMargin = 12;
                if (PictureBottomMargin < 0) PictureBottomMargin = 10;

                if (ImageFileLabelText == null) ImageFileLabelText = "Image file";
                if (ImageFolderLabelText == null) ImageFolderLabelText = "Image folder";
                if (BrowseButtonText == null) BrowseButtonText = "…";

                if (NoImageOverlayText == null) NoImageOverlayText = "No image selected.\r\nCliquez … pour choisir, ou glissez-déposez un fichier image / dossier ici.";
                if (NoImageOverlayFontFamily == null) NoImageOverlayFontFamily = "Segoe UI";
                if (NoImageOverlayFontSize <= 0) NoImageOverlayFontSize = 11f;

                if (BrowseImageMenuText == null) BrowseImageMenuText = "Image file…";
                if (BrowseFolderMenuText == null) BrowseFolderMenuText = "Folder…";
                if (OpenFileDialogTitle == null) OpenFileDialogTitle = "Select an image";
                if (OpenFileDialogFilter == null) OpenFileDialogFilter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|All files|*.*";
                if (FolderDialogDescription == null) FolderDialogDescription = "Select a folder containing images";
                if (SupportedImageExtensions == null) SupportedImageExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

                if (NoImageSelectedText == null) NoImageSelectedText = "No image selected.";
                if (NotFoundFormat == null) NotFoundFormat = "Not found: {0}";
                if (ErrorFormat == null) ErrorFormat = "Error: {0}";
                if (EmptyFolderFormat == null) EmptyFolderFormat = "Folder has no images: {0}";
                if (FolderSingleImageFormat == null) FolderSingleImageFormat = "{0}  (folder)";
                if (FolderSlideFormat == null) FolderSlideFormat = "{0}  ({1}/{2})";

                if (TrackBarControlHeight <= 0) TrackBarControlHeight = 28;
                if (ScaleValueLargeChange <= 0) ScaleValueLargeChange = 10;
                if (ScaleValueTickFrequency <= 0) ScaleValueTickFrequency = 10;
                if (ScaleLengthLargeChange <= 0) ScaleLengthLargeChange = 10;
                if (ScaleLengthTickFrequency <= 0) ScaleLengthTickFrequency = 10;
                if (TrackBarDefaultWidth <= 0) TrackBarDefaultWidth = 65;
                if (TrackBarDefaultHeight <= 0) TrackBarDefaultHeight = 10;
                if (ScaleBarLabelFormat == null) ScaleBarLabelFormat = "{0:0.0} {1}";
                if (ScaleBarFontFamily == null) ScaleBarFontFamily = "Segoe UI";
                if (ScaleBarFontSize <= 0) ScaleBarFontSize = 9f;
            }
        }

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        private System.ComponentModel.IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;

        /// <summary>
        /// Replaced in the constructor by LoadRuntimeSettings before any other field is derived
        /// from it.
        /// </summary>
        private RuntimeSettings _runtimeSettings = RuntimeSettings.CreateDefault();
        private bool _magnifierEnabled = true;
        private bool _showScaleBar = true;
        private double _micronsPerPixel = 75.0;
        /// <summary>
        /// Starts empty and is filled from settings before InitializeComponent, which sizes the
        /// scale-value track bar from its length.
        /// </summary>
        private string[] _units = Array.Empty<string>();
        private Label SectionTitle;
        private const int Pad = 12;
        private ZoomPreviewControl _magnifier;
        private PictureBox pic_Image;
        private Label lbl_ImageStatus;
        private Label lbl_ExtractedFile;
        private TextBox val_ExtractedFile;
        private Button btn_BrowseImage;
        private TrackBar trk_ScaleValue;
        private TrackBar trk_ScaleLength;
        /// <summary>
        /// Started on MouseLeave and stopped on MouseEnter. On each tick it collapses the hover
        /// state once the cursor is outside the client rectangle.
        /// </summary>
        private readonly System.Windows.Forms.Timer _hoverCheckTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Advances the folder slideshow one frame per tick. It is started and stopped only through
        /// UpdateSlideshowTimerState and StopSlideshowAndReset.
        /// </summary>
        private readonly System.Windows.Forms.Timer _slideshowTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Sorted image paths of the current slideshow folder. _slideshowIndex is -1 before the
        /// first frame, so the first AdvanceSlideshowFrame shows index 0.
        /// </summary>
        private string[] _slideshowFiles = Array.Empty<string>();
        private int _slideshowIndex = -1;
        /// <summary>
        /// In the legacy layout this is true while the controls are expanded. In the editor UI it
        /// mirrors whether fullscreen is active, and either way a true value suppresses
        /// auto-rotation.
        /// </summary>
        private bool _isHovering = false;
        /// <summary>
        /// Set while layout code changes Height, so the OnResize that follows does not start
        /// another layout pass.
        /// </summary>
        private bool _inFullAutoResize = false;
        private Label lbl_NoImageMessage;
        /// <summary>
        /// Folder whose file listing is cached in _slideshowFiles; the folder is rescanned only
        /// when this changes or the list is empty.
        /// </summary>
        private string _slideshowFolderResolved = null;
        private bool _isFolderMode = false;
        /// <summary>
        /// Full path of the source file currently represented, or null when only a linked thumbnail
        /// or nothing is shown. HasRealFormationDrawing, editing and thumbnail-cache cleanup key
        /// off it.
        /// </summary>
        private string _currentDisplayedResolvedPath = null;
        private DateTime _currentDisplayedLastWriteUtc = DateTime.MinValue;
        /// <summary>
        /// Key "resolvedSource|thumbnailFile" of the background thumbnail job in flight. A repeated
        /// request with the same key is ignored, and the UI continuation clears it.
        /// </summary>
        private string _formationThumbnailGenerationKey;
        /// <summary>
        /// Set while RefreshEditorUiFromModel writes the track bars, so their ValueChanged handlers
        /// skip recomputing state mid-refresh.
        /// </summary>
        private bool _loadingUiFromModel;
        private bool _suppressExtractedFileEvents;
        /// <summary>
        /// Set by ResolveFormationFilePath when a relative path could not be resolved because no
        /// document folder was available yet. OnParentChanged and OnHandleCreated retry the load.
        /// </summary>
        private bool _retryRelativePathWhenParented;
        private bool _autoRotateEnabled = true;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AutoRotateEnabled
        {
            // Setting the same value is a no-op. At design time the flag is stored but the timer
            // is left alone.
            get => _autoRotateEnabled;
            set
            {
                if (_autoRotateEnabled == value)
                {
                    return;
                }
                _autoRotateEnabled = value;
                if (IsDesignerOnly())
                {
                    return;
                }
                UpdateSlideshowTimerState();
            }
        }

        private double _currentRealValue = 0.0;

        private int _currentBarPixels = 0;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int AutoRotateIntervalMs
        {
            // Reads the timer directly, so the value reflects the floor applied by the setter; for
            // example, setting 50 with the default minimum leaves the interval at 200.
            get => _slideshowTimer.Interval;
            set
            {
                if (_slideshowTimer.Interval == value)
                {
                    return;
                }

                if (IsDesignerOnly())
                {
                    return;
                }

                // The floor is applied here only; equality above compares the requested value, so
                // repeating a too-small request just reapplies the floor.
                _slideshowTimer.Interval = Math.Max(_runtimeSettings.MinimumAutoRotateIntervalMs, value);
            }
        }

        private const string EmptyFormationDrawingMessage = "No image selected. Click to choose, or drag and drop an image file / folder here.";
        /// <summary>
        /// Category key under which compact previews are cached in ThumbnailCache; cleared for a
        /// source path whenever its edited render is saved or the drawing is cleared.
        /// </summary>
        private const string FormationThumbnailCategory = "FormationDrawings";
        /// <summary>
        /// Set once by InitializeUiExtensions. From then on the legacy hover and full-auto layout
        /// methods all hand over to UpdateFormationEditorLayout.
        /// </summary>
        private bool _formationEditorUiInitialized;
        /// <summary>
        /// Re-entrancy guard: UpdateFormationEditorLayout changes sizes and z-order, which raises
        /// resize events that call it again.
        /// </summary>
        private bool _formationEditorApplyingLayout;
        private FullscreenHost _formationFullscreenSession;
        private Button _btnFormationFullscreen;
        private Button _btnFormationPrint;
        private Button _btnFormationClear;
        private Button _btnFormationScaleOptions;
        /// <summary>
        /// Toggled by the Scale button; the scale row is shown only when this is true and the path
        /// is not a folder.
        /// </summary>
        private bool _formationScaleExpanded;
        private Panel _formationToolbar;
        private TableLayoutPanel _formationFileRow;
        private FlowLayoutPanel _formationScaleRow;
        private Panel _formationEditorHost;
        private Label _lblFormationEmpty;
        private PictureBox _compactFormationRenderedPreview;
        private Label _lblCompactFormationEmpty;
        /// <summary>
        /// Bitmap owned by this control and shown in the compact preview;
        /// SwapCompactFormationRenderedImage disposes the previous one.
        /// </summary>
        private Bitmap _compactFormationRenderedImage;
        /// <summary>
        /// Full-resolution copy of the image last edited in the embedded editor, tied to the path
        /// it came from. UpdateEditableFormationImageFileContextIfNeeded drops it once the
        /// displayed path changes.
        /// </summary>
        private Bitmap _editedFormationFullResolutionSource;
        private string _editedFormationFullResolutionSourcePath;
        private Label _lblFormationScaleValue;
        private Label _lblFormationScaleLength;
        private AnnotatedImagePreviewForm _embeddedFormationEditor;
        private ToolTip _formationToolTip;
        private string _currentUnit = "";

        /// <summary>
        /// False when the fullscreen host was never created, as in the designer.
        /// </summary>
        private bool IsFormationEditorFullscreen => _formationFullscreenSession?.IsFullscreen == true;

        public FormationDrawingControl(MuseumSpecimenRecord specimenRecord)
        {
            // Must run first: the timers, cached fields and InitializeComponent below all read
            // _runtimeSettings.
            LoadRuntimeSettings();

            _hoverCheckTimer.Interval = _runtimeSettings.HoverCheckIntervalMs;
            _slideshowTimer.Interval = _runtimeSettings.AutoRotateIntervalMs;
            _magnifierEnabled = _runtimeSettings.MagnifierEnabled;
            _showScaleBar = _runtimeSettings.ShowScaleBarByDefault;
            _micronsPerPixel = _runtimeSettings.MicronsPerPixel;
            _units = _runtimeSettings.Units;
            _currentRealValue = _runtimeSettings.DefaultRealValue;
            _currentUnit = _runtimeSettings.DefaultUnit;
            _currentBarPixels = _runtimeSettings.DefaultScaleBarPixels;
            _autoRotateEnabled = _runtimeSettings.AutoRotateEnabled;
            InitializeComponent();
            // Runs after InitializeComponent because it moves the controls created there into the
            // new toolbar rows.
            InitializeUiExtensions();

            // MouseLeave also fires when the cursor moves onto a child control, so the leave
            // handler only starts this poll. The hover state collapses once the cursor is truly
            // outside the client area.
            _hoverCheckTimer.Tick += (_, __) =>
            {
                if (!IsMouseInside())
                {
                    _hoverCheckTimer.Stop();
                    SetHoverState(false);
                }
            };
            _slideshowTimer.Tick += (_, __) => AdvanceSlideshowFrame();

            // Initial state is computed before the model is set; SetModel then refreshes the UI
            // from the record, and a null record is replaced by a new empty one.
            SetHoverState(false);
            UpdateNoImageOverlay();
            UpdateFolderMode();
            UpdateSlideshowTimerState();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Resolving a relative path can depend on the parent chain, so a deferred load is
            // retried once the control is re-parented.
            RetryDeferredRelativePathResolution();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RetryDeferredRelativePathResolution();
        }

        /// <summary>
        /// Retries a load that failed only because the path was relative and no document folder was
        /// known. It needs a handle for BeginInvoke and a document folder, and it clears the flag
        /// first; a new failure inside LoadImageFromPath re-arms it through
        /// ResolveFormationFilePath.
        /// </summary>
        private void RetryDeferredRelativePathResolution()
        {
            if (!_retryRelativePathWhenParented || IsDesignerOnly() || IsDisposed || !IsHandleCreated || !ImageFolderResolver.HasDocumentFolder(this))
            {
                return;
            }

            string path = val_ExtractedFile?.Text?.Trim() ?? string.Empty;
            _retryRelativePathWhenParented = false;

            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Deferred with BeginInvoke so the load runs after the current parent or handle event
            // has finished; disposal is checked again when it runs.
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed)
                {
                    LoadImageFromPath(path);
                }
            }));
        }

        /// <summary>
        /// The getter yields null when the record has no GeologyAndContext. The setter creates that
        /// container on demand so a value can always be written back.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, ImageAsset> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, ImageAsset>(
                m => m.GeologyAndContext?.FormationDrawing,
                (m, s) =>
                {
                    m.GeologyAndContext ??= new GeologyAndContext();
                    m.GeologyAndContext.FormationDrawing = s;
                });
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, ImageAsset> binder)
        {
            binder.Bind(val_ExtractedFile, s => s.ExtractedFile);          // string
            binder.Bind(trk_ScaleValue, s => s.UnitOfMesureSetting); // int
            binder.Bind(trk_ScaleLength, s => s.ScaleBarSetting); // int

            // Removing before adding keeps a single subscription if the base class configures
            // bindings more than once.
            val_ExtractedFile.TextChanged -= val_ExtractedFile_TextChanged;
            val_ExtractedFile.TextChanged += val_ExtractedFile_TextChanged;
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            base.SetModel(model);
        }

        protected override ImageAsset GetSectionOrNull()
        {
            return Model?.GeologyAndContext?.FormationDrawing;
        }

        /// <summary>
        /// Unlike GetSectionOrNull, this creates the missing containers on the record so callers
        /// can write ThumbnailFile. It returns null only when there is no Model.
        /// </summary>
        protected override ImageAsset GetOrCreateSection()
        {
            if (Model == null)
                return null;

            Model.GeologyAndContext ??= new GeologyAndContext();
            Model.GeologyAndContext.FormationDrawing ??= new ImageAsset();

            return Model.GeologyAndContext.FormationDrawing;
        }

        /// <summary>
        /// Pushes the record's values into the controls with both suppression flags raised, so
        /// TextChanged and the track bars' ValueChanged handlers do nothing. It then derives the
        /// scale state and image once, explicitly, after the flags drop.
        /// </summary>
        protected override void RefreshEditorUiFromModel()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            var formationDrawing = GetSectionOrNull();
            _loadingUiFromModel = true;
            _suppressExtractedFileEvents = true;
            try
            {
                val_ExtractedFile.Text = formationDrawing?.ExtractedFile ?? string.Empty;
                int scaleValue = formationDrawing?.UnitOfMesureSetting ?? _runtimeSettings.ScaleValueDefault;
                int barLength = formationDrawing?.ScaleBarSetting ?? _runtimeSettings.DefaultScaleBarPixels;
                // Stored values are clamped into each slider's range. For example, a
                // ScaleBarSetting of 500 with a maximum of 300 shows 300, because assigning an
                // out-of-range Value to a TrackBar throws.
                trk_ScaleValue.Value = Math.Max(trk_ScaleValue.Minimum, Math.Min(trk_ScaleValue.Maximum, scaleValue));
                trk_ScaleLength.Value = Math.Max(trk_ScaleLength.Minimum, Math.Min(trk_ScaleLength.Maximum, barLength));
            }
            finally
            {
                _suppressExtractedFileEvents = false;
                _loadingUiFromModel = false;
            }

            // Needed because the ValueChanged handler was suppressed during the assignment above.
            ApplyScaleTrackValue(trk_ScaleValue.Value);
            _currentBarPixels = trk_ScaleLength.Value;
            UpdateFolderMode();
            UpdateSlideshowTimerState();

            // A folder keeps its current slide index; UpdateSlideshowTimerState then decides
            // whether to rotate or show the first image. A file path is loaded directly.
            if (IsFolderPath())
            {
                StopSlideshowAndReset(resetIndex: false);
                UpdateSlideshowTimerState();
            }
            else
            {
                LoadImageFromPath(val_ExtractedFile.Text);
            }
            pic_Image.Invalidate();
        }

        /// <summary>
        /// Collapsed sections are skipped. Otherwise the editor UI, when initialized, owns layout;
        /// the legacy path picks the small layout while hovering and full-auto otherwise, unless
        /// full-auto is itself resizing the control.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // If collapsed, do nothing (panel is hidden anyway)
            if (IsSectionCollapsed || IsCollapseTransition)
                return;

            if (_formationEditorUiInitialized)
            {
                UpdateFormationEditorLayout();
                return;
            }

            if (_inFullAutoResize)
                return;

            if (_isHovering)
            {
                // small mode
                UpdateSmallLayout();
                UpdateMagnifierPosition();
            }
            else
            {
                // full-auto mode
                UpdateFullAutoLayout();
            }
        }

        /// <summary>
        /// True when LicenseManager reports design time or DesignMode is set. Otherwise it falls
        /// back to the site's DesignMode, which is false when there is no site.
        /// </summary>
        private bool IsDesignerOnly()
        {
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime && !DesignMode)
            {
                return Site?.DesignMode ?? false;
            }

            return true;
        }

        /// <summary>
        /// Starts from defaults and replaces them only when the settings file exists, contains the
        /// section, and deserializes to a non-null object. Any read or parse error reverts to
        /// defaults. Keys absent from the JSON keep their initializer values, and System.Text.Json
        /// matches property names case-sensitively by default.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = RuntimeSettings.CreateDefault();

            try
            {
                string settingsFile = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsFile))
                {
                    return;
                }

                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(settingsFile));
                if (!document.RootElement.TryGetProperty("FormationDrawingControlSettings", out System.Text.Json.JsonElement section))
                {
                    return;
                }

                RuntimeSettings? loaded = System.Text.Json.JsonSerializer.Deserialize<RuntimeSettings>(section.GetRawText());
                if (loaded == null)
                {
                    return;
                }

                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch
            {
                _runtimeSettings = RuntimeSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Legacy expanded layout: stacks the picture, status label and file row downward from Pad,
        /// places the track bars at the right, then resizes the control to end just below the
        /// browse button.
        /// </summary>
        private void UpdateSmallLayout()
        {
            if (_formationEditorUiInitialized)
            {
                UpdateFormationEditorLayout();
                return;
            }

            if (IsDisposed)
                return;

            // The content width never drops below MinimumContentWidth, even when the control is
            // narrower.
            int availWidth = Math.Max(_runtimeSettings.MinimumContentWidth, ClientSize.Width - (2 * Pad));
            int x = Pad;
            int y = Pad;

            pic_Image.Dock = DockStyle.None;
            pic_Image.Location = new Point(x, y);
            pic_Image.Width = availWidth;

            int size = _runtimeSettings.DefaultImageHeight;

            var img = pic_Image.Image;
            if (img != null && img.Width > 0 && img.Height > 0)
            {
                // Height follows the image's aspect ratio. For example, availWidth 496 and a
                // 1000×500 image give 248, which is then kept between MinimumImageHeight and
                // _Height.
                size = (int)Math.Round(availWidth * (double)img.Height / img.Width);
                size = Math.Max(_runtimeSettings.MinimumImageHeight, Math.Min(this._Height, size));
            }

            pic_Image.Height = size;
            y += pic_Image.Height + _runtimeSettings.ImageBottomGap;

            lbl_ImageStatus.Location = new Point(x, y);
            lbl_ImageStatus.MaximumSize = new Size(availWidth, 0);
            lbl_ImageStatus.Size = lbl_ImageStatus.PreferredSize;
            y += lbl_ImageStatus.Height + _runtimeSettings.StatusBottomGap;

            lbl_ExtractedFile.Location = new Point(x, y + _runtimeSettings.ExtractedFileLabelYOffset);

            int buttonW = _runtimeSettings.BrowseButtonSize;
            int fileW = Math.Max(_runtimeSettings.MinimumFileTextWidth, availWidth - buttonW - _runtimeSettings.BrowseButtonGap);

            val_ExtractedFile.Location = new Point(x, y);
            val_ExtractedFile.Width = fileW;

            btn_BrowseImage.Location = new Point(
                val_ExtractedFile.Right + _runtimeSettings.BrowseButtonGap,
                y
            );

            btn_BrowseImage.Size = new Size(buttonW, buttonW);

            // The track bars are right-aligned with their right part running about
            // TrackBarRightOffset pixels into the margin. Their y positions take the negative
            // offsets, so they float above the file row.
            int trkRight = availWidth - _runtimeSettings.TrackBarRightOffset;

            trk_ScaleValue.Location = new Point(trkRight, y + _runtimeSettings.ScaleValueYOffset);
            trk_ScaleValue.Width = _runtimeSettings.TrackBarWidth;
            trk_ScaleValue.Height = _runtimeSettings.TrackBarHeight;
            y += trk_ScaleValue.Height + _runtimeSettings.TrackBar1BottomGap;
            trk_ScaleValue.BackColor = _runtimeSettings.ScaleValueTrackBarBackColor;

            trk_ScaleLength.Location = new Point(trkRight, y + _runtimeSettings.ScaleLengthYOffset);
            trk_ScaleLength.Width = _runtimeSettings.TrackBarWidth;
            trk_ScaleLength.Height = _runtimeSettings.TrackBarHeight;
            y += trk_ScaleLength.Height + _runtimeSettings.TrackBar2BottomGap;
            trk_ScaleLength.BackColor = _runtimeSettings.ScaleLengthTrackBarBackColor;

            // Setting Height raises OnResize, which comes back here while hovering; the second
            // pass computes the same height and stops.
            int newHeight = btn_BrowseImage.Bottom + Pad;
            if (Height != newHeight)
                Height = newHeight;
        }

        /// <summary>
        /// Legacy collapsed layout: hides the editing controls and the magnifier, stretches the
        /// picture across the full width, and sets both the picture and the control to the height
        /// the image's aspect ratio calls for.
        /// </summary>
        private void UpdateFullAutoLayout()
        {
            if (_formationEditorUiInitialized)
            {
                UpdateFormationEditorLayout();
                return;
            }

            if (IsDisposed)
            {
                return;
            }

            SetControlsVisible(false);

            if (_magnifier != null && !_magnifier.IsDisposed)
            {
                _magnifier.Visible = false;
            }

            pic_Image.Dock = DockStyle.None;

            pic_Image.Location = new Point(0, 0);
            pic_Image.Width = Math.Max(1, ClientSize.Width);

            // With no image the height stays at the larger of _Height and the current client
            // height.
            int size = Math.Max(this._Height, ClientSize.Height);

            var img = pic_Image.Image;
            if (img != null && img.Width > 0 && img.Height > 0)
            {
                // For example, width 520 and a 1000×400 image give 208, which is then raised to
                // _Height if that is larger.
                size = (int)Math.Round(pic_Image.Width * (double)img.Height / img.Width);
                size = Math.Max(this._Height, size);
            }

            pic_Image.Height = size;

            // The flag makes the resulting OnResize return early instead of re-entering this
            // method.
            if (Height != size)
            {
                _inFullAutoResize = true;
                try
                {
                    Height = size;
                }
                finally
                {
                    _inFullAutoResize = false;
                }
            }

            pic_Image.Invalidate(); // for scale bar, if any
        }

        /// <summary>
        /// The track bars are never shown for a folder path, since a slideshow has no scale bar.
        /// </summary>
        private void SetControlsVisible(bool visible)
        {
            lbl_ImageStatus.Visible = visible;
            trk_ScaleValue.Visible = visible && !_isFolderMode;
            trk_ScaleLength.Visible = visible && !_isFolderMode;
            lbl_ExtractedFile.Visible = visible;
            val_ExtractedFile.Visible = visible;
            btn_BrowseImage.Visible = visible;
        }

        /// <summary>
        /// In the editor UI the argument is ignored and the hover state simply mirrors fullscreen.
        /// In the legacy UI a real change switches layouts and then re-evaluates folder mode and
        /// the slideshow.
        /// </summary>
        private void SetHoverState(bool isHovering)
        {
            if (_formationEditorUiInitialized)
            {
                _isHovering = IsFormationEditorFullscreen;
                UpdateFormationEditorLayout();
                UpdateFolderMode();
                UpdateSlideshowTimerState();
                return;
            }

            if (_isHovering == isHovering)
                return;

            _isHovering = isHovering;

            if (_isHovering)
            {
                // Rotation pauses while the controls are expanded; UpdateSlideshowTimerState below
                // keeps it stopped because _isHovering is now true.
                if (_slideshowTimer.Enabled)
                    _slideshowTimer.Stop();

                pic_Image.Dock = DockStyle.None;   // prevent collapse
                SetControlsVisible(true);

                UpdateSmallLayout();
                UpdateMagnifierPosition(); // Reposition magnifier after layout resize
                pic_Image.Invalidate();
            }
            else
            {
                // The timer is not stopped on collapse, because UpdateSlideshowTimerState below
                // restarts rotation for a folder path.
                UpdateFullAutoLayout();
                // Do NOT stop timer here
            }

            UpdateFolderMode();
            UpdateSlideshowTimerState();
        }

        /// <summary>
        /// Compares the screen cursor, converted to client coordinates, with the client rectangle;
        /// any failure counts as outside.
        /// </summary>
        private bool IsMouseInside()
        {
            try
            {
                var p = this.PointToClient(Cursor.Position);
                var r = this.ClientRectangle;
                return r.Contains(p);
            }
            catch
            {
                return false;
            }
        }

        private void onMouseEnterControl(object? sender, EventArgs e)
        {
            _hoverCheckTimer.Stop();
            SetHoverState(true);
        }

        /// <summary>
        /// Restarting rather than just starting resets the poll so the first check happens a full
        /// interval after the latest leave.
        /// </summary>
        private void onMouseLeaveControl(object? sender, EventArgs e)
        {
            _hoverCheckTimer.Stop();

            _hoverCheckTimer.Start();
        }

        /// <summary>
        /// Hooks the whole tree present at call time, so controls added later get no hover
        /// handlers. Removing before adding prevents duplicate subscriptions when a subtree is
        /// hooked twice.
        /// </summary>
        private void HookHoverSmart(Control ctrl)
        {
            // Unhook first (prevents double-subscription)
            ctrl.MouseEnter -= onMouseEnterControl;
            ctrl.MouseEnter += onMouseEnterControl;

            ctrl.MouseLeave -= onMouseLeaveControl;
            ctrl.MouseLeave += onMouseLeaveControl;

            // Recurse through children
            foreach (Control child in ctrl.Controls)
                HookHoverSmart(child);
        }

        /// <summary>
        /// Pins the magnifier to the picture's top-right corner and raises it above sibling
        /// controls.
        /// </summary>
        private void UpdateMagnifierPosition()
        {
            if (_magnifier == null || _magnifier.IsDisposed)
            {
                return;
            }

            _magnifier.Location = new Point(
                pic_Image.Right - _magnifier.Width,
                pic_Image.Top);

            _magnifier.BringToFront();
        }

        private void UpdateFolderMode()
        {
            bool isFolder = IsFolderPath();
            SetFolderMode(isFolder);
        }

        /// <summary>
        /// True only when the trimmed text resolves to an existing directory.
        /// </summary>
        private bool IsFolderPath()
        {
            return TryResolveInput(val_ExtractedFile.Text, out _, out bool isDir) && isDir;
        }

        /// <summary>
        /// Updates the label text and track-bar visibility for folder versus file, and recomputes
        /// whether the scale bar is drawn. A folder, or a scale value of 0, hides the bar and
        /// disables the length slider.
        /// </summary>
        private void SetFolderMode(bool isFolder)
        {
            _isFolderMode = isFolder;

            if (lbl_ExtractedFile != null && !lbl_ExtractedFile.IsDisposed)
            {
                lbl_ExtractedFile.Text = isFolder ? _runtimeSettings.ImageFolderLabelText : _runtimeSettings.ImageFileLabelText;
            }

            // Track bars are shown only while the controls are expanded: fullscreen in the editor
            // UI, hover in the legacy UI.
            bool controlsShown = _formationEditorUiInitialized ? IsFormationEditorFullscreen : _isHovering;
            if (trk_ScaleValue != null)
            {
                trk_ScaleValue.Visible = !_isFolderMode && controlsShown;
            }

            if (trk_ScaleLength != null)
            {
                trk_ScaleLength.Visible = !_isFolderMode && controlsShown;
            }

            _showScaleBar = !_isFolderMode && trk_ScaleValue.Value > 0;
            trk_ScaleLength.Enabled = !IsCollectionReadOnly && _showScaleBar;
            pic_Image.Invalidate();
        }

        // ============================================================
        // Slideshow timer manager (single source of truth)
        // ============================================================
        private void UpdateSlideshowTimerState()
        {
            // Single place that decides the slideshow state. For an existing folder it refreshes
            // the listing, then rotates when auto-rotate is on and not hovering, or else stops on
            // a static first image; for a file or empty input it stops and forgets the listing.
            if (IsDisposed)
            {
                return;
            }

            bool shouldRotate =
                AutoRotateEnabled &&
                !_isHovering &&
                IsFolderPath();

            string rp;
            bool isDir;
            bool ok = TryResolveInput(val_ExtractedFile.Text, out rp, out isDir);
            if (ok && isDir)
            {
                RefreshFolderSlideshow(rp);

                // An empty folder stops rotation but keeps any picture already shown; only when
                // nothing is shown is the no-image state applied, before the status names the
                // folder.
                if (_slideshowFiles.Length == 0)
                {
                    // folder empty -> no timer
                    StopSlideshowAndReset(resetIndex: false);

                    if (pic_Image.Image == null)
                    {
                        LoadImageFromPath(null);
                    }
                    lbl_ImageStatus.Text = string.Format(_runtimeSettings.EmptyFolderFormat, rp);
                    return;
                }

                if (shouldRotate)
                {
                    // An index left over from an earlier, longer listing is reset so the next
                    // advance starts at the first file.
                    if (_slideshowIndex < 0 || _slideshowIndex >= _slideshowFiles.Length)
                    {
                        _slideshowIndex = -1;
                    }

                    // Starting only when stopped keeps a running interval from being restarted on
                    // every call. When nothing is shown yet, one frame is advanced immediately
                    // rather than waiting a full tick.
                    if (!_slideshowTimer.Enabled)
                    {
                        if (pic_Image.Image == null)
                        {
                            AdvanceSlideshowFrame();
                        }
                        _slideshowTimer.Start();
                    }
                }
                else
                {
                    if (_slideshowTimer.Enabled)
                        _slideshowTimer.Stop();

                    // Without rotation the first file is shown once as a still image, and the
                    // status marks it as coming from a folder.
                    if (pic_Image.Image == null)
                    {
                        _slideshowIndex = 0;
                        LoadImageFromPath(_slideshowFiles[0]);
                        lbl_ImageStatus.Text = string.Format(
                            _runtimeSettings.FolderSingleImageFormat,
                            Path.GetFileName(_slideshowFiles[0]));
                    }
                }
                return;
            }

            // ---- Single image mode OR empty input ----
            StopSlideshowAndReset(resetIndex: true);
        }

        // Convenience: stop + optionally reset state
        private void StopSlideshowAndReset(bool resetIndex)
        {
            // With resetIndex false the listing and position are kept, so rotation can resume
            // where it stopped; true also clears the cached folder.
            if (_slideshowTimer.Enabled)
                _slideshowTimer.Stop();

            if (resetIndex)
            {
                _slideshowFolderResolved = null;
                _slideshowFiles = Array.Empty<string>();
                _slideshowIndex = -1;
            }
        }

        /// <summary>
        /// Reuses the cached listing when the folder matches case-insensitively and is non-empty,
        /// so an empty folder is rescanned on every call and newly added images are picked up. Only
        /// the top directory is read, files are filtered by extension and sorted
        /// case-insensitively, and enumeration errors yield an empty list.
        /// </summary>
        private void RefreshFolderSlideshow(string folderResolved)
        {
            if (string.Equals(_slideshowFolderResolved, folderResolved, StringComparison.OrdinalIgnoreCase) &&
                _slideshowFiles.Length > 0)
            {
                return;
            }

            _slideshowFolderResolved = folderResolved;
            _slideshowIndex = -1;

            try
            {
                _slideshowFiles = Directory.EnumerateFiles(folderResolved, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(IsSupportedImageFile)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                _slideshowFiles = Array.Empty<string>();
            }
        }

        /// <summary>
        /// Steps cyclically through the listing: with 3 files, index 2 wraps to 0, and the status
        /// then reads like "a.png  (1/3)".
        /// </summary>
        private void AdvanceSlideshowFrame()
        {
            if (_slideshowFiles.Length == 0)
                return;

            _slideshowIndex++;
            if (_slideshowIndex >= _slideshowFiles.Length)
                _slideshowIndex = 0;

            var file = _slideshowFiles[_slideshowIndex];
            LoadImageFromPath(file);

            lbl_ImageStatus.Text = string.Format(
                _runtimeSettings.FolderSlideFormat,
                Path.GetFileName(file),
                _slideshowIndex + 1,
                _slideshowFiles.Length);
        }

        /// <summary>
        /// Returns true for any input that resolves without throwing. Only an existing directory
        /// sets isDir; for anything else resolved holds the parent folder, so callers must check
        /// isDir before treating it as a folder.
        /// </summary>
        private bool TryResolveInput(string input, out string resolved, out bool isDir)
        {
            resolved = "";
            isDir = false;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            var s = input.Trim();

            try
            {
                var rp = ResolveFormationFilePath(s);

                if (System.IO.Directory.Exists(rp))
                {
                    resolved = rp;
                    isDir = true;
                    return true;
                }

                var dir = System.IO.Path.GetDirectoryName(rp) ?? "";
                resolved = dir;
                return true; // treat as a directory path even if invalid target
            }
            catch
            {
                return false;
            }
        }


        private void pic_Image_MouseEnter(object sender, EventArgs e)
        {
            // The magnifier appears only when enabled and an image is present; MouseMove then
            // keeps it filled and positioned.
            if (!_magnifierEnabled)
                return;

            if (pic_Image.Image == null)
                return;

            _magnifier.Visible = true;
        }

        private void pic_Image_MouseLeave(object sender, EventArgs e)
        {
            _magnifier.Visible = false;
        }

        /// <summary>
        /// Maps the cursor to an image pixel, zooms a CropSizeInImagePx square centred on it, and
        /// places the magnifier just below and right of the cursor inside this control. It works
        /// only while hovering, so in the collapsed view the magnifier stays empty.
        /// </summary>
        private void pic_Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_magnifierEnabled)
                return;

            if (!_magnifier.Visible)
                return;

            if (pic_Image.Image == null)
                return;

            if (!_isHovering)
                return;

            if (!TryConvertMouseToImagePixel(pic_Image, e.Location, out var imgPt))
                return;

            int half = _runtimeSettings.CropSizeInImagePx / 2;

            // For example, image pixel (100, 80) with a 300 crop gives (-50, -70, 300, 300), which
            // ClampRectToImage then shifts to start at (0, 0).
            Rectangle sourceRect = new(
                imgPt.X - half,
                imgPt.Y - half,
                _runtimeSettings.CropSizeInImagePx,
                _runtimeSettings.CropSizeInImagePx);

            // Clamp the zoom window so it never exceeds image bounds
            sourceRect = ClampRectToImage(sourceRect, pic_Image.Image.Width, pic_Image.Image.Height);

            // Set the zoom + image
            _magnifier.ImageRectToZoom = sourceRect;

            // Position the magnifier near the cursor/PictureBox
            var offset = new Point(
                e.X + _runtimeSettings.MagnifierOffsetX,
                e.Y + _runtimeSettings.MagnifierOffsetY);

            var screenLocation = pic_Image.PointToScreen(offset);
            // The offset point is in picture coordinates, but the magnifier is a child of this
            // control, so it is converted via screen coordinates.
            var clientLocation = this.PointToClient(screenLocation);

            // The right and bottom limits are applied first and the margin minimum last, so when
            // the control is smaller than the magnifier the top-left margin wins.
            int x = Math.Min(clientLocation.X, ClientSize.Width - _magnifier.Width - _runtimeSettings.MagnifierScreenMargin);
            int y = Math.Min(clientLocation.Y, ClientSize.Height - _magnifier.Height - _runtimeSettings.MagnifierScreenMargin);

            x = Math.Max(_runtimeSettings.MagnifierScreenMargin, x);
            y = Math.Max(_runtimeSettings.MagnifierScreenMargin, y);

            _magnifier.Location = new Point(x, y);
            _magnifier.Invalidate();
        }


        /// <summary>
        /// Slides the rectangle back inside the image without resizing it. When the image is
        /// narrower than the rectangle, the Max with 0 pins it to the left edge. The vertical limit
        /// subtracts _Height in place of the rectangle height when _fix_Height is set.
        /// </summary>
        private Rectangle ClampRectToImage(Rectangle r, int imgW, int imgH)
        {
            int x = Math.Max(0, Math.Min(r.X, imgW - r.Width));
            int y = Math.Max(0, Math.Min(r.Y, imgH - (_fix_Height ? _Height : r.Height)));

            return new Rectangle(x, y, r.Width, r.Height);
        }



        /// <summary>
        /// Inverts PictureBoxSizeMode.Zoom: the image is scaled by the smaller of the two
        /// client/image ratios and centred. Clicks in the letterbox or pillarbox bands return
        /// false.
        /// </summary>
        private static bool TryConvertMouseToImagePixel(
            PictureBox pb,
            Point mousePos,
            out Point imagePixel)
        {
            imagePixel = default;

            // Must have an image and a clickable client size
            if (pb.Image == null)
                return false;

            var img = pb.Image;
            int imgW = img.Width;
            int imgH = img.Height;

            int clientW = pb.ClientSize.Width;
            int clientH = pb.ClientSize.Height;

            if (imgW <= 0 || imgH <= 0 || clientW <= 0 || clientH <= 0)
                return false;

            // --- PictureBox.SizeMode = Zoom logic ---
            // Scale to fit while preserving aspect ratio
            float scale = Math.Min(
                (float)clientW / imgW,
                (float)clientH / imgH);

            int displayW = (int)Math.Round(imgW * scale);
            int displayH = (int)Math.Round(imgH * scale);

            // Image is centered inside the PictureBox
            int offsetX = (clientW - displayW) / 2;
            int offsetY = (clientH - displayH) / 2;

            // Mouse outside visible image area (letterbox / pillarbox)
            if (mousePos.X < offsetX || mousePos.X >= offsetX + displayW ||
                mousePos.Y < offsetY || mousePos.Y >= offsetY + displayH)
            {
                return false;
            }

            // --- Reverse the Zoom transformation ---
            float fx = (float)(mousePos.X - offsetX) / displayW;
            float fy = (float)(mousePos.Y - offsetY) / displayH;

            // Multiplying by size − 1 maps the far edge of the displayed image to the last valid
            // pixel index rather than one past it.
            int imgX = (int)Math.Round(fx * (imgW - 1));
            int imgY = (int)Math.Round(fy * (imgH - 1));

            // Final safety clamp (handles device DPI / rounding)
            imagePixel = new Point(
                Math.Max(0, Math.Min(imgW - 1, imgX)),
                Math.Max(0, Math.Min(imgH - 1, imgY)));

            return true;
        }

        /// <summary>
        /// Reacts to user or programmatic edits of the path. Outside base loading it deletes the
        /// stored linked thumbnail file, keeping the file name for reuse unless the path was
        /// emptied. It then updates folder mode and the slideshow, and loads a file path directly.
        /// </summary>
        private void val_ExtractedFile_TextChanged(object? sender, EventArgs e)
        {
            if (_suppressExtractedFileEvents)
            {
                return;
            }

            if (!Loading)
            {
                var asset = GetSectionOrNull();
                if (asset != null && !string.IsNullOrWhiteSpace(asset.ThumbnailFile))
                {
                    LinkedThumbnailStore.Delete(LinkedThumbnailStore.ThumbnailKind.Formation, asset.ThumbnailFile);
                    // Keeping the name lets QueueFormationThumbnailGeneration regenerate into the
                    // same file for the new path without another record change.
                    if (string.IsNullOrWhiteSpace(val_ExtractedFile.Text))
                    {
                        asset.ThumbnailFile = null;
                    }
                }
            }

            UpdateFolderMode();
            UpdateSlideshowTimerState();

            if (IsFolderPath())
            {
                return;
            }

            LoadImageFromPath(val_ExtractedFile.Text);
        }

        private void btn_BrowseImage_Click(object? sender, EventArgs e)
        {
            // A fresh menu is built on each click and dropped down directly beneath the browse
            // button.
            var menu = new ContextMenuStrip();
            menu.Items.Add(_runtimeSettings.BrowseImageMenuText, null, (_, __) => BrowseImageFile());
            menu.Items.Add(_runtimeSettings.BrowseFolderMenuText, null, (_, __) => BrowseFolder());
            menu.Show(btn_BrowseImage, new Point(0, btn_BrowseImage.Height));
        }

        /// <summary>
        /// Opens a file picker that starts in the folder of the current path (the file's folder,
        /// the folder itself, or the parent of a missing target). It falls back to the collection
        /// images folder, and the chosen file is written back in storage form, which runs the
        /// TextChanged pipeline.
        /// </summary>
        private void BrowseImageFile()
        {
            using var dlg = new OpenFileDialog
            {
                Title = _runtimeSettings.OpenFileDialogTitle,
                Filter = _runtimeSettings.OpenFileDialogFilter,
                CheckFileExists = true,
                Multiselect = false
            };

            try
            {
                // Errors while deriving the starting folder are ignored; the dialog then opens in
                // the images folder or its own default.
                var txt = val_ExtractedFile.Text;
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    var resolved = ResolveFormationFilePath(txt.Trim());
                    if (File.Exists(resolved))
                    {
                        var folder = Path.GetDirectoryName(resolved);
                        if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                        {
                            dlg.InitialDirectory = folder;
                        }
                    }
                    else if (System.IO.Directory.Exists(resolved))
                    {
                        dlg.InitialDirectory = resolved;
                    }
                    else
                    {
                        var folder = System.IO.Path.GetDirectoryName(resolved);
                        if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                        {
                            dlg.InitialDirectory = folder;
                        }
                    }
                }
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(dlg.InitialDirectory) && !string.IsNullOrWhiteSpace(CollectionDataPathProvider.ImagesFolder) && System.IO.Directory.Exists(CollectionDataPathProvider.ImagesFolder))
            {
                dlg.InitialDirectory = CollectionDataPathProvider.ImagesFolder;
            }

            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                val_ExtractedFile.Text = CollectionDataPathProvider.NormalizeForStorage(dlg.FileName);
            }
        }

        /// <summary>
        /// Same start-folder rules as BrowseImageFile but for a folder picker; the chosen folder is
        /// stored through the text box and so switches the control into slideshow mode.
        /// </summary>
        private void BrowseFolder()
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = _runtimeSettings.FolderDialogDescription,
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };

            try
            {
                var txt = val_ExtractedFile.Text;
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    var resolved = ResolveFormationFilePath(txt.Trim());
                    if (System.IO.Directory.Exists(resolved))
                    {
                        dlg.SelectedPath = resolved;
                    }
                    else if (System.IO.File.Exists(resolved))
                    {
                        var folder = System.IO.Path.GetDirectoryName(resolved);
                        if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                        {
                            dlg.SelectedPath = folder;
                        }
                    }
                    else
                    {
                        var folder = System.IO.Path.GetDirectoryName(resolved);
                        if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                        {
                            dlg.SelectedPath = folder;
                        }
                    }
                }
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(dlg.SelectedPath) && !string.IsNullOrWhiteSpace(CollectionDataPathProvider.ImagesFolder) && System.IO.Directory.Exists(CollectionDataPathProvider.ImagesFolder))
            {
                dlg.SelectedPath = CollectionDataPathProvider.ImagesFolder;
            }

            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                val_ExtractedFile.Text = CollectionDataPathProvider.NormalizeForStorage(dlg.SelectedPath);
            }
        }

        /// <summary>
        /// Returns 0 for a blank, missing or unreadable path; passed to
        /// LinkedThumbnailStore.TrySave alongside the rendered image.
        /// </summary>
        private static long GetFileLengthOrZero(string resolvedPath)
        {
            if (string.IsNullOrWhiteSpace(resolvedPath) || !File.Exists(resolvedPath))
            {
                return 0L;
            }

            try
            {
                return new FileInfo(resolvedPath).Length;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Strips whitespace and surrounding quotes, expands environment variables such as
        /// %USERPROFILE%, and asks ImageFolderResolver to resolve against this control's document
        /// context with the images folder as an extra root. Failures return an empty string, never
        /// null.
        /// </summary>
        private string ResolveFormationFilePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            string expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            try
            {
                string resolved = ImageFolderResolver.ResolveFilePath(
                    expanded,
                    this,
                    new[] { CollectionDataPathProvider.ImagesFolder });

                // A file URI counts as rooted too, so only a genuinely relative path can arm the
                // retry.
                bool isRootedPath = Path.IsPathRooted(expanded) ||
                    (Uri.TryCreate(expanded, UriKind.Absolute, out Uri uri) && uri.IsFile);
                // Records that a relative path missed because no document folder exists yet;
                // RetryDeferredRelativePathResolution reloads it once the control is parented and
                // has a handle.
                _retryRelativePathWhenParented = isRootedPath == false &&
                    !ImageFolderResolver.HasDocumentFolder(this) &&
                    (string.IsNullOrWhiteSpace(resolved) ||
                     (!File.Exists(resolved) && !System.IO.Directory.Exists(resolved)));

                return resolved ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Idempotent: removing the handlers before adding them lets the same control be enabled
        /// more than once without duplicate drop handling.
        /// </summary>
        private void EnableFileDrop(Control ctrl)
        {
            ctrl.AllowDrop = true;

            ctrl.DragEnter -= onDragEnter;
            ctrl.DragEnter += onDragEnter;

            ctrl.DragDrop -= onDragDrop;
            ctrl.DragDrop += onDragDrop;
        }

        /// <summary>
        /// Offers Copy only for exactly one dropped item that is an existing folder or an existing
        /// file with a supported extension; read-only collections and anything else get None.
        /// </summary>
        private void onDragEnter(object? sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.None;
            if (IsCollectionReadOnly)
            {
                return;
            }

            if (e.Data == null)
                return;

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths == null || paths.Length == 0)
                    return;

                if (paths.Length == 1 && IsValidImageOrFolder(paths[0]))
                    e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// Repeats the DragEnter checks, stores the path in storage form, and opens the fullscreen
        /// editor.
        /// </summary>
        private void onDragDrop(object? sender, DragEventArgs e)
        {
            if (IsCollectionReadOnly)
            {
                return;
            }

            if (e.Data == null)
                return;

            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length != 1)
                return;

            var path = paths[0];
            if (!IsValidImageOrFolder(path))
                return;

            var storedPath = CollectionDataPathProvider.NormalizeForStorage(path);
            // Deferred so the text change and fullscreen entry run after the drop event returns;
            // disposal and read-only state are rechecked at that point.
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed || IsCollectionReadOnly)
                {
                    return;
                }

                val_ExtractedFile.Text = storedPath;
                EnterFormationFullscreen();
            }));
        }

        /// <summary>
        /// A directory qualifies whatever it contains. A file needs a non-empty supported
        /// extension, and any file-system error counts as invalid.
        /// </summary>
        private bool IsValidImageOrFolder(string path)
        {
            try
            {
                if (System.IO.Directory.Exists(path))
                    return true;

                if (!File.Exists(path))
                    return false;

                var ext = Path.GetExtension(path);
                if (string.IsNullOrWhiteSpace(ext))
                    return false;

                return _runtimeSettings.SupportedImageExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses what the picture shows. An empty path removes the linked thumbnail and clears
        /// the picture; a folder shows a cached preview of the folder. Otherwise a stored linked
        /// thumbnail is used if present, and if not the file is resolved and a background job
        /// generates one, after which this method runs again and takes the linked-thumbnail branch.
        /// </summary>
        private void LoadImageFromPath(string path)
        {
            lbl_ImageStatus.Text = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
            {
                var formationDrawing = GetSectionOrNull();
                if (formationDrawing != null && !string.IsNullOrWhiteSpace(formationDrawing.ThumbnailFile))
                {
                    LinkedThumbnailStore.Delete(LinkedThumbnailStore.ThumbnailKind.Formation, formationDrawing.ThumbnailFile);
                    formationDrawing.ThumbnailFile = null;
                    // The ThumbnailFile change is part of the record, so a save is queued.
                    QueueAutoSave(false);
                }

                ReleasePictureBoxImage();
                lbl_ImageStatus.Text = _runtimeSettings.NoImageSelectedText;
                RefreshRenderedImageAfterModeChange();
                return;
            }

            // Thumbnails are sized for the compact preview in the editor UI, and for the picture
            // box in the legacy UI.
            var pictureSize = _formationEditorUiInitialized ? GetFormationRenderedImageTargetSize() : pic_Image.ClientSize;
            if (_isFolderMode)
            {
                try
                {
                    string folderResolved = ResolveFormationFilePath(path);
                    Bitmap folderPreview = ImageThumbnailCache.GetPreviewClone(folderResolved, pictureSize);
                    if (folderPreview != null)
                    {
                        // The new image is assigned before the old one is disposed, so the picture
                        // box never refers to a disposed bitmap.
                        Image oldFolderImage = pic_Image.Image;
                        pic_Image.Image = folderPreview;
                        _magnifier.SourceImage = folderPreview;
                        lbl_ImageStatus.Text = Path.GetFileName(folderResolved);
                        _currentDisplayedResolvedPath = folderResolved;
                        oldFolderImage?.Dispose();
                        UpdateNoImageOverlay();
                        pic_Image.Invalidate();
                        RefreshRenderedImageAfterModeChange();
                        return;
                    }
                }
                catch
                {
                }
            }

            var asset = GetSectionOrNull();
            var linkedThumb = LinkedThumbnailStore.TryLoad(LinkedThumbnailStore.ThumbnailKind.Formation, asset?.ThumbnailFile, pictureSize, null, false);
            if (linkedThumb != null)
            {
                Image oldImage = pic_Image.Image;
                pic_Image.Image = linkedThumb;
                _magnifier.SourceImage = linkedThumb;
                lbl_ImageStatus.Text = Path.GetFileName(path.Trim().Trim('"'));
                // The displayed path is cleared here, so HasRealFormationDrawing stays false while
                // only a stored thumbnail is on screen.
                _currentDisplayedResolvedPath = null;
                _currentDisplayedLastWriteUtc = DateTime.MinValue;
                oldImage?.Dispose();
                UpdateNoImageOverlay();
                pic_Image.Invalidate();
                RefreshRenderedImageAfterModeChange();
                return;
            }

            try
            {
                string resolved = ResolveFormationFilePath(path);
                if (!File.Exists(resolved))
                {
                    ReleasePictureBoxImage();
                    lbl_ImageStatus.Text = string.Format(_runtimeSettings.NotFoundFormat, resolved);
                    RefreshRenderedImageAfterModeChange();
                    return;
                }

                // The picture is emptied while the thumbnail is generated, so the no-image overlay
                // and the "Generating thumbnail…" status show in the meantime.
                ReleasePictureBoxImage();
                _currentDisplayedResolvedPath = resolved;
                _currentDisplayedLastWriteUtc = DateTime.MinValue;
                lbl_ImageStatus.Text = "Generating thumbnail… " + Path.GetFileName(resolved);
                RefreshRenderedImageAfterModeChange();
                QueueFormationThumbnailGeneration(path, resolved, pictureSize);
            }
            catch (Exception ex)
            {
                ReleasePictureBoxImage();
                lbl_ImageStatus.Text = string.Format(_runtimeSettings.ErrorFormat, ex.Message);
                RefreshRenderedImageAfterModeChange();
            }
        }

        /// <summary>
        /// Ensures the asset has a thumbnail file name (queuing a save when one is created), then
        /// writes the thumbnail on a worker thread. Back on the UI thread it reloads only if the
        /// job succeeded, the record is the same instance, and the text box still holds the stored
        /// path (trimmed, case-insensitive).
        /// </summary>
        private void QueueFormationThumbnailGeneration(string storedSourcePath, string resolvedSourcePath, Size targetSize)
        {
            var modelAtQueue = Model;
            var asset = GetSectionOrNull() ?? GetOrCreateSection();
            if (modelAtQueue == null || asset == null)
                return;

            if (string.IsNullOrWhiteSpace(asset.ThumbnailFile))
            {
                asset.ThumbnailFile = LinkedThumbnailStore.CreateFileName(LinkedThumbnailStore.ThumbnailKind.Formation);
                QueueAutoSave(false);
            }

            string linkedFileName = asset.ThumbnailFile;
            // The key combines source and target name, so editing to a different file or thumbnail
            // name starts a new job while a duplicate request is dropped.
            string generationKey = resolvedSourcePath + "|" + linkedFileName;

            if (string.Equals(_formationThumbnailGenerationKey, generationKey, StringComparison.OrdinalIgnoreCase))
                return;

            _formationThumbnailGenerationKey = generationKey;

            // The result is discarded deliberately; the continuation handles completion, and a
            // faulted task simply fails the RanToCompletion test.
            _ = Task.Run(() => LinkedThumbnailStore.TrySaveFromFile(
                    LinkedThumbnailStore.ThumbnailKind.Formation,
                    resolvedSourcePath,
                    linkedFileName,
                    targetSize,
                    out _))
                .ContinueWith(task =>
                {
                    // This check runs on a thread-pool thread. The BeginInvoke below is wrapped in
                    // try because the handle can still be destroyed in between.
                    if (IsDisposed || !IsHandleCreated)
                    {
                        return;
                    }

                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            // The key is cleared only if no newer job has replaced it, so a later
                            // request for the same source can run again.
                            if (string.Equals(_formationThumbnailGenerationKey, generationKey, StringComparison.OrdinalIgnoreCase))
                            {
                                _formationThumbnailGenerationKey = null;
                            }

                            // Reloading goes through LoadImageFromPath, which now finds the linked
                            // thumbnail; a failed save does not reload, so there is no retry loop.
                            if (task.Status == TaskStatus.RanToCompletion && task.Result && ReferenceEquals(Model, modelAtQueue))
                            {
                                if (string.Equals(val_ExtractedFile.Text?.Trim(), storedSourcePath.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    LoadImageFromPath(storedSourcePath);
                                }
                            }
                        }));
                    }
                    catch
                    {
                    }
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// Detaches the image before disposing it and resets the magnifier and displayed-path
        /// state, so nothing can paint or edit a disposed bitmap or a stale path.
        /// </summary>
        private void ReleasePictureBoxImage()
        {
            var oldImg = pic_Image.Image;
            if (oldImg != null)
            {
                pic_Image.Image = null;
                oldImg.Dispose();
            }

            _magnifier.SourceImage = null;
            _magnifier.Visible = false;
            _currentDisplayedResolvedPath = null;
            _currentDisplayedLastWriteUtc = DateTime.MinValue;
            UpdateNoImageOverlay();
        }

        /// <summary>
        /// After the picture changes, the editor UI refreshes its compact preview or fullscreen
        /// editor, while the legacy UI re-runs whichever layout matches the hover state.
        /// </summary>
        private void RefreshRenderedImageAfterModeChange()
        {
            if (_formationEditorUiInitialized)
            {
                RefreshPersistentScaleBarFromControls();
                return;
            }

            if (_isHovering)
            {
                UpdateSmallLayout();
                if (pic_Image.Image != null)
                    UpdateMagnifierPosition();
            }
            else
            {
                UpdateFullAutoLayout();
            }
        }

        /// <summary>
        /// Shows the centred message over an empty picture, coloured from the active theme palette
        /// when there is one and gray text otherwise.
        /// </summary>
        private void UpdateNoImageOverlay()
        {
            bool hasImage = pic_Image.Image != null;

            if (lbl_NoImageMessage == null || lbl_NoImageMessage.IsDisposed)
                return;

            lbl_NoImageMessage.Visible = !hasImage;

            if (!hasImage)
            {
                lbl_NoImageMessage.Text = "No stratigraphy image selected.\r\nDrag and drop an image into this panel.";
                if (ApplicationThemeManager.TryGetActivePalette(out ThemePalette formationPalette1))
                {
                    lbl_NoImageMessage.ForeColor = formationPalette1.SecondaryText;
                }
                else
                {
                    lbl_NoImageMessage.ForeColor = SystemColors.GrayText;
                }
                lbl_NoImageMessage.Bounds = new Rectangle(0, 0, pic_Image.ClientSize.Width, pic_Image.ClientSize.Height);
                lbl_NoImageMessage.BringToFront();
            }
        }


        #region === Initial UI Component ===

        /// <summary>
        /// Builds the legacy controls and reads its sizes, ranges and texts from _runtimeSettings.
        /// The scale-value maximum is Units.Length × StepsPerUnit, and the slider value is
        /// converted through ApplyScaleTrackValue before its handler is attached. Both slider
        /// handlers ignore changes while _loadingUiFromModel is set. The magnifier is added to this
        /// control rather than to the picture, so it can extend past the picture's bounds. Hover
        /// tracking and file drop are hooked at the end, over every child present at that point.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            pic_Image = new PictureBox();
            lbl_ImageStatus = new Label();
            lbl_ExtractedFile = new Label();
            val_ExtractedFile = new TextBox();
            btn_BrowseImage = new Button();
            trk_ScaleValue = new TrackBar();
            trk_ScaleLength = new TrackBar();
            SectionTitle = new Label();

            SuspendLayout();
            //
            // pic_Image
            //
            pic_Image.BorderStyle = BorderStyle.None;
            pic_Image.SizeMode = PictureBoxSizeMode.Zoom;
            pic_Image.TabStop = false;

            _magnifier = new ZoomPreviewControl
            {
                Visible = false,
                Size = new Size(_runtimeSettings.MagnifierSize, _runtimeSettings.MagnifierSize)
            };
            Controls.Add(_magnifier);
            _magnifier.BringToFront();
            pic_Image.MouseMove += pic_Image_MouseMove;
            pic_Image.MouseEnter += pic_Image_MouseEnter;
            pic_Image.MouseLeave += pic_Image_MouseLeave;

            pic_Image.Paint += pic_Image_Paint;
            pic_Image.Resize += (s, e) => pic_Image.Invalidate();

            //
            // trk_ScaleValue
            //
            trk_ScaleValue.AutoSize = false;
            trk_ScaleValue.Height = _runtimeSettings.TrackBarControlHeight;
            trk_ScaleValue.Minimum = _runtimeSettings.ScaleValueMinimum;
            trk_ScaleValue.Maximum = (_units.Length * _runtimeSettings.StepsPerUnit);
            trk_ScaleValue.Value = _runtimeSettings.ScaleValueDefault;
            trk_ScaleValue.SmallChange = _runtimeSettings.ScaleValueSmallChange;
            trk_ScaleValue.LargeChange = _runtimeSettings.ScaleValueLargeChange;
            trk_ScaleValue.TickFrequency = _runtimeSettings.ScaleValueTickFrequency;
            trk_ScaleValue.TickStyle = _runtimeSettings.TrackBarTickStyle;
            trk_ScaleValue.RightToLeft = _runtimeSettings.TrackBarRightToLeft;
            trk_ScaleValue.Size = new Size(_runtimeSettings.TrackBarDefaultWidth, _runtimeSettings.TrackBarDefaultHeight);
            ApplyScaleTrackValue(trk_ScaleValue.Value);
            trk_ScaleValue.ValueChanged += (s, e) =>
            {
                if (_loadingUiFromModel)
                {
                    return;
                }
                ApplyScaleTrackValue(trk_ScaleValue.Value);
                trk_ScaleLength.Enabled = !IsCollectionReadOnly && _showScaleBar;
                pic_Image.Invalidate();
            };
            //
            // trk_ScaleLength
            //
            trk_ScaleLength.AutoSize = false;
            trk_ScaleLength.Height = _runtimeSettings.TrackBarControlHeight;
            trk_ScaleLength.Minimum = _runtimeSettings.MinScaleBarPx;
            trk_ScaleLength.Maximum = _runtimeSettings.MaxScaleBarPx;
            trk_ScaleLength.Value = Math.Max(_runtimeSettings.MinScaleBarPx, Math.Min(_runtimeSettings.MaxScaleBarPx, _currentBarPixels));
            trk_ScaleLength.SmallChange = _runtimeSettings.ScaleLengthSmallChange;
            trk_ScaleLength.LargeChange = _runtimeSettings.ScaleLengthLargeChange;
            trk_ScaleLength.TickFrequency = _runtimeSettings.ScaleLengthTickFrequency;
            trk_ScaleLength.TickStyle = _runtimeSettings.TrackBarTickStyle;
            trk_ScaleLength.RightToLeft = _runtimeSettings.TrackBarRightToLeft;
            trk_ScaleLength.Enabled = !IsCollectionReadOnly && _showScaleBar;
            trk_ScaleLength.ValueChanged += (s, e) =>
            {
                if (_loadingUiFromModel)
                {
                    return;
                }
                _currentBarPixels = trk_ScaleLength.Value;
                pic_Image.Invalidate();
            };

            //
            // lbl_ImageStatus
            //
            lbl_ImageStatus.AutoSize = true;

            //
            // lbl_ExtractedFile
            //
            lbl_ExtractedFile.AutoSize = true;
            lbl_ExtractedFile.Text = _runtimeSettings.ImageFileLabelText;

            //
            // btn_BrowseImage
            //
            btn_BrowseImage.Text = _runtimeSettings.BrowseButtonText;
            btn_BrowseImage.Padding = _runtimeSettings.BrowseButtonPadding;
            btn_BrowseImage.Margin = _runtimeSettings.BrowseButtonMargin;
            btn_BrowseImage.FlatStyle = _runtimeSettings.BrowseButtonFlatStyle;

            btn_BrowseImage.Click += btn_BrowseImage_Click;


            lbl_NoImageMessage = new Label
            {
                Text = "No stratigraphy image selected.\r\nDrag and drop an image into this panel.",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                ForeColor = _runtimeSettings.NoImageOverlayForeColor,
                Font = new Font(_runtimeSettings.NoImageOverlayFontFamily, _runtimeSettings.NoImageOverlayFontSize, FontStyle.Regular),
                Padding = new Padding(20),
                Visible = true,
            };
            ApplicationThemeManager.PreserveCustomAppearance(lbl_NoImageMessage);

            pic_Image.Controls.Add(lbl_NoImageMessage);
            lbl_NoImageMessage.BringToFront();

            pic_Image.Resize += (s, e) =>
            {
                lbl_NoImageMessage.Bounds = new Rectangle(0, 0, pic_Image.ClientSize.Width, pic_Image.ClientSize.Height);
            };
            lbl_NoImageMessage.Bounds = new Rectangle(0, 0, pic_Image.ClientSize.Width, pic_Image.ClientSize.Height);


            //
            // SectionTitle
            //
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            Controls.Add(SectionTitle);
            SetToolTip(components, SectionTitle, SectionTitle.Name);
            //
            // ImageAssetControl
            //
            Controls.AddRange(new Control[] {
                pic_Image,
                lbl_ImageStatus,
                trk_ScaleValue, trk_ScaleLength,
                lbl_ExtractedFile,
                val_ExtractedFile,
                btn_BrowseImage
            });
            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : pic_Image.ClientSize.Height);
            BorderStyle = BorderStyle.None;

            HookHoverSmart(this);
            EnableFileDrop(this);
            EnableFileDrop(pic_Image);
            EnableFileDrop(val_ExtractedFile);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Runtime-only upgrade to the editor UI. It creates the fullscreen host, header button, a
        /// toolbar holding a file row and a collapsible scale row, an editor host panel, and a
        /// compact preview with an empty-state label. The legacy file controls, status label and
        /// track bars move into the toolbar rows, and pic_Image stays hidden, serving only as the
        /// image holder.
        /// </summary>
        private void InitializeUiExtensions()
        {
            if (_formationEditorUiInitialized || IsDesignerOnly())
            {
                return;
            }

            // Set before any control is built, so layout calls raised during this setup already
            // route to UpdateFormationEditorLayout.
            _formationEditorUiInitialized = true;
            // RestoreFormationEditorScreen is handed to the host as its restore callback, so
            // leaving fullscreen by any route runs the same teardown.
            _formationFullscreenSession = new FullscreenHost(this, "Formation Drawing", RestoreFormationEditorScreen);
            _formationFullscreenSession.FullscreenShown += formationFullscreenSession_FullscreenShown;

            // Created in components so it is disposed with them; DisposeFormationEditorUi also
            // disposes it explicitly.
            _formationToolTip = new ToolTip(components)
            {
                AutoPopDelay = 8000,
                InitialDelay = 350,
                ReshowDelay = 100,
                ShowAlways = true
            };

            SectionTitle.Text = string.IsNullOrWhiteSpace(SectionTitle.Text) ? "Formation Drawing" : SectionTitle.Text;
            UserControlTitleBarStyleManager.RegisterSection(this, SectionTitle, null);

            _btnFormationFullscreen = UserControlHeaderButtonStyleManager.CreateFullScreenButton(
                "btnFormationDrawingFullscreen",
                "Full-screen formation drawing editor");
            _btnFormationFullscreen.Click += (_, __) => EnterOrLeaveFormationFullscreen();
            _formationToolTip.SetToolTip(_btnFormationFullscreen, ToolTipTextFormatter.Wrap(
                "Enter or leave the full-screen formation drawing editor.",
                72));
            CollectionReadOnlyUi.MarkViewOnly(_btnFormationFullscreen);
            Controls.Add(_btnFormationFullscreen);

            _btnFormationPrint = new Button
            {
                Name = "btnFormationDrawingPrint",
                Text = "Print",
                AutoSize = true,
                MinimumSize = new Size(76, 30),
                Anchor = AnchorStyles.None
            };
            _btnFormationPrint.Click += (_, __) => PrintCurrentFormationDrawing();
            _formationToolTip.SetToolTip(_btnFormationPrint, ToolTipTextFormatter.Wrap(
                "Print the current annotated formation drawing.",
                72));
            CollectionReadOnlyUi.MarkViewOnly(_btnFormationPrint);

            _btnFormationClear = new Button
            {
                Name = "btnFormationDrawingClear",
                Text = "Clear",
                AutoSize = true,
                MinimumSize = new Size(76, 30),
                Anchor = AnchorStyles.None
            };
            _btnFormationClear.Click += (_, __) => ClearFormationDrawing();
            _formationToolTip.SetToolTip(_btnFormationClear, ToolTipTextFormatter.Wrap(
                "Remove the formation drawing and leave full-screen mode.",
                72));

            _btnFormationScaleOptions = new Button
            {
                Name = "btnFormationDrawingScaleOptions",
                Text = "Scale...",
                AutoSize = true,
                MinimumSize = new Size(82, 30),
                Anchor = AnchorStyles.None
            };
            _btnFormationScaleOptions.Click += (_, __) => ToggleFormationScaleOptions();
            _formationToolTip.SetToolTip(_btnFormationScaleOptions, ToolTipTextFormatter.Wrap(
                "Show or hide scale-bar calibration controls.",
                72));

            _formationToolbar = new Panel
            {
                Name = "pnlFormationDrawingFullscreenToolbar",
                Visible = false,
                BackColor = SystemColors.Control,
                Padding = new Padding(10, 8, 10, 6)
            };

            // Seven columns: label, text box (all spare width), browse button (42 px), Scale
            // button, an 8 px spacer, Print and Clear.
            _formationFileRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 36,
                ColumnCount = 7,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            _formationFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _formationFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _formationFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42f));
            _formationFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _formationFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8f));
            _formationFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _formationFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            lbl_ExtractedFile.AutoSize = true;
            lbl_ExtractedFile.Anchor = AnchorStyles.Left;
            lbl_ExtractedFile.Margin = new Padding(0, 0, 8, 0);

            val_ExtractedFile.Dock = DockStyle.Fill;
            val_ExtractedFile.Margin = new Padding(0, 3, 6, 3);

            btn_BrowseImage.Dock = DockStyle.Fill;
            btn_BrowseImage.Margin = new Padding(0, 3, 0, 3);

            _btnFormationScaleOptions.Margin = new Padding(6, 3, 0, 3);
            _btnFormationPrint.Margin = new Padding(0, 3, 6, 3);
            _btnFormationClear.Margin = new Padding(0, 3, 0, 3);

            // Each moved control is detached from its current parent before being placed in its
            // new cell.
            RemoveParent(lbl_ExtractedFile, _formationFileRow);
            RemoveParent(val_ExtractedFile, _formationFileRow);
            RemoveParent(btn_BrowseImage, _formationFileRow);
            _formationFileRow.Controls.Add(lbl_ExtractedFile, 0, 0);
            _formationFileRow.Controls.Add(val_ExtractedFile, 1, 0);
            _formationFileRow.Controls.Add(btn_BrowseImage, 2, 0);
            _formationFileRow.Controls.Add(_btnFormationScaleOptions, 3, 0);
            // Column 4 is intentionally left empty and serves as the fixed gap before Print.
            _formationFileRow.Controls.Add(_btnFormationPrint, 5, 0);
            _formationFileRow.Controls.Add(_btnFormationClear, 6, 0);

            _lblFormationScaleValue = new Label
            {
                AutoSize = true,
                Text = "Scale value",
                Margin = new Padding(0, 9, 4, 0)
            };
            _lblFormationScaleLength = new Label
            {
                AutoSize = true,
                Text = "Scale length",
                Margin = new Padding(14, 9, 4, 0)
            };

            _formationScaleRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };

            lbl_ImageStatus.AutoSize = true;
            lbl_ImageStatus.Margin = new Padding(0, 9, 18, 0);

            trk_ScaleValue.Width = 180;
            trk_ScaleValue.Height = 30;
            trk_ScaleValue.Margin = new Padding(0, 2, 0, 0);

            trk_ScaleLength.Width = 180;
            trk_ScaleLength.Height = 30;
            trk_ScaleLength.Margin = new Padding(0, 2, 0, 0);

            RemoveParent(lbl_ImageStatus, _formationScaleRow);
            RemoveParent(trk_ScaleValue, _formationScaleRow);
            RemoveParent(trk_ScaleLength, _formationScaleRow);
            _formationScaleRow.Controls.Add(lbl_ImageStatus);
            _formationScaleRow.Controls.Add(_lblFormationScaleValue);
            _formationScaleRow.Controls.Add(trk_ScaleValue);
            _formationScaleRow.Controls.Add(_lblFormationScaleLength);
            _formationScaleRow.Controls.Add(trk_ScaleLength);

            // The Fill-docked scale row is added before the Top-docked file row, so the file row
            // claims the top strip and the scale row fills the space below it.
            _formationToolbar.Controls.Add(_formationScaleRow);
            _formationToolbar.Controls.Add(_formationFileRow);
            Controls.Add(_formationToolbar);

            _formationEditorHost = new Panel
            {
                Name = "pnlFormationDrawingFullscreenHost",
                Visible = false,
                BackColor = Color.DimGray,
                AllowDrop = true
            };

            _lblFormationEmpty = new Label
            {
                Name = "lblFormationDrawingNoImage",
                Dock = DockStyle.Fill,
                Text = EmptyFormationDrawingMessage,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 12f, FontStyle.Italic),
                BackColor = Color.WhiteSmoke,
                ForeColor = SystemColors.ControlText,
                Cursor = Cursors.Hand,
                AllowDrop = true
            };
            // Clicking the fullscreen empty-state message opens the file picker directly.
            _lblFormationEmpty.Click += (_, __) => BrowseImageFile();
            _formationEditorHost.Controls.Add(_lblFormationEmpty);
            Controls.Add(_formationEditorHost);

            _compactFormationRenderedPreview = new PictureBox
            {
                Name = "picFormationDrawingCompactRenderedPreview",
                Visible = false,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None,
                Cursor = Cursors.Hand,
                TabStop = false,
                AllowDrop = true
            };
            // Clicking the compact preview opens the fullscreen editor.
            _compactFormationRenderedPreview.Click += (_, __) => EnterFormationFullscreen();
            Controls.Add(_compactFormationRenderedPreview);

            _lblCompactFormationEmpty = new Label
            {
                Name = "lblFormationDrawingCompactEmpty",
                Visible = false,
                AutoSize = false,
                Text = "No stratigraphy image selected.\r\nDrag and drop an image into this panel.",
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
                Padding = new Padding(20),
                Cursor = Cursors.Hand,
                AllowDrop = true
            };
            _lblCompactFormationEmpty.Click += (_, __) => BrowseImageFile();
            ApplicationThemeManager.PreserveCustomAppearance(_lblCompactFormationEmpty);
            Controls.Add(_lblCompactFormationEmpty);

            // Every surface of the editor UI accepts the same single file or folder drop,
            // including the title and header button.
            EnableFileDrop(_formationEditorHost);
            EnableFileDrop(_lblFormationEmpty);
            EnableFileDrop(_compactFormationRenderedPreview);
            EnableFileDrop(_lblCompactFormationEmpty);
            EnableFileDrop(_formationToolbar);
            EnableFileDrop(SectionTitle);
            EnableFileDrop(_btnFormationFullscreen);

            // Help buttons added to the control later also become drop targets.
            ControlAdded += formation_ControlAdded;
            pic_Image.Visible = false;
            lbl_NoImageMessage.Text = EmptyFormationDrawingMessage;
            lbl_NoImageMessage.TextAlign = ContentAlignment.MiddleCenter;
            lbl_NoImageMessage.Cursor = Cursors.Hand;
            // In compact mode the click first enters fullscreen; if there is still no image to
            // edit, it then opens the picker.
            lbl_NoImageMessage.Click += (_, __) =>
            {
                if (!IsFormationEditorFullscreen)
                {
                    EnterFormationFullscreen();
                }

                if (IsFormationEditorFullscreen && !HasRealFormationDrawing() && pic_Image.Image == null)
                {
                    BrowseImageFile();
                }
            };
            EnableFileDrop(lbl_NoImageMessage);
            // Added after the handlers from InitializeComponent, so they run after
            // ApplyScaleTrackValue has updated the current value, unit and bar length.
            trk_ScaleValue.ValueChanged += (_, __) => UpdateEmbeddedMicroscopeImageEditorOverlay();
            trk_ScaleLength.ValueChanged += (_, __) => UpdateEmbeddedMicroscopeImageEditorOverlay();
            SizeChanged += (_, __) => UpdateFormationEditorLayout();

            UpdateFormationEditorLayout();
        }

        /// <summary>
        /// Detaches the control from any parent other than replacement; the caller then adds it to
        /// replacement itself.
        /// </summary>
        private static void RemoveParent(Control control, Control replacement)
        {
            if (control.Parent != null && control.Parent != replacement)
            {
                control.Parent.Controls.Remove(control);
            }
        }

        private void ToggleFormationScaleOptions()
        {
            _formationScaleExpanded = !_formationScaleExpanded;
            UpdateFormationEditorLayout();
        }

        /// <summary>
        /// The header button toggles fullscreen: leaving goes through RestoreFormationEditorScreen
        /// so edits are rendered back into the compact preview.
        /// </summary>
        private void EnterOrLeaveFormationFullscreen()
        {
            if (IsFormationEditorFullscreen)
            {
                RestoreFormationEditorScreen();
                return;
            }

            EnterFormationFullscreen();
        }

        /// <summary>
        /// Captures the best path to edit before entering fullscreen and aborts if the host
        /// refuses. It then forces the hover state, pauses the slideshow at its current frame, and
        /// lays out the toolbar. The embedded editor itself is built later, in the FullscreenShown
        /// handler.
        /// </summary>
        private void EnterFormationFullscreen()
        {
            if (!_formationEditorUiInitialized || _formationFullscreenSession == null)
            {
                return;
            }

            CaptureCurrentDisplayedResolvedPath();

            if (!_formationFullscreenSession.EnterFullscreen())
            {
                return;
            }

            _isHovering = true;
            _hoverCheckTimer.Stop();
            StopSlideshowAndReset(resetIndex: false);
            UpdateFormationEditorLayout();

            if (!HasRealFormationDrawing() && pic_Image.Image == null)
            {
                // With nothing to edit, focus moves to the path box once the fullscreen transition
                // has finished processing.
                BeginInvoke(new Action(FocusFormationFileTextBox));
            }
        }

        private void CaptureCurrentDisplayedResolvedPath()
        {
            string resolvedPath = GetBestAvailableFormationPathForEditing();
            if (!string.IsNullOrWhiteSpace(resolvedPath))
            {
                _currentDisplayedResolvedPath = resolvedPath;
            }
        }

        /// <summary>
        /// Picks an existing file to edit, in order: the current slideshow frame (index clamped to
        /// 0), the currently displayed path, the asset's stored ExtractedFile, then the text box.
        /// Each candidate must exist on disk; the result is a full path, or null when none
        /// qualifies.
        /// </summary>
        private string GetBestAvailableFormationPathForEditing()
        {
            if (_isFolderMode && _slideshowFiles.Length > 0)
            {
                int index = _slideshowIndex;
                if (index < 0 || index >= _slideshowFiles.Length)
                {
                    index = 0;
                }

                string slideshowPath = _slideshowFiles[index];
                if (File.Exists(slideshowPath))
                {
                    return Path.GetFullPath(slideshowPath);
                }
            }

            if (!string.IsNullOrWhiteSpace(_currentDisplayedResolvedPath) && File.Exists(_currentDisplayedResolvedPath))
            {
                return Path.GetFullPath(_currentDisplayedResolvedPath);
            }

            string assetPath = GetSectionOrNull()?.ExtractedFile;
            string textBoxPath = val_ExtractedFile == null || val_ExtractedFile.IsDisposed ? null : val_ExtractedFile.Text;
            foreach (string candidate in new[] { assetPath, textBoxPath })
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                try
                {
                    string resolved = ResolveFormationFilePath(candidate);
                    if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
                    {
                        return Path.GetFullPath(resolved);
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Runs once the fullscreen window is visible, so the editor is sized to its final host;
        /// eager mode always rebuilds the editor.
        /// </summary>
        private void formationFullscreenSession_FullscreenShown(object sender, EventArgs e)
        {
            if (!IsFormationEditorFullscreen || IsDisposed)
            {
                return;
            }

            CaptureCurrentDisplayedResolvedPath();
            UpdateFormationEditorLayout();
            ShowFormationEditorFullscreen(eagerOverlay: true);
        }

        /// <summary>
        /// Renders the editor's result before the editor is disposed and leaves fullscreen. It then
        /// shows either that render or the best stored preview, lays out compact mode, and paints
        /// synchronously so the preview appears at once, before the slideshow is re-evaluated.
        /// </summary>
        private void RestoreFormationEditorScreen()
        {
            if (_formationFullscreenSession == null)
            {
                return;
            }

            Bitmap renderedImage = CreateEditedFormationRenderedImageBeforeLeave();
            DisposeEmbeddedMicroscopeImageEditor();
            _formationFullscreenSession.ExitFullscreen();
            _isHovering = false;

            if (renderedImage != null)
            {
                SwapCompactFormationRenderedImage(renderedImage);
            }
            else
            {
                LoadCompactFormationPreviewFromAvailableSource();
            }

            UpdateFormationEditorLayout();

            _compactFormationRenderedPreview.Invalidate();
            _compactFormationRenderedPreview.Update();
            UpdateSlideshowTimerState();
        }

        /// <summary>
        /// Single layout routine of the editor UI. Compact mode hides the toolbar and editor host,
        /// sizes the control and shows the preview or empty label under the title. Fullscreen shows
        /// the toolbar above the editor host and updates which controls are visible and enabled for
        /// folder mode and read-only state.
        /// </summary>
        private void UpdateFormationEditorLayout()
        {
            if (!_formationEditorUiInitialized || IsDisposed || _formationEditorApplyingLayout)
            {
                return;
            }

            _formationEditorApplyingLayout = true;
            try
            {
                // The title bar height is never taken as less than 34 pixels.
                int titleHeight = Math.Max(UserControlTitleBarStyleManager.GetEffectiveHeight(null), 34);
                SectionTitle.Visible = true;
                _btnFormationFullscreen.Visible = true;
                _btnFormationFullscreen.Text = IsFormationEditorFullscreen ? "❐" : "⛶";
                UserControlHeaderButtonStyleManager.Apply(_btnFormationFullscreen);
                UserControlHeaderLayoutManager.Normalize(this, SectionTitle);

                pic_Image.Visible = false;
                _compactFormationRenderedPreview.Visible = false;
                _magnifier.Visible = false;

                if (!IsFormationEditorFullscreen)
                {
                    _formationToolbar.Visible = false;
                    _formationScaleRow.Visible = false;
                    _formationEditorHost.Visible = false;
                    SetControlsVisible(false);

                    // The resize is flagged as internal; the resulting OnResize calls back here
                    // and stops at the re-entrancy guard.
                    int desiredHeight = GetDesiredNotFullControlHeight(titleHeight);
                    if (Height != desiredHeight)
                    {
                        _inFullAutoResize = true;
                        try
                        {
                            Height = desiredHeight;
                        }
                        finally
                        {
                            _inFullAutoResize = false;
                        }
                    }

                    // The preview is inset 8 pixels below the title and on each side. For example,
                    // a 520×260 client with a 34-pixel title gives bounds (8, 42, 504, 210).
                    int previewTop = titleHeight + 8;
                    Rectangle previewBounds = new Rectangle(8, previewTop, Math.Max(1, ClientSize.Width - 16), Math.Max(1, ClientSize.Height - previewTop - 8));
                    EnsureFormationImageOptimized(previewBounds.Size);
                    // The edited render takes precedence; otherwise the raw picture image is
                    // shown.
                    Image previewImage = _compactFormationRenderedImage ?? pic_Image.Image;
                    _compactFormationRenderedPreview.Bounds = previewBounds;
                    _compactFormationRenderedPreview.Image = previewImage;
                    _compactFormationRenderedPreview.Visible = previewImage != null;

                    _lblCompactFormationEmpty.Bounds = previewBounds;
                    _lblCompactFormationEmpty.Visible = previewImage == null;
                    if (ApplicationThemeManager.TryGetActivePalette(out ThemePalette formationPalette2))
                    {
                        _lblCompactFormationEmpty.ForeColor = formationPalette2.SecondaryText;
                    }
                    else
                    {
                        _lblCompactFormationEmpty.ForeColor = SystemColors.GrayText;
                    }
                    if (_lblCompactFormationEmpty.Visible)
                    {
                        _lblCompactFormationEmpty.BringToFront();
                    }
                    else
                    {
                        _compactFormationRenderedPreview.BringToFront();
                    }
                    lbl_NoImageMessage.Visible = false;
                    SectionTitle.BringToFront();
                    _btnFormationFullscreen.BringToFront();
                    UserControlHeaderLayoutManager.Normalize(this, SectionTitle);
                    return;
                }

                _lblCompactFormationEmpty.Visible = false;

                _formationToolbar.Visible = true;
                _formationEditorHost.Visible = true;
                SetControlsVisible(true);

                bool showScaleOptions = _formationScaleExpanded && !_isFolderMode;
                // The toolbar is 46 pixels tall with only the file row and 82 pixels with the
                // scale row as well.
                int toolbarHeight = showScaleOptions ? 82 : 46;
                _formationScaleRow.Visible = showScaleOptions;
                _btnFormationScaleOptions.Visible = !_isFolderMode;
                _btnFormationScaleOptions.Text = showScaleOptions ? "Scale ▲" : "Scale...";

                _formationToolbar.Bounds = new Rectangle(0, titleHeight, Math.Max(1, ClientSize.Width), toolbarHeight);
                _formationEditorHost.Bounds = new Rectangle(0, titleHeight + toolbarHeight, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height - titleHeight - toolbarHeight));

                trk_ScaleValue.Visible = !_isFolderMode;
                trk_ScaleLength.Visible = !_isFolderMode;
                _lblFormationScaleValue.Visible = !_isFolderMode;
                _lblFormationScaleLength.Visible = !_isFolderMode;
                val_ExtractedFile.ReadOnly = IsCollectionReadOnly;
                btn_BrowseImage.Enabled = !IsCollectionReadOnly;
                trk_ScaleValue.Enabled = !IsCollectionReadOnly && !_isFolderMode;
                trk_ScaleLength.Enabled = !IsCollectionReadOnly && !_isFolderMode && _showScaleBar;
                // Print needs either an existing source file or a loaded image; Clear also accepts
                // a non-empty path and is disabled for read-only collections.
                _btnFormationPrint.Enabled = HasRealFormationDrawing() || pic_Image.Image != null;
                _btnFormationClear.Enabled = !IsCollectionReadOnly && (!string.IsNullOrWhiteSpace(val_ExtractedFile.Text) || HasRealFormationDrawing() || pic_Image.Image != null);

                _formationToolbar.BringToFront();
                _formationEditorHost.BringToFront();
                SectionTitle.BringToFront();
                _btnFormationFullscreen.BringToFront();
                UserControlHeaderLayoutManager.Normalize(this, SectionTitle);
                UpdateFormationEmptyOverlay();
            }
            finally
            {
                _formationEditorApplyingLayout = false;
            }
        }

        /// <summary>
        /// Replaces any compact render or picture image larger than the target with a downscaled
        /// thumbnail, so large originals are not held at full size in compact mode. 520×220 is
        /// passed to the size policy as the fallback.
        /// </summary>
        private void EnsureFormationImageOptimized(Size targetSize)
        {
            targetSize = ThumbnailImagePolicy.NormalizeTargetSize(targetSize, new Size(520, 220));

            if (_compactFormationRenderedImage != null && (_compactFormationRenderedImage.Width > targetSize.Width || _compactFormationRenderedImage.Height > targetSize.Height))
            {
                Bitmap optimized = ThumbnailCache.CreateThumbnail(_compactFormationRenderedImage, targetSize);
                SwapCompactFormationRenderedImage(optimized);
            }

            var sourceImg = pic_Image.Image;
            if (sourceImg != null && (sourceImg.Width > targetSize.Width || sourceImg.Height > targetSize.Height))
            {
                Bitmap optimizedSource = ThumbnailCache.CreateThumbnail(sourceImg, targetSize);
                // The compact preview may be showing this very bitmap, so it is detached before
                // the bitmap is disposed.
                if (ReferenceEquals(_compactFormationRenderedPreview.Image, sourceImg))
                {
                    _compactFormationRenderedPreview.Image = null;
                }
                pic_Image.Image = optimizedSource;
                _magnifier.SourceImage = optimizedSource;
                sourceImg.Dispose();
            }
        }

        /// <summary>
        /// Height for compact mode: at least the title plus max(160, DefaultImageHeight) plus 16
        /// (34 + 220 + 16 = 270 by default). It rises to _Height when _fix_Height is set, and
        /// otherwise to the current Height, so this computation never shrinks the control.
        /// </summary>
        private int GetDesiredNotFullControlHeight(int titleHeight)
        {
            int imageDisplayHeight = Math.Max(160, _runtimeSettings.DefaultImageHeight);
            int desiredHeight = titleHeight + imageDisplayHeight + 16;

            if (_fix_Height && _Height > titleHeight)
            {
                desiredHeight = Math.Max(desiredHeight, _Height);
            }
            else if (!_fix_Height && Height > titleHeight)
            {
                desiredHeight = Math.Max(desiredHeight, Height);
            }

            return desiredHeight;
        }

        /// <summary>
        /// Called after the picture changes in the editor UI. Fullscreen drops the compact render
        /// and rebuilds the editor from the new source; compact mode takes a cached thumbnail of
        /// the displayed path, or clears the preview when no picture is loaded.
        /// </summary>
        private void RefreshPersistentScaleBarFromControls()
        {
            UpdateEditableFormationImageFileContextIfNeeded();

            if (!_formationEditorUiInitialized)
            {
                return;
            }

            if (IsFormationEditorFullscreen)
            {
                DisposeCompactFormationRenderedImage();
                ShowFormationEditorFullscreen(eagerOverlay: true);
            }
            else
            {
                Bitmap source = pic_Image.Image != null ? ThumbnailCache.GetThumbnail(_currentDisplayedResolvedPath, FormationThumbnailCategory, GetFormationRenderedImageTargetSize(), true) : null;
                SwapCompactFormationRenderedImage(source);
            }

            UpdateFormationEditorLayout();
        }

        /// <summary>
        /// Returns a new bitmap owned by the caller: a copy of the retained edited source when it
        /// still matches the displayed path, otherwise the best available file read from disk. It
        /// returns null when nothing readable exists.
        /// </summary>
        private Bitmap CreateCurrentEditedFormationImageSnapshot()
        {
            UpdateEditableFormationImageFileContextIfNeeded();

            if (_editedFormationFullResolutionSource != null)
            {
                try
                {
                    return new Bitmap(_editedFormationFullResolutionSource);
                }
                catch
                {
                    DisposeEditedFormationSource();
                }
            }

            if (string.IsNullOrWhiteSpace(_currentDisplayedResolvedPath) || !File.Exists(_currentDisplayedResolvedPath))
            {
                _currentDisplayedResolvedPath = GetBestAvailableFormationPathForEditing();
            }

            if (string.IsNullOrWhiteSpace(_currentDisplayedResolvedPath))
            {
                return null;
            }

            try
            {
                if (!File.Exists(_currentDisplayedResolvedPath))
                {
                    return null;
                }

                // The stream allows other readers, writers and deletion, and new Bitmap(img)
                // copies the pixels, so the file is not locked once the stream closes.
                using (var fs = new FileStream(_currentDisplayedResolvedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var img = Image.FromStream(fs, useEmbeddedColorManagement: true, validateImageData: false))
                {
                    return new Bitmap(img);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Takes ownership of newSource and ties it to the currently displayed path.
        /// </summary>
        private void SwapEditedFormationSource(Bitmap newSource)
        {
            DisposeEditedFormationSource();

            _editedFormationFullResolutionSource = newSource;
            _editedFormationFullResolutionSourcePath = _currentDisplayedResolvedPath;
        }

        /// <summary>
        /// Drops the retained edited source when no path is displayed or the displayed path differs
        /// (case-insensitively) from the one it was made from.
        /// </summary>
        private void UpdateEditableFormationImageFileContextIfNeeded()
        {
            if (_editedFormationFullResolutionSource == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(_currentDisplayedResolvedPath) &&
                string.Equals(_editedFormationFullResolutionSourcePath, _currentDisplayedResolvedPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            DisposeEditedFormationSource();
        }

        private void DisposeEditedFormationSource()
        {
            _editedFormationFullResolutionSource?.Dispose();
            _editedFormationFullResolutionSource = null;
            _editedFormationFullResolutionSourcePath = null;
        }

        private bool HasRealFormationDrawing()
        {
            if (string.IsNullOrWhiteSpace(_currentDisplayedResolvedPath))
            {
                return false;
            }

            try
            {
                return File.Exists(_currentDisplayedResolvedPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the fullscreen "no image" message only when there is neither a live embedded
        /// editor nor an existing source file.
        /// </summary>
        private void UpdateFormationEmptyOverlay()
        {
            if (!_formationEditorUiInitialized)
            {
                return;
            }

            bool hasRealDrawing = (_embeddedFormationEditor != null && !_embeddedFormationEditor.IsDisposed) || HasRealFormationDrawing();

            _lblFormationEmpty.Visible = !hasRealDrawing;
            if (hasRealDrawing)
            {
                _lblFormationEmpty.SendToBack();
            }
            else
            {
                _lblFormationEmpty.BringToFront();
            }
        }

        /// <summary>
        /// Builds the embedded annotated editor from a fresh snapshot. A live editor is kept and
        /// only refreshed unless eagerOverlay is set. Without a snapshot only the empty message
        /// shows. A missing record or section throws InvalidOperationException.
        /// </summary>
        private void ShowFormationEditorFullscreen(bool eagerOverlay)
        {
            if (!IsFormationEditorFullscreen || _formationEditorHost.IsDisposed)
            {
                return;
            }

            if (_embeddedFormationEditor != null && !_embeddedFormationEditor.IsDisposed && !eagerOverlay)
            {
                UpdateEmbeddedMicroscopeImageEditorOverlay();
                UpdateFormationEmptyOverlay();
                return;
            }

            DisposeEmbeddedMicroscopeImageEditor();

            Bitmap bitmap = CreateCurrentEditedFormationImageSnapshot();
            if (bitmap == null)
            {
                UpdateFormationEmptyOverlay();
                return;
            }

            ScaleRatios ratios = GetFormationTextArguments();
            _embeddedFormationEditor = new AnnotatedImagePreviewForm(
                bitmap,
                Model ?? throw new InvalidOperationException("The specimen record must be loaded before opening the image editor."),
                GetSectionOrNull() ?? throw new InvalidOperationException("The formation drawing image asset must be loaded before opening the image editor."),
                "Formation drawing",
                BuildFormationCreditText(),
                Environment.UserName,
                !_isFolderMode && _showScaleBar,
                ratios.WidthRatio,
                ratios.HeightRatio,
                ratios.FontSizeRatio,
                ratios.Outline1Ratio,
                ratios.Outline2Ratio,
                ratios.TextOutlineOffsetRatio,
                ratios.MarginRatio,
                ratios.TextGapRatio,
                BuildCurrentFormationScaleBarLabel(),
                _currentDisplayedResolvedPath,
                IsCollectionReadOnly);
            _embeddedFormationEditor.ConfigureAsEmbeddedPanel();
            _formationEditorHost.Controls.Add(_embeddedFormationEditor);
            _embeddedFormationEditor.Dock = DockStyle.Fill;
            _embeddedFormationEditor.Bounds = _formationEditorHost.ClientRectangle;
            _embeddedFormationEditor.BringToFront();
            _embeddedFormationEditor.Show();
            _embeddedFormationEditor.PerformLayout();
            EnableMicroscopeEditorFileDrop(_embeddedFormationEditor);
            _embeddedFormationEditor.ApplyReadOnlyMode(IsCollectionReadOnly);

            UpdateFormationEmptyOverlay();
        }

        /// <summary>
        /// Walks the editor's control tree depth-first without recursion and makes every control a
        /// drop target. Children are copied before hooking and pushed in reverse, so the first
        /// child is handled first, and the visited set skips any control reached twice.
        /// </summary>
        private void EnableMicroscopeEditorFileDrop(Control root)
        {
            var stack = new Stack<Control>();
            var visited = new HashSet<Control>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var control = stack.Pop();
                if (control.IsDisposed || !visited.Add(control))
                {
                    continue;
                }

                var children = new Control[control.Controls.Count];
                control.Controls.CopyTo(children, 0);
                EnableFileDrop(control);
                for (var index = children.Length - 1; index >= 0; index--)
                {
                    var child = children[index];
                    if (!child.IsDisposed)
                    {
                        stack.Push(child);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the current scale-bar visibility, ratios and label to a live editor; called
        /// whenever either slider changes.
        /// </summary>
        private void UpdateEmbeddedMicroscopeImageEditorOverlay()
        {
            if (_embeddedFormationEditor == null || _embeddedFormationEditor.IsDisposed)
            {
                return;
            }

            ScaleRatios taSettings = GetFormationTextArguments();
            _embeddedFormationEditor.ApplyScaleBarSettings(
                !_isFolderMode && _showScaleBar,
                taSettings.WidthRatio,
                taSettings.HeightRatio,
                taSettings.FontSizeRatio,
                taSettings.Outline1Ratio,
                taSettings.Outline2Ratio,
                taSettings.TextOutlineOffsetRatio,
                taSettings.MarginRatio,
                taSettings.TextGapRatio,
                BuildCurrentFormationScaleBarLabel());
        }

        /// <summary>
        /// Asks the editor to reload its preview state before removing and disposing it. Errors
        /// during teardown are swallowed, and the field is always cleared.
        /// </summary>
        private void DisposeEmbeddedMicroscopeImageEditor()
        {
            if (_embeddedFormationEditor == null)
            {
                return;
            }

            try
            {
                _embeddedFormationEditor.ReloadPreviewState();
                _formationEditorHost.Controls.Remove(_embeddedFormationEditor);
                _embeddedFormationEditor.Dispose();
            }
            catch
            {
            }
            finally
            {
                _embeddedFormationEditor = null;
            }
        }

        /// <summary>
        /// Collects the editor's results before it is torn down. The cropped full-resolution render
        /// is saved to the linked thumbnail store (queuing a record save), and the unannotated
        /// source is kept as the edited source for later sessions. It returns a compact-sized
        /// thumbnail of the render, or null when there is no editor or anything fails.
        /// </summary>
        private Bitmap CreateEditedFormationRenderedImageBeforeLeave()
        {
            if (_embeddedFormationEditor == null || _embeddedFormationEditor.IsDisposed)
            {
                return null;
            }

            Bitmap fullResolutionEditedImage = null;
            Bitmap renderedImage = null;
            Bitmap renderedThumbnail = null;
            try
            {
                _embeddedFormationEditor.ReloadPreviewState();

                fullResolutionEditedImage = _embeddedFormationEditor.GetCroppedRenderedBitmap();
                // In folder mode the source copy is not kept, so a later session reopens the
                // slideshow file instead.
                if (!_isFolderMode)
                {
                    renderedImage = _embeddedFormationEditor.GetSourceBitmapCopy();
                }

                if (renderedImage != null)
                {
                    SwapEditedFormationSource(renderedImage);
                    // Ownership has passed to _editedFormationFullResolutionSource, so the local
                    // is cleared to keep the finally block from disposing it.
                    renderedImage = null;
                    Bitmap optimizedPreview = ThumbnailCache.CreateThumbnail(_editedFormationFullResolutionSource, GetFormationRenderedImageTargetSize());
                    Image oldImage = pic_Image.Image;
                    pic_Image.Image = optimizedPreview;
                    _magnifier.SourceImage = pic_Image.Image;
                    if (oldImage != null)
                    {
                        oldImage.Dispose();
                    }
                }

                if (fullResolutionEditedImage != null)
                {
                    Size targetSize = GetFormationRenderedImageTargetSize();
                    CalteMex.Entities.ImageAsset formationDrawing = GetOrCreateSection();
                    if (formationDrawing != null && LinkedThumbnailStore.TrySave(LinkedThumbnailStore.ThumbnailKind.Formation, fullResolutionEditedImage, formationDrawing.ThumbnailFile, targetSize, out string savedFileName, GetFileLengthOrZero(_currentDisplayedResolvedPath)))
                    {
                        formationDrawing.ThumbnailFile = savedFileName;
                        // Stale compact thumbnails of the source path are removed so the next
                        // lookup does not show the pre-edit image.
                        ThumbnailCache.RemoveThumbnails(_currentDisplayedResolvedPath, FormationThumbnailCategory);
                        QueueAutoSave(false);
                    }
                    renderedThumbnail = ThumbnailCache.CreateThumbnail(fullResolutionEditedImage, targetSize);
                }

                return renderedThumbnail;
            }
            catch
            {
                renderedThumbnail?.Dispose();
                return null;
            }
            finally
            {
                fullResolutionEditedImage?.Dispose();
                renderedImage?.Dispose();
            }
        }

        /// <summary>
        /// Uses the compact preview's client size once it is larger than 1×1; before layout it
        /// falls back to ControlWidth × DefaultImageHeight, 520×220 by default.
        /// </summary>
        private Size GetFormationRenderedImageTargetSize()
        {
            Size size = _compactFormationRenderedPreview != null && !_compactFormationRenderedPreview.IsDisposed
                ? _compactFormationRenderedPreview.ClientSize
                : Size.Empty;
            if (size.Width > 1 && size.Height > 1)
            {
                return size;
            }

            return new Size(
                Math.Max(1, _runtimeSettings.ControlWidth),
                Math.Max(1, _runtimeSettings.DefaultImageHeight));
        }

        /// <summary>
        /// Tries the linked thumbnail store first, then the shared cache for the displayed path;
        /// when both miss, the current compact image is left unchanged.
        /// </summary>
        private void LoadCompactFormationPreviewFromAvailableSource()
        {
            var asset = GetSectionOrNull();
            Bitmap preview = LinkedThumbnailStore.TryLoad(LinkedThumbnailStore.ThumbnailKind.Formation, asset?.ThumbnailFile, GetFormationRenderedImageTargetSize(), _currentDisplayedResolvedPath, true)
                ?? ThumbnailCache.GetThumbnail(_currentDisplayedResolvedPath, FormationThumbnailCategory, GetFormationRenderedImageTargetSize(), true);
            if (preview != null)
            {
                SwapCompactFormationRenderedImage(preview);
            }
        }

        /// <summary>
        /// Takes ownership of newImage (which may be null) and shows it before disposing the
        /// previous bitmap, so the preview never paints a disposed image.
        /// </summary>
        private void SwapCompactFormationRenderedImage(Bitmap newImage)
        {
            var oldImage = _compactFormationRenderedImage;
            _compactFormationRenderedImage = newImage;
            if (_compactFormationRenderedPreview != null && !_compactFormationRenderedPreview.IsDisposed)
            {
                _compactFormationRenderedPreview.Image = newImage;
            }
            if (oldImage != null)
            {
                oldImage.Dispose();
            }
        }

        private void DisposeCompactFormationRenderedImage()
        {
            SwapCompactFormationRenderedImage(null);
        }

        /// <summary>
        /// Prints through the live editor when one exists. Otherwise, with something to print, it
        /// asks for a non-eager editor; ShowFormationEditorFullscreen builds one only while
        /// fullscreen is active, and the null-conditional call covers the case where none was
        /// built.
        /// </summary>
        private void PrintCurrentFormationDrawing()
        {
            var owner = FindForm() ?? (IWin32Window)this;
            if (_embeddedFormationEditor != null && !_embeddedFormationEditor.IsDisposed)
            {
                _embeddedFormationEditor.PrintRenderedImage(owner);
                return;
            }

            if (!HasRealFormationDrawing() && pic_Image.Image == null)
            {
                return;
            }

            ShowFormationEditorFullscreen(eagerOverlay: false);
            _embeddedFormationEditor?.PrintRenderedImage(owner);
        }

        /// <summary>
        /// Removes everything tied to the drawing: the retained edit, the stored linked thumbnail,
        /// cached previews and the path. The editor is disposed before
        /// RestoreFormationEditorScreen, so leaving fullscreen finds no editor and saves no render
        /// back.
        /// </summary>
        private void ClearFormationDrawing()
        {
            if (IsCollectionReadOnly)
            {
                return;
            }

            DisposeEditedFormationSource();
            var asset = GetSectionOrNull();
            if (asset != null)
            {
                LinkedThumbnailStore.Delete(LinkedThumbnailStore.ThumbnailKind.Formation, asset.ThumbnailFile);
                asset.ThumbnailFile = null;
            }
            ThumbnailCache.RemoveThumbnails(_currentDisplayedResolvedPath, FormationThumbnailCategory);
            // The flag is forced off so the text change below runs the full TextChanged pipeline.
            _suppressExtractedFileEvents = false;
            val_ExtractedFile.Text = string.Empty;
            LoadImageFromPath(string.Empty);
            DisposeEmbeddedMicroscopeImageEditor();
            RestoreFormationEditorScreen();
        }



        /// <summary>
        /// Propagates the read-only state to the live editor and re-runs layout, which re-enables
        /// or disables the toolbar controls.
        /// </summary>
        protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
        {
            base.OnCollectionReadOnlyChanged(isReadOnly);
            if (!_formationEditorUiInitialized)
            {
                return;
            }

            _embeddedFormationEditor?.ApplyReadOnlyMode(isReadOnly);
            UpdateFormationEditorLayout();
        }

        /// <summary>
        /// Tears down the editor UI's owned resources and leaves fullscreen if still active.
        /// </summary>
        private void DisposeFormationEditorUi()
        {
            DisposeEmbeddedMicroscopeImageEditor();
            DisposeEditedFormationSource();
            DisposeCompactFormationRenderedImage();
            _formationFullscreenSession?.ExitIfFullscreen();
            _formationToolTip?.Dispose();
            _formationToolTip = null;
        }

        #endregion

        /// <summary>
        /// Releases the editor UI, both timers and the picture's bitmap; the magnifier is only
        /// detached from its source image here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeFormationEditorUi();
                _hoverCheckTimer.Stop();
                _hoverCheckTimer.Dispose();

                StopSlideshowAndReset(resetIndex: true);

                _slideshowTimer.Dispose();

                // Dispose image(s) 
                Image oldImg = pic_Image?.Image;
                if (oldImg != null)
                {
                    pic_Image.Image = null;
                    oldImg.Dispose();
                }

                if (_magnifier != null)
                {
                    _magnifier.SourceImage = null;
                    _magnifier.Visible = false;
                }

                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        #region SlideShow Handling

        /// <summary>
        /// Case-insensitive extension test against the configured list; a path without an extension
        /// never matches.
        /// </summary>
        private bool IsSupportedImageFile(string path)
        {
            string ext = System.IO.Path.GetExtension(path);
            return _runtimeSettings.SupportedImageExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }

        #endregion

        #region Calculating values

        /// <summary>
        /// Decodes the scale-value slider into a unit and a real value; 0 or less hides the bar.
        /// Positions count from 1 through the units in order: with 99 steps and divisor 10, v = 1
        /// is 0.1 mm, v = 99 is 9.9 mm, v = 100 is 0.1 cm, and v = 396 is 9.9 m.
        /// </summary>
        private void ApplyScaleTrackValue(int v)
        {
            if (v <= 0)
            {
                _showScaleBar = false;
                _currentUnit = _runtimeSettings.DefaultUnit;
                _currentRealValue = 0;
                return;
            }

            _showScaleBar = true;

            int index = v - 1;

            // Keeps a value above the slider's range inside the last unit, so the unit index
            // cannot run past the array.
            index = Math.Max(0, Math.Min(_units.Length * _runtimeSettings.StepsPerUnit - 1, index));

            int unitIndex = index / _runtimeSettings.StepsPerUnit;
            int step = index % _runtimeSettings.StepsPerUnit;

            _currentUnit = _units[unitIndex];
            _currentRealValue = (step + 1) / _runtimeSettings.ScaleValueDivisor;
        }

        /// <summary>
        /// Computes where a Zoom-mode picture box actually draws its image, using the same
        /// scale-and-centre rule as TryConvertMouseToImagePixel. It returns false with no image or
        /// a zero-sized image or client.
        /// </summary>
        private static bool TryGetPictureBoxImageDisplayRect(PictureBox pb, out Rectangle rect)
        {
            rect = Rectangle.Empty;

            if (pb.Image == null)
                return false;

            var img = pb.Image;
            int imgW = img.Width;
            int imgH = img.Height;
            int clientW = pb.ClientSize.Width;
            int clientH = pb.ClientSize.Height;

            if (imgW <= 0 || imgH <= 0 || clientW <= 0 || clientH <= 0)
                return false;

            float scale = Math.Min(
                (float)clientW / imgW,
                (float)clientH / imgH);

            int displayW = (int)Math.Round(imgW * scale);
            int displayH = (int)Math.Round(imgH * scale);

            int displayX = (clientW - displayW) / 2;
            int displayY = (clientH - displayH) / 2;

            rect = new Rectangle(displayX, displayY, displayW, displayH);
            return true;
        }
        #endregion

        #region Drawing Scale Bar


        /// <summary>
        /// Draws the scale bar and its label at the bottom-right of the visible image. This happens
        /// only in the legacy UI or in fullscreen, never for a folder, and only while the scale
        /// value is above 0.
        /// </summary>
        private void pic_Image_Paint(object? sender, PaintEventArgs e)
        {
            if (_formationEditorUiInitialized && !IsFormationEditorFullscreen)
            {
                return;
            }

            if (_isFolderMode)
            {
                // Do not draw scale when a folder is loaded.
                return;
            }

            if (!_showScaleBar)
                return;

            if (pic_Image.Image == null)
                return;

            if (!TryGetPictureBoxImageDisplayRect(pic_Image, out var displayRect))
                return;

            if (displayRect.Width <= 0 || displayRect.Height <= 0)
                return;

            // ---------------------------------------------------------
            // Compute bar length in screen pixels from the value
            // ---------------------------------------------------------
            int barLengthPx = _currentBarPixels;   // slider-driven pixel length

            // Safety bounds: ensure bar is visible inside the image
            int maxPossibleBar = Math.Max(
                _runtimeSettings.MinScaleBarPx,
                (displayRect.Width - _runtimeSettings.ScaleBarMarginPx * 2));

            // The slider length is clamped between MinScaleBarPx and the image width minus both
            // margins. For example, a 400-pixel-wide display with 12-pixel margins caps the bar at
            // 376.
            barLengthPx = Math.Max(
                _runtimeSettings.MinScaleBarPx,
                Math.Min(maxPossibleBar, barLengthPx));

            // ---------------------------------------------------------
            // Bar is anchored at the bottom-right of the visible image
            // ---------------------------------------------------------
            int barRight = displayRect.Right - _runtimeSettings.ScaleBarMarginPx;
            // With that display starting at x 0, an 80-pixel bar spans x 308 to 388.
            int barLeft = barRight - barLengthPx;

            int barBottom = displayRect.Bottom - _runtimeSettings.ScaleBarMarginPx;
            int barTop = barBottom - _runtimeSettings.ScaleBarHeightPx;

            var barRect = Rectangle.FromLTRB(barLeft, barTop, barRight, barBottom);
            string label = string.Format(_runtimeSettings.ScaleBarLabelFormat, _currentRealValue, _currentUnit);

            // ---------------------------------------------------------
            // Draw
            // ---------------------------------------------------------
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using var brush = new SolidBrush(_runtimeSettings.ScaleBarFillColor);
            using var outline1 = new Pen(_runtimeSettings.ScaleBarOutlineColor1, _runtimeSettings.ScaleBarOutlineThickness1);
            using var outline2 = new Pen(_runtimeSettings.ScaleBarOutlineColor2, _runtimeSettings.ScaleBarOutlineThickness2);

            // The bar is filled, then outlined twice on the same rectangle: a wider light pen
            // first, then a thinner dark pen on top.
            e.Graphics.FillRectangle(brush, barRect);
            e.Graphics.DrawRectangle(outline1, barRect);
            e.Graphics.DrawRectangle(outline2, barRect);

            // ---------------------------------------------------------
            // Text
            // ---------------------------------------------------------
            using var font = new Font(
                _runtimeSettings.ScaleBarFontFamily,
                _runtimeSettings.ScaleBarFontSize,
                _runtimeSettings.ScaleBarFontStyle);

            var textSize = TextRenderer.MeasureText(label, font);

            // The label is right-aligned with the bar and sits ScaleBarTextGap above it. It is
            // clamped so it cannot start left of, or above, the image margin.
            int textX = barRect.Right - textSize.Width;
            int textY = barRect.Top - textSize.Height - _runtimeSettings.ScaleBarTextGap;

            // Clamp inside image horizontally
            textX = Math.Max(displayRect.Left + _runtimeSettings.ScaleBarMarginPx, textX);

            // Clamp vertically (in case bar is near the top)
            textY = Math.Max(displayRect.Top + _runtimeSettings.ScaleBarMarginPx, textY);

            // Four copies offset by one pixel in the outline colour form a halo, keeping the label
            // readable on both light and dark images.
            TextRenderer.DrawText(e.Graphics, label, font, new Point((textX - 1), textY), _runtimeSettings.ScaleBarTextOutlineColor);
            TextRenderer.DrawText(e.Graphics, label, font, new Point((textX + 1), textY), _runtimeSettings.ScaleBarTextOutlineColor);
            TextRenderer.DrawText(e.Graphics, label, font, new Point(textX, (textY - 1)), _runtimeSettings.ScaleBarTextOutlineColor);
            TextRenderer.DrawText(e.Graphics, label, font, new Point(textX, (textY + 1)), _runtimeSettings.ScaleBarTextOutlineColor);

            TextRenderer.DrawText(e.Graphics, label, font, new Point(textX, textY), _runtimeSettings.ScaleBarTextColor);
        }

        #endregion

        #region Messages / Overlays

        /// <summary>
        /// Scale-bar geometry expressed as fractions of image size, so the embedded editor can
        /// reproduce the bar at any resolution. All values stay 0 when no bar is drawn.
        /// </summary>
        private sealed class ScaleRatios
        {
            public double WidthRatio { get; set; }
            public double HeightRatio { get; set; }
            public double FontSizeRatio { get; set; }
            public double Outline1Ratio { get; set; }
            public double Outline2Ratio { get; set; }
            public double TextOutlineOffsetRatio { get; set; }
            public double MarginRatio { get; set; }
            public double TextGapRatio { get; set; }
        }

        /// <summary>
        /// The width ratio divides screen bar pixels by the picture's client width and is clamped
        /// to 0..1. The other ratios divide fixed pixel settings by the image's pixel width, with a
        /// 0.0001 floor. For example, an 80-pixel bar on a 400-pixel client gives 0.2, and a
        /// 6-pixel height on a 2000-pixel-wide image gives 0.003.
        /// </summary>
        private ScaleRatios GetFormationTextArguments()
        {
            var args = new ScaleRatios();

            if (_isFolderMode || !_showScaleBar || pic_Image.Image == null)
            {
                return args;
            }

            double imageWidth = Math.Max(1, pic_Image.Image.Width);
            double clientWidth = Math.Max(1, pic_Image.ClientSize.Width);

            double barWidthPx = _currentBarPixels;
            double barWidthRatio = Math.Max(0.0, Math.Min(1.0, barWidthPx / clientWidth));

            args.WidthRatio = barWidthRatio;
            args.HeightRatio = Math.Max(0.0001, _runtimeSettings.ScaleBarHeightPx / imageWidth);
            args.FontSizeRatio = Math.Max(0.0001, _runtimeSettings.ScaleBarFontSize / imageWidth);
            args.Outline1Ratio = Math.Max(0.0001, _runtimeSettings.ScaleBarOutlineThickness1 / imageWidth);
            args.Outline2Ratio = Math.Max(0.0001, _runtimeSettings.ScaleBarOutlineThickness2 / imageWidth);
            args.TextOutlineOffsetRatio = Math.Max(0.0001, 1.0 / imageWidth);
            args.MarginRatio = Math.Max(0.0001, _runtimeSettings.ScaleBarMarginPx / imageWidth);
            args.TextGapRatio = Math.Max(0.0001, _runtimeSettings.ScaleBarTextGap / imageWidth);

            return args;
        }

        private string BuildFormationCreditText()
        {
            // Each lookup walks a property path by name, so a missing container or property yields
            // an empty entry instead of an error.
            var locationValues = new[]
            {
                GetPropertyText(Model, "GeologyAndContext", "Lithostratigraphy", "Formation"),
                GetPropertyText(Model, "GeologyAndContext", "Lithostratigraphy", "Member"),
                GetPropertyText(Model, "GeologyAndContext", "Lithostratigraphy", "Group"),
                GetPropertyText(Model, "GeologyAndContext", "Lithostratigraphy", "Locality"),
                GetPropertyText(Model, "Provenance", "ProvinceState"),
                GetPropertyText(Model, "Provenance", "Country")
            }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // Blank entries and case-insensitive duplicates are removed, and the remaining entries
            // keep their order, joined with an em dash.
            return locationValues.Length > 0 ? string.Join(" — ", locationValues) : "Formation/locality not specified";
        }

        /// <summary>
        /// Follows the public instance properties named in propertyPath, matching names
        /// case-insensitively, and returns empty as soon as a step is null or missing. Strings are
        /// trimmed; other objects use a non-blank string Label property if they have one, and
        /// ToString otherwise.
        /// </summary>
        private static string GetPropertyText(object root, params string[] propertyPath)
        {
            object current = root;
            foreach (string propertyName in propertyPath)
            {
                if (current == null)
                {
                    return string.Empty;
                }

                var property = current.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (property == null)
                {
                    return string.Empty;
                }

                current = property.GetValue(current);
            }

            if (current == null)
            {
                return string.Empty;
            }

            if (current is string text)
            {
                return text.Trim();
            }

            var labelProperty = current.GetType().GetProperty("Label", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (labelProperty?.GetValue(current) is string label && !string.IsNullOrWhiteSpace(label))
            {
                return label.Trim();
            }

            return current.ToString()?.Trim() ?? string.Empty;
        }
        /// <summary>
        /// Always produces a label, even when the bar is hidden: a value of 0 or a blank unit falls
        /// back to the defaults, which gives "1.0 mm" out of the box.
        /// </summary>
        private string BuildCurrentFormationScaleBarLabel()
        {
            double value = _currentRealValue > 0 ? _currentRealValue : _runtimeSettings.DefaultRealValue;
            string unit = string.IsNullOrWhiteSpace(_currentUnit) ? _runtimeSettings.DefaultUnit : _currentUnit;
            return string.Format(
                _runtimeSettings.ScaleBarLabelFormat,
                value,
                unit);
        }

        #endregion

        #region On Click Event Handling

        /// <summary>
        /// Buttons added later that look like help buttons, identified by "?" text or a name
        /// containing ContextualHelp or HelpBadge, become drop targets as well.
        /// </summary>
        private void formation_ControlAdded(object? sender, ControlEventArgs e)
        {
            if (e.Control is Button button && (button.Text == "?" || button.Name.Contains("ContextualHelp", StringComparison.OrdinalIgnoreCase) || button.Name.Contains("HelpBadge", StringComparison.OrdinalIgnoreCase)))
            {
                EnableFileDrop(button);
            }
        }

        /// <summary>
        /// Runs deferred from EnterFormationFullscreen, so it checks again that the control is
        /// alive and still fullscreen before selecting the path text.
        /// </summary>
        private void FocusFormationFileTextBox()
        {
            if (!IsDisposed && IsFormationEditorFullscreen)
            {
                val_ExtractedFile.Focus();
                val_ExtractedFile.SelectAll();
            }
        }

        #endregion

    }
}
