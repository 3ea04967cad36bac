/*
 * Holds part of the main form: small record and class types that carry index-list rows, image
 * search candidates and dialog choices, followed by context-menu handlers that mostly forward
 * straight to other form methods. The Darwin Core and publishing handlers instead go through
 * FeatureUiManager.Execute with a feature and an entitlement operation. The sort menu items built
 * by AddSortMenuItem share _currentSortMode and _miSortRoot with OnSortToggle, which rechecks the
 * items and refreshes the index list. Static helpers fill combo boxes, detect double-brace
 * placeholders in Word paragraphs and clear a JSON thumbnail field.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Path = System.IO.Path;
using System.Text.RegularExpressions;
using CalteMex.Backup;
using CalteMex.Licensing;
using CalteMex.UI;
using TaxonomyImpact;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Records compare by value, so two candidates holding the same file name, level label and
        /// value are equal and collapse under Distinct or set lookups.
        /// </summary>
        private sealed record TaxonImageSearchCandidate(string FileName, string LevelLabel, string Value);
        private sealed record AnatomyImageEntry(
            string RawImagePath,
            string TaxonomyFileFolder,
            string DisplayName,
            string LevelLabel);

        private sealed record DeferredStartupIndexSummary(
            int TotalFiles,
            int SuccessfulFiles,
            string Label,
            List<IndexFailure> Failures);

        /// <summary>
        /// ToString returns DisplayText, so a combo box or list box showing these items displays
        /// DisplayText while FilePath travels with the item.
        /// </summary>
        private sealed class ChoiceItem
        {
            public override string ToString() => DisplayText;

            public string FilePath { get; set; } = string.Empty;
            public string DisplayText { get; set; } = string.Empty;
        }

        private sealed class IndexEntry
        {
            public EntryKind Kind { get; set; }
            public Form? Child { get; set; }
            public string? Path { get; set; }
        }

        /// <summary>
        /// Describes one index-list row: the file path and name, two display lines, the last write
        /// time used for sorting or display, and optional structure identifiers.
        /// </summary>
        private sealed class IndexInfo
        {
            public CollectionKind Kind { get; set; }
            public Guid? StructureUniqueId { get; set; }
            public Guid? StructureParentUniqueId { get; set; }

            /// <summary>
            /// Fills both display lines with placeholder text picked by kind: the default
            /// CollectionKind gives "(inventory not completed)" and "(taxon not specified)", and
            /// any other kind gives the site and lithostratigraphy placeholders. A missing file
            /// gets DateTime.MinValue as its write time instead of throwing.
            /// </summary>
            public static IndexInfo Create(string path, CollectionKind kind)
            {
                return new IndexInfo
                {
                    Kind = kind,
                    Path = path,
                    FileName = System.IO.Path.GetFileName(path),
                    DisplayLine1 = kind == default(CollectionKind) ? "(inventory not completed)" : "(site not completed)",
                    DisplayLine2 = kind == default(CollectionKind) ? "(taxon not specified)" : "(lithostratigraphy not specified)",
                    LastWriteTimeUtc = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue
                };
            }

            public string Path { get; set; } = "";
            public string FileName { get; set; } = "";
            public string DisplayLine1 { get; set; } = "";
            public string DisplayLine2 { get; set; } = "";
            public DateTime LastWriteTimeUtc { get; set; } = DateTime.MinValue;

            /// <summary>The text the index filter searches: the three columns shown.</summary>
            public string SearchBlob => DisplayLine1 + " " + DisplayLine2 + " " + FileName;
        }

        /// <summary>
        /// The mode is kept in Tag so OnSortToggle can read it back, and the item starts checked
        /// only when it matches the current sort mode.
        /// </summary>
        private void AddSortMenuItem(string text, SortMode mode)
        {
            var item = new ToolStripMenuItem(text) { Checked = _currentSortMode == mode, Tag = mode };
            item.Click += new EventHandler(OnSortToggle);
            _miSortRoot.DropDownItems.Add(item);
        }

        /// <summary>
        /// Null is treated as empty text, so null and "" compare as equal and both sort before any
        /// non-empty string.
        /// </summary>
        internal static int CompareIgnoreCase(string? x, string? y)
            => string.Compare(x ?? string.Empty, y ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// Returns true at the first paragraph holding a token with at least one non-brace
        /// character between the braces, so "{{ name }}" matches but "{{}}" does not; no paragraphs
        /// gives false.
        /// </summary>
        internal static bool ContainsPlaceholderTokens(IEnumerable<DocumentFormat.OpenXml.Wordprocessing.Paragraph> paragraphs)
        {
            // Match double-brace tokens like {{ label }} or {{label}}
            var rx = new Regex(@"\{\{\s*[^{}]+?\s*\}\}", RegexOptions.CultureInvariant);
            foreach (var p in paragraphs)
            {
                // Word can split one visible string across several Text runs, so the runs are
                // joined before matching; a token that spans two paragraphs is still not found.
                string text = string.Concat(p.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(t => t.Text));
                if (rx.IsMatch(text)) return true;
            }
            return false;
        }

        private void OnOpenRecordClicked(object? sender, EventArgs e) => ActivateSelectedItem();
        private void OnNewFromSelectedClicked(object? sender, EventArgs e) => CreateFromSelected();
        private void OnCompareSelectedClicked(object? sender, EventArgs e) => CompareSelectedSpecimens();
        private void OnImagesCatalogueClicked(object? sender, EventArgs e) => CreateSpecimenImagesCatalogue();
        private void OnExportWordClicked(object? sender, EventArgs e) => ExportWordDocuments();

        /// <summary>
        /// The same readiness check is passed as both action arguments with the View operation,
        /// whereas the export handlers below pass null as the second action and use Export.
        /// </summary>
        private void OnDarwinCoreReadinessClicked(object? sender, EventArgs e)
        {
            FeatureUiManager.Execute(
                this,
                CalteMexFeature.DarwinCoreReadiness,
                () => RunDarwinCoreReadinessCheck(),
                () => RunDarwinCoreReadinessCheck(),
                CalteMex.Licensing.EntitlementOperation.View);
        }

        private void OnDarwinCoreExportClicked(object? sender, EventArgs e)
        {
            FeatureUiManager.Execute(
                this,
                CalteMexFeature.DarwinCoreExport,
                () => ExportDarwinCore(),
                null,
                CalteMex.Licensing.EntitlementOperation.Export);
        }

        private void OnDarwinCoreArchiveClicked(object? sender, EventArgs e)
        {
            FeatureUiManager.Execute(
                this,
                CalteMexFeature.DarwinCoreArchive,
                () => ExportDarwinCoreArchive(),
                null,
                CalteMex.Licensing.EntitlementOperation.Export);
        }

        private void OnInstitutionalPublishingClicked(object? sender, EventArgs e)
        {
            FeatureUiManager.Execute(
                this,
                CalteMexFeature.InstitutionalDarwinCorePublishing,
                () => PublishInstitutionalDarwinCore(),
                null,
                CalteMex.Licensing.EntitlementOperation.Export);
        }

        private void OnPrintLabelsClicked(object? sender, EventArgs e) => PrintSpecimenLabels();

        /// <summary>
        /// Event handlers must return void, so the handler is async void and awaits the send
        /// instead of blocking the UI thread.
        /// </summary>
        private async void OnSendToMobileClickedAsync(object? sender, EventArgs e)
        {
            await SendSelectedToFossilsMobileAsync();
        }

        private void OnPrintQrStickersClicked(object? sender, EventArgs e) => PrintQrStickers();
        private void OnShowClassificationClicked(object? sender, EventArgs e) => ShowClassificationView();
        private void OnAnatomyMorphologyClicked(object? sender, EventArgs e) => OpenAnatomyMorphologyReference();
        private void OnRecordBackupClicked(object? sender, EventArgs e) => CreateManualRecordBackup();
        private void OnRecordRestoreClicked(object? sender, EventArgs e) => ViewRecordVersions();
        private void OnOpenJsonClicked(object? sender, EventArgs e) => OpenSelectedItem();
        private void OnRevealClicked(object? sender, EventArgs e) => ShowEntryInExplorer();
        private void OnCopyPathClicked(object? sender, EventArgs e) => CopyEntryPath();
        private void OnDeleteRecordClicked(object? sender, EventArgs e) => DeleteSelectedRecords();

        /// <summary>
        /// Ignores the cancel argument and never sets Cancel; it only refreshes record actions with
        /// a null argument and true.
        /// </summary>
        private void ReloadIndexes(object? sender, CancelEventArgs e) => UpdateRecordActions(null, true);

        /// <summary>
        /// The restore is vetoed when the collection is not writable or open windows cannot be
        /// prepared; because of short-circuiting, the window preparation runs only after the
        /// writability check passes.
        /// </summary>
        private void OnRecordRestoreStarting(object? sender, RecordRestoreStartingEventArgs e)
        {
            if (!RequireWritableCollection("restore a record version") || !PrepareOpenWindowsForRestore(e.SourcePath))
                e.Cancel = true;
        }

        private void OnRecordRestored(object? sender, RecordRestoredEventArgs e) => RestoreRecordVersion(e.SourcePath);

        /// <summary>
        /// Applies the same veto rule as OnRecordRestoreStarting for the source path in the event.
        /// </summary>
        private void OnRecordRestoreStartingCheck(object? sender, RecordRestoreStartingEventArgs e)
        {
            if (!RequireWritableCollection("restore a record version") || !PrepareOpenWindowsForRestore(e.SourcePath))
                e.Cancel = true;
        }

        private void OnRecordRestoredNotify(object? sender, RecordRestoredEventArgs e) => RestoreRecordVersion(e.SourcePath);

        /// <summary>
        /// Clicking the mode that is already active keeps it checked and still refreshes the list;
        /// senders without a SortMode tag are ignored.
        /// </summary>
        private void OnSortToggle(object? sender, EventArgs e)
        {
            if (sender is not ToolStripMenuItem clicked || clicked.Tag is not SortMode clickedMode)
                return;

            _currentSortMode = clickedMode;

            foreach (ToolStripItem item in _miSortRoot.DropDownItems)
            {
                if (item is ToolStripMenuItem menuItem)
                {
                    menuItem.Checked = ReferenceEquals(menuItem, clicked);
                }
            }

            // Refresh list to apply new sort
            RefreshIndexList(true);
        }

        /// <summary>
        /// The preferred value wins over the box's current text. Candidates are trimmed, blanks
        /// dropped, case-insensitive duplicates reduced to the first spelling and the rest sorted.
        /// Example: candidates " b", "A", "a" and null with preferred "B" give items "A" and "b",
        /// and "b" is selected at index 1.
        /// </summary>
        internal static void PopulateComboBox(ComboBox comboBox, IEnumerable<string?> candidates, string? preferredValue)
        {
            string currentText = (preferredValue ?? comboBox.Text ?? string.Empty).Trim();

            var normalizedCandidates = candidates
                .Where(static item => !string.IsNullOrWhiteSpace(item))
                .Select(static item => item!.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(static item => item, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Updates are suspended while the items are replaced, and EndUpdate sits in finally so
            // drawing resumes even if adding an item throws.
            comboBox.BeginUpdate();
            try
            {
                comboBox.Items.Clear();
                foreach (string item in normalizedCandidates)
                    comboBox.Items.Add(item);
            }
            finally
            {
                comboBox.EndUpdate();
            }

            // Searching the list works because items were added in the same order, so its indexes
            // match the combo box indexes.
            int exactIndex = normalizedCandidates.FindIndex(item => string.Equals(item, currentText, StringComparison.CurrentCultureIgnoreCase));
            if (exactIndex >= 0)
            {
                comboBox.SelectedIndex = exactIndex;
                return;
            }

            // Without an exact match the first item is selected, discarding the previous text.
            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
                return;
            }

            // With no items the selection and text are both cleared.
            comboBox.SelectedIndex = -1;
            comboBox.Text = string.Empty;
        }

        private void FocusIndexList()
        {
            // Returns early once the list is disposed, because focusing a disposed control throws.
            if (_indexList.IsDisposed) return;

            // activate, select, focus
            _indexList.Focus();
            _indexList.Select();
            ActiveControl = _indexList;

            // ensure item focus/visibility
            if (_indexList.SelectedItems.Count > 0)
            {
                // Only the first selected item gets the focus rectangle and is scrolled into view.
                var lvi = _indexList.SelectedItems[0];
                lvi.Focused = true;
                lvi.EnsureVisible();
            }
        }

        internal static void RemoveThumbnailField(JsonObject? root)
        {
            if (root is null)
                return;

            // Sets the key to a JSON null rather than removing it, so the property stays in the
            // object and serializes as null.
            root["thumbnail_file"] = null;
        }

        private void RefreshAllIndicators()
        {
            // Skips all work while the form is closing, since the steps below touch controls and
            // menus.
            if (IsDisposed || Disposing)
                return;

            // The active collection is refreshed before the read-only state, record actions,
            // title, menu indicators and status text are updated.
            RefreshActiveCollection();
            UpdateChildReadOnlyState();
            UpdateRecordActions(null, true);
            UpdateWindowTitle();

            FeatureUiManager.RefreshMenuIndicators(MainMenuStrip);
            FeatureUiManager.RefreshIndicators(this);
            SetStatus(BuildCollectionStatusText());
        }

        private bool HasIndexInfo(string fullPath)
            => _indexInfoByPath.ContainsKey(fullPath);

        private bool CanConvertPathsToLocationIds()
        {
            return CanProceedWithRestore("converting file paths to collection location IDs");
        }

        private void ReloadAndRefresh()
        {
            // Collection state is reset before the repository entries are reloaded.
            ResetCollectionState();
            ReloadRepositoryEntries();
        }

        private void LoadFileIfExists(string? path)
        {
            // A blank or missing path is silently ignored; otherwise the file is opened and then
            // selected in the index list.
            if (string.IsNullOrWhiteSpace(path)) return;
            if (!File.Exists(path)) return;

            OpenFile(path);
            SelectIndexItemByPath(path);
        }

        private void OnMosaicFormClosed(object? sender, FormClosedEventArgs e)
        {
            _mosaic = null; // allow GC and allow re-open
        }
    }
}
