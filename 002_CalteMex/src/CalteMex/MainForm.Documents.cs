/*
 * Opens collection JSON records into MDI child windows and keeps the main window's per-path
 * bookkeeping in step with them. Open views are tracked by full path in _openByPath, and parsed
 * record data is cached in _indexInfoByPath. Close and rename events from the child views update
 * or purge these maps before the index list is refreshed. IndexRepository rebuilds the caches and
 * the search index from every JSON file under a repository root, and the subfolder filter runs it
 * first so its own result rests on fresh data. Help, licence, support-bundle and signed-update
 * commands complete the form's menu actions.
 */
using App.Dialogs;
using CalteMex.Storage;
using CalteMex.UI;
using CalteMex.Theming;
using CalteMex.Licensing;
using CalteMex.Updates;
using CalteMex.Help.WinForms;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text;
using System.Windows.Forms;
using TaxonomyImpact;
using WinFormsMdiPrototype;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        #region Action : Open File
        /// <summary>
        /// Opens one record file. If a live view already holds the path, that view is brought
        /// forward and reloaded; otherwise a new site or specimen view is chosen by the active
        /// collection kind. Any failure, including one raised inside a view's LoadRecord, is
        /// reported with its innermost message instead of escaping to the caller.
        /// </summary>
        private void OpenFile(string path)
        {
            try
            {
                // Keys in _openByPath are full paths, so a relative path and an absolute path to
                // the same file find the same window.
                path = Path.GetFullPath(path);

                // A disposed form can still sit in the map if its close handler could not read a
                // path, so IsDisposed is checked before the form is reused.
                if (_openByPath.TryGetValue(path, out Form? existing) &&
                    existing != null &&
                    !existing.IsDisposed)
                {
                    existing.Activate();
                    LoadRecordIntoForm(existing, path);
                    SetStatus($"Already open: {Path.GetFileName(path)}");
                    return;
                }

                Form child =
                    _currentKind == CollectionKind.Sites
                        ? OpenSiteView(Path.GetFileName(path), path)
                        : OpenSpecimenView(Path.GetFileName(path), path);

                // The window is registered before its record is loaded, so a rename event raised
                // while loading finds the entry it needs to move.
                _openByPath[path] = child;
                LoadRecordIntoForm(child, path);

                // The text is read again here only to refresh the index cache entry; the view
                // loads its own copy through LoadRecordIntoForm.
                string raw = SharedJsonFileStore.ReadText(path, true);
                RefreshIndexInfo(path, raw);

                SetStatus($"Open: {Path.GetFileName(path)}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, GetRootMessage(ex), "Opening error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("Failed opening");
            }
        }

        /// <summary>
        /// Calls LoadRecord on a child view. The two known view types are called directly; any
        /// other form is searched by reflection for an instance LoadRecord method, public or not,
        /// and is left untouched if it has none.
        /// </summary>
        private static void LoadRecordIntoForm(Form child, string path)
        {
            switch (child)
            {
                case ScientificClassificationViewForm specimenChild:
                    specimenChild.LoadRecord(path);
                    return;
                case FossilSiteViewForm siteChild:
                    siteChild.LoadRecord(path);
                    return;
            }

            MethodInfo? loadRecord = child.GetType().GetMethod(
                "LoadRecord",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            try
            {
                loadRecord?.Invoke(child, new object[] { path });
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Rethrows the exception thrown inside LoadRecord, so callers see that error and
                // not the reflection wrapper around it.
                throw tie.InnerException;
            }
        }

        /// <summary>
        /// Walks down nested TargetInvocationException wrappers. For example, a wrapper around a
        /// wrapper around an IOException yields the IOException's message. A wrapper with no inner
        /// exception stops the walk and gives its own message.
        /// </summary>
        private static string GetRootMessage(Exception ex)
        {
            while (ex is TargetInvocationException tie && tie.InnerException != null)
                ex = tie.InnerException;

            return ex.Message;
        }
        #endregion

        #region Index info & list refresh

        /// <summary>
        /// Stores index info for one path under its full path. A record that fails to parse still
        /// gets a placeholder from IndexInfo.Create, so the path always has an entry after this
        /// call.
        /// </summary>
        private void RefreshIndexInfo(string path, string? raw)
        {
            path = Path.GetFullPath(path);

            if (TryParseRecord(raw, path, _currentKind, out var info))
            {
                _indexInfoByPath[path] = info;
            }
            else
            {
                _indexInfoByPath[path] = IndexInfo.Create(path, _currentKind);
            }
        }

        /// <summary>
        /// Close handler for plain document windows. These are tracked in _openDocsByPath, a
        /// different map from the _openByPath used for specimen and site views.
        /// </summary>
        private void OnChildDocumentClosed(object? sender, FormClosedEventArgs e)
        {
            if (sender is not ChildDocumentForm child) return;

            if (!string.IsNullOrWhiteSpace(child.LoadedPath))
                _openDocsByPath.Remove(child.LoadedPath);

            SetStatus("Document closed");

            RefreshIndexList(true);
        }

        /// <summary>
        /// Close handler shared by specimen and site views. The path is read through reflection and
        /// any error is swallowed, so a close is never blocked by missing path data.
        /// </summary>
        private void OnSpecimenFormClosed(object? sender, FormClosedEventArgs e)
        {
            if (sender is not Form child) return;

            string? path = null;
            try
            {
                path = child.GetType().GetProperty("LoadedPath")?.GetValue(child) as string;
            }
            catch { }

            if (!string.IsNullOrWhiteSpace(path))
                _openByPath.Remove(Path.GetFullPath(path));

            // A closing specimen view may also be a comparison window. Its handlers are detached
            // before it leaves _comparisonForms, so a disposed form no longer raises scroll
            // events.
            if (child is ScientificClassificationViewForm comparison)
            {
                comparison.ComparisonScrollChanged -= OnComparisonScrollChanged;
                comparison.FormClosed -= OnComparisonFormClosed;
                _comparisonForms.Remove(comparison);
            }

            // A side-by-side comparison needs at least two windows. When only one or none remain,
            // the comparison layout is switched off and its scroll control is hidden.
            if (_comparisonForms.Count < 2)
            {
                _comparisonLayoutActive = false;
                UpdateComparisonScrollVisibility(null);
            }

            SetStatus("Document closed");

            RefreshIndexList(true);
        }
        #endregion

        #region Child creation
        /// <summary>
        /// Creates a maximized text document window under this MDI parent. A null or blank text
        /// leaves the window's initial content unchanged.
        /// </summary>
        private ChildDocumentForm OpenDocumentChild(string? title, string? text, string? path)
        {
            var child = new ChildDocumentForm
            {
                MdiParent = this,
                Text = title ?? "Document",
                LoadedPath = path,
                WindowState = FormWindowState.Maximized
            };

            if (!string.IsNullOrWhiteSpace(text))
                child.SetText(text);

            child.SetCollectionReadOnly(IsActiveCollectionReadOnly);
                child.Activated += (_, _) => UpdateCommandLocation(child);
            child.FormClosed += OnChildDocumentClosed;
            child.Show();

            return child;
        }

        /// <summary>
        /// Creates a specimen view. forceReadOnly can make a view read-only even when the active
        /// collection is writable, but it can never make a read-only collection writable.
        /// </summary>
        private ScientificClassificationViewForm OpenSpecimenView(
            string? title = null,
            string? path = null,
            bool maximized = true,
            bool specimenViewer = false,
            bool forceReadOnly = false)
        {
            var child = new ScientificClassificationViewForm(path)
            {
                MdiParent = this,
                Text = title ?? "Specimen",
                LoadedPath = path,
                WindowState = maximized ? FormWindowState.Maximized : FormWindowState.Normal
            };

            child.SetCollectionReadOnly(IsActiveCollectionReadOnly || forceReadOnly);
            // Removing the handler before adding it keeps RecordIndexChanged subscribed exactly
            // once, however often this line runs for the same view.
            child.RecordIndexChanged -= OnRecordIndexChanged;
            child.RecordIndexChanged += OnRecordIndexChanged;
                child.Activated += (_, _) => UpdateCommandLocation(child);
            child.FormClosed += OnSpecimenFormClosed;

            // The view flagged as the specimen viewer becomes the one that
            // EnsureClassificationView reuses.
            if (specimenViewer)
                _classificationView = child;

            child.Show();

            return child;
        }

        /// <summary>
        /// Forgets every cached trace of a path: index info, search metadata, refresh timestamps,
        /// pending refreshes, the open-document entry and its row in the index list. Blank paths
        /// are ignored; other paths are normalized first so they match the stored keys.
        /// </summary>
        private void RemoveIndexedPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            path = Path.GetFullPath(path);

            _indexInfoByPath.Remove(path);
            _searchMetaByPath.Remove(path);
            _lastItemRefreshUtc.Remove(path);
            _pendingItemRefreshPaths.Remove(path);
            _openDocsByPath.Remove(path);

            ListViewItem? item = FindIndexItemByPath(path);
            if (item != null)
                _indexList.Items.Remove(item);
        }

        /// <summary>
        /// Runs when a specimen view saves or renames its record. A rename moves the view's
        /// registration from the old path to the new one and drops the old path's cache entries. A
        /// plain save only makes sure the view is registered and refreshes its list row.
        /// </summary>
        private void OnRecordIndexChanged(object? sender, RecordIndexChangedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(e.LoadedPath)) return;

                string currentPath = Path.GetFullPath(e.LoadedPath);
                string? previousPath = string.IsNullOrWhiteSpace(e.PreviousPath)
                    ? null
                    : Path.GetFullPath(e.PreviousPath);

                // Paths are compared without regard to case. For example, renaming C:\A\x.json to
                // C:\A\X.json counts as the same path, so no entries are removed and no rename
                // message is shown.
                if (!string.IsNullOrWhiteSpace(previousPath) &&
                    !string.Equals(previousPath, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    RemoveIndexedPath(previousPath);

                    // Si la fenêtre renommée est encore ouverte, rattache-la au nouveau chemin.
                    if (sender is Form openChild)
                    {
                        _openByPath.Remove(previousPath);
                        _openByPath[currentPath] = openChild;
                    }
                }
                else if (sender is Form sameChild)
                {
                    _openByPath[currentPath] = sameChild;
                }

                RefreshIndexItem(currentPath);

                if (!string.IsNullOrWhiteSpace(previousPath) &&
                    !string.Equals(previousPath, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    SelectIndexItemByPath(currentPath);
                    SetStatus($"Specimen renamed: {Path.GetFileName(previousPath)} → {Path.GetFileName(currentPath)}");
                }
            }
            catch
            {
                // L’index JSON reste autoritaire : une vue non mise à jour ne modifie pas les fichiers.
            }
        }

        /// <summary>
        /// Creates a site view. Unlike specimen views, it is not subscribed to RecordIndexChanged,
        /// so a save in a site view does not refresh its list row through this path.
        /// </summary>
        private FossilSiteViewForm OpenSiteView(string? title = null, string? path = null)
        {
            var child = new FossilSiteViewForm
            {
                MdiParent = this,
                Text = title ?? "Site",
                LoadedPath = path,
                WindowState = FormWindowState.Maximized
            };

            child.SetCollectionReadOnly(IsActiveCollectionReadOnly);
                child.Activated += (_, _) => UpdateCommandLocation(child);
            child.FormClosed += OnSpecimenFormClosed;

            child.Show();
            return child;
        }
        #endregion

        #region Document window display commands

        /// <summary>Closes every loaded collection-document child window.</summary>
        private void CloseAllDocuments()
        {
            // The children are copied to an array first because each Close removes a form from
            // MdiChildren while the loop is still running.
            foreach (var child in MdiChildren.ToArray()) child.Close();
            DetachComparisonForms();
            _comparisonLayoutActive = false;
            UpdateComparisonScrollVisibility(null);
            SetStatus("All documents have been closed.");
            RefreshIndexList(true);
        }
        #endregion


        #region Beginner's guide and app help

        /// <summary>
        /// Reads the mobile transfer mode. Both spellings of the setting are looked up in
        /// hiddenSettings first and then on the settings object itself, and the first value found
        /// wins.
        /// </summary>
        private FossilMobileTransferMode ResolveMobileTransferMode()
        {
            string? raw = GetStringProperty(_settings?.hiddenSettings, "FossilMobileTransferMode")
                          ?? GetStringProperty(_settings?.hiddenSettings, "FossilsMobileTransferMode")
                          ?? GetStringProperty(_settings, "FossilMobileTransferMode")
                          ?? GetStringProperty(_settings, "FossilsMobileTransferMode");
            // A missing or blank setting gives WebService.
            if (string.IsNullOrWhiteSpace(raw)) return FossilMobileTransferMode.WebService;

            // Values are trimmed and compared without case. For example, " ftp " gives Ftp and
            // "Http" gives WebService. Any unrecognized value, such as "Sftp", also falls back to
            // WebService.
            raw = raw.Trim();
            if (raw.Equals("WebService", StringComparison.OrdinalIgnoreCase) ||
                raw.Equals("HttpApi", StringComparison.OrdinalIgnoreCase) ||
                raw.Equals("Http", StringComparison.OrdinalIgnoreCase) ||
                raw.Equals("Api", StringComparison.OrdinalIgnoreCase))
                return FossilMobileTransferMode.WebService;

            if (raw.Equals("Ftp", StringComparison.OrdinalIgnoreCase) ||
                raw.Equals("FTP", StringComparison.OrdinalIgnoreCase))
                return FossilMobileTransferMode.Ftp;

            return FossilMobileTransferMode.WebService;
        }

        #endregion
        #region Help and beginner documentation

        private void ShowHelpHome()
        {
            // The status line changes only when the help service reports that it opened the home
            // page.
            if (HtmlHelpService.ShowHome(this))
                SetStatus("Opened CalteMex Help.");
        }

        private void OpenStarterGuide()
        {
            // The guide is looked for in a Help folder next to the application binaries, not in
            // the current working directory.
            string pdfPath = Path.Combine(AppContext.BaseDirectory,
                "Help",
                "CalteMex Starter Guide.pdf");

            if (!File.Exists(pdfPath))
            {
                string message = string.Join(
                    Environment.NewLine,
                    "The Beginner's Guide could not be found.",
                    string.Empty,
                    "Expected location:",
                    pdfPath,
                    string.Empty,
                    "Rebuild or republish CalteMex and confirm that the Help folder is copied to the output directory.");

                MessageBox.Show(
                    this,
                    message,
                    "Beginner's Guide",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // With UseShellExecute the PDF opens in whatever viewer the system associates with
                // the file type; without it, starting a non-executable file would fail.
                Process.Start(new ProcessStartInfo
                {
                    FileName = pdfPath,
                    UseShellExecute = true
                });

                SetStatus("Opened CalteMex Starter Guide.");
            }
            catch (Exception ex)
            {
                string message = string.Join(
                    Environment.NewLine,
                    "The Beginner's Guide could not be opened with the default PDF viewer.",
                    string.Empty,
                    ex.Message);

                MessageBox.Show(
                    this,
                    message,
                    "Beginner's Guide",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Licensing

        private void ShowLicenseDialog()
        {
            // The dialog is disposed when this method returns. A Retry result from it means the
            // licence agreement should be shown next.
            using var dialog = new AboutForm(CalteMexLicenseSession.Current);
            if (dialog.ShowDialog(this) == DialogResult.Retry)
                ShowLicenseAgreement();
        }

        /// <summary>
        /// May be raised from a background thread. BeginInvoke needs a live window handle, so the
        /// guard returns early before the handle exists or while the form is being disposed.
        /// Off-thread calls are queued onto the UI thread and are not waited for.
        /// </summary>
        private void OnRefreshRequested(object? sender, EventArgs e)
        {
            if (IsDisposed || Disposing || !IsHandleCreated)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshAllIndicators));
                return;
            }

            RefreshAllIndicators();
        }
        #endregion

        #region Safe support bundle

        /// <summary>
        /// Asks for a zip location and has SupportBundleService write the bundle there with the
        /// current UTC time. Only I/O, access and argument errors are shown to the user; any other
        /// exception leaves this method.
        /// </summary>
        private void CreateSupportBundle()
        {
            try
            {
                using var dialog = new SaveFileDialog
                {
                    Title = "Create Safe CalteMex Support Bundle",
                    Filter = "CalteMex support bundle (*.zip)|*.zip",
                    DefaultExt = "zip",
                    AddExtension = true,
                    FileName = "CalteMex-Safe-Support-Bundle.zip"
                };

                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                SupportBundleService.Create(dialog.FileName, DateTime.UtcNow);
                MessageBox.Show(
                    this,
                    "The safe support bundle was created. It contains only general application/runtime information; collection data, logs, paths, settings, identities and licence material are excluded.",
                    "Support Bundle",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                MessageBox.Show(this, ex.Message, "Support Bundle", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Signed Update Notifications

        /// <summary>
        /// Shows an update found by an earlier check, read from the cache. Every exception is
        /// discarded so that startup carries on if the cache is unreadable.
        /// </summary>
        private void LoadCachedUpdate()
        {
            try
            {
                SignedUpdateManifest? cached = CalteMexUpdateService.ReadCachedAvailableUpdate();
                if (cached != null)
                    ShowUpdateNotification(cached);
            }
            catch (Exception ex)
            {
                _ = ex; // The notification service is best-effort and must never disturb use.
            }
        }

        private void ShowUpdateNotification(SignedUpdateManifest manifest)
        {
            // The manifest is kept even when there is no status-bar item to show it, so
            // PromptUpdateDownload can still act on it.
            _verifiedAvailableUpdate = manifest;
            if (_signedUpdateNotification == null) return;

            _signedUpdateNotification.Text = $"⬆ Update {manifest.Version} available — View";
            _signedUpdateNotification.ToolTipText =
                "A verified CalteMex Free update is available. Click to review it.";
            _signedUpdateNotification.Visible = true;
            // The status strip is laid out again because the item switched from hidden to visible
            // and needs space.
            _status.PerformLayout();
            _status.Invalidate();
        }

        private void HideUpdateNotification()
        {
            _verifiedAvailableUpdate = null;
            if (_signedUpdateNotification == null) return;
            _signedUpdateNotification.Visible = false;
            _status.PerformLayout();
        }

        /// <summary>
        /// Offers to open the download page for the stored manifest. The default button is No, so
        /// pressing Enter declines. The manifest's customer-portal flag chooses both the wording
        /// and whether the portal address or the download address is opened.
        /// </summary>
        private void PromptUpdateDownload()
        {
            SignedUpdateManifest? manifest = _verifiedAvailableUpdate;
            if (manifest == null || IsDisposed || Disposing) return;

            DialogResult answer = MessageBox.Show(
                this,
                $"CalteMex {manifest.Version} is available.\r\n\r\n" +
                "The update announcement has a verified publisher signature. " +
                (manifest.IsLemonSqueezyCustomerPortal
                    ? "To obtain this PRO update, open your Lemon Squeezy purchases page. Sign in to the account used for your CalteMex purchase and download the latest installer.\r\n\r\n" +
                      "Would you like to open your purchases page?\r\n\r\n" +
                      "CalteMex will not download or execute an installer automatically."
                    : "Would you like to open the HTTPS download page?\r\n\r\n" +
                      "Downloads and installation require your approval. CalteMex will not download or execute an installer automatically. Verify the downloaded package with the publisher before running it."),
                "CalteMex Signed Update Available",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button2);

            if (answer != DialogResult.Yes) return;

            try
            {
                // The chosen address is handed to the shell, so the default browser opens it; this
                // method downloads nothing itself.
                Process.Start(new ProcessStartInfo
                {
                    FileName = manifest.IsLemonSqueezyCustomerPortal
                        ? manifest.CustomerPortalUri!
                        : manifest.DownloadUri!,
                    UseShellExecute = true
                });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                MessageBox.Show(
                    this,
                    "The download page could not be opened.\r\n\r\n" + ex.Message,
                    "CalteMex Signed Updates",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        #endregion

        #region Index list
        /// <summary>
        /// Returns the entry behind the first selected row. It returns null when nothing is
        /// selected or when the row's Tag holds some other type.
        /// </summary>
        private IndexEntry? GetSelectedIndexEntry()
        {
            if (_indexList.SelectedItems.Count == 0)
                return null;

            return _indexList.SelectedItems[0].Tag as IndexEntry;
        }

        /// <summary>
        /// Open-document entries give their window's current LoadedPath, read through reflection,
        /// so a renamed open record reports its new path. File entries give their stored path, and
        /// any other kind gives null.
        /// </summary>
        private static string? GetEntryPath(IndexEntry item)
        {
            return item.Kind switch
            {
                EntryKind.OpenDoc => item.Child?.GetType().GetProperty("LoadedPath")?.GetValue(item.Child) as string,
                EntryKind.FileOnDisk => item.Path,
                _ => null
            };
        }

        /// <summary>
        /// Opens the selected record in the single classification view. It works only in Specimens
        /// mode and does nothing when no entry or no path is selected.
        /// </summary>
        private void ShowClassificationView()
        {
            if (_currentKind != CollectionKind.Specimens)
            {
                MessageBox.Show(
                    this,
                    "Classification: only available in Specimens mode.",
                    "Classification",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            IndexEntry? item = GetSelectedIndexEntry();
            if (item == null) return;

            string? path = GetEntryPath(item);
            if (string.IsNullOrWhiteSpace(path)) return;
            path = Path.GetFullPath(path);

            // A record missing from the cache is loaded now. If loading fails, a placeholder is
            // stored instead, so the lookup that follows always finds an entry.
            if (!_indexInfoByPath.ContainsKey(path))
            {
                if (TryLoadRecord(path, out var loaded))
                    _indexInfoByPath[path] = loaded;
                else
                    _indexInfoByPath[path] = IndexInfo.Create(path, CollectionKind.Specimens);
            }

            if (_indexInfoByPath.TryGetValue(path, out var info))
            {
                // An existing classification view is reused, and LoadRecord is called even so, so
                // the view always shows the selected path, not the path it was first created with.
                ScientificClassificationViewForm view = EnsureClassificationView(path);

                HtmlHelpService.SetContext(view, HelpContextIds.OpenClassificationView);
                view.LoadRecord(path);
                view.Activate();
            }
        }

        private void ShowEntryInExplorer()
        {
            IndexEntry? item = GetSelectedIndexEntry();
            if (item == null) return;

            string? path = GetEntryPath(item);
            if (string.IsNullOrWhiteSpace(path)) return;
            path = Path.GetFullPath(path);

            try
            {
                // The path is quoted so that paths with spaces stay one argument; /select makes
                // Explorer open the containing folder with the file highlighted.
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Explorer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CopyEntryPath()
        {
            IndexEntry? item = GetSelectedIndexEntry();
            if (item == null) return;

            string? path = GetEntryPath(item);
            if (string.IsNullOrWhiteSpace(path)) return;

            // Copies the path exactly as the entry holds it, without making it a full path.
            Clipboard.SetText(path);
            SetStatus("Chemin copié");
        }

        /// <summary>
        /// Returns the classification view, creating a new specimen view only when none exists or
        /// the previous one has been disposed.
        /// </summary>
        private ScientificClassificationViewForm EnsureClassificationView(string path)
        {
            if (_classificationView == null || _classificationView.IsDisposed)
            {
                _classificationView = OpenSpecimenView("Specimen", path, maximized: true, specimenViewer: true);
            }

            return _classificationView;
        }

        #region Folder filter

        /// <summary>
        /// Limits the index list to records under a chosen subfolder of the active repository. The
        /// folder must lie inside the Fossils or Sites root for the current kind. The whole root is
        /// reindexed before filtering, and a failed reindex ends the filter, since IndexRepository
        /// has already shown its error.
        /// </summary>
        private void FilterBySubfolder()
        {
            string? selectableRoot = _currentKind == CollectionKind.Specimens ? _specimensRepositoryRoot : _sitesRepositoryRoot;
            if (string.IsNullOrWhiteSpace(selectableRoot) || !Directory.Exists(selectableRoot))
            {
                MessageBox.Show(this,
                    "The active collection repository folder is unavailable.",
                    "Collection repository",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using var dialog = new FolderBrowserDialog
            {
                Description = _currentKind == CollectionKind.Specimens
                    ? "Choose a subfolder inside the active collection's Fossils folder"
                    : "Choose a subfolder inside the active collection's Sites folder",
                SelectedPath = selectableRoot,
                ShowNewFolderButton = false,
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                SetStatus("Collection subfolder filter cancelled.");
                return;
            }

            string selectedFolder;
            try
            {
                // Both paths are made full before the containment test, so a relative or oddly
                // written path cannot slip past it.
                selectedFolder = Path.GetFullPath(dialog.SelectedPath);
                selectableRoot = Path.GetFullPath(selectableRoot);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Invalid folder",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!IsPathWithinRoot(selectedFolder, selectableRoot))
            {
                MessageBox.Show(this,
                    "The selected folder is outside the active collection repository.\n\nThe collection repository was not changed.",
                    "Collection isolation",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (!IndexRepository(selectableRoot, _currentKind))
                return;

            // Only JSON files that have an index entry after the reindex are kept. The set ignores
            // case, matching how paths are compared elsewhere on the form.
            var enumeratedPaths = Directory
                .EnumerateFiles(selectedFolder, "*.json", SearchOption.AllDirectories)
                .Select(Path.GetFullPath)
                .Where(HasIndexInfo);
            HashSet<string> filteredPaths = new(enumeratedPaths, StringComparer.OrdinalIgnoreCase);

            _currentViewPaths = filteredPaths;
            RefreshIndexList(true);
            SetStatus($"Collection subfolder filter: {filteredPaths.Count} record(s) — {selectedFolder}");
        }

        /// <summary>
        /// Checks whether a path is the root or lies below it. Trailing separators are removed, and
        /// then a separator is appended to the root before the prefix test. For example, with root
        /// C:\Data\Fossils, the path C:\Data\Fossils\A is inside, C:\Data\Fossils\ equals the root,
        /// and C:\Data\Fossils2 is outside. Case is ignored on Windows only.
        /// </summary>
        private static bool IsPathWithinRoot(string candidatePath, string rootPath)
        {
            static string Normalize(string path)
                => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

            StringComparison comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            string root = Normalize(rootPath);
            string candidate = Normalize(candidatePath);

            return string.Equals(candidate, root, comparison) ||
                   candidate.StartsWith(root + Path.DirectorySeparatorChar, comparison);
        }
        #endregion
        #endregion
        #region Search (RAM + disk)
        /// <summary>
        /// Shows the summary held back during startup, at most once. The defer flag is cleared
        /// first, so any later indexing shows its dialog straight away, and the stored summary is
        /// cleared before it is displayed.
        /// </summary>
        private void ShowDeferredIndexSummary()
        {
            _deferStartupIndexSummary = false;

            DeferredStartupIndexSummary? summary = _deferredStartupIndexSummary;
            _deferredStartupIndexSummary = null;

            if (summary == null || IsDisposed)
                return;

            ShowIndexSummaryDialog(
                summary.TotalFiles,
                summary.SuccessfulFiles,
                summary.Label,
                summary.Failures);
        }

        private void ShowIndexSummaryDialog(
            int totalFiles,
            int successfulFiles,
            string collectionLabel,
            IReadOnlyList<IndexFailure> failures)
        {
            // Errors change both how the never-show option is treated and what a Yes answer means.
            bool hasErrors = failures.Count > 0;

            using var dialog = new IndexSummaryDialog(
                "CalteMex v1.0.6",
                totalFiles,
                successfulFiles,
                collectionLabel,
                failures);
            CalteMex.Theming.ApplicationThemeManager.PreserveCustomAppearance(dialog);
            CalteMex.Theming.ApplicationThemeManager.Register(dialog);

            DialogResult result = dialog.ShowDialog(this);

            // The never-show choice is honoured only after a run without failures, so a summary
            // that reports errors is always shown. The nested settings objects are created if they
            // are missing before the flag is saved.
            if (!hasErrors && dialog.NeverShowAgainWhenNoError)
            {
                _settings.CalteMex ??= new CalteMexSettings();
                _settings.CalteMex.General ??= new GeneralSettings();
                _settings.CalteMex.General.ShowSuccessfulStartupIndexingSummary = false;
                AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
            }

            // After a run with errors, a Yes answer opens the failed files as comparison forms,
            // one per failure path.
            if (hasErrors && result == DialogResult.Yes)
            {
                AttachComparisonForms(
                    failures.Select(f => f.Path).ToArray());
            }
        }

        /// <summary>
        /// Rebuilds every cache for a repository from all JSON files below the root. Each file gets
        /// an index entry, parsed or placeholder, and any file that fails is added to the failure
        /// list instead of stopping the run. It returns false only if the loop as a whole fails,
        /// such as when the root cannot be enumerated; by then the caches may already have been
        /// cleared.
        /// </summary>
        private bool IndexRepository(string repoRoot, CollectionKind kind)
        {
            try
            {
                _currentRepositoryRoot = repoRoot;
                if (kind == CollectionKind.Specimens)
                    CalteMex.SpecimenStructures.SpecimenStructureService.Invalidate();

                _indexInfoByPath.Clear();
                _searchMetaByPath.Clear();

                try
                {
                    // Clear is looked up by reflection on the search index, and any error from it
                    // is ignored, so a missing or failing Clear does not stop the reindex.
                    _searchIndex.GetType().GetMethod("Clear")?.Invoke(_searchIndex, null);
                }
                catch
                {
                    // ignore (fallback: ignore les erreurs SearchIndex.Clear())
                }

                // The file list is built in full before the loop, so its count can be used as the
                // total in the summary.
                var files = Directory.EnumerateFiles(repoRoot, "*.json", SearchOption.AllDirectories).ToList();

                int successfulFiles = 0;
                var indexingFailures = new List<IndexFailure>();

                foreach (var file in files)
                {
                    var path = Path.GetFullPath(file);

                    try
                    {
                        var raw = File.ReadAllText(path, Encoding.UTF8);

                        if (TryParseRecordDetailed(
                            raw,
                            path,
                            kind,
                            out var info,
                            out string? failureReason))
                        {
                            _indexInfoByPath[path] = info;
                            successfulFiles++;
                        }
                        else
                        {
                            // A record that cannot be parsed still gets a placeholder entry, so
                            // the file appears in the list, and its failure is recorded with the
                            // parser's reason or a generic one.
                            _indexInfoByPath[path] =
                                IndexInfo.Create(path, kind);

                            indexingFailures.Add(new IndexFailure(
                                path,
                                string.IsNullOrWhiteSpace(failureReason)
                                    ? "The JSON record could not be read for indexing."
                                    : failureReason));
                        }

                        try
                        {
                            _searchMetaByPath[path] =
                                CalteMex.Search.FossilSearchMeta.FromJson(
                                    path,
                                    raw);
                        }
                        catch
                        {
                            // SearchMeta is advisory and must not affect
                            // the JSON-backed index.
                        }

                        // Raw text is added to the search index whether or not parsing succeeded.
                        _searchIndex.AddOrUpdateDocument(path, raw);
                    }
                    catch (Exception ex)
                    {
                        // A read error or any other exception for this file is recorded as a
                        // failure with its message, and the file still gets a placeholder entry.
                        _indexInfoByPath[path] =
                            IndexInfo.Create(path, kind);

                        indexingFailures.Add(new IndexFailure(
                            path,
                            ex.Message));
                    }
                }

                RefreshIndexList(true);

                string collectionLabel =
                    kind == CollectionKind.Specimens
                        ? "Specimens"
                        : "Sites";

                bool hasIndexingErrors =
                    indexingFailures.Count > 0;

                // When the setting or its parent objects are missing, successful runs still show
                // the summary.
                bool showSuccessfulStartupSummary =
                    _settings.CalteMex?
                        .General?
                        .ShowSuccessfulStartupIndexingSummary ?? true;

                if (hasIndexingErrors ||
                    showSuccessfulStartupSummary)
                {
                    if (_deferStartupIndexSummary)
                    {
                        // The failures are copied into a new list, so the deferred summary keeps
                        // its own list.
                        _deferredStartupIndexSummary = new DeferredStartupIndexSummary(
                            TotalFiles: files.Count,
                            SuccessfulFiles: successfulFiles,
                            Label: collectionLabel,
                            Failures: indexingFailures.ToList());
                    }
                    else
                    {
                        ShowIndexSummaryDialog(
                            files.Count,
                            successfulFiles,
                            collectionLabel,
                            indexingFailures);
                    }
                }

                if (hasIndexingErrors)
                {
                    // Counts use the N0 format, so 1234 prints with the culture's group separator,
                    // such as 1,234.
                    SetStatus(
                        $"Indexing complete — {successfulFiles:N0} indexed correctly, {indexingFailures.Count:N0} failed to load");
                }
                else
                {
                    SetStatus($"{files.Count:N0} {collectionLabel.ToLowerInvariant()} indexed successfully");
                }
            }
            catch (Exception ex)
            {
                // Enumeration errors, such as a missing root folder, end up here. The method then
                // returns false.
                MessageBox.Show(this, ex.Message, "Error during search", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("Error during search");
                return false;
            }

            return true;
        }
        #endregion
    }
}
