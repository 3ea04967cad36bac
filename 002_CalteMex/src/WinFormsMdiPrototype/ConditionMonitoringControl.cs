/*
 * Edits the condition-monitoring entries stored under a specimen record's conservation-and-storage
 * data, one entry at a time, with a date picker, three dropdowns and a multiline note. Sizes,
 * texts and JSON property names come from RuntimeSettings, which a settings file may override
 * before any control is built. The base editor calls SetModel, RefreshEditorUiFromModel and
 * SyncCustomUiStateToSection. The binder moves only the note, while the date and dropdowns are
 * copied by hand. _currentIndex selects the entry, and EnsureListExists pads the list so that
 * index always exists. Arrow and delete buttons form an overlay shown while focus is inside, and
 * an application-wide message filter hides it once focus leaves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Entities;
using CalteMex.ProfileSupport;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    public class ConditionMonitoringControl
        : SectionEditorControlBase<MuseumSpecimenRecord, ConditionMonitoring>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>,
          IMessageFilter
    {
        /// <summary>
        /// Holds every layout number, label, format string and JSON property name the control uses.
        /// Property initializers supply the defaults, and ApplyDefaults puts them back where a
        /// loaded settings file left a value null or out of range.
        /// </summary>
        private sealed class RuntimeSettings
        {
            public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;

            public string ControlName { get; set; } = "ConditionMonitoringControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;

            public string DeleteButtonText { get; set; } = "🗑";
            public int DeleteButtonWidth { get; set; } = 28;
            public int DeleteButtonHeight { get; set; } = 28;

            public string SectionName { get; set; } = "ConditionMonitoring";
            public string SectionTitleText { get; set; } = "Condition Monitoring";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            /// <summary>
            /// Negative, so the title starts 10 pixels left of the label column.
            /// </summary>
            public int SectionTitleXOffset { get; set; } = -10;
            /// <summary>
            /// No initializer and no check in ApplyDefaults, so the title sits at the top edge (y =
            /// 0) unless a settings file moves it.
            /// </summary>
            public int SectionTitleY { get; set; }

            /// <summary>
            /// Distance from the label column to the value column. Value controls start at
            /// ValueXOffset + x_Label_Position + ArrowWidth + SidePadExtra.
            /// </summary>
            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueHeight { get; set; } = 27;
            public int ValueTopOffset { get; set; } = 2;
            public int MinimumValueWidth { get; set; } = 220;
            public int RightEdgePadding { get; set; } = 12;
            /// <summary>
            /// Extra space added below a multiline value, so the note advances the row cursor by
            /// NoteHeight + 8 rather than RowHeight.
            /// </summary>
            public int MultilineBottomGap { get; set; } = 8;

            public string LabelLastCheck { get; set; } = "Last Check";
            public string LabelConditionTrend { get; set; } = "Condition Trend";
            public string LabelRiskFactors1 { get; set; } = "Risk Factors 1";
            public string LabelRiskFactors2 { get; set; } = "Risk Factors 2";
            public string LabelNote { get; set; } = "Note";

            public int DateLabelYOffset { get; set; } = 3;
            public int NoteHeight { get; set; } = 100;

            /// <summary>
            /// Used both to write LastConditionCheck and, through DateTime.TryParse, to accept it
            /// back. The default year-month-day form parses in common cultures.
            /// </summary>
            public string StorageDateFormat { get; set; } = "yyyy-MM-dd";

            /// <summary>
            /// Keys looked up under the Dropdowns object of the dropdown JSON, one list per combo
            /// box.
            /// </summary>
            public string ConditionTrendDropdownKey { get; set; } = "ConditionTrend";
            public string RiskFactor1DropdownKey { get; set; } = "RiskFactor1";
            public string RiskFactor2DropdownKey { get; set; } = "RiskFactor2";

            public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
            public string DropdownItemsPropertyName { get; set; } = "Items";
            public string DropdownIdPropertyName { get; set; } = "Id";
            public string DropdownLabelPropertyName { get; set; } = "Label";
            public string DropdownDescriptionPropertyName { get; set; } = "Description";
            public string DropdownFieldsPropertyName { get; set; } = "Fields";
            public string PrimaryRiskPropertyName { get; set; } = "PrimaryRisk";
            public string SecondaryRiskPropertyName { get; set; } = "SecondaryRisk";
            public string LikelihoodPropertyName { get; set; } = "Likelihood";
            public string ImpactPropertyName { get; set; } = "Impact";
            public string CommentPropertyName { get; set; } = "Comment";

            /// <summary>
            /// Joins the composite risk label in GetDropdownDisplayLabel. Primary "Mould",
            /// secondary "Pests" and likelihood "High" give "Mould / Pests (High)".
            /// </summary>
            public string RiskLabelSeparator { get; set; } = " / ";
            public string LikelihoodPrefix { get; set; } = " (";
            public string LikelihoodSuffix { get; set; } = ")";

            /// <summary>
            /// Line prefixes for the five-line description built from a Fields object, one per
            /// line, separated by CRLF.
            /// </summary>
            public string PrimaryLineLabel { get; set; } = "Primary: ";
            public string SecondaryLineLabel { get; set; } = "Secondary: ";
            public string LikelihoodLineLabel { get; set; } = "Likelihood: ";
            public string ImpactLineLabel { get; set; } = "Impact: ";
            public string CommentLineLabel { get; set; } = "Comment: ";

            public int WarningIconWidth { get; set; } = 18;
            public int WarningIconHeight { get; set; } = 18;
            public int WarningIconSpacing { get; set; } = 6;
            public int WarningIconYOffset { get; set; } = 4;

            /// <summary>
            /// Base tooltip for a warning icon. When the saved value is missing from the list,
            /// MissingValuePrefix and the displayed label are appended on a new line.
            /// </summary>
            public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";
            public string MissingValuePrefix { get; set; } = "Displayed text:";
            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";

            /// <summary>
            /// Formatted with the one-based entry number and the entry count, e.g. "Condition
            /// Monitoring 2/3".
            /// </summary>
            public string HeaderFormat { get; set; } = "Condition Monitoring {0}/{1}";
            public string HeaderTooltipKey { get; set; } = "ConditionMonitoringHeader";

            /// <summary>
            /// The side inset for labels is ArrowWidth + SidePadExtra = 46 pixels with defaults,
            /// which keeps the left arrow clear of the text.
            /// </summary>
            public int ArrowWidth { get; set; } = 36;
            public int ArrowHeight { get; set; } = 72;
            public int ArrowMargin { get; set; } = 6;
            public int SidePadExtra { get; set; } = 10;

            /// <summary>
            /// Alpha (0–255) of the black fill for the arrow buttons in idle, hover and pressed
            /// states. The border is drawn 40 steps more opaque.
            /// </summary>
            public int ArrowDefaultAlpha { get; set; } = 36;
            public int ArrowHoverAlpha { get; set; } = 72;
            public int ArrowPressedAlpha { get; set; } = 108;
            public int ArrowCornerRadius { get; set; } = 14;
            public float ArrowPenWidth { get; set; } = 3f;
            public int ArrowPadX { get; set; } = 12;
            public int ArrowChevronHalfHeight { get; set; } = 10;

            public int DeleteRightMargin { get; set; } = 10;
            public int DeleteTopMargin { get; set; } = 2;

            public int DeleteMouseOverAlpha { get; set; } = 28;
            public int DeleteMouseDownAlpha { get; set; } = 48;

            public string DeleteConfirmationTitle { get; set; } = "Delete condition monitoring entry";
            public string DeleteConfirmationMessageFormat { get; set; } = "Delete entry {0}? This action cannot be undone.";

            /// <summary>
            /// Fresh instance with initializer values, passed through ApplyDefaults so callers
            /// always get a repaired object.
            /// </summary>
            public static RuntimeSettings CreateDefault()
            {
                RuntimeSettings settings = new RuntimeSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Null strings are restored to their defaults. Sizes that must be positive reset when
            /// ≤ 0. Offsets, margins and padding reset only when negative, so zero stays a valid
            /// choice for them.
            /// </summary>
            public void ApplyDefaults()
            {
                if (DropdownJsonPath == null) DropdownJsonPath = string.Empty;

                if (ControlName == null) ControlName = "ConditionMonitoringControl";
                if (SectionName == null) SectionName = "ConditionMonitoring";
                if (SectionTitleText == null) SectionTitleText = "Condition Monitoring";
                if (SectionTitleFontFamily == null) SectionTitleFontFamily = "Segoe UI";

                if (LabelLastCheck == null) LabelLastCheck = "Last Check";
                if (LabelConditionTrend == null) LabelConditionTrend = "Condition Trend";
                if (LabelRiskFactors1 == null) LabelRiskFactors1 = "Risk Factors 1";
                if (LabelRiskFactors2 == null) LabelRiskFactors2 = "Risk Factors 2";
                if (LabelNote == null) LabelNote = "Note";

                if (StorageDateFormat == null) StorageDateFormat = "yyyy-MM-dd";
                if (ConditionTrendDropdownKey == null) ConditionTrendDropdownKey = "ConditionTrend";
                if (RiskFactor1DropdownKey == null) RiskFactor1DropdownKey = "RiskFactor1";
                if (RiskFactor2DropdownKey == null) RiskFactor2DropdownKey = "RiskFactor2";

                if (DropdownsRootPropertyName == null) DropdownsRootPropertyName = "Dropdowns";
                if (DropdownItemsPropertyName == null) DropdownItemsPropertyName = "Items";
                if (DropdownIdPropertyName == null) DropdownIdPropertyName = "Id";
                if (DropdownLabelPropertyName == null) DropdownLabelPropertyName = "Label";
                if (DropdownDescriptionPropertyName == null) DropdownDescriptionPropertyName = "Description";
                if (DropdownFieldsPropertyName == null) DropdownFieldsPropertyName = "Fields";
                if (PrimaryRiskPropertyName == null) PrimaryRiskPropertyName = "PrimaryRisk";
                if (SecondaryRiskPropertyName == null) SecondaryRiskPropertyName = "SecondaryRisk";
                if (LikelihoodPropertyName == null) LikelihoodPropertyName = "Likelihood";
                if (ImpactPropertyName == null) ImpactPropertyName = "Impact";
                if (CommentPropertyName == null) CommentPropertyName = "Comment";

                if (DeleteButtonText == null) DeleteButtonText = "🗑";
                if (DeleteButtonWidth <= 0) DeleteButtonWidth = 28;
                if (DeleteButtonHeight <= 0) DeleteButtonHeight = 28;

                if (RiskLabelSeparator == null) RiskLabelSeparator = " / ";
                if (LikelihoodPrefix == null) LikelihoodPrefix = " (";
                if (LikelihoodSuffix == null) LikelihoodSuffix = ")";

                if (PrimaryLineLabel == null) PrimaryLineLabel = "Primary: ";
                if (SecondaryLineLabel == null) SecondaryLineLabel = "Secondary: ";
                if (LikelihoodLineLabel == null) LikelihoodLineLabel = "Likelihood: ";
                if (ImpactLineLabel == null) ImpactLineLabel = "Impact: ";
                if (CommentLineLabel == null) CommentLineLabel = "Comment: ";

                if (WarningToolTipText == null) WarningToolTipText = "Saved value not found in current dropdown list.";
                if (MissingValuePrefix == null) MissingValuePrefix = "Displayed text:";
                if (MissingDropdownItemDescription == null) MissingDropdownItemDescription = "Missing dropdown item";
                if (HeaderFormat == null) HeaderFormat = "Condition Monitoring {0}/{1}";
                if (HeaderTooltipKey == null) HeaderTooltipKey = "ConditionMonitoringHeader";

                if (DeleteConfirmationTitle == null) DeleteConfirmationTitle = "Delete condition monitoring entry";
                if (DeleteConfirmationMessageFormat == null) DeleteConfirmationMessageFormat = "Delete entry {0}? This action cannot be undone.";

                if (ControlWidth <= 0) ControlWidth = 520;
                // Zero padding is allowed, which makes the control end exactly at the last row.
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;

                if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20f;
                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (RowHeight <= 0) RowHeight = 32;
                if (ValueHeight <= 0) ValueHeight = 27;
                if (ValueTopOffset < 0) ValueTopOffset = 2;

                if (MinimumValueWidth <= 0) MinimumValueWidth = 220;
                if (RightEdgePadding < 0) RightEdgePadding = 12;
                if (MultilineBottomGap < 0) MultilineBottomGap = 8;

                if (DateLabelYOffset < 0) DateLabelYOffset = 3;
                if (NoteHeight <= 0) NoteHeight = 100;

                if (WarningIconWidth <= 0) WarningIconWidth = 18;
                if (WarningIconHeight <= 0) WarningIconHeight = 18;
                if (WarningIconSpacing < 0) WarningIconSpacing = 6;
                if (WarningIconYOffset < 0) WarningIconYOffset = 4;

                if (ArrowWidth <= 0) ArrowWidth = 36;
                if (ArrowHeight <= 0) ArrowHeight = 72;
                if (ArrowMargin < 0) ArrowMargin = 6;
                if (SidePadExtra < 0) SidePadExtra = 10;

                if (ArrowCornerRadius <= 0) ArrowCornerRadius = 14;
                if (ArrowPenWidth <= 0) ArrowPenWidth = 3f;
                if (ArrowPadX <= 0) ArrowPadX = 12;
                if (ArrowChevronHalfHeight <= 0) ArrowChevronHalfHeight = 10;

                if (DeleteRightMargin < 0) DeleteRightMargin = 10;
                if (DeleteTopMargin < 0) DeleteTopMargin = 2;

                if (DeleteMouseOverAlpha < 0) DeleteMouseOverAlpha = 28;
                if (DeleteMouseDownAlpha < 0) DeleteMouseDownAlpha = 48;
            }
        }

        /// <summary>
        /// Chooses which way ArrowButton draws its chevron.
        /// </summary>
        private enum ArrowDirection
        {
            Left = 0,
            Right = 1
        }

        /// <summary>
        /// Owner-drawn navigation button: a rounded translucent black panel with a white chevron.
        /// Its fill alpha switches among default, hover and pressed values as the mouse moves and
        /// clicks.
        /// </summary>
        private sealed class ArrowButton : Control
        {
            private readonly ArrowDirection _direction;
            private readonly int _defaultAlpha;
            private readonly int _hoverAlpha;
            private readonly int _pressedAlpha;
            private readonly int _cornerRadius;
            private readonly float _penWidth;
            private readonly int _padX;
            private readonly int _chevronHalfHeight;
            /// <summary>
            /// _alpha is the fill alpha currently painted. _hover is remembered so that releasing
            /// the mouse returns to the hover shade rather than the idle one.
            /// </summary>
            private int _alpha;
            private bool _hover;

            public ArrowButton(
                ArrowDirection direction,
                int defaultAlpha,
                int hoverAlpha,
                int pressedAlpha,
                int cornerRadius,
                float penWidth,
                int padX,
                int chevronHalfHeight)
            {
                _direction = direction;
                _defaultAlpha = defaultAlpha;
                _hoverAlpha = hoverAlpha;
                _pressedAlpha = pressedAlpha;
                _cornerRadius = cornerRadius;
                _penWidth = penWidth;
                _padX = padX;
                _chevronHalfHeight = chevronHalfHeight;
                _alpha = _defaultAlpha;

                // All painting happens in OnPaint and is double-buffered to avoid flicker.
                // SupportsTransparentBackColor must be set before the Transparent BackColor below
                // is accepted, and ResizeRedraw repaints the whole shape after a size change.
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.SupportsTransparentBackColor |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);

                Cursor = Cursors.Hand;
                BackColor = Color.Transparent;
                // Kept out of the tab order so keyboard navigation moves only through the editing
                // fields.
                TabStop = false;

                MouseEnter += HandleMouseEnter;
                MouseLeave += HandleMouseLeave;
                MouseDown += HandleMouseDown;
                MouseUp += HandleMouseUp;
            }

            /// <summary>
            /// Paints the rounded background and its border first, then the chevron on top, both
            /// anti-aliased.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                // The border alpha is _alpha + 40, capped at 255. With the idle alpha 36 that is
                // 76.
                using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(_alpha, 0, 0, 0)))
                using (Pen borderPen = new Pen(Color.FromArgb(Math.Min(255, _alpha + 40), 255, 255, 255), 1f))
                using (GraphicsPath path = CreateRoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), _cornerRadius))
                {
                    e.Graphics.FillPath(fillBrush, path);
                    e.Graphics.DrawPath(borderPen, path);
                }

                using (Pen chevronPen = new Pen(Color.FromArgb(220, 255, 255, 255), _penWidth))
                {
                    chevronPen.StartCap = LineCap.Round;
                    chevronPen.EndCap = LineCap.Round;

                    // Worked example for the left arrow with width 36, height 72, padX 12 and
                    // half-height 10: points (24,26) → (12,36) → (24,46), a "<" shape.
                    int midY = Height / 2;

                    if (_direction == ArrowDirection.Left)
                    {
                        e.Graphics.DrawLines(chevronPen, new[]
                        {
                            new Point(Width - _padX, midY - _chevronHalfHeight),
                            new Point(_padX, midY),
                            new Point(Width - _padX, midY + _chevronHalfHeight)
                        });
                    }
                    else
                    {
                        e.Graphics.DrawLines(chevronPen, new[]
                        {
                            new Point(_padX, midY - _chevronHalfHeight),
                            new Point(Width - _padX, midY),
                            new Point(_padX, midY + _chevronHalfHeight)
                        });
                    }
                }
            }

            /// <summary>
            /// Builds the outline from four quarter arcs, clockwise from the top-left corner.
            /// CloseFigure adds the straight edges between them. The caller owns and disposes the
            /// returned path.
            /// </summary>
            private static GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
            {
                int diameter = radius * 2;
                GraphicsPath path = new GraphicsPath();
                path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
                path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
                path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
                path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
                path.CloseFigure();
                return path;
            }

            private void HandleMouseEnter(object sender, EventArgs e)
            {
                _hover = true;
                _alpha = _hoverAlpha;
                Invalidate();
            }

            private void HandleMouseLeave(object sender, EventArgs e)
            {
                _hover = false;
                _alpha = _defaultAlpha;
                Invalidate();
            }

            /// <summary>
            /// Pressed shade lasts until mouse-up, which picks hover or idle from _hover.
            /// </summary>
            private void HandleMouseDown(object sender, MouseEventArgs e)
            {
                _alpha = _pressedAlpha;
                Invalidate();
            }

            private void HandleMouseUp(object sender, MouseEventArgs e)
            {
                _alpha = _hover ? _hoverAlpha : _defaultAlpha;
                Invalidate();
            }
        }

        /// <summary>
        /// The container owns the tooltip and binding sources and is disposed in Dispose.
        /// </summary>
        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private ToolTip warningToolTip;
        private Label lbl_LastConditionCheck;
        private DateTimePicker dtp_LastConditionCheck;
        private Label lbl_ConditionTrend;
        private ComboBox cbo_ConditionTrend;
        private PictureBox picWarn_ConditionTrend;
        private Label lbl_RiskFactors1;
        private ComboBox cbo_RiskFactors1;
        private PictureBox picWarn_RiskFactors1;
        private Label lbl_RiskFactors2;
        private ComboBox cbo_RiskFactors2;
        private PictureBox picWarn_RiskFactors2;
        private Label lbl_Note;
        private TextBox val_Note;
        /// <summary>
        /// These three buttons are the overlay that SetOverlayVisible shows and hides together.
        /// </summary>
        private ArrowButton _btnPrev;
        private ArrowButton _btnNext;
        private Button _btnDelete;

        /// <summary>
        /// Mirrors the overlay state so SetOverlayVisible can skip repeated calls, and so
        /// PreFilterMessage only schedules work while the overlay is shown.
        /// </summary>
        private bool _overlayVisible;
        /// <summary>
        /// Guards against adding the message filter twice and tells Dispose whether it must be
        /// removed.
        /// </summary>
        private bool _messageFilterInstalled;
        /// <summary>
        /// Zero-based position in ConditionMonitoringList. The binder delegates and every section
        /// accessor read it at call time, so changing it retargets all of them.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Set while values are pushed into the controls, so their change handlers return early and
        /// loading does not queue an auto-save.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// The combo item lists are filled once per dropdown source. SetModel clears this flag when
        /// the source changes, which forces a reload on the next refresh.
        /// </summary>
        private bool _dynamicSourcesLoaded;
        /// <summary>
        /// Compared case-insensitively against the path resolved for each incoming model.
        /// </summary>
        private string _lastDropdownJsonPath;

        private RuntimeSettings _runtimeSettings =
            RuntimeSettings.CreateDefault();

        /// <summary>
        /// Order matters. Settings load first because InitializeComponent reads them. Focus events
        /// are wired after every child control exists, because the recursive walk only reaches
        /// controls present at that moment. SetModel runs last, and a null record becomes an empty
        /// one.
        /// </summary>
        public ConditionMonitoringControl(MuseumSpecimenRecord specimenRecord)
        {
            _currentIndex = 0;

            LoadRuntimeSettings();
            InitializeComponent();

            CalteMex.UI.CollectionReadOnlyUi.MarkViewOnly(_btnPrev);
            CalteMex.UI.CollectionReadOnlyUi.MarkViewOnly(_btnNext);
            
            WireUpGenericTextEvents(this);
            InstallMessageFilter();
            SetOverlayVisible(false);

            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// Read-only view of the zero-based entry index.
        /// </summary>
        public int CurrentConditionMonitoringIndex
        {
            get { return _currentIndex; }
        }

        /// <summary>
        /// The getter and setter delegates read _currentIndex when invoked, so the binder always
        /// works on the entry currently displayed.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, ConditionMonitoring> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, ConditionMonitoring>(
                GetCurrentSection,
                UpdateCurrentSection);
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, ConditionMonitoring> binder)
        {
            // Only the note goes through the binder. The date and the three dropdowns are
            // transferred in LoadCurrentSectionToUi and SyncCustomUiStateToSection.
            binder.Bind(val_Note, x => x.Note);
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // _currentIndex returns to the first entry when a different model arrives. The list is
            // padded with blank entries until that index exists, so the base class always finds a section.
            if (!ReferenceEquals(model, Model))
            {
                _currentIndex = 0;
            }
            EnsureListExists(model, _currentIndex);

            // The dropdown source is resolved from the incoming model. If it differs from the last
            // one, or CurrentRecordSourceChanges reports a dropdown source change, the lists are
            // reloaded at the next refresh.
            string newDropdownJsonPath = ResolveDropdownJsonPath(model);
            if (CurrentRecordSourceChanges.DropdownSourceChanged ||
                !string.Equals(_lastDropdownJsonPath, newDropdownJsonPath, StringComparison.OrdinalIgnoreCase))
            {
                _dynamicSourcesLoaded = false;
                _lastDropdownJsonPath = newDropdownJsonPath;
            }

            base.SetModel(model);
        }

        /// <summary>
        /// Skipped in the designer, where no file access should run. Items load before values are
        /// matched against them. The header and buttons follow once the index is settled. Layout
        /// comes last, because warning icons change combo widths.
        /// </summary>
        protected override void RefreshEditorUiFromModel()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            EnsureDynamicDropdownsLoaded();
            LoadCurrentSectionToUi();
            RefreshHeader();
            RefreshNavigationButtons();
            RefreshLayout();
        }

        /// <summary>
        /// Copies the controls the binder does not handle into the current entry. An unticked date
        /// picker stores null. A ticked one stores the date in StorageDateFormat. Dropdowns store
        /// whatever DropdownUiHelper2 reports for the selection.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            ConditionMonitoring section = GetOrCreateSection();
            if (section == null)
            {
                return;
            }

            section.LastConditionCheck = dtp_LastConditionCheck.Checked
                ? dtp_LastConditionCheck.Value.ToString(_runtimeSettings.StorageDateFormat)
                : null;

            section.ConditionTrend = DropdownUiHelper2.GetSelectedDropdownValue(cbo_ConditionTrend);
            section.RiskFactors1 = DropdownUiHelper2.GetSelectedDropdownValue(cbo_RiskFactors1);
            section.RiskFactors2 = DropdownUiHelper2.GetSelectedDropdownValue(cbo_RiskFactors2);
            section.Note = val_Note.Text;
        }

        /// <summary>
        /// Pads the list before indexing, so once a model is set this returns an entry rather than
        /// null.
        /// </summary>
        protected override ConditionMonitoring GetSectionOrNull()
        {
            if (Model == null)
            {
                return null;
            }

            EnsureListExists(Model, _currentIndex);
            return Model.ConservationAndStorage.ConditionMonitoringList[_currentIndex];
        }

        /// <summary>
        /// Same padding-then-index path as GetSectionOrNull, so the entry already exists when it is
        /// returned.
        /// </summary>
        protected override ConditionMonitoring GetOrCreateSection()
        {
            if (Model == null)
            {
                return null;
            }

            EnsureListExists(Model, _currentIndex);
            return Model.ConservationAndStorage.ConditionMonitoringList[_currentIndex];
        }

        /// <summary>
        /// Starts from defaults, then looks for a ConditionMonitoringControlSettings object in the
        /// shared settings file. A missing file, missing property or null result keeps the
        /// defaults. Any exception, such as unreadable or malformed JSON, also falls back to
        /// defaults.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = RuntimeSettings.CreateDefault();

            try
            {
                string settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (!document.RootElement.TryGetProperty("ConditionMonitoringControlSettings", out JsonElement settingsElement))
                {
                    return;
                }

                // Properties absent from the JSON keep their initializer values. ApplyDefaults
                // then repairs explicit nulls and out-of-range numbers.
                RuntimeSettings loaded = JsonSerializer.Deserialize<RuntimeSettings>(settingsElement.GetRawText());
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
        /// Builds the rows top-down with a running currentY. With defaults the date sits at 50, the
        /// dropdowns at 82, 114 and 146, and the note at 178, which advances the cursor by 100 + 8
        /// to 286. The height becomes 287 unless _fix_Height applies. Value widths are the larger
        /// of MinimumValueWidth and the space left before the right arrow. Each combo's selection
        /// handler shows its warning icon when the chosen item is missing, appends the displayed
        /// text to the tooltip and queues an auto-save. All change handlers ignore events while
        /// _loadingUi is set.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);
            SectionTitle = new Label();
            lbl_LastConditionCheck = new Label();
            dtp_LastConditionCheck = new DateTimePicker();
            lbl_ConditionTrend = new Label();
            cbo_ConditionTrend = new ComboBox();
            picWarn_ConditionTrend = CreateWarningPictureBox();
            lbl_RiskFactors1 = new Label();
            cbo_RiskFactors1 = new ComboBox();
            picWarn_RiskFactors1 = CreateWarningPictureBox();
            lbl_RiskFactors2 = new Label();
            cbo_RiskFactors2 = new ComboBox();
            picWarn_RiskFactors2 = CreateWarningPictureBox();
            lbl_Note = new Label();
            val_Note = new TextBox();

            _btnPrev = new ArrowButton(
                ArrowDirection.Left,
                _runtimeSettings.ArrowDefaultAlpha,
                _runtimeSettings.ArrowHoverAlpha,
                _runtimeSettings.ArrowPressedAlpha,
                _runtimeSettings.ArrowCornerRadius,
                _runtimeSettings.ArrowPenWidth,
                _runtimeSettings.ArrowPadX,
                _runtimeSettings.ArrowChevronHalfHeight);

            _btnNext = new ArrowButton(
                ArrowDirection.Right,
                _runtimeSettings.ArrowDefaultAlpha,
                _runtimeSettings.ArrowHoverAlpha,
                _runtimeSettings.ArrowPressedAlpha,
                _runtimeSettings.ArrowCornerRadius,
                _runtimeSettings.ArrowPenWidth,
                _runtimeSettings.ArrowPadX,
                _runtimeSettings.ArrowChevronHalfHeight);

            _btnPrev.Visible = false;
            _btnNext.Visible = false;
            _btnDelete = new Button();

            ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            int sideInset = _runtimeSettings.ArrowWidth + _runtimeSettings.SidePadExtra;
            int xLabel = x_Label_Position + sideInset;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position + sideInset;
            int currentY = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;
            int valueWidth = Math.Max(
                _runtimeSettings.MinimumValueWidth,
                ClientSize.Width - xValue - (_runtimeSettings.ArrowWidth + _runtimeSettings.RightEdgePadding));

            lbl_LastConditionCheck.AutoSize = true;
            lbl_LastConditionCheck.Location = new Point(xLabel, currentY + _runtimeSettings.DateLabelYOffset);
            lbl_LastConditionCheck.Text = _runtimeSettings.LabelLastCheck;

            dtp_LastConditionCheck.Location = new Point(xValue, currentY);
            dtp_LastConditionCheck.Size = new Size(valueWidth, _runtimeSettings.ValueHeight);
            dtp_LastConditionCheck.TabIndex = 1;
            dtp_LastConditionCheck.Format = DateTimePickerFormat.Short;
            dtp_LastConditionCheck.ShowCheckBox = true;
            dtp_LastConditionCheck.Checked = false;
            dtp_LastConditionCheck.ValueChanged += HandleValueChanged;

            Controls.Add(lbl_LastConditionCheck);
            Controls.Add(dtp_LastConditionCheck);
            currentY += row;

            AddDropdownRow(lbl_ConditionTrend, cbo_ConditionTrend, picWarn_ConditionTrend, _runtimeSettings.LabelConditionTrend, 2);
            AddDropdownRow(lbl_RiskFactors1, cbo_RiskFactors1, picWarn_RiskFactors1, _runtimeSettings.LabelRiskFactors1, 3);
            AddDropdownRow(lbl_RiskFactors2, cbo_RiskFactors2, picWarn_RiskFactors2, _runtimeSettings.LabelRiskFactors2, 4);

            val_Note.Multiline = true;
            val_Note.ScrollBars = ScrollBars.Vertical;
            val_Note.TextChanged += HandleNoteTextChanged;
            AddRow(lbl_Note, val_Note, _runtimeSettings.LabelNote, 5, true, _runtimeSettings.NoteHeight);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(
                x_Label_Position + sideInset + _runtimeSettings.SectionTitleXOffset,
                _runtimeSettings.SectionTitleY);
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SectionTitle.Name = _runtimeSettings.SectionName;
            Controls.Add(SectionTitle);
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            _btnPrev.Size = new Size(_runtimeSettings.ArrowWidth, _runtimeSettings.ArrowHeight);
            _btnPrev.Anchor = AnchorStyles.Left;
            _btnPrev.Click += HandlePreviousClick;

            _btnNext.Size = new Size(_runtimeSettings.ArrowWidth, _runtimeSettings.ArrowHeight);
            _btnNext.Anchor = AnchorStyles.Right;
            _btnNext.Click += HandleNextClick;

            Controls.Add(_btnPrev);
            Controls.Add(_btnNext);

            _btnDelete.Text = _runtimeSettings.DeleteButtonText;
            _btnDelete.Width = _runtimeSettings.DeleteButtonWidth;
            _btnDelete.Height = _runtimeSettings.DeleteButtonHeight;
            _btnDelete.TabStop = false;
            _btnDelete.FlatStyle = FlatStyle.Flat;
            _btnDelete.FlatAppearance.BorderSize = 0;
            _btnDelete.FlatAppearance.MouseOverBackColor = Color.FromArgb(_runtimeSettings.DeleteMouseOverAlpha, 0, 0, 0);
            _btnDelete.FlatAppearance.MouseDownBackColor = Color.FromArgb(_runtimeSettings.DeleteMouseDownAlpha, 0, 0, 0);
            _btnDelete.Click += HandleDeleteClick;
            Controls.Add(_btnDelete);

            Layout += HandleLayout;
            Resize += HandleResize;

            Name = _runtimeSettings.ControlName;
            Size = new Size(
                _runtimeSettings.ControlWidth,
                _fix_Height ? _Height : currentY + _runtimeSettings.FinalHeightPadding);

            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();

            void AddRow(Label label, Control valueControl, string text, int tabIndex, bool multiline = false, int multilineHeight = 27)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, currentY);
                label.Text = text;

                valueControl.Location = new Point(xValue, currentY - _runtimeSettings.ValueTopOffset);
                valueControl.Size = multiline
                    ? new Size(valueWidth, multilineHeight)
                    : new Size(valueWidth, _runtimeSettings.ValueHeight);
                valueControl.TabIndex = tabIndex;

                Controls.Add(label);
                Controls.Add(valueControl);

                currentY += multiline ? multilineHeight + _runtimeSettings.MultilineBottomGap : row;
            }

            void AddDropdownRow(Label label, ComboBox combo, PictureBox picture, string text, int tabIndex)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, currentY);
                label.Text = text;

                combo.Location = new Point(xValue, currentY - _runtimeSettings.ValueTopOffset);
                combo.Size = new Size(valueWidth, _runtimeSettings.ValueHeight);
                combo.TabIndex = tabIndex;
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.DisplayMember = "Label";
                combo.ValueMember = "Id";
                combo.SelectedIndexChanged += HandleSelectionChanged;

                picture.Visible = false;
                RefreshComboLayout(combo, picture);

                Controls.Add(label);
                Controls.Add(combo);
                Controls.Add(picture);

                currentY += row;

                void HandleSelectionChanged(object sender, EventArgs e)
                {
                    if (_loadingUi)
                    {
                        return;
                    }

                    DropdownItem2 selectedItem = combo.SelectedItem as DropdownItem2;
                    picture.Visible = selectedItem != null && selectedItem.IsMissing;

                    if (picture.Visible && selectedItem != null)
                    {
                        warningToolTip.SetToolTip(
                            picture,
                            ToolTipTextFormatter.Wrap(
                                _runtimeSettings.WarningToolTipText + Environment.NewLine +
                                _runtimeSettings.MissingValuePrefix + " " + selectedItem.Label,
                                72));
                    }

                    RefreshComboLayout(combo, picture);
                    QueueAutoSave(true);
                }
            }

            void HandleValueChanged(object sender, EventArgs e)
            {
                if (_loadingUi)
                {
                    return;
                }

                QueueAutoSave(true);
            }

            void HandleNoteTextChanged(object sender, EventArgs e)
            {
                if (_loadingUi)
                {
                    return;
                }

                Generic_TextBox_TextChanged(sender, e);
            }

            void HandlePreviousClick(object sender, EventArgs e)
            {
                MovePrevious();
            }

            void HandleNextClick(object sender, EventArgs e)
            {
                MoveNext();
            }

            void HandleDeleteClick(object sender, EventArgs e)
            {
                DeleteCurrentEntry();
            }

            void HandleLayout(object sender, LayoutEventArgs e)
            {
                RefreshLayout();
            }

            void HandleResize(object sender, EventArgs e)
            {
                RefreshLayout();
            }
        }

        /// <summary>
        /// Stops at the first entry and never changes the list.
        /// </summary>
        private void MovePrevious()
        {
            if (_currentIndex <= 0)
            {
                return;
            }

            _currentIndex--;
            ApplyCurrentEntryToUi();
        }

        /// <summary>
        /// When editing is allowed, stepping past the last entry creates one. With 3 entries at
        /// index 2, the index becomes 3 and padding grows the list to 4. In read-only mode the last
        /// entry is the limit.
        /// </summary>
        private void MoveNext()
        {
            if (Model == null)
            {
                return;
            }

            int count = Model.ConservationAndStorage?.ConditionMonitoringList?.Count ?? 0;

            if (IsCollectionReadOnly && _currentIndex + 1 >= count)
            {
                return;
            }

            _currentIndex++;
            EnsureListExists(Model, _currentIndex);
            ApplyCurrentEntryToUi();
        }

        /// <summary>
        /// Normalizes the list and index, then asks for confirmation using the one-based entry
        /// number. The only remaining entry is replaced by a blank one rather than removed, so the
        /// list never becomes empty. Otherwise the entry is removed and the index clamped: deleting
        /// index 2 of 3 leaves 2 entries at index 1.
        /// </summary>
        private void DeleteCurrentEntry()
        {
            if (Model == null)
            {
                return;
            }

            Model.ConservationAndStorage ??= new ConservationAndStorage();
            Model.ConservationAndStorage.ConditionMonitoringList ??= new List<ConditionMonitoring>();

            // A blank entry is added to an empty list so the clamp below has a valid last index
            // and the prompt can name entry 1.
            if (Model.ConservationAndStorage.ConditionMonitoringList.Count == 0)
            {
                Model.ConservationAndStorage.ConditionMonitoringList.Add(new ConditionMonitoring());
            }

            if (_currentIndex < 0)
            {
                _currentIndex = 0;
            }

            if (_currentIndex >= Model.ConservationAndStorage.ConditionMonitoringList.Count)
            {
                _currentIndex = Model.ConservationAndStorage.ConditionMonitoringList.Count - 1;
            }

            string message = string.Format(
                _runtimeSettings.DeleteConfirmationMessageFormat,
                _currentIndex + 1);

            DialogResult result = MessageBox.Show(
                this,
                message,
                _runtimeSettings.DeleteConfirmationTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes)
            {
                return;
            }

            if (Model.ConservationAndStorage.ConditionMonitoringList.Count == 1)
            {
                Model.ConservationAndStorage.ConditionMonitoringList[0] = new ConditionMonitoring();
                _currentIndex = 0;
            }
            else
            {
                Model.ConservationAndStorage.ConditionMonitoringList.RemoveAt(_currentIndex);

                if (_currentIndex >= Model.ConservationAndStorage.ConditionMonitoringList.Count)
                {
                    _currentIndex = Model.ConservationAndStorage.ConditionMonitoringList.Count - 1;
                }
            }

            // The auto-save is queued before the remaining entry is reloaded into the controls.
            QueueAutoSave(true);
            ApplyCurrentEntryToUi();
        }

        /// <summary>
        /// Same sequence as RefreshEditorUiFromModel, used after navigation or deletion. Dropdown
        /// lists are loaded inside LoadCurrentSectionToUi.
        /// </summary>
        private void ApplyCurrentEntryToUi()
        {
            if (Model == null)
            {
                return;
            }

            EnsureListExists(Model, _currentIndex);
            LoadCurrentSectionToUi();
            RefreshHeader();
            RefreshNavigationButtons();
            RefreshLayout();
        }

        /// <summary>
        /// Sets _loadingUi around all control writes. The finally block clears it even if the
        /// binder or a combo update throws, so later user edits are not ignored.
        /// </summary>
        private void LoadCurrentSectionToUi()
        {
            if (Model == null)
            {
                return;
            }

            EnsureListExists(Model, _currentIndex);
            EnsureDynamicDropdownsLoaded();

            _loadingUi = true;
            try
            {
                Binder.Load(Model);

                ConditionMonitoring current = GetCurrentConditionMonitoringOrNull();

                // Each stored value is matched against the loaded items. A value missing from the
                // list is handled by SyncComboFromStoredValue, which shows the warning icon.
                SyncComboFromStoredValue(cbo_ConditionTrend, picWarn_ConditionTrend, current == null ? null : current.ConditionTrend);
                SyncComboFromStoredValue(cbo_RiskFactors1, picWarn_RiskFactors1, current == null ? null : current.RiskFactors1);
                SyncComboFromStoredValue(cbo_RiskFactors2, picWarn_RiskFactors2, current == null ? null : current.RiskFactors2);

                // A blank or unparsable stored date leaves the picker unticked. Its value is reset
                // to today first, so ticking the box offers today rather than the previous entry's
                // date.
                DateTime parsedDate;
                if (!string.IsNullOrWhiteSpace(current == null ? null : current.LastConditionCheck) &&
                    DateTime.TryParse(current.LastConditionCheck, out parsedDate))
                {
                    dtp_LastConditionCheck.Checked = true;
                    dtp_LastConditionCheck.Value = parsedDate;
                }
                else
                {
                    dtp_LastConditionCheck.Value = DateTime.Today;
                    dtp_LastConditionCheck.Checked = false;
                }
            }
            finally
            {
                _loadingUi = false;
            }
        }

        private ConditionMonitoring GetCurrentConditionMonitoringOrNull()
        {
            if (Model == null)
            {
                return null;
            }

            EnsureListExists(Model, _currentIndex);
            return Model.ConservationAndStorage.ConditionMonitoringList[_currentIndex];
        }

        /// <summary>
        /// Creates missing containers, then appends blank entries until Count exceeds minimumCount,
        /// so minimumCount is always a valid index. With 1 entry and minimumCount 3, three blanks
        /// are added for a total of 4.
        /// </summary>
        private static void EnsureListExists(MuseumSpecimenRecord specimenRecord, int minimumCount)
        {
            specimenRecord.ConservationAndStorage ??= new ConservationAndStorage();
            specimenRecord.ConservationAndStorage.ConditionMonitoringList ??= new List<ConditionMonitoring>();

            while (specimenRecord.ConservationAndStorage.ConditionMonitoringList.Count <= minimumCount)
            {
                specimenRecord.ConservationAndStorage.ConditionMonitoringList.Add(new ConditionMonitoring());
            }
        }

        /// <summary>
        /// The count shown is at least index + 1, so the header never reads lower than the current
        /// position. At index 1 of 3 entries it shows "Condition Monitoring 2/3".
        /// </summary>
        private void RefreshHeader()
        {
            int count = Model?.ConservationAndStorage?.ConditionMonitoringList?.Count ?? 0;
            count = Math.Max(count, _currentIndex + 1);

            SectionTitle.Text = string.Format(
                _runtimeSettings.HeaderFormat,
                _currentIndex + 1,
                count);

            SetToolTip(components, SectionTitle, _runtimeSettings.HeaderTooltipKey);
        }

        /// <summary>
        /// Previous needs an earlier entry. Next is always enabled while editing, because moving
        /// past the end creates an entry, but in read-only mode it needs a later one. Delete needs
        /// editing rights and at least one entry.
        /// </summary>
        private void RefreshNavigationButtons()
        {
            int count = Model?.ConservationAndStorage?.ConditionMonitoringList?.Count ?? 0;

            _btnPrev.Enabled = _currentIndex > 0;
            _btnNext.Enabled = !IsCollectionReadOnly || _currentIndex + 1 < count;
            _btnDelete.Enabled = !IsCollectionReadOnly && count > 0;
        }

        /// <summary>
        /// Read-only mode changes the Next and Delete rules, so the buttons are re-evaluated.
        /// </summary>
        protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
        {
            RefreshNavigationButtons();
        }

        /// <summary>
        /// Attaches the focus handlers to the control and, recursively, to every descendant present
        /// at call time.
        /// </summary>
        private void WireUpGenericTextEvents(Control control)
        {
            control.GotFocus += GenericControl_GotFocus;
            control.LostFocus += GenericControl_LostFocus;

            foreach (Control child in control.Controls)
            {
                WireUpGenericTextEvents(child);
            }
        }

        private void RefreshOverlayFromFocus()
        {
            SetOverlayVisible(ContainsFocus);
        }

        /// <summary>
        /// Returns early when nothing changes. When showing, the buttons are brought to the front
        /// so the value controls they overlap do not hide them.
        /// </summary>
        private void SetOverlayVisible(bool visible)
        {
            if (_overlayVisible == visible)
            {
                return;
            }

            _overlayVisible = visible;
            _btnPrev.Visible = visible;
            _btnNext.Visible = visible;
            _btnDelete.Visible = visible;

            if (visible)
            {
                _btnPrev.BringToFront();
                _btnNext.BringToFront();
                _btnDelete.BringToFront();
            }
        }

        /// <summary>
        /// Registers the control with the application's message loop once. Dispose removes it
        /// again.
        /// </summary>
        private void InstallMessageFilter()
        {
            if (_messageFilterInstalled)
            {
                return;
            }

            Application.AddMessageFilter(this);
            _messageFilterInstalled = true;
        }

        /// <summary>
        /// Watches focus changes and mouse-button presses anywhere in the application. While the
        /// overlay is shown, the focus check is posted with BeginInvoke so it runs after the
        /// message has moved focus. Returning false lets every message continue to its target.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            switch (m.Msg)
            {
                case 0x0007: // WM_SETFOCUS
                case 0x0201: // WM_LBUTTONDOWN
                case 0x0204: // WM_RBUTTONDOWN
                case 0x0207: // WM_MBUTTONDOWN
                    // BeginInvoke needs a window handle, so nothing is posted before the handle
                    // exists.
                    if (_overlayVisible && IsHandleCreated)
                    {
                        BeginInvoke(new Action(ForceHideIfNotFocused));
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Creates a hidden, untabbable icon with a generic tooltip. Relies on warningToolTip
        /// already existing, which InitializeComponent guarantees by creating it first.
        /// </summary>
        private PictureBox CreateWarningPictureBox()
        {
            PictureBox picture = new PictureBox
            {
                Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            warningToolTip.SetToolTip(
                picture,
                ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));

            return picture;
        }

        /// <summary>
        /// When the warning icon is visible, the combo shrinks by icon width plus spacing, to no
        /// less than 40, and the icon sits just right of it. With a value width of 300 the combo
        /// becomes 300 − 18 − 6 = 276.
        /// </summary>
        private void RefreshComboLayout(ComboBox combo, PictureBox picture)
        {
            if (combo == null || picture == null)
            {
                return;
            }

            int valueWidth = Math.Max(
                _runtimeSettings.MinimumValueWidth,
                ClientSize.Width - combo.Left - (_runtimeSettings.ArrowWidth + _runtimeSettings.RightEdgePadding));

            combo.Width = picture.Visible
                ? Math.Max(40, valueWidth - _runtimeSettings.WarningIconWidth - _runtimeSettings.WarningIconSpacing)
                : valueWidth;

            picture.Location = new Point(
                combo.Right + _runtimeSettings.WarningIconSpacing,
                combo.Top + _runtimeSettings.WarningIconYOffset);

            picture.Size = new Size(
                _runtimeSettings.WarningIconWidth,
                _runtimeSettings.WarningIconHeight);

            picture.BringToFront();
        }

        /// <summary>
        /// Delegates selection and icon visibility to DropdownUiHelper2, passing the same
        /// available-width formula used in RefreshComboLayout. It then adds the displayed text of a
        /// missing value to the icon's tooltip.
        /// </summary>
        private void SyncComboFromStoredValue(ComboBox combo, PictureBox picture, DropdownValue2 value)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(
                combo,
                picture,
                value,
                Math.Max(
                    _runtimeSettings.MinimumValueWidth,
                    ClientSize.Width - combo.Left - (_runtimeSettings.ArrowWidth + _runtimeSettings.RightEdgePadding)),
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            if (picture.Visible)
            {
                DropdownItem2 selectedItem = combo.SelectedItem as DropdownItem2;
                if (selectedItem != null)
                {
                    warningToolTip.SetToolTip(
                        picture,
                        ToolTipTextFormatter.Wrap(
                            _runtimeSettings.WarningToolTipText + Environment.NewLine +
                            _runtimeSettings.MissingValuePrefix + " " + selectedItem.Label,
                            72));
                }
            }
        }

        /// <summary>
        /// Centres both arrows vertically. With height 287 and arrow height 72, y = 143 − 36 = 107.
        /// Delete goes to the top right just below the title. Value controls are then re-widened to
        /// the current client width.
        /// </summary>
        private void RefreshLayout()
        {
            _btnPrev.Location = new Point(
                _runtimeSettings.ArrowMargin,
                (ClientSize.Height / 2) - (_btnPrev.Height / 2));

            _btnNext.Location = new Point(
                ClientSize.Width - _btnNext.Width - _runtimeSettings.ArrowMargin,
                (ClientSize.Height / 2) - (_btnNext.Height / 2));

            _btnDelete.Location = new Point(
                ClientSize.Width - _btnDelete.Width - _runtimeSettings.DeleteRightMargin,
                SectionTitle.Bottom + _runtimeSettings.DeleteTopMargin);

            _btnPrev.BringToFront();
            _btnNext.BringToFront();
            _btnDelete.BringToFront();

            int sideInset = _runtimeSettings.ArrowWidth + _runtimeSettings.SidePadExtra;
            int valueX = _runtimeSettings.ValueXOffset + x_Label_Position + sideInset;
            int valueWidth = Math.Max(
                _runtimeSettings.MinimumValueWidth,
                ClientSize.Width - valueX - (_runtimeSettings.ArrowWidth + _runtimeSettings.RightEdgePadding));

            dtp_LastConditionCheck.Width = valueWidth;
            val_Note.Width = valueWidth;

            // A combo with a visible icon is left for RefreshComboLayout, which subtracts the
            // icon's space itself.
            if (!picWarn_ConditionTrend.Visible)
            {
                cbo_ConditionTrend.Width = valueWidth;
            }
            RefreshComboLayout(cbo_ConditionTrend, picWarn_ConditionTrend);

            if (!picWarn_RiskFactors1.Visible)
            {
                cbo_RiskFactors1.Width = valueWidth;
            }
            RefreshComboLayout(cbo_RiskFactors1, picWarn_RiskFactors1);

            if (!picWarn_RiskFactors2.Visible)
            {
                cbo_RiskFactors2.Width = valueWidth;
            }
            RefreshComboLayout(cbo_RiskFactors2, picWarn_RiskFactors2);
        }

        /// <summary>
        /// Reads and parses the dropdown file once per combo. The flag is set even when the lists
        /// come back empty, so a missing or broken file is not retried until the source changes.
        /// </summary>
        private void EnsureDynamicDropdownsLoaded()
        {
            if (_dynamicSourcesLoaded)
            {
                return;
            }

            DropdownUiHelper2.ReloadComboItems(cbo_ConditionTrend, LoadDropdownItemsFromJson(_runtimeSettings.ConditionTrendDropdownKey));
            DropdownUiHelper2.ReloadComboItems(cbo_RiskFactors1, LoadDropdownItemsFromJson(_runtimeSettings.RiskFactor1DropdownKey));
            DropdownUiHelper2.ReloadComboItems(cbo_RiskFactors2, LoadDropdownItemsFromJson(_runtimeSettings.RiskFactor2DropdownKey));

            _dynamicSourcesLoaded = true;
        }

        /// <summary>
        /// Expects root.Dropdowns[jsonKey].Items as an array of objects. A missing level, a missing
        /// file or any exception gives an empty list. Items whose display label is blank are
        /// skipped, and a missing Id becomes an empty string. The parser accepts comments and
        /// trailing commas.
        /// </summary>
        private List<DropdownItem2> LoadDropdownItemsFromJson(string jsonKey)
        {
            try
            {
                string jsonPath = GetCurrentProfileDropdownJsonPath();

                if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
                {
                    return new List<DropdownItem2>();
                }

                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(jsonPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                JsonElement root = document.RootElement;

                if (!root.TryGetProperty(_runtimeSettings.DropdownsRootPropertyName, out JsonElement dropdownsElement))
                {
                    return new List<DropdownItem2>();
                }

                if (!dropdownsElement.TryGetProperty(jsonKey, out JsonElement categoryElement))
                {
                    return new List<DropdownItem2>();
                }

                if (!categoryElement.TryGetProperty(_runtimeSettings.DropdownItemsPropertyName, out JsonElement itemsElement) ||
                    itemsElement.ValueKind != JsonValueKind.Array)
                {
                    return new List<DropdownItem2>();
                }

                List<DropdownItem2> items = new List<DropdownItem2>();

                foreach (JsonElement itemElement in itemsElement.EnumerateArray())
                {
                    // GetString throws for a non-string Id, and the catch below then returns an
                    // empty list for the whole category.
                    string id = itemElement.TryGetProperty(_runtimeSettings.DropdownIdPropertyName, out JsonElement idElement)
                        ? idElement.GetString() ?? string.Empty
                        : string.Empty;

                    string label = GetDropdownDisplayLabel(itemElement);
                    string description = GetDropdownDisplayDescription(itemElement);

                    if (string.IsNullOrWhiteSpace(label))
                    {
                        continue;
                    }

                    items.Add(new DropdownItem2
                    {
                        Id = id,
                        OriginalId = id,
                        Label = label,
                        Description = description,
                        IsMissing = false
                    });
                }

                return items;
            }
            catch
            {
                return new List<DropdownItem2>();
            }
        }

        private string GetCurrentProfileDropdownJsonPath()
        {
            return ResolveDropdownJsonPath(Model);
        }

        /// <summary>
        /// A profile-specific file wins. Otherwise the record's locality label picks a file in the
        /// shared dropdown folder. Any exception yields null, which LoadDropdownItemsFromJson
        /// treats as no file.
        /// </summary>
        private static string ResolveDropdownJsonPath(MuseumSpecimenRecord model)
        {
            try
            {
                string profileAwarePath = ProfileAwareDropdownResolver.ResolveDropdownProfileFile(model);
                if (!string.IsNullOrWhiteSpace(profileAwarePath))
                {
                    return profileAwarePath;
                }

                string localityLabel = model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
                return GenericDropdownLoader.ResolveDropdownJsonPath(
                    CollectionDataPathProvider.DropdownFolder,
                    localityLabel);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Label precedence: a top-level Label, then Fields.Label, then a composite built from
        /// PrimaryRisk, SecondaryRisk and Likelihood. After that, all non-blank string values in
        /// Fields are joined with " | ", so {"A":"x","B":"y"} gives "x | y". An empty result makes
        /// the caller skip the item.
        /// </summary>
        private string GetDropdownDisplayLabel(JsonElement itemElement)
        {
            if (itemElement.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out JsonElement labelElement))
            {
                return labelElement.GetString() ?? string.Empty;
            }

            if (itemElement.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out JsonElement fieldsElement))
            {
                if (fieldsElement.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out JsonElement nestedLabelElement))
                {
                    return nestedLabelElement.GetString() ?? string.Empty;
                }

                if (fieldsElement.TryGetProperty(_runtimeSettings.PrimaryRiskPropertyName, out JsonElement primaryElement))
                {
                    string primary = primaryElement.GetString() ?? string.Empty;
                    string secondary = fieldsElement.TryGetProperty(_runtimeSettings.SecondaryRiskPropertyName, out JsonElement secondaryElement)
                        ? secondaryElement.GetString() ?? string.Empty
                        : string.Empty;

                    string likelihood = fieldsElement.TryGetProperty(_runtimeSettings.LikelihoodPropertyName, out JsonElement likelihoodElement)
                        ? likelihoodElement.GetString() ?? string.Empty
                        : string.Empty;

                    string result = primary;

                    // Blank secondary risk or likelihood parts are omitted, so primary "Mould"
                    // alone stays "Mould".
                    if (!string.IsNullOrWhiteSpace(secondary))
                    {
                        result += _runtimeSettings.RiskLabelSeparator + secondary;
                    }

                    if (!string.IsNullOrWhiteSpace(likelihood))
                    {
                        result += _runtimeSettings.LikelihoodPrefix + likelihood + _runtimeSettings.LikelihoodSuffix;
                    }

                    return result;
                }

                List<string> parts = new List<string>();

                foreach (JsonProperty property in fieldsElement.EnumerateObject())
                {
                    // A non-string field value makes GetString throw, which ends the whole load in
                    // the caller's catch.
                    string value = property.Value.GetString();

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        parts.Add(value);
                    }
                }

                if (parts.Count > 0)
                {
                    return string.Join(" | ", parts);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Description precedence: a top-level Description, then Fields.Description, then five
        /// labelled lines from the risk fields. Those lines are written even when their values are
        /// empty. An item without Fields gets an empty description.
        /// </summary>
        private string GetDropdownDisplayDescription(JsonElement itemElement)
        {
            if (itemElement.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out JsonElement descriptionElement))
            {
                return descriptionElement.GetString() ?? string.Empty;
            }

            if (itemElement.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out JsonElement fieldsElement))
            {
                if (fieldsElement.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out JsonElement nestedDescriptionElement))
                {
                    return nestedDescriptionElement.GetString() ?? string.Empty;
                }

                string primary = fieldsElement.TryGetProperty(_runtimeSettings.PrimaryRiskPropertyName, out JsonElement primaryElement)
                    ? primaryElement.GetString() ?? string.Empty
                    : string.Empty;

                string secondary = fieldsElement.TryGetProperty(_runtimeSettings.SecondaryRiskPropertyName, out JsonElement secondaryElement)
                    ? secondaryElement.GetString() ?? string.Empty
                    : string.Empty;

                string likelihood = fieldsElement.TryGetProperty(_runtimeSettings.LikelihoodPropertyName, out JsonElement likelihoodElement)
                    ? likelihoodElement.GetString() ?? string.Empty
                    : string.Empty;

                string impact = fieldsElement.TryGetProperty(_runtimeSettings.ImpactPropertyName, out JsonElement impactElement)
                    ? impactElement.GetString() ?? string.Empty
                    : string.Empty;

                string comment = fieldsElement.TryGetProperty(_runtimeSettings.CommentPropertyName, out JsonElement commentElement)
                    ? commentElement.GetString() ?? string.Empty
                    : string.Empty;

                return
                    _runtimeSettings.PrimaryLineLabel + primary + "\r\n" +
                    _runtimeSettings.SecondaryLineLabel + secondary + "\r\n" +
                    _runtimeSettings.LikelihoodLineLabel + likelihood + "\r\n" +
                    _runtimeSettings.ImpactLineLabel + impact + "\r\n" +
                    _runtimeSettings.CommentLineLabel + comment;
            }

            return string.Empty;
        }

        /// <summary>
        /// Binder getter. Unlike the other accessors it never pads the list, returning null when
        /// the list is missing or the index is out of range.
        /// </summary>
        private ConditionMonitoring GetCurrentSection(MuseumSpecimenRecord specimenRecord)
        {
            List<ConditionMonitoring> list = specimenRecord.ConservationAndStorage?.ConditionMonitoringList;
            if (list == null)
            {
                return null;
            }

            if (_currentIndex < 0 || _currentIndex >= list.Count)
            {
                return null;
            }

            return list[_currentIndex];
        }

        /// <summary>
        /// Binder setter. Pads first, then replaces the entry at the current index with the section
        /// it is given.
        /// </summary>
        private void UpdateCurrentSection(MuseumSpecimenRecord specimenRecord, ConditionMonitoring section)
        {
            EnsureListExists(specimenRecord, _currentIndex);
            specimenRecord.ConservationAndStorage.ConditionMonitoringList[_currentIndex] = section;
        }

        /// <summary>
        /// Any focus change inside the control recomputes overlay visibility from ContainsFocus.
        /// </summary>
        private void GenericControl_GotFocus(object sender, EventArgs e)
        {
            RefreshOverlayFromFocus();
        }

        private void GenericControl_LostFocus(object sender, EventArgs e)
        {
            RefreshOverlayFromFocus();
        }

        /// <summary>
        /// Runs later through BeginInvoke, by which time the control may already be disposed. It
        /// hides the overlay only if focus has left the control.
        /// </summary>
        private void ForceHideIfNotFocused()
        {
            if (IsDisposed || ContainsFocus)
            {
                return;
            }

            SetOverlayVisible(false);
        }

        /// <summary>
        /// The message filter is removed so the application no longer keeps this control registered
        /// and calling it after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_messageFilterInstalled)
                {
                    Application.RemoveMessageFilter(this);
                    _messageFilterInstalled = false;
                }

                components?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
