/*
 * Handles record backups, version recovery, new specimen and site records, and the new-site setup
 * dialog for the main window. Backup and restore work on exactly one selected file path, and they
 * match open editor windows to it by comparing full paths without regard to case, so those windows
 * can be prepared before a snapshot and reloaded after a restore. Record creation is routed by the
 * current collection kind. Each new record is built as JSON, saved through JsonStore, added to the
 * search index and list, and then opened. These steps share _currentRepositoryRoot, _docCount,
 * _classificationView and the status label.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Text;
using CalteMex;
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Backup;
using CalteMex.Updates;
using CalteMex.UI;
using TaxonomyImpact;
using WinFormsMdiPrototype;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace CalteMex
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Takes a validated snapshot of the single selected record, labelled "Manual backup", and
        /// reports the result in a message box. Open windows showing the same file are prepared
        /// first, so the snapshot is taken from a state those windows have agreed to.
        /// </summary>
        private void CreateManualRecordBackup()
        {
            var selected = GetSelectedFilePaths();
            // Zero selected files or several selected files both stop here with an information
            // message, because the snapshot service takes exactly one path.
            if (selected.Count != 1)
            {
                MessageBox.Show(
                    this,
                    "Select one specimen or site record before creating a manual backup.",
                    "Record backup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // If any open window for this record declines to prepare, the backup is abandoned
            // silently; that window is left to tell the user why.
            if (!PrepareOpenWindowsForRestore(selected[0]))
            {
                return;
            }

            try
            {
                // Any exception from the snapshot lands in the catch below, so the status bar only
                // changes when a backup really exists.
                var info = RecordVersionService.CreateManualSnapshot(selected[0], "Manual backup");
                // CreatedUtc is shown in local time; "g" is the culture's short date and time
                // pattern, while the dialog below uses a fixed 24-hour layout.
                SetStatus($"Backup created for {Path.GetFileName(selected[0])} at {info.CreatedUtc.ToLocalTime():g}");
                MessageBox.Show(
                    this,
                    "A validated manual backup was created successfully." + Environment.NewLine + Environment.NewLine +
                    "Record: " + selected[0] + Environment.NewLine +
                    $"Backup time: {info.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
                    "Record backup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The exception message is passed through unchanged so the user sees the service's
                // own reason for the failure.
                MessageBox.Show(
                    this,
                    "The record backup could not be created." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Record backup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Strict entry point: unlike OpenRecordRecoveryForSelection, it refuses to open the
        /// recovery dialog unless exactly one record is selected.
        /// </summary>
        private void ViewRecordVersions()
        {
            var selected = GetSelectedFilePaths();
            if (selected.Count != 1)
            {
                MessageBox.Show(
                    this,
                    "Select one specimen or site record to view and restore its versions.",
                    "Record recovery",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            OpenRecordRecovery(selected[0]);
        }

        private void OpenRecordRecoveryForSelection()
        {
            var selected = GetSelectedFilePaths();
            // Lenient entry point: with zero or several selected files the dialog opens with a
            // null initial record and the user picks one inside it.
            OpenRecordRecovery(selected.Count == 1 ? selected[0] : null);
        }

        /// <summary>
        /// Both repository roots are passed so the dialog can work with specimen and site records
        /// alike. The restore handlers are attached before the modal ShowDialog, and the using
        /// declaration disposes the form, together with its subscriptions, once it closes.
        /// </summary>
        private void OpenRecordRecovery(string initialRecordPath)
        {
            using var form = new RecordRecoveryForm(
                initialRecordPath,
                new[] { _specimensRepositoryRoot, _sitesRepositoryRoot });
            form.RestoreStarting += OnRecordRestoreStarting;
            form.RestoreCompleted += OnRecordRestored;
            form.ShowDialog(this);
        }

        /// <summary>
        /// Opens the recovery dialog on a set of paths rather than one. Blank entries are dropped,
        /// relative paths are made absolute, and duplicates are removed without regard to case; for
        /// example "a.json" and "A.JSON" in the same folder become one entry. This variant uses a
        /// different pair of restore handlers from OpenRecordRecovery.
        /// </summary>
        private void AttachComparisonForms(IEnumerable<string> recordPaths)
        {
            using var form = new RecordRecoveryForm(
                recordPaths
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(Path.GetFullPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                new[] { _specimensRepositoryRoot, _sitesRepositoryRoot });
            form.RestoreStarting += OnRecordRestoreStartingCheck;
            form.RestoreCompleted += OnRecordRestoredNotify;
            form.ShowDialog(this);
        }

        /// <summary>
        /// Returns false as soon as one matching window refuses TryPrepareForExternalRestore.
        /// Windows already asked before the refusal stay prepared, since nothing here undoes them.
        /// Matching uses full paths compared ordinally and case-insensitively, so relative or
        /// differently cased paths to the same file still match.
        /// </summary>
        private bool PrepareOpenWindowsForRestore(string recordPath)
        {
            recordPath = Path.GetFullPath(recordPath);
            // Records which windows were already asked, so _classificationView is not asked a
            // second time if it is also one of the MDI children.
            var closed = new HashSet<Form>();

            foreach (var child in MdiChildren
                .OfType<ScientificClassificationViewForm>()
                .Where(child => !string.IsNullOrWhiteSpace(child.LoadedPath))
                .Where(child => string.Equals(
                    Path.GetFullPath(child.LoadedPath!),
                    recordPath,
                    StringComparison.OrdinalIgnoreCase)))
            {
                if (!child.TryPrepareForExternalRestore())
                {
                    return false;
                }

                closed.Add(child);
            }

            foreach (var child in MdiChildren
                .OfType<FossilSiteViewForm>()
                .Where(child => !string.IsNullOrWhiteSpace(child.LoadedPath))
                .Where(child => string.Equals(
                    Path.GetFullPath(child.LoadedPath!),
                    recordPath,
                    StringComparison.OrdinalIgnoreCase)))
            {
                if (!child.TryPrepareForExternalRestore())
                {
                    return false;
                }

                closed.Add(child);
            }

            // _classificationView is checked on its own because it may not be among the MDI
            // children of either type. Its answer becomes the method's result directly.
            if (_classificationView is not null &&
                !closed.Contains(_classificationView) &&
                !string.IsNullOrWhiteSpace(_classificationView.LoadedPath) &&
                string.Equals(
                    Path.GetFullPath(_classificationView.LoadedPath!),
                    recordPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return _classificationView.TryPrepareForExternalRestore();
            }

            return true;
        }

        /// <summary>
        /// Runs after a version has been written back to disk. It reloads every open view of the
        /// record, using the same full-path, case-insensitive matching as
        /// PrepareOpenWindowsForRestore, then refreshes the search index and the list. The reloaded
        /// set keeps _classificationView from being reloaded twice.
        /// </summary>
        private void RestoreRecordVersion(string recordPath)
        {
            recordPath = Path.GetFullPath(recordPath);
            var reloaded = new HashSet<Form>();

            foreach (var child in MdiChildren
                .OfType<ScientificClassificationViewForm>()
                .Where(child => !string.IsNullOrWhiteSpace(child.LoadedPath))
                .Where(child => string.Equals(
                    Path.GetFullPath(child.LoadedPath!),
                    recordPath,
                    StringComparison.OrdinalIgnoreCase)))
            {
                child.ReloadRecordFromDisk();
                reloaded.Add(child);
            }

            foreach (var child in MdiChildren
                .OfType<FossilSiteViewForm>()
                .Where(child => !string.IsNullOrWhiteSpace(child.LoadedPath))
                .Where(child => string.Equals(
                    Path.GetFullPath(child.LoadedPath!),
                    recordPath,
                    StringComparison.OrdinalIgnoreCase)))
            {
                child.ReloadRecordFromDisk();
                reloaded.Add(child);
            }

            if (_classificationView is not null &&
                !reloaded.Contains(_classificationView) &&
                !string.IsNullOrWhiteSpace(_classificationView.LoadedPath) &&
                string.Equals(
                    Path.GetFullPath(_classificationView.LoadedPath!),
                    recordPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                _classificationView.ReloadRecordFromDisk();
            }

            try
            {
                // Index errors and a missing file are ignored on purpose, so a failed index update
                // never stops the list refresh and status message below.
                if (File.Exists(recordPath))
                {
                    var restoredJson = File.ReadAllText(recordPath, Encoding.UTF8);
                    UpdateSearchIndexForFile(recordPath, restoredJson);
                }
            }
            catch
            {
            }

            // The list is rebuilt before selecting, so the restored path is present when
            // SelectIndexItemByPath looks for it.
            RefreshIndexList(true);
            SelectIndexItemByPath(recordPath);
            SetStatus("Restored record version: " + Path.GetFileName(recordPath));
        }

        private void SetStatus(string text)
        {
            _statusLabel.Text = text;
        }

        // ------------------------------------------------------------
        // EDIT COMMANDS
        // ------------------------------------------------------------
        private void AddRecord()
        {
            // Every record creation goes through the writable-collection check first; the text
            // passed in describes the blocked action to the user.
            if (!RequireWritableCollection("create a new record"))
            {
                return;
            }

            if (_currentKind == CollectionKind.Sites)
            {
                CreateSiteRecord();
                return;
            }

            CreateSpecimenRecord();
        }

        /// <summary>
        /// Builds a specimen from the record template plus a site file the user picks, stamps it
        /// with an inventory number, saves it, indexes it and opens it. Each user cancel returns
        /// with its own status message, and any exception ends in a single error dialog.
        /// </summary>
        private void CreateSpecimenRecord()
        {
            try
            {
                // The counter goes up before any prompt, so it also counts attempts the user later
                // cancels or that fail.
                _docCount++;
                _ = Directory.CreateDirectory(_currentRepositoryRoot);
                // Checked before the new file is saved: true only when the specimens folder has no
                // top-level .json files, which means this will be the collection's first specimen.
                var createFirstSpecimenForSelectedSite =
                    !Directory.EnumerateFiles(_currentRepositoryRoot, "*.json", SearchOption.TopDirectoryOnly).Any();

                var selectedSitePath = SelectSiteFile();

                if (string.IsNullOrWhiteSpace(selectedSitePath))
                {
                    SetStatus("Add specimen record cancelled (no site selected)");
                    return;
                }

                // Three outcomes. CompleteSite switches to the site workflow and stops here,
                // Cancel stops, and any other choice carries on with specimen creation.
                var unacceptedSiteStep = OnboardingPrompts.CheckSiteBeforeSpecimen(this, selectedSitePath);
                if (unacceptedSiteStep == SiteCompletionChoice.CompleteSite)
                {
                    OpenSitesStart(selectedSitePath);
                    SetStatus("Specimen creation paused so Site information can be completed");
                    return;
                }

                if (unacceptedSiteStep == SiteCompletionChoice.Cancel)
                {
                    SetStatus("Add specimen record cancelled");
                    return;
                }

                var specimenLabel = PromptInventoryNumber("New specimen record", null);
                if (string.IsNullOrWhiteSpace(specimenLabel))
                {
                    SetStatus("Add specimen record cancelled (inventory number is required)");
                    return;
                }

                // Order matters: site data is merged into the template first and the inventory
                // number is set afterwards, so the label entered by the user wins over anything
                // carried over from the site.
                var templateJson = BuildNewRecordTemplate();
                var siteJson = File.ReadAllText(selectedSitePath, Encoding.UTF8);
                var jsonText = CreateSpecimenFromSite(templateJson, siteJson);
                jsonText = SetInventoryNumber(jsonText, specimenLabel);
                // The file name comes from the inventory number, with BuildUniqueSpecimenPath
                // choosing the final path inside the folder.
                var filePath = BuildUniqueSpecimenPath(_currentRepositoryRoot, specimenLabel);

                // The file is saved before the index update. If the save throws, the index and
                // list are left untouched and the catch shows the folder involved.
                JsonStore.SaveRawJson(filePath, jsonText, "Create specimen record");

                UpdateSearchIndexForFile(filePath, jsonText);

                RefreshIndexList(true);
                SelectIndexItemByPath(filePath);
                OpenFile(filePath);
                var activeCollection = _collectionContext.ActiveCollection;
                // After the first specimen in a non-demo collection, the collection manager is
                // queued with BeginInvoke, so it opens only after this handler has finished and
                // the new record is showing.
                if (createFirstSpecimenForSelectedSite && activeCollection is not null && !OnboardingPrompts.IsDemoCollection(activeCollection))
                {
                    _ = BeginInvoke(new Action(OpenCollectionManager));
                }

                SetStatus("New specimen record created: " + specimenLabel);
            }
            catch (Exception ex)
            {
                // The message includes the repository folder because a failed directory creation
                // or save usually depends on that location.
                MessageBox.Show(
                    this,
                    "The new specimen record could not be created or saved." + Environment.NewLine + Environment.NewLine +
                    "Reason: " + ex.Message + Environment.NewLine + Environment.NewLine +
                    "Specimens folder:" + Environment.NewLine +
                    _currentRepositoryRoot,
                    "New specimen record",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                SetStatus("Add specimen record failed");
            }
        }


        /// <summary>
        /// Each unavailable import or migration command sends its own feature id to one shared
        /// message.
        /// </summary>
        private void ShowMicrosoftAccessImportUnavailable()
        {
            ShowFeatureNotInBuild(CalteMex.Licensing.CalteMexFeature.MicrosoftAccessImport);
        }

        private void ShowTriloBaseImportUnavailable()
        {
            ShowFeatureNotInBuild(CalteMex.Licensing.CalteMexFeature.TriloBaseImport);
        }

        private void ShowTriloBaseMigrationUnavailable()
        {
            ShowFeatureNotInBuild(CalteMex.Licensing.CalteMexFeature.TriloBaseFullRelationalMigration);
        }

        private void ShowFileMakerImportUnavailable()
        {
            ShowFeatureNotInBuild(CalteMex.Licensing.CalteMexFeature.FileMakerImport);
        }

        /// <summary>
        /// Looks up the feature's display name in FeatureCatalog and tells the user it is absent
        /// from this build.
        /// </summary>
        private void ShowFeatureNotInBuild(
            CalteMex.Licensing.CalteMexFeature feature)
        {
            var engine = CalteMex.Licensing.FeatureCatalog.Get(feature);
            MessageBox.Show(
                this,
                engine.DisplayName + " is not compiled into this CalteMex Free build.",
                "Feature not present in this build",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Same save, index, refresh, select and open sequence as specimen creation, except that
        /// the JSON comes from the site setup dialog and the file name comes from the site name.
        /// </summary>
        private void CreateSiteRecord()
        {
            try
            {
                _docCount++;
                _ = Directory.CreateDirectory(_currentRepositoryRoot);

                // Starts with an empty site name. A null result means the dialog was closed
                // without OK.
                var setup = PromptSiteSetup("New site record", string.Empty);
                if (setup is null)
                {
                    SetStatus("Add site record cancelled");
                    return;
                }

                var jsonText = SiteRecordSetup.CreateEmptySiteRecordJson(setup);
                var filePath = BuildUniqueRecordPath(_currentRepositoryRoot, setup.SiteName);

                JsonStore.SaveRawJson(filePath, jsonText, "Create site record");

                UpdateSearchIndexForFile(filePath, jsonText);

                RefreshIndexList(true);
                SelectIndexItemByPath(filePath);
                OpenFile(filePath);

                SetStatus("New site record created: " + setup.SiteName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "The new site record could not be created or saved." + Environment.NewLine + Environment.NewLine +
                    "Reason: " + ex.Message + Environment.NewLine + Environment.NewLine +
                    "Sites folder:" + Environment.NewLine +
                    _currentRepositoryRoot,
                    "New site record",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                SetStatus("Add site record failed");
            }
        }

        /// <summary>
        /// Builds a modal dialog for the site name and three profile choices, and returns null
        /// unless it closes with DialogResult.OK. Button clicks, formation changes and OK
        /// validation are delegated to ProfileSetupController, which is given the dialog's controls
        /// and the profile lists.
        /// </summary>
        private SiteSetupDefinition? PromptSiteSetup(string title, string? initialSiteName = null)
        {
            // Each profile list is cleaned the same way: blanks removed, names trimmed, duplicates
            // merged case-insensitively under the current culture with the first one kept, then
            // sorted. For example, " Base ", "base" and "" become just "Base".
            var taxonomyProfiles = GetTaxonomyProfileNames()
                .Where(profile => !string.IsNullOrWhiteSpace(profile))
                .Select(profile => profile.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(profile => profile, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            var dropdownProfiles = GetDropdownProfileNames()
                .Where(profile => !string.IsNullOrWhiteSpace(profile))
                .Select(profile => profile.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(profile => profile, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            var geologyProfiles = GetGeologyProfileNames()
                .Where(profile => !string.IsNullOrWhiteSpace(profile))
                .Select(profile => profile.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(profile => profile, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            using Form dlg = new()
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(850, 425)
            };
            // Links the dialog to its help topic so context help opens the page for site setup.
            global::CalteMex.Help.WinForms.HtmlHelpService.SetContext(dlg, global::CalteMex.Help.WinForms.HelpContextIds.NewSiteSetupAndProfileSelection);

            // Delays are in milliseconds; the long AutoPopDelay leaves the wrapped tooltip text on
            // screen long enough to read.
            using var toolTips = new ToolTip
            {
                AutoPopDelay = 9000,
                InitialDelay = 400,
                ReshowDelay = 100
            };
            var lblHelp = new Label
            {
                Left = 12,
                Top = 12,
                Width = 820,
                Height = 42,
                Text = "Create the site identity and choose the default configuration profiles for this site. Use the buttons beside a profile to create or import one without leaving this workflow."
            };

            var lblSite = new Label
            {
                Left = 12,
                Top = 65,
                Width = 170,
                Height = 24,
                Text = "Site identification"
            };

            var txtSiteName = new TextBox
            {
                Left = 190,
                Top = 62,
                Width = 630,
                Text = initialSiteName ?? string.Empty,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // The formation label and box start hidden; the box's TextChanged event is handled by
            // the controller.
            var lblFormation = new Label
            {
                Left = 12,
                Top = 103,
                Width = 170,
                Height = 24,
                Text = "Formation",
                Visible = false
            };

            var txtFormation = new TextBox
            {
                Left = 190,
                Top = 100,
                Width = 630,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Visible = false
            };

            var lblTaxonProfile = new Label
            {
                Left = 12,
                Top = 105,
                Width = 170,
                Height = 42,
                Text = $"Taxonomy profile"
            };

            // DropDownList restricts the value to the loaded profile names, so free text cannot be
            // typed in.
            var cboTaxonomyProfile = new ComboBox
            {
                Left = 190,
                Top = 102,
                Width = 470,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoCompleteMode = AutoCompleteMode.None,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var btnCreateProfile = new Button
            {
                Left = 675,
                Top = 100,
                Width = 145,
                Height = 29,
                Text = "Build / import...",
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            var lblTaxonProfileHint = new Label
            {
                Left = 190,
                Top = 132,
                Width = 630,
                Height = 34,
                ForeColor = SystemColors.GrayText,
                Text = "Select an existing profile, or create a new profile and open the Simple PBDB Taxonomy Importer."
            };

            var lblDropdownProfile = new Label
            {
                Left = 12,
                Top = 175,
                Width = 170,
                Height = 42,
                Text = $"Dropdown profile"
            };

            var cboDropdownProfile = new ComboBox
            {
                Left = 190,
                Top = 172,
                Width = 470,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoCompleteMode = AutoCompleteMode.None,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var btnCreateDropdownProfile = new Button
            {
                Left = 675,
                Top = 170,
                Width = 145,
                Height = 29,
                Text = "Manage...",
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            var lblDropdownProfileHint = new Label
            {
                Left = 190,
                Top = 202,
                Width = 630,
                Height = 40,
                ForeColor = SystemColors.GrayText,
                Text = "Create a named dropdown profile first, then open Dropdown Management on that profile."
            };

            var lblGeologyProfile = new Label
            {
                Left = 12,
                Top = 245,
                Width = 170,
                Height = 42,
                Text = "Geology profile"
            };

            var cboGeologyProfile = new ComboBox
            {
                Left = 190,
                Top = 242,
                Width = 470,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoCompleteMode = AutoCompleteMode.None,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var btnImportPbdbGeologyProfile = new Button
            {
                Left = 675,
                Top = 240,
                Width = 145,
                Height = 29,
                Text = "Import PBDB...",
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            var lblGeologyProfileHint = new Label
            {
                Left = 190,
                Top = 272,
                Width = 630,
                Height = 42,
                ForeColor = SystemColors.GrayText,
                Text = "Select an existing profile, or create a new named profile and import geology from PBDB."
            };

            // Each combo box is filled with its first profile as the default; an empty list passes
            // a null default.
            PopulateComboBox(cboTaxonomyProfile, taxonomyProfiles, taxonomyProfiles.FirstOrDefault());
            PopulateComboBox(cboDropdownProfile, dropdownProfiles, dropdownProfiles.FirstOrDefault());
            PopulateComboBox(cboGeologyProfile, geologyProfiles, geologyProfiles.FirstOrDefault());
            // A geology profile matching the legacy FileMaker import name, compared
            // case-insensitively, replaces the first-item default as the preselected geology
            // profile.
            var legacyGeologyProfile = geologyProfiles.FirstOrDefault(profile => string.Equals(profile, FileMakerSpecimenImportService.LegacyProfileName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(legacyGeologyProfile))
            {
                cboGeologyProfile.Text = legacyGeologyProfile;
            }

            // The profile buttons, the formation box and OK are handled by ProfileSetupController,
            // which creates or imports profiles with this collection's setup service.
            var controller = new ProfileSetupController
            {
                Owner = this,
                dlg = dlg,
                title = title,
                txtSiteName = txtSiteName,
                txtFormation = txtFormation,
                lblDropdownProfile = lblDropdownProfile,
                cboTaxonomyProfile = cboTaxonomyProfile,
                cboDropdownProfile = cboDropdownProfile,
                cboGeologyProfile = cboGeologyProfile,
                taxonomyProfiles = taxonomyProfiles,
                dropdownProfiles = dropdownProfiles,
                geologyProfiles = geologyProfiles
            };
            btnCreateProfile.Click += controller.OpenDropdownManager;
            btnCreateDropdownProfile.Click += controller.OnCreateDropdown;
            btnImportPbdbGeologyProfile.Click += controller.OpenGeologyImport;
            txtFormation.TextChanged += controller.OnFormationChanged;
            // Changing the dropdown profile triggers the controller's geology selection, so the
            // geology choice can follow the dropdown choice.
            cboDropdownProfile.SelectedIndexChanged += controller.SelectFirstGeologyProfile;

            toolTips.SetToolTip(btnCreateProfile, ToolTipTextFormatter.Wrap("Ask for a new taxonomy profile name, create it, and open the Simple PBDB Taxonomy Importer.", 72));

            toolTips.SetToolTip(btnCreateDropdownProfile, ToolTipTextFormatter.Wrap("Ask for a new dropdown profile name, create it, and open Dropdown Management on that profile.", 72));

            // Both PBDB buttons are marked with the PbdbAdvancedTools feature through
            // FeatureUiManager.
            CalteMex.UI.FeatureUiManager.MarkButton(btnCreateProfile, CalteMex.Licensing.CalteMexFeature.PbdbAdvancedTools);
            CalteMex.UI.FeatureUiManager.MarkButton(btnImportPbdbGeologyProfile, CalteMex.Licensing.CalteMexFeature.PbdbAdvancedTools);


            toolTips.SetToolTip(btnImportPbdbGeologyProfile, ToolTipTextFormatter.Wrap("Ask for a new geology profile name, create it, and open the PBDB Geology Importer. CalteMex Pro feature.", 72));

            // OK has no DialogResult of its own, so clicking it or pressing Enter does not close
            // the dialog; closing with OK is left to the ValidateSiteInputs click handler.
            var btnOk = new Button
            {
                Text = "OK",
                Width = 100,
                Height = 30,
                Left = 615,
                Top = 380,
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom
            };

            // Cancel carries DialogResult.Cancel, which closes the modal dialog and makes
            // PromptSiteSetup return null.
            var btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Width = 100,
                Height = 30,
                Left = 730,
                Top = 380,
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom
            };

            // Enter confirms through OK's checks, Escape cancels through Cancel's DialogResult.
            dlg.AcceptButton = btnOk;
            dlg.CancelButton = btnCancel;
            btnOk.Click += controller.ValidateSiteInputs;

            dlg.Controls.Add(lblHelp);
            dlg.Controls.Add(lblSite);
            dlg.Controls.Add(txtSiteName);
            dlg.Controls.Add(lblFormation);
            dlg.Controls.Add(txtFormation);
            dlg.Controls.Add(lblTaxonProfile);
            dlg.Controls.Add(cboTaxonomyProfile);
            dlg.Controls.Add(btnCreateProfile);
            dlg.Controls.Add(lblTaxonProfileHint);
            dlg.Controls.Add(lblDropdownProfile);
            dlg.Controls.Add(cboDropdownProfile);
            dlg.Controls.Add(btnCreateDropdownProfile);
            dlg.Controls.Add(lblDropdownProfileHint);
            dlg.Controls.Add(lblGeologyProfile);
            dlg.Controls.Add(cboGeologyProfile);
            dlg.Controls.Add(btnImportPbdbGeologyProfile);
            dlg.Controls.Add(lblGeologyProfileHint);
            dlg.Controls.Add(btnOk);
            dlg.Controls.Add(btnCancel);

            // Selecting the text first means typing replaces any initial site name instead of
            // adding to it.
            txtSiteName.SelectAll();
            txtSiteName.Focus();

            var dialogResult = dlg.ShowDialog(this);
            if (dialogResult != DialogResult.OK)
            {
                return null;
            }

            // Only the taxonomy profile goes through NormalizeProfileName. The dropdown and
            // geology values are only trimmed, and null text is turned into an empty string.
            var setupDefinition = new SiteSetupDefinition
            {
                SiteName = txtSiteName.Text.Trim(),
                FormationName = txtFormation.Text.Trim(),
                TaxonomyProfile = NormalizeProfileName(cboTaxonomyProfile.Text),
                DropdownProfile = (cboDropdownProfile.Text ?? string.Empty).Trim(),
                GeologyProfile = (cboGeologyProfile.Text ?? string.Empty).Trim()
            };

            return setupDefinition;
        }


        /// <summary>
        /// Reduces a value to a bare profile name. For example, " profiles\Fossils.JSON " is
        /// trimmed, loses its .json extension because the check ignores case, and becomes
        /// "Fossils". A value with no extension such as "dir/name" becomes "name", and null becomes
        /// an empty string.
        /// </summary>
        private static string NormalizeProfileName(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                text = Path.GetFileNameWithoutExtension(text);
            }

            return Path.GetFileName(text).Trim();
        }
    }
}
