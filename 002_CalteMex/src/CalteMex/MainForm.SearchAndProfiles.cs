/*
 * Provides the main window's advanced search, index reset, profile and visible-section menus,
 * section navigation and collection-switching menu. Search indexes the current repository's JSON
 * metadata, shows it in a modal search form and can narrow the index list to the returned paths.
 * Section visibility is read from and written back to PreferencesStore, and every change rebuilds
 * the Profile menu and asks open record views to reload their sections. The collection menu lists
 * catalogued collections with their access state and switches the active one on click.
 */
using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.Search;
using CalteMex.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WinFormsMdiPrototype;

namespace CalteMex
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Indexes metadata, opens the search dialog and, unless in preview mode, may narrow the
        /// index list to the dialog's results; preview mode never applies results.
        /// </summary>
        private void RunAdvancedSearch(bool useProPreview = false)
        {
            try
            {
                // Indexing failures are shown as a warning and end the search before any dialog is
                // built.
                IndexRepositoryMetadata();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Search engine", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // An empty metadata index means the repository has no JSON records, so the user is
            // told that and no dialog opens.
            if (_searchMetaByPath.Count == 0)
            {
                MessageBox.Show(this, "Aucun JSON trouvé dans le dépôt courant.", "Search engine", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var items = _searchMetaByPath.Values.ToList();
            // Preview mode routes record opening to a notice instead of opening the file, and
            // passes null for the bulk-move and QR-sticker callbacks; outside preview each
            // callback is passed only when its feature check returns true.
            var f = new CalteMex.UI.CollectionSearchForm(
                items,
                useProPreview ? new Action<string>(ShowProPreviewNotice) : new Action<string>(OpenRecordPathDirect),
                useProPreview,
                !useProPreview && CanBulkMoveLocations()
                    ? (paths, owner) => ReorganizeLocationsForPaths(paths, owner)
                    : null,
                !useProPreview && IsQrBarcodeAvailable()
                    ? (paths, owner) => PrintQrStickersForPaths(paths, owner)
                    : null);

            try
            {
                f.ShowDialog(this);

                if (useProPreview)
                {
                    SetStatus("Advanced Search Pro Preview closed — no collection data was changed.");
                    return;
                }

                // A null FullResults is treated as an empty list, and an empty result leaves the
                // current index view untouched.
                var results = f.FullResults ?? Array.Empty<CalteMex.Search.FossilSearchMeta>();
                if (results.Count == 0)
                    return;

                // Results are applied by default; the prompt can only cancel them when the hidden
                // setting asks for confirmation.
                bool apply = true;
                if (_settings.hiddenSettings.AskBeforeApplyingSearchResults)
                {
                    using var prompt = new ApplyResultsPrompt(results.Count);
                    var choice = prompt.ShowDialog(this);
                    if (choice != DialogResult.Yes)
                        apply = false;

                    // The don't-ask-again choice is saved whatever button was pressed, so
                    // answering No with the box ticked still disables future prompts.
                    if (prompt.DontAskAgainChecked)
                    {
                        _settings.hiddenSettings.AskBeforeApplyingSearchResults = false;
                        AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
                    }
                }

                if (apply)
                    ApplySearchResults(results);
            }
            finally
            {
                // Disposal sits in finally so the dialog is released even if applying results or
                // saving settings throws.
                f.Dispose();
            }
        }

        private void ApplySearchResults(IReadOnlyList<CalteMex.Search.FossilSearchMeta> items)
        {
            // The view is replaced by a case-insensitive path set, so paths differing only in case
            // collapse: three results where two paths differ only by case give a set of two, while
            // the status still reports three.
            _currentViewPaths = new HashSet<string>(items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
            RefreshIndexList(true);
            _statusLabel.Text = $"Advanced search results: {items.Count} record(s)";
        }

        private void ResetIndexList()
        {
            // The repository root follows the active kind, specimens or sites, and the view filter
            // and filter text are cleared before reindexing.
            _currentRepositoryRoot = _currentKind == CollectionKind.Specimens ? _specimensRepositoryRoot : _sitesRepositoryRoot;
            _currentViewPaths = null;
            _indexFilter.Text = string.Empty;

            // A blank or missing root folder clears collection state instead of indexing, and the
            // list is still refreshed so it shows the cleared state.
            if (string.IsNullOrWhiteSpace(_currentRepositoryRoot) || !Directory.Exists(_currentRepositoryRoot))
            {
                ResetCollectionState();
                RefreshIndexList(true);
                SetStatus("The active collection repository folder is unavailable.");
                return;
            }

            IndexRepository(_currentRepositoryRoot, _currentKind);
            RefreshIndexList(true);
            SetStatus("Index list reset from the active collection.");
        }

        /// <summary>
        /// Rebuilds the whole Profile menu from saved preferences; it is called again after every
        /// section toggle, so the menu always mirrors what was last saved.
        /// </summary>
        private void RebuildSectionsMenu()
        {
            if (_miSectionsRoot == null) return;

            _miSectionsRoot.Text = "Profile";
            _miSectionsRoot.DropDownItems.Clear();

            UserPreferences prefs;
            try
            {
                prefs = PreferencesStore.LoadOrDefault();
            }
            catch
            {
                // If preferences cannot be loaded, the menu is built from the built-in Beginner
                // profile and its default sections instead.
                var beginner = ProfileCatalog.GetBuiltIn(UserProfile.Beginner);
                prefs = new UserPreferences
                {
                    Profile = UserProfile.Beginner,
                    ProfileId = beginner.Id,
                    EnabledSectionKeys = new HashSet<string>(beginner.EnabledSectionKeys, StringComparer.OrdinalIgnoreCase)
                };
            }

            // The displayed profile is resolved from both the stored id and the stored profile
            // value.
            var activeProfile = ProfileStore.Resolve(prefs.ProfileId, prefs.Profile);
            var currentProfileItem = new ToolStripMenuItem($"Current: {activeProfile.Name}")
            {
                Enabled = false,
                Font = new System.Drawing.Font(_miSectionsRoot.Font, System.Drawing.FontStyle.Bold)
            };

            // Choose and Manage items are wired to the OnIndexRebuildRequested and
            // OnAnatomyRefreshRequested handlers respectively.
            var chooseProfileItem = new ToolStripMenuItem("Choose profile...", null, OnIndexRebuildRequested);

            var manageProfilesItem = new ToolStripMenuItem(
                "Manage profiles...",
                null,
                OnAnatomyRefreshRequested);

            _miSectionsRoot.DropDownItems.Add(currentProfileItem);
            _miSectionsRoot.DropDownItems.Add(chooseProfileItem);
            _miSectionsRoot.DropDownItems.Add(manageProfilesItem);
            _miSectionsRoot.DropDownItems.Add(new ToolStripSeparator());

            var sectionsMenu = new ToolStripMenuItem("Visible sections");

            // A null section set is treated as empty, so every section shows unchecked.
            var enabled = prefs.EnabledSectionKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sec in SectionCatalog.All)
            {
                // Only the SpecimenQrMobileAccess and WorkItems sections are gated by a licensed
                // feature; every other section is always allowed.
                CalteMexFeature? sectionFeature =
                    sec.Key.Equals("SpecimenQrMobileAccess", StringComparison.OrdinalIgnoreCase) ? CalteMexFeature.MobileSpecimenAccess :
                    sec.Key.Equals("WorkItems", StringComparison.OrdinalIgnoreCase) ? CalteMexFeature.SpecimenWorkItemsPanel :
                    null;

                // A section with no feature is allowed; a gated one is allowed only when its
                // access is exactly Allowed.
                bool sectionAllowed = !sectionFeature.HasValue || FeatureManager.GetAccess(sectionFeature.Value) == FeatureAccess.Allowed;
                bool checkedItem = sectionAllowed;
                var text = sec.DisplayName;
                var tooltip = $"Show or hide this data-entry section: {sec.DisplayName}";

                // A blocked section gets its edition indicator appended to the label and a tooltip
                // naming the required edition.
                if (!sectionAllowed && sectionFeature.HasValue)
                {
                    text += $" [{FeatureManager.GetEditionIndicator(sectionFeature.Value)}]";
                    tooltip = $"{FeatureCatalog.Get(sectionFeature.Value).Description} Requires {FeatureManager.GetEditionDisplayName(FeatureCatalog.Get(sectionFeature.Value).RequiredEdition)}.";
                }

                // A blocked section is disabled, not click-checkable and unchecked even if its key
                // is in the saved set; an allowed one is checked only when its key is saved.
                var menuItem = new ToolStripMenuItem(text)
                {
                    Tag = sec.Key,
                    CheckOnClick = checkedItem,
                    Checked = checkedItem && enabled.Contains(sec.Key),
                    Enabled = checkedItem,
                    ToolTipText = ToolTipTextFormatter.Wrap(tooltip)
                };

                // Each handler reloads preferences fresh, so it works against the stored state
                // rather than the prefs captured when the menu was built.
                menuItem.CheckedChanged += (_, __) =>
                {
                    try
                    {
                        var p = PreferencesStore.LoadOrDefault();
                        p.EnabledSectionKeys ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        if ((string)menuItem.Tag! == sec.Key)
                        {
                            if (menuItem.Checked) p.EnabledSectionKeys.Add(sec.Key);
                            else p.EnabledSectionKeys.Remove(sec.Key);
                        }

                        // After saving, the menu rebuilds itself, replacing this item, and open
                        // views reload; any failure is swallowed, leaving the menu as it was.
                        PreferencesStore.Save(p);

                        // refresh open docs
                        RebuildSectionsMenu();
                        ReloadOpenSectionViews();
                    }
                    catch { }
                };

                sectionsMenu.DropDownItems.Add(menuItem);
            }

            sectionsMenu.DropDownItems.Add(new ToolStripSeparator());
            // The Show all and Restore defaults items are wired to the OnSettingsRefreshRequested
            // and OnIndexFilterRefresh handlers.
            sectionsMenu.DropDownItems.Add(new ToolStripMenuItem("Show all sections", null, OnSettingsRefreshRequested));
            sectionsMenu.DropDownItems.Add(new ToolStripMenuItem("Restore current profile defaults", null, OnIndexFilterRefresh));

            _miSectionsRoot.DropDownItems.Add(sectionsMenu);
            // _miPreferences is pointed at the new Manage profiles item because the old item was
            // discarded by the rebuild.
            _miPreferences = manageProfilesItem;
        }

        /// <summary>
        /// true stores every key from SectionCatalog.All; false stores an empty set, hiding all
        /// sections.
        /// </summary>
        private void SetAllSections(bool enabled)
        {
            try
            {
                var p = PreferencesStore.LoadOrDefault();
                p.EnabledSectionKeys = enabled
                    ? new HashSet<string>(SectionCatalog.All.Select(s => s.Key), StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                PreferencesStore.Save(p);
                RebuildSectionsMenu();
                ReloadOpenSectionViews();
                SetStatus(enabled ? "All sections enabled." : "All sections disabled.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Sections", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RestoreProfileDefaults()
        {
            try
            {
                var p = PreferencesStore.LoadOrDefault();
                var profile = ProfileStore.Resolve(p.ProfileId, p.Profile);
                // The profile's default keys are copied into a new case-insensitive set, so later
                // edits to preferences do not touch the profile's own collection.
                p.EnabledSectionKeys = new HashSet<string>(profile.EnabledSectionKeys, StringComparer.OrdinalIgnoreCase);
                PreferencesStore.Save(p);
                RebuildSectionsMenu();
                ReloadOpenSectionViews();
                SetStatus($"Profile defaults restored: {profile.Name}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Sections", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Tells each open classification or fossil-site child to reload its sections; other child
        /// types are skipped.
        /// </summary>
        private void ReloadOpenSectionViews()
        {
            try
            {
                foreach (var child in this.MdiChildren)
                {
                    if (child is ScientificClassificationViewForm sciForm)
                    {
                        // The classification form's method is looked up by name, public or not,
                        // and silently skipped if absent; any exception ends the loop quietly, so
                        // later children are not reloaded.
                        var mi = child.GetType().GetMethod("ReloadSectionsFromPreferences", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        mi?.Invoke(child, null);
                    }
                    else if (child is FossilSiteViewForm siteForm)
                    {
                        siteForm.ReloadSectionsFromPreferences();
                    }
                }
            }
            catch { }
        }

        private void ShowProfileSelector()
        {
            // The selector has no cancel button; the form is disposed when the using scope ends
            // after the dialog closes.
            using var profileWorkDashboard = new ProfileSelectorForm(showCancel: false);
            profileWorkDashboard.ProfileSelected += OnProfileSelected;
            profileWorkDashboard.ShowDialog(this);
        }

        private void ManageProfiles()
        {
            // Permettre de modifier les profils sauvegardés sans choisir le profil actif.
            using var f = new ProfilePreferencesForm();
            f.ShowDialog(this);

            // Rafraîchir UI après changement de sections / profil par défaut.
            RebuildSectionsMenu();
            ReloadOpenSectionViews();
            // The open profile dashboard, if any, is closed so it does not keep showing profile
            // data from before the edit.
            if (_profileWorkDashboard != null && !_profileWorkDashboard.IsDisposed)
                _profileWorkDashboard.Close();
            SetStatus("Profiles updated.");
        }

        private void OpenProfileManager()
        {
            ManageProfiles();
        }

        /// <summary>
        /// Opens the selected specimen's file and jumps to a section, but only for the specimens
        /// kind and only with a selected entry that has a file path.
        /// </summary>
        private void NavigateToSpecimenSection(string sectionKey)
        {
            if (_currentKind != CollectionKind.Specimens)
            {
                MessageBox.Show(this, "Editing sections are available for specimens only.", "Sections", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var item = GetSelectedIndexEntry();
            if (item == null)
            {
                MessageBox.Show(this, "Sélectionnez d’abord un spécimen dans l’index.", "Sections", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var fullPath = GetEntryPath(item);
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                MessageBox.Show(this, "Aucun fichier associé à la sélection.", "Sections", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The path is made absolute before OpenFile so the _openByPath lookup below uses the
            // same form of the path.
            fullPath = Path.GetFullPath(fullPath);
            OpenFile(fullPath);

            // Navigation happens only if a live form for that path is registered after OpenFile;
            // otherwise nothing more is done.
            if (_openByPath.TryGetValue(fullPath, out var f) && f != null && !f.IsDisposed)
            {
                NavigateFormToSection(f, sectionKey);
                f.Activate();
            }
        }

        private static void NavigateFormToSection(Form f, string sectionKey)
        {
            try
            {
                // The lookup asks for an overload taking exactly one string; forms without it are
                // skipped, and invocation errors are swallowed.
                var mi = f.GetType().GetMethod("NavigateToSection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                mi?.Invoke(f, new object[] { sectionKey });
            }
            catch { }
        }

        private void RebuildCollectionMenu()
        {
            // The active collection is refreshed only once startup collection handling has
            // finished, so early menu builds do not trigger it.
            if (_startupCollectionStateHandled)
                RefreshActiveCollection();

            if (_miSelectCollection == null) return;

            _miSelectCollection.DropDownItems.Clear();

            // A null collection list counts as empty; entries sort by display name ignoring case,
            // then by data folder to order equal names.
            var collections = (_collectionCatalog.Collections ?? new List<CollectionDefinition>())
                .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(c => c.DataFolder, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (collections.Count == 0)
            {
                _miSelectCollection.DropDownItems.Add(new ToolStripMenuItem("No collection configured") { Enabled = false });
            }
            else
            {
                foreach (var c in collections)
                {
                    // The active entry reuses the stored _activeCollectionAccess; every other
                    // collection is evaluated anew each time the menu is built.
                    bool active = _collectionCatalog.ActiveCollectionId == c.Id;
                    var access = active
                        ? _activeCollectionAccess!
                        : _collectionAccessEvaluator.Evaluate(c, false);
                    // Unavailable and Invalid both show as Unavailable, ReadOnly gets its own tag,
                    // and any other state adds nothing.
                    string suffix = access.State switch
                    {
                        CollectionAccessState.Unavailable or CollectionAccessState.Invalid => " (Unavailable)",
                        CollectionAccessState.ReadOnly => " (Read-only)",
                        _ => string.Empty
                    };

                    var item = new ToolStripMenuItem(c.DisplayName + suffix)
                    {
                        Checked = active,
                        CheckOnClick = false,
                        Enabled = access.IsAvailable
                    };

                    item.Tag = c.Id;
                    item.ToolTipText = ToolTipTextFormatter.Wrap(DescribeCollectionAccess(c, access));
                    // Each click handler captures its own collection, so it switches by that
                    // collection's id.
                    item.Click += (_, __) => SelectCollection(c.Id);

                    _miSelectCollection.DropDownItems.Add(item);
                }
            }

            _miSelectCollection.DropDownItems.Add(new ToolStripSeparator());
            _miSelectCollection.DropDownItems.Add(new ToolStripMenuItem("Manage Collections...", null, OnTemplateRefresh));
        }

        private static string DescribeCollectionAccess(CollectionDefinition collection, CollectionAccessResult access)
        {
            // Any state other than ReadWrite, ReadOnly or Invalid is described as an unavailable
            // folder.
            string state = access.State switch
            {
                CollectionAccessState.ReadWrite => "Available (read/write)",
                CollectionAccessState.ReadOnly => "Available (read-only)",
                CollectionAccessState.Invalid => "Invalid folder",
                _ => "Folder unavailable"
            };
            string folder = string.IsNullOrWhiteSpace(collection.DataFolder) ? "No data folder configured" : collection.DataFolder;
            // The tooltip has three lines: state, folder or a no-folder note, and the evaluator's
            // message.
            return $"{state}\n{folder}\n{access.Message}";
        }

        private void SelectCollection(Guid collectionId)
        {
            // An id no longer in the catalog rebuilds the menu to drop the stale entry before
            // warning the user.
            var collection = _collectionCatalog.Find(collectionId);
            if (collection == null)
            {
                RebuildCollectionMenu();
                MessageBox.Show(this, "The selected collection is no longer registered.", "Collection unavailable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // After switching, the menu is rebuilt so the check mark and access suffixes follow
            // the new active collection.
            SwitchActiveCollection(collection, null, false);
            RebuildCollectionMenu();
        }
    }
}
