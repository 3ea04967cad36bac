using System.Text.Json;
using CalteMex.Distribution;
using CalteMex.Licensing;
using CalteMex.LocationTracking;
using CalteMex.UI;
using DataQualityForms;
using CalteMex.Help.Core;

namespace CalteMex
{
    /// <summary>
    /// Members the other MainForm pieces call and no piece declared: the menu command registry,
    /// the sort menu, the folder and profile-name sequences (built on the iterators of
    /// MainForm.20) and the window title and status texts.
    /// </summary>
    public partial class MainForm : Form
    {
        #region Menu commands

        /// <summary>
        /// Creates a menu item and registers it under its command key, so UpdateMenuCommands
        /// updates the File menu entry and the context-menu entry of one command together.
        /// </summary>
        private ToolStripMenuItem CreateMenuCommand(string key, string text, string? glyph, EventHandler handler)
        {
            var item = new ToolStripMenuItem(text, RenderGlyph(glyph), handler) { Tag = key };
            if (!_menuCommandBindings.TryGetValue(key, out List<ToolStripMenuItem>? items))
            {
                items = new List<ToolStripMenuItem>();
                _menuCommandBindings[key] = items;
            }
            items.Add(item);
            return item;
        }

        /// <summary>
        /// A null visible or tool tip leaves that property as it is.
        /// </summary>
        private void UpdateMenuCommands(string key, bool enabled, bool? visible, string text, string? toolTip)
        {
            if (!_menuCommandBindings.TryGetValue(key, out List<ToolStripMenuItem>? items))
                return;

            foreach (ToolStripMenuItem item in items)
            {
                item.Enabled = enabled;
                if (visible.HasValue)
                    item.Visible = visible.Value;
                if (!string.IsNullOrEmpty(text))
                    item.Text = text;
                if (toolTip != null)
                    item.ToolTipText = ToolTipTextFormatter.Wrap(toolTip, 72);
            }
        }

        /// <summary>
        /// Draws a menu glyph (a symbol or one or two letters) into a 16 x 16 image. A blank glyph
        /// gives no image.
        /// </summary>
        private static Image? RenderGlyph(string? glyph)
        {
            if (string.IsNullOrWhiteSpace(glyph))
                return null;

            var bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var font = new Font("Segoe UI Symbol", glyph.Length > 1 ? 6.5f : 9f, FontStyle.Bold, GraphicsUnit.Point))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.Clear(Color.Transparent);
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                graphics.DrawString(glyph, font, SystemBrushes.MenuText, new RectangleF(0, 0, 16, 16), format);
            }
            return bitmap;
        }

        #endregion

        #region Sort menu

        /// <summary>
        /// Refills "Sort index" with the modes of the current kind. The current mode is checked.
        /// </summary>
        private void BuildSortMenu()
        {
            if (_miSortRoot == null)
                return;

            NormalizeSortMode();
            _miSortRoot.DropDownItems.Clear();
            var modes = _currentKind == CollectionKind.Specimens
                ? new[]
                {
                    (SortMode.SpecimenInventoryAsc, "Inventory number (A → Z)"),
                    (SortMode.SpecimenTaxonAsc, "Taxon (A → Z)"),
                    (SortMode.SpecimenFileNameAsc, "File name (A → Z)"),
                    (SortMode.SpecimenLastModifiedDesc, "Last modified (newest first)"),
                    (SortMode.SpecimenLastModifiedAsc, "Last modified (oldest first)")
                }
                : new[]
                {
                    (SortMode.SiteNameAsc, "Site name (A → Z)"),
                    (SortMode.SiteStratigraphyAsc, "Lithostratigraphy (A → Z)"),
                    (SortMode.SiteFileNameAsc, "File name (A → Z)"),
                    (SortMode.SiteLastModifiedDesc, "Last modified (newest first)"),
                    (SortMode.SiteLastModifiedAsc, "Last modified (oldest first)")
                };

            foreach ((SortMode mode, string text) in modes)
            {
                var closure = new SortMenuClosure { Owner = this, mode = mode, text = text };
                var item = new ToolStripMenuItem(text) { Checked = _currentSortMode == mode, Tag = mode };
                item.Click += closure.ApplySortMode;
                _miSortRoot.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// Orders index entries by the current sort mode; equal keys fall back to the file name.
        /// </summary>
        private int CompareEntries(IndexInfo x, IndexInfo y)
        {
            int result = _currentSortMode switch
            {
                SortMode.SpecimenInventoryAsc or SortMode.SiteNameAsc => CompareIgnoreCase(x.DisplayLine1, y.DisplayLine1),
                SortMode.SpecimenTaxonAsc or SortMode.SiteStratigraphyAsc => CompareIgnoreCase(x.DisplayLine2, y.DisplayLine2),
                SortMode.SpecimenLastModifiedDesc or SortMode.SiteLastModifiedDesc => y.LastWriteTimeUtc.CompareTo(x.LastWriteTimeUtc),
                SortMode.SpecimenLastModifiedAsc or SortMode.SiteLastModifiedAsc => x.LastWriteTimeUtc.CompareTo(y.LastWriteTimeUtc),
                _ => 0
            };
            return result != 0 ? result : CompareIgnoreCase(x.FileName, y.FileName);
        }

        #endregion

        #region Folder and profile sequences

        /// <summary>The folders a relative resource name is tried against (see AncestorDirectoryEnumerable).</summary>
        private IEnumerable<string> GetSiteFilePaths() => new AncestorDirectoryEnumerable(-2) { Owner = this };

        private static string GetSettingsFilePath(string folder)
            => Path.Combine(folder, Path.GetFileName(CalteMexPaths.SettingsFilePath));

        private IEnumerable<string> GetMatchingCandidates(string candidate)
            => new CandidatePathResolver(-2) { Owner = this, Candidate = candidate };

        /// <summary>The dropdown folder candidates.</summary>
        private IEnumerable<string> GetSiteFileNames() => new DropdownFolderEnumerable(-2);

        /// <summary>The geology folder candidates.</summary>
        private IEnumerable<string> GetRecordFileNames() => new GeologyFolderEnumerable(-2);

        private IEnumerable<string> GetDropdownProfileNames() => new SpecimenNameEnumerable(-2) { Owner = this };

        private IEnumerable<string> GetGeologyProfileNames() => new GeologyProfileNamesIterator(-2) { Owner = this };

        /// <summary>
        /// Names (without extension) of the taxonomy profile files in the taxonomy folders.
        /// </summary>
        private IEnumerable<string> GetTaxonomyProfileNames()
        {
            foreach (string folder in GetDistinctPaths(EnumerateTaxonomyFolders()))
            {
                foreach (string file in new JsonFileEnumerator(-2) { RootPath = folder })
                    yield return Path.GetFileNameWithoutExtension(file);
            }
        }

        private static IEnumerable<string> ScanObjectValues(object source, HashSet<string> names, int depth)
            => new ObjectValueIterator(-2) { Source = source, NameFilter = names, Depth = depth };

        private static IEnumerable<string> ScanJsonValues(JsonElement element, HashSet<string> names)
            => new JsonPropertyValueIterator(-2) { Element = element, PropertyNames = names };

        #endregion

        #region Window title and status

        private void RefreshCollectionView() => RefreshAllIndicators();

        private string BuildCollectionStatusText()
        {
            Collections.CollectionDefinition? active = _collectionContext.ActiveCollection;
            if (active == null)
                return "No active collection — use Collection Manager to select or create one";

            string kind = _currentKind == CollectionKind.Specimens ? "Specimens" : "Sites";
            string access = _activeCollectionAccess.IsReadOnly ? " — Read-only" : _activeCollectionAccess.IsAvailable ? string.Empty : " — Unavailable";
            return "Active collection: " + active.DisplayName + " — " + kind + access;
        }

        private void UpdateWindowTitle()
        {
            Collections.CollectionDefinition? active = _collectionContext.ActiveCollection;
            string kind = _currentKind == CollectionKind.Specimens ? "Specimens" : "Sites";
            string title = active == null ? "CalteMex — " + kind : "CalteMex — " + active.DisplayName + " — " + kind;
            Text = _activeCollectionAccess.IsReadOnly ? title + " [Read-only]" : title;
        }

        /// <summary>
        /// An activated document window becomes the target of the record commands, and its file is
        /// shown in the status bar.
        /// </summary>
        private void UpdateCommandLocation(Form child)
        {
            string? path = child.GetType().GetProperty("LoadedPath")?.GetValue(child) as string;
            if (!string.IsNullOrWhiteSpace(path))
                SetStatus(path);
            UpdateRecordActions(null, true);
        }

        #endregion
        #region Collection windows and location tools

        /// <summary>Mass moves need their feature and a writable collection.</summary>
        private bool CanBulkMoveLocations()
            => FeatureManager.IsAvailable(CalteMexFeature.MassCollectionReorganization) && CanModifyActiveCollection;

        private static bool IsQrBarcodeAvailable()
            => FeatureManager.IsAvailable(CalteMexFeature.QrBarcodeTracking);

        /// <summary>
        /// Returns the active collection's paths, or null after telling the user that an available
        /// collection is needed.
        /// </summary>
        private Collections.CollectionPaths? GetAvailableCollectionPaths(string title)
        {
            RefreshActiveCollection();
            Collections.CollectionPaths? paths = _collectionContext.Paths;
            if (paths == null || !IsActiveCollectionAvailable)
            {
                MessageBox.Show(this, "Select an available collection before opening " + title + ".", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            return paths;
        }

        private void PrintQrStickers(IEnumerable<string> paths, IWin32Window owner)
        {
            using var form = new global::DataQualityForms.QrStickerForm(paths.ToList(), _collectionContext.ActiveCollection);
            form.ShowDialog(owner ?? this);
        }

        /// <summary>
        /// Opens the reorganization workflow, seeded with the given specimens when there are any.
        /// Specimen metadata is re-indexed afterwards, since moves change it.
        /// </summary>
        private void ReorganizeSpecimenLocations(IEnumerable<string>? specimenPaths, IWin32Window? owner)
        {
            Collections.CollectionPaths? paths = GetAvailableCollectionPaths("Collection Reorganization");
            if (paths == null)
                return;

            using var form = new CollectionReorganizationForm(paths, IsActiveCollectionReadOnly || !CalteMexLicenseSession.Current.CanModify, specimenPaths);
            form.ShowDialog(owner ?? this);
            _searchMetaByPath.Clear();
            IndexRepositoryMetadata();
        }

        /// <summary>The Pro Preview of the reorganization workflow: read-only.</summary>
        private void OpenCollectionReorganization()
        {
            Collections.CollectionPaths? paths = GetAvailableCollectionPaths("Collection Reorganization");
            if (paths == null)
                return;

            using var form = new CollectionReorganizationForm(paths, true);
            form.ShowDialog(this);
        }

        private void OpenCollectionLocations()
        {
            Collections.CollectionPaths? paths = GetAvailableCollectionPaths("Collection Location Manager");
            if (paths == null)
                return;

            using var form = new CollectionLocationManagerForm(paths, IsActiveCollectionReadOnly || !CalteMexLicenseSession.Current.CanModify);
            form.ShowDialog(this);
        }

        /// <summary>The preview opens the inventory manager read-only.</summary>
        private void OpenInventoryManager(bool proPreview)
        {
            Collections.CollectionPaths? paths = GetAvailableCollectionPaths("Inventory Manager");
            if (paths == null)
                return;

            using var form = new CalteMex.Inventory.InventoryManagerForm(paths, proPreview || IsActiveCollectionReadOnly || !CalteMexLicenseSession.Current.CanModify, LoadFileIfExists);
            form.ShowDialog(this);
        }

        private void OpenLoanManager()
        {
            Collections.CollectionPaths? paths = GetAvailableCollectionPaths("Loan Manager");
            if (paths == null)
                return;

            using var form = new LoanManagerForm(paths, new CollectionLocationStore(paths).Load(), null, null, IsActiveCollectionReadOnly || !CalteMexLicenseSession.Current.CanModify);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Opens (or focuses) the work dashboard of the user's profile; its shortcuts lead to the
        /// loans, exhibitions, inventory, locations, analytics and explorer windows.
        /// </summary>
        private void OpenWorkDashboard()
        {
            Collections.CollectionPaths? paths = GetAvailableCollectionPaths("Profile Work Dashboard");
            if (paths == null)
                return;

            if (_profileWorkDashboard != null && !_profileWorkDashboard.IsDisposed)
            {
                _profileWorkDashboard.BringToFront();
                _profileWorkDashboard.Activate();
                return;
            }

            UserPreferences prefs = PreferencesStore.LoadOrDefault();
            ProfileDefinition profile = ProfileCatalog.FindBuiltIn(prefs.ProfileId) ?? ProfileCatalog.GetBuiltIn(prefs.Profile);
            var handlers = new DashboardHandlers { Owner = this };
            var actions = new global::DataQualityForms.NavigationActions
            {
                OpenLoans = handlers.RunAoAction,
                OpenExhibitions = handlers.ShowExhibitionManager,
                OpenInventory = handlers.ToggleDashboardView,
                OpenLocations = OpenCollectionLocations,
                OpenAnalytics = handlers.ShowCollectionAnalytics,
                OpenCollectionExplorer = OpenCollectionExplorer
            };
            handlers.dashboard = new WorkDashboardForm(paths, profile, actions, IsActiveCollectionReadOnly || !CalteMexLicenseSession.Current.CanModify);
            _profileWorkDashboard = handlers.dashboard;
            handlers.dashboard.FormClosed += handlers.ClearProfileDashboardOnClose;
            handlers.dashboard.Show(this);
        }

        private sealed class CollectionExplorerHandler
        {
            public MainForm owner;
            public CalteMex.Explorer.CollectionExplorerForm explorer;

            internal void OpenCollectionPath(string path) => owner.LoadFileIfExists(path);

            internal void OnExplorerClosed(object? sender, FormClosedEventArgs e)
            {
                if (owner._collectionExplorer == explorer)
                    owner._collectionExplorer = null;
            }
        }

        private sealed class CollectionExplorerFormHandler
        {
            public MainForm owner;
            public CalteMex.Explorer.CollectionExplorerForm explorer;

            internal void OpenCollectionPath(string path) => owner.LoadFileIfExists(path);

            internal void OnExplorerFormClosed(object? sender, FormClosedEventArgs e)
            {
                if (owner._collectionExplorer == explorer)
                    owner._collectionExplorer = null;
            }
        }

        private sealed class CollectionMatrixHandler
        {
            public MainForm owner;
            public CalteMex.Explorer.CollectionMatrixForm matrix;

            internal void OpenCollectionPath(string path) => owner.LoadFileIfExists(path);

            /// <summary>A matrix cell's specimens shown in the Collection Explorer.</summary>
            internal void OpenMatrixSelection(IReadOnlyList<string> rows, string statusText) => owner.ShowExplorerForMatrixSelection(rows, statusText);

            /// <summary>A matrix cell's specimens shown in the Collection search.</summary>
            internal void OpenMatrixSelectionAlternate(IReadOnlyList<string> rows, string statusText) => owner.ShowSearchForMatrixSelection(rows, statusText);

            internal void OnMatrixClosed(object? sender, FormClosedEventArgs e)
            {
                if (owner._collectionMatrix == matrix)
                    owner._collectionMatrix = null;
            }
        }

        private sealed class ManagerOpenContext
        {
            public MainForm owner;
            public CalteMex.SpecimenStructures.SpecimenStructureManagerForm manager;

            internal void OpenSpecimenFromFeature(string path) => owner.LoadFileIfExists(path);

            internal void OnManagerClosed(object? sender, FormClosedEventArgs e)
            {
                if (owner._specimenStructureManager == manager)
                    owner._specimenStructureManager = null;
            }
        }

        private sealed class MatrixSearchContext
        {
            public MainForm owner;
            public HashSet<string> pathSet;

            internal bool IsInPathSet(CalteMex.Search.FossilSearchMeta meta) => pathSet.Contains(NormalizePath(meta.Path));

            internal void OpenPath(string path) => owner.OpenFile(path);

            /// <summary>Mass move of the selected specimens.</summary>
            internal void ShowPathsDialog(IReadOnlyList<string> paths, IWin32Window window) => owner.ReorganizeSpecimenLocations(paths, window);

            /// <summary>QR stickers for the selected specimens.</summary>
            internal void ShowPathsDialogAlternate(IReadOnlyList<string> paths, IWin32Window window) => owner.PrintQrStickers(paths, window);
        }

        private sealed class GraphicalCollectionContext
        {
            public MainForm owner;
            public CalteMex.GraphicalCollection.GraphicalCollectionForm graphical;

            internal void OpenPath(string path) => owner.LoadFileIfExists(path);

            internal void ComparePaths(IReadOnlyList<string> paths) => owner.OpenComparisonViews(paths);

            internal void ShowPreviewDisabledNotice(string path)
                => MessageBox.Show(graphical, "Opening specimen records is disabled in the Graphical Collection Pro Preview.", "Graphical Collection — Pro Preview", MessageBoxButtons.OK, MessageBoxIcon.Information);

            internal void ShowCompareDisabledNotice(IReadOnlyList<string> paths)
                => MessageBox.Show(graphical, "Comparing specimens is disabled in the Graphical Collection Pro Preview.", "Graphical Collection — Pro Preview", MessageBoxButtons.OK, MessageBoxIcon.Information);

            internal void OnGraphicalClosed(object? sender, FormClosedEventArgs e)
            {
                if (owner._graphicalCollection == graphical)
                    owner._graphicalCollection = null;
            }
        }

        private sealed class AnalyticsDashboardContext
        {
            public MainForm owner;
            public CalteMex.Analytics.CollectionAnalyticsDashboardForm dashboard;

            internal void OpenCollectionPath(string path) => owner.LoadFileIfExists(path);

            internal void OnDashboardClosed(object? sender, FormClosedEventArgs e)
            {
                if (owner._analyticsDashboard == dashboard)
                    owner._analyticsDashboard = null;
            }
        }

        #endregion
    }
}
