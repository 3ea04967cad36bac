/*
 * Switches the main window between fossil collections and enforces what the active collection
 * allows. A switch runs in a fixed order: validate the target, evaluate its folder access, settle
 * unsaved records, close collection windows, and only then update the catalog, context, path
 * fields and saved registry, and reload the index. If that final commit throws, a cloned snapshot
 * of the previous selection is put back. The stored `_activeCollectionAccess` result together with
 * the license session's `CanModify` flag decides every write check. `RefreshActiveCollection`
 * re-evaluates access and rebuilds the view only when the access state or data folder has changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.SpecimenStructures;
using CalteMex.UI;
using CalteMex.Persistence;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Points the form and the shared path provider at a collection's folders. Storage folders
        /// are created only when both the collection access and the license allow writing, so a
        /// read-only collection's folders are never created. The dropdown, geology and exhibition
        /// caches are cleared after the new paths are set, so values cached for the previous
        /// collection are not reused.
        /// </summary>
        private void ApplyCollectionPaths(CollectionPaths paths)
        {
            // The profile dashboard is closed before the roots change so that it does not stay
            // open against the previous collection's folders.
            if (_profileWorkDashboard is not null && !_profileWorkDashboard.IsDisposed)
            {
                _profileWorkDashboard.Close();
            }

            _specimensRepositoryRoot = paths.FossilsFolder;
            _sitesRepositoryRoot = paths.SitesFolder;
            _dropdownRepositoryRoot = paths.DropdownFolder;
            _geologyRepositoryRoot = paths.GeologyFolder;
            // Any kind other than Specimens maps to the sites folder.
            _currentRepositoryRoot = _currentKind == CollectionKind.Specimens
                ? _specimensRepositoryRoot
                : _sitesRepositoryRoot;

            global::CalteMex.Collections.CollectionDataPathProvider.SetPaths(paths);

            // Both conditions must hold. A writable folder under a read-only license, or a
            // licensed session on a read-only folder, leaves the disk untouched.
            if (_activeCollectionAccess.CanWrite && CalteMexLicenseSession.Current.CanModify)
            {
                global::CalteMex.Storage.CollectionStorageService.EnsureCollectionStorage(paths);
                global::PhoneScanner.LocationFolders.EnsureLocationsFolder(paths);
            }

            global::CalteMex.UI.GenericDropdownLoader.ClearCache();
            global::CalteMex.ProfileSupport.GeologyProfileResolver.ClearCache();
            global::WinFormsMdiPrototype.MuseumExibitionValueControl.ClearCollectionDropdownCache();
        }

        /// <summary>
        /// Counterpart of ApplyCollectionPaths for the no-collection case. The roots become empty
        /// strings, not null, and ReloadRepositoryEntries tests them with IsNullOrWhiteSpace, so an
        /// empty root yields an empty index rather than an exception. The same caches are cleared.
        /// </summary>
        private void ClearCollectionPaths()
        {
            if (_profileWorkDashboard is not null && !_profileWorkDashboard.IsDisposed)
            {
                _profileWorkDashboard.Close();
            }

            _specimensRepositoryRoot = string.Empty;
            _sitesRepositoryRoot = string.Empty;
            _dropdownRepositoryRoot = string.Empty;
            _geologyRepositoryRoot = string.Empty;
            _currentRepositoryRoot = string.Empty;

            global::CalteMex.Collections.CollectionDataPathProvider.Clear();
            global::CalteMex.UI.GenericDropdownLoader.ClearCache();
            global::CalteMex.ProfileSupport.GeologyProfileResolver.ClearCache();
            global::WinFormsMdiPrototype.MuseumExibitionValueControl.ClearCollectionDropdownCache();
        }

        /// <summary>
        /// True only when a collection is selected and its last access evaluation found the data
        /// folder reachable.
        /// </summary>
        private bool IsActiveCollectionAvailable =>
            _collectionContext.ActiveCollection is not null &&
            _activeCollectionAccess.IsAvailable;

        /// <summary>
        /// This is not the negation of CanModifyActiveCollection. With no available collection both
        /// properties are false. With an available collection, it is true when either the folder is
        /// read-only or the license forbids changes.
        /// </summary>
        private bool IsActiveCollectionReadOnly =>
            IsActiveCollectionAvailable &&
            (_activeCollectionAccess.IsReadOnly || !CalteMexLicenseSession.Current.CanModify);

        /// <summary>
        /// All three must hold: an available collection, write access to its folder, and a license
        /// that allows modification.
        /// </summary>
        private bool CanModifyActiveCollection =>
            IsActiveCollectionAvailable &&
            _activeCollectionAccess.CanWrite &&
            CalteMexLicenseSession.Current.CanModify;

        /// <summary>
        /// Gate for write actions. It first re-evaluates access so the check reflects the folder's
        /// current state on disk. It then tests, in order, selection, availability, folder write
        /// access and license, shows a message for the first failure only, and returns false. For
        /// example, `actionDescription` "saving the record" with no collection selected shows
        /// "Select a collection before saving the record.".
        /// </summary>
        private bool RequireWritableCollection(string actionDescription)
        {
            RefreshActiveCollection();

            if (_collectionContext.ActiveCollection is null)
            {
                MessageBox.Show(
                    this,
                    "Select a collection before " + actionDescription + ".",
                    "No active collection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return false;
            }

            if (!_activeCollectionAccess.IsAvailable)
            {
                MessageBox.Show(
                    this,
                    "The active collection is unavailable, so CalteMex cannot " + actionDescription + "." +
                    Environment.NewLine + Environment.NewLine +
                    _activeCollectionAccess.Message,
                    "Collection unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return false;
            }

            if (!_activeCollectionAccess.CanWrite)
            {
                MessageBox.Show(
                    this,
                    "The active collection is read-only, so CalteMex cannot " + actionDescription + ".",
                    "Read-only collection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return false;
            }

                // The license is checked last, so a read-only folder is reported as such even when
                // the license also forbids changes.
                if (!CalteMexLicenseSession.Current.CanModify)
                {
                    MessageBox.Show(
                        this,
                        "CalteMex is currently read-only, so it cannot " + actionDescription + "." +
                        Environment.NewLine + Environment.NewLine +
                        CalteMexLicenseSession.Current.Summary +
                        Environment.NewLine + Environment.NewLine +
                        "Check that the collection is writable, or contact CalteMex support.",
                        "CalteMex activation required",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return false;
                }

                return true;
        }

        /// <summary>
        /// Checks only the license, not collection access. It suits actions that need modify rights
        /// but do not write into the active collection.
        /// </summary>
        private bool RequireModifyLicense(string actionDescription)
        {
            if (CalteMexLicenseSession.Current.CanModify)
            {
                return true;
            }

            MessageBox.Show(
                this,
                "CalteMex is currently read-only, so it cannot " + actionDescription + "." +
                Environment.NewLine + Environment.NewLine +
                CalteMexLicenseSession.Current.Summary +
                Environment.NewLine + Environment.NewLine +
                "Check that the collection is writable, or contact CalteMex support.",
                "CalteMex activation required",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return false;
        }

        /// <summary>
        /// When the feature is unavailable, the entitlement UI is invoked with a no-op action and
        /// the View operation, so it can only inform the user. The method then returns false
        /// whatever that UI shows.
        /// </summary>
        private bool RequireFeature(CalteMexFeature feature)
        {
            if (FeatureManager.IsAvailable(feature))
            {
                return true;
            }

            FeatureUiManager.Execute(
                this,
                feature,
                static () => { },
                null,
                EntitlementOperation.View);
            return false;
        }


        /// <summary>
        /// Re-evaluates the active collection with a write test and rebuilds paths, index, child
        /// read-only flags, record actions, title and status only when something relevant changed.
        /// Repeated calls with an unchanged folder return early without reloading the index.
        /// </summary>
        private void RefreshActiveCollection()
        {
            CollectionDefinition? activeCollection = _collectionContext.ActiveCollection;
            CollectionAccessResult expectedAccess = _collectionAccessEvaluator.Evaluate(
                activeCollection,
                testWriteAccess: true);

            // State and data folder must both match, with the folder compared case-insensitively.
            // Two null Paths compare equal, so an unavailable collection that stays unavailable
            // also takes the early return.
            if (_activeCollectionAccess.State == expectedAccess.State &&
                string.Equals(
                    _activeCollectionAccess.Paths?.DataFolder,
                    expectedAccess.Paths?.DataFolder,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _activeCollectionAccess = expectedAccess;

            CollectionPaths? paths = expectedAccess.Paths;
            // Paths are applied only when the folder is available. Otherwise the roots are
            // emptied, so the reload below yields an empty index.
            if (expectedAccess.IsAvailable && paths is not null)
            {
                ApplyCollectionPaths(paths);
            }
            else
            {
                ClearCollectionPaths();
            }

            ResetCollectionState();
            ReloadRepositoryEntries();
            UpdateChildReadOnlyState();
            UpdateRecordActions(null, true);
            UpdateWindowTitle();
            SetStatus(BuildCollectionStatusText());
        }

        /// <summary>
        /// Pushes the same read-only flag to each MDI child that implements the read-only-aware
        /// interface. Other children are not touched.
        /// </summary>
        private void UpdateChildReadOnlyState()
        {
            var isReadOnly = !CanModifyActiveCollection;

            foreach (var document in MdiChildren.OfType<ICollectionReadOnlyAwareDocument>())
            {
                document.SetCollectionReadOnly(isReadOnly);
            }
        }

        /// <summary>
        /// Runs once after startup and shows at most one prompt, in this priority: registry load
        /// error, no active collection, unavailable folder, then an unexpected read-only notice.
        /// The flag is set before any dialog, so a re-entrant call while a modal box is open
        /// returns at once.
        /// </summary>
        private void HandleStartupCollectionState()
        {
            if (_startupCollectionStateHandled || IsDisposed)
            {
                return;
            }

            _startupCollectionStateHandled = true;

            RefreshCollectionView();

            if (!string.IsNullOrWhiteSpace(_collectionRegistryLoadError))
            {
                var openManager = MessageBox.Show(
                    this,
                    "CalteMex could not load the collection registry." +
                    Environment.NewLine + Environment.NewLine +
                    _collectionRegistryLoadError +
                    Environment.NewLine + Environment.NewLine +
                    "Open Collection Manager now?",
                    "Collection registry unavailable",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1);

                if (openManager == DialogResult.Yes)
                {
                    OpenCollectionManager();
                }

                return;
            }

            var activeCollection = _collectionContext.ActiveCollection;
            if (activeCollection is null)
            {
                // An empty catalog offers the New Collection Wizard. A catalog with entries but no
                // active one offers Collection Manager instead.
                bool hasNoCollections = _collectionCatalog.Collections.Count == 0;
                string message = hasNoCollections
                    ? "No fossil collection is registered. Start the New Collection Wizard now?"
                    : "No active fossil collection is selected. Open Collection Manager to select one?";

                var answer = MessageBox.Show(
                    this,
                    message,
                    "Collection required",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1);

                if (answer == DialogResult.Yes)
                {
                    if (hasNoCollections)
                    {
                        CreateNewCollection();
                    }
                    else
                    {
                        OpenCollectionManager();
                    }
                }

                return;
            }

            if (!_activeCollectionAccess.IsAvailable)
            {
                var answer = MessageBox.Show(
                    this,
                    "The last active collection, '" + activeCollection.DisplayName + "', was restored, but its data folder is currently unavailable." +
                    Environment.NewLine + Environment.NewLine +
                    activeCollection.DataFolder +
                    Environment.NewLine + Environment.NewLine +
                    _activeCollectionAccess.Message +
                    Environment.NewLine + Environment.NewLine +
                    "Reconnect the drive or network location, or open Collection Manager to select another collection. Open Collection Manager now?",
                    "Active collection unavailable",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1);

                if (answer == DialogResult.Yes)
                {
                    OpenCollectionManager();
                }

                return;
            }

            // The notice appears only when the folder evaluated as read-only although the
            // definition does not mark the collection read-only. A collection already marked
            // read-only opens without a message.
            if (_activeCollectionAccess.IsReadOnly && !activeCollection.IsReadOnly)
            {
                MessageBox.Show(
                    this,
                    "The collection '" + activeCollection.DisplayName + "' is readable, but CalteMex does not currently have write access. It has been opened read-only." +
                    Environment.NewLine + Environment.NewLine +
                    _activeCollectionAccess.Message,
                    "Collection opened read-only",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Asks once about every open record with unsaved changes and returns whether the switch
        /// may continue. For example, two pending documents give "2 open records contain unsaved
        /// changes.". No discards all of them. Yes saves them in order and stops at the first
        /// failed save, activates that form and returns false, while earlier saves stay saved.
        /// Cancel returns false with nothing changed.
        /// </summary>
        private bool ConfirmPendingChangesBeforeSwitch(string actionDescription)
        {
            var pending = MdiChildren
                .OfType<ICollectionSwitchAwareDocument>()
                .Where(static document => document.HasUnsavedChanges)
                .ToList();

            if (pending.Count == 0)
            {
                return true;
            }

            string recordWord = pending.Count == 1 ? "record" : "records";
            var answer = MessageBox.Show(
                this,
                $"{pending.Count} open {recordWord} contain unsaved changes.\n\n" +
                $"Do you want to save the changes before {actionDescription}?\n\n" +
                "Yes = Save changes\nNo = Discard changes\nCancel = Stay in the current collection",
                "Unsaved collection records",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1);

            if (answer == DialogResult.Cancel)
            {
                return false;
            }

            if (answer == DialogResult.No)
            {
                foreach (var document in pending)
                {
                    document.DiscardPendingChangesForCollectionSwitch();
                }

                return true;
            }

            foreach (var document in pending)
            {
                if (!document.TrySavePendingChangesForCollectionSwitch())
                {
                    if (document is Form form && !form.IsDisposed)
                    {
                        form.Activate();
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Closes all MDI children, then each tool window in a fixed order, and returns false at
        /// the first window that survives Close, activating it so the user sees what blocked the
        /// switch. A form that is still not disposed after Close had its closing cancelled. Windows
        /// after the blocking one stay open. Comparison and classification state is cleared only
        /// when everything closed.
        /// </summary>
        private bool CloseCollectionWindows()
        {
            // A snapshot array is used because closing a child removes it from MdiChildren during
            // the loop.
            foreach (var child in MdiChildren.ToArray())
            {
                child.Close();

                if (!child.IsDisposed)
                {
                    child.Activate();
                    return false;
                }
            }

            try
            {
                if (_mosaic is not null && !_mosaic.IsDisposed)
                {
                    _mosaic.Close();
                    if (!_mosaic.IsDisposed)
                    {
                        _mosaic.Activate();
                        return false;
                    }
                }

                if (_allFossilsMap is not null && !_allFossilsMap.IsDisposed)
                {
                    _allFossilsMap.Close();
                    if (!_allFossilsMap.IsDisposed)
                    {
                        _allFossilsMap.Activate();
                        return false;
                    }
                }

                if (_collectionExplorer is not null && !_collectionExplorer.IsDisposed)
                {
                    _collectionExplorer.Close();
                    if (!_collectionExplorer.IsDisposed)
                    {
                        _collectionExplorer.Activate();
                        return false;
                    }
                }

                if (_graphicalCollection is not null && !_graphicalCollection.IsDisposed)
                {
                    _graphicalCollection.Close();
                    if (!_graphicalCollection.IsDisposed)
                    {
                        _graphicalCollection.Activate();
                        return false;
                    }

                    // Only this reference and the field session manager are nulled after closing.
                    // The other tool-window fields keep their disposed forms and rely on the
                    // IsDisposed checks elsewhere.
                    _graphicalCollection = null;
                }

                if (_analyticsDashboard is not null && !_analyticsDashboard.IsDisposed)
                {
                    _analyticsDashboard.Close();
                    if (!_analyticsDashboard.IsDisposed)
                    {
                        _analyticsDashboard.Activate();
                        return false;
                    }
                }

                if (_fieldCollectingSessionManager is not null && !_fieldCollectingSessionManager.IsDisposed)
                {
                    _fieldCollectingSessionManager.Close();
                    if (!_fieldCollectingSessionManager.IsDisposed)
                    {
                        _fieldCollectingSessionManager.Activate();
                        return false;
                    }

                    _fieldCollectingSessionManager = null;
                }

                if (_taxonKeyBuilderForm is not null && !_taxonKeyBuilderForm.IsDisposed)
                {
                    _taxonKeyBuilderForm.Close();
                    if (!_taxonKeyBuilderForm.IsDisposed)
                    {
                        _taxonKeyBuilderForm.Activate();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainForm.ActiveCollectionSwitch] " + ex);
                return false;
            }

            // Reached only when every window closed, so no view still holds these references.
            _classificationView = null;
            DetachComparisonForms();
            _comparisonLayoutActive = false;
            UpdateComparisonScrollVisibility(null);

            return true;
        }

        /// <summary>
        /// Drops every per-collection cache and list so that nothing from the previous collection
        /// survives a switch. The timer and the pending open and warmup are stopped first, so
        /// deferred work cannot run against the cleared data.
        /// </summary>
        private void ResetCollectionState()
        {
            _indexRefreshTimer.Stop();
            CancelPendingIndexOpen();
            CancelNeighborWarmup();
            _currentViewPaths = null;
            _all.Clear();
            MuseumRecordCache.Clear();
            SpecimenStructureService.Invalidate();
            _indexInfoByPath.Clear();
            _searchMetaByPath.Clear();
            _lastItemRefreshUtc.Clear();
            _pendingItemRefreshPaths.Clear();
            _openDocsByPath.Clear();
            _openByPath.Clear();
            _docCount = 0;
            _indexFilter.Clear();
            _indexList.Items.Clear();

            // The search index is cleared through reflection by looking up a public method named
            // "Clear" and invoking it with no arguments. If no such method exists nothing happens.
            // Any lookup or invoke exception is only logged, because a stale search index does not
            // block the switch.
            try
            {
                var clear = _searchIndex.GetType().GetMethod("Clear");
                clear?.Invoke(_searchIndex, null);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainForm.ActiveCollectionSwitch] " + ex);
            }
        }

        /// <summary>
        /// Rebuilds `_all` from the specimens folder, recomputes the current root for the active
        /// mode and indexes that root. Load errors become an empty list. When the current root is
        /// missing, `_all` is replaced with an empty list even if specimens were loaded, and the
        /// empty index is displayed.
        /// </summary>
        private void ReloadRepositoryEntries()
        {
            try
            {
                _all = !string.IsNullOrWhiteSpace(_specimensRepositoryRoot) && Directory.Exists(_specimensRepositoryRoot)
                    ? LoadAllEntries(_specimensRepositoryRoot)
                    : new List<RecordEntry>();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainForm.ReloadRepositoryEntries] " + ex);
                _all = new List<RecordEntry>();
            }

            _currentRepositoryRoot = _currentKind == CollectionKind.Specimens
                ? _specimensRepositoryRoot
                : _sitesRepositoryRoot;

            ApplyIndexLabelsForMode(_currentKind);

            if (string.IsNullOrWhiteSpace(_currentRepositoryRoot) || !Directory.Exists(_currentRepositoryRoot))
            {
                _all = new List<RecordEntry>();
                RefreshIndexList(true);
                UpdateRecordActions(null, true);
                return;
            }

            IndexRepository(_currentRepositoryRoot, _currentKind);

            UpdateRecordActions(null, true);
        }

        /// <summary>
        /// Makes `targetCollection` active, or clears the selection when it is null, and returns
        /// whether the switch happened. When the target is already active with the same folders and
        /// access state, and `forceAccessRefresh` is false, only the stored access result and the
        /// view are refreshed, without prompting or closing windows. Otherwise unsaved records and
        /// open windows are settled before any state changes, so a refusal leaves the current
        /// collection fully intact.
        /// </summary>
        private bool SwitchActiveCollection(
            CollectionDefinition? targetCollection,
            CollectionDefinition? recoveryCollection = null,
            bool forceAccessRefresh = false)
        {
            // A cloned snapshot is taken before anything changes, so recovery uses the values as
            // they were at this point rather than a catalog entry the commit may alter.
            CollectionDefinition? recoveryCollectionSnapshot = recoveryCollection is null
                ? CloneCollectionDefinition(_collectionContext.ActiveCollection)
                : CloneCollectionDefinition(recoveryCollection);

            // When there is no snapshot, recovery falls back to whatever id the catalog has
            // active.
            Guid? recoveryCollectionId = recoveryCollectionSnapshot?.Id ?? _collectionCatalog.ActiveCollectionId;

            CollectionAccessResult targetAccess = CollectionAccessResult.NoCollection;

            if (targetCollection is not null)
            {
                // Catalog entries pointing at the same data folder as the target are excluded, so
                // the target is not reported as a duplicate of its own registered entry.
                var validation = new CollectionValidator().Validate(
                    targetCollection,
                    _collectionCatalog.Collections.Where(candidate => !AreSameDataFolder(candidate, targetCollection)));

                if (!validation.IsValid)
                {
                    MessageBox.Show(
                        this,
                        "The selected collection is not valid:\n\n" +
                        string.Join("\n", validation.Errors.Select(error => "• " + error)),
                        "Select Collection",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return false;
                }

                targetAccess = _collectionAccessEvaluator.Evaluate(
                    targetCollection,
                    testWriteAccess: true);

                if (!targetAccess.IsAvailable)
                {
                    MessageBox.Show(
                        this,
                        "The selected collection folder is unavailable. Reconnect the drive or network location, or update the collection in Collection Manager." +
                        Environment.NewLine + Environment.NewLine +
                        targetAccess.Message,
                        "Collection unavailable",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return false;
                }

                // An available access result is taken to carry paths. The same assumption applies
                // where these paths are applied below.
                CollectionPaths targetPaths = targetAccess.Paths!;
                // The fast path needs the same collection id and the same fossils and sites roots,
                // compared case-insensitively.
                bool activeCollectionPathsMatch =
                    _collectionCatalog.ActiveCollectionId == targetCollection.Id &&
                    string.Equals(
                        _specimensRepositoryRoot,
                        targetPaths.FossilsFolder,
                        StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(
                        _sitesRepositoryRoot,
                        targetPaths.SitesFolder,
                        StringComparison.OrdinalIgnoreCase);

                bool activeAccessStateMatches =
                    _activeCollectionAccess.State == targetAccess.State;

                if (!forceAccessRefresh &&
                    activeCollectionPathsMatch &&
                    activeAccessStateMatches)
                {
                    // The new result is still stored on the fast path, so its message and flags
                    // replace the previous evaluation.
                    _activeCollectionAccess = targetAccess;
                    RefreshCollectionView();
                    return true;
                }
            }
            else if (!forceAccessRefresh &&
                     _collectionCatalog.ActiveCollectionId is null)
            {
                _activeCollectionAccess = CollectionAccessResult.NoCollection;
                RefreshCollectionView();
                return true;
            }

            // This phrase completes the save prompt, for example "Do you want to save the changes
            // before switching to 'Field 2023'?".
            string actionDescription = targetCollection is null
                ? "clearing the active collection"
                : "switching to '" + targetCollection.DisplayName + "'";

            if (!ConfirmPendingChangesBeforeSwitch(actionDescription))
            {
                return false;
            }

            // Windows are closed only after pending changes are settled. If any window refuses,
            // nothing has been changed yet.
            if (!CloseCollectionWindows())
            {
                MessageBox.Show(
                    this,
                    "One or more collection windows could not be closed. The active collection was not changed.",
                    "Select Collection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return false;
            }

            // Commit order: catalog id, context, access, paths, then persist the catalog, and only
            // afterwards reset and reload the index. An exception anywhere here rolls back to the
            // snapshot.
            try
            {
                _collectionCatalog.ActiveCollectionId = targetCollection?.Id;
                if (targetCollection is null)
                {
                    _collectionContext.ClearActiveCollection();
                    _activeCollectionAccess = CollectionAccessResult.NoCollection;
                    ClearCollectionPaths();
                }
                else
                {
                    _collectionContext.SelectCollection(targetCollection);
                    _activeCollectionAccess = targetAccess;
                    ApplyCollectionPaths(targetAccess.Paths!);
                }

                _collectionStore.Save(_collectionCatalog);

                ResetCollectionState();
                ReloadRepositoryEntries();
                RefreshCollectionView();
                StartDemoGuidanceTimer();

                string activeName = targetCollection?.DisplayName ?? "none";
                string access = _activeCollectionAccess.IsReadOnly ? " — Read-only" : string.Empty;
                SetStatus("Active collection: " + activeName + " — " + (_currentKind == CollectionKind.Specimens ? "Specimens" : "Sites") + access);
                return true;
            }
            catch (Exception ex)
            {
                // Restoration runs before the error box, so the user sees the message with the
                // previous collection already back in place.
                RestoreCollectionSelection(recoveryCollectionSnapshot, recoveryCollectionId);
                MessageBox.Show(
                    this,
                    "The active collection could not be changed.\n\n" + ex.Message,
                    "Select Collection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return false;
            }
        }

        /// <summary>
        /// Rollback used by a failed switch. It writes the snapshot back into the catalog,
        /// replacing the entry with the same data folder or appending one if none matches, and
        /// re-evaluates access. It then runs the full reset and reload. Failures are only logged,
        /// because this already runs inside error handling.
        /// </summary>
        private void RestoreCollectionSelection(
            CollectionDefinition? recoveryCollection,
            Guid? recoveryCollectionId)
        {
            try
            {
                _collectionCatalog.ActiveCollectionId = recoveryCollectionId;
                if (recoveryCollection is null)
                {
                    _collectionContext.ClearActiveCollection();
                    _activeCollectionAccess = CollectionAccessResult.NoCollection;
                    ClearCollectionPaths();
                }
                else
                {
                    var restoredCollection = CloneCollectionDefinition(recoveryCollection)!;
                    int restoredIndex = _collectionCatalog.Collections.FindIndex(candidate => AreSameDataFolder(candidate, restoredCollection));
                    if (restoredIndex >= 0)
                    {
                        _collectionCatalog.Collections[restoredIndex] = restoredCollection;
                    }
                    else
                    {
                        _collectionCatalog.Collections.Add(restoredCollection);
                    }

                    _collectionContext.SelectCollection(restoredCollection);
                    _activeCollectionAccess = _collectionAccessEvaluator.Evaluate(
                        restoredCollection,
                        testWriteAccess: true);

                    if (_activeCollectionAccess.IsAvailable && _activeCollectionAccess.Paths is not null)
                    {
                        ApplyCollectionPaths(_activeCollectionAccess.Paths);
                    }
                    else
                    {
                        ClearCollectionPaths();
                    }
                }

                _collectionStore.Save(_collectionCatalog);
                ResetCollectionState();
                ReloadRepositoryEntries();
                RefreshCollectionView();
                StartDemoGuidanceTimer();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainForm.ActiveCollectionSwitch] " + ex);
            }
        }

        /// <summary>
        /// Reinstates a previous collection in the same way as RestoreCollectionSelection, but
        /// takes the id from the definition itself and reports failure in a dialog. It refreshes
        /// the view without resetting state or reloading repository entries.
        /// </summary>
        private void RestorePreviousCollection(CollectionDefinition? previousCollection)
        {
            try
            {
                if (previousCollection is null)
                {
                    _collectionCatalog.ActiveCollectionId = null;
                    _collectionContext.ClearActiveCollection();
                    _activeCollectionAccess = CollectionAccessResult.NoCollection;
                    ClearCollectionPaths();
                }
                else
                {
                    int index = _collectionCatalog.Collections.FindIndex(
                        candidate => AreSameDataFolder(candidate, previousCollection));
                    var recoveryCollection = CloneCollectionDefinition(previousCollection)!;

                    if (index >= 0)
                    {
                        _collectionCatalog.Collections[index] = recoveryCollection;
                    }
                    else
                    {
                        _collectionCatalog.Collections.Add(recoveryCollection);
                    }

                    _collectionCatalog.ActiveCollectionId = recoveryCollection.Id;
                    _collectionContext.SelectCollection(recoveryCollection);
                    _activeCollectionAccess = _collectionAccessEvaluator.Evaluate(
                        recoveryCollection,
                        testWriteAccess: true);

                    if (_activeCollectionAccess.IsAvailable && _activeCollectionAccess.Paths is not null)
                    {
                        ApplyCollectionPaths(_activeCollectionAccess.Paths);
                    }
                    else
                    {
                        ClearCollectionPaths();
                    }
                }

                _collectionStore.Save(_collectionCatalog);
                RefreshCollectionView();
                StartDemoGuidanceTimer();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "The previous active collection could not be restored.\n\n" + ex.Message,
                    "Collection Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shallow property-by-property copy of the listed fields. A null input returns null.
        /// </summary>
        private static CollectionDefinition? CloneCollectionDefinition(CollectionDefinition? collection)
        {
            if (collection is null)
            {
                return null;
            }

            return new CollectionDefinition
            {
                Id = collection.Id,
                Name = collection.Name,
                CollectionCode = collection.CollectionCode,
                DataFolder = collection.DataFolder,
                Author = collection.Author,
                Institution = collection.Institution,
                OwnershipCategory = collection.OwnershipCategory,
                Description = collection.Description,
                ContactInformation = collection.ContactInformation,
                AcquisitionDate = collection.AcquisitionDate,
                CreatedDateUtc = collection.CreatedDateUtc,
                ModifiedDateUtc = collection.ModifiedDateUtc,
                IsReadOnly = collection.IsReadOnly,
            };
        }

        /// <summary>
        /// Two definitions match when their data folders resolve to the same directory. Both null
        /// counts as a match and one null as no match. Environment variables are expanded, the path
        /// is made absolute and the trailing separator is trimmed, so "D:\Data\Fossils\" and
        /// "d:\data\fossils" match on Windows, where the comparison ignores case.
        /// </summary>
        private static bool AreSameDataFolder(CollectionDefinition? left, CollectionDefinition? right)
        {
            if (left is null || right is null)
            {
                return left is null && right is null;
            }

            try
            {
                string leftData = Path.TrimEndingDirectorySeparator(
                    Path.GetFullPath(Environment.ExpandEnvironmentVariables(left.DataFolder)));
                string rightData = Path.TrimEndingDirectorySeparator(
                    Path.GetFullPath(Environment.ExpandEnvironmentVariables(right.DataFolder)));

                var comparison = OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;

                return string.Equals(leftData, rightData, comparison);
            }
            catch
            {
                return string.Equals(left.DataFolder, right.DataFolder, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
