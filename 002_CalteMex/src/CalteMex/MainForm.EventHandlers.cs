/*
 * Handles the main window's events and the small helpers they share: index-list mouse and keyboard
 * input, selection timers, window sizing and closing, the dialogs opened from menus, record
 * loading from a folder, and reading display text out of JSON. The mouse and key handlers on the
 * index list set `_indexSelectionInitiatedByUser` and `_indexNavigationKeyDown`. The
 * selection-settled, idle and timer-tick handlers read those flags to decide whether to commit a
 * pending record open or only refresh the record actions. Window and column sizes are written into
 * `_settings.hiddenSettings` both by a queued save tick and when the form closes. The JSON helpers
 * walk a property path, resolving arrays by an `is_default` flag, and turn the final element into
 * one line of text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.Search;

namespace CalteMex
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Follows `path` one property name at a time from `element`, returning null as soon as a
        /// step cannot be taken. When the current element is an array, that step's name is looked
        /// up inside the array's object items rather than on the array itself. Example: path
        /// ("names","value") on {"names":[{"value":"A"},{"value":"B","is_default":true}]} reaches
        /// the array, takes "A" as the fallback, then switches to "B" because that item is flagged
        /// default, and returns "B".
        /// </summary>
        private static string? GetJsonPathText(JsonElement element, params string[] path)
        {
            var current = element;

            foreach (var node in path)
            {
                if (current.ValueKind == JsonValueKind.Array)
                {
                    // `fallback` keeps the property from the first object item that has the named
                    // property, so an array without any `is_default` item still resolves to its
                    // first match.
                    JsonElement? fallback = null;
                    var foundNamedProperty = false;
                    var foundDefaultProperty = false;

                    foreach (var item in current.EnumerateArray())
                    {
                        // Non-object items, and objects lacking the property, are skipped without
                        // ending the search.
                        if (item.ValueKind != JsonValueKind.Object || !TryGetJsonProperty(item, node, out var namedProperty))
                        {
                            continue;
                        }

                        if (!foundNamedProperty)
                        {
                            fallback = namedProperty;
                            foundNamedProperty = true;
                        }
                        // Only items that carry the named property are checked for `is_default`,
                        // and only a JSON true counts. The first such item wins and stops the
                        // scan.
                        if (TryGetJsonProperty(item, "is_default", out var defaultFlag)
                            && defaultFlag.ValueKind == JsonValueKind.True)
                        {
                            current = namedProperty;
                            foundDefaultProperty = true;
                            break;
                        }
                    }

                    // No item in the array had the property, so the path cannot continue.
                    if (!foundNamedProperty)
                    {
                        return null;
                    }

                    if (!foundDefaultProperty && fallback.HasValue)
                    {
                        current = fallback.Value;
                    }

                    // The array step has consumed this path node, so the loop moves to the next
                    // name with `current` already pointing at the chosen value.
                    continue;
                }

                // A string, number or other scalar in the middle of the path has no children to
                // follow.
                if (current.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                // `current` is reused as the out target. On failure it is overwritten with a
                // default element, but the method returns immediately so that value is never read.
                if (!TryGetJsonProperty(current, node, out current))
                {
                    return null;
                }
            }

            // Reaching here does not guarantee text. An object without a label-like property, or a
            // JSON null, still yields null from `ReadJsonText`.
            return ReadJsonText(current);
        }

        /// <summary>
        /// Looks up a property by exact name first, then by a case-insensitive scan that returns
        /// the first match in document order. For non-objects, `value` is left as a default element
        /// and the result is false.
        /// </summary>
        private static bool TryGetJsonProperty(JsonElement element, string propertyName, out JsonElement value)
        {
            value = default;
            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (element.TryGetProperty(propertyName, out value))
            {
                return true;
            }

            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns a JSON element into display text. Strings are returned as they are; numbers and
        /// booleans use the element's own text; null, undefined and other kinds give null.
        /// </summary>
        private static string? ReadJsonText(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.ToString();
                case JsonValueKind.Object:
                {
                    // Each preferred name is tried in order, and the first one whose value reads
                    // as non-blank text is returned. A blank or unreadable value falls through to
                    // the next name instead of ending the search. Because the property lookup also
                    // matches ignoring case, "Label" already finds a "label" key.
                    foreach (var preferredProperty in new[] { "Label", "label", "Name", "name", "Value", "value", "Id", "id" })
                    {
                        if (TryGetJsonProperty(element, preferredProperty, out var preferredValue))
                        {
                            var text = ReadJsonText(preferredValue);
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                return text;
                            }
                        }
                    }

                    // When no top-level preferred name gives text, a nested "Fields" object is
                    // searched with the same names except the Id pair.
                    if (TryGetJsonProperty(element, "Fields", out var fieldsElement) && fieldsElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var preferredProperty in new[] { "Label", "label", "Name", "name", "Value", "value" })
                        {
                            if (TryGetJsonProperty(fieldsElement, preferredProperty, out var preferredFieldValue))
                            {
                                var text = ReadJsonText(preferredFieldValue);
                                if (!string.IsNullOrWhiteSpace(text))
                                {
                                    return text;
                                }
                            }
                        }
                    }

                    return null;
                }
                case JsonValueKind.Array:
                {
                    // Each array item is read recursively, blanks are dropped and the rest
                    // trimmed. Example: ["a", " b ", ""] gives "a, b", and an array with no
                    // readable items gives null.
                    var values = element.EnumerateArray()
                        .Select(ReadJsonText)
                        .Where(v => !string.IsNullOrWhiteSpace(v))
                        .Select(v => v!.Trim())
                        .ToList();

                    return values.Count == 0 ? null : string.Join(", ", values);
                }
                default:
                    return null;
            }
        }

        private static readonly CalteMex.Collections.Setup.SiteRecordSetupService SiteRecordSetup = new CalteMex.Collections.Setup.SiteRecordSetupService();

        private static bool _taxonWithoutAuthor = true;
        private static bool _taxonShort = true;
        private static readonly TimeSpan IndexRefreshThrottle = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DemoGuidanceDelay = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan AnatomyMorphologyIndexRefreshInterval = TimeSpan.FromSeconds(30);

        private void OnMenuRefresh(object sender, EventArgs e)
        {
            this._menu.Invalidate();
        }

        private void OnUpdateNotificationClick(object sender, EventArgs e)
        {
            this.PromptUpdateDownload();
        }

        /// <summary>
        /// A non-blank filter drops any restricted view (`_currentViewPaths`), so the filter
        /// applies to the full list. Emptying the text keeps the current view.
        /// </summary>
        private void OnIndexFilterChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_indexFilter.Text))
            {
                _currentViewPaths = null;
            }
            this.RefreshIndexList(true);
        }

        /// <summary>
        /// Unlike a plain filter change, clearing always resets the restricted view as well as the
        /// text, then returns focus to the filter box for retyping.
        /// </summary>
        private void OnClearFilterClicked(object sender, EventArgs e)
        {
            this._currentViewPaths = null;
            this._indexFilter.Text = "";
            this._indexFilter.Focus();
            this.RefreshIndexList(true);
            this.SetStatus("Full list (filter cleared)");
        }

        /// <summary>
        /// A plain left press, with no Shift or Ctrl, marks the coming selection as user-driven.
        /// The selection-settled handler then leaves the work to the mouse-up path. In the
        /// specimens collection the loading status appears as soon as the press lands on an item.
        /// </summary>
        private void OnIndexListMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Keys modifiers = Control.ModifierKeys;
                this._indexSelectionInitiatedByUser = (modifiers & (Keys.Shift | Keys.Control)) == 0;
                if (this._indexSelectionInitiatedByUser && this._currentKind == CollectionKind.Specimens && this._indexList.HitTest(e.Location).Item != null)
                {
                    this.ShowLoadingStatus();
                }
            }
            else
            {
                // Right presses select the item under the pointer, without clearing others, so a
                // context menu acts on what was clicked.
                if (e.Button != MouseButtons.Right)
                {
                    return;
                }
                ListViewHitTestInfo hit = this._indexList.HitTest(e.Location);
                ListViewItem? item = hit.Item;
                if (item != null)
                {
                    item.Selected = true;
                    item.Focused = true;
                }
            }
        }

        /// <summary>
        /// Completes a plain left click. A click on an unselected item makes it the only selection,
        /// while a click on an already selected item keeps any multi-selection. A single click then
        /// runs `HandleIndexKeyboardSelection`; double clicks are left to the list's activation
        /// event.
        /// </summary>
        private void OnIndexListMouseUp(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            try
            {
                if ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0)
                {
                    return;
                }
                ListViewHitTestInfo hit = this._indexList.HitTest(e.Location);
                if (hit.Item == null)
                {
                    return;
                }
                if (!hit.Item.Selected)
                {
                    this._indexList.SelectedItems.Clear();
                    hit.Item.Selected = true;
                    hit.Item.Focused = true;
                }
                this._indexList.Focus();
                if (e.Clicks == 1)
                {
                    this.HandleIndexKeyboardSelection();
                }
            }
            finally
            {
                // Resetting in `finally` covers every early return, so the flag set on mouse-down
                // never outlives the click.
                this._indexSelectionInitiatedByUser = false;
            }
        }

        /// <summary>
        /// Activation opens the record in a new window. Any pending keyboard open is cancelled
        /// first so the same record is not also loaded into the main view by the timer.
        /// </summary>
        private void OnIndexListActivated(object sender, EventArgs e)
        {
            this.CancelPendingIndexOpen();
            if ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0)
            {
                return;
            }
            this.OpenSelectedItemInNewWindow();
        }

        /// <summary>
        /// Plain navigation keys are caught at preview time as well as in `OnIndexKeyDown`.
        /// Modified ones are left to extend the selection.
        /// </summary>
        private void OnIndexPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (!IsNavigationKey(e.KeyCode))
            {
                return;
            }
            if ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0)
            {
                return;
            }
            this.HandleIndexNavigationKeyDown();
        }

        /// <summary>
        /// Enter opens only when exactly one file is selected, and Delete acts only when something
        /// is selected and the collection can be modified. Both keys are marked handled and
        /// suppressed even when nothing happens, so the list never processes them itself.
        /// </summary>
        private void OnIndexKeyDown(object sender, KeyEventArgs e)
        {
            Keys modifiers = Control.ModifierKeys;
            if (e.KeyCode == Keys.Return && modifiers == Keys.None)
            {
                if (this.CountSelectedFiles() == 1)
                {
                    this.CancelPendingIndexOpen();
                    this.ActivateSelectedItem();
                }
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Delete && modifiers == Keys.None)
            {
                if (this.CountSelectedFiles() > 0 && this.CanModifyActiveCollection)
                {
                    this.DeleteSelectedRecords();
                }
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (!IsNavigationKey(e.KeyCode))
            {
                return;
            }
            if ((modifiers & (Keys.Shift | Keys.Control)) != 0)
            {
                return;
            }
            this.HandleIndexNavigationKeyDown();
        }

        /// <summary>
        /// Releasing a navigation key while Shift or Ctrl is held means the selection was being
        /// extended. Both flags are cleared and the action state is refreshed at once, with no
        /// pending open. A plain release hands over to `HandleIndexNavigationKeyUp`.
        /// </summary>
        private void OnIndexKeyUp(object? sender, KeyEventArgs e)
        {
            if (!IsNavigationKey(e.KeyCode))
            {
                return;
            }
            if ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0)
            {
                this._indexNavigationKeyDown = false;
                this._indexSelectionInitiatedByUser = false;
                int selectedCount = this.CountSelectedFiles();
                this.UpdateRecordActions(selectedCount, true);
                this.UpdateComparisonScrollVisibility(selectedCount);
                return;
            }
            this.HandleIndexNavigationKeyUp();
            e.Handled = true;
        }

        /// <summary>
        /// If a key-down is still recorded when the list goes idle, the key-up was never seen, so
        /// navigation is finished here. Otherwise only the user-initiated flag is cleared.
        /// </summary>
        private void OnIndexSelectionIdle(object sender, EventArgs e)
        {
            if (this._indexNavigationKeyDown)
            {
                this.HandleIndexNavigationKeyUp();
                return;
            }
            this._indexSelectionInitiatedByUser = false;
        }

        /// <summary>
        /// The timer is used one-shot: it is stopped on entry and restarted only when the open must
        /// wait longer. A held navigation key defers everything, and an open already in progress
        /// pushes the tick back another interval.
        /// </summary>
        private void OnKeyboardOpenTimerTick(object sender, EventArgs e)
        {
            this._indexKeyboardOpenTimer.Stop();
            if (this._indexNavigationKeyDown)
            {
                return;
            }
            if (_isOpeningIndexItem)
            {
                this._indexKeyboardOpenTimer.Start();
                return;
            }
            string? pendingPath = this._pendingIndexOpenPath;
            CollectionKind pendingKind = this._pendingIndexOpenKind;
            if (string.IsNullOrWhiteSpace(pendingPath))
            {
                this.ResumePendingDisplay();
                return;
            }
            // The selection moved, or the collection kind changed, since the path was captured.
            // The current selection is captured again and the wait restarts. When nothing can be
            // captured, the suspended display resumes instead.
            if (!this.TryGetSelectedPath(out string? selectedPath) || pendingKind != this._currentKind || !string.Equals(selectedPath, pendingPath, StringComparison.OrdinalIgnoreCase))
            {
                if (this.TryCapturePendingOpenPath())
                {
                    this._indexKeyboardOpenTimer.Start();
                }
                else
                {
                    this.ResumePendingDisplay();
                }
            }
            else
            {
                // The pending path is cleared before opening, so a tick re-entered during
                // `OpenIndexItem` cannot open the same record twice.
                this._pendingIndexOpenPath = null;
                this.CancelStaleRecordDisplay(pendingPath);
                Stopwatch openStopwatch = Stopwatch.StartNew();
                this.OpenIndexItem(pendingPath, pendingKind);
                TraceNavigation($"Committed selection OpenIndexItemInMainReusableView={FormatElapsed(openStopwatch)} path='{Path.GetFileName(pendingPath)}'");
                Stopwatch updateStopwatch = Stopwatch.StartNew();
                this.UpdateRecordActions(default(int?), false);
                TraceNavigation("Committed selection UpdateDeleteCommandsEnabledState=" + FormatElapsed(updateStopwatch));
                var nextTurnSw = Stopwatch.StartNew();
                try
                {
                    // The queued delegate only measures how long the message queue takes to reach
                    // it. Any exception from queuing is ignored, so tracing never interrupts the
                    // committed open.
                    this.BeginInvoke((Action)delegate
                    {
                        nextTurnSw.Stop();
                        TraceNavigation($"Committed selection BeginInvoke queue latency={nextTurnSw.ElapsedMilliseconds} ms");
                    });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Plain keyboard navigation and plain mouse clicks have their own commit paths, so they
        /// return early here. Selections changed with a modifier, or by code, restart the state
        /// timer so the action buttons catch up after the burst of changes.
        /// </summary>
        private void OnIndexSelectionSettled(object sender, EventArgs e)
        {
            if (this._suppressIndexSelectionOpen)
            {
                return;
            }
            bool modifierHeld = (Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0;
            if (this._indexNavigationKeyDown && !modifierHeld)
            {
                return;
            }
            if (this._indexSelectionInitiatedByUser && !modifierHeld)
            {
                return;
            }
            this.RestartSelectionStateTimer();
        }

        /// <summary>
        /// One-shot: it is stopped first, then the record actions and comparison scroll visibility
        /// are refreshed from the final selection count.
        /// </summary>
        private void OnIndexSelectionStateTick(object sender, EventArgs e)
        {
            this._indexSelectionStateTimer.Stop();
            int selectedCount = this.CountSelectedFiles();
            this.UpdateRecordActions(selectedCount, true);
            this.UpdateComparisonScrollVisibility(selectedCount);
        }

        /// <summary>
        /// Runs when a queued save falls due and acts only if `_pendingSettingsSave` is still set,
        /// so several queued requests write once. Column widths are saved only when at least three
        /// columns exist, with a floor of 60. The window size has a floor of 800 by 600 and comes
        /// from `RestoreBounds` when the window is not in its normal state. Unlike closing, this
        /// path does not write `WindowMaximize`.
        /// </summary>
        private void OnSettingsSaveTick(object? sender, EventArgs e)
        {
            _settingsSaveTimer.Stop();
            if (!_pendingSettingsSave)
            {
                return;
            }

            _pendingSettingsSave = false;
            _settings.hiddenSettings.SplitterLastPosition = _indexPanel.Width;
            if (_indexList.Columns.Count >= 3)
            {
                _settings.hiddenSettings.IndexColInventoryWidth = Math.Max(60, _indexList.Columns[0].Width);
                _settings.hiddenSettings.IndexColTaxonWidth = Math.Max(60, _indexList.Columns[1].Width);
                _settings.hiddenSettings.IndexColFileWidth = Math.Max(60, _indexList.Columns[2].Width);
            }

            if (WindowState == FormWindowState.Normal)
            {
                _settings.hiddenSettings.WindowWidth = Math.Max(800, Width);
                _settings.hiddenSettings.WindowHeight = Math.Max(600, Height);
            }
            else
            {
                _settings.hiddenSettings.WindowWidth = Math.Max(800, RestoreBounds.Width);
                _settings.hiddenSettings.WindowHeight = Math.Max(600, RestoreBounds.Height);
            }

            AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
        }

        /// <summary>
        /// Stores the same layout values as the save tick and also records the window state. Any
        /// state other than Normal, including Minimized, is stored with `WindowMaximize` true, and
        /// the size comes from the restored bounds.
        /// </summary>
        private void OnMainFormClosing(object? sender, FormClosingEventArgs e)
        {
            this._settings.hiddenSettings.SplitterLastPosition = this._indexPanel.Width;
            if (this._indexList.Columns.Count >= 3)
            {
                this._settings.hiddenSettings.IndexColInventoryWidth = Math.Max(60, this._indexList.Columns[0].Width);
                this._settings.hiddenSettings.IndexColTaxonWidth = Math.Max(60, this._indexList.Columns[1].Width);
                this._settings.hiddenSettings.IndexColFileWidth = Math.Max(60, this._indexList.Columns[2].Width);
            }

            if (base.WindowState == FormWindowState.Normal)
            {
                this._settings.hiddenSettings.WindowMaximize = false;
                this._settings.hiddenSettings.WindowWidth = Math.Max(800, this.Width);
                this._settings.hiddenSettings.WindowHeight = Math.Max(600, this.Height);
            }
            else
            {
                this._settings.hiddenSettings.WindowMaximize = true;
                this._settings.hiddenSettings.WindowWidth = Math.Max(800, base.RestoreBounds.Width);
                this._settings.hiddenSettings.WindowHeight = Math.Max(600, base.RestoreBounds.Height);
            }

            AppSettingsStore.Save(this._settings, AppSettingsSaveOptions.PersistOnly);
        }

        /// <summary>
        /// The license session's `StatusChanged` is a static event, so unsubscribing stops it from
        /// holding and calling this closed form. The update-check token is cancelled before its
        /// source is disposed so a running check sees the cancellation.
        /// </summary>
        private void OnMainFormClosed(object sender, FormClosedEventArgs e)
        {
            CalteMexLicenseSession.StatusChanged -= this.OnRefreshRequested;
            this.CancelNeighborWarmup();
            this._demoGuidanceTimer.Stop();
            this._demoGuidanceTimer.Dispose();
            this._indexSelectionStateTimer.Stop();
            this._indexSelectionStateTimer.Dispose();
            this._automaticUpdateCheckCancellation.Cancel();
            this._automaticUpdateCheckCancellation.Dispose();
            this._indexStructureImages.Dispose();
        }

        private void OnDeferredRefresh(object sender, EventArgs e)
        {
            this.OnLicenseStatusChanged();
        }

        /// <summary>
        /// Layout and license acceptance run immediately. The refresh, which keeps the sender in
        /// `DeferredRefresh`, is queued with `BeginInvoke` so it runs after the current message
        /// finishes.
        /// </summary>
        private void OnPostLoadRequested(object sender, EventArgs e)
        {
            DeferredRefresh deferredRefresh = new DeferredRefresh();
            deferredRefresh.owner = this;
            deferredRefresh.refreshResult = sender;
            this.LayoutMdiClient();
            this.EnsureLicenseAccepted();
            this.BeginInvoke(new Action(deferredRefresh.RunDeferredRefresh));
        }

        /// <summary>
        /// The MDI area is laid out on every resize. The settings save is skipped while minimized,
        /// so the minimized size is never queued.
        /// </summary>
        private void OnWindowResized(object sender, EventArgs e)
        {
            this.LayoutMdiClient();
            if (base.WindowState != FormWindowState.Minimized)
            {
                this.QueueSettingsSave();
            }
        }

        private void OnQueueRefresh(object sender, EventArgs e)
        {
            this.TryStartMosaicOnIdle();
        }

        private void OnClosingStopIdleTimer(object sender, FormClosingEventArgs e)
        {
            this._idleTimer.Stop();
        }

        private void OnIdleTimerTick(object sender, EventArgs e)
        {
            this.SyncComparisonScrollOffsets();
        }

        /// <summary>
        /// Returns `_all` itself, with no copy taken here.
        /// </summary>
        private IReadOnlyList<RecordEntry> GetRecordEntries()
        {
            return this._all;
        }

        private void ShowRecordPath(string path)
        {
            this.OpenFile(path);
        }

        /// <summary>
        /// Returns the same `_all` reference as `GetRecordEntries`; no separate copy is made.
        /// </summary>
        private IReadOnlyList<RecordEntry> GetRecordEntriesSnapshot()
        {
            return this._all;
        }

        private void ApplySearchFilter(string path)
        {
            this.OpenFieldSessionRecord(path);
        }

        private void OnTaxonKeyBuilderClosed(object sender, FormClosedEventArgs e)
        {
            this._taxonKeyBuilderForm = null;
        }

        private void OnAllFossilsMapClosed(object sender, FormClosedEventArgs e)
        {
            _allFossilsMap = null;
        }

        private void OpenRecordFromPath(string path)
        {
            this.OpenFile(path);
        }

        /// <summary>
        /// The path is ignored; the notice is the same for every record.
        /// </summary>
        private void ShowProPreviewNotice(string path)
        {
            System.Windows.Forms.MessageBox.Show(this, "Opening specimen records is disabled in the Advanced Search Pro Preview. The search itself uses your real collection data but does not modify it.", "Advanced Search — Pro Preview", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OpenRecordPathDirect(string path)
        {
            this.OpenFile(path);
        }

        private void ReorganizeLocationsForPaths(IReadOnlyList<string> paths, IWin32Window owner)
        {
            this.ReorganizeSpecimenLocations(paths, owner);
        }

        private void PrintQrStickersForPaths(IReadOnlyList<string> paths, IWin32Window owner)
        {
            this.PrintQrStickers(paths, owner);
        }

        private void OnIndexRebuildRequested(object sender, EventArgs e)
        {
            this.ShowProfileSelector();
        }

        private void OnAnatomyRefreshRequested(object sender, EventArgs e)
        {
            this.ManageProfiles();
        }

        private void OnSettingsRefreshRequested(object sender, EventArgs e)
        {
            this.SetAllSections(true);
        }

        private void OnIndexFilterRefresh(object sender, EventArgs e)
        {
            this.RestoreProfileDefaults();
        }

        private void OnProfileSelected(object sender, CalteMex.UI.ProfileSelectedEventArgs e)
        {
            this.RebuildSectionsMenu();
            this.ReloadOpenSectionViews();
            if (_profileWorkDashboard != null && !_profileWorkDashboard.IsDisposed)
            {
                _profileWorkDashboard.Close();
            }
            this.SetStatus("Profile applied: " + e.Profile.Name);
        }

        private void OnTemplateRefresh(object sender, EventArgs e)
        {
            this.OpenCollectionManager();
        }

        /// <summary>
        /// A blank path or a file that no longer exists is ignored silently, without changing the
        /// mode.
        /// </summary>
        private void OpenSpecimenFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return;
            }
            // The mode switches to Specimens first, so the path is then selected in the specimens
            // index. If the switch is refused, nothing is opened.
            if (this._currentKind != CollectionKind.Specimens)
            {
                this.ApplyApplicationMode(CollectionKind.Specimens, false);
                if (this._currentKind != CollectionKind.Specimens)
                {
                    return;
                }
            }
            // The file is opened first and then highlighted in the index so the list follows the
            // opened record.
            this.OpenFile(path);
            this.SelectIndexItemByPath(path);
        }

        private bool IsSpecimenInRepository(FossilSearchMeta meta)
        {
            return IsPathWithinRoot(meta.Path, this._specimensRepositoryRoot);
        }

        private bool IsSearchMetaInRepository(FossilSearchMeta meta)
        {
            return IsPathWithinRoot(meta.Path, this._specimensRepositoryRoot);
        }

        /// <summary>
        /// A view can join a comparison only if it is still alive, not already compared, and not a
        /// preview window, which is recognised by its "[PRO PREVIEW]" title prefix compared
        /// ignoring case.
        /// </summary>
        private bool CanCompareView(WinFormsMdiPrototype.ScientificClassificationViewForm view)
        {
            return !view.IsDisposed && !this._comparisonForms.Contains(view) && !view.Text.StartsWith("[PRO PREVIEW]", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Closes every window showing `path`, comparing full paths ignoring case. The MDI children
        /// are copied to an array first because closing a form changes that collection during the
        /// loop. Three document form types are checked, then the separately held
        /// `_classificationView`, which is also reset to null so it is not reused after closing.
        /// </summary>
        private void CloseDocumentsForPath(string path)
        {
            path = Path.GetFullPath(path);
            foreach (System.Windows.Forms.Form form in base.MdiChildren.ToArray())
            {
                if (form is ChildDocumentForm childDocument && !string.IsNullOrWhiteSpace(childDocument.LoadedPath)
                    && string.Equals(Path.GetFullPath(childDocument.LoadedPath), path, StringComparison.OrdinalIgnoreCase))
                {
                    form.Close();
                    continue;
                }

                if (form is WinFormsMdiPrototype.ScientificClassificationViewForm taxonomy && !string.IsNullOrWhiteSpace(taxonomy.LoadedPath)
                    && string.Equals(Path.GetFullPath(taxonomy.LoadedPath), path, StringComparison.OrdinalIgnoreCase))
                {
                    form.Close();
                    continue;
                }

                if (form is WinFormsMdiPrototype.FossilSiteViewForm siteForm && !string.IsNullOrWhiteSpace(siteForm.LoadedPath)
                    && string.Equals(Path.GetFullPath(siteForm.LoadedPath), path, StringComparison.OrdinalIgnoreCase))
                {
                    form.Close();
                }
            }

            if (_classificationView != null && !_classificationView.IsDisposed
                && !string.IsNullOrWhiteSpace(_classificationView.LoadedPath)
                && string.Equals(Path.GetFullPath(_classificationView.LoadedPath), path, StringComparison.OrdinalIgnoreCase))
            {
                _classificationView.Close();
                _classificationView = null;
            }
        }

        /// <summary>
        /// Requires a writable collection and a configured dropdown folder. The folder is created
        /// if missing, which does nothing when it exists, and the dialog is modal and disposed on
        /// return.
        /// </summary>
        private void OpenDropdownManager()
        {
            if (!this.RequireWritableCollection("modify dropdown data"))
            {
                return;
            }
            string text = CollectionDataPathProvider.DropdownFolder;
            if (string.IsNullOrWhiteSpace(text))
            {
                System.Windows.Forms.MessageBox.Show(this, "Select an available collection before opening the Dropdown Manager.", "Dropdown Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            System.IO.Directory.CreateDirectory(text);
            using (CalteMex.UI.DropdownManagerForm dropdownManagerForm = new CalteMex.UI.DropdownManagerForm(text, false, true, true, null))
            {
                dropdownManagerForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Requires a writable collection and a configured geology folder. After the modal dialog
        /// closes, the geology profile cache is cleared so later lookups read the edited data. Any
        /// failure, including folder creation, is shown in a message box instead of propagating.
        /// </summary>
        private void OpenGeologyManager()
        {
            if (!this.RequireWritableCollection("modify geological information"))
            {
                return;
            }

            string geologyFolder = CollectionDataPathProvider.GeologyFolder;
            if (string.IsNullOrWhiteSpace(geologyFolder))
            {
                System.Windows.Forms.MessageBox.Show(this, "Select an available collection before opening the Geological Information Manager.", "Geological Information Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                System.IO.Directory.CreateDirectory(geologyFolder);
                using CalteMex.UI.Geology.GeologyManagerForm dialog = new CalteMex.UI.Geology.GeologyManagerForm(geologyFolder, false, null, null, null);
                dialog.ShowDialog(this);
                CalteMex.ProfileSupport.GeologyProfileResolver.ClearCache();
                SetStatus("Geological information manager closed.");
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this, ex.Message, "Geological Information Manager", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Settings are saved with user-interface application when the dialog returns OK or Cancel.
        /// Any other result returns without saving, and errors are shown in a message box.
        /// </summary>
        private void OpenApplicationProperties()
        {
            try
            {
                using CalteMex.UI.ApplicationPropertiesForm dialog = new CalteMex.UI.ApplicationPropertiesForm(this._settings);
                DialogResult result = dialog.ShowDialog(this);
                if (result != DialogResult.OK && result != DialogResult.Cancel)
                {
                    return;
                }

                AppSettingsStore.Save(this._settings, AppSettingsSaveOptions.ApplyUserInterface);
                this._settings.hiddenSettings.SplitterLastPosition = this._indexPanel.Width;
                SetStatus("Application properties saved.");
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this, ex.Message, "Application properties", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// The dialog edits a clone of the active collection definition, not the live one. When the
        /// license does not allow modification, the clone is flagged read-only. The dialog also
        /// receives callbacks for the path-conversion check and for reloading.
        /// </summary>
        private void OpenOptionsDialog()
        {
            CollectionDefinition collectionDefinition = CloneCollectionDefinition(this._collectionContext.ActiveCollection);
            if (collectionDefinition != null && !CalteMexLicenseSession.Current.CanModify)
            {
                collectionDefinition.IsReadOnly = true;
            }
            using CalteMex.Option.OptionsDialogVsStyle optionsDialogVsStyle = new CalteMex.Option.OptionsDialogVsStyle(this._settings, collectionDefinition, new Func<bool>(this.CanConvertPathsToLocationIds), new Action(this.ReloadAndRefresh), null);
            optionsDialogVsStyle.ShowDialog(this);
        }

        private void OpenThemeSelector()
        {
            using CalteMex.Theming.ThemeSelectorForm themeSelectorForm = new CalteMex.Theming.ThemeSelectorForm(this._settings, false);
            themeSelectorForm.ShowDialog(this);
        }

        private void OpenThemeDesigner()
        {
            using CalteMex.Theming.ThemeDesignerForm themeDesignerForm = new CalteMex.Theming.ThemeDesignerForm(this._settings);
            themeDesignerForm.ShowDialog(this);
        }

        public List<RecordEntry> LoadAllEntries(string folder)
        {
            return this.LoadEntries(folder, null);
        }

        /// <summary>
        /// Reads every top-level *.json file in `folder` through the record cache and stores each
        /// with its full path. Files that fail to load are skipped without an error. Progress is
        /// reported as (0, total) first and then after every file, success or not. Example: three
        /// files with one unreadable give progress 0/3, 1/3, 2/3, 3/3 and a list of two entries.
        /// </summary>
        private List<RecordEntry> LoadEntries(string folder, Action<int, int> progress)
        {
            List<RecordEntry> list = new List<RecordEntry>(2500);
            var files = Directory.EnumerateFiles(folder, "*.json").ToArray();
            progress?.Invoke(0, files.Length);
            for (int scanned = 0; scanned < files.Length; scanned++)
            {
                string path = files[scanned];
                try
                {
                    bool cacheHit;
                    CalteMex.Entities.MuseumSpecimenRecord rec = CalteMex.Persistence.MuseumRecordCache.Preload(path, out cacheHit);
                    list.Add(new RecordEntry(Path.GetFullPath(path), rec));
                }
                catch (Exception)
                {
                }
                finally
                {
                    progress?.Invoke(scanned + 1, files.Length);
                }
            }
            return list;
        }

        /// <summary>
        /// One gallery window is kept and reused. It is recreated only when missing or disposed,
        /// and the sites mode flag is fixed when it is created. Records picked in the gallery open
        /// through `LoadFileIfExists`.
        /// </summary>
        private void OpenMosaicGallery()
        {
            try
            {
                string folder = this._currentRepositoryRoot;
                if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
                {
                    System.Windows.Forms.MessageBox.Show(this, "The active collection repository folder is unavailable. Check the collection in Collection Manager.", "Mosaic gallery", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (this._mosaic == null || this._mosaic.IsDisposed)
                {
                    this._mosaic = new CalteMex.UI.MosaicGalleryForm(folder, this._miModeSites.Checked);
                    this._mosaic.OpenRecordPath = new Action<string>(this.LoadFileIfExists);
                    this._mosaic.FormClosed += new FormClosedEventHandler(this.OnMosaicFormClosed);
                }
                if (!this._mosaic.Visible)
                    this._mosaic.Show(this);
                this._mosaic.BringToFront();
                this._mosaic.Activate();
                this.SetStatus("Mosaic gallery opened.");
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this, ex.Message, "Mosaic gallery", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// `cbSize` must be set to the structure's size before the Win32 call, or the call fails.
        /// </summary>
        private static int GetIdleMilliseconds()
        {
            LastInputInfo lastInputInfo = new LastInputInfo
            {
                cbSize = (uint)Marshal.SizeOf<LastInputInfo>()
            };
            bool known;
            try { known = GetLastInputInfo(ref lastInputInfo); }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { known = false; }
            if (!known)
            {
                // A failed or unavailable call (no user32 under Mono) reports zero idle time, which reads as the user being active.
                return 0;
            }
            // Both values are millisecond tick counts since boot. Subtracting after the cast stays
            // correct across a wrap in unchecked arithmetic. Example: TickCount 10000 and dwTime
            // 7000 give 3000 ms idle.
            return Environment.TickCount - (int)lastInputInfo.dwTime;
        }

        /// <summary>
        /// Looks for a template folder setting by trying each candidate property name in order,
        /// first on `hiddenSettings` and then on the settings object, both read by reflection. The
        /// first non-blank value is resolved to a full path. If it resolves to the application's
        /// "Gabarit" folder it is replaced by the shared Word templates root, which is also the
        /// result when no name has a value.
        /// </summary>
        private string GetWordTemplatesFolder()
        {
            string[] array = new string[]
            {
                "WordTemplatesFolder",
                "WordTemplateFolder",
                "MuseumSheetTemplateFolder",
                "MuseumSheetTemplatesFolder",
                "DocxTemplateFolder",
                "DocxTemplatesFolder"
            };
            object? obj = null;
            System.Type? type = this._settings?.GetType();
            if (type != null)
            {
                obj = type.GetProperty("hiddenSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(this._settings);
            }

            string legacyWordTemplatesFolder = System.IO.Path.Combine(
                CalteMex.Storage.CalteMexStoragePaths.ApplicationRoot,
                "Gabarit");

            foreach (string propertyName in array)
            {
                string? value = GetStringProperty(obj, propertyName) ?? GetStringProperty(this._settings, propertyName);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    string resolved = ResolveTemplatePath(value);
                    // The comparison ignores trailing separators and case, so "…\Gabarit\" and
                    // "…\gabarit" both count as that folder.
                    if (string.Equals(
                            System.IO.Path.TrimEndingDirectorySeparator(resolved),
                            System.IO.Path.TrimEndingDirectorySeparator(legacyWordTemplatesFolder),
                            System.StringComparison.OrdinalIgnoreCase))
                    {
                        return CalteMex.Storage.CalteMexStoragePaths.SharedWordTemplatesRoot;
                    }

                    return resolved;
                }
            }

            return CalteMex.Storage.CalteMexStoragePaths.SharedWordTemplatesRoot;
        }

        /// <summary>
        /// Spaces and then surrounding quotes are trimmed, so ` "x" ` becomes `x`. Environment
        /// variables are then expanded. A relative result is taken against the application's base
        /// directory, e.g. "templates" becomes BaseDirectory\templates, and the path is normalised.
        /// </summary>
        private static string ResolveTemplatePath(string value)
        {
            string expanded = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
            if (!System.IO.Path.IsPathRooted(expanded))
            {
                expanded = System.IO.Path.Combine(AppContext.BaseDirectory, expanded);
            }

            return System.IO.Path.GetFullPath(expanded);
        }

        /// <summary>
        /// Reads an instance property, public or not, matched ignoring case. A null source, a
        /// missing property, a non-string value or blank text all give null.
        /// </summary>
        private static string? GetStringProperty(object? source, string propertyName)
        {
            if (source == null)
            {
                return null;
            }

            object? value = source.GetType().GetProperty(
                propertyName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(source);

            string? text = value as string;
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }
}
