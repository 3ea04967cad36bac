/*
 * Opens the tool windows that work on the active collection: explorer, matrix, specimen structure
 * manager, graphical view, data quality rules, analytics and the fossils map. Most openers first
 * check that an active collection and a non-blank Fossils folder exist, then that the folder is on
 * disk, showing a message and returning otherwise. Modeless tools are kept one per MainForm field:
 * a live window for the same collection id is restored and focused, any other live one is closed
 * and replaced. A small handler or context object, with owner set to this form, receives the new
 * window and supplies the callbacks and FormClosed handler wired into it. Matrix selections can be
 * reopened in a seeded explorer or search, and the search relies on IndexRepositoryMetadata
 * filling _searchMetaByPath from the repository's JSON files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;


namespace CalteMex
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// The checks run in a fixed order: collection and blank folder first, then
        /// Directory.Exists, then reuse or replacement. For example, with an explorer open for
        /// collection A and B now active, A's window is closed and a new one is built for B.
        /// </summary>
        private void OpenCollectionExplorer()
        {
            CollectionExplorerHandler handler = new CollectionExplorerHandler();
            handler.owner = this;
            CalteMex.Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            string fossilsFolder = CalteMex.Collections.CollectionDataPathProvider.FossilsFolder;
            string sitesFolder = CalteMex.Collections.CollectionDataPathProvider.SitesFolder;

            // A null collection and a blank Fossils path get the same informational message; only
            // a non-blank path reaches the on-disk check.
            if (activeCollection == null || string.IsNullOrWhiteSpace(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this, "Select an available collection before opening Collection Explorer.", "Collection Explorer", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (!Directory.Exists(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this, "The active collection's Fossils folder is not currently available:\n\n" + fossilsFolder, "Collection Explorer", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // IsDisposed is tested as well as null because the field can still hold a window that
            // has already been closed and disposed.
            if (_collectionExplorer != null && !_collectionExplorer.IsDisposed)
            {
                // Reuse depends on the collection id alone; any other live explorer is closed
                // below.
                if (_collectionExplorer.CollectionId == activeCollection.Id)
                {
                    // The window is restored from minimized before BringToFront and Activate, so
                    // the reused window comes back in view.
                    if (_collectionExplorer.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        _collectionExplorer.WindowState = System.Windows.Forms.FormWindowState.Normal;

                    _collectionExplorer.BringToFront();
                    _collectionExplorer.Activate();
                    return;
                }

                // The old window is closed and the field cleared before the replacement is built,
                // so the field never names two windows.
                _collectionExplorer.Close();
                _collectionExplorer = null;
            }

            // The last two arguments are null here; ShowExplorerForMatrixSelection passes the
            // selected rows and status text in those same positions.
            handler.explorer = new CalteMex.Explorer.CollectionExplorerForm(activeCollection, fossilsFolder, sitesFolder, new Action<string>(handler.OpenCollectionPath), null, null);
            _collectionExplorer = handler.explorer;
            // The closed handler is attached before Show, so it is in place for the window's whole
            // life.
            handler.explorer.FormClosed += handler.OnExplorerClosed;
            handler.explorer.Show(this);
            SetStatus($"Collection Explorer opened: {activeCollection.DisplayName}");
        }

        /// <summary>
        /// Public entry point that calls the private opener below, which makes all the checks.
        /// </summary>
        public void OpenCollectionMatrixFromFeature()
        {
            OpenCollectionMatrix();
        }

        /// <summary>
        /// Uses the same checks and single-window rule as the explorer opener, keyed on
        /// _collectionMatrix.
        /// </summary>
        private void OpenCollectionMatrix()
        {
            CollectionMatrixHandler handler = new CollectionMatrixHandler();
            handler.owner = this;
            CalteMex.Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            string fossilsFolder = CalteMex.Collections.CollectionDataPathProvider.FossilsFolder;
            string sitesFolder = CalteMex.Collections.CollectionDataPathProvider.SitesFolder;

            if (activeCollection == null || string.IsNullOrWhiteSpace(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this, "Select an available collection before opening Collection Matrix.", "Collection Matrix", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (!Directory.Exists(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this, "The active collection's Fossils folder is not currently available:\n\n" + fossilsFolder, "Collection Matrix", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            if (_collectionMatrix != null && !_collectionMatrix.IsDisposed)
            {
                if (_collectionMatrix.CollectionId == activeCollection.Id)
                {
                    if (_collectionMatrix.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        _collectionMatrix.WindowState = System.Windows.Forms.FormWindowState.Normal;

                    _collectionMatrix.BringToFront();
                    _collectionMatrix.Activate();
                    return;
                }

                _collectionMatrix.Close();
                _collectionMatrix = null;
            }

            // Besides the path callback, the matrix gets two callbacks taking a list of paths and
            // a status text, the same signature as ShowExplorerForMatrixSelection and
            // ShowSearchForMatrixSelection.
            handler.matrix = new CalteMex.Explorer.CollectionMatrixForm(
                activeCollection,
                fossilsFolder,
                sitesFolder,
                new Action<string>(handler.OpenCollectionPath),
                new Action<IReadOnlyList<string>, string>(handler.OpenMatrixSelection),
                new Action<IReadOnlyList<string>, string>(handler.OpenMatrixSelectionAlternate));
            _collectionMatrix = handler.matrix;
            handler.matrix.FormClosed += handler.OnMatrixClosed;
            handler.matrix.Show(this);
            SetStatus($"Collection Matrix opened: {activeCollection.DisplayName}");
        }

        public void OpenSpecimenStructureManagerFromFeature()
        {
            OpenSpecimenStructureManager();
        }

        /// <summary>
        /// Unlike the other openers it reads no Sites folder: the manager is built from the
        /// collection and one callback.
        /// </summary>
        private void OpenSpecimenStructureManager()
        {
            ManagerOpenContext handler = new ManagerOpenContext();
            handler.owner = this;
            CalteMex.Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            string fossilsFolder = CalteMex.Collections.CollectionDataPathProvider.FossilsFolder;
            if (activeCollection == null || string.IsNullOrWhiteSpace(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this, "Select an available collection before opening Specimen Structure Manager.",
                    "Specimen Structure Manager", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (!Directory.Exists(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this, "The active collection's Fossils folder is not currently available:\n\n" + fossilsFolder,
                    "Specimen Structure Manager", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            if (_specimenStructureManager != null && !_specimenStructureManager.IsDisposed)
            {
                if (_specimenStructureManager.CollectionId == activeCollection.Id)
                {
                    if (_specimenStructureManager.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        _specimenStructureManager.WindowState = System.Windows.Forms.FormWindowState.Normal;

                    _specimenStructureManager.BringToFront();
                    _specimenStructureManager.Activate();
                    return;
                }

                _specimenStructureManager.Close();
                _specimenStructureManager = null;
            }

            // Only the collection and the specimen-opening callback are passed; the Fossils folder
            // is used for the checks above.
            handler.manager = new CalteMex.SpecimenStructures.SpecimenStructureManagerForm(activeCollection,
                new Action<string>(handler.OpenSpecimenFromFeature));
            _specimenStructureManager = handler.manager;
            handler.manager.FormClosed += handler.OnManagerClosed;
            handler.manager.Show(this);
            SetStatus($"Specimen Structure Manager opened: {activeCollection.DisplayName}");
        }

        /// <summary>
        /// Unlike OpenCollectionExplorer, this returns with no message when there is no collection,
        /// the Fossils path is blank or the row list is empty, and it does not check that the
        /// folder exists.
        /// </summary>
        private void ShowExplorerForMatrixSelection(IReadOnlyList<string> rows, string statusText)
        {
            CollectionExplorerHandler handler = new CollectionExplorerHandler();
            handler.owner = this;
            CalteMex.Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            string fossilsFolder = CalteMex.Collections.CollectionDataPathProvider.FossilsFolder;
            string sitesFolder = CalteMex.Collections.CollectionDataPathProvider.SitesFolder;
            if (activeCollection == null || string.IsNullOrWhiteSpace(fossilsFolder) || rows.Count == 0) return;
            // Any live explorer is closed, even one for the same collection, because the new
            // window must be seeded with these rows.
            if (_collectionExplorer != null && !_collectionExplorer.IsDisposed) { _collectionExplorer.Close(); _collectionExplorer = null; }
            handler.explorer = new CalteMex.Explorer.CollectionExplorerForm(activeCollection, fossilsFolder, sitesFolder, new Action<string>(handler.OpenCollectionPath), rows, statusText);
            _collectionExplorer = handler.explorer;
            handler.explorer.FormClosed += handler.OnExplorerClosed;
            handler.explorer.Show(this);
            // N0 formats the count with group separators and no decimals, so 1234 rows show as
            // 1,234 under an English culture.
            SetStatus($"Collection Explorer opened for Matrix selection: {rows.Count:N0} specimens");
        }

        /// <summary>
        /// Shows a modal search over the indexed records whose paths are in the given rows. An
        /// empty row list returns before any mode switch or indexing.
        /// </summary>
        private void ShowSearchForMatrixSelection(IReadOnlyList<string> rows, string statusText)
        {
            MatrixSearchContext context = new MatrixSearchContext();
            context.owner = this;
            if (rows.Count == 0) return;
            // Specimens mode is applied before indexing, so the search opens under that mode
            // whatever mode was active; if the switch is refused, no search opens.
            if (_currentKind != CollectionKind.Specimens) ApplyApplicationMode(CollectionKind.Specimens, false);
            if (_currentKind != CollectionKind.Specimens) return;
            // IndexRepositoryMetadata throws when the repository root is blank or missing; that
            // message is shown and no search opens.
            try { IndexRepositoryMetadata(); }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(this, ex.Message, "Collection Matrix", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return; }

            // Rows are normalized like the index keys and compared case-insensitively; blank
            // results are dropped. For example, C:\Coll\sub\..\a.json and c:\coll\a.json both
            // become one entry.
            context.pathSet = new HashSet<string>(rows.Select(NormalizePath).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
            // Only records already in _searchMetaByPath can match, so a selected file that failed
            // to parse during indexing is not in the results.
            List<CalteMex.Search.FossilSearchMeta> metas = _searchMetaByPath.Values.Where(context.IsInPathSet).ToList();
            // When no record matches, an informational message is shown and no search window
            // opens.
            if (metas.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "No currently indexed specimen records match this Matrix selection.", "Collection Matrix", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); return; }

            // The search is modal and disposed by the using declaration once ShowDialog returns.
            // The bulk-move and QR barcode actions are passed only when their checks pass,
            // otherwise null. ApplyResultsToMainFormOnClose is set to false, and the title carries
            // the matrix status text.
            using var seeded = new CalteMex.UI.CollectionSearchForm(
                metas,
                new Action<string>(context.OpenPath),
                false,
                CanBulkMoveLocations() ? new Action<IReadOnlyList<string>, IWin32Window>(context.ShowPathsDialog) : null,
                IsQrBarcodeAvailable() ? new Action<IReadOnlyList<string>, IWin32Window>(context.ShowPathsDialogAlternate) : null)
            { ApplyResultsToMainFormOnClose = false, Text = "Collection search — " + statusText };
            seeded.ShowDialog(this);
            // The count reported is the matched records, which can be smaller than the number of
            // rows passed in.
            SetStatus($"Collection Search closed for Matrix selection: {metas.Count:N0} specimens");
        }

        /// <summary>
        /// Returns an empty string for null or whitespace input, the full path when
        /// Path.GetFullPath accepts it, and otherwise the trimmed input. Relative paths are
        /// resolved against the process's current directory.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            try { return Path.GetFullPath(path); } catch { return path.Trim(); }
        }

        /// <summary>
        /// Reuse requires both the same collection id and the same preview mode: after a normal
        /// open, a call with proPreview true closes that window and opens a read-only one.
        /// </summary>
        private void OpenGraphicalCollection(bool proPreview = false)
        {
            GraphicalCollectionContext context = new GraphicalCollectionContext();
            context.owner = this;
            CalteMex.Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            string fossilsFolder = CalteMex.Collections.CollectionDataPathProvider.FossilsFolder;
            string sitesFolder = CalteMex.Collections.CollectionDataPathProvider.SitesFolder;

            if (activeCollection == null || string.IsNullOrWhiteSpace(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "Select an available collection before opening Graphical Collection.",
                    "Graphical Collection",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (!Directory.Exists(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "The active collection's Fossils folder is not currently available:\n\n" + fossilsFolder,
                    "Graphical Collection",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            if (_graphicalCollection != null && !_graphicalCollection.IsDisposed)
            {
                if (_graphicalCollection.CollectionId == activeCollection.Id && _graphicalCollection.IsReadOnlyPreview == proPreview)
                {
                    if (_graphicalCollection.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        _graphicalCollection.WindowState = System.Windows.Forms.FormWindowState.Normal;

                    _graphicalCollection.BringToFront();
                    _graphicalCollection.Activate();
                    return;
                }

                _graphicalCollection.Close();
                _graphicalCollection = null;
            }

            // In preview mode the open and compare callbacks are replaced by the two notice
            // methods, so those actions show a notice instead.
            context.graphical = new CalteMex.GraphicalCollection.GraphicalCollectionForm(
                activeCollection,
                fossilsFolder,
                sitesFolder,
                proPreview ? new Action<string>(context.ShowPreviewDisabledNotice) : new Action<string>(context.OpenPath),
                proPreview ? new Action<IReadOnlyList<string>>(context.ShowCompareDisabledNotice) : new Action<IReadOnlyList<string>>(context.ComparePaths),
                proPreview);
            _graphicalCollection = context.graphical;
            context.graphical.FormClosed += context.OnGraphicalClosed;
            context.graphical.Show(this);
            SetStatus(proPreview ? $"Graphical Collection Pro Preview opened: {activeCollection.DisplayName}" : $"Graphical Collection opened: {activeCollection.DisplayName}");
        }

        /// <summary>
        /// Makes the same collection and folder checks, but the rules manager is modal, kept in no
        /// field, and disposed once ShowDialog returns.
        /// </summary>
        private void OpenDataQualityRules(bool proPreview)
        {
            CalteMex.Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            string fossilsFolder = CalteMex.Collections.CollectionDataPathProvider.FossilsFolder;
            if (activeCollection == null || string.IsNullOrWhiteSpace(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this, "Select an available collection before opening Advanced Data Quality Rules.",
                    "Advanced Data Quality Rules", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (!Directory.Exists(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this, "The active collection's Fossils folder is not currently available:\n\n" + fossilsFolder,
                    "Advanced Data Quality Rules", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            using var form = new CalteMex.DataQuality.DataQualityRuleManagerForm(activeCollection, fossilsFolder, proPreview);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Uses the single-window rule on _analyticsDashboard; the final false argument opens the
        /// dashboard in its normal mode, as opposed to the read-only preview.
        /// </summary>
        private void OpenCollectionAnalytics()
        {
            AnalyticsDashboardContext context = new AnalyticsDashboardContext();
            context.owner = this;
            CalteMex.Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            string fossilsFolder = CalteMex.Collections.CollectionDataPathProvider.FossilsFolder;
            string sitesFolder = CalteMex.Collections.CollectionDataPathProvider.SitesFolder;

            if (activeCollection == null || string.IsNullOrWhiteSpace(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "Select an available collection before opening Collection Analytics.",
                    "Collection Analytics & Health",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (!Directory.Exists(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "The active collection's Fossils folder is not currently available:\n\n" + fossilsFolder,
                    "Collection Analytics & Health",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            if (_analyticsDashboard != null && !_analyticsDashboard.IsDisposed)
            {
                if (_analyticsDashboard.CollectionId == activeCollection.Id)
                {
                    if (_analyticsDashboard.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        _analyticsDashboard.WindowState = System.Windows.Forms.FormWindowState.Normal;

                    _analyticsDashboard.BringToFront();
                    _analyticsDashboard.Activate();
                    return;
                }

                _analyticsDashboard.Close();
                _analyticsDashboard = null;
            }

            context.dashboard = new CalteMex.Analytics.CollectionAnalyticsDashboardForm(activeCollection, fossilsFolder, sitesFolder,
                new Action<string>(context.OpenCollectionPath), false);
            _analyticsDashboard = context.dashboard;
            context.dashboard.FormClosed += context.OnDashboardClosed;
            context.dashboard.Show(this);
            SetStatus("Analyzing collection: " + activeCollection.DisplayName);
        }

        /// <summary>
        /// The same checks as the normal dashboard, but the message separates the path with
        /// Environment.NewLine instead of a bare newline.
        /// </summary>
        private void OpenCollectionAnalyticsPreview()
        {
            CalteMex.Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            string fossilsFolder = CalteMex.Collections.CollectionDataPathProvider.FossilsFolder;
            string sitesFolder = CalteMex.Collections.CollectionDataPathProvider.SitesFolder;

            if (activeCollection == null || string.IsNullOrWhiteSpace(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "Select an available collection before previewing Collection Analytics.",
                    "Collection Analytics & Health — Pro Preview",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (!System.IO.Directory.Exists(fossilsFolder))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "The active collection's Fossils folder is not currently available:" + Environment.NewLine + Environment.NewLine + fossilsFolder,
                    "Collection Analytics & Health — Pro Preview",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Always a fresh read-only instance — never reuses or replaces the normal dashboard's _analyticsDashboard.
            CalteMex.Analytics.CollectionAnalyticsDashboardForm preview = new CalteMex.Analytics.CollectionAnalyticsDashboardForm(
                activeCollection, fossilsFolder, sitesFolder, _ => { }, true);
            preview.Show(this);
            SetStatus("Pro Preview: analyzing collection read-only — " + activeCollection.DisplayName);
        }

        /// <summary>
        /// Depends on _currentRepositoryRoot being set and present on disk rather than on the
        /// active collection, and shows any exception thrown while opening as an error message.
        /// </summary>
        private void OpenAllFossilsMap()
        {
            try
            {
                string repositoryRoot = _currentRepositoryRoot;
                if (string.IsNullOrWhiteSpace(repositoryRoot) || !Directory.Exists(repositoryRoot))
                {
                    System.Windows.Forms.MessageBox.Show(
                        this,
                        "Le dossier du dépôt de la collection active est indisponible. Vérifiez la collection dans le gestionnaire de collections.",
                        "Map (Taxon + SiteCode)",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                // A new map is built only when none exists or the old one is disposed; otherwise
                // the existing window is reused without comparing its root to the current one.
                if (_allFossilsMap == null || _allFossilsMap.IsDisposed)
                {
                    _allFossilsMap = new CalteMex.UI.AllFossilsMapForm(repositoryRoot);
                    // The closed handler is attached only when the map is created, so reusing the
                    // window never subscribes it twice.
                    _allFossilsMap.FormClosed += OnAllFossilsMapClosed;
                }

                // Show is called only for a map that is not yet visible; the remaining calls cover
                // both a new map and a reused one.
                if (!_allFossilsMap.Visible)
                    _allFossilsMap.Show(this);
                _allFossilsMap.BringToFront();
                _allFossilsMap.Activate();
                SetStatus("Map form opened.");
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this, ex.Message, "Map", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Adds search metadata for each JSON file under the repository root that is not yet in
        /// _searchMetaByPath. Existing entries are skipped, so edited files are not re-read. A file
        /// that fails is left out and is tried again on the next call.
        /// </summary>
        private void IndexRepositoryMetadata()
        {
            if (string.IsNullOrWhiteSpace(_currentRepositoryRoot) || !Directory.Exists(_currentRepositoryRoot))
                throw new InvalidOperationException("Repository root invalide (_currentRepositoryRoot).");

            // The recursive search takes every .json file in all subfolders, and each path is made
            // full so that keys match those built by NormalizePath.
            foreach (string file in Directory.EnumerateFiles(_currentRepositoryRoot, "*.json", SearchOption.AllDirectories))
            {
                string fullPath = Path.GetFullPath(file);
                if (_searchMetaByPath.ContainsKey(fullPath)) continue;
                try
                {
                    string jsonText = File.ReadAllText(fullPath, Encoding.UTF8);
                    // The entry is stored before RefreshIndexInfo runs, so RefreshIndexInfo is
                    // reached only when FromJson succeeded. If RefreshIndexInfo then throws, the
                    // entry stays in the dictionary.
                    _searchMetaByPath[fullPath] = CalteMex.Search.FossilSearchMeta.FromJson(fullPath, jsonText);
                    RefreshIndexInfo(fullPath, jsonText);
                }
                catch { }
            }
        }
    }
}
