/*
 * Nested helper classes for MainForm that carry captured values into event handlers and LINQ
 * predicates. They cover menu clicks, sort selection, button layout in a text dialog, repository
 * recovery, and the new-site dialog. ProfileSetupController is the largest of them. It fills three
 * profile combo boxes from the owner's name lists and prompts for unique profile names. It also
 * creates or imports taxonomy, dropdown and geology profiles, then rebuilds the lists and selects
 * the new profile, and it validates the dialog before letting it close with OK. The small matcher
 * and tracker classes each hold one or two values that their predicate methods compare against,
 * and most state that is shared comes from the owner form's fields.
 */
#pragma warning disable CA1416
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Backup;
using CalteMex.Collections;
using CalteMex.FieldSessions;
using CalteMex.Geology.Persistence;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.OnlineResources;
using CalteMex.ProfileSupport;
using CalteMex.UI;
using CalteMex.UI.Geology;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Click handler that opens the owner's resources manager for the stored root menu item;
        /// Owner and root must be set before OnMenuItemClick is attached.
        /// </summary>
        private sealed class MenuItemHandler
        {
            public MainForm Owner;
            public ToolStripMenuItem root;

            internal void OnMenuItemClick(object sender, EventArgs e)
            {
                Owner.OpenResourcesManager(root);
            }
        }

        /// <summary>
        /// Carries one link per menu entry; OpenLink passes it, with the owner form, to
        /// ResourceTargetHelper.OpenResource.
        /// </summary>
        private sealed class LinkMenuContext
        {
            public MainForm Owner;
            public OnlineResourceLink link;

            internal void OpenLink(object sender, EventArgs e)
            {
                global::PhoneScanner.ResourceTargetHelper.OpenResource(Owner, link);
            }
        }

        /// <summary>
        /// One instance per sort menu entry, holding that entry's mode and caption.
        /// </summary>
        private sealed class SortMenuClosure
        {
            public SortMode mode;
            public string text;
            public MainForm Owner;

            /// <summary>
            /// The mode is written to the owner before the menu is rebuilt and the index list
            /// refreshed, so both run with the new mode already in place; the status line then
            /// shows the entry's caption.
            /// </summary>
            internal void ApplySortMode(object sender, EventArgs e)
            {
                Owner._currentSortMode = mode;
                Owner.BuildSortMenu();
                Owner.RefreshIndexList(true);
                Owner.SetStatus("Tri appliqué : " + text);
            }
        }

        /// <summary>
        /// Keeps OK and Cancel right-aligned in the bottom panel of a dialog that shows a
        /// RichTextBox.
        /// </summary>
        private sealed class ButtonLayoutHandler
        {
            public Button btnCancel;
            public Panel bottom;
            public Button btnOk;
            public RichTextBox txt;

            /// <summary>
            /// Cancel sits 8 px from the panel's right edge and OK 8 px left of Cancel, both 10 px
            /// from the top. Example: panel width 400 and both buttons 95 wide gives Cancel.Left =
            /// 297 and OK.Left = 194.
            /// </summary>
            internal void LayoutButtons()
            {
                btnCancel.Left = bottom.ClientSize.Width - btnCancel.Width - 8;
                btnCancel.Top = 10;
                btnOk.Left = btnCancel.Left - btnOk.Width - 8;
                btnOk.Top = 10;
            }

            /// <summary>
            /// Re-runs the layout so the buttons follow the right edge while the dialog is resized.
            /// </summary>
            internal void OnResize(object sender, EventArgs e)
            {
                LayoutButtons();
            }

            /// <summary>
            /// Lays the buttons out once the real size is known, then puts the caret at the start
            /// with no selection and scrolls to it, so the text is shown from its top.
            /// </summary>
            internal void OnShown(object sender, EventArgs e)
            {
                LayoutButtons();
                txt.SelectionStart = 0;
                txt.SelectionLength = 0;
                txt.ScrollToCaret();
            }
        }

        /// <summary>
        /// Predicate that matches a session by Id, ignoring case with ordinal rules; two null ids
        /// compare equal, and a null session throws.
        /// </summary>
        private sealed class SessionIdMatcher
        {
            public string sessionId;

            internal bool MatchesSessionId(FieldCollectingSessionDefinition session)
            {
                return string.Equals(session.Id, sessionId, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Two callbacks sharing one path list: ImportPaths passes it to CreateWordCatalogue,
        /// ImportPathsAsync passes the same list to PreviewWordCatalogue.
        /// </summary>
        private sealed class ImportPathsHandler
        {
            public MainForm Owner;
            public List<string> paths;

            internal void ImportPaths()
            {
                Owner.CreateWordCatalogue(paths);
            }

            internal void ImportPathsAsync()
            {
                Owner.PreviewWordCatalogue(paths);
            }
        }

        private sealed class RecoveryCollector
        {
            public string specimensRoot;
            public string sitesRoot;

            /// <summary>
            /// Recovers both repositories with the same false argument, specimens first, then
            /// sites. Grouping by source path ignores case, and GroupBy keeps input order, so in a
            /// group holding actions from both roots the specimen actions come first. One action is
            /// then taken from each group.
            /// </summary>
            internal List<RecordRecoveryAction> CollectRecoveryActions()
            {
                return RecordVersionService.RecoverRepository(specimensRoot, false)
                    .Concat(RecordVersionService.RecoverRepository(sitesRoot, false))
                    .GroupBy(DelegateCache2.Instance.GetRecoverySourcePath, StringComparer.OrdinalIgnoreCase)
                    .Select(DelegateCache2.Instance.GetFirstRecoveryAction)
                    .ToList();
            }
        }

        /// <summary>
        /// Holds the values needed to show the first-specimen welcome; activeCollection must be
        /// non-null because its Id is read.
        /// </summary>
        private sealed class CreateRecordContext
        {
            public MainForm Owner;
            public CollectionDefinition activeCollection;
            public string selectedSitePath;

            internal void CreateSite()
            {
                global::TaxonomyImpact.OnboardingPrompts.ShowFirstSpecimenWelcome(Owner, Owner._settings, activeCollection.Id, selectedSitePath);
            }
        }

        /// <summary>
        /// State of the new-site dialog: three name lists backing three combo boxes, the site name
        /// and formation boxes, and the dialog and title used as owner and caption for every
        /// message box.
        /// </summary>
        private sealed class ProfileSetupController
        {
            public List<string> taxonomyProfiles;
            public MainForm Owner;
            public ComboBox cboTaxonomyProfile;
            public List<string> dropdownProfiles;
            public ComboBox cboDropdownProfile;
            public List<string> geologyProfiles;
            public ComboBox cboGeologyProfile;
            public Form dlg;
            public TextBox txtSiteName;
            public TextBox txtFormation;
            public Label lblDropdownProfile;
            public string title;

            /// <summary>
            /// The list is cleared and refilled in place rather than replaced, so the same List
            /// instance stays in use. Distinct keeps the first of names that differ only by case,
            /// e.g. "Ammonites" and "AMMONITES" leave one entry. Unlike the other two refreshes,
            /// the selection goes through NormalizeProfileName before it is applied.
            /// </summary>
            internal void RefreshTaxonomyProfiles(string selection = null)
            {
                taxonomyProfiles.Clear();
                taxonomyProfiles.AddRange(Owner.GetTaxonomyProfileNames()
                    .Where(DelegateCache2.Instance.HasText3)
                    .Select(DelegateCache2.Instance.TrimText11)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(DelegateCache2.Instance.Identity5, StringComparer.CurrentCultureIgnoreCase));
                PopulateComboBox(cboTaxonomyProfile, taxonomyProfiles, NormalizeProfileName(selection));
            }

            /// <summary>
            /// Same rebuild as the taxonomy list, from the owner's dropdown names; the selection is
            /// applied unchanged.
            /// </summary>
            internal void RefreshDropdownProfiles(string selection = null)
            {
                dropdownProfiles.Clear();
                dropdownProfiles.AddRange(Owner.GetDropdownProfileNames()
                    .Where(DelegateCache2.Instance.HasText12)
                    .Select(DelegateCache2.Instance.TrimText3)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(DelegateCache2.Instance.Identity10, StringComparer.CurrentCultureIgnoreCase));
                PopulateComboBox(cboDropdownProfile, dropdownProfiles, selection);
            }

            /// <summary>
            /// Same rebuild, from the owner's geology names; the selection is applied unchanged.
            /// </summary>
            internal void RefreshGeologyProfiles(string selection = null)
            {
                geologyProfiles.Clear();
                geologyProfiles.AddRange(Owner.GetGeologyProfileNames()
                    .Where(DelegateCache2.Instance.HasText4)
                    .Select(DelegateCache2.Instance.TrimText12)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(DelegateCache2.Instance.Identity6, StringComparer.CurrentCultureIgnoreCase));
                PopulateComboBox(cboGeologyProfile, geologyProfiles, selection);
            }

            /// <summary>
            /// A null argument keeps the combo's current text, trimmed; an empty string is not null
            /// and is passed as is. All three values are read before any list is rebuilt, so each
            /// refresh gets the text as it was on entry.
            /// </summary>
            internal void RefreshAllProfiles(string taxonomySelection = null, string dropdownSelection = null, string geologySelection = null)
            {
                string taxonomy = taxonomySelection ?? (cboTaxonomyProfile.Text ?? string.Empty).Trim();
                string dropdown = dropdownSelection ?? (cboDropdownProfile.Text ?? string.Empty).Trim();
                string geology = geologySelection ?? (cboGeologyProfile.Text ?? string.Empty).Trim();
                RefreshTaxonomyProfiles(taxonomy);
                RefreshDropdownProfiles(dropdown);
                RefreshGeologyProfiles(geology);
            }

            /// <summary>
            /// Shows a modal name prompt owned by the setup dialog and returns the trimmed name
            /// only when it closes with OK; Cancel, Escape or the close box return null.
            /// </summary>
            internal string ShowProfileNamePrompt(string dialogTitle, string message, string initialValue)
            {
                ProfileNamePrompt state = new ProfileNamePrompt();
                state.dialogTitle = dialogTitle;
                // The form is created before the try block so finally can dispose it even when
                // building the controls or ShowDialog throws.
                state.prompt = new Form
                {
                    Text = state.dialogTitle,
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MinimizeBox = false,
                    MaximizeBox = false,
                    ShowInTaskbar = false,
                    ClientSize = new Size(470, 170)
                };
                try
                {
                    // F1 help in the prompt opens the new-site setup topic.
                    HtmlHelpService.SetContext(state.prompt, HelpContextIds.NewSiteSetupAndProfileSelection);
                    Label lblMessage = new Label { Left = 14, Top = 14, Width = 440, Height = 44, Text = message };
                    state.textBox = new TextBox { Left = 14, Top = 62, Width = 440, Text = initialValue ?? string.Empty };
                    // OK has no DialogResult; OnOkClicked sets it only after rejecting a blank
                    // name, so a blank entry keeps the prompt open.
                    Button btnOk = new Button { Text = "OK", Left = 254, Top = 112, Width = 95, Height = 30 };
                    Button btnCancel = new Button { Text = "Cancel", Left = 359, Top = 112, Width = 95, Height = 30, DialogResult = DialogResult.Cancel };
                    state.result = null;
                    btnOk.Click += state.OnOkClicked;
                    state.prompt.Controls.Add(lblMessage);
                    state.prompt.Controls.Add(state.textBox);
                    state.prompt.Controls.Add(btnOk);
                    state.prompt.Controls.Add(btnCancel);
                    // Enter runs OnOkClicked and Escape maps to Cancel.
                    state.prompt.AcceptButton = btnOk;
                    state.prompt.CancelButton = btnCancel;
                    // The suggested name is selected so typing replaces it.
                    state.textBox.SelectAll();
                    state.textBox.Focus();
                    return state.prompt.ShowDialog(dlg) == DialogResult.OK ? state.result : null;
                }
                finally
                {
                    state.prompt?.Dispose();
                }
            }

            /// <summary>
            /// Loops until a name is accepted or the prompt is cancelled. The site name is offered
            /// first, or nothing if a profile with that name exists. A taken name re-prompts with
            /// the normalized name filled in. A name that normalization changed must be confirmed,
            /// and No re-prompts with the trimmed entry.
            /// </summary>
            internal string PromptUniqueProfileName(string dialogTitle, string profileKind, string fallbackName, Func<string, bool> profileExists)
            {
                string suggested = NormalizeName((txtSiteName.Text ?? string.Empty).Trim(), fallbackName);
                // profileExists is the caller's uniqueness rule, so each profile kind checks names
                // against its own store.
                string initial = profileExists(suggested) ? string.Empty : suggested;
                string normalized;
                while (true)
                {
                    string entered = ShowProfileNamePrompt(dialogTitle, "Enter a unique name for the new " + profileKind + " profile. The profile will be created before the manager opens.", initial);
                    if (entered == null)
                        return null;

                    normalized = NormalizeName(entered, fallbackName);
                    if (profileExists(normalized))
                    {
                        MessageBox.Show(dlg, $"A {profileKind} profile named '{normalized}' already exists. Please enter a different name.", dialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        initial = normalized;
                        continue;
                    }

                    // The comparison is case-sensitive, so a normalized name that differs from the
                    // entry only by case still needs confirmation.
                    if (normalized.Equals(entered.Trim(), StringComparison.CurrentCulture))
                        break;

                    if (MessageBox.Show(dlg, $"The profile name contains characters that cannot be used in a file name. It will be saved as:{Environment.NewLine}{Environment.NewLine}{normalized}{Environment.NewLine}{Environment.NewLine}Continue?", dialogTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        break;

                    initial = entered.Trim();
                }
                return normalized;
            }

            internal string NormalizeName(string name, string fallbackName)
            {
                return Owner._collectionProfileSetupService.NormalizeProfileName(name, fallbackName);
            }

            /// <summary>
            /// Resolves a profile name to a .json file in the taxonomy folders, or null. The name
            /// is trimmed, a ".json" suffix in any case is removed, and any directory part is
            /// dropped, so "C:\x\Foo.JSON" becomes "Foo"; other extensions stay, so "Foo.bak" is
            /// searched as is.
            /// </summary>
            internal string FindProfilePath(string profileName)
            {
                // The matcher is created first because its requested field feeds the predicate
                // used in the folder scan.
                RequestedFileMatcher matcher = new RequestedFileMatcher();
                if (string.IsNullOrWhiteSpace(profileName))
                    return null;

                matcher.requested = profileName.Trim();
                if (matcher.requested.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    matcher.requested = Path.GetFileNameWithoutExtension(matcher.requested);
                matcher.requested = Path.GetFileName(matcher.requested);
                if (string.IsNullOrWhiteSpace(matcher.requested))
                    return null;

                // Folders are tried in order and the first hit wins. Within a folder the exact
                // file name is tried first, then a case-insensitive scan of top-level .json files;
                // both paths must also pass IsCandidateFile.
                foreach (string folder in Owner.GetDistinctPaths(EnumerateTaxonomyFolders()))
                {
                    string candidate = Path.Combine(folder, matcher.requested + ".json");
                    if (File.Exists(candidate) && IsCandidateFile(candidate))
                        return candidate;

                    try
                    {
                        string match = Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
                            .Where(IsCandidateFile)
                            .FirstOrDefault(matcher.MatchesRequestedName);
                        if (!string.IsNullOrWhiteSpace(match))
                            return match;
                    }
                    catch
                    {
                    }
                }
                return null;
            }

            /// <summary>
            /// Returns the path of an existing profile if one is found; otherwise the setup service
            /// ensures an empty profile in the taxonomy folder and returns its path.
            /// </summary>
            internal string EnsureTaxonomyProfile(string profileName)
            {
                string existing = FindProfilePath(profileName);
                if (!string.IsNullOrWhiteSpace(existing))
                    return existing;

                string taxonomyFolder = GetTaxonomyFolderPath();
                return Owner._collectionProfileSetupService.EnsureEmptyTaxonomyProfile(taxonomyFolder, profileName);
            }

            /// <summary>
            /// Any exception is shown as an error message and the setup dialog stays open.
            /// </summary>
            internal void ImportTaxonomyProfile()
            {
                try
                {
                    // ProfileExists applies the same lookup as FindProfilePath, so a name is
                    // refused if it exists in any searched taxonomy folder.
                    string profileName = PromptUniqueProfileName("Taxonomy — Build / import", "taxonomy", "New_Taxonomy_Profile", ProfileExists);
                    if (string.IsNullOrWhiteSpace(profileName))
                        return;

                    string profilePath = EnsureTaxonomyProfile(profileName);
                    // The display name is the last segment for a directory path, after trailing
                    // separators are trimmed, and the file name without extension otherwise.
                    // Example: "…\Taxa\Foo\" and "…\Taxa\Foo.json" both give "Foo".
                    string displayName = Directory.Exists(profilePath)
                        ? Path.GetFileName(profilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                        : Path.GetFileNameWithoutExtension(profilePath);
                    using (global::TaxonomyImpact.PbdbImportForm2 importForm = new global::TaxonomyImpact.PbdbImportForm2(profilePath, displayName, false))
                    {
                        importForm.ShowDialog(dlg);
                        // The lists are rebuilt and the new profile selected however the import
                        // dialog closed, because the profile already exists at this point.
                        RefreshAllProfiles(displayName, null, null);
                        cboTaxonomyProfile.Text = displayName;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(dlg, ex.Message, "Taxonomy profile import", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            internal bool ProfileExists(string profileName)
            {
                return FindProfilePath(profileName) != null;
            }

            /// <summary>
            /// The set of names taken before creation ignores case, and it serves both as the
            /// uniqueness check and, after the manager closes, as the way to spot names that were
            /// added.
            /// </summary>
            internal void CreateDropdownProfile()
            {
                try
                {
                    NewProfileTracker tracker = new NewProfileTracker();
                    // The repository root is created first so that listing and creating profiles
                    // have a folder to work in.
                    Directory.CreateDirectory(Owner._dropdownRepositoryRoot);
                    tracker.profilesBeforeCreation = Owner.GetDropdownProfileNames()
                        .Where(DelegateCache2.Instance.HasText13)
                        .Select(DelegateCache2.Instance.TrimText4)
                        .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
                    tracker.newProfileName = PromptUniqueProfileName("Dropdown — Manage", "dropdown", "New_Dropdown_Profile", tracker.WasExistingProfile);
                    if (string.IsNullOrWhiteSpace(tracker.newProfileName))
                        return;

                    using (DropdownManagerForm manager = new DropdownManagerForm(Owner._collectionProfileSetupService.CreateGenericDropdownProfile(Owner._dropdownRepositoryRoot, tracker.newProfileName, null), false, true, true, null))
                    {
                        manager.ShowDialog(dlg);
                        List<string> profiles = Owner.GetDropdownProfileNames()
                            .Where(DelegateCache2.Instance.HasText14)
                            .Select(DelegateCache2.Instance.TrimText5)
                            .Distinct(StringComparer.CurrentCultureIgnoreCase)
                            .OrderBy(DelegateCache2.Instance.Identity11, StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
                        // Selection order: the typed name ignoring case, else the first name, in
                        // sorted order, that was not in the snapshot, else the typed name as
                        // entered. The second lookup finds the profile when the saved name differs
                        // from the typed one.
                        string selected = profiles.FirstOrDefault(tracker.IsNewProfileName)
                            ?? profiles.FirstOrDefault(tracker.IsAddedProfile)
                            ?? tracker.newProfileName;
                        RefreshAllProfiles(null, selected, null);
                        cboDropdownProfile.Text = selected;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(dlg, ex.Message, "Dropdown profile management", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// Creates an empty geology profile under the repository root, loads it, and hands its
            /// catalog to the PBDB import form. Errors are reported as messages and the dialog
            /// stays open.
            /// </summary>
            internal void ImportGeologyProfile()
            {
                try
                {
                    GeologyImportState state = new GeologyImportState();
                    Directory.CreateDirectory(Owner._geologyRepositoryRoot);
                    JsonGeologyCatalogStore store = new JsonGeologyCatalogStore();
                    // This snapshot, taken before the prompt, is what HasProfileNamed checks names
                    // against.
                    state.existingProfiles = store.DiscoverProfiles(Owner._geologyRepositoryRoot);
                    string profileName = PromptUniqueProfileName("Geology — Import PBDB", "geology", "New_Geology_Profile", state.HasProfileNamed);
                    if (string.IsNullOrWhiteSpace(profileName))
                        return;

                    string profilePath = Owner._collectionProfileSetupService.CreateEmptyGeologyProfile(Owner._geologyRepositoryRoot, profileName);
                    GeologyCatalogLoadResult loadResult = store.Load(profilePath);
                    // If the new file cannot be read back as valid JSON the import is not started.
                    if (!loadResult.IsValidJson)
                    {
                        MessageBox.Show(dlg, "The new geology profile could not be loaded." + Environment.NewLine + Environment.NewLine + loadResult.ErrorMessage, "PBDB geology import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    string importFolder = Path.Combine(Owner._geologyRepositoryRoot, "Imports", "PBDB");
                    using (PbdbImportForm importForm = new PbdbImportForm(loadResult.Catalog, importFolder, null, false))
                    {
                        // The catalog is saved only when the form returns OK and produced an
                        // import result; otherwise the profile stays empty.
                        if (importForm.ShowDialog(dlg) == DialogResult.OK && importForm.ImportResult != null)
                            store.Save(profilePath, loadResult.Catalog, true);

                        // The resolver cache is cleared before the lists are rebuilt, and the new
                        // name is selected whatever the import outcome, since the profile file
                        // exists either way.
                        GeologyProfileResolver.ClearCache();
                        RefreshAllProfiles(null, null, profileName);
                        cboGeologyProfile.Text = profileName;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(dlg, ex.Message, "PBDB geology import", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// Case-insensitive comparison of a name with the dropdown combo's text; a null name
            /// throws.
            /// </summary>
            internal bool IsDropdownSelected(string profileName)
            {
                return profileName.Equals(cboDropdownProfile.Text, StringComparison.CurrentCultureIgnoreCase);
            }

            /// <summary>
            /// Selects the first geology profile whose name equals the chosen dropdown profile,
            /// ignoring case; when none matches the geology choice is left unchanged.
            /// </summary>
            internal void SelectFirstGeologyProfile(object sender, EventArgs e)
            {
                string match = geologyProfiles.FirstOrDefault(MatchesDropdownText);
                if (!string.IsNullOrWhiteSpace(match))
                    cboGeologyProfile.Text = match;
            }

            internal bool MatchesDropdownText(string profileName)
            {
                return profileName.Equals(cboDropdownProfile.Text, StringComparison.CurrentCultureIgnoreCase);
            }

            /// <summary>
            /// Runs ImportTaxonomyProfile through FeatureUiManager.Execute for the
            /// PbdbAdvancedTools feature with the View operation.
            /// </summary>
            internal void OpenDropdownManager(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(dlg, CalteMexFeature.PbdbAdvancedTools, new Action(ImportTaxonomyProfile), null, EntitlementOperation.View);
            }

            /// <summary>
            /// Dropdown creation runs directly, without the feature check used by the two import
            /// handlers.
            /// </summary>
            internal void OnCreateDropdown(object sender, EventArgs e)
            {
                CreateDropdownProfile();
            }

            /// <summary>
            /// Runs ImportGeologyProfile behind the same PbdbAdvancedTools View check.
            /// </summary>
            internal void OpenGeologyImport(object sender, EventArgs e)
            {
                FeatureUiManager.Execute(dlg, CalteMexFeature.PbdbAdvancedTools, new Action(ImportGeologyProfile), null, EntitlementOperation.View);
            }

            /// <summary>
            /// Example: formation " Morrison " gives "Dropdown for Morrison"; a blank formation
            /// restores "Dropdown profile".
            /// </summary>
            internal void UpdateDropdownLabel()
            {
                string formation = (txtFormation.Text ?? string.Empty).Trim();
                lblDropdownProfile.Text = string.IsNullOrWhiteSpace(formation) ? "Dropdown profile" : "Dropdown for " + formation;
            }

            /// <summary>
            /// Fills the dropdown choice from the formation only when a formation is entered and no
            /// dropdown profile is chosen yet, so a user's choice is never overwritten. An equal
            /// name is preferred over a merely related one.
            /// </summary>
            internal void AutoSelectDropdownProfile()
            {
                FormationMatcher matcher = new FormationMatcher();
                matcher.formation = (txtFormation.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(matcher.formation))
                    return;
                if (!string.IsNullOrWhiteSpace(cboDropdownProfile.Text))
                    return;

                string match = dropdownProfiles.FirstOrDefault(matcher.IsFormationEqual)
                    ?? dropdownProfiles.FirstOrDefault(matcher.IsFormationRelated);
                if (!string.IsNullOrWhiteSpace(match))
                    cboDropdownProfile.Text = match;
            }

            /// <summary>
            /// The label is updated first, then the dropdown profile is chosen automatically.
            /// </summary>
            internal void OnFormationChanged(object sender, EventArgs e)
            {
                UpdateDropdownLabel();
                AutoSelectDropdownProfile();
            }

            /// <summary>
            /// Fields are checked in order: site name, taxonomy, dropdown, then geology. Only the
            /// first problem is reported, its control gets the focus and the dialog stays open. OK
            /// carries no DialogResult (under Mono it would close the dialog before these checks);
            /// the result is set here once every check passes.
            /// </summary>
            internal void ValidateSiteInputs(object sender, EventArgs e)
            {
                // Holds the trimmed selections that the dropdown and geology existence predicates
                // below compare against.
                ProfileSelectionMatcher selection = new ProfileSelectionMatcher();
                if (string.IsNullOrWhiteSpace(txtSiteName.Text))
                {
                    MessageBox.Show(dlg, "Please enter the site identification number or site name.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtSiteName.Focus();
                    dlg.DialogResult = DialogResult.None;
                    return;
                }

                string taxonomyProfile = (cboTaxonomyProfile.Text ?? string.Empty).Trim();
                // A blank taxonomy profile is allowed; only a named one must resolve through
                // FindProfilePath.
                if (!string.IsNullOrWhiteSpace(taxonomyProfile) && FindProfilePath(taxonomyProfile) == null)
                {
                    MessageBox.Show(dlg, "The taxonomy profile '" + taxonomyProfile + "' could not be found." + Environment.NewLine + Environment.NewLine + "Use Build / import to create the profile before creating the site.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    cboTaxonomyProfile.Focus();
                    dlg.DialogResult = DialogResult.None;
                    return;
                }

                selection.selectedDropdownProfile = (cboDropdownProfile.Text ?? string.Empty).Trim();
                // Existence is checked against the owner's current names rather than the cached
                // list, so a profile created since the last refresh still counts.
                bool dropdownExists = Owner.GetDropdownProfileNames().Any(selection.MatchesDropdownProfile);
                if (string.IsNullOrWhiteSpace(selection.selectedDropdownProfile) || !dropdownExists)
                {
                    string message = string.IsNullOrWhiteSpace(selection.selectedDropdownProfile)
                        ? "Please select a dropdown profile for the site."
                        : "The dropdown profile '" + selection.selectedDropdownProfile + "' could not be found." + Environment.NewLine + Environment.NewLine + "Use Manage to create the profile before creating the site.";
                    MessageBox.Show(dlg, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    cboDropdownProfile.Focus();
                    dlg.DialogResult = DialogResult.None;
                    return;
                }

                selection.selectedGeologyProfile = (cboGeologyProfile.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(selection.selectedGeologyProfile))
                {
                    MessageBox.Show(dlg, "Please select a geology profile for the site.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    cboGeologyProfile.Focus();
                    dlg.DialogResult = DialogResult.None;
                    return;
                }

                // Geology profiles are discovered again from the repository root at this moment,
                // not taken from the cached list.
                if (!new JsonGeologyCatalogStore().DiscoverProfiles(Owner._geologyRepositoryRoot).Any(selection.MatchesGeologyProfile))
                {
                    MessageBox.Show(dlg, "The geology profile '" + selection.selectedGeologyProfile + "' could not be found." + Environment.NewLine + Environment.NewLine + "Use Import PBDB to create the profile before creating the site.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    cboGeologyProfile.Focus();
                    dlg.DialogResult = DialogResult.None;
                    return;
                }

                dlg.DialogResult = DialogResult.OK;
            }
        }

        private sealed class CurrentTextMatcher
        {
            public string currentText;

            /// <summary>
            /// Case-insensitive comparison under the current culture; a null value throws.
            /// </summary>
            internal bool MatchesCurrentText(string value)
            {
                return value.Equals(currentText, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// State shared between ShowProfileNamePrompt and the OK handler: the text box read on OK,
        /// the prompt that owns its messages, and the result read after ShowDialog.
        /// </summary>
        private sealed class ProfileNamePrompt
        {
            public TextBox textBox;
            public Form prompt;
            public string dialogTitle;
            public string result;

            /// <summary>
            /// A blank or whitespace entry shows a message and returns without a DialogResult, so
            /// the prompt stays open; otherwise the trimmed value is stored before the prompt
            /// closes with OK.
            /// </summary>
            internal void OnOkClicked(object sender, EventArgs e)
            {
                string value = (textBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    MessageBox.Show(prompt, "Please enter a profile name.", dialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    textBox.Focus();
                    return;
                }
                result = value;
                prompt.DialogResult = DialogResult.OK;
                prompt.Close();
            }
        }

        /// <summary>
        /// Fallback match for FindProfilePath: compares a file name without its extension with the
        /// requested name, ignoring case.
        /// </summary>
        private sealed class RequestedFileMatcher
        {
            public string requested;

            internal bool MatchesRequestedName(string path)
            {
                return Path.GetFileNameWithoutExtension(path).Equals(requested, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Snapshot of dropdown names taken before a profile is created, plus the name that was
        /// typed.
        /// </summary>
        private sealed class NewProfileTracker
        {
            public HashSet<string> profilesBeforeCreation;
            public string newProfileName;

            /// <summary>
            /// Contains uses the set's case-insensitive comparer from CreateDropdownProfile, so
            /// "Quarry" and "QUARRY" count as the same profile.
            /// </summary>
            internal bool WasExistingProfile(string profileName)
            {
                return profilesBeforeCreation.Contains(profileName);
            }

            internal bool IsNewProfileName(string profileName)
            {
                return profileName.Equals(newProfileName, StringComparison.CurrentCultureIgnoreCase);
            }

            /// <summary>
            /// True for names that were not in the snapshot, i.e. profiles added while the manager
            /// was open.
            /// </summary>
            internal bool IsAddedProfile(string profileName)
            {
                return !profilesBeforeCreation.Contains(profileName);
            }
        }

        private sealed partial class GeologyImportState
        {
            public IReadOnlyList<GeologyProfileFileInfo> existingProfiles;
        }
    }

    #pragma warning restore CA1416
}
