/*
 * Keeps the index list of collection records in step with the JSON files on disk, and holds the
 * main-window logic that depends on the current collection mode. RefreshFileInIndex reads one
 * record and updates the path-keyed caches (_indexInfoByPath, _searchMetaByPath, the search
 * index). It then rebuilds the parent/child structure counts and inserts, updates or removes that
 * record's row, so the list stays sorted and filtered. ApplyApplicationMode switches between
 * Specimens and Sites: it gates the switch on pending changes and open windows, resets menus and
 * caches, then reindexes the new repository root. Comparison forms share one vertical scroll
 * position through event handlers and a flag that blocks re-entry. The license check, the idle
 * mosaic, the structure icons and the exhibition dialogs sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WinFormsMdiPrototype;
using CalteMex.Collections;
using CalteMex.Search;
using CalteMex.SpecimenStructures;

namespace CalteMex
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Brings one file's index state up to date after it is written. The kind stored is the
        /// current mode, not one read from the file. Any exception from reading or updating is
        /// swallowed by the outer catch. In that case the caches may already be partly updated and
        /// nothing is reported.
        /// </summary>
        private void RefreshFileInIndex(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;

                // Normalising here makes the cache key match the keys used by FindIndexItemByPath
                // and ApplyStructureIconsToIndex; "dir\..\a.json" and "a.json" resolve to the same
                // entry.
                path = Path.GetFullPath(path);

                // A missing file returns here without touching its cached entries or its row.
                if (!File.Exists(path))
                    return;

                CollectionKind kind = _currentKind;
                string json = File.ReadAllText(path, Encoding.UTF8);

                IndexInfo info;
                // When parsing fails, a default IndexInfo built from path and kind is stored
                // instead, so the file still gets a row.
                if (TryParseRecord(json, path, kind, out IndexInfo parsed))
                    info = parsed;
                else
                    info = IndexInfo.Create(path, kind);

                _indexInfoByPath[path] = info;

                // Parent links may have changed with this record, so the specimen structure
                // service is invalidated.
                if (kind == CollectionKind.Specimens)
                    SpecimenStructureService.Invalidate();

                // Counts must be rebuilt before any row's indicators are applied below, because
                // ApplyStructureIndicators reads them.
                RebuildStructureIndexCounts();

                // A failure building search metadata is caught on its own, so the full-text index
                // below still receives the document.
                try
                {
                    _searchMetaByPath[path] = FossilSearchMeta.FromJson(path, json);
                }
                catch { }

                _searchIndex.AddOrUpdateDocument(path, json);

                // Three outcomes follow: a new row is inserted if it passes the filter, an
                // existing row that no longer passes is removed, and an existing row that passes
                // is updated in place.
                ListViewItem existing = FindIndexItemByPath(path);

                if (existing == null)
                {
                    if (MatchesIndexFilter(info))
                    {
                        ListViewItem item = CreateIndexItem(info);
                        InsertIndexItemSorted(item);
                    }

                    // Icons are reapplied to every row, not just this one, because a new parent
                    // link can turn a different row into a main or branch specimen.
                    ApplyStructureIconsToIndex();
                    return;
                }

                if (!MatchesIndexFilter(info))
                {
                    _indexList.Items.Remove(existing);
                    ApplyStructureIconsToIndex();
                    return;
                }

                UpdateIndexItem(existing, info);
                ApplyStructureIconsToIndex();
            }
            catch { }
        }

        /// <summary>
        /// Returns a path only for rows tagged as FileOnDisk IndexEntry objects; any other tag or
        /// entry kind yields null, which callers skip.
        /// </summary>
        private static string GetItemFilePath(ListViewItem item)
        {
            var entry = item.Tag as IndexEntry;

            if (entry == null)
                return null;

            if (entry.Kind != EntryKind.FileOnDisk)
                return null;

            return entry.Path;
        }

        /// <summary>
        /// Finds the first row the new item sorts before and inserts it there, appending when none
        /// is found. Rows are compared by first-column text with case ignored, and ties fall back
        /// to the file-name column. Example: inserting "B-12"/"a.json" into rows A-1,
        /// B-12/"z.json", C compares equal with B-12, then "a.json" &lt; "z.json", so it goes at
        /// index 1. The scan assumes the existing rows are already in this order.
        /// </summary>
        private void InsertIndexItemSorted(ListViewItem item)
        {
            int insertAt = _indexList.Items.Count;

            for (int i = 0; i < _indexList.Items.Count; i++)
            {
                ListViewItem current = _indexList.Items[i];

                int comparison = string.Compare(
                    item.Text,
                    current.Text,
                    StringComparison.CurrentCultureIgnoreCase);

                if (comparison < 0)
                {
                    insertAt = i;
                    break;
                }

                if (comparison == 0)
                {
                    // A row with fewer than three sub-items compares as an empty file name, which
                    // sorts before any non-empty one.
                    string currentFile = current.SubItems.Count > 2 ? current.SubItems[2].Text : string.Empty;
                    string itemFile = item.SubItems.Count > 2 ? item.SubItems[2].Text : string.Empty;

                    if (string.Compare(itemFile, currentFile, StringComparison.CurrentCultureIgnoreCase) < 0)
                    {
                        insertAt = i;
                        break;
                    }
                }
            }

            _indexList.Items.Insert(insertAt, item);
        }

        /// <summary>
        /// A record must pass two gates. While _currentViewPaths is set, paths outside that set
        /// fail before any text check. The trimmed filter text is then matched, ordinal and
        /// case-insensitive, against both display lines, the file name and the full path joined by
        /// spaces. So a term found in the folder path matches every file in that folder, and a
        /// blank filter matches all.
        /// </summary>
        private bool MatchesIndexFilter(IndexInfo info)
        {
            if (_currentViewPaths != null && !_currentViewPaths.Contains(info.Path))
                return false;

            string filter = (_indexFilter.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(filter))
                return true;

            return $"{info.DisplayLine1} {info.DisplayLine2} {info.FileName} {info.Path}"
                .IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The three columns line up with the headers set in ApplyIndexLabelsForMode. Nulls become
        /// empty strings so InsertIndexItemSorted always has text to compare. The FileOnDisk tag is
        /// what GetItemFilePath and FindIndexItemByPath recognise.
        /// </summary>
        private ListViewItem CreateIndexItem(IndexInfo info)
        {
            var item = new ListViewItem(info.DisplayLine1 ?? string.Empty);
            item.SubItems.Add(info.DisplayLine2 ?? string.Empty);
            item.SubItems.Add(info.FileName ?? string.Empty);
            item.Tag = new IndexEntry { Kind = EntryKind.FileOnDisk, Path = info.Path };

            ApplyStructureIndicators(item, info);

            return item;
        }

        /// <summary>
        /// A linear scan. Both sides are normalised to full paths and compared ordinal with case
        /// ignored, so a relative or differently cased path still finds its row; the first match
        /// wins.
        /// </summary>
        private ListViewItem FindIndexItemByPath(string path)
        {
            path = Path.GetFullPath(path);

            foreach (ListViewItem item in _indexList.Items)
            {
                var entry = item.Tag as IndexEntry;

                if (entry != null &&
                    entry.Kind == EntryKind.FileOnDisk &&
                    !string.IsNullOrWhiteSpace(entry.Path) &&
                    string.Equals(Path.GetFullPath(entry.Path), path, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Acceptance is stored as a version string in the hidden settings. Only an exact ordinal
        /// match with CurrentLicenseVersion skips the dialog, so a new version value asks again.
        /// </summary>
        private void EnsureLicenseAccepted()
        {
            try
            {
                if (string.Equals(
                    _settings.hiddenSettings.AcceptedLicenseVersion,
                    CurrentLicenseVersion,
                    StringComparison.Ordinal))
                {
                    return;
                }

                string licenseText = LicenseText();

                DialogResult result = ShowAgreementDialog(licenseText, true);

                if (result == DialogResult.OK)
                {
                    _settings.hiddenSettings.AcceptedLicenseVersion =
                        CurrentLicenseVersion;

                    // PersistOnly saves the accepted version right away, so the dialog does not
                    // return on the next start.
                    AppSettingsStore.Save(
                        _settings,
                        AppSettingsSaveOptions.PersistOnly);

                    SetStatus("License accepted.");
                }
                else
                {
                    // Declining the license agreement exits the application.
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception shows its message and then closes the form, just like declining.
                MessageBox.Show(
                    this,
                    ex.Message,
                    "License",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                Close();
            }
        }

        /// <summary>
        /// When the kind changes, two gates come first: confirming pending changes and closing
        /// collection windows. If either is refused, the menu checks are set back to the previous
        /// kind and the method returns with _currentKind unchanged; OpenSitesStart checks
        /// _currentKind afterwards to notice this. A call with the same kind skips the gates but
        /// still clears all caches and reindexes.
        /// </summary>
        private void ApplyApplicationMode(CollectionKind kind, bool announce)
        {
            CancelPendingIndexOpen();

            var previousKind = _currentKind;
            bool changed = previousKind != kind;

            if (changed)
            {
                string target =
                    kind == CollectionKind.Specimens
                        ? "Specimens"
                        : "Sites";

                if (!ConfirmPendingChangesBeforeSwitch("switching to " + target + " mode"))
                {
                    if (_miModeSpecimens != null)
                        _miModeSpecimens.Checked = previousKind == CollectionKind.Specimens;

                    if (_miModeSites != null)
                        _miModeSites.Checked = previousKind == CollectionKind.Sites;

                    return;
                }

                if (!CloseCollectionWindows())
                {
                    if (_miModeSpecimens != null)
                        _miModeSpecimens.Checked = previousKind == CollectionKind.Specimens;

                    if (_miModeSites != null)
                        _miModeSites.Checked = previousKind == CollectionKind.Sites;

                    return;
                }

                _classificationView = null;
            }

            // Specimens maps to the specimens root; any other kind maps to the sites root.
            _currentKind = kind;

            _currentRepositoryRoot =
                kind == CollectionKind.Specimens
                    ? _specimensRepositoryRoot
                    : _sitesRepositoryRoot;

            if (_miModeSpecimens != null)
                _miModeSpecimens.Checked = kind == CollectionKind.Specimens;

            if (_miModeSites != null)
                _miModeSites.Checked = kind == CollectionKind.Sites;

            // The sort mode is normalised before the sort menu is built, so the menu never shows a
            // mode belonging to the other kind.
            NormalizeSortMode();
            BuildSortMenu();
            ApplyIndexLabelsForMode(kind);

            bool isSpecimensMode = kind == CollectionKind.Specimens;

            if (_miSectionsRoot != null)
            {
                _miSectionsRoot.Visible = true;
                _miSectionsRoot.Enabled = true;
            }

            // Repository search and the search engine are offered only in Specimens mode, and so
            // is the classification context item below.
            if (_miSearchRepository != null)
            {
                _miSearchRepository.Visible = isSpecimensMode;
                _miSearchRepository.Enabled = isSpecimensMode;
            }

            if (_miSearchEngine != null)
            {
                _miSearchEngine.Visible = isSpecimensMode;
                _miSearchEngine.Enabled = isSpecimensMode;
            }

            if (_miTaxonomyManager != null)
                _miTaxonomyManager.Enabled = true;

            if (_miAppProperties != null)
                _miAppProperties.Enabled = true;

            if (_miOptions != null)
                _miOptions.Enabled = true;

            if (_miResetIndex != null)
                _miResetIndex.Enabled = true;

            if (_miShowClassifCtx != null)
                _miShowClassifCtx.Enabled = isSpecimensMode;

            // Outside Specimens mode, any classification view still referenced is closed and the
            // comparison forms are detached, so the sync-scroll control is hidden.
            if (!isSpecimensMode)
            {
                if (_classificationView != null && !_classificationView.IsDisposed)
                {
                    try { _classificationView.Close(); } catch { }
                }

                _classificationView = null;

                DetachComparisonForms();
                _comparisonLayoutActive = false;
                UpdateComparisonScrollVisibility();
            }

            UpdateRecordActions(null, true);

            // All path-keyed state is dropped so nothing from the previous repository survives;
            // IndexRepository rebuilds it.
            _currentViewPaths = null;
            _searchMetaByPath.Clear();
            _indexInfoByPath.Clear();

            try
            {
                // The search index is cleared through reflection on a public method named "Clear".
                // If the type has no such method, the null-conditional call does nothing, and any
                // exception is ignored.
                _searchIndex.GetType().GetMethod("Clear")?.Invoke(_searchIndex, null);
            }
            catch { }

            // With no usable repository root, the list is emptied and nothing is indexed; the
            // status text names the cause only when announce is set.
            if (string.IsNullOrWhiteSpace(_currentRepositoryRoot) ||
                !Directory.Exists(_currentRepositoryRoot))
            {
                _currentViewPaths = null;
                _indexList.Items.Clear();
                RefreshIndexList(true);
                UpdateRecordActions(null, true);
                if (announce)
                {
                    SetStatus(
                        "Mode: " + (isSpecimensMode ? "Specimens" : "Sites") +
                        " — the active collection repository folder is unavailable.");
                }
                return;
            }

            IndexRepository(_currentRepositoryRoot, _currentKind);
            UpdateRecordActions(null, true);

            if (announce)
            {
                SetStatus(
                    "Mode: " + (isSpecimensMode ? "Specimens" : "Sites") +
                    " — " + _currentRepositoryRoot);
            }
        }

        /// <summary>
        /// Switches quietly to Sites mode and stops if the switch was refused. It opens the
        /// requested file if it exists; otherwise it opens the first *.json in the top level of the
        /// sites root, in enumeration order, or nothing. The status line is set whenever the switch
        /// succeeded, even if no file was opened.
        /// </summary>
        private void OpenSitesStart(string fileToSelect = null)
        {
            ApplyApplicationMode(CollectionKind.Sites, false);

            if (_currentKind != CollectionKind.Sites)
                return;

            string filePath = fileToSelect;

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                filePath =
                    Directory.Exists(_sitesRepositoryRoot)
                        ? Directory.EnumerateFiles(
                            _sitesRepositoryRoot,
                            "*.json",
                            SearchOption.TopDirectoryOnly)
                            .FirstOrDefault()
                        : null;
            }

            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                OpenFile(filePath);
                SelectIndexItemByPath(filePath);
            }

            SetStatus(
                "Sites — review and complete your Site information before entering specimens");
        }

        /// <summary>
        /// A non-null host means setup already ran, so repeat calls do nothing. Checkbox and host
        /// both start hidden until UpdateComparisonScrollVisibility shows them. The checkbox starts
        /// checked, so sync is on as soon as it appears.
        /// </summary>
        private void InitializeComparisonScrollControl()
        {
            if (_comparisonScrollHost != null)
                return;

            _comparisonScrollCheckBox = new CheckBox
            {
                AutoSize = true,
                Text = "Sync scroll",
                Checked = true,
                Visible = false
            };

            _comparisonScrollCheckBox.CheckedChanged += OnIdleTimerTick;

            _comparisonScrollHost = new ToolStripControlHost(_comparisonScrollCheckBox)
            {
                Visible = false,
                Margin = new Padding(8, 2, 0, 0),
                Padding = Padding.Empty
            };
        }

        /// <summary>
        /// Stopping before starting resets the WinForms timer's interval. Rapid selection changes
        /// therefore push the tick back until the selection has been still for a full interval.
        /// </summary>
        private void RestartSelectionStateTimer()
        {
            if (IsDisposed || _indexList.IsDisposed)
                return;

            _indexSelectionStateTimer.Stop();
            _indexSelectionStateTimer.Start();
        }

        /// <summary>
        /// The control shows only when all of these hold: Specimens mode, an active comparison
        /// layout, more than one attached form, a live index list, and more than one selected file.
        /// A caller that already knows the selection count can pass it; null falls back to
        /// CountSelectedFiles.
        /// </summary>
        private void UpdateComparisonScrollVisibility(
            int? selectionCount = null)
        {
            bool shouldShowScrollControl =
                _currentKind == CollectionKind.Specimens &&
                _comparisonLayoutActive &&
                _comparisonForms.Count > 1 &&
                _indexList != null &&
                !_indexList.IsDisposed &&
                (selectionCount ?? CountSelectedFiles()) > 1;

            if (_comparisonScrollCheckBox != null)
                _comparisonScrollCheckBox.Visible = shouldShowScrollControl;

            if (_comparisonScrollHost != null)
                _comparisonScrollHost.Visible = shouldShowScrollControl;
        }

        /// <summary>
        /// Sync needs both a visible host and a checked box, so a hidden control turns syncing off
        /// even while the checkbox stays checked.
        /// </summary>
        private bool IsComparisonScrollEnabled()
        {
            return _comparisonScrollHost != null &&
                   _comparisonScrollHost.Visible &&
                   _comparisonScrollCheckBox != null &&
                   _comparisonScrollCheckBox.Checked;
        }

        /// <summary>
        /// Iterates over a snapshot copy and unhooks both handlers from every form before clearing,
        /// so detached forms no longer raise scroll or close events here.
        /// </summary>
        private void DetachComparisonForms()
        {
            foreach (var form in _comparisonForms.ToList())
            {
                form.ComparisonScrollChanged -= OnComparisonScrollChanged;
                form.FormClosed -= OnComparisonFormClosed;
            }

            _comparisonForms.Clear();
        }

        /// <summary>
        /// Replaces the whole set of comparison forms. Null, disposed and duplicate forms are
        /// filtered out. Removing each handler before adding it leaves exactly one subscription per
        /// form. The layout counts as active only with at least two forms, and the other forms are
        /// then aligned to the first form's offset.
        /// </summary>
        private void AttachComparisonForms(IEnumerable<ScientificClassificationViewForm> forms)
        {
            DetachComparisonForms();

            foreach (var form in forms
                .Where(candidate => candidate != null && !candidate.IsDisposed)
                .Distinct())
            {
                _comparisonForms.Add(form);

                form.ComparisonScrollChanged -= OnComparisonScrollChanged;
                form.ComparisonScrollChanged += OnComparisonScrollChanged;
                form.FormClosed -= OnComparisonFormClosed;
                form.FormClosed += OnComparisonFormClosed;
            }

            _comparisonLayoutActive = _comparisonForms.Count > 1;
            UpdateComparisonScrollVisibility();
            SyncComparisonScrollOffsets();
        }

        /// <summary>
        /// Unhooks the closed form and drops it; below two remaining forms the layout ends and the
        /// sync control hides.
        /// </summary>
        private void OnComparisonFormClosed(object sender, FormClosedEventArgs e)
        {
            if (!(sender is ScientificClassificationViewForm form))
                return;

            form.ComparisonScrollChanged -= OnComparisonScrollChanged;
            form.FormClosed -= OnComparisonFormClosed;

            _comparisonForms.Remove(form);

            if (_comparisonForms.Count < 2)
                _comparisonLayoutActive = false;

            UpdateComparisonScrollVisibility();
        }

        /// <summary>
        /// Copies the source form's offset to every other live comparison form. Any scroll event
        /// that arrives while the flag is set returns at once, so one user scroll is passed on once
        /// rather than bouncing between forms. The finally block clears the flag even if setting an
        /// offset throws. Events from forms outside the current set are ignored.
        /// </summary>
        private void OnComparisonScrollChanged(object sender,
            ComparisonScrollChangedEventArgs e)
        {
            if (_applyingComparisonScroll)
                return;

            if (!IsComparisonScrollEnabled())
                return;

            if (!(sender is ScientificClassificationViewForm source))
                return;

            if (!_comparisonForms.Contains(source))
                return;

            _applyingComparisonScroll = true;

            try
            {
                foreach (var form in _comparisonForms)
                {
                    if (!form.IsDisposed && !ReferenceEquals(form, source))
                        form.SetVerticalScrollOffsetFromComparison(e.VerticalOffset);
                }
            }
            finally
            {
                _applyingComparisonScroll = false;
            }
        }

        /// <summary>
        /// Used after attaching forms to align them. The source is the first non-disposed form in
        /// list order, and its current offset is pushed to the rest under the same re-entry flag.
        /// </summary>
        private void SyncComparisonScrollOffsets()
        {
            UpdateComparisonScrollVisibility();

            if (!IsComparisonScrollEnabled())
                return;

            var source = _comparisonForms.FirstOrDefault(form => !form.IsDisposed);

            if (source == null)
                return;

            int offset = source.GetVerticalScrollOffset();

            _applyingComparisonScroll = true;

            try
            {
                foreach (var form in _comparisonForms)
                {
                    if (!form.IsDisposed && !ReferenceEquals(form, source))
                        form.SetVerticalScrollOffsetFromComparison(offset);
                }
            }
            finally
            {
                _applyingComparisonScroll = false;
            }
        }

        private void NormalizeSortMode()
        {
            // Only modes of the other kind fall back: Site modes to SpecimenInventoryAsc and
            // specimen modes to SiteNameAsc.
            if (_currentKind == CollectionKind.Specimens)
            {
                // Specimen modes, and any value not listed here, are left as they are.
                switch (_currentSortMode)
                {
                    case SortMode.SiteNameAsc:
                    case SortMode.SiteStratigraphyAsc:
                    case SortMode.SiteFileNameAsc:
                    case SortMode.SiteLastModifiedDesc:
                    case SortMode.SiteLastModifiedAsc:
                        _currentSortMode = SortMode.SpecimenInventoryAsc;
                        break;
                }
            }
            else
            {
                switch (_currentSortMode)
                {
                    case SortMode.SpecimenInventoryAsc:
                    case SortMode.SpecimenTaxonAsc:
                    case SortMode.SpecimenFileNameAsc:
                    case SortMode.SpecimenLastModifiedDesc:
                    case SortMode.SpecimenLastModifiedAsc:
                        _currentSortMode = SortMode.SiteNameAsc;
                        break;
                }
            }
        }

        /// <summary>
        /// Explains that the folder cannot be chosen directly, then always opens Collection Manager
        /// once the message is dismissed.
        /// </summary>
        private void ShowCollectionManagedRepositoryNotice(CollectionKind kind)
        {
            string folderName =
                kind == CollectionKind.Specimens
                    ? "Fossils"
                    : "Sites";

            MessageBox.Show(
                this,
                "The " + folderName + " folder is derived from the active collection data folder." +
                Environment.NewLine + Environment.NewLine +
                "Use Collection Manager to change the collection data folder.",
                "Collection-managed repository",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            OpenCollectionManager();
        }

        /// <summary>
        /// Scans every cached record. Each specimen with a non-empty parent id adds that parent to
        /// the set and adds one to its direct-child count. Example: three records naming parent P
        /// and one naming Q give the set {P, Q} with counts P=3 and Q=1. Only direct children are
        /// counted, and in Sites mode both collections stay empty.
        /// </summary>
        private void RebuildStructureIndexCounts()
        {
            _indexStructureParentIds.Clear();
            _indexStructureChildCounts.Clear();

            if (_currentKind != CollectionKind.Specimens)
                return;

            foreach (IndexInfo info in _indexInfoByPath.Values)
            {
                if (info.Kind != CollectionKind.Specimens)
                    continue;

                if (!info.StructureParentUniqueId.HasValue)
                    continue;

                Guid parentId = info.StructureParentUniqueId.Value;

                if (parentId == Guid.Empty)
                    continue;

                _indexStructureParentIds.Add(parentId);
                _indexStructureChildCounts[parentId] =
                    _indexStructureChildCounts.TryGetValue(parentId, out int count) ? count + 1 : 1;
            }
        }

        /// <summary>
        /// Rows whose path is missing, cannot be normalised, or has no cached info keep whatever
        /// indicators they already had.
        /// </summary>
        private void ApplyStructureIconsToIndex()
        {
            if (_currentKind != CollectionKind.Specimens)
                return;

            foreach (ListViewItem item in _indexList.Items)
            {
                string path = GetItemFilePath(item);

                if (string.IsNullOrWhiteSpace(path))
                    continue;

                string fullPath;

                try
                {
                    fullPath = Path.GetFullPath(path);
                }
                catch
                {
                    continue;
                }

                if (_indexInfoByPath.TryGetValue(fullPath, out IndexInfo info))
                    ApplyStructureIndicators(item, info);
            }
        }

        /// <summary>
        /// Every row first loses its image and gets an empty wrapped tooltip, so Sites rows and
        /// unlinked specimens show nothing. A row is a sub-specimen when it has a non-empty parent
        /// id. It is a parent when its own id appears in the parent set. The branch case is checked
        /// first. Example: record X with parent P, named as parent by two records, gets the branch
        /// icon and "(2 children)".
        /// </summary>
        private void ApplyStructureIndicators(ListViewItem item, IndexInfo info)
        {
            item.ImageIndex = -1;
            item.ToolTipText = UI.ToolTipTextFormatter.Wrap(string.Empty, 72);

            if (info.Kind != CollectionKind.Specimens)
                return;

            bool isSub =
                info.StructureParentUniqueId.HasValue &&
                info.StructureParentUniqueId.Value != Guid.Empty;

            bool isParent =
                info.StructureUniqueId.HasValue &&
                _indexStructureParentIds.Contains(info.StructureUniqueId.Value);

            if (isSub && isParent)
            {
                item.ImageKey = "structure-branch";

                // The parent set and the counts are filled together, so a parent id always has a
                // count of at least one; 0 is only a fallback.
                int childCount =
                    _indexStructureChildCounts.TryGetValue(info.StructureUniqueId.Value, out int branchCount)
                        ? branchCount
                        : 0;

                item.ToolTipText = UI.ToolTipTextFormatter.Wrap(
                    childCount == 1
                        ? "Sub-specimen that is also a parent (1 child)."
                        : $"Sub-specimen that is also a parent ({childCount} children).",
                    72);
                return;
            }

            if (isSub)
            {
                item.ImageKey = "structure-sub";
                item.ToolTipText = UI.ToolTipTextFormatter.Wrap(
                    "Sub-specimen / component of a main specimen.",
                    72);
                return;
            }

            if (isParent)
            {
                item.ImageKey = "structure-main";

                int childCount =
                    _indexStructureChildCounts.TryGetValue(info.StructureUniqueId.Value, out int mainCount)
                        ? mainCount
                        : 0;

                item.ToolTipText = UI.ToolTipTextFormatter.Wrap(
                    childCount == 1
                        ? "Main specimen (1 direct sub-specimen)."
                        : $"Main specimen ({childCount} direct sub-specimens).",
                    72);
            }
        }

        /// <summary>
        /// The keys added here are the ImageKey strings that ApplyStructureIndicators assigns;
        /// 32-bit depth keeps the transparent background of the drawn icons.
        /// </summary>
        private static ImageList CreateStructureImageList()
        {
            var images = new ImageList
            {
                ImageSize = new Size(16, 16),
                ColorDepth = ColorDepth.Depth32Bit,
                TransparentColor = Color.Transparent
            };

            images.Images.Add("structure-main", CreateStructureIcon(NodeLevel.Main));
            images.Images.Add("structure-sub", CreateStructureIcon(NodeLevel.Sub));
            images.Images.Add("structure-branch", CreateStructureIcon(NodeLevel.Branch));

            return images;
        }

        /// <summary>
        /// Draws 16×16 icons with grey lines, blue ellipses for parents and green squares for
        /// children. Main is a parent dot with two child squares, Sub is an elbow ending in one
        /// child square, and any other level draws Branch: an elbow into a parent dot that leads on
        /// to a child.
        /// </summary>
        private static Bitmap CreateStructureIcon(NodeLevel level)
        {
            var bitmap = new Bitmap(16, 16);

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Transparent);

                Color lineColor = Color.FromArgb(110, 120, 130);
                Color parentColor = Color.FromArgb(55, 115, 175);
                Color childColor = Color.FromArgb(95, 145, 95);

                using (var linePen = new Pen(lineColor, 1.4f))
                using (var parentBrush = new SolidBrush(parentColor))
                using (var childBrush = new SolidBrush(childColor))
                {
                    if (level == NodeLevel.Main)
                    {
                        g.FillEllipse(parentBrush, 2, 2, 5, 5);
                        g.DrawLine(linePen, 4, 7, 4, 12);
                        g.DrawLine(linePen, 4, 9, 10, 9);
                        g.DrawLine(linePen, 4, 12, 10, 12);
                        g.FillRectangle(childBrush, 10, 7, 4, 4);
                        g.FillRectangle(childBrush, 10, 10, 4, 4);
                    }
                    else if (level == NodeLevel.Sub)
                    {
                        g.DrawLine(linePen, 3, 2, 3, 8);
                        g.DrawLine(linePen, 3, 8, 9, 8);
                        g.FillRectangle(childBrush, 9, 6, 5, 5);
                    }
                    else
                    {
                        g.DrawLine(linePen, 2, 2, 2, 7);
                        g.DrawLine(linePen, 2, 7, 7, 7);
                        g.FillEllipse(parentBrush, 6, 5, 5, 5);
                        g.DrawLine(linePen, 8, 10, 8, 13);
                        g.DrawLine(linePen, 8, 12, 11, 12);
                        g.FillRectangle(childBrush, 11, 10, 4, 4);
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// The structure image list is attached only in Specimens mode, so Sites rows show no
        /// icons. Column headers are renamed only when at least three columns exist.
        /// </summary>
        private void ApplyIndexLabelsForMode(CollectionKind kind)
        {
            _indexList.SmallImageList = kind == CollectionKind.Specimens
                ? _indexStructureImages
                : null;

            if (kind == CollectionKind.Specimens)
            {
                _indexTitle.Text = "Index — Specimens";

                if (_indexList.Columns.Count >= 3)
                {
                    _indexList.Columns[0].Text = "Inventory";
                    _indexList.Columns[1].Text = "Taxon";
                    _indexList.Columns[2].Text = "File";
                }
            }
            else
            {
                _indexTitle.Text = "Index — Sites";

                if (_indexList.Columns.Count >= 3)
                {
                    _indexList.Columns[0].Text = "Site";
                    _indexList.Columns[1].Text = "Lithostratigraphy";
                    _indexList.Columns[2].Text = "File";
                }
            }

            Theming.ApplicationThemeManager.RefreshControl(_indexTitle);

            Theming.ApplicationThemeManager.RefreshControl(_indexList);

            UpdateWindowTitle();
        }

        /// <summary>
        /// Does nothing while the mosaic is already visible or the main form is hidden. The latch
        /// allows one automatic open per idle stretch: once set, it stays set until the idle time
        /// from GetIdleMilliseconds drops below 2000 ms again. So if the user closes the mosaic
        /// without other input, it does not reopen until input resets the idle time.
        /// </summary>
        private void TryStartMosaicOnIdle()
        {
            if (_mosaic != null && !_mosaic.IsDisposed && _mosaic.Visible)
                return;

            if (!Visible)
                return;

            int idleMs = GetIdleMilliseconds();

            // Reset latch after activity.
            if (idleMs < 2000)
                _mosaicStartedByIdle = false;

            if (_mosaicStartedByIdle)
                return;

            if (idleMs >= IdleMsToStartMosaic)
            {
                _mosaicStartedByIdle = true;
                OpenMosaicGallery();
            }
        }

        /// <summary>
        /// Opens the editable exhibition dialog only after three checks: the collection must be
        /// writable, a collection must be selected, and the active collection must not be
        /// read-only. The exhibitions folder is created first so the form can write its file. If no
        /// entries are loaded yet, they are loaded from the fossils folder. The dialog is modal,
        /// and any exception is shown as a message.
        /// </summary>
        private void OpenExhibitionManager()
        {
            if (!RequireWritableCollection("modify exhibition data"))
                return;

            try
            {
                var paths = _collectionContext.Paths;

                if (paths == null)
                {
                    MessageBox.Show(
                        this,
                        "Select a collection before opening the Exhibition Manager.",
                        "Exhibition Manager",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return;
                }

                if (_collectionContext.ActiveCollection?.IsReadOnly == true)
                {
                    MessageBox.Show(
                        this,
                        "The active collection is read-only. Exhibition data cannot be modified.",
                        "Exhibition Manager",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return;
                }

                Directory.CreateDirectory(paths.ExhibitionsFolder);

                string exhibitionsFile = paths.ExhibitionsFile;

                if (_all == null || _all.Count == 0)
                {
                    if (Directory.Exists(paths.FossilsFolder))
                        _all = LoadAllEntries(paths.FossilsFolder);
                }

                var activeCollection = _collectionContext.ActiveCollection;

                using (var exhibitionForm = new UI.ExhibitionManagerForm(
                    GetRecordEntries,
                    exhibitionsFile,
                    ShowRecordPath,
                    activeCollection?.DisplayName,
                    activeCollection?.CollectionCode,
                    activeCollection?.Institution,
                    false))
                {
                    exhibitionForm.ShowDialog(this);

                    SetStatus("Exhibition manager closed.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Exhibition Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Unlike OpenExhibitionManager, this has no writability checks and creates no folder. It
        /// passes the snapshot getter, null where the record-opening callback goes, and true as the
        /// last argument. It still loads entries from the fossils folder when none are loaded.
        /// </summary>
        private void PreviewExhibitionManager()
        {
            try
            {
                var paths = _collectionContext.Paths;

                if (paths == null)
                {
                    MessageBox.Show(
                        this,
                        "Select a collection before previewing the Exhibition Manager.",
                        "Exhibition Manager — Pro Preview",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return;
                }

                if (_all == null || _all.Count == 0)
                {
                    if (Directory.Exists(paths.FossilsFolder))
                        _all = LoadAllEntries(paths.FossilsFolder);
                }

                var activeCollection = _collectionContext.ActiveCollection;

                using (var exhibitionPreview = new UI.ExhibitionManagerForm(
                    GetRecordEntriesSnapshot,
                    paths.ExhibitionsFile,
                    null,
                    activeCollection?.DisplayName,
                    activeCollection?.CollectionCode,
                    activeCollection?.Institution,
                    true))
                {
                    exhibitionPreview.ShowDialog(this);

                    SetStatus(
                        "Exhibition Manager Pro Preview closed — no collection data was changed.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Exhibition Manager — Pro Preview",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
