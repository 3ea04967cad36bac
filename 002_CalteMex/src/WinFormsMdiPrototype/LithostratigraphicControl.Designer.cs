using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    partial class LithostratigraphicControl
    {
        private System.ComponentModel.IContainer components;
        
        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource;
        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource1;
        private System.Windows.Forms.Label SectionTitle;
        private System.Windows.Forms.ToolTip warningToolTip;
        
        private System.Windows.Forms.CheckBox chk_FreeTextMode;
        private System.Windows.Forms.Label lbl_Locality;
        private System.Windows.Forms.ComboBox cbo_Locality;
        private System.Windows.Forms.TextBox txt_Locality;
        private System.Windows.Forms.PictureBox picWarn_Locality;
        private System.Windows.Forms.Label lbl_Region;
        private System.Windows.Forms.ComboBox cbo_Region;
        private System.Windows.Forms.TextBox txt_Region;
        private System.Windows.Forms.PictureBox picWarn_Region;
        private System.Windows.Forms.Label lbl_Formation;
        private System.Windows.Forms.ComboBox cbo_Formation;
        private System.Windows.Forms.TextBox txt_Formation;
        private System.Windows.Forms.PictureBox picWarn_Formation;
        private System.Windows.Forms.Label lbl_Group;
        private System.Windows.Forms.ComboBox cbo_Group;
        private System.Windows.Forms.TextBox txt_Group;
        private System.Windows.Forms.PictureBox picWarn_Group;
        private System.Windows.Forms.Label lbl_DepositionalEnvironment;
        private System.Windows.Forms.ComboBox cbo_DepositionalEnvironment;
        private System.Windows.Forms.TextBox txt_DepositionalEnvironment;
        private System.Windows.Forms.PictureBox picWarn_DepositionalEnvironment;
        private System.Windows.Forms.Label lbl_Note;
        private System.Windows.Forms.TextBox val_Note;

        private bool _loadingUi;
        private bool _cachesInitialized;
        private bool _isFreeTextMode;
        private bool _dynamicSourcesLoaded;
        private bool _siteIdentityLockApplied;

        public override bool IsEditorEnabled
        {
            get { return base.IsEditorEnabled; }
        }

        protected override bool RefreshOnEnter
        {
            get { return false; }
        }

        private RuntimeSettings _runtimeSettings = RuntimeSettings.CreateDefault();
        private SelectionCache _dropdownCache = new SelectionCache();
        private SelectionCache _textCache = new SelectionCache();

        public LithostratigraphicControl(CalteMex.Entities.MuseumSpecimenRecord specimenRecord)
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw,
                true);

            DoubleBuffered = true;
            
            LoadLithostratigraphicRuntimeSettings();
            _runtimeSettings.SiteJsonFolderPath = CalteMex.Collections.CollectionDataPathProvider.SitesFolder ?? string.Empty;
            _runtimeSettings.DropdownJsonPath = CalteMex.Collections.CollectionDataPathProvider.DropdownFolder ?? string.Empty;
            InitializeComponent();
            _activeBorder = false;
            BorderStyle = BorderStyle.None;

            HandleCreated += LithostratigraphicControl_HandleCreated;
            HandleCreated += OnControlHandleCreated;

            SetModel(specimenRecord ?? new CalteMex.Entities.MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<CalteMex.Entities.MuseumSpecimenRecord,
                                         CalteMex.Entities.Lithostratigraphic>
            CreateBinder()
        {
            return new TextBoxBinder<CalteMex.Entities.MuseumSpecimenRecord,
                                     CalteMex.Entities.Lithostratigraphic>(
                m => m.GeologyAndContext?.Lithostratigraphy,
                (m, s) =>
                {
                    m.GeologyAndContext ??= new CalteMex.Entities.GeologyAndContext();
                    m.GeologyAndContext.Lithostratigraphy = s;
                });
        }

        protected override void ConfigureBindings(
            TextBoxBinder<CalteMex.Entities.MuseumSpecimenRecord,
                         CalteMex.Entities.Lithostratigraphic> binder)
        {
            binder.Bind(val_Note, s => s.Note);
        }

        public override void SetModel(CalteMex.Entities.MuseumSpecimenRecord model)
        {
            if (IsSiteLockedContext() || CurrentRecordSourceChanges.DropdownSourceChanged || CurrentRecordSourceChanges.GeologySourceChanged)
            {
                _dynamicSourcesLoaded = false;
                _cachesInitialized = false; 
            }

            if (!ReferenceEquals(model, Model))
            {
                _cachesInitialized = false;
            }

            base.SetModel(model ?? new CalteMex.Entities.MuseumSpecimenRecord());

            UpdateSiteIdentityLock();
        }

        protected override void RefreshEditorUiFromModel()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            EnsureDynamicSourcesLoaded();
            ApplyRecordIdentityAsLithostratigraphicSite();
            LoadLithostratigraphicCachesFromModel();
            LoadUiFromCaches();
            UpdateSiteIdentityLock();
        }

        protected override void SyncCustomUiStateToSection()
        {
            SyncFromVisibleControls();
        }

        protected override CalteMex.Entities.Lithostratigraphic GetSectionOrNull()
        {
            return Model?.GeologyAndContext?.Lithostratigraphy;
        }

        protected override CalteMex.Entities.Lithostratigraphic GetOrCreateSection()
        {
            if (Model == null)
            {
                return null;
            }

            Model.GeologyAndContext ??= new CalteMex.Entities.GeologyAndContext();
            Model.GeologyAndContext.Lithostratigraphy ??= new CalteMex.Entities.Lithostratigraphic();

            return Model.GeologyAndContext.Lithostratigraphy;
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new System.Windows.Forms.BindingSource(components);
            museumSpecimenRecordBindingSource1 = new System.Windows.Forms.BindingSource(components);
            warningToolTip = new System.Windows.Forms.ToolTip(components);

            SectionTitle = new System.Windows.Forms.Label();
            chk_FreeTextMode = new System.Windows.Forms.CheckBox();

            lbl_Locality = new System.Windows.Forms.Label();
            cbo_Locality = new System.Windows.Forms.ComboBox();
            txt_Locality = new System.Windows.Forms.TextBox();
            picWarn_Locality = new System.Windows.Forms.PictureBox();

            lbl_Region = new System.Windows.Forms.Label();
            cbo_Region = new System.Windows.Forms.ComboBox();
            txt_Region = new System.Windows.Forms.TextBox();
            picWarn_Region = new System.Windows.Forms.PictureBox();

            lbl_Formation = new System.Windows.Forms.Label();
            cbo_Formation = new System.Windows.Forms.ComboBox();
            txt_Formation = new System.Windows.Forms.TextBox();
            picWarn_Formation = new System.Windows.Forms.PictureBox();

            lbl_Group = new System.Windows.Forms.Label();
            cbo_Group = new System.Windows.Forms.ComboBox();
            txt_Group = new System.Windows.Forms.TextBox();
            picWarn_Group = new System.Windows.Forms.PictureBox();

            lbl_DepositionalEnvironment = new System.Windows.Forms.Label();
            cbo_DepositionalEnvironment = new System.Windows.Forms.ComboBox();
            txt_DepositionalEnvironment = new System.Windows.Forms.TextBox();
            picWarn_DepositionalEnvironment = new System.Windows.Forms.PictureBox();

            lbl_Note = new System.Windows.Forms.Label();
            val_Note = new System.Windows.Forms.TextBox();

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_Locality).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_Region).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_Formation).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_Group).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_DepositionalEnvironment).BeginInit();
            SuspendLayout();

            // 
            // Data sources only provide typing context. The bound object remains
            // the lithostratigraphic part of the MuseumSpecimenRecord.
            // 
            museumSpecimenRecordBindingSource.DataSource = typeof(CalteMex.Entities.MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(CalteMex.Entities.MuseumSpecimenRecord);

            // 
            // SectionTitle
            // 
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new System.Drawing.Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new System.Drawing.Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            // 
            // chk_FreeTextMode
            // 
            chk_FreeTextMode.AutoSize = true;
            chk_FreeTextMode.Location = new System.Drawing.Point(_runtimeSettings.FreeTextCheckboxX, _runtimeSettings.FreeTextCheckboxY);
            chk_FreeTextMode.Name = _runtimeSettings.FreeTextCheckboxName;
            chk_FreeTextMode.Text = _runtimeSettings.FreeTextCheckboxText;
            chk_FreeTextMode.CheckedChanged += chk_FreeTextMode_CheckedChanged;
            warningToolTip.SetToolTip(chk_FreeTextMode, CalteMex.UI.ToolTipTextFormatter.Wrap(_runtimeSettings.FreeTextCheckboxToolTip, 72));

            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;

            var textSize = new System.Drawing.Size(_runtimeSettings.TextBoxWidth, _runtimeSettings.ControlHeight);
            var comboSize = new System.Drawing.Size(_runtimeSettings.ComboWidth, _runtimeSettings.ControlHeight);
            var warningSize = new System.Drawing.Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight);

            AddDropdownRow(
                lbl_Locality,
                cbo_Locality,
                txt_Locality,
                picWarn_Locality,
                _runtimeSettings.LabelLocality,
                1,
                cache => cache.Locality,
                (cache, v) => cache.Locality = v,
                cache => cache.LocalityText,
                (cache, v) => cache.LocalityText = v);

            cbo_Locality.SelectedIndexChanged += OnLocalitySelectionChanged;

            AddDropdownRow(
                lbl_Region,
                cbo_Region,
                txt_Region,
                picWarn_Region,
                _runtimeSettings.LabelRegion,
                2,
                cache => cache.Region,
                (cache, v) => cache.Region = v,
                cache => cache.RegionText,
                (cache, v) => cache.RegionText = v);

            AddDropdownRow(
                lbl_Formation,
                cbo_Formation,
                txt_Formation,
                picWarn_Formation,
                _runtimeSettings.LabelFormation,
                3,
                cache => cache.Formation,
                (cache, v) => cache.Formation = v,
                cache => cache.FormationText,
                (cache, v) => cache.FormationText = v);

            AddDropdownRow(
                lbl_Group,
                cbo_Group,
                txt_Group,
                picWarn_Group,
                _runtimeSettings.LabelGroup,
                4,
                cache => cache.Group,
                (cache, v) => cache.Group = v,
                cache => cache.GroupText,
                (cache, v) => cache.GroupText = v);

            AddDropdownRow(
                lbl_DepositionalEnvironment,
                cbo_DepositionalEnvironment,
                txt_DepositionalEnvironment,
                picWarn_DepositionalEnvironment,
                _runtimeSettings.LabelDepositionalEnvironment,
                5,
                cache => cache.DepositionalEnvironment,
                (cache, v) => cache.DepositionalEnvironment = v,
                cache => cache.DepositionalEnvironmentText,
                (cache, v) => cache.DepositionalEnvironmentText = v);

            AddTextRow(lbl_Note, val_Note, _runtimeSettings.LabelNote, 6, true, _runtimeSettings.NoteHeight);

            Controls.Add(SectionTitle);
            Controls.Add(chk_FreeTextMode);

            Name = _runtimeSettings.ControlName;
            Size = new System.Drawing.Size(
                _runtimeSettings.ControlWidth,
                _fix_Height ? _Height : y + _runtimeSettings.FinalHeightPadding);

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_Locality).EndInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_Region).EndInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_Formation).EndInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_Group).EndInit();
            ((System.ComponentModel.ISupportInitialize)picWarn_DepositionalEnvironment).EndInit();
            ResumeLayout(false);
            PerformLayout();

            void ConfigureWarningIcon(PictureBox pic, string tooltip)
            {
                pic.Size = warningSize;
                pic.SizeMode = PictureBoxSizeMode.StretchImage;
                pic.Image = System.Drawing.SystemIcons.Warning.ToBitmap();
                pic.Visible = false;
                pic.Cursor = Cursors.Help;

                warningToolTip.SetToolTip(pic, CalteMex.UI.ToolTipTextFormatter.Wrap(tooltip, 72));
            }

            void AddTextRow(Label label, TextBox textBox, string text, int tabIndex, bool multiline = false, int height = 27)
            {
                label.AutoSize = true;
                label.Location = new System.Drawing.Point(xLabel, y);
                label.Text = text;

                textBox.Location = new System.Drawing.Point(xValue, y - _runtimeSettings.TextBoxTopOffset);
                textBox.Size = multiline ? new System.Drawing.Size(textSize.Width, height) : textSize;
                textBox.TabIndex = tabIndex;
                textBox.Multiline = multiline;
                textBox.TextChanged += Generic_TextBox_TextChanged;

                Controls.Add(label);
                Controls.Add(textBox);

                y += multiline ? height + _runtimeSettings.MultilineBottomGap : row;
            }

            void AddDropdownRow(
                Label label,
                ComboBox combo,
                TextBox freeTextBox,
                PictureBox picWarn,
                string text,
                int tabIndex,
                Func<SelectionCache, DropdownValue2> cacheGetter,
                Action<SelectionCache, DropdownValue2> cacheSetter,
                Func<SelectionCache, string> textGetter,
                Action<SelectionCache, string> textSetter)
            {
                label.AutoSize = true;
                label.Location = new System.Drawing.Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                label.Text = text;

                combo.Location = new System.Drawing.Point(xValue, y);
                combo.Size = comboSize;
                combo.TabIndex = tabIndex;
                combo.DisplayMember = "Label";
                combo.ValueMember = "Id";
                combo.DropDownStyle = ComboBoxStyle.DropDownList;

                freeTextBox.Location = new System.Drawing.Point(xValue, y);
                freeTextBox.Size = textSize;
                freeTextBox.TabIndex = tabIndex;
                freeTextBox.Visible = false;
                freeTextBox.TextChanged += Generic_TextBox_TextChanged;

                ConfigureWarningIcon(picWarn, string.Format(_runtimeSettings.MissingGuidTooltipFormat, text));
                picWarn.Location = new System.Drawing.Point(
                    combo.Right + _runtimeSettings.WarningIconSpacing,
                    y + _runtimeSettings.WarningIconYOffset);
                UpdateComboWarningLayout(combo, picWarn, _runtimeSettings.ComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                combo.SelectedIndexChanged += OnComboSelectionChanged;
                freeTextBox.TextChanged += OnFreeTextChanged;

                Controls.Add(label);
                Controls.Add(combo);
                Controls.Add(freeTextBox);
                Controls.Add(picWarn);

                y += row;

                void OnComboSelectionChanged(object sender, EventArgs e)
                {
                    if (_loadingUi || _isFreeTextMode)
                    {
                        return;
                    }

                    var sel = DropdownUiHelper2.GetSelectedDropdownValue(combo);
                    var previousLabel = cacheGetter(_dropdownCache)?.Label;
                    cacheSetter(_dropdownCache, Clone(sel));

                    if (string.IsNullOrWhiteSpace(textGetter(_textCache)) ||
                        string.Equals(textGetter(_textCache), previousLabel, StringComparison.Ordinal))
                    {
                        textSetter(_textCache, sel?.Label);
                    }

                    picWarn.Visible = combo.SelectedItem is DropdownItem2 selectedItem && selectedItem.IsMissing;

                    if (picWarn.Visible && combo.SelectedItem is DropdownItem2 missingItem)
                    {
                        var tooltip = string.Format(_runtimeSettings.MissingValueTooltipFormat, missingItem.Label);
                        warningToolTip.SetToolTip(picWarn, CalteMex.UI.ToolTipTextFormatter.Wrap(tooltip, 72));
                    }

                    UpdateComboWarningLayout(combo, picWarn, _runtimeSettings.ComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                    QueueAutoSave(true);
                }

                void OnFreeTextChanged(object sender, EventArgs e)
                {
                    if (_loadingUi || !_isFreeTextMode)
                    {
                        return;
                    }

                    textSetter(_textCache, freeTextBox.Text);

                    if (cacheGetter(_dropdownCache) == null && !string.IsNullOrWhiteSpace(freeTextBox.Text))
                    {
                        cacheSetter(_dropdownCache, new DropdownValue2 { Id = null, Label = freeTextBox.Text });
                    }
                }
            }

            void OnLocalitySelectionChanged(object sender, EventArgs e)
            {
                if (_loadingUi || _isFreeTextMode)
                {
                    return;
                }

                if (IsSiteLockedContext())
                {
                    ApplyRecordIdentityAsLithostratigraphicSite();
                    UpdateSiteIdentityLock();
                    return;
                }

                var sel = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Locality);

                _dropdownCache.Locality = Clone(sel);
                _textCache.LocalityText = sel?.Label;

                var lit = GetOrCreateSection();
                if (lit != null)
                {
                    lit.Locality = Clone(sel);
                }

                ApplyTaxonomyProfileAsDropdownProfile(sel);
                ReloadCachedDynamicTaxonomicCombos(clearLinkedSelections: true);
                RefreshDynamicControlsIfProfileChanged();

                QueueAutoSave(true);
            }
        }

        private void EnsureDynamicSourcesLoaded(bool forceReload = false)
        {
            if (_dynamicSourcesLoaded && !forceReload)
            {
                return;
            }

            bool previousLoadingState = _loadingUi;
            _loadingUi = true;

            try
            {
                DropdownUiHelper2.ReloadComboItems(cbo_Locality, LoadDynamicDropdownItems(_runtimeSettings.SiteDropdownKey));
                DropdownUiHelper2.ReloadComboItems(cbo_Region, LoadDynamicDropdownItems(_runtimeSettings.RegionDropdownKey));
                DropdownUiHelper2.ReloadComboItems(cbo_Formation, LoadDynamicDropdownItems(_runtimeSettings.FormationDropdownKey));
                DropdownUiHelper2.ReloadComboItems(cbo_Group, LoadDynamicDropdownItems(_runtimeSettings.GroupDropdownKey));
                DropdownUiHelper2.ReloadComboItems(cbo_DepositionalEnvironment, LoadDynamicDropdownItems(_runtimeSettings.DepositionalEnvironmentDropdownKey));

                _dynamicSourcesLoaded = true;
            }
            finally
            {
                _loadingUi = previousLoadingState;
            }
        }

        private void ReloadCachedDynamicTaxonomicCombos(bool clearLinkedSelections)
        {
            if (clearLinkedSelections)
            {
                _dropdownCache.Region = null;
                _dropdownCache.Formation = null;
                _dropdownCache.Group = null;
                _dropdownCache.DepositionalEnvironment = null;

                _textCache.RegionText = null;
                _textCache.FormationText = null;
                _textCache.GroupText = null;
                _textCache.DepositionalEnvironmentText = null;
            }

            bool previousLoadingState = _loadingUi;
            _loadingUi = true;

            try
            {
                DropdownUiHelper2.ReloadComboItems(cbo_Region, LoadDynamicDropdownItems(_runtimeSettings.RegionDropdownKey));
                DropdownUiHelper2.ReloadComboItems(cbo_Formation, LoadDynamicDropdownItems(_runtimeSettings.FormationDropdownKey));
                DropdownUiHelper2.ReloadComboItems(cbo_Group, LoadDynamicDropdownItems(_runtimeSettings.GroupDropdownKey));
                DropdownUiHelper2.ReloadComboItems(cbo_DepositionalEnvironment, LoadDynamicDropdownItems(_runtimeSettings.DepositionalEnvironmentDropdownKey));

                SyncCombo(
                    cbo_Region,
                    picWarn_Region,
                    _dropdownCache.Region);

                SyncCombo(
                    cbo_Formation,
                    picWarn_Formation,
                    _dropdownCache.Formation);

                SyncCombo(
                    cbo_Group,
                    picWarn_Group,
                    _dropdownCache.Group);

                SyncCombo(
                    cbo_DepositionalEnvironment,
                    picWarn_DepositionalEnvironment,
                    _dropdownCache.DepositionalEnvironment);

                txt_Region.Text = _textCache.RegionText ?? string.Empty;
                txt_Formation.Text = _textCache.FormationText ?? string.Empty;
                txt_Group.Text = _textCache.GroupText ?? string.Empty;
                txt_DepositionalEnvironment.Text = _textCache.DepositionalEnvironmentText ?? string.Empty;
            }
            finally
            {
                _loadingUi = previousLoadingState;
            }
        }

        private void chk_FreeTextMode_CheckedChanged(object sender, EventArgs e)
        {
            if (_loadingUi)
            {
                return;
            }
  
            LoadLithostratigraphicCachesFromModel();
            _isFreeTextMode = chk_FreeTextMode.Checked;

            if (_isFreeTextMode)
            {
                EnterFreeTextMode();
            }
            else
            {
                ExitFreeTextMode();
            }

            UpdateControlVisibility();
            LoadUiFromCaches();
            QueueAutoSave(true);
        }

        private void LoadLithostratigraphicCachesFromModel()
        {
            if (_cachesInitialized)
            {
                return;
            }

            var lit = GetSectionOrNull();

            _dropdownCache = new SelectionCache
            {
                Locality = Clone(lit?.Locality),
                Region = Clone(lit?.Region),
                Formation = Clone(lit?.Formation),
                Group = Clone(lit?.Group),
                DepositionalEnvironment = Clone(lit?.DepositionalEnvironment),
                LocalityText = lit?.Locality?.Label,
                RegionText = lit?.Region?.Label,
                FormationText = lit?.Formation?.Label,
                GroupText = lit?.Group?.Label,
                DepositionalEnvironmentText = lit?.DepositionalEnvironment?.Label
            };

            _textCache = new SelectionCache
            {
                LocalityText = lit?.Locality?.Label,
                RegionText = lit?.Region?.Label,
                FormationText = lit?.Formation?.Label,
                GroupText = lit?.Group?.Label,
                DepositionalEnvironmentText = lit?.DepositionalEnvironment?.Label,

                Locality = new DropdownValue2 { Id = null, Label = lit?.Locality?.Label },
                Region = new DropdownValue2 { Id = null, Label = lit?.Region?.Label },
                Formation = new DropdownValue2 { Id = null, Label = lit?.Formation?.Label },
                Group = new DropdownValue2 { Id = null, Label = lit?.Group?.Label },
                DepositionalEnvironment =
                    new DropdownValue2 { Id = null, Label = lit?.DepositionalEnvironment?.Label }
            };
          
            _isFreeTextMode = false;

            _cachesInitialized = true;
        }

        private void LoadUiFromCaches()
        {
            _loadingUi = true;

            try
            {
                chk_FreeTextMode.Checked = _isFreeTextMode;
                UpdateControlVisibility();

                SyncCombo(cbo_Locality, picWarn_Locality, _dropdownCache.Locality);
                SyncCombo(cbo_Region, picWarn_Region, _dropdownCache.Region);
                SyncCombo(cbo_Formation, picWarn_Formation, _dropdownCache.Formation);
                SyncCombo(cbo_Group, picWarn_Group, _dropdownCache.Group);
                SyncCombo(
                    cbo_DepositionalEnvironment,
                    picWarn_DepositionalEnvironment,
                    _dropdownCache.DepositionalEnvironment);

                txt_Locality.Text = _textCache.LocalityText ?? string.Empty;
                txt_Region.Text = _textCache.RegionText ?? string.Empty;
                txt_Formation.Text = _textCache.FormationText ?? string.Empty;
                txt_Group.Text = _textCache.GroupText ?? string.Empty;
                txt_DepositionalEnvironment.Text = _textCache.DepositionalEnvironmentText ?? string.Empty;
            }
            finally
            {
                _loadingUi = false;
            }
        }

        private void UpdateControlVisibility()
        {
            bool free = !_isFreeTextMode;

            cbo_Locality.Visible = free;
            cbo_Region.Visible = free;
            cbo_Formation.Visible = free;
            cbo_Group.Visible = free;
            cbo_DepositionalEnvironment.Visible = free;

            txt_Locality.Visible = !free;
            txt_Region.Visible = !free;
            txt_Formation.Visible = !free;
            txt_Group.Visible = !free;
            txt_DepositionalEnvironment.Visible = !free;

            if (!free)
            {
                picWarn_Locality.Visible = false;
                picWarn_Region.Visible = false;
                picWarn_Formation.Visible = false;
                picWarn_Group.Visible = false;
                picWarn_DepositionalEnvironment.Visible = false;
            }

            UpdateComboWarningLayout(
                cbo_Locality,
                picWarn_Locality,
                _runtimeSettings.ComboWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            UpdateComboWarningLayout(
                cbo_Region,
                picWarn_Region,
                _runtimeSettings.ComboWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            UpdateComboWarningLayout(
                cbo_Formation,
                picWarn_Formation,
                _runtimeSettings.ComboWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            UpdateComboWarningLayout(
                cbo_Group,
                picWarn_Group,
                _runtimeSettings.ComboWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            UpdateComboWarningLayout(
                cbo_DepositionalEnvironment,
                picWarn_DepositionalEnvironment,
                _runtimeSettings.ComboWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            UpdateSiteIdentityLock();
        }

        private void EnterFreeTextMode()
        {
            // Keep whatever is already in the caches and copy curently selected
            // dropdown labels into the text boxes if the text boxes are empty.
            _textCache.LocalityText = string.IsNullOrWhiteSpace(_textCache.LocalityText) ? _dropdownCache.Locality?.Label : _textCache.LocalityText;
            _textCache.RegionText = string.IsNullOrWhiteSpace(_textCache.RegionText) ? _dropdownCache.Region?.Label : _textCache.RegionText;
            _textCache.FormationText = string.IsNullOrWhiteSpace(_textCache.FormationText) ? _dropdownCache.Formation?.Label : _textCache.FormationText;
            _textCache.GroupText = string.IsNullOrWhiteSpace(_textCache.GroupText) ? _dropdownCache.Group?.Label : _textCache.GroupText;
            _textCache.DepositionalEnvironmentText = string.IsNullOrWhiteSpace(_textCache.DepositionalEnvironmentText) ? _dropdownCache.DepositionalEnvironment?.Label : _textCache.DepositionalEnvironmentText;
        }

        private void ExitFreeTextMode()
        {
            // If the user typed free text while free text mode was active, keep it as
            // a pending value in the dropdown cache. It normally exists only if a
            // previous dropdown selection existed; otherwise create a free-text cache entry.
            if (_dropdownCache.Locality == null && !string.IsNullOrWhiteSpace(_textCache.LocalityText))
            {
                _dropdownCache.Locality = new DropdownValue2 { Id = null, Label = _textCache.LocalityText };
            }

            if (_dropdownCache.Region == null && !string.IsNullOrWhiteSpace(_textCache.RegionText))
            {
                _dropdownCache.Region = new DropdownValue2 { Id = null, Label = _textCache.RegionText };
            }

            if (_dropdownCache.Formation == null && !string.IsNullOrWhiteSpace(_textCache.FormationText))
            {
                _dropdownCache.Formation = new DropdownValue2 { Id = null, Label = _textCache.FormationText };
            }

            if (_dropdownCache.Group == null && !string.IsNullOrWhiteSpace(_textCache.GroupText))
            {
                _dropdownCache.Group = new DropdownValue2 { Id = null, Label = _textCache.GroupText };
            }

            if (_dropdownCache.DepositionalEnvironment == null && !string.IsNullOrWhiteSpace(_textCache.DepositionalEnvironmentText))
            {
                _dropdownCache.DepositionalEnvironment = new DropdownValue2 { Id = null, Label = _textCache.DepositionalEnvironmentText };
            }
        }

        private void SyncFromVisibleControls()
        {
            CalteMex.Entities.Lithostratigraphic lit = GetOrCreateSection();
            if (lit == null)
            {
                return;
            }

            var siteLock = IsSiteLockedContext() ? GetRecordIdentityInventoryNumberAsDropdownValue() : null;

            if (_isFreeTextMode)
            {
                lit.Locality = siteLock ?? CreateFreeTextObject(_textCache.LocalityText);
                lit.Region = CreateFreeTextObject(_textCache.RegionText);
                lit.Formation = CreateFreeTextObject(_textCache.FormationText);
                lit.Group = CreateFreeTextObject(_textCache.GroupText);
                lit.DepositionalEnvironment = CreateFreeTextObject(_textCache.DepositionalEnvironmentText);
            }
            else
            {
                lit.Locality = siteLock ?? Clone(_dropdownCache.Locality);
                lit.Region = Clone(_dropdownCache.Region);
                lit.Formation = Clone(_dropdownCache.Formation);
                lit.Group = Clone(_dropdownCache.Group);
                lit.DepositionalEnvironment = Clone(_dropdownCache.DepositionalEnvironment);
            }

            if (siteLock != null)
            {
                _dropdownCache.Locality = Clone(siteLock);
                _textCache.LocalityText = siteLock.Label;
            }

            lit.Note = val_Note.Text;
        }

        public void RefreshSiteIdentityFromRecordIdentity()
        {
            if (!IsSiteLockedContext())
            {
                return;
            }

            ApplyRecordIdentityAsLithostratigraphicSite();
            _cachesInitialized = false;
            LoadLithostratigraphicCachesFromModel();
            LoadUiFromCaches();
            UpdateSiteIdentityLock();
            QueueAutoSave(true);
        }

        private void ApplyRecordIdentityAsLithostratigraphicSite()
        {
            if (!IsSiteLockedContext())
            {
                return;
            }

            var siteFromRecord = GetRecordIdentityInventoryNumberAsDropdownValue();
            if (siteFromRecord == null)
            {
                return;
            }

            Model.GeologyAndContext ??= new CalteMex.Entities.GeologyAndContext();
            Model.GeologyAndContext.Lithostratigraphy ??= new CalteMex.Entities.Lithostratigraphic();
            Model.GeologyAndContext.Lithostratigraphy.Locality = Clone(siteFromRecord);

            if (_cachesInitialized)
            {
                _dropdownCache.Locality = Clone(siteFromRecord);
                _textCache.LocalityText = siteFromRecord.Label;
            }
        }

        private DropdownValue2 GetRecordIdentityInventoryNumberAsDropdownValue()
        {
            var value = Model?.RecordIdentity?.InventoryNumber;
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            value = value.Trim();

            return new DropdownValue2
            {
                Id = value,
                Label = value
            };
        }

        private void UpdateSiteIdentityLock()
        {
            bool siteIsLocked = IsSiteLockedContext();

            bool versionChanged = _siteIdentityLockApplied != siteIsLocked;
            _siteIdentityLockApplied = siteIsLocked;

            if (cbo_Locality != null && !cbo_Locality.IsDisposed)
            {
                cbo_Locality.Enabled = !siteIsLocked && !IsCollectionReadOnly;

                warningToolTip.SetToolTip(
                    cbo_Locality,
                    CalteMex.UI.ToolTipTextFormatter.Wrap(
                        siteIsLocked
                            ? "For a Site record, the Site value is automatically copied from Record Identity / Inventory number."
                            : string.Empty,
                        72));
            }

            if (txt_Locality != null && !txt_Locality.IsDisposed)
            {
                txt_Locality.ReadOnly = siteIsLocked;
                txt_Locality.BackColor = siteIsLocked
                    ? System.Drawing.SystemColors.Control
                    : System.Drawing.SystemColors.Window;

                warningToolTip.SetToolTip(
                    txt_Locality,
                    CalteMex.UI.ToolTipTextFormatter.Wrap(
                        siteIsLocked
                            ? "For a Site record, the Site value is automatically copied from Record Identity / Inventory number."
                            : string.Empty,
                        72));
            }
        }

        private void ApplyTaxonomyProfileAsDropdownProfile(DropdownValue2 value)
        {
            if (!IsClassificationLikeContext())
            {
                return;
            }

            if (Model == null)
            {
                return;
            }

            var sitePath = ResolveSiteJsonPath(value);

            if (string.IsNullOrWhiteSpace(sitePath) || !File.Exists(sitePath))
            {
                return;
            }

            var (dropdownProfile, taxonomyProfile) = ExtractSiteProfileValues(sitePath);

            Model.RecordIdentity ??= new CalteMex.Entities.RecordIdentity();

            string normalizedDropdownProfile = dropdownProfile ?? string.Empty;
            string normalizedTaxonomyProfile = taxonomyProfile ?? string.Empty;

            bool dropdownChanged =
                !string.Equals(
                    Model.RecordIdentity.DropdownProfile ?? string.Empty,
                    normalizedDropdownProfile,
                    StringComparison.Ordinal);

            bool taxonomyChanged =
                !string.Equals(
                    Model.RecordIdentity.TaxonomyProfile ?? string.Empty,
                    normalizedTaxonomyProfile,
                    StringComparison.Ordinal);

            Model.RecordIdentity.DropdownProfile = normalizedDropdownProfile;
            Model.RecordIdentity.TaxonomyProfile = normalizedTaxonomyProfile;

            // Do not mark the record as changed while the form is being repopulated
            // after opening. These writes are synchronization helpers, not a user edit.
            if ((dropdownChanged || taxonomyChanged) && !CalteMex.ProfileSupport.RecordRefreshContext.IsProgrammaticModelRefresh)
            {
                Model.LastModification = true;
            }
        }

        private string ResolveSiteJsonPath(DropdownValue2 value)
        {
            if (value == null)
            {
                return null;
            }

            if (!Directory.Exists(_runtimeSettings.SiteJsonFolderPath))
            {
                return null;
            }

            string guid = value.Id;
            string label = value.Label;

            var files = Directory.GetFiles(
                _runtimeSettings.SiteJsonFolderPath,
                _runtimeSettings.SiteFilePattern,
                SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    var root = doc.RootElement;

                    var guidFromFile = GetSitedItemRecordId(root, file);
                    var locating = GetSitedItemValueLocatingUi(root, file);
                    var fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(file);

                    if (AreEquals(guid, guidFromFile)
                        || AreEquals(guid, fileNameWithoutExtension)
                        || AreEquals(label, locating)
                        || AreEquals(label, fileNameWithoutExtension))
                    {
                        return file;
                    }
                }
                catch
                {
                    // Ignore malformed JSON files
                }
            }

            return null;
        }

        private static (string DropdownProfile, string TaxonomyProfile) ExtractSiteProfileValues(string jsonPath)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
                var root = doc.RootElement;

                string? dropdownProfile = null;
                string? taxonomyProfile = null;

                if (TryGetProperty(root, out var recordIdentity, "record_identity"))
                {
                    if (recordIdentity.TryGetProperty("dropdown_profile", out var dropdownProfileValue))
                    {
                        dropdownProfile = dropdownProfileValue.GetString();
                    }

                    if (recordIdentity.TryGetProperty("taxonomy_profile", out var taxonomyProfileValue))
                    {
                        taxonomyProfile = taxonomyProfileValue.GetString();
                    }
                }

                return (dropdownProfile, taxonomyProfile);
            }
            catch
            {
                return (null, null);
            }
        }

        private void RefreshDynamicControlsIfProfileChanged()
        {
            if (Model == null)
            {
                return;
            }

            var root = this.FindForm() ?? Parent;
            if (root == null)
            {
                return;
            }

            foreach (Control ctrl in EnumerateAllControls(root))
            {
                if (ctrl is RecordIdentityControl ri)
                {
                    ri.SetModel(Model);
                    return;
                }
            }
        }

        private static IEnumerable<Control> EnumerateAllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;

                foreach (var nested in EnumerateAllControls(child))
                {
                    yield return nested;
                }
            }
        }

        private bool IsSiteLockedContext()
        {
            string formName = this.FindForm()?.GetType().Name ?? string.Empty;

            if (formName.Equals("FossilSiteViewForm", StringComparison.OrdinalIgnoreCase)
                || formName.Contains("SiteView", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        private bool IsClassificationLikeContext()
        {
            string formName = this.FindForm()?.GetType().Name ?? string.Empty;

            if (formName.Equals("ScientificClassificationViewForm", StringComparison.OrdinalIgnoreCase)
                || formName.Contains("Specimen", StringComparison.OrdinalIgnoreCase)
                || formName.Contains("Classification", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Si no es Site, que sigui context taxonomic (Classification General o Specimen sense nom conegut)
            return !IsSiteLockedContext();
        }

        private static bool AreEquals(string? a, string? b)
        {
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void SyncCombo(ComboBox combo, PictureBox picWarn, DropdownValue2 value)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(
                combo,
                picWarn,
                value,
                _runtimeSettings.ComboWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            if (picWarn.Visible && combo.SelectedItem is DropdownItem2 item)
            {
                var tooltip = string.Format(_runtimeSettings.MissingValueTooltipFormat, item.Label);
                warningToolTip.SetToolTip(picWarn, CalteMex.UI.ToolTipTextFormatter.Wrap(tooltip, 72));
            }
        }

        private List<DropdownItem2> LoadDynamicDropdownItems(string dropdownName)
        {
            if (string.Equals(dropdownName, _runtimeSettings.SiteDropdownKey, StringComparison.OrdinalIgnoreCase))
            {
                return LoadSiteItems();
            }

            var profileItems = LoadProfileGeologyItems(dropdownName);
            var existingItems = LoadFromJsonDropdown(dropdownName);

            if (profileItems.Count == 0)
            {
                return existingItems;
            }

            MergeDropdownItems(profileItems, existingItems);
            return profileItems;
        }

        private List<DropdownItem2> LoadProfileGeologyItems(string dropdownName)
        {
            if (string.Equals(dropdownName, _runtimeSettings.RegionDropdownKey, StringComparison.OrdinalIgnoreCase))
            {
                return CalteMex.ProfileSupport.GeologyProfileResolver.LoadLocalities(Model, true);
            }

            if (string.Equals(dropdownName, _runtimeSettings.FormationDropdownKey, StringComparison.OrdinalIgnoreCase))
            {
                return CalteMex.ProfileSupport.GeologyProfileResolver.LoadGeologicalUnits(
                    Model,
                    CalteMex.Geology.Domain.GeologicalUnitRank.Formation,
                    null);
            }

            if (string.Equals(dropdownName, _runtimeSettings.GroupDropdownKey, StringComparison.OrdinalIgnoreCase))
            {
                return CalteMex.ProfileSupport.GeologyProfileResolver.LoadGeologicalUnits(
                    Model,
                    CalteMex.Geology.Domain.GeologicalUnitRank.Group,
                    null);
            }

            if (string.Equals(dropdownName, _runtimeSettings.DepositionalEnvironmentDropdownKey, StringComparison.OrdinalIgnoreCase))
            {
                return CalteMex.ProfileSupport.GeologyProfileResolver.LoadEnvironments(Model);
            }

            return new List<DropdownItem2>();
        }

        private List<DropdownItem2> LoadFromJsonDropdown(string? dropdownName)
        {
            string dropdownPath = ResolveDropdownJsonPath() ?? string.Empty;

            return CalteMex.UI.GenericDropdownLoader.LoadDropdownItems(
                dropdownPath,
                dropdownName,
                new CalteMex.UI.DropdownDataSourceOptions
                {
                    DropdownsPropertyName = _runtimeSettings.DropdownsRootPropertyName,
                    ItemsPropertyName = _runtimeSettings.DropdownItemsPropertyName,
                    IdPropertyName = _runtimeSettings.DropdownIdPropertyName,
                    LabelPropertyName = _runtimeSettings.DropdownLabelPropertyName,
                    DescriptionPropertyName = _runtimeSettings.DropdownDescriptionPropertyName,
                    FieldsPropertyName = _runtimeSettings.DropdownFieldsPropertyName
                });
        }

        /// <summary>
        /// Keeps profile/geology values first, while preserving old Dropdown.json entries so older records can still select their legacy GUID/value.
        /// </summary>
        private static void MergeDropdownItems(List<DropdownItem2> target, IEnumerable<DropdownItem2> extraItems)
        {
            var labels = new HashSet<string>(
                target.Where(item => !string.IsNullOrWhiteSpace(item.Label))
                      .Select(item => item.Label.Trim()),
                StringComparer.CurrentCultureIgnoreCase);

            foreach (var item in extraItems ?? Enumerable.Empty<DropdownItem2>())
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Label))
                {
                    continue;
                }

                if (labels.Add(item.Label.Trim()))
                {
                    target.Add(item);
                }
            }

            target.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a?.Label, b?.Label));
        }
    
        private string ResolveDropdownJsonPath()
        {
            try
            {
                string profileDropdownPath = CalteMex.ProfileSupport.ProfileAwareDropdownResolver
                    .ResolveDropdownProfileFile(Model);

                if (!string.IsNullOrWhiteSpace(profileDropdownPath))
                {
                    return profileDropdownPath;
                }

                var localitat = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
                return CalteMex.UI.GenericDropdownLoader.ResolveDropdownJsonPath(
                    CalteMex.Collections.CollectionDataPathProvider.DropdownFolder,
                    localitat);
            }
            catch
            {
                return null;
            }
        }

        private List<DropdownItem2> LoadSiteItems()
        {
            var items = new List<DropdownItem2>();

            try
            {
                if (!Directory.Exists(_runtimeSettings.SiteJsonFolderPath))
                {
                    return items;
                }

                var files = Directory.GetFiles(
                    _runtimeSettings.SiteJsonFolderPath,
                    _runtimeSettings.SiteFilePattern,
                    SearchOption.TopDirectoryOnly);

                foreach (var file in files)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(file));
                        var root = doc.RootElement;

                        var recordId = GetSitedItemRecordId(root, file);
                        var locating = GetSitedItemValueLocatingUi(root, file);
                        var desciption = GetSiedItemDescription(root, file);

                        if (string.IsNullOrWhiteSpace(locating))
                        {
                            continue;
                        }

                        items.Add(new DropdownItem2
                        {
                            Id = recordId,
                            OriginalId = recordId,
                            Label = locating,
                            Description = desciption,
                            IsMissing = false
                        });
                    }
                    catch
                    {
                        // Ignore individual malformed files.
                    }
                }

                return items
                    .GroupBy(x => x.Id ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderBy(x => x.Label, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch
            {
                return new List<DropdownItem2>();
            }
        }

        private string GetSitedItemRecordId(JsonElement root, string filePath)
        {
            if (TryGetProperty(
                root,
                out var source,
                _runtimeSettings.SiteLithoRoot1,
                _runtimeSettings.SiteLithoRoot2,
                _runtimeSettings.SiteLocalityProperty))
            {
                if (source.TryGetProperty(_runtimeSettings.DropdownIdPropertyName, out var idValue))
                {
                    var id = idValue.GetString();
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        return id;
                    }
                }
            }

            if (TryGetProperty(root, out source,_runtimeSettings.SiteRecordIdentityProperty, _runtimeSettings.SiteDesignationProperty))
            {
                var txt = source.GetString();
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    return txt;
                }
            }

            return System.IO.Path.GetFileNameWithoutExtension(filePath);
        }
        private string GetSitedItemValueLocatingUi(JsonElement root, string filePath)
        {
            if (TryGetProperty(root, out var source,
                _runtimeSettings.SiteRecordIdentityProperty, _runtimeSettings.SiteDesignationProperty))
            {
                var txt = source.GetString();
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    return txt;
                }
            }

            if (TryGetProperty(
                root,
                out source,
                _runtimeSettings.SiteLithoRoot1,
                _runtimeSettings.SiteLithoRoot2,
                _runtimeSettings.SiteLocalityProperty))
            {
                if (source.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var labelValue))
                {
                    var label = labelValue.GetString();
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        return label;
                    }
                }
            }

            if (TryGetProperty(root, out source,
                _runtimeSettings.SiteRecordIdentityProperty, _runtimeSettings.SiteRecordTitleProperty))
            {
                var txt = source.GetString();
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    return txt;
                }
            }

            return System.IO.Path.GetFileNameWithoutExtension(filePath);
        }

        private string GetSiedItemDescription(JsonElement root, string filePath)
        {
            var parts = new List<string>();

            if (TryGetProperty(root, out JsonElement source,
                _runtimeSettings.SiteLithoRoot1, _runtimeSettings.SiteLithoRoot2, _runtimeSettings.SiteLocalityProperty))
            {
                if (source.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var labelValue))
                {
                    var label = labelValue.GetString();
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        parts.Add(string.Format(_runtimeSettings.SiteDescriptionLocalityFormat, label));
                    }
                }
            }

            if (TryGetProperty(root, out source,
                _runtimeSettings.SiteProvenanceProperty, _runtimeSettings.SiteRegionProperty))
            {
                if (source.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var regionValue))
                {
                    var region = regionValue.GetString();
                    if (!string.IsNullOrWhiteSpace(region))
                    {
                        parts.Add(string.Format(_runtimeSettings.SiteDescriptionRegionFormat, region));
                    }
                }
            }

            if (TryGetProperty(root, out source,
                _runtimeSettings.SiteLithoRoot1, _runtimeSettings.SiteLithoRoot2, _runtimeSettings.SiteFormationProperty))
            {
                if (source.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var formationValue))
                {
                    var formation = formationValue.GetString();
                    if (!string.IsNullOrWhiteSpace(formation))
                    {
                        parts.Add(string.Format(_runtimeSettings.SiteDescriptionFormationFormat, formation));
                    }
                }
            }

            if (parts.Count == 0)
            {
                parts.Add(System.IO.Path.GetFileName(filePath));
            }

            return string.Join(_runtimeSettings.SiteDescriptionSeparator, parts);
        }

        private static bool TryGetProperty(JsonElement root, out JsonElement result, params string[] path)
        {
            result = root;

            foreach (var name in path)
            {
                if (result.ValueKind != JsonValueKind.Object
                    || !result.TryGetProperty(name, out result))
                {
                    return false;
                }
            }

            return true;
        }

        private static void UpdateComboWarningLayout(ComboBox combo, PictureBox picWarn, int comboWidth, int warningIconSpacing, int warningIconWidth)
        {
            DropdownUiHelper2.UpdateComboWarningLayout(combo, picWarn, comboWidth, warningIconSpacing, warningIconWidth);
        }

        private static DropdownValue2 Clone(DropdownValue2 value)
        {
            return DropdownUiHelper2.CloneDropdownValue(value);
        }

        private static DropdownValue2 CreateFreeTextObject(string text)
        {
            return DropdownUiHelper2.ToFreeTextDropdownValue(text);
        }

        private void LithostratigraphicControl_HandleCreated(object sender, EventArgs e)
        {
            BorderStyle = BorderStyle.None;
        }

        private void OnControlHandleCreated(object sender, EventArgs e)
        {
            if (IsSiteLockedContext())
            {
                ApplyRecordIdentityAsLithostratigraphicSite();
                _cachesInitialized = false;
                LoadLithostratigraphicCachesFromModel();
                LoadUiFromCaches();
            }

            UpdateSiteIdentityLock();
        }

        private sealed class SelectionCache
        {
            public DropdownValue2 Locality { get; set; }
            public DropdownValue2 Region { get; set; }
            public DropdownValue2 Formation { get; set; }
            public DropdownValue2 Group { get; set; }
            public DropdownValue2 DepositionalEnvironment { get; set; }

            public string LocalityText { get; set; }
            public string RegionText { get; set; }
            public string FormationText { get; set; }
            public string GroupText { get; set; }
            public string DepositionalEnvironmentText { get; set; }
        }
    }
}
