using System.Text.Json;
using CalteMex.Distribution;
using CalteMex.Licensing;
using CalteMex.LocationTracking;
using CalteMex.UI;
using DataQualityForms;
using CalteMex.Collections;
using TaxonomyImpact;

namespace CalteMex
{
    /// <summary>
    /// The menu command registry, the sort menu, the folder and profile-name sequences and the
    /// window title and status texts.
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
                OpenCollectionExplorer = OpenCollectionExplorer,
                OpenWorkItem = OpenWorkItemRecord
            };
            handlers.dashboard = new WorkDashboardForm(paths, profile, actions, IsActiveCollectionReadOnly || !CalteMexLicenseSession.Current.CanModify);
            _profileWorkDashboard = handlers.dashboard;
            handlers.dashboard.FormClosed += handlers.ClearProfileDashboardOnClose;
            handlers.dashboard.Show(this);
        }

        /// <summary>
        /// Opens the record of a work item and, once its window is shown, moves to the item's
        /// panel (TargetPathActivator).
        /// </summary>
        private void OpenWorkItemRecord(WorkItem item)
        {
            string? path = item?.SourceRecordPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show(this, "The record of this work item could not be found.", "Profile Work Dashboard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            LoadFileIfExists(path);
            var activator = new TargetPathActivator { Owner = this, targetPath = Path.GetFullPath(path), item = item };
            BeginInvoke(new Action(activator.ActivateTargetForm));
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
        #region Dialog states and matchers

        /// <summary>State of the "Select site" dialog: the search box filters the list as typed.</summary>
        private sealed class ChoiceSearchDialogState
        {
            public List<ChoiceItem> choices;
            public Form dlg;
            public TextBox txtSearch;
            public ListBox lst;

            /// <summary>Shows the choices whose text contains the filter, ignoring case; the first is selected.</summary>
            internal void ApplyFilter(string filter)
            {
                string text = (filter ?? string.Empty).Trim();
                lst.BeginUpdate();
                try
                {
                    lst.Items.Clear();
                    foreach (ChoiceItem choice in choices)
                    {
                        if (text.Length == 0 || choice.DisplayText.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                            lst.Items.Add(choice);
                    }
                    if (lst.Items.Count > 0)
                        lst.SelectedIndex = 0;
                }
                finally
                {
                    lst.EndUpdate();
                }
            }

            internal void OnSearchTextChanged(object sender, EventArgs e) => ApplyFilter(txtSearch.Text);

            internal void OnItemChosen(object sender, EventArgs e)
            {
                if (lst.SelectedItem is ChoiceItem)
                {
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                }
            }
        }

        /// <summary>OK keeps the dialog open until a non-blank inventory number is entered.</summary>
        private sealed class InventoryNumberDialogState : RequiredTextDialogState
        {
            public InventoryNumberDialogState() => emptyMessage = "Please enter an inventory number.";
        }

        /// <summary>OK keeps the dialog open, showing emptyMessage, until a non-blank text is entered.</summary>
        private class RequiredTextDialogState
        {
            public Form dlg;
            public TextBox txt;
            public string emptyMessage;
            public string result;

            internal void OnOkClicked(object sender, EventArgs e)
            {
                string value = (txt.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    MessageBox.Show(dlg, emptyMessage, dlg.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txt.Focus();
                    return;
                }
                result = value;
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();
            }
        }

        /// <summary>A root property is a rank list when its name is a rank name and its value an array.</summary>
        private sealed class RankArrayPropertyMatcher
        {
            public string[] rankNames;

            internal bool IsArrayRankProperty(JsonProperty property)
                => property.Value.ValueKind == JsonValueKind.Array
                   && rankNames.Any(rank => rank.Equals(property.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Matches dropdown profile names against the formation typed for a site.</summary>
        private sealed class FormationMatcher
        {
            public string formation;

            internal bool IsFormationEqual(string profile)
                => string.Equals(profile?.Trim(), formation, StringComparison.CurrentCultureIgnoreCase);

            /// <summary>Either name contains the other, ignoring case.</summary>
            internal bool IsFormationRelated(string profile)
                => !string.IsNullOrWhiteSpace(profile)
                   && (profile.IndexOf(formation, StringComparison.CurrentCultureIgnoreCase) >= 0
                       || formation.IndexOf(profile.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        private sealed class ProfileSelectionMatcher
        {
            public string selectedDropdownProfile;
            public string selectedGeologyProfile;

            internal bool MatchesDropdownProfile(string profile)
                => string.Equals(profile?.Trim(), selectedDropdownProfile, StringComparison.CurrentCultureIgnoreCase);

            internal bool MatchesGeologyProfile(CalteMex.Geology.Persistence.GeologyProfileFileInfo profile)
                => string.Equals(profile.ProfileName, selectedGeologyProfile, StringComparison.CurrentCultureIgnoreCase);
        }

        #endregion
        #region Deferred startup and catalogue builders

        /// <summary>
        /// The startup work that waits until the main window is shown: the collection state
        /// prompt, the deferred indexing summary, the recovery check, the demo guidance and the
        /// automatic update check.
        /// </summary>
        private sealed class DeferredRefresh
        {
            public MainForm owner;
            public object refreshResult;

            internal void RunDeferredRefresh()
            {
                if (owner.IsDisposed || owner.Disposing)
                    return;

                owner.HandleStartupCollectionState();
                owner.ShowDeferredIndexSummary();
                owner.CheckRecordRecoveryOnStartup();
                owner.StartDemoGuidanceTimer();
                _ = owner.RunAutomaticUpdateCheckAsync();
            }
        }

        /// <summary>Builds the image catalogue pages for the captured selection.</summary>
        private sealed class PathsOptionsBuilder
        {
            public IReadOnlyList<string> paths;
            public CompositeOptions options;

            internal SpecimenCompositeBuildResult BuildPathsOptions() => CatalogueComposer.SaveCatalogue(paths, options);
        }

        /// <summary>Builds the Word catalogue made of rendered pages.</summary>
        private sealed class ExternalPathsBuilder
        {
            public IReadOnlyList<string> paths;
            public CompositeOptions options;

            internal SpecimenCompositeBuildResult BuildExternalPaths() => global::PhoneScanner.CatalogueRenderer.RenderCatalogueDocument(paths, options);
        }

        /// <summary>Builds the editable Word catalogue document.</summary>
        private sealed class EditableWordCatalogueState
        {
            public IReadOnlyList<string> paths;
            public CompositeOptions options;

            internal SpecimenCompositeBuildResult BuildExternalPathsS() => global::PhoneScanner.SpecimenCatalogueWriter.BuildWordCatalogue(paths, options);
        }

        #endregion
        #region Collection restore

        /// <summary>
        /// Before a restore (or any operation that replaces collection files) the open documents
        /// are saved or discarded and every collection window is closed. False cancels it.
        /// </summary>
        private bool CanProceedWithRestore(string actionDescription)
            => ConfirmPendingChangesBeforeSwitch(actionDescription) && CloseCollectionWindows();

        /// <summary>
        /// A registered collection of that name may be replaced only after its windows are
        /// released, when it is the active one.
        /// </summary>
        private bool CanReplaceCollectionByName(string collectionName)
        {
            CollectionDefinition? active = _collectionContext.ActiveCollection;
            if (active == null || !string.Equals(active.DisplayName, collectionName, StringComparison.CurrentCultureIgnoreCase))
                return true;
            return CanProceedWithRestore("replacing the collection '" + collectionName + "'");
        }

        /// <summary>Replacing the active collection first releases its open windows.</summary>
        private bool CanReplaceActiveCollection(CollectionDefinition collection)
        {
            CollectionDefinition? active = _collectionContext.ActiveCollection;
            if (active == null || collection == null || active.Id != collection.Id)
                return true;
            return CanProceedWithRestore("replacing the active collection");
        }

        private void RestoreCollectionBackup()
        {
            if (!RequireModifyLicense("restore a collection backup"))
                return;

            Guid? previousActiveId = _collectionCatalog.ActiveCollectionId;
            try
            {
                using var form = new CalteMex.Collections.Backup.CollectionRestoreForm(_collectionCatalog, _collectionStore, _collectionContext, _collectionContext.ActiveCollection, CanProceedWithRestore, CanReplaceActiveCollection);
                form.ShowDialog(this);
                if (form.Result != null)
                {
                    ApplyRestoreResult(form.Result, previousActiveId);
                    SetStatus("Collection restored: " + form.Result.RestoredCollection?.DisplayName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The collection could not be restored." + Environment.NewLine + Environment.NewLine + ex.Message, "Restore Collection", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// After a restore the collection menu is rebuilt. When the active collection changed or
        /// its data were replaced, the window switches to it again so every view reloads.
        /// </summary>
        private void ApplyRestoreResult(CalteMex.Collections.Backup.CollectionRestoreResult? result, Guid? previousActiveCollectionId)
        {
            RebuildCollectionMenu();
            CollectionDefinition? active = _collectionCatalog.ActiveCollection;
            bool activeReplaced = result != null && active != null && result.ReplacedExistingCollection && result.RestoredCollectionId == active.Id;
            if (active?.Id != previousActiveCollectionId || activeReplaced)
            {
                SwitchActiveCollection(active, null, true);
            }
            else
            {
                RefreshCollectionView();
            }
        }

        #endregion
        #region Licence, help menu and scanners

        /// <summary>
        /// The licence agreement of this build (the FREE edition), shown at first start and from
        /// the About box.
        /// </summary>
        internal static string LicenseText()
        {
            return string.Join(Environment.NewLine, new[]
            {
                "CalteMex FREE — Licence Agreement (version " + CurrentLicenseVersion + ")",
                string.Empty,
                "1. Use. You may install and use CalteMex FREE on any number of computers for personal, educational and non-commercial collection management.",
                "2. Your data. Collection records, images and documents you create remain yours. CalteMex stores them as files in the folders you choose.",
                "3. Editions. Features marked PRO or Institutional are not licensed in the FREE edition. Their previews are read-only.",
                "4. Restrictions. You may not sell, rent or sublicense CalteMex, nor remove its notices.",
                "5. No warranty. CalteMex is provided \"as is\", without warranty of any kind. Keep backups of your collection data.",
                "6. Liability. In no event shall the authors be liable for any loss of data or other damage arising from the use of CalteMex.",
                string.Empty,
                "By choosing Accept you agree to these terms."
            });
        }

        /// <summary>
        /// Shows an agreement text. Acceptance goes through the licence acceptance window (OK means
        /// accepted); otherwise the text is shown with a single Close.
        /// </summary>
        private DialogResult ShowAgreementDialog(string text, bool requireAcceptance)
        {
            if (requireAcceptance)
            {
                using var acceptance = new global::App.Dialogs.LicenseAcceptanceForm(text);
                return acceptance.ShowDialog(this);
            }

            using var dialog = new Form
            {
                Text = "CalteMex — Licence Agreement",
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(640, 480)
            };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            buttons.Controls.Add(close);
            dialog.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = text });
            dialog.Controls.Add(buttons);
            dialog.AcceptButton = close;
            dialog.CancelButton = close;
            return dialog.ShowDialog(this);
        }

        private void ShowLicenseAgreement() => ShowAgreementDialog(LicenseText(), false);

        /// <summary>
        /// Refills the Resources menu from the saved resource links, grouped by category, followed
        /// by the command that opens the resources manager.
        /// </summary>
        private void PopulateResourcesMenu(ToolStripMenuItem resources)
        {
            resources.DropDownItems.Clear();
            IReadOnlyList<CalteMex.OnlineResources.OnlineResourceLink> links;
            try
            {
                links = global::PhoneScanner.OnlineResourceStore.LoadLinks();
            }
            catch
            {
                links = global::PhoneScanner.OnlineResourceStore.DefaultLinks();
            }

            foreach (var category in links.Where(link => link.Enabled)
                         .OrderBy(link => link.SortOrder)
                         .GroupBy(link => string.IsNullOrWhiteSpace(link.Category) ? "Other" : link.Category.Trim(), StringComparer.CurrentCultureIgnoreCase))
            {
                var categoryItem = new ToolStripMenuItem(category.Key);
                foreach (var link in category)
                {
                    var context = new LinkMenuContext { Owner = this, link = link };
                    categoryItem.DropDownItems.Add(new ToolStripMenuItem(link.Name, null, context.OpenLink) { ToolTipText = ToolTipTextFormatter.Wrap(link.Description, 72) });
                }
                resources.DropDownItems.Add(categoryItem);
            }

            if (resources.DropDownItems.Count > 0)
                resources.DropDownItems.Add(new ToolStripSeparator());
            var handler = new MenuItemHandler { Owner = this, root = resources };
            resources.DropDownItems.Add(new ToolStripMenuItem("Manage resources...", null, handler.OnMenuItemClick));
        }

        /// <summary>The resources manager; the menu is rebuilt after it closes.</summary>
        private void OpenResourcesManager(ToolStripMenuItem root)
        {
            using var form = new CalteMex.OnlineResources.OnlineResourcesManagerForm();
            form.ShowDialog(this);
            PopulateResourcesMenu(root);
        }

        /// <summary>Forgets the milestones already shown for the active collection.</summary>
        private void ResetCollectionGuidance()
        {
            Guid? id = _collectionContext.ActiveCollection?.Id;
            if (id == null)
            {
                MessageBox.Show(this, "Select a collection first.", "CalteMex Guide", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string key = id.Value.ToString();
            foreach (List<string> ids in GuidanceLists(_settings.Guidance))
                ids.RemoveAll(value => string.Equals(value, key, StringComparison.OrdinalIgnoreCase));
            AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
            SetStatus("Guidance reset for the current collection");
        }

        /// <summary>Shows the panel tour and the demo prompt again.</summary>
        private void ResetGlobalGuidance()
        {
            GuidanceSettings guidance = _settings.Guidance ??= new GuidanceSettings();
            guidance.CommonPanelControlsTourCompleted = false;
            guidance.CommonPanelControlsTourDismissed = false;
            guidance.DemoCreateCollectionPromptDismissed = false;
            AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
            SetStatus("Global guidance reset");
        }

        private void ResetAllGuidance()
        {
            _settings.Guidance = new GuidanceSettings();
            AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
            SetStatus("All guidance reset");
        }

        private static IEnumerable<List<string>> GuidanceLists(GuidanceSettings? guidance)
        {
            if (guidance == null)
                yield break;
            yield return guidance.FirstSpecimenOfferCollectionIds;
            yield return guidance.FirstSpecimenWelcomeCollectionIds;
            yield return guidance.FirstSpecimenSavedCollectionIds;
            yield return guidance.ImageGuidanceCollectionIds;
            yield return guidance.IdentificationGuidanceCollectionIds;
            yield return guidance.ExplorerMilestoneCollectionIds;
            yield return guidance.DataQualityMilestoneCollectionIds;
            yield return guidance.BackupMilestoneCollectionIds;
            yield return guidance.HundredSpecimenMilestoneCollectionIds;
        }

        /// <summary>Scans a specimen code with the PC camera and opens the specimen.</summary>
        private void SearchSpecimenByCamera()
        {
            using var scanner = new CalteMex.Inventory.SpecimenScanDialog(
                "Find Specimen by QR / Barcode Camera",
                "Point the laptop/PC camera at a CalteMex specimen QR code or barcode.");
            if (scanner.ShowDialog(this) != DialogResult.OK || scanner.ScannedSpecimenId is not Guid specimenId)
                return;

            if (!TryOpenSpecimenFromCode(specimenId, out string descriptor, out string? failureMessage))
            {
                MessageBox.Show(this, failureMessage ?? "The scanned specimen was not found in the active collection.", "Find Specimen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SetStatus("Specimen found: " + descriptor);
        }

        /// <summary>
        /// Opens the phone scanner (one at a time); a specimen scanned on the phone opens here.
        /// </summary>
        private void StartPhoneScanner()
        {
            if (_phoneScannerForm != null && !_phoneScannerForm.IsDisposed)
            {
                _phoneScannerForm.WindowState = FormWindowState.Normal;
                _phoneScannerForm.BringToFront();
                _phoneScannerForm.Activate();
                return;
            }

            var context = new PhoneScannerContext { Owner = this };
            context.form = new global::PhoneScanner.PhoneScannerForm(false, false, false);
            _phoneScannerForm = context.form;
            context.form.SpecimenScanReceived += HandleSpecimenScanReceived;
            context.form.MobileSpecimenRequested += HandleMobileSpecimenRequested;
            context.form.FormClosed += context.OnPhoneScannerClosed;
            context.form.Show(this);
        }

        #endregion

        #region Small helpers

        /// <summary>Two paths name the same file when their full forms match, ignoring case.</summary>
        private static bool PathsReferToSameFile(string? first, string? second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
                return false;
            try
            {
                return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>The specimen records of the collection, for the field session manager.</summary>
        private IReadOnlyList<RecordEntry> LoadScanEntries(Collections.CollectionPaths paths)
            => Directory.Exists(paths.FossilsFolder) ? LoadEntries(paths.FossilsFolder, null) : new List<RecordEntry>();

        /// <summary>A template with {{placeholder}} tokens is placeholder-based; any other is section-based.</summary>
        private static ExportMode DetectTemplateKind(string templatePath)
        {
            using var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(templatePath, false);
            var body = document.MainDocumentPart?.Document?.Body;
            return body != null && ContainsPlaceholderTokens(body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
                ? ExportMode.PlaceholderBased
                : ExportMode.SectionBased;
        }

        private static string TemplateKindName(ExportMode mode)
            => mode == ExportMode.PlaceholderBased ? "placeholder" : "section";

        #endregion
        private sealed partial class GeologyImportState
        {
            /// <summary>The unique-name check of the geology import: a discovered profile of that name exists.</summary>
            internal bool HasProfileNamed(string profileName)
                => existingProfiles.Any(profile => string.Equals(profile.ProfileName, profileName?.Trim(), StringComparison.CurrentCultureIgnoreCase));
        }
    }
}
