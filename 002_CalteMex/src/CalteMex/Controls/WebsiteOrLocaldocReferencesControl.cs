/*
 * Edits a record's list of website-or-local-document references as a stack of rows, each with a
 * source box, a browse button, an open button and a multiline note. Fonts, texts, layout and
 * row-count limits come from a RuntimeSettings object read once from a JSON settings file, with
 * built-in defaults as fallback. The constructor loads settings, builds rows up to
 * MaximumReferenceCount, then calls SetModel, which pads the model's list and picks how many rows
 * to show. User edits queue auto-saves, which _loadingUi suppresses during model-to-UI refreshes.
 * SyncCustomUiStateToSection writes trimmed text back, with blanks stored as null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.UI;
using WinFormsMdiPrototype;

namespace CalteMex.Controls
{
    public class WebsiteOrLocaldocReferencesControl : SectionEditorControlBase<MuseumSpecimenRecord, ReferencesSection>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private System.ComponentModel.IContainer components;
        private WinForms.BindingSource museumSpecimenRecordBindingSource;
        private WinForms.BindingSource museumSpecimenRecordBindingSource1;
        private WinForms.Label SectionTitle;
        private WinForms.Label lblCount;
        private WinForms.NumericUpDown nudCount;
        private WinForms.Panel _scroll;

        /// <summary>
        /// Parallel per-row lists: index i in each list is row i. Handlers find a row with IndexOf
        /// on the sender, so all five lists must be filled in the same order.
        /// </summary>
        private readonly List<WinForms.Label> _lblIdx = new();
        private readonly List<WinForms.TextBox> _tbSource = new();
        private readonly List<WinForms.Button> _btnBrowseFile = new();
        private readonly List<WinForms.Button> _btnOpen = new();
        private readonly List<WinForms.TextBox> _tbNote = new();
        
        /// <summary>
        /// Number of rows shown. The row controls always number MaximumReferenceCount, and rows
        /// past this count are only hidden. Every assignment clamps it between
        /// MinimumReferenceCount and MaximumReferenceCount.
        /// </summary>
        private int _referenceCount = 4;
        /// <summary>
        /// True while RefreshEditorUiFromModel copies model values into controls, so the
        /// TextChanged and ValueChanged handlers don't queue auto-saves for changes that came from
        /// the model.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// Replaced by LoadRuntimeSettings in the constructor. The initializer only ensures the
        /// field is never null.
        /// </summary>
        private RuntimeSettings _runtimeSettings = RuntimeSettings.CreateDefault();
        /// <summary>
        /// Fonts built from settings and owned by this control. Dispose releases them.
        /// </summary>
        private Font _titleFont;
        private Font _labelFont;
        private Font _inputFont;

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        public WebsiteOrLocaldocReferencesControl(MuseumSpecimenRecord specimenRecord)
        {
            // Settings must load first, because the fonts, the row-count clamp and
            // InitializeComponent all read _runtimeSettings.
            LoadRuntimeSettings();
            _titleFont = new Font(_runtimeSettings.TitleFontFamily, _runtimeSettings.TitleFontSize, _runtimeSettings.TitleFontStyle);
            _labelFont = new Font(_runtimeSettings.LabelFontFamily, _runtimeSettings.LabelFontSize, _runtimeSettings.LabelFontStyle);
            _inputFont = new Font(_runtimeSettings.InputFontFamily, _runtimeSettings.InputFontSize, _runtimeSettings.InputFontStyle);
            // With the defaults (minimum 4, default 4, maximum 10) this gives Max(4, Min(4, 10)) =
            // 4 rows.
            _referenceCount = Math.Max(
                _runtimeSettings.MinimumReferenceCount,
                Math.Min(_runtimeSettings.DefaultReferenceCount, _runtimeSettings.MaximumReferenceCount));
            // Creates the row controls that SetModel and ConfigureBindings address by index, so it
            // must run before SetModel.
            InitializeComponent();
            // A null record is replaced by an empty one.
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, ReferencesSection> CreateBinder()
            => new(x => x.Reference, (x, v) => x.Reference = v);

        /// <summary>
        /// Binds every row, hidden ones included, to list item i of WebsiteOrLocalDocReferences.
        /// The source box maps to SourceInfo and the note box to Note.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, ReferencesSection> binder)
        {
            for (var i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                binder.BindListItem<WebsiteOrLocalDocReference>(_tbSource[i], r => r.WebsiteOrLocalDocReferences, i, x => x.SourceInfo);
                binder.BindListItem<WebsiteOrLocalDocReference>(_tbNote[i], r => r.WebsiteOrLocalDocReferences, i, x => x.Note);
            }
        }

        /// <summary>
        /// Pads the list before counting so an item exists for every row. The visible count follows
        /// how many items hold any text. With the defaults, 6 filled items show 6 rows, 2 filled
        /// items show the minimum 4, and none show DefaultReferenceCount.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord model)
        {
            EnsureWebsiteReferenceItems(model, _runtimeSettings.MaximumReferenceCount);
            var buttonCount = CountNonEmptyReferences(model.Reference?.WebsiteOrLocalDocReferences);
            _referenceCount = Math.Max(
                _runtimeSettings.MinimumReferenceCount,
                Math.Min(buttonCount > 0 ? buttonCount : _runtimeSettings.DefaultReferenceCount, _runtimeSettings.MaximumReferenceCount));
            // _referenceCount is set before the base call so any refresh it triggers already uses
            // the new row count.
            base.SetModel(model);
        }

        protected override void RefreshEditorUiFromModel()
        {
            // Skips work inside the forms designer, where no real model is loaded.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
            var r = GetOrCreateSection();
            // GetOrCreateSection returns null only when Model is null.
            if (r == null) return;

            // The model may have been replaced since SetModel, so the list is padded again before
            // rows are indexed.
            EnsureWebsiteReferenceItems(Model, _runtimeSettings.MaximumReferenceCount);

            // Suppresses auto-save in OnCountChanged, OnSourceTextChanged and OnNoteTextChanged
            // while values are written.
            _loadingUi = true;
            try
            {
                if (nudCount.Value != _referenceCount)
                    nudCount.Value = _referenceCount;

                // Fills all rows, hidden ones too, and shows null fields as empty text.
                for (var i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
                {
                    var item = r.WebsiteOrLocalDocReferences[i];
                    _tbSource[i].Text = item.SourceInfo ?? string.Empty;
                    _tbNote[i].Text = item.Note ?? string.Empty;
                    UpdateRowOpenButton(i);
                }

                UpdateVisibility();
                // Posted through BeginInvoke, so it runs after this refresh returns.
                RequestScrollLayoutRefresh();
            }
            finally
            {
                // Cleared in finally so a throw during refresh doesn't leave auto-save disabled.
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Copies every row's text into the section, hidden rows included. NormalizeEmpty stores "
        /// a.pdf " as "a.pdf" and a blank box as null.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            var r = GetOrCreateSection();
            if (r == null) return;

            // Repeats the padding here so indexing up to MaximumReferenceCount can't go out of
            // range if the list was swapped.
            r.WebsiteOrLocalDocReferences ??= new List<WebsiteOrLocalDocReference>();
            while (r.WebsiteOrLocalDocReferences.Count < _runtimeSettings.MaximumReferenceCount)
                r.WebsiteOrLocalDocReferences.Add(new WebsiteOrLocalDocReference());

            for (var i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                r.WebsiteOrLocalDocReferences[i].SourceInfo = NormalizeEmpty(_tbSource[i].Text);
                r.WebsiteOrLocalDocReferences[i].Note = NormalizeEmpty(_tbNote[i].Text);
            }
        }

        protected override ReferencesSection? GetSectionOrNull() => Model?.Reference;

        /// <summary>
        /// Creates the Reference section on demand and pads its list. With no model it returns null
        /// through the null-forgiving operator, so callers must check for null.
        /// </summary>
        protected override ReferencesSection GetOrCreateSection()
        {
            if (Model == null) return null!;
            if (Model.Reference == null) Model.Reference = new ReferencesSection();
            EnsureWebsiteReferenceItems(Model, _runtimeSettings.MaximumReferenceCount);
            return Model.Reference;
        }

        /// <summary>
        /// The components container also disposes the two binding sources created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                _titleFont?.Dispose();
                _labelFont?.Dispose();
                _inputFont?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reads only the "WebsiteOrLocaldocReferencesControlSettings" property of the settings
        /// file. A missing file, a missing property or a null result keeps the defaults. Any
        /// exception, such as bad JSON or an I/O error, resets to defaults. With default serializer
        /// options, property names must match case exactly, and FontStyle values are read as
        /// numbers.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = RuntimeSettings.CreateDefault();
            try
            {
                var settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath)) return;
                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (!document.RootElement.TryGetProperty("WebsiteOrLocaldocReferencesControlSettings", out var root)) return;
                var settings = JsonSerializer.Deserialize<RuntimeSettings>(root.GetRawText());
                if (settings == null) return;
                // Repairs values the JSON left null or out of range before they are used for fonts
                // and layout.
                settings.ApplyDefaults();
                _runtimeSettings = settings;
            }
            catch
            {
                _runtimeSettings = RuntimeSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Only grows the list and never trims a longer one. A list of 3 with desiredCount 10 gains
        /// 7 empty items. Throws on a null record and creates a missing section or list.
        /// </summary>
        private static void EnsureWebsiteReferenceItems(MuseumSpecimenRecord record, int desiredCount)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            record.Reference ??= new ReferencesSection();
            record.Reference.WebsiteOrLocalDocReferences ??= new List<WebsiteOrLocalDocReference>();
            while (record.Reference.WebsiteOrLocalDocReferences.Count < desiredCount)
                record.Reference.WebsiteOrLocalDocReferences.Add(new WebsiteOrLocalDocReference());
        }

        /// <summary>
        /// Counts items whose source or note has non-blank text, wherever they sit in the list.
        /// Null items count as empty.
        /// </summary>
        private static int CountNonEmptyReferences(List<WebsiteOrLocalDocReference>? items)
        {
            if (items == null || items.Count == 0) return 0;
            var count = 0;
            foreach (var item in items)
                if (!string.IsNullOrWhiteSpace(item?.SourceInfo) || !string.IsNullOrWhiteSpace(item?.Note))
                    count++;
            return count;
        }

        /// <summary>
        /// Whitespace-only or null text becomes null, and other text is trimmed at both ends.
        /// </summary>
        private static string? NormalizeEmpty(string? text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// NumericUpDown caps at its Maximum: with increment 4 and maximum 10, the up arrow moves
        /// the value 4 → 8 → 10. The cast drops any fraction, and the clamp keeps the count in
        /// range.
        /// </summary>
        private void OnCountChanged(object? sender, EventArgs e)
        {
            if (_loadingUi) return;
            _referenceCount = Math.Max(
                _runtimeSettings.MinimumReferenceCount,
                Math.Min((int)nudCount.Value, _runtimeSettings.MaximumReferenceCount));
            UpdateVisibility();
            QueueAutoSave(true);
        }

        /// <summary>
        /// Hiding a row leaves its text and model item untouched, so raising the count shows the
        /// old values again.
        /// </summary>
        private void UpdateVisibility()
        {
            for (var i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                var visible = i < _referenceCount;
                _lblIdx[i].Visible = visible;
                _tbSource[i].Visible = visible;
                _btnBrowseFile[i].Visible = visible;
                _btnOpen[i].Visible = visible;
                _tbNote[i].Visible = visible;
                UpdateRowOpenButton(i);
            }
        }

        /// <summary>
        /// Finds the row by the button's position in _btnBrowseFile. The dialog starts in the
        /// collection documents folder when that folder exists. The chosen path passes through
        /// NormalizeForStorage before it is stored.
        /// </summary>
        private void OnBrowseClick(object? sender, EventArgs e)
        {
            if (sender is not WinForms.Button button) return;

            var rowIndex = _btnBrowseFile.IndexOf(button);
            if (rowIndex < 0)
            {
                WinForms.MessageBox.Show(this, "Impossible de retrouver l'index du bouton.", "Erreur", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
                return;
            }

            using var dialog = new OpenFileDialog
            {
                Title = _runtimeSettings.BrowseDialogTitle,
                Filter = _runtimeSettings.BrowseDialogFilter,
                CheckFileExists = true,
                Multiselect = false
            };

            var initialFolder = CollectionDataPathProvider.DocumentsFolder;
            if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
                dialog.InitialDirectory = initialFolder;

            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            // Setting Text also raises OnSourceTextChanged.
            _tbSource[rowIndex].Text = CollectionDataPathProvider.NormalizeForStorage(dialog.FileName);
            UpdateRowOpenButton(rowIndex);
            QueueAutoSave(true);
        }

        private async void OnOpenClick(object? sender, EventArgs e)
        {
            if (sender is not WinForms.Button button)
                return;

            var rowIndex = _btnOpen.IndexOf(button);
            if (rowIndex < 0)
            {
                WinForms.MessageBox.Show(
                    this,
                    "Impossible de retrouver l'index du bouton.",
                    "Open failed",
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Warning);
                return;
            }

            var raw = MakePathClickString(_tbSource[rowIndex].Text ?? "");

            try
            {
                if (TryParseHttpUrl(raw, out var uri))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = uri!.AbsoluteUri,
                        UseShellExecute = true
                    };

                    Process.Start(psi);
                    return;
                }

                var expanded = Environment.ExpandEnvironmentVariables(raw);
                // An unresolvable path becomes an empty string. Directory.Exists then fails,
                // Process.Start throws for the missing file name, and the catch reports it.
                expanded = ResolveCollectionPath(expanded);

                if (Directory.Exists(expanded))
                {
                    await OpenFolderAndSelectFileAsync(expanded);
                    return;
                }

                var psiFile = new ProcessStartInfo
                {
                    FileName = expanded,
                    UseShellExecute = true
                };

                Process.Start(psiFile);
            }
            catch (Exception ex)
            {
                WinForms.MessageBox.Show(
                    this,
                    ex.Message,
                    "Open failed",
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Opens the folder through the Shell.Application COM object, or through shell execute when
        /// that ProgID isn't registered. It then polls the shell's windows for one showing the same
        /// folder and sets that window's view. A folder that doesn't exist after expansion throws
        /// DirectoryNotFoundException, which OnOpenClick reports.
        /// </summary>
        private static async Task OpenFolderAndSelectFileAsync(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                return;

            folderPath = Environment.ExpandEnvironmentVariables(folderPath);
            folderPath = ResolveCollectionPath(folderPath);
            folderPath = Path.GetFullPath(folderPath);

            if (!Directory.Exists(folderPath))
                throw new DirectoryNotFoundException(folderPath);

            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null)
            {
                var psiFolder = new ProcessStartInfo
                {
                    FileName = folderPath,
                    UseShellExecute = true
                };

                Process.Start(psiFolder);
                return;
            }

            dynamic? shell = Activator.CreateInstance(shellType);
            shell?.Open(folderPath);

            // Waits up to 3000 / 150 = 20 polls. After the last poll it gives up silently.
            const int maxWaitMs = 3000;
            const int stepMs = 150;

            for (var waited = 0; waited < maxWaitMs; waited += stepMs)
            {
                // With no ConfigureAwait, the loop resumes on the UI thread, where the COM shell
                // object was created.
                await Task.Delay(stepMs);

                try
                {
                    // Enumerating shell windows can throw while windows open or close. The outer
                    // catch swallows that error and retries on the next poll.
                    dynamic? windows = shell?.Windows();
                    foreach (dynamic window in windows!)
                    {
                        string? url;
                        try
                        {
                            // Some shell windows throw when asked for a location and are skipped.
                            url = window.LocationURL as string;
                        }
                        catch
                        {
                            continue;
                        }

                        // Only the first matching window gets its view changed, and the method
                        // returns right after it.
                        if (!IsSameFolderWindow(url, folderPath))
                            continue;

                        try
                        {
                            dynamic? view = window.Document;
                            view.CurrentViewMode = 1; // icon view
                            view.IconSize = 256;
                        }
                        catch
                        {
                            // ignore weird windows/shell objects
                        }

                        return;
                    }
                }
                catch
                {
                }
            }
        }

        private static bool IsSameFolderWindow(string? locationUrl, string targetFolder)
        {
            if (string.IsNullOrWhiteSpace(locationUrl))
                return false;

            try
            {
                var uri = new Uri(locationUrl);
                if (!uri.IsFile)
                    return false;

                var local = Path.GetFullPath(uri.LocalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var target = Path.GetFullPath(targetFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                return string.Equals(local, target, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Enables the open button for an http(s) URL, or for a file or folder that exists as typed
        /// or resolved against the documents folder. Text shaped like "X:\..." or "X:/...", or
        /// starting with ".\" or "./", also enables it even when nothing exists there. A bare
        /// "notes.txt" found in neither place leaves the button disabled.
        /// </summary>
        private void UpdateRowOpenButton(int rowIndex)
        {
            var raw = _tbSource[rowIndex].Text ?? "";
            var isUrl = TryParseHttpUrl(raw, out _);

            // Same cleaning as MakePathClickString, then environment variables such as
            // %USERPROFILE% are expanded.
            var expanded = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"').Replace("\r", "").Replace("\n", ""));
            var isExistingPath =
                File.Exists(expanded) ||
                Directory.Exists(expanded) ||
                File.Exists(ResolveCollectionPath(expanded)) ||
                Directory.Exists(ResolveCollectionPath(expanded));

            var looksLikeAbsoluteWindowsPath =
                expanded.Length >= 3 &&
                char.IsLetter(expanded[0]) &&
                expanded[1] == ':' &&
                (expanded[2] == '\\' || expanded[2] == '/');

            var looksLikeRelativePath =
                LooksLikeRelativeLocalPath(expanded);

            _btnOpen[rowIndex].Enabled = isUrl || isExistingPath || looksLikeAbsoluteWindowsPath || looksLikeRelativePath;
        }



        /// <summary>
        /// Trims whitespace, then surrounding quotes, then removes CR and LF anywhere. For example,
        /// '  "C:\a b.pdf"' followed by a line break becomes C:\a b.pdf.
        /// </summary>
        private static string MakePathClickString(string? input)
        {
            return (input ?? string.Empty)
                .Trim()
                .Trim('"')
                .Replace("\r", "")
                .Replace("\n", "");
        }

        /// <summary>
        /// Only a leading ".\" or "./" counts, so "..\x" or a bare file name returns false.
        /// </summary>
        private static bool LooksLikeRelativeLocalPath(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var cleaned = MakePathClickString(input);

            return cleaned.StartsWith(@".\", StringComparison.Ordinal)
                   || cleaned.StartsWith("./", StringComparison.Ordinal);
        }

        /// <summary>
        /// Blank input is returned unchanged. A null resolver result becomes an empty string, so
        /// File.Exists and Directory.Exists then return false.
        /// </summary>
        private static string ResolveCollectionPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            return CollectionDataPathProvider.ResolvePath(
                path,
                new[] { CollectionDataPathProvider.DocumentsFolder }) ?? string.Empty;
        }

        /// <summary>
        /// The open button is updated even while the UI is loading. Only user edits queue an
        /// auto-save.
        /// </summary>
        private void OnSourceTextChanged(object? sender, EventArgs e)
        {
            if (sender is not WinForms.TextBox textBox)
            {
                return;
            }

            var rowIndex = _tbSource.IndexOf(textBox);
            if (rowIndex >= 0)
            {
                UpdateRowOpenButton(rowIndex);
            }

            if (_loadingUi)
            {
                return;
            }

            QueueAutoSave(true);
        }

        private void OnNoteTextChanged(object? sender, EventArgs e)
        {
            if (_loadingUi)
            {
                return;
            }

            QueueAutoSave(true);
        }

        /// <summary>
        /// Accepts dropped files and plain or Unicode text as a copy.
        /// </summary>
        private void OnSourceDragEnter(object? sender, WinForms.DragEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }

            if (e.Data.GetDataPresent(WinForms.DataFormats.FileDrop)
                || e.Data.GetDataPresent(WinForms.DataFormats.Text)
                || e.Data.GetDataPresent(WinForms.DataFormats.UnicodeText))
            {
                e.Effect = WinForms.DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// For a file drop, only the first file is stored, normalized for storage. Otherwise
        /// Unicode text is preferred over plain text and trimmed. Setting Text runs
        /// OnSourceTextChanged, which updates the button and queues a save.
        /// </summary>
        private void OnSourceDragDrop(object? sender, WinForms.DragEventArgs e)
        {
            if (sender is not WinForms.TextBox textBox)
            {
                return;
            }

            if (e.Data != null && e.Data.GetDataPresent(WinForms.DataFormats.FileDrop))
            {
                var files = (string[]?)e.Data.GetData(WinForms.DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    textBox.Text = CollectionDataPathProvider.NormalizeForStorage(files[0]);
                    return;
                }
            }

            var dropped =
                (string?)e.Data?.GetData(WinForms.DataFormats.UnicodeText)
                ?? (string?)e.Data?.GetData(WinForms.DataFormats.Text);

            if (!string.IsNullOrWhiteSpace(dropped))
            {
                textBox.Text = dropped.Trim();
            }
        }


        private static bool TryParseHttpUrl(string? input, out Uri? uri)
        {
            uri = null;

            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            var s = input.Trim().Trim('"').Replace("\r", "").Replace("\n", "");

            if (s.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                s = "https://" + s;
            }

            if (!Uri.TryCreate(s, UriKind.Absolute, out var u))
            {
                return false;
            }

            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            uri = u;
            return true;
        }

        /// <summary>
        /// Files can appear or vanish while the control is hidden, so the open buttons are
        /// re-checked each time it becomes visible.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (Visible)
            {
                RefreshAllRowOpenButtons();
            }
        }

        private void RefreshAllRowOpenButtons()
        {
            for (var i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                UpdateRowOpenButton(i);
            }
        }

        /// <summary>
        /// BeginInvoke needs a window handle. Before the handle exists the request is dropped, and
        /// OnHandleCreated requests it again.
        /// </summary>
        private void RequestScrollLayoutRefresh()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(new Action(RefreshScrollLayoutNow));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RequestScrollLayoutRefresh();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            RequestScrollLayoutRefresh();
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            RequestScrollLayoutRefresh();
        }

        /// <summary>
        /// Right-aligns the two buttons in the panel and stretches the boxes. For a 520-pixel
        /// client width with the defaults: openLeft = 520 − 10 − 54 = 456, browseLeft = 456 − 4 −
        /// 26 = 426, source width = Max(80, 426 − 4 − 26) = 396, and note width = Max(80, 520 − 10
        /// − 26) = 484. Runs again whenever the panel resizes.
        /// </summary>
        private void RelayoutScrollRows()
        {
            var clientWidth = _scroll.ClientSize.Width;

            var leftX = _runtimeSettings.LeftContentX;
            var rightPad = _runtimeSettings.RightPadding;
            var gap = _runtimeSettings.ButtonGap;
            var browseW = _runtimeSettings.BrowseButtonWidth;
            var openW = _runtimeSettings.OpenButtonWidth;

            var openLeft = clientWidth - rightPad - openW;
            var browseLeft = openLeft - gap - browseW;

            var sourceWidth = Math.Max(
                _runtimeSettings.MinimumSourceWidth,
                browseLeft - gap - leftX);

            for (var i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                _tbSource[i].Left = leftX;
                _tbSource[i].Width = sourceWidth;
                _btnBrowseFile[i].Left = browseLeft;
                _btnOpen[i].Left = openLeft;
                _tbNote[i].Left = leftX;
                _tbNote[i].Width = Math.Max(
                    _runtimeSettings.MinimumSourceWidth,
                    clientWidth - rightPad - leftX);
            }
        }

        /// <summary>
        /// Builds the header, then each row at a running y. With the defaults, a row takes 22 + 2 +
        /// 42 + 6 = 72 pixels, so ten rows end at 6 + 720 = 726. The starting source width is 480 −
        /// 26 − 54 − 8 = 392. Row i gets tab indexes i*3+1 and i*3+2. Open buttons start disabled,
        /// and RelayoutScrollRows sets the final positions.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new WinForms.BindingSource(components);
            museumSpecimenRecordBindingSource1 = new WinForms.BindingSource(components);
            SectionTitle = new WinForms.Label();
            lblCount = new WinForms.Label();
            nudCount = new WinForms.NumericUpDown();
            _scroll = new WinForms.Panel();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)nudCount).BeginInit();
            SuspendLayout();
            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);
            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _runtimeSettings.ControlHeight);
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(_runtimeSettings.SectionTitleX, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);
            lblCount.AutoSize = true;
            lblCount.Font = _labelFont;
            lblCount.Location = new Point(_runtimeSettings.CountLabelX, _runtimeSettings.CountLabelY);
            lblCount.Text = _runtimeSettings.CountLabelText;
            nudCount.Font = _inputFont;
            nudCount.Location = new Point(_runtimeSettings.CountNumericX, _runtimeSettings.CountNumericY);
            nudCount.Minimum = _runtimeSettings.MinimumReferenceCount;
            nudCount.Maximum = _runtimeSettings.MaximumReferenceCount;
            nudCount.Increment = _runtimeSettings.CountIncrement;
            nudCount.Value = _referenceCount;
            nudCount.AutoSize = false;
            nudCount.TextAlign = WinForms.HorizontalAlignment.Center;
            nudCount.Width = _runtimeSettings.CountNumericWidth;
            nudCount.Height = _runtimeSettings.CountNumericHeight;
            nudCount.ValueChanged += OnCountChanged;
            _scroll.Location = new Point(_runtimeSettings.ScrollPanelX, _runtimeSettings.ScrollPanelY);
            _scroll.Size = new Size(_runtimeSettings.ScrollPanelWidth, _runtimeSettings.ScrollPanelHeight);
            _scroll.Anchor = WinForms.AnchorStyles.Top | WinForms.AnchorStyles.Bottom | WinForms.AnchorStyles.Left | WinForms.AnchorStyles.Right;
            _scroll.AutoScroll = true;
            _scroll.Resize += (s, e) => RelayoutScrollRows();
            Controls.Add(SectionTitle);
            Controls.Add(lblCount);
            Controls.Add(nudCount);
            Controls.Add(_scroll);

            var iX = _runtimeSettings.IndexX;
            var vX = _runtimeSettings.ValueX;
            var contentW = _runtimeSettings.ContentWidth;
            var y = _runtimeSettings.ContentStartY;
            var h1 = _runtimeSettings.SourceHeight;
            var h2 = _runtimeSettings.NoteHeight;
            var gap = _runtimeSettings.RowGap;
            var btnW = _runtimeSettings.BrowseButtonWidth;
            var bgap = _runtimeSettings.ButtonGap;
            var openW = _runtimeSettings.OpenButtonWidth;
            var srcW = contentW - btnW - openW - bgap * 2;

            for (var i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                var lblIdx = new WinForms.Label
                {
                    AutoSize = true,
                    Font = _labelFont,
                    Location = new Point(iX, y + _runtimeSettings.IndexTopOffset),
                    Text = $"{i + 1}."
                };

                var tbSrc = new WinForms.TextBox
                {
                    Font = _inputFont,
                    Location = new Point(vX, y),
                    Size = new Size(srcW, h1),
                    TabIndex = i * 3 + 1,
                    AllowDrop = true
                };

                tbSrc.TextChanged += OnSourceTextChanged;
                tbSrc.DragEnter += OnSourceDragEnter;
                tbSrc.DragDrop += OnSourceDragDrop;

                var btnBrowse = new WinForms.Button
                {
                    Font = _inputFont,
                    Text = _runtimeSettings.BrowseButtonText,
                    Location = new Point(vX + srcW + bgap, y - 1),
                    Size = new Size(btnW, h1 + 2),
                    TabStop = false,
                    Tag = i
                };

                btnBrowse.Click += OnBrowseClick;
                SetToolTipControl(components, btnBrowse, _runtimeSettings.BrowseButtonTooltip);

                var btnOpen = new WinForms.Button
                {
                    Font = _inputFont,
                    Text = _runtimeSettings.OpenButtonText,
                    Location = new Point(vX + srcW + bgap + btnW + bgap, y - 1),
                    Size = new Size(openW, h1 + 2),
                    TabStop = false,
                    Tag = i,
                    Enabled = false
                };

                btnOpen.Click += OnOpenClick;
                CollectionReadOnlyUi.MarkViewOnly(btnOpen);
                SetToolTipControl(components, btnOpen, _runtimeSettings.OpenButtonTooltip);

                y += h1 + _runtimeSettings.SourceToNoteGap;

                var tbNote = new WinForms.TextBox
                {
                    Font = _inputFont,
                    Location = new Point(vX, y),
                    Size = new Size(contentW, h2),
                    Multiline = true,
                    ScrollBars = WinForms.ScrollBars.Vertical,
                    TabIndex = i * 3 + 2
                };

                tbNote.TextChanged += OnNoteTextChanged;

                y += h2 + gap;

                _lblIdx.Add(lblIdx);
                _tbSource.Add(tbSrc);
                _btnBrowseFile.Add(btnBrowse);
                _btnOpen.Add(btnOpen);
                _tbNote.Add(tbNote);

                tbSrc.Anchor = WinForms.AnchorStyles.Top | WinForms.AnchorStyles.Left | WinForms.AnchorStyles.Right;
                btnBrowse.Anchor = WinForms.AnchorStyles.Top | WinForms.AnchorStyles.Right;
                btnOpen.Anchor = WinForms.AnchorStyles.Top | WinForms.AnchorStyles.Right;
                tbNote.Anchor = WinForms.AnchorStyles.Top | WinForms.AnchorStyles.Left | WinForms.AnchorStyles.Right;
                _scroll.Controls.Add(lblIdx);
                _scroll.Controls.Add(tbSrc);
                _scroll.Controls.Add(btnBrowse);
                _scroll.Controls.Add(btnOpen);
                _scroll.Controls.Add(tbNote);
            }

            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : y + _runtimeSettings.FinalHeightPadding);
            UpdateVisibility();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ((System.ComponentModel.ISupportInitialize)nudCount).EndInit();
            RelayoutScrollRows();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// A posted callback can run after the control is disposed, so it exits in that case.
        /// </summary>
        private void RefreshScrollLayoutNow()
        {
            if (IsDisposed)
            {
                return;
            }

            RefreshAllRowOpenButtons();
        }

        /// <summary>
        /// Property initializers hold the same defaults that ApplyDefaults restores. A JSON object
        /// that omits a property keeps its initializer. ApplyDefaults repairs explicit nulls and
        /// out-of-range numbers, and leaves coordinates such as SectionTitleX unchecked.
        /// </summary>
        private sealed class RuntimeSettings
        {
            /// <summary>
            /// FontStyle is a flags enum whose zero value is Regular, so omitted styles give
            /// regular fonts.
            /// </summary>
            public FontStyle TitleFontStyle { get; set; }
            public FontStyle LabelFontStyle { get; set; }
            public FontStyle InputFontStyle { get; set; }
            public int ScrollPanelX { get; set; }

            public static RuntimeSettings CreateDefault()
            {
                var settings = new RuntimeSettings();
                settings.ApplyDefaults();
                return settings;
            }

            public void ApplyDefaults()
            {
                ControlName ??= "WebsiteOrLocaldocReferencesControl";
                SectionName ??= "DigitalDocuments";
                SectionTitleText ??= "Digital Documents";
                SectionTitleFontFamily ??= "Segoe UI";
                TitleFontFamily ??= "Segoe UI";
                LabelFontFamily ??= "Segoe UI";
                InputFontFamily ??= "Segoe UI";
                CountLabelText ??= "Count";
                BrowseButtonText ??= "…";
                OpenButtonText ??= "Open";
                BrowseButtonTooltip ??= "Select a local document";
                OpenButtonTooltip ??= "Open URL or local file";
                BrowseDialogTitle ??= "Select a document";
                BrowseDialogFilter ??= "Documents|*.pdf;*.doc;*.docx;*.txt;*.rtf;*.odt;*.xls;*.xlsx;*.ppt;*.pptx;*.csv;*.json;*.xml;*.html;*.htm|PDF|*.pdf|Word|*.doc;*.docx|Text|*.txt;*.rtf|All files|*.*";

                if (ControlWidth <= 0) ControlWidth = 520;
                if (ControlHeight <= 0) ControlHeight = 600;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;
                if (SectionTitleFontSize <= 0f) SectionTitleFontSize = 20f;
                if (TitleFontSize <= 0f) TitleFontSize = 14f;
                if (LabelFontSize <= 0f) LabelFontSize = 9f;
                if (InputFontSize <= 0f) InputFontSize = 9f;
                // Widths below 70 are raised to 70, not only non-positive ones.
                if (CountNumericWidth < 70) CountNumericWidth = 70;
                if (CountNumericHeight <= 0) CountNumericHeight = 28;
                // Order matters: the minimum is fixed first, then the maximum against it, then the
                // default between them. Minimum 0, maximum 3 and default 20 become 4, 10 and 10.
                if (MinimumReferenceCount <= 0) MinimumReferenceCount = 4;
                if (MaximumReferenceCount < MinimumReferenceCount) MaximumReferenceCount = 10;
                if (CountIncrement <= 0) CountIncrement = 4;
                if (DefaultReferenceCount < MinimumReferenceCount) DefaultReferenceCount = MinimumReferenceCount;
                if (DefaultReferenceCount > MaximumReferenceCount) DefaultReferenceCount = MaximumReferenceCount;
                if (ScrollPanelWidth <= 0) ScrollPanelWidth = 520;
                if (ScrollPanelHeight <= 0) ScrollPanelHeight = 530;
                if (ContentWidth <= 0) ContentWidth = 480;
                if (SourceHeight <= 0) SourceHeight = 22;
                if (NoteHeight <= 0) NoteHeight = 42;
                if (SourceToNoteGap < 0) SourceToNoteGap = 2;
                if (RowGap < 0) RowGap = 6;
                if (LeftContentX < 0) LeftContentX = 26;
                if (RightPadding < 0) RightPadding = 10;
                if (ButtonGap < 0) ButtonGap = 4;
                if (BrowseButtonWidth <= 0) BrowseButtonWidth = 26;
                if (OpenButtonWidth <= 0) OpenButtonWidth = 54;
                if (MinimumSourceWidth <= 0) MinimumSourceWidth = 80;
            }

            public string ControlName { get; set; } = "WebsiteOrLocaldocReferencesControl";
            public int ControlWidth { get; set; } = 520;
            public int ControlHeight { get; set; } = 600;
            public int FinalHeightPadding { get; set; } = 1;
            public string SectionName { get; set; } = "DigitalDocuments";
            public string SectionTitleText { get; set; } = "Digital Documents";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            public int SectionTitleX { get; set; } = 10;
            public int SectionTitleY { get; set; } = 6;
            public string TitleFontFamily { get; set; } = "Segoe UI";
            public float TitleFontSize { get; set; } = 14f;
            public string LabelFontFamily { get; set; } = "Segoe UI";
            public float LabelFontSize { get; set; } = 9f;
            public string InputFontFamily { get; set; } = "Segoe UI";
            public float InputFontSize { get; set; } = 9f;
            public string CountLabelText { get; set; } = "Count";
            public int CountLabelX { get; set; } = 12;
            public int CountLabelY { get; set; } = 44;
            public int CountNumericX { get; set; } = 62;
            public int CountNumericY { get; set; } = 40;
            public int CountNumericWidth { get; set; } = 70;
            public int CountNumericHeight { get; set; } = 28;
            public int MinimumReferenceCount { get; set; } = 4;
            public int MaximumReferenceCount { get; set; } = 10;
            public int CountIncrement { get; set; } = 4;
            public int DefaultReferenceCount { get; set; } = 4;
            public int ScrollPanelY { get; set; } = 70;
            public int ScrollPanelWidth { get; set; } = 520;
            public int ScrollPanelHeight { get; set; } = 530;
            public int IndexX { get; set; } = 8;
            public int ValueX { get; set; } = 26;
            public int ContentWidth { get; set; } = 480;
            public int ContentStartY { get; set; } = 6;
            public int IndexTopOffset { get; set; } = 3;
            public int SourceHeight { get; set; } = 22;
            public int NoteHeight { get; set; } = 42;
            public int SourceToNoteGap { get; set; } = 2;
            public int RowGap { get; set; } = 6;
            public int LeftContentX { get; set; } = 26;
            public int RightPadding { get; set; } = 10;
            public int ButtonGap { get; set; } = 4;
            public int BrowseButtonWidth { get; set; } = 26;
            public int OpenButtonWidth { get; set; } = 54;
            public int MinimumSourceWidth { get; set; } = 80;
            public string BrowseButtonText { get; set; } = "…";
            public string OpenButtonText { get; set; } = "Open";
            public string BrowseButtonTooltip { get; set; } = "Select a local document";
            public string OpenButtonTooltip { get; set; } = "Open URL or local file";
            public string BrowseDialogTitle { get; set; } = "Select a document";
            public string BrowseDialogFilter { get; set; } = "Documents|*.pdf;*.doc;*.docx;*.txt;*.rtf;*.odt;*.xls;*.xlsx;*.ppt;*.pptx;*.csv;*.json;*.xml;*.html;*.htm|PDF|*.pdf|Word|*.doc;*.docx|Text|*.txt;*.rtf|All files|*.*";
        }
    }
}
