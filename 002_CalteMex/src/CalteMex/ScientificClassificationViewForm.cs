using System.ComponentModel;
using CalteMex;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// The specimen record window. Its sections are the record editor controls enabled for the
    /// user's profile, all bound to one MuseumSpecimenRecord that is saved to LoadedPath two seconds
    /// after the last change. The site window (FossilSiteViewForm) is its counterpart for sites.
    /// </summary>
    public class ScientificClassificationViewForm : Form, ICollectionSwitchAwareDocument, ICollectionReadOnlyAwareDocument
    {
        /// <summary>
        /// Section keys (SectionCatalog) whose editor class is not named key + "Control".
        /// </summary>
        private static readonly Dictionary<string, string> ControlNamesByKey = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GpsForm"] = "GpsMapControl2",
            ["MacrostratMap"] = "MacrostratMapSectionControl",
            ["TaphonomySummary"] = "TaphonomyControl",
            ["MuseumExibition"] = "MuseumExibitionValueControl",
            ["AcquisitionDetails"] = "AdministratioControl"
        };

        private readonly FlowLayoutPanel _sectionsPanel = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = true,
            Padding = new Padding(4)
        };

        private readonly CollectionReadOnlyBanner _readOnlyBanner = new();

        /// <summary>The interval is in milliseconds, so saving happens 2 seconds after the last change.</summary>
        private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 2000 };

        private readonly AppSettings _settings = AppSettingsStore.Load();
        private MuseumSpecimenRecord _record = new();
        private bool _hasUnsavedChanges;
        private bool _discardPendingChangesOnClose;
        private bool _isCollectionReadOnly;
        private bool _displayRefreshPending;
        private bool _displayRefreshPaused;
        private int _lastScrollOffset;

        public ScientificClassificationViewForm() : this(null)
        {
        }

        public ScientificClassificationViewForm(string? specimenPath)
        {
            Width = 1000;
            Height = 700;
            StartPosition = FormStartPosition.CenterParent;

            Controls.Add(_sectionsPanel);
            Controls.Add(_readOnlyBanner);
            _readOnlyBanner.BringToFront();

            _sectionsPanel.Scroll += (_, _) => OnSectionsScrolled();
            _sectionsPanel.MouseWheel += (_, _) => OnSectionsScrolled();
            _debounce.Tick += (_, _) =>
            {
                _debounce.Stop();
                TrySaveRecord(true);
            };
            FormClosing += OnFormClosing;

            if (!string.IsNullOrWhiteSpace(specimenPath) && File.Exists(specimenPath))
            {
                LoadedPath = Path.GetFullPath(specimenPath);
                _record = JsonStore.LoadOrNew<MuseumSpecimenRecord>(LoadedPath);
            }

            CreateSections();
            UpdateTitle();
        }

        /// <summary>Raised after the record is saved, so the main window refreshes its index row.</summary>
        public event EventHandler<RecordIndexChangedEventArgs>? RecordIndexChanged;

        /// <summary>Raised when the user scrolls, so side-by-side comparison windows follow.</summary>
        public event EventHandler<ComparisonScrollChangedEventArgs>? ComparisonScrollChanged;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string? LoadedPath { get; set; }

        public string? CurrentRecordPath => LoadedPath;

        public string? CollectionDocumentPath => LoadedPath;

        /// <summary>A pending debounce counts as unsaved until it has saved.</summary>
        public bool HasUnsavedChanges => _hasUnsavedChanges || _debounce.Enabled;

        public bool IsCollectionReadOnly => _isCollectionReadOnly;

        /// <summary>
        /// Rebuilds the sections of every open specimen window, after the panel options changed.
        /// </summary>
        public static void RefreshCollapsiblePanelsInOpenSpecimenWindows()
        {
            foreach (ScientificClassificationViewForm form in Application.OpenForms.OfType<ScientificClassificationViewForm>().ToList())
            {
                if (!form.IsDisposed)
                    form.ReloadSectionsFromPreferences();
            }
        }

        /// <summary>
        /// Loads the record file into every section. A missing file or blank path is ignored.
        /// Pending edits of the previous record are saved first.
        /// </summary>
        public void LoadRecord(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            string fullPath = Path.GetFullPath(path);
            if (!string.Equals(fullPath, LoadedPath, StringComparison.OrdinalIgnoreCase) && HasUnsavedChanges && !_isCollectionReadOnly)
            {
                _debounce.Stop();
                TrySaveRecord(true);
            }

            _debounce.Stop();
            LoadedPath = fullPath;
            _record = JsonStore.LoadOrNew<MuseumSpecimenRecord>(fullPath);
            _hasUnsavedChanges = false;
            _discardPendingChangesOnClose = false;
            _displayRefreshPending = true;
            PushRecordToSections(this);
            UpdateTitle();
        }

        /// <summary>
        /// Lays out and repaints the sections after a record was pushed to them, unless the main
        /// window paused it while the user moves quickly through the index.
        /// </summary>
        public void ResumePendingRecordDisplayRefresh()
        {
            _displayRefreshPaused = false;
            if (!_displayRefreshPending)
                return;
            _displayRefreshPending = false;
            _sectionsPanel.PerformLayout();
            Invalidate(true);
        }

        /// <summary>Holds back the repaint until ResumePendingRecordDisplayRefresh.</summary>
        public void PausePendingRecordDisplayRefresh() => _displayRefreshPaused = true;

        /// <summary>
        /// Drops a pending repaint. The record itself is already in the sections, so a save never
        /// writes another record's data.
        /// </summary>
        public void CancelPendingRecordDisplayRefresh()
        {
            _displayRefreshPending = false;
            _displayRefreshPaused = false;
        }

        /// <summary>Scrolls to the section with that key and focuses it.</summary>
        public void NavigateToSection(string panelId)
        {
            Control? section = _sectionsPanel.Controls.Cast<Control>()
                .FirstOrDefault(control => control.Visible && string.Equals(control.Name, panelId, StringComparison.OrdinalIgnoreCase));
            if (section == null)
                return;
            _sectionsPanel.ScrollControlIntoView(section);
            section.Focus();
        }

        public int GetVerticalScrollOffset() => _sectionsPanel.VerticalScroll.Value;

        /// <summary>Applies another window's offset without raising ComparisonScrollChanged again.</summary>
        public void SetVerticalScrollOffsetFromComparison(int offset)
        {
            int value = Math.Max(_sectionsPanel.VerticalScroll.Minimum, Math.Min(offset, _sectionsPanel.VerticalScroll.Maximum));
            _lastScrollOffset = value;
            _sectionsPanel.AutoScrollPosition = new Point(-_sectionsPanel.AutoScrollPosition.X, value);
        }

        public void SetCollectionReadOnly(bool isReadOnly)
        {
            _isCollectionReadOnly = isReadOnly;
            // Stopping the timer prevents an automatic save; the unsaved flag is kept so closing
            // still prompts.
            if (isReadOnly)
                _debounce.Stop();

            foreach (UserControl section in _sectionsPanel.Controls.OfType<UserControl>())
            {
                if (section is ICollectionReadOnlyAwareControl aware)
                    aware.SetCollectionReadOnly(isReadOnly);
                else
                    CollectionReadOnlyUi.Apply(section, isReadOnly);
            }

            _readOnlyBanner.SetReadOnlyState(isReadOnly);
            UpdateTitle();
        }

        public bool TrySavePendingChangesForCollectionSwitch()
        {
            _debounce.Stop();
            return TrySaveRecord(true);
        }

        public void DiscardPendingChangesForCollectionSwitch()
        {
            _debounce.Stop();
            _discardPendingChangesOnClose = true;
            _hasUnsavedChanges = false;
        }

        /// <summary>
        /// Saves pending edits before a version restore replaces the file. A read-only collection
        /// reports success without writing.
        /// </summary>
        public bool TryPrepareForExternalRestore()
        {
            _debounce.Stop();
            return _isCollectionReadOnly || TrySaveRecord(true);
        }

        /// <summary>Reloads the file after its version was restored; the restored state is the new baseline.</summary>
        public void ReloadRecordFromDisk()
        {
            if (string.IsNullOrWhiteSpace(LoadedPath) || !File.Exists(LoadedPath))
                return;
            _debounce.Stop();
            _hasUnsavedChanges = false;
            LoadRecord(LoadedPath);
            ResumePendingRecordDisplayRefresh();
        }

        /// <summary>
        /// Saves pending edits, writes the stratigraphic position to the record file and reloads
        /// it. A blank return means success; otherwise the text tells what failed.
        /// </summary>
        public string PersistStratigraphicPositionFromFeature(StratigraphicSpecimenPosition position)
        {
            if (string.IsNullOrWhiteSpace(LoadedPath))
                return "The specimen window has no record file.";
            if (_isCollectionReadOnly)
                return "The collection is read-only.";
            _debounce.Stop();
            if (!TrySaveRecord(true))
                return "The open specimen record could not be saved.";

            string failure = StratigraphicSpecimenLinkService.PersistPosition(LoadedPath, position);
            if (string.IsNullOrWhiteSpace(failure))
                ReloadRecordFromDisk();
            return failure;
        }

        /// <summary>Rebuilds the sections after the enabled set changed.</summary>
        public void ReloadSectionsFromPreferences()
        {
            foreach (Control control in _sectionsPanel.Controls.Cast<Control>().ToList())
            {
                _sectionsPanel.Controls.Remove(control);
                control.Dispose();
            }
            CreateSections();
            SetCollectionReadOnly(_isCollectionReadOnly);
        }

        /// <summary>
        /// Creates one editor per section enabled in the preferences (the profile defaults when
        /// none are saved), in catalogue order. A section whose editor class is not in this build
        /// is left out.
        /// </summary>
        private void CreateSections()
        {
            UserPreferences prefs = PreferencesStore.LoadOrDefault();
            HashSet<string> enabled = prefs.EnabledSectionKeys is { Count: > 0 }
                ? new HashSet<string>(prefs.EnabledSectionKeys, StringComparer.OrdinalIgnoreCase)
                : SectionCatalog.DefaultSetOrBeginner(prefs.Profile);

            Type[] types;
            try
            {
                types = typeof(ScientificClassificationViewForm).Assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                // Types that cannot load (a missing optional dependency) are skipped.
                types = ex.Types.Where(type => type != null).ToArray()!;
            }
            int sectionWidth = 500;
            int sectionHeight = Math.Max(220, _settings.hiddenSettings.SectionHeight);

            _sectionsPanel.SuspendLayout();
            try
            {
                foreach (SectionOption option in SectionCatalog.All.Where(option => enabled.Contains(option.Key)))
                {
                    string controlName = ControlNamesByKey.TryGetValue(option.Key, out string? name) ? name : option.Key + "Control";
                    Type? controlType = types.FirstOrDefault(type => type.Name == controlName
                        && typeof(UserControl).IsAssignableFrom(type)
                        && typeof(IJsonSectionEditor<MuseumSpecimenRecord>).IsAssignableFrom(type)
                        && type.GetConstructor(new[] { typeof(MuseumSpecimenRecord) }) != null);
                    if (controlType == null)
                        continue;

                    IJsonSectionEditor<MuseumSpecimenRecord> editor;
                    try
                    {
                        editor = (IJsonSectionEditor<MuseumSpecimenRecord>)Activator.CreateInstance(controlType, _record)!;
                    }
                    catch (System.Reflection.TargetInvocationException ex)
                    {
                        // One section that cannot be built must not keep the record from opening;
                        // its place says why.
                        _sectionsPanel.Controls.Add(new Label
                        {
                            Name = option.Key,
                            Width = sectionWidth,
                            Height = 60,
                            Margin = new Padding(4),
                            ForeColor = SystemColors.GrayText,
                            Text = option.DisplayName + ": this section could not be shown (" + (ex.InnerException ?? ex).Message + ")"
                        });
                        continue;
                    }
                    var control = (UserControl)editor;
                    control.Name = option.Key;
                    control.Tag = option.Tag;
                    control.Width = sectionWidth;
                    if (control.Height < 40)
                        control.Height = sectionHeight;
                    control.Margin = new Padding(4);

                    editor.SetModel(_record);
                    editor.DataChanged += (_, _) =>
                    {
                        // A disabled editor (such as a closed modal one) must not trigger a save.
                        if (editor.IsEditorEnabled)
                            MarkUnsavedChanges();
                    };
                    if (editor is ISaveRequestingEditor<MuseumSpecimenRecord> saving)
                        saving.SaveRequested += OnSectionSaveRequested;

                    _sectionsPanel.Controls.Add(control);
                }
            }
            finally
            {
                _sectionsPanel.ResumeLayout(true);
            }
        }

        /// <summary>Every editor, nested ones included, receives the current record.</summary>
        private void PushRecordToSections(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is IJsonSectionEditor<MuseumSpecimenRecord> section)
                    section.SetModel(_record);
                if (child.HasChildren)
                    PushRecordToSections(child);
            }
        }

        private void OnSectionSaveRequested(object? sender, RecordChangedEventArgs e)
        {
            if (_isCollectionReadOnly)
                return;
            _record = e.Get<MuseumSpecimenRecord>();
            MarkUnsavedChanges();
        }

        private void MarkUnsavedChanges()
        {
            if (_isCollectionReadOnly)
                return;
            _hasUnsavedChanges = true;
            _discardPendingChangesOnClose = false;
            _debounce.Stop();
            _debounce.Start();
        }

        private void OnSectionsScrolled()
        {
            int offset = GetVerticalScrollOffset();
            if (offset == _lastScrollOffset)
                return;
            _lastScrollOffset = offset;
            ComparisonScrollChanged?.Invoke(this, new ComparisonScrollChangedEventArgs(offset));
        }

        /// <summary>
        /// Writes the record when it has unsaved changes. False when it could not be written (a
        /// read-only collection, no file, or an error that is shown when showErrors is set).
        /// </summary>
        private bool TrySaveRecord(bool showErrors)
        {
            if (!_hasUnsavedChanges)
                return true;

            if (_isCollectionReadOnly || string.IsNullOrWhiteSpace(LoadedPath))
            {
                if (showErrors)
                {
                    MessageBox.Show(this,
                        "This specimen belongs to a read-only or unavailable collection. Reconnect the collection or discard the changes before continuing.",
                        "Read-only collection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }

            try
            {
                JsonStore.Save(LoadedPath, _record);
                _hasUnsavedChanges = false;
                _discardPendingChangesOnClose = false;
                RecordIndexChanged?.Invoke(this, new RecordIndexChangedEventArgs(LoadedPath, _record));
                return true;
            }
            catch (Exception ex)
            {
                if (showErrors)
                {
                    MessageBox.Show(this,
                        "The specimen record could not be saved." + Environment.NewLine + Environment.NewLine +
                        "File:" + Environment.NewLine + LoadedPath + Environment.NewLine + Environment.NewLine +
                        "Reason:" + Environment.NewLine + ex.Message,
                        "Save specimen record", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
        }

        /// <summary>
        /// Pending edits are saved on close; a failed save asks whether to discard them. With a
        /// read-only collection the user is asked to discard them.
        /// </summary>
        private void OnFormClosing(object? sender, FormClosingEventArgs e)
        {
            _debounce.Stop();
            if (_discardPendingChangesOnClose || !_hasUnsavedChanges)
                return;

            if (TrySaveRecord(!_isCollectionReadOnly))
                return;

            if (MessageBox.Show(this,
                    "The pending changes of this specimen could not be saved. Discard them and close the window?",
                    "Unsaved changes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _hasUnsavedChanges = false;
                return;
            }

            e.Cancel = true;
        }

        private void UpdateTitle()
        {
            string baseTitle = string.IsNullOrWhiteSpace(LoadedPath) ? "Specimen" : Path.GetFileName(LoadedPath);
            Text = _isCollectionReadOnly ? baseTitle + " [Read-only]" : baseTitle;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _debounce.Dispose();
            base.Dispose(disposing);
        }
    }
}
