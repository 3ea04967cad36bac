/*
 * Runs a modal WinForms editor for one JSON geology catalog at a time. The catalog is chosen from
 * the profile files the store discovers in a folder inside the active collection's Geology folder.
 * The tree picks a section, and each selection rebuilds the grid from the in-memory _catalog,
 * tagging rows with the record ids that the edit, duplicate, remove and move commands look up.
 * Edits change _catalog and call MarkDirty; nothing reaches disk until SaveCurrent validates and
 * writes through the store. Switching, refreshing, creating, renaming and closing all check _dirty
 * and prompt first, while _switchingProfile mutes the combo handler during programmatic changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using TaxonomyImpact;
using CalteMex.Collections;
using CalteMex.Geology.Domain;
using CalteMex.Geology.Persistence;
using CalteMex.Geology.Services;
using CalteMex.Geology.Migration;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.UI.Dropdowns;

namespace CalteMex.UI.Geology
{
    /// <summary>Modal repository-backed manager for geological unit, age and lithology catalogs.</summary>
    public sealed class GeologyManagerForm : Form
    {
        /// <summary>
        /// Throws when the path is null, when the collection's Geology folder is blank, or when
        /// CollectionDataPathProvider does not report the path as inside that folder. Collaborators
        /// that are not supplied are created here, and the default migration service gets the same
        /// store and validator. The three Configure steps run before LoadInitialProfile because
        /// loading selects combo items and tree nodes, and the grid is only filled by the
        /// AfterSelect handler that ConfigureEvents attaches.
        /// </summary>
        public GeologyManagerForm(
            string pathOrDirectory,
            bool showInternalIds = false,
            IGeologyCatalogStore store = null,
            GeologyCatalogValidator validator = null,
            GeologyMigrationService migrationService = null)
        {
            _pathOrDirectory = pathOrDirectory ?? throw new ArgumentNullException(nameof(pathOrDirectory));
            var collectionGeologyFolder = CollectionDataPathProvider.GeologyFolder;
            if (string.IsNullOrWhiteSpace(collectionGeologyFolder) || !CollectionDataPathProvider.IsWithinFolder(_pathOrDirectory, collectionGeologyFolder))
                throw new InvalidOperationException("The Geological Information Manager must use the active collection Geology folder.");
            _showInternalIds = showInternalIds;
            _store = store ?? new JsonGeologyCatalogStore();
            _validator = validator ?? new GeologyCatalogValidator();
            _migrationService = migrationService ?? new GeologyMigrationService(null, _store, _validator);

            base.Text = "CalteMex — Geological Information Manager";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1320;
            Height = 820;
            MinimumSize = new Size(920, 620);
            MinimizeBox = false;
            ShowIcon = false;

            ConfigureGrid();
            ConfigureLayout();
            ConfigureEvents();
            LoadInitialProfile();
        }

        /// <summary>
        /// Preferred width in pixels of the navigation pane; ApplyDefaultSplitterLayout shrinks it
        /// when the form is too narrow to also keep the list pane's minimum.
        /// </summary>
        private const int DesiredInitialSplitterDistance = 245;

        /// <summary>
        /// Tag values of the top-level tree nodes. The children of the Stratigraphic Ages node
        /// carry a StratigraphicAgeRank tag instead, which CurrentSection maps back to
        /// StratigraphicAges.
        /// </summary>
        private enum GeologySection
        {
            GeologicalUnits,
            StratigraphicAges,
            Lithologies,
            Environments,
            Localities,
            Paleocoordinates,
            References,
            Sources,
            Validation
        }

        /// <summary>
        /// File or directory given at construction. Profile discovery and new profile paths are
        /// built from it, and when it names an existing file, that file is preferred at start-up.
        /// </summary>
        private readonly string _pathOrDirectory;
        private readonly bool _showInternalIds;
        private readonly IGeologyCatalogStore _store;
        private readonly GeologyCatalogValidator _validator;
        private readonly GeologyMigrationService _migrationService;

        private readonly ComboBox _profileCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
        private readonly TextBox _searchBox = new() { Width = 220, PlaceholderText = "Filter current section..." };
        private readonly ToolStrip _profileTool = new() { GripStyle = ToolStripGripStyle.Hidden };
        private readonly ToolStrip _recordTool = new() { GripStyle = ToolStripGripStyle.Hidden };
        private readonly SplitContainer _split = new() { Dock = DockStyle.Fill };
        private readonly TreeView _sectionTree = new() { Dock = DockStyle.Fill, HideSelection = false };
        private readonly DataGridView _grid = new()
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells
        };
        private readonly Label _sectionDescription = new() { Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 8, 8, 4), AutoEllipsis = true };
        private readonly ToolStripStatusLabel _statusLabel = new("Ready");
        private readonly Button _okButton = new() { Text = "OK" };
        private readonly Button _cancelButton = new() { Text = "Cancel", DialogResult = DialogResult.Cancel };
        private readonly Button _applyButton = new() { Text = "Apply", Enabled = false };

        /// <summary>
        /// Profiles found by the last ReloadProfiles call, in the same order as the combo's items.
        /// </summary>
        private IReadOnlyList<GeologyProfileFileInfo> _profileFiles = Array.Empty<GeologyProfileFileInfo>();
        /// <summary>
        /// Profile the catalog was loaded from and is saved to. It is null before the first load
        /// and after DeleteProfile removes the last profile; while it is null, a dirty catalog
        /// cannot be saved.
        /// </summary>
        private GeologyProfileFileInfo _currentProfileFile;
        /// <summary>
        /// In-memory catalog that every grid, lookup and edit dialog reads and changes. It is
        /// replaced as a whole on each load, new profile or delete.
        /// </summary>
        private GeologyCatalog _catalog = new();
        /// <summary>
        /// Set by MarkDirty and by a hierarchy repair during load; cleared by a successful save and
        /// by loading or deleting a profile. It drives the Apply button, the close prompt and
        /// PromptToSaveIfDirty.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Raised while code rewrites the combo's items or selection, so the SelectedIndexChanged
        /// handler does not start a profile switch of its own.
        /// </summary>
        private bool _switchingProfile;
        /// <summary>
        /// True once the Cancel button has been pressed, so closing discards edits without asking.
        /// </summary>
        private bool _cancelClicked;
        /// <summary>
        /// True when the last load could not parse the file as JSON. Repair, PBDB import and rename
        /// refuse to run while it is set, and a successful save clears it.
        /// </summary>
        private bool _loadHadErrors;
        /// <summary>
        /// Result of the latest validation, shared by the Validation node's count, the Validation
        /// grid rows and the status bar counts.
        /// </summary>
        private IReadOnlyList<GeologyValidationIssue> _validationIssues = Array.Empty<GeologyValidationIssue>();
        /// <summary>
        /// Rank chosen under Stratigraphic Ages in the tree, or null for any other node. It filters
        /// the ages grid, selects the section description and sets the rank of a newly added age.
        /// </summary>
        private StratigraphicAgeRank? _ageRankFilter;

        /// <summary>
        /// Wraps cell and header text so auto-sized rows and headers grow to fit, and binds
        /// double-click to the edit command.
        /// </summary>
        private void ConfigureGrid()
        {
            _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _grid.CellDoubleClick += (_, e) =>
            {
                // RowIndex is -1 when a header is double-clicked, and Validation rows are findings
                // rather than records, so neither case opens an editor.
                if (e.RowIndex >= 0 && CurrentSection() != GeologySection.Validation) EditSelectedRecord();
            };
        }

        /// <summary>
        /// Builds the profile toolbar, the navigation tree in the left pane, the record toolbar and
        /// grid in the right pane, the status strip and the dialog buttons. In each container the
        /// Fill control is added before the docked ones. WinForms docks children from the last
        /// added backwards, so the top and bottom strips claim their edges first and the Fill
        /// control takes what remains.
        /// </summary>
        private void ConfigureLayout()
        {
            _profileTool.Items.Add(new ToolStripLabel("Geology profile:"));
            _profileTool.Items.Add(new ToolStripControlHost(_profileCombo));
            _profileTool.Items.Add(new ToolStripSeparator());
            _profileTool.Items.Add(ToolButton("New profile", (_, _) => NewProfile()));
            _profileTool.Items.Add(ToolButton("Rename", (_, _) => RenameProfile()));
            _profileTool.Items.Add(ToolButton("Profile details", (_, _) => EditProfileMetadata()));
            _profileTool.Items.Add(ToolButton("Delete profile", (_, _) => DeleteProfile()));
            _profileTool.Items.Add(ToolButton("Refresh", (_, _) => ReloadCurrentFromDisk()));
            _profileTool.Items.Add(new ToolStripSeparator());
            // FeatureUiManager receives two actions: one runs the full import and the other the
            // preview. FeatureUiManager decides which one runs.
            _profileTool.Items.Add(ToolButton("Import from PBDB [PRO]", (_, _) =>
                FeatureUiManager.Execute(this, CalteMex.Licensing.CalteMexFeature.PbdbAdvancedTools, () => ImportFromPbdb(false), () => ImportFromPbdb(true), CalteMex.Licensing.EntitlementOperation.View)));
            // Passing true shows the repair summary in a message box as well as in the status bar.
            _profileTool.Items.Add(ToolButton("Repair age hierarchy", (_, _) => RepairStratigraphicAgeHierarchy(true)));
            _profileTool.Items.Add(ToolButton("Migrate dropdown profiles", (_, _) => MigrateDropdownGeologyData()));
            _profileTool.Items.Add(new ToolStripSeparator());
            _profileTool.Items.Add(new ToolStripLabel("Search:"));
            _profileTool.Items.Add(new ToolStripControlHost(_searchBox));
            _profileTool.Dock = DockStyle.Top;

            var sectionTitle = new Label
            {
                Text = "Geological catalog",
                Dock = DockStyle.Top,
                Height = 34,
                Font = new Font(Font, FontStyle.Bold),
                Padding = new Padding(8, 9, 8, 4)
            };
            var navigationPanel = new Panel { Dock = DockStyle.Fill };
            navigationPanel.Controls.Add(_sectionTree);
            navigationPanel.Controls.Add(sectionTitle);
            _split.Panel1.Controls.Add(navigationPanel);

            _recordTool.Items.Add(ToolButton("Add", (_, _) => AddRecord()));
            _recordTool.Items.Add(ToolButton("Edit", (_, _) => EditSelectedRecord()));
            _recordTool.Items.Add(ToolButton("Duplicate", (_, _) => DuplicateSelectedRecord()));
            _recordTool.Items.Add(ToolButton("Remove", (_, _) => RemoveSelectedRecord()));
            _recordTool.Items.Add(new ToolStripSeparator());
            _recordTool.Items.Add(ToolButton("Move up", (_, _) => MoveSelected(-1)));
            _recordTool.Items.Add(ToolButton("Move down", (_, _) => MoveSelected(1)));
            _recordTool.Items.Add(new ToolStripSeparator());
            _recordTool.Items.Add(ToolButton("Validate", (_, _) => ValidateCatalog(true)));
            _recordTool.Dock = DockStyle.Top;

            var listPanel = new Panel { Dock = DockStyle.Fill };
            listPanel.Controls.Add(_grid);
            listPanel.Controls.Add(_sectionDescription);
            listPanel.Controls.Add(_recordTool);
            _split.Panel2.Controls.Add(listPanel);

            var status = new StatusStrip();
            status.Items.Add(_statusLabel);

            // Right-to-left flow places OK at the right edge, then Cancel, then Apply.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(10)
            };
            buttons.Controls.AddRange(new Control[] { _okButton, _cancelButton, _applyButton });

            Controls.Add(_split);
            Controls.Add(buttons);
            Controls.Add(status);
            Controls.Add(_profileTool);
            // Enter triggers OK, which saves. Escape triggers Cancel, whose click handler sets
            // _cancelClicked before its DialogResult closes the form.
            AcceptButton = _okButton;
            CancelButton = _cancelButton;
            // The splitter can only be positioned once the handle exists and has a real width, so
            // it is applied on Shown and again on every resize.
            Shown += (_, _) => ApplyDefaultSplitterLayout();
            Resize += (_, _) => ApplyDefaultSplitterLayout();
        }

        /// <summary>
        /// Wires the user-facing events. The close prompt and the profile-switch prompt both depend
        /// on _dirty, and every save path (OK, Apply and the prompts) goes through SaveCurrent.
        /// </summary>
        private void ConfigureEvents()
        {
            _profileCombo.SelectedIndexChanged += (_, _) =>
            {
                // Ignores selection changes made by ReloadProfiles or RestoreComboSelection.
                if (_switchingProfile) return;
                if (_profileCombo.SelectedItem is GeologyProfileFileInfo info)
                    SwitchToProfile(info);
            };
            _sectionTree.AfterSelect += (_, _) =>
            {
                // Rank child nodes set the filter and section nodes clear it; the grid is then
                // rebuilt for the new node. This also happens whenever RefreshSectionTree
                // reselects a node.
                _ageRankFilter = _sectionTree.SelectedNode?.Tag is StratigraphicAgeRank rank ? rank : null;
                RefreshCurrentSection();
            };
            // Every keystroke rebuilds the grid for the current section.
            _searchBox.TextChanged += (_, _) => RefreshCurrentSection();
            _applyButton.Click += (_, _) => SaveCurrent();
            _cancelButton.Click += (_, _) => _cancelClicked = true;
            // The button carries no DialogResult: under Mono a button's DialogResult closes the
            // form (and runs the closing prompt) before this handler saves. The dialog stays open
            // when saving is refused or fails.
            _okButton.Click += (_, _) =>
            {
                if (!SaveCurrent())
                {
                    DialogResult = DialogResult.None;
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            // Runs on every close path. After Cancel, or with nothing unsaved, the form closes
            // without asking. Cancel in the prompt keeps the form open, Yes keeps it open when the
            // save is declined or fails, and No closes and discards the edits.
            FormClosing += (_, e) =>
            {
                if (_cancelClicked || !_dirty) return;
                var result = MessageBox.Show(this, "Save changes to the current geology profile?", "CalteMex", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Cancel)
                    e.Cancel = true;
                else if (result == DialogResult.Yes && !SaveCurrent())
                    e.Cancel = true;
            };
        }

        /// <summary>
        /// Creates a toolbar button with its click handler. ApplyToolbarAvailability later
        /// identifies record buttons by this text.
        /// </summary>
        private ToolStripButton ToolButton(string text, EventHandler handler)
        {
            var button = new ToolStripButton(text);
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Picks the starting profile: the file named by _pathOrDirectory when it exists and is
        /// discovered, otherwise the first discovered profile. When no profile exists, an empty
        /// catalog is created in memory for a file named after the given file, or 'Default' for a
        /// directory, and marked dirty. Nothing is written until the user saves or accepts the
        /// close prompt.
        /// </summary>
        private void LoadInitialProfile()
        {
            var current = CurrentProfilePath();
            var selected = ReloadProfiles(current);
            if (selected != null)
            {
                SwitchToProfile(selected, true);
                return;
            }

            var name = File.Exists(_pathOrDirectory)
                ? Path.GetFileNameWithoutExtension(_pathOrDirectory)
                : "Default";
            // Only the path is built here; the file itself is first written by a successful
            // SaveCurrent.
            var path = _store.BuildProfileFilePath(_pathOrDirectory, name);
            _currentProfileFile = new GeologyProfileFileInfo { FilePath = path, ProfileName = name };
            _catalog = new GeologyCatalog();
            _catalog.Profile.Name = name;
            _catalog.Normalize(name);
            // Marking the catalog dirty enables Apply and makes closing ask whether to write the
            // new profile.
            MarkDirty();
            RefreshSectionTree();
            SetStatus("No geology profile existed. A new unsaved profile was initialized.");
        }

        /// <summary>
        /// Re-reads the profile files and repopulates the combo. It selects the profile whose path
        /// matches preferredPath, ignoring case, or else the first one, and returns it; it returns
        /// null when no profile exists. It does not load the catalog; callers pass the result to
        /// SwitchToProfile when a load is wanted.
        /// </summary>
        private GeologyProfileFileInfo ReloadProfiles(string preferredPath = null)
        {
            _profileFiles = _store.DiscoverProfiles(_pathOrDirectory);
            GeologyProfileFileInfo selected = null;
            _switchingProfile = true;
            try
            {
                // The data source is cleared first because Items cannot be modified while a
                // DataSource is bound.
                _profileCombo.DataSource = null;
                _profileCombo.Items.Clear();
                foreach (var item in _profileFiles)
                    _profileCombo.Items.Add(item);
                if (_profileFiles.Count > 0)
                {
                    selected = _profileFiles.FirstOrDefault(p => !string.IsNullOrWhiteSpace(preferredPath) &&
                        string.Equals(p.FilePath, preferredPath, StringComparison.OrdinalIgnoreCase)) ?? _profileFiles[0];
                    _profileCombo.SelectedItem = selected;
                }
            }
            finally
            {
                _switchingProfile = false;
            }
            return selected;
        }

        /// <summary>
        /// Returns the full path of the given file when _pathOrDirectory is an existing file,
        /// otherwise the path of the loaded profile. At start-up with a directory that path is
        /// null, so ReloadProfiles falls back to the first profile.
        /// </summary>
        private string CurrentProfilePath()
        {
            if (File.Exists(_pathOrDirectory)) return Path.GetFullPath(_pathOrDirectory);
            return _currentProfileFile?.FilePath;
        }

        /// <summary>
        /// Loads a profile into the editor. Without force it does nothing when the same path,
        /// ignoring case, is already loaded. If the save prompt is cancelled or the save fails, the
        /// combo is put back on the loaded profile and nothing changes. On a parse failure the
        /// store's catalog is used as returned and the repair is skipped. Otherwise the repair may
        /// change the catalog in memory, which leaves it dirty so that only an explicit save writes
        /// the repair.
        /// </summary>
        private void SwitchToProfile(GeologyProfileFileInfo info, bool force = false)
        {
            if (!force && _currentProfileFile != null &&
                string.Equals(_currentProfileFile.FilePath, info.FilePath, StringComparison.OrdinalIgnoreCase)) return;
            if (!PromptToSaveIfDirty())
            {
                RestoreComboSelection();
                return;
            }
            _currentProfileFile = info;
            var result = _store.Load(info.FilePath);
            _catalog = result.Catalog;
            _loadHadErrors = !result.IsValidJson;
            // The rank filter of the previous profile is dropped so the tree reselects by section.
            _ageRankFilter = null;
            var repair = _loadHadErrors
                ? new StratigraphicAgeRepairResult()
                : StratigraphicAgeClassificationService.RepairCatalog(_catalog, true);
            // _dirty is set directly rather than through MarkDirty; the status line is left to the
            // load message written below.
            _dirty = repair.Changed;
            _applyButton.Enabled = repair.Changed;
            _searchBox.Clear();
            RefreshSectionTree();
            // The status written here is replaced by the load message below.
            ValidateCatalog();
            if (_loadHadErrors)
                SetStatus("Profile could not be parsed: " + result.ErrorMessage);
            else
                SetStatus(repair.Changed
                    ? $"Loaded '{info.ProfileName}'. Stratigraphic hierarchy repaired in memory: {repair.ToSummary()}. Click Apply or OK to save."
                    : $"Loaded '{info.ProfileName}'.");
            if (_loadHadErrors)
                MessageBox.Show(this, "The geology profile contains invalid or empty JSON. CalteMex loaded an empty in-memory catalog and will not overwrite the file unless you explicitly save changes.\r\n\r\n" + result.ErrorMessage,
                    "Geology profile warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Returns true when the current catalog may be replaced: nothing is unsaved, the user
        /// chose No and the edits are dropped, or the user chose Yes and the save succeeded.
        /// Cancel, or a declined or failed save, returns false.
        /// </summary>
        private bool PromptToSaveIfDirty()
        {
            if (!_dirty) return true;
            var answer = MessageBox.Show(this, "Save changes before switching geology profiles?", "CalteMex",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return false;
            return answer != DialogResult.Yes || SaveCurrent();
        }

        /// <summary>
        /// Puts the combo back on the loaded profile after a refused switch. The change is made
        /// under the _switchingProfile guard so it does not trigger another switch.
        /// </summary>
        private void RestoreComboSelection()
        {
            if (_currentProfileFile == null) return;
            _switchingProfile = true;
            try
            {
                var match = _profileCombo.Items.OfType<GeologyProfileFileInfo>()
                    .FirstOrDefault(p => string.Equals(p.FilePath, _currentProfileFile.FilePath, StringComparison.OrdinalIgnoreCase));
                if (match != null) _profileCombo.SelectedItem = match;
            }
            finally
            {
                _switchingProfile = false;
            }
        }

        /// <summary>
        /// Rebuilds the navigation tree with per-section counts and reselects a node. When
        /// selectedSection is given, that section is shown and the rank filter is cleared unless
        /// the section is StratigraphicAges; otherwise the current section is kept. Assigning
        /// SelectedNode raises AfterSelect, so this call also rebuilds the grid. Callers that want
        /// a particular record selected call RefreshCurrentSection with its id afterwards.
        /// </summary>
        private void RefreshSectionTree(GeologySection? selectedSection = null)
        {
            var current = selectedSection ?? CurrentSection();
            if (selectedSection.HasValue && selectedSection.Value != GeologySection.StratigraphicAges)
                _ageRankFilter = null;
            // Validation runs before the nodes are built so the Validation node shows the current
            // issue count.
            _validationIssues = _validator.Validate(_catalog);
            _sectionTree.BeginUpdate();
            try
            {
                _sectionTree.Nodes.Clear();
                AddSectionNode("Geological Units", GeologySection.GeologicalUnits, _catalog.GeologicalUnits.Count);
                var ageRoot = AddSectionNode("Stratigraphic Ages", GeologySection.StratigraphicAges, _catalog.StratigraphicAges.Count);
                AddAgeRankNode(ageRoot, "Eons", StratigraphicAgeRank.Eon);
                AddAgeRankNode(ageRoot, "Eras", StratigraphicAgeRank.Era);
                AddAgeRankNode(ageRoot, "Periods", StratigraphicAgeRank.Period);
                AddAgeRankNode(ageRoot, "Epochs", StratigraphicAgeRank.Epoch);
                AddAgeRankNode(ageRoot, "Stages", StratigraphicAgeRank.Stage);
                AddAgeRankNode(ageRoot, "Regional stages", StratigraphicAgeRank.RegionalStage);
                AddAgeRankNode(ageRoot, "Biozones", StratigraphicAgeRank.Biozone);
                AddAgeRankNode(ageRoot, "Unclassified", StratigraphicAgeRank.Other);
                ageRoot.Expand();
                AddSectionNode("Lithologies", GeologySection.Lithologies, _catalog.Lithologies.Count);
                AddSectionNode("Depositional Environments", GeologySection.Environments, _catalog.Environments.Count);
                AddSectionNode("Localities", GeologySection.Localities, _catalog.Localities.Count);
                AddSectionNode("Paleocoordinates", GeologySection.Paleocoordinates, _catalog.Paleocoordinates.Count);
                AddSectionNode("References", GeologySection.References, _catalog.References.Count);
                AddSectionNode("Sources", GeologySection.Sources, _catalog.Sources.Count);
                AddSectionNode("Validation", GeologySection.Validation, _validationIssues.Count);
                // Preference order: the rank child matching the active filter, then the section's
                // top-level node, then the first node, Geological Units. For example, with the
                // filter set to Epoch the 'Epochs' child is selected again, and its AfterSelect
                // keeps the filter.
                TreeNode selectedNode = null;
                if (current == GeologySection.StratigraphicAges && _ageRankFilter.HasValue)
                    selectedNode = ageRoot.Nodes.Cast<TreeNode>().FirstOrDefault(node => node.Tag is StratigraphicAgeRank rank && rank == _ageRankFilter.Value);
                selectedNode ??= _sectionTree.Nodes.Cast<TreeNode>().FirstOrDefault(node => node.Tag is GeologySection section && section == current);
                selectedNode ??= _sectionTree.Nodes.Cast<TreeNode>().FirstOrDefault();
                if (selectedNode != null) _sectionTree.SelectedNode = selectedNode;
            }
            finally
            {
                _sectionTree.EndUpdate();
            }
        }

        /// <summary>
        /// Adds a top-level node labelled with its record count, for example 'Lithologies (12)',
        /// and tags it with its section.
        /// </summary>
        private TreeNode AddSectionNode(string label, GeologySection section, int count)
        {
            var node = new TreeNode($"{label} ({count})") { Tag = section };
            _sectionTree.Nodes.Add(node);
            return node;
        }

        /// <summary>
        /// Adds a rank child under Stratigraphic Ages, labelled with the number of ages of that
        /// rank.
        /// </summary>
        private void AddAgeRankNode(TreeNode parent, string label, StratigraphicAgeRank rank)
        {
            var count = _catalog.StratigraphicAges.Count(age => age.Rank == rank);
            parent.Nodes.Add(new TreeNode($"{label} ({count})") { Tag = rank });
        }

        /// <summary>
        /// Maps the selected node's tag to a section: a rank child means StratigraphicAges, and no
        /// selection or any other tag means GeologicalUnits.
        /// </summary>
        private GeologySection CurrentSection()
        {
            if (_sectionTree.SelectedNode?.Tag is GeologySection section) return section;
            return _sectionTree.SelectedNode?.Tag is StratigraphicAgeRank ? GeologySection.StratigraphicAges : GeologySection.GeologicalUnits;
        }

        /// <summary>
        /// Rebuilds the grid from scratch for the current section using the trimmed search text. It
        /// then widens the last column if space is left and selects the row whose id matches
        /// selectedId, or the first row. Columns are recreated on every call because each section
        /// has its own column set.
        /// </summary>
        private void RefreshCurrentSection(string selectedId = null)
        {
            var section = CurrentSection();
            var filter = _searchBox.Text.Trim();
            _grid.SuspendLayout();
            try
            {
                _grid.Columns.Clear();
                _grid.Rows.Clear();
                ApplySectionDescription(section);
                ApplyToolbarAvailability(section);
                switch (section)
                {
                    case GeologySection.GeologicalUnits: RefreshUnits(filter); break;
                    case GeologySection.StratigraphicAges: RefreshAges(filter); break;
                    case GeologySection.Lithologies: RefreshLithologies(filter); break;
                    case GeologySection.Environments: RefreshEnvironments(filter); break;
                    case GeologySection.Localities: RefreshLocalities(filter); break;
                    case GeologySection.Paleocoordinates: RefreshPaleocoordinates(filter); break;
                    case GeologySection.References: RefreshReferences(filter); break;
                    case GeologySection.Sources: RefreshSources(filter); break;
                    case GeologySection.Validation: RefreshValidation(filter); break;
                }
                FitVisibleColumns();
                SelectFirstVisibleRow(selectedId);
            }
            finally
            {
                _grid.ResumeLayout();
            }
        }

        /// <summary>
        /// Disables every record button except Validate while the Validation section is shown,
        /// because those rows are findings rather than records. Buttons are recognised by their
        /// text, so the 'Validate' label here must match the label given in ConfigureLayout.
        /// </summary>
        private void ApplyToolbarAvailability(GeologySection section)
        {
            foreach (ToolStripItem item in _recordTool.Items)
            {
                if (item is ToolStripButton button)
                {
                    if (button.Text == "Validate")
                        button.Enabled = true;
                    else
                        button.Enabled = section != GeologySection.Validation;
                }
            }
        }

        /// <summary>
        /// Sets the explanatory line above the grid. For Stratigraphic Ages the text depends on
        /// whether a rank filter is active.
        /// </summary>
        private void ApplySectionDescription(GeologySection section)
        {
            _sectionDescription.Text = section switch
            {
                GeologySection.GeologicalUnits => "Groups, formations, members and beds. Parent relationships define the lithostratigraphic hierarchy.",
                GeologySection.StratigraphicAges => _ageRankFilter == null
                    ? "Hierarchical eons, eras, periods, epochs, stages, regional stages and biozones. Select a category under Stratigraphic Ages to filter the list."
                    : StratigraphicAgeRankLabel(_ageRankFilter.Value) + ". Rank identifies the interval's position in the chronological hierarchy; Parent age links it to the containing interval.",
                GeologySection.Lithologies => "Reusable rock and sediment types, including composition, texture and parent categories.",
                GeologySection.Environments => "Hierarchical depositional and paleoenvironmental settings.",
                GeologySection.Localities => "Structured geological localities with modern coordinates and linked geological context.",
                GeologySection.Paleocoordinates => "Age- and model-dependent reconstructed positions for catalog localities.",
                GeologySection.References => "Reusable geological publications and citations.",
                GeologySection.Sources => "Manual, survey, GeoSciML, WFS, Macrostrat and other data providers.",
                GeologySection.Validation => "Catalog integrity problems. Errors should be corrected before the profile is used for imports or record assignment.",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Lists geological units in catalog order. The search covers name, code, description and
        /// synonyms, but not the displayed parent or linked names. Linked ids are shown as names,
        /// and ids that do not resolve show as '[Missing: id]'.
        /// </summary>
        private void RefreshUnits(string filter)
        {
            AddColumn("Rank", "Rank", 100);
            AddColumn("Name", "Name", 220);
            AddColumn("Parent", "Parent unit", 220);
            AddColumn("Code", "Code", 100);
            AddColumn("Ages", "Ages", 180);
            AddColumn("Lithologies", "Lithologies", 180);
            AddColumn("Environments", "Environments", 180);
            AddColumn("Active", "Active", 70);
            AddIdColumn();
            // The first argument becomes the row's Tag; the id is passed again as the value of the
            // last ID column, which is normally hidden.
            foreach (var unit in _catalog.GeologicalUnits.Where(x => Match(filter, x.Name, x.Code, x.Description, string.Join(" ", x.Synonyms))))
                AddRow(unit.Id, unit.Rank, unit.Name, UnitName(unit.ParentUnitId), unit.Code,
                    Names(unit.StratigraphicAgeIds, AgeName), Names(unit.LithologyIds, LithologyName),
                    Names(unit.EnvironmentIds, EnvironmentName), unit.IsActive, unit.Id);
        }

        /// <summary>
        /// Lists ages, narrowed to the selected rank when a rank node is chosen, and sorted instead
        /// of shown in catalog order.
        /// </summary>
        private void RefreshAges(string filter)
        {
            AddColumn("Rank", "Rank", 110);
            AddColumn("Name", "Name", 220);
            AddColumn("Parent", "Parent age", 210);
            AddColumn("Older", "Older boundary (Ma)", 115);
            AddColumn("Younger", "Younger boundary (Ma)", 125);
            AddColumn("Regional", "Regional", 75);
            AddColumn("Synonyms", "Synonyms / legacy labels", 220);
            AddColumn("Active", "Active", 70);
            AddIdColumn();
            IEnumerable<StratigraphicAge> ages = _catalog.StratigraphicAges;
            if (_ageRankFilter.HasValue)
                ages = ages.Where(x => x.Rank == _ageRankFilter.Value);
            // Sorts by the rank order from AgeSortOrder, then by older boundary descending so
            // older intervals come first, then by name ignoring case. A missing boundary is
            // treated as decimal.MinValue, so within Periods 145 Ma comes before 66 Ma and a
            // period without a boundary comes after both.
            ages = ages
                .Where(x => Match(filter, x.Name, x.Description, string.Join(" ", x.Synonyms), string.Join(" ", x.LegacyIds)))
                .OrderBy(x => AgeSortOrder(x.Rank))
                .ThenByDescending(x => x.OlderBoundaryMa ?? decimal.MinValue)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var age in ages)
                AddRow(age.Id, age.Rank, age.Name, AgeName(age.ParentAgeId), Decimal(age.OlderBoundaryMa),
                    Decimal(age.YoungerBoundaryMa), age.IsRegional, Join(age.Synonyms), age.IsActive, age.Id);
        }

        /// <summary>
        /// Chronological rank order, largest unit first. Other and any rank not named here share
        /// the last position, 7.
        /// </summary>
        private static int AgeSortOrder(StratigraphicAgeRank rank)
        {
            return rank switch
            {
                StratigraphicAgeRank.Eon => 0,
                StratigraphicAgeRank.Era => 1,
                StratigraphicAgeRank.Period => 2,
                StratigraphicAgeRank.Epoch => 3,
                StratigraphicAgeRank.Stage => 4,
                StratigraphicAgeRank.RegionalStage => 5,
                StratigraphicAgeRank.Biozone => 6,
                _ => 7
            };
        }

        /// <summary>
        /// Plural labels used in the section description. They match the rank node labels except
        /// for the fallback.
        /// </summary>
        private static string StratigraphicAgeRankLabel(StratigraphicAgeRank rank)
        {
            return rank switch
            {
                StratigraphicAgeRank.Eon => "Eons",
                StratigraphicAgeRank.Era => "Eras",
                StratigraphicAgeRank.Period => "Periods",
                StratigraphicAgeRank.Epoch => "Epochs",
                StratigraphicAgeRank.Stage => "Stages",
                StratigraphicAgeRank.RegionalStage => "Regional stages",
                StratigraphicAgeRank.Biozone => "Biozones",
                _ => "Unclassified intervals"
            };
        }

        /// <summary>
        /// Lists lithologies in catalog order; the search covers the descriptive text fields and
        /// synonyms.
        /// </summary>
        private void RefreshLithologies(string filter)
        {
            AddColumn("Name", "Name", 220);
            AddColumn("Parent", "Parent lithology", 190);
            AddColumn("Category", "Category", 140);
            AddColumn("GrainSize", "Grain size", 120);
            AddColumn("Composition", "Composition", 170);
            AddColumn("Texture", "Texture", 140);
            AddColumn("Active", "Active", 70);
            AddIdColumn();
            foreach (var lithology in _catalog.Lithologies.Where(x => Match(filter, x.Name, x.Category, x.GrainSize, x.Composition, x.Texture, x.Description, string.Join(" ", x.Synonyms))))
                AddRow(lithology.Id, lithology.Name, LithologyName(lithology.ParentLithologyId), lithology.Category,
                    lithology.GrainSize, lithology.Composition, lithology.Texture, lithology.IsActive, lithology.Id);
        }

        /// <summary>
        /// Lists depositional environments in catalog order; the description is both searched and
        /// shown.
        /// </summary>
        private void RefreshEnvironments(string filter)
        {
            AddColumn("Name", "Name", 230);
            AddColumn("Parent", "Parent environment", 210);
            AddColumn("Realm", "Realm", 150);
            AddColumn("Description", "Description", 340);
            AddColumn("Active", "Active", 70);
            AddIdColumn();
            foreach (var environment in _catalog.Environments.Where(x => Match(filter, x.Name, x.Realm, x.Description, string.Join(" ", x.Synonyms))))
                AddRow(environment.Id, environment.Name, EnvironmentName(environment.ParentEnvironmentId), environment.Realm,
                    environment.Description, environment.IsActive, environment.Id);
        }

        /// <summary>
        /// Lists localities in catalog order. The search also covers the kind's enum name and the
        /// legacy ids, and coordinates are formatted with Decimal.
        /// </summary>
        private void RefreshLocalities(string filter)
        {
            AddColumn("Kind", "Kind", 90);
            AddColumn("Name", "Name", 230);
            AddColumn("Code", "Site code", 100);
            AddColumn("Region", "Region", 170);
            AddColumn("Province", "Province/State", 110);
            AddColumn("Country", "Country", 90);
            AddColumn("Latitude", "Latitude", 90);
            AddColumn("Longitude", "Longitude", 90);
            AddColumn("Units", "Geological units", 230);
            AddColumn("Active", "Active", 70);
            AddIdColumn();
            foreach (var locality in _catalog.Localities.Where(x => Match(filter, x.Kind.ToString(), x.Name, x.SiteCode, x.Region, x.ProvinceStateCode, x.CountryCode, x.Description, string.Join(" ", x.LegacyIds))))
                AddRow(locality.Id, locality.Kind, locality.Name, locality.SiteCode, locality.Region, locality.ProvinceStateCode,
                    locality.CountryCode, Decimal(locality.Latitude), Decimal(locality.Longitude),
                    Names(locality.GeologicalUnitIds, UnitName), locality.IsActive, locality.Id);
        }

        /// <summary>
        /// Lists paleocoordinates. Locality and age appear as names, and the search runs over those
        /// resolved names rather than the stored ids.
        /// </summary>
        private void RefreshPaleocoordinates(string filter)
        {
            AddColumn("Locality", "Locality", 230);
            AddColumn("Age", "Stratigraphic age", 180);
            AddColumn("PaleoLat", "Paleolatitude", 100);
            AddColumn("PaleoLng", "Paleolongitude", 105);
            AddColumn("Model", "Reconstruction model", 210);
            AddColumn("Plate", "Plate ID", 90);
            AddColumn("Uncertainty", "Uncertainty (°)", 105);
            AddIdColumn();
            foreach (var paleo in _catalog.Paleocoordinates.Where(x => Match(filter, LocalityName(x.LocalityId), AgeName(x.StratigraphicAgeId), x.ReconstructionModel, x.PlateId, x.Notes)))
                AddRow(paleo.Id, LocalityName(paleo.LocalityId), AgeName(paleo.StratigraphicAgeId), Decimal(paleo.Paleolatitude),
                    Decimal(paleo.Paleolongitude), paleo.ReconstructionModel, paleo.PlateId, Decimal(paleo.UncertaintyDegrees), paleo.Id);
        }

        /// <summary>
        /// Lists references; every shown column except ID is searched, and so are the notes.
        /// </summary>
        private void RefreshReferences(string filter)
        {
            AddColumn("Authors", "Authors", 220);
            AddColumn("Year", "Year", 70);
            AddColumn("Title", "Title", 330);
            AddColumn("Publication", "Publication", 220);
            AddColumn("Doi", "DOI", 170);
            AddColumn("Url", "URL", 260);
            AddIdColumn();
            foreach (var reference in _catalog.References.Where(x => Match(filter, x.Authors, x.Title, x.Publication, x.Doi, x.Url, x.Notes)))
                AddRow(reference.Id, reference.Authors, reference.Year, reference.Title, reference.Publication, reference.Doi, reference.Url, reference.Id);
        }

        /// <summary>
        /// Lists sources. The retrieval time is shown as 'yyyy-MM-dd HH:mm' in the invariant
        /// culture, or blank when it is not set.
        /// </summary>
        private void RefreshSources(string filter)
        {
            AddColumn("Name", "Name", 220);
            AddColumn("Provider", "Provider", 200);
            AddColumn("Type", "Source type", 130);
            AddColumn("ServiceUrl", "Service URL", 300);
            AddColumn("License", "License", 160);
            AddColumn("Version", "Dataset version", 120);
            AddColumn("Retrieved", "Retrieved (UTC)", 160);
            AddIdColumn();
            foreach (var source in _catalog.Sources.Where(x => Match(filter, x.Name, x.Provider, x.SourceType.ToString(), x.ServiceUrl, x.License, x.DatasetVersion, x.Notes)))
                AddRow(source.Id, source.Name, source.Provider, source.SourceType, source.ServiceUrl, source.License, source.DatasetVersion,
                    source.RetrievedAtUtc?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), source.Id);
        }

        /// <summary>
        /// Shows the latest validation issues. Each row's Tag is the RecordId the issue refers to;
        /// errors are tinted pink, warnings yellow, and other severities are left uncoloured.
        /// </summary>
        private void RefreshValidation(string filter)
        {
            AddColumn("Severity", "Severity", 90);
            AddColumn("Section", "Section", 150);
            AddColumn("Record", "Record", 220);
            AddColumn("Message", "Message", 520);
            AddColumn("RecordId", "Record ID", 250, _showInternalIds);
            foreach (var issue in _validationIssues.Where(x => Match(filter, x.Severity.ToString(), x.Section, x.RecordName, x.Message, x.RecordId)))
            {
                var row = _grid.Rows[_grid.Rows.Add(issue.Severity, issue.Section, issue.RecordName, issue.Message, issue.RecordId)];
                row.Tag = issue.RecordId;
                if (issue.Severity == GeologyValidationSeverity.Error)
                    row.DefaultCellStyle.BackColor = Color.MistyRose;
                else if (issue.Severity == GeologyValidationSeverity.Warning)
                    row.DefaultCellStyle.BackColor = Color.LemonChiffon;
            }
        }

        /// <summary>
        /// Adds a text column that sorts when its header is clicked; this reorders only the grid,
        /// not the catalog lists. The minimum width is capped at 60 px, so a 40 px column keeps 40
        /// as its minimum and a 220 px column gets 60.
        /// </summary>
        private void AddColumn(string name, string header, int width, bool visible = true)
        {
            var column = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                MinimumWidth = Math.Min(width, 60),
                Visible = visible,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
            _grid.Columns.Add(column);
        }

        /// <summary>
        /// Internal id column, visible only when the form was created with showInternalIds.
        /// </summary>
        private void AddIdColumn()
        {
            AddColumn("Id", "ID", 260, _showInternalIds);
        }

        /// <summary>
        /// Adds a row of display values and stores the record id in the row's Tag, which
        /// SelectedRecordId and SelectFirstVisibleRow read back.
        /// </summary>
        private void AddRow(string id, params object[] values)
        {
            var index = _grid.Rows.Add(values);
            _grid.Rows[index].Tag = id;
        }

        /// <summary>
        /// When the visible columns are narrower in total than the grid, the last visible column is
        /// set to fill the remaining width. For example, columns of 220, 190 and 70 px in an 800 px
        /// grid make the last one stretch to about 390 px; with 900 px of columns nothing changes.
        /// </summary>
        private void FitVisibleColumns()
        {
            var visibleColumns = _grid.Columns.Cast<DataGridViewColumn>().Where(x => x.Visible).ToList();
            if (visibleColumns.Count == 0) return;
            if (visibleColumns.Sum(x => x.Width) < _grid.ClientSize.Width)
                visibleColumns.Last().AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        /// <summary>
        /// Selects the row whose Tag equals id, ignoring case, or the first row when id is blank or
        /// not shown, for instance because the filter hides it. The current cell is set to the
        /// row's first visible cell because the grid does not accept a hidden cell as current.
        /// </summary>
        private void SelectFirstVisibleRow(string id)
        {
            if (_grid.Rows.Count == 0) return;
            DataGridViewRow row = null;
            if (!string.IsNullOrWhiteSpace(id))
                row = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(x => string.Equals(x.Tag as string, id, StringComparison.OrdinalIgnoreCase));
            row ??= _grid.Rows[0];
            row.Selected = true;
            if (row.Cells.Count > 0 && row.Cells.Cast<DataGridViewCell>().Any(x => x.Visible))
                _grid.CurrentCell = row.Cells.Cast<DataGridViewCell>().First(x => x.Visible);
        }

        /// <summary>
        /// Returns the Tag of the selected row, or null when nothing is selected. MultiSelect is
        /// off, so at most one row is selected.
        /// </summary>
        private string SelectedRecordId()
        {
            if (_grid.SelectedRows.Count <= 0) return null;
            return _grid.SelectedRows[0].Tag as string;
        }

        /// <summary>
        /// Runs the stratigraphic repair on the loaded catalog in place, and refuses while the
        /// profile failed to parse. When something changed, the catalog is marked dirty and the
        /// tree, grid and validation are refreshed with the Ages section shown. The summary always
        /// goes to the status bar with its line breaks flattened, and also to a dialog when
        /// showSummaryDialog is true.
        /// </summary>
        private void RepairStratigraphicAgeHierarchy(bool showSummaryDialog)
        {
            if (_loadHadErrors)
            {
                MessageBox.Show(this, "The current geology profile could not be parsed. Repair the JSON file before rebuilding its stratigraphic hierarchy.",
                    "Repair stratigraphic hierarchy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = StratigraphicAgeClassificationService.RepairCatalog(_catalog, true);
            if (result.Changed)
            {
                MarkDirty();
                RefreshSectionTree(GeologySection.StratigraphicAges);
                RefreshCurrentSection();
                ValidateCatalog();
            }

            var summary = result.Changed
                ? "The stratigraphic hierarchy was repaired. " + result.ToSummary() + ". Click Apply or OK to save the profile."
                : "No stratigraphic rank or parent corrections were required.";
            if (result.UnclassifiedNames.Count > 0)
                summary += $"\r\n\r\n{result.UnclassifiedNames.Count} local or unknown interval label(s) remain in Unclassified.";
            SetStatus(summary.Replace("\r\n", " "));

            if (showSummaryDialog)
                MessageBox.Show(this, summary, "Repair stratigraphic hierarchy", MessageBoxButtons.OK,
                    result.UnclassifiedNames.Count > 0 ? MessageBoxIcon.Information : MessageBoxIcon.None);
        }

        /// <summary>
        /// Opens the PBDB import dialog on the loaded catalog, with its files under the catalog
        /// folder's Imports\PBDB subfolder. In preview mode this method only updates the status
        /// bar, whatever the dialog returns. After a real import that the dialog reports as OK with
        /// a result, the repair runs, the catalog is marked dirty, and the counts shown come from
        /// the dialog's ImportResult.
        /// </summary>
        private void ImportFromPbdb(bool previewReport = false)
        {
            if (_loadHadErrors)
            {
                MessageBox.Show(this, "The current geology profile could not be parsed. Reload or repair it before importing PBDB data.", "PBDB import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var importFolder = Path.Combine(GeologyCatalogFolder(), "Imports", "PBDB");
            using var form = new PbdbImportForm(_catalog, importFolder, null, previewReport);
            if (form.ShowDialog(this) != DialogResult.OK || form.ImportResult == null)
            {
                if (previewReport) SetStatus("PBDB geology Pro Preview closed — geology data was not changed.");
                return;
            }
            if (previewReport)
            {
                SetStatus("PBDB geology Pro Preview closed — geology data was not changed.");
                return;
            }

            // The repair's result is not checked; the catalog is marked dirty in every case.
            StratigraphicAgeClassificationService.RepairCatalog(_catalog, true);
            MarkDirty();
            var section = CurrentSection();
            RefreshSectionTree(section);
            ValidateCatalog();
            RefreshCurrentSection();
            SetStatus($"PBDB import completed: {form.ImportResult.SelectedCollections} collections, {form.ImportResult.AddedCount} records added and {form.ImportResult.UpdatedCount} updated. Click Apply or OK to save the geology profile.");
        }

        /// <summary>
        /// Saves the current profile first and stops if that is declined or fails. It then migrates
        /// every dropdown profile JSON in the collection's Dropdown folder, with this form's
        /// catalog folder as the destination, backups on and legacy lists kept. Afterwards the
        /// current profile is reloaded from disk; the save just cleared _dirty, so the reload does
        /// not prompt. Exceptions from the migration are shown in a message box, and the wait
        /// cursor is always reset.
        /// </summary>
        private void MigrateDropdownGeologyData()
        {
            if (!SaveCurrent()) return;
            var dropdownFolder = DropdownDataFolder();
            Directory.CreateDirectory(dropdownFolder);
            var profiles = new DropdownCatalogStore().DiscoverSiteFiles(dropdownFolder);
            if (profiles.Count == 0)
            {
                MessageBox.Show(this, "No dropdown profile JSON files were found in the selected repository.",
                    "Geology migration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var answer = MessageBox.Show(this,
                $"Migrate geological lists from {profiles.Count} dropdown profile(s)?\r\n\r\n" +
                "The migration preserves original IDs, creates backups and reports, and can be run repeatedly. Legacy geological lists will remain in Dropdown JSON until CalteMex controls are redirected in Request 4.",
                "Migrate dropdown geology", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            Cursor = Cursors.WaitCursor;
            try
            {
                var report = _migrationService.MigrateRepository(
                    dropdownFolder,
                    GeologyCatalogFolder(),
                    new GeologyMigrationOptions { CreateBackups = true, RetainLegacyDropdownLists = true });
                // Totals over all profiles in the report. The failure count is the remainder, so 5
                // profiles with 4 successes give 1 failure.
                var successful = report.Profiles.Count(p => p.Succeeded);
                var failed = report.Profiles.Count - successful;
                var added = report.Profiles.Sum(p => p.AddedCount);
                var merged = report.Profiles.Sum(p => p.MergedCount);
                var updated = report.Profiles.Sum(p => p.UpdatedCount);

                ReloadCurrentFromDisk();
                var message = "Migration completed.\r\n\r\n" +
                    $"Profiles succeeded: {successful}\r\nProfiles failed: {failed}\r\n" +
                    $"Records added: {added}\r\nAliases merged: {merged}\r\nExisting matches updated: {updated}\r\n\r\n" +
                    $"Report: {report.TextReportPath}";
                MessageBox.Show(this, message, "Geology migration", MessageBoxButtons.OK,
                    failed == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                SetStatus(failed == 0 ? "Dropdown geology migration completed." : "Dropdown geology migration completed with failures; inspect the report.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Geology migration failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Returns the collection's Dropdown folder and throws when none is set.
        /// </summary>
        private static string DropdownDataFolder()
        {
            var folder = CollectionDataPathProvider.DropdownFolder;
            if (string.IsNullOrWhiteSpace(folder))
                throw new InvalidOperationException("Select an available collection before migrating dropdown geology data.");
            return folder;
        }

        /// <summary>
        /// Directory that holds the catalog files. It is the parent of _pathOrDirectory when that
        /// is an existing file or ends in .json (the application base directory if there is no
        /// parent), otherwise the path itself made absolute. For example, '...\Geology\Main.json'
        /// gives '...\Geology', while '...\Geology' is returned as it is.
        /// </summary>
        private string GeologyCatalogFolder()
        {
            return File.Exists(_pathOrDirectory) || string.Equals(Path.GetExtension(_pathOrDirectory), ".json", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(Path.GetFullPath(_pathOrDirectory)) ?? AppContext.BaseDirectory
                : Path.GetFullPath(_pathOrDirectory);
        }

        /// <summary>
        /// Creates a record for the current section with a new hyphenated GUID and opens its edit
        /// dialog. The record is added to the catalog list only if the dialog returns OK, so a
        /// cancelled or failed edit leaves the catalog unchanged. A FormatException thrown while
        /// reading dialog values is shown as a warning and nothing is added. In the Validation
        /// section nothing happens.
        /// </summary>
        private void AddRecord()
        {
            var id = Guid.NewGuid().ToString("D");
            string selectedId;
            try
            {
                switch (CurrentSection())
                {
                    case GeologySection.GeologicalUnits:
                        var unit = new GeologicalUnit { Id = id };
                        if (!EditUnit(unit, true)) return;
                        _catalog.GeologicalUnits.Add(unit);
                        selectedId = unit.Id;
                        break;
                    case GeologySection.StratigraphicAges:
                        // A new age takes the rank filtered in the tree, or Period when no rank
                        // node is selected.
                        var age = new StratigraphicAge { Id = id, Rank = _ageRankFilter ?? StratigraphicAgeRank.Period };
                        if (!EditAge(age, true)) return;
                        _catalog.StratigraphicAges.Add(age);
                        selectedId = age.Id;
                        break;
                    case GeologySection.Lithologies:
                        var lithology = new Lithology { Id = id };
                        if (!EditLithology(lithology, true)) return;
                        _catalog.Lithologies.Add(lithology);
                        selectedId = lithology.Id;
                        break;
                    case GeologySection.Environments:
                        var environment = new DepositionalEnvironment { Id = id };
                        if (!EditEnvironment(environment, true)) return;
                        _catalog.Environments.Add(environment);
                        selectedId = environment.Id;
                        break;
                    case GeologySection.Localities:
                        var locality = new GeologicalLocality { Id = id };
                        if (!EditLocality(locality, true)) return;
                        _catalog.Localities.Add(locality);
                        selectedId = locality.Id;
                        break;
                    case GeologySection.Paleocoordinates:
                        var paleo = new PaleocoordinateRecord { Id = id };
                        if (!EditPaleocoordinate(paleo, true)) return;
                        _catalog.Paleocoordinates.Add(paleo);
                        selectedId = paleo.Id;
                        break;
                    case GeologySection.References:
                        var reference = new GeologicalReference { Id = id };
                        if (!EditReference(reference, true)) return;
                        _catalog.References.Add(reference);
                        selectedId = reference.Id;
                        break;
                    case GeologySection.Sources:
                        var source = new GeologySource { Id = id };
                        if (!EditGeologySource(source, true)) return;
                        _catalog.Sources.Add(source);
                        selectedId = source.Id;
                        break;
                    default:
                        return;
                }
            }
            catch (FormatException ex)
            {
                MessageBox.Show(this, ex.Message, "Invalid value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The tree is rebuilt to update the counts, then the grid is refreshed again so the
            // new record is selected by its id.
            MarkDirty();
            RefreshSectionTree(CurrentSection());
            RefreshCurrentSection(selectedId);
        }

        /// <summary>
        /// Opens the edit dialog for the selected row's record, found by id in the current
        /// section's list; an id that no longer resolves changes nothing. The dialog's values are
        /// written into the existing object, so the catalog changes in place once the dialog is
        /// accepted.
        /// </summary>
        private void EditSelectedRecord()
        {
            var id = SelectedRecordId();
            if (string.IsNullOrWhiteSpace(id) || CurrentSection() == GeologySection.Validation) return;
            var changed = false;
            try
            {
                switch (CurrentSection())
                {
                    case GeologySection.GeologicalUnits:
                        var unit = Find(_catalog.GeologicalUnits, id);
                        changed = unit != null && EditUnit(unit, false);
                        break;
                    case GeologySection.StratigraphicAges:
                        var age = Find(_catalog.StratigraphicAges, id);
                        changed = age != null && EditAge(age, false);
                        break;
                    case GeologySection.Lithologies:
                        var lithology = Find(_catalog.Lithologies, id);
                        changed = lithology != null && EditLithology(lithology, false);
                        break;
                    case GeologySection.Environments:
                        var environment = Find(_catalog.Environments, id);
                        changed = environment != null && EditEnvironment(environment, false);
                        break;
                    case GeologySection.Localities:
                        var locality = Find(_catalog.Localities, id);
                        changed = locality != null && EditLocality(locality, false);
                        break;
                    case GeologySection.Paleocoordinates:
                        var paleocoordinate = Find(_catalog.Paleocoordinates, id);
                        changed = paleocoordinate != null && EditPaleocoordinate(paleocoordinate, false);
                        break;
                    case GeologySection.References:
                        var reference = Find(_catalog.References, id);
                        changed = reference != null && EditReference(reference, false);
                        break;
                    case GeologySection.Sources:
                        var source = Find(_catalog.Sources, id);
                        changed = source != null && EditGeologySource(source, false);
                        break;
                }
            }
            catch (FormatException ex)
            {
                MessageBox.Show(this, ex.Message, "Invalid value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!changed) return;
            MarkDirty();
            RefreshSectionTree(CurrentSection());
            RefreshCurrentSection(id);
        }

        /// <summary>
        /// Duplicates the selected record through a JSON round trip with string enums, so the copy
        /// shares no lists with the original. The copy gets a new GUID, empty legacy ids and source
        /// links, and ' (copy)' appended to its name, or to its title for references;
        /// paleocoordinates keep their values. The copy is added at the end of the list and then
        /// selected.
        /// </summary>
        private void DuplicateSelectedRecord()
        {
            var id = SelectedRecordId();
            if (string.IsNullOrWhiteSpace(id) || CurrentSection() == GeologySection.Validation) return;
            var newId = Guid.NewGuid().ToString("D");
            var json = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter() }
            };
            switch (CurrentSection())
            {
                case GeologySection.GeologicalUnits:
                    CloneAndAdd(_catalog.GeologicalUnits, id, newId, x => x.Name += " (copy)", json);
                    break;
                case GeologySection.StratigraphicAges:
                    CloneAndAdd(_catalog.StratigraphicAges, id, newId, x => x.Name += " (copy)", json);
                    break;
                case GeologySection.Lithologies:
                    CloneAndAdd(_catalog.Lithologies, id, newId, x => x.Name += " (copy)", json);
                    break;
                case GeologySection.Environments:
                    CloneAndAdd(_catalog.Environments, id, newId, x => x.Name += " (copy)", json);
                    break;
                case GeologySection.Localities:
                    CloneAndAdd(_catalog.Localities, id, newId, x => x.Name += " (copy)", json);
                    break;
                case GeologySection.Paleocoordinates:
                    CloneAndAdd(_catalog.Paleocoordinates, id, newId, x => { }, json);
                    break;
                case GeologySection.References:
                    CloneAndAdd(_catalog.References, id, newId, x => x.Title += " (copy)", json);
                    break;
                case GeologySection.Sources:
                    CloneAndAdd(_catalog.Sources, id, newId, x => x.Name += " (copy)", json);
                    break;
                default:
                    return;
            }
            MarkDirty();
            RefreshSectionTree(CurrentSection());
            RefreshCurrentSection(newId);
        }

        /// <summary>
        /// Finds the source by id, ignoring case, and does nothing when it is missing or
        /// deserializes to null.
        /// </summary>
        private static void CloneAndAdd<T>(ICollection<T> target, string sourceId, string newId, Action<T> nameChange, JsonSerializerOptions json)
            where T : GeologyRecordBase
        {
            var source = target.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            if (source == null) return;
            var clone = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source, json), json);
            if (clone == null) return;
            clone.Id = newId;
            // The copy starts without legacy ids or source links; only the original keeps them.
            clone.LegacyIds = new() { };
            ClearSourceLinks(clone);
            nameChange(clone);
            target.Add(clone);
        }

        /// <summary>
        /// Replaces SourceLinks with an empty list on each record type listed; any other type,
        /// including GeologySource, is left as it is.
        /// </summary>
        private static void ClearSourceLinks(GeologyRecordBase record)
        {
            switch (record)
            {
                case GeologicalUnit x: x.SourceLinks = new(); break;
                case StratigraphicAge x: x.SourceLinks = new(); break;
                case Lithology x: x.SourceLinks = new(); break;
                case DepositionalEnvironment x: x.SourceLinks = new(); break;
                case GeologicalLocality x: x.SourceLinks = new(); break;
                case PaleocoordinateRecord x: x.SourceLinks = new(); break;
                case GeologicalReference x: x.SourceLinks = new(); break;
            }
        }

        /// <summary>
        /// Builds the blocked-delete text, listing at most the first 15 references without saying
        /// how many were left out.
        /// </summary>
        private string RemoveBlockedMessage(IReadOnlyList<string> references)
        {
            return "This record cannot be deleted because it is referenced by:\r\n\r\n- " + string.Join("\r\n- ", references.Take(15));
        }

        /// <summary>
        /// Deletes the selected record only when nothing references it. When references exist in a
        /// section whose records have an Active flag, deactivation is offered instead, with Yes as
        /// the default; in other sections the delete is refused. An unreferenced record is removed
        /// after a confirmation whose default button is No.
        /// </summary>
        private void RemoveSelectedRecord()
        {
            var id = SelectedRecordId();
            if (string.IsNullOrWhiteSpace(id) || CurrentSection() == GeologySection.Validation) return;
            var references = ReferencesTo(CurrentSection(), id);
            if (references.Count > 0 && SupportsSoftDelete(CurrentSection()))
            {
                // Lists up to 12 references and counts the rest, so 15 references show 12 lines
                // and then '...and 3 more'.
                var deactivate = MessageBox.Show(this,
                    "This record is referenced by other geology records:\r\n\r\n- " + string.Join("\r\n- ", references.Take(12)) +
                    (references.Count > 12 ? $"\r\n- ...and {references.Count - 12} more" : string.Empty) +
                    "\r\n\r\nDelete is blocked to preserve catalog integrity. Deactivate the record instead?",
                    "Referenced geology record", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                if (deactivate == DialogResult.Yes)
                {
                    SetActive(CurrentSection(), id, false);
                    MarkDirty();
                    RefreshSectionTree(CurrentSection());
                    RefreshCurrentSection(id);
                }
                return;
            }
            if (references.Count > 0)
            {
                MessageBox.Show(this, RemoveBlockedMessage(references), "Referenced geology record", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var answer = MessageBox.Show(this, "Permanently delete the selected geology record?", "CalteMex",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;
            RemoveById(CurrentSection(), id);
            MarkDirty();
            RefreshSectionTree(CurrentSection());
            // No id is passed because the deleted row is gone, so the first row is selected.
            RefreshCurrentSection();
        }

        /// <summary>
        /// Moves the selected record one place in its catalog list and reselects it. The Ages grid
        /// sorts its rows, so a move there changes the stored order but not the displayed order;
        /// the other sections show catalog order.
        /// </summary>
        private void MoveSelected(int delta)
        {
            var id = SelectedRecordId();
            if (string.IsNullOrWhiteSpace(id) || CurrentSection() == GeologySection.Validation) return;
            var moved = CurrentSection() switch
            {
                GeologySection.GeologicalUnits => MoveById(_catalog.GeologicalUnits, id, delta),
                GeologySection.StratigraphicAges => MoveById(_catalog.StratigraphicAges, id, delta),
                GeologySection.Lithologies => MoveById(_catalog.Lithologies, id, delta),
                GeologySection.Environments => MoveById(_catalog.Environments, id, delta),
                GeologySection.Localities => MoveById(_catalog.Localities, id, delta),
                GeologySection.Paleocoordinates => MoveById(_catalog.Paleocoordinates, id, delta),
                GeologySection.References => MoveById(_catalog.References, id, delta),
                GeologySection.Sources => MoveById(_catalog.Sources, id, delta),
                _ => false
            };
            if (!moved) return;
            MarkDirty();
            RefreshCurrentSection(id);
        }

        /// <summary>
        /// Returns false when the id is missing or the move would go past either end, because the
        /// target index is clamped to the list bounds. With 4 records, index 3 and delta +1 clamps
        /// to 3 and returns false, while index 1 and delta +1 moves the record to index 2.
        /// </summary>
        private static bool MoveById<T>(IList<T> values, string id, int delta) where T : GeologyRecordBase
        {
            var index = -1;
            for (var i = 0; i < values.Count; i++)
                if (string.Equals(values[i].Id, id, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
            if (index < 0) return false;
            var target = Math.Max(0, Math.Min(values.Count - 1, index + delta));
            if (target == index) return false;
            var item = values[index];
            values.RemoveAt(index);
            values.Insert(target, item);
            return true;
        }

        /// <summary>
        /// Shows the unit dialog filled from item. On OK it writes every field back into item and
        /// returns true; on cancel it returns false and item is untouched. The parent lookup leaves
        /// out the unit itself, so it cannot be chosen as its own parent.
        /// </summary>
        private bool EditUnit(GeologicalUnit item, bool create)
        {
            var fields = new[]
            {
                Text("Name", "Name", item.Name, required: true),
                Choice("Rank", "Rank", item.Rank.ToString(), Enum.GetNames(typeof(GeologicalUnitRank))),
                Lookup("Parent", "Parent unit", item.ParentUnitId, UnitLookup(item.Id)),
                Text("Code", "Code", item.Code),
                MultiLookup("Ages", "Stratigraphic ages", item.StratigraphicAgeIds, AgeLookup()),
                MultiLookup("Lithologies", "Lithologies", item.LithologyIds, LithologyLookup()),
                MultiLookup("Environments", "Environments", item.EnvironmentIds, EnvironmentLookup()),
                MultiLookup("References", "References", item.ReferenceIds, ReferenceLookup()),
                Text("Synonyms", "Synonyms", Join(item.Synonyms), help: "Separate synonyms with semicolons."),
                LongText("Description", "Description", item.Description),
                Boolean("Active", "Active", item.IsActive)
            };
            using var dialog = new DynamicForm(create ? "Add geological unit" : "Edit geological unit", fields);
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            item.Name = dialog.GetText("Name");
            // The rank is parsed from the chosen enum name; Choice only offers GeologicalUnitRank
            // names.
            item.Rank = Enum.Parse<GeologicalUnitRank>(dialog.GetText("Rank"));
            item.ParentUnitId = dialog.GetOptionalText("Parent");
            item.Code = dialog.GetOptionalText("Code");
            item.StratigraphicAgeIds = dialog.GetSelectedIds("Ages").ToList();
            item.LithologyIds = dialog.GetSelectedIds("Lithologies").ToList();
            item.EnvironmentIds = dialog.GetSelectedIds("Environments").ToList();
            item.ReferenceIds = dialog.GetSelectedIds("References").ToList();
            // Synonyms are typed as one semicolon-separated string and split back into a list
            // without duplicates.
            item.Synonyms = Split(dialog.GetText("Synonyms"));
            item.Description = dialog.GetOptionalText("Description");
            item.IsActive = dialog.GetBoolean("Active");
            return true;
        }

        /// <summary>
        /// Same pattern as EditUnit for a stratigraphic age. The parent lookup leaves out the age
        /// itself and lists the other ages as 'Rank: Name'.
        /// </summary>
        private bool EditAge(StratigraphicAge item, bool create)
        {
            var fields = new[]
            {
                Text("Name", "Name", item.Name, required: true),
                Choice("Rank", "Rank", item.Rank.ToString(), Enum.GetNames(typeof(StratigraphicAgeRank))),
                Lookup("Parent", "Parent age", item.ParentAgeId, AgeLookup(item.Id)),
                Decimal("Older", "Older boundary (Ma)", item.OlderBoundaryMa),
                Decimal("Younger", "Younger boundary (Ma)", item.YoungerBoundaryMa),
                Boolean("Regional", "Regional/local age", item.IsRegional),
                Text("Synonyms", "Synonyms", Join(item.Synonyms), help: "Separate synonyms with semicolons."),
                MultiLookup("References", "References", item.ReferenceIds, ReferenceLookup()),
                LongText("Description", "Description", item.Description),
                Boolean("Active", "Active", item.IsActive)
            };
            using var dialog = new DynamicForm(create ? "Add stratigraphic age" : "Edit stratigraphic age", fields);
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            // Numbers are read first: one that does not parse throws before any field is written.
            var older = dialog.GetDecimal("Older");
            var younger = dialog.GetDecimal("Younger");
            item.Name = dialog.GetText("Name");
            item.Rank = Enum.Parse<StratigraphicAgeRank>(dialog.GetText("Rank"));
            item.ParentAgeId = dialog.GetOptionalText("Parent");
            item.OlderBoundaryMa = older;
            item.YoungerBoundaryMa = younger;
            item.IsRegional = dialog.GetBoolean("Regional");
            item.Synonyms = Split(dialog.GetText("Synonyms"));
            item.ReferenceIds = dialog.GetSelectedIds("References").ToList();
            item.Description = dialog.GetOptionalText("Description");
            item.IsActive = dialog.GetBoolean("Active");
            return true;
        }

        /// <summary>
        /// Edits a lithology. Its optional text fields are read with GetOptionalText, and the
        /// parent lookup leaves out the lithology itself.
        /// </summary>
        private bool EditLithology(Lithology item, bool create)
        {
            var fields = new[]
            {
                Text("Name", "Name", item.Name, required: true),
                Lookup("Parent", "Parent lithology", item.ParentLithologyId, LithologyLookup(item.Id)),
                Text("Category", "Category", item.Category),
                Text("GrainSize", "Grain size", item.GrainSize),
                Text("Composition", "Composition", item.Composition),
                Text("Texture", "Texture", item.Texture),
                Text("Synonyms", "Synonyms", Join(item.Synonyms), help: "Separate synonyms with semicolons."),
                MultiLookup("References", "References", item.ReferenceIds, ReferenceLookup()),
                LongText("Description", "Description", item.Description),
                Boolean("Active", "Active", item.IsActive)
            };
            using var dialog = new DynamicForm(create ? "Add lithology" : "Edit lithology", fields);
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            item.Name = dialog.GetText("Name");
            item.ParentLithologyId = dialog.GetOptionalText("Parent");
            item.Category = dialog.GetOptionalText("Category");
            item.GrainSize = dialog.GetOptionalText("GrainSize");
            item.Composition = dialog.GetOptionalText("Composition");
            item.Texture = dialog.GetOptionalText("Texture");
            item.Synonyms = Split(dialog.GetText("Synonyms"));
            item.ReferenceIds = dialog.GetSelectedIds("References").ToList();
            item.Description = dialog.GetOptionalText("Description");
            item.IsActive = dialog.GetBoolean("Active");
            return true;
        }

        /// <summary>
        /// Edits a depositional environment; Realm is free text, with examples given in its help
        /// line.
        /// </summary>
        private bool EditEnvironment(DepositionalEnvironment item, bool create)
        {
            var fields = new[]
            {
                Text("Name", "Name", item.Name, required: true),
                Lookup("Parent", "Parent environment", item.ParentEnvironmentId, EnvironmentLookup(item.Id)),
                Text("Realm", "Realm", item.Realm, help: "Examples: Marine, Terrestrial, Transitional."),
                Text("Synonyms", "Synonyms", Join(item.Synonyms), help: "Separate synonyms with semicolons."),
                MultiLookup("References", "References", item.ReferenceIds, ReferenceLookup()),
                LongText("Description", "Description", item.Description),
                Boolean("Active", "Active", item.IsActive)
            };
            using var dialog = new DynamicForm(create ? "Add depositional environment" : "Edit depositional environment", fields);
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            item.Name = dialog.GetText("Name");
            item.ParentEnvironmentId = dialog.GetOptionalText("Parent");
            item.Realm = dialog.GetOptionalText("Realm");
            item.Synonyms = Split(dialog.GetText("Synonyms"));
            item.ReferenceIds = dialog.GetSelectedIds("References").ToList();
            item.Description = dialog.GetOptionalText("Description");
            item.IsActive = dialog.GetBoolean("Active");
            return true;
        }

        /// <summary>
        /// Edits a locality, including its modern coordinates and its links to units, ages,
        /// lithologies, environments and references. The unit lookup here leaves nothing out.
        /// </summary>
        private bool EditLocality(GeologicalLocality item, bool create)
        {
            var fields = new[]
            {
                Choice("Kind", "Kind", item.Kind.ToString(), Enum.GetNames(typeof(GeologicalLocalityKind))),
                Text("Name", "Name", item.Name, required: true),
                Text("SiteCode", "Site code", item.SiteCode),
                Text("Country", "Country code", item.CountryCode),
                Text("Province", "Province/State code", item.ProvinceStateCode),
                Text("Region", "Region", item.Region),
                Decimal("Latitude", "Latitude", item.Latitude),
                Decimal("Longitude", "Longitude", item.Longitude),
                Decimal("Uncertainty", "Coordinate uncertainty (m)", item.CoordinateUncertaintyM),
                MultiLookup("Units", "Geological units", item.GeologicalUnitIds, UnitLookup()),
                MultiLookup("Ages", "Stratigraphic ages", item.StratigraphicAgeIds, AgeLookup()),
                MultiLookup("Lithologies", "Lithologies", item.LithologyIds, LithologyLookup()),
                MultiLookup("Environments", "Environments", item.EnvironmentIds, EnvironmentLookup()),
                MultiLookup("References", "References", item.ReferenceIds, ReferenceLookup()),
                LongText("Description", "Description", item.Description),
                Boolean("Active", "Active", item.IsActive)
            };
            using var dialog = new DynamicForm(create ? "Add geological locality" : "Edit geological locality", fields);
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            // Numbers are read first: one that does not parse throws before any field is written.
            var latitude = dialog.GetDecimal("Latitude");
            var longitude = dialog.GetDecimal("Longitude");
            var uncertainty = dialog.GetDecimal("Uncertainty");
            item.Kind = Enum.Parse<GeologicalLocalityKind>(dialog.GetText("Kind"));
            item.Name = dialog.GetText("Name");
            item.SiteCode = dialog.GetOptionalText("SiteCode");
            item.CountryCode = dialog.GetOptionalText("Country");
            item.ProvinceStateCode = dialog.GetOptionalText("Province");
            item.Region = dialog.GetOptionalText("Region");
            item.Latitude = latitude;
            item.Longitude = longitude;
            item.CoordinateUncertaintyM = uncertainty;
            item.GeologicalUnitIds = dialog.GetSelectedIds("Units").ToList();
            item.StratigraphicAgeIds = dialog.GetSelectedIds("Ages").ToList();
            item.LithologyIds = dialog.GetSelectedIds("Lithologies").ToList();
            item.EnvironmentIds = dialog.GetSelectedIds("Environments").ToList();
            item.ReferenceIds = dialog.GetSelectedIds("References").ToList();
            item.Description = dialog.GetOptionalText("Description");
            item.IsActive = dialog.GetBoolean("Active");
            return true;
        }

        /// <summary>
        /// Edits a paleocoordinate record. Locality, age and model are required, so they are read
        /// with GetText. There is no Active field, and SupportsSoftDelete does not include this
        /// section.
        /// </summary>
        private bool EditPaleocoordinate(PaleocoordinateRecord item, bool create)
        {
            var fields = new[]
            {
                Lookup("Locality", "Locality", item.LocalityId, LocalityLookup(), required: true),
                Lookup("Age", "Stratigraphic age", item.StratigraphicAgeId, AgeLookup(), required: true),
                Decimal("Latitude", "Paleolatitude", item.Paleolatitude),
                Decimal("Longitude", "Paleolongitude", item.Paleolongitude),
                Text("Model", "Reconstruction model", item.ReconstructionModel, required: true),
                Text("Plate", "Plate ID", item.PlateId),
                Decimal("Uncertainty", "Uncertainty (degrees)", item.UncertaintyDegrees),
                MultiLookup("References", "References", item.ReferenceIds, ReferenceLookup()),
                LongText("Notes", "Notes", item.Notes)
            };
            using var dialog = new DynamicForm(create ? "Add paleocoordinate" : "Edit paleocoordinate", fields);
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            // Numbers are read first: one that does not parse throws before any field is written.
            var paleolatitude = dialog.GetDecimal("Latitude");
            var paleolongitude = dialog.GetDecimal("Longitude");
            var uncertaintyDegrees = dialog.GetDecimal("Uncertainty");
            item.LocalityId = dialog.GetText("Locality");
            item.StratigraphicAgeId = dialog.GetText("Age");
            item.Paleolatitude = paleolatitude;
            item.Paleolongitude = paleolongitude;
            item.ReconstructionModel = dialog.GetText("Model");
            item.PlateId = dialog.GetOptionalText("Plate");
            item.UncertaintyDegrees = uncertaintyDegrees;
            item.ReferenceIds = dialog.GetSelectedIds("References").ToList();
            item.Notes = dialog.GetOptionalText("Notes");
            return true;
        }

        /// <summary>
        /// Edits a reference; only the title is required, and the year is an optional integer.
        /// </summary>
        private bool EditReference(GeologicalReference item, bool create)
        {
            var fields = new[]
            {
                Text("Authors", "Authors", item.Authors),
                Integer("Year", "Year", item.Year),
                Text("Title", "Title", item.Title, required: true),
                Text("Publication", "Publication", item.Publication),
                Text("Volume", "Volume", item.Volume),
                Text("Issue", "Issue", item.Issue),
                Text("Pages", "Pages", item.Pages),
                Text("Doi", "DOI", item.Doi),
                Text("Url", "URL", item.Url),
                LongText("Notes", "Notes", item.Notes)
            };
            using var dialog = new DynamicForm(create ? "Add geological reference" : "Edit geological reference", fields);
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            // The year is read first: one that does not parse throws before any field is written.
            var year = dialog.GetInt("Year");
            item.Authors = dialog.GetText("Authors");
            item.Year = year;
            item.Title = dialog.GetText("Title");
            item.Publication = dialog.GetOptionalText("Publication");
            item.Volume = dialog.GetOptionalText("Volume");
            item.Issue = dialog.GetOptionalText("Issue");
            item.Pages = dialog.GetOptionalText("Pages");
            item.Doi = dialog.GetOptionalText("Doi");
            item.Url = dialog.GetOptionalText("Url");
            item.Notes = dialog.GetOptionalText("Notes");
            return true;
        }

        /// <summary>
        /// Edits a geology source. The retrieval time is typed as text, checked here, and stored in
        /// UTC.
        /// </summary>
        private bool EditGeologySource(GeologySource item, bool create)
        {
            var fields = new[]
            {
                Text("Name", "Name", item.Name, required: true),
                Text("Provider", "Provider", item.Provider),
                Choice("Type", "Source type", item.SourceType.ToString(), Enum.GetNames(typeof(GeologySourceType))),
                Text("Url", "Service URL", item.ServiceUrl),
                Text("License", "License", item.License),
                Text("Version", "Dataset version", item.DatasetVersion),
                Text("Retrieved", "Retrieved at UTC", item.RetrievedAtUtc?.ToString("O", CultureInfo.InvariantCulture), help: "ISO 8601 date/time, for example 2026-07-16T15:30:00Z."),
                LongText("Notes", "Notes", item.Notes)
            };
            using var dialog = new DynamicForm(create ? "Add geology source" : "Edit geology source", fields);
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            var retrieved = dialog.GetOptionalText("Retrieved");
            DateTimeOffset parsed = default;
            // A value without an offset is read as UTC because of AssumeUniversal; a value with an
            // offset is converted, so 10:00 at +02:00 is stored as 08:00 UTC. A bad value throws
            // before any field is written, and AddRecord or EditSelectedRecord show its message.
            if (!string.IsNullOrWhiteSpace(retrieved) && !DateTimeOffset.TryParse(retrieved, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
                throw new FormatException("Retrieved at UTC must be a valid ISO 8601 date/time.");
            item.Name = dialog.GetText("Name");
            item.Provider = dialog.GetOptionalText("Provider");
            item.SourceType = Enum.Parse<GeologySourceType>(dialog.GetText("Type"));
            item.ServiceUrl = dialog.GetOptionalText("Url");
            item.License = dialog.GetOptionalText("License");
            item.DatasetVersion = dialog.GetOptionalText("Version");
            // An empty field clears the stored time.
            if (string.IsNullOrWhiteSpace(retrieved)) item.RetrievedAtUtc = null;
            else item.RetrievedAtUtc = parsed.ToUniversalTime();
            item.Notes = dialog.GetOptionalText("Notes");
            return true;
        }

        /// <summary>
        /// Collects readable descriptions of the records that point at id, for the remove check. It
        /// looks at children through parent ids, list links from units and localities,
        /// paleocoordinates by locality or age, reference links from every record type, and source
        /// links from any record. Duplicate descriptions are collapsed ignoring case, so two child
        /// units with the same name count once. The Paleocoordinates section has no branch and
        /// always gets an empty list.
        /// </summary>
        private IReadOnlyList<string> ReferencesTo(GeologySection section, string id)
        {
            var references = new List<string>();
            if (section == GeologySection.GeologicalUnits)
            {
                references.AddRange(_catalog.GeologicalUnits.Where(x => Same(x.ParentUnitId, id)).Select(x => "Child unit: " + x.Name));
                references.AddRange(_catalog.Localities.Where(x => Contains(x.GeologicalUnitIds, id)).Select(x => "Locality: " + x.Name));
            }
            else if (section == GeologySection.StratigraphicAges)
            {
                references.AddRange(_catalog.StratigraphicAges.Where(x => Same(x.ParentAgeId, id)).Select(x => "Child age: " + x.Name));
                references.AddRange(_catalog.GeologicalUnits.Where(x => Contains(x.StratigraphicAgeIds, id)).Select(x => "Geological unit: " + x.Name));
                references.AddRange(_catalog.Localities.Where(x => Contains(x.StratigraphicAgeIds, id)).Select(x => "Locality: " + x.Name));
                references.AddRange(_catalog.Paleocoordinates.Where(x => Same(x.StratigraphicAgeId, id)).Select(x => "Paleocoordinate: " + LocalityName(x.LocalityId)));
            }
            else if (section == GeologySection.Lithologies)
            {
                references.AddRange(_catalog.Lithologies.Where(x => Same(x.ParentLithologyId, id)).Select(x => "Child lithology: " + x.Name));
                references.AddRange(_catalog.GeologicalUnits.Where(x => Contains(x.LithologyIds, id)).Select(x => "Geological unit: " + x.Name));
                references.AddRange(_catalog.Localities.Where(x => Contains(x.LithologyIds, id)).Select(x => "Locality: " + x.Name));
            }
            else if (section == GeologySection.Environments)
            {
                references.AddRange(_catalog.Environments.Where(x => Same(x.ParentEnvironmentId, id)).Select(x => "Child environment: " + x.Name));
                references.AddRange(_catalog.GeologicalUnits.Where(x => Contains(x.EnvironmentIds, id)).Select(x => "Geological unit: " + x.Name));
                references.AddRange(_catalog.Localities.Where(x => Contains(x.EnvironmentIds, id)).Select(x => "Locality: " + x.Name));
            }
            else if (section == GeologySection.Localities)
            {
                references.AddRange(_catalog.Paleocoordinates.Where(x => Same(x.LocalityId, id)).Select(x => "Paleocoordinate model: " + x.ReconstructionModel));
            }
            if (section == GeologySection.References)
            {
                references.AddRange(_catalog.GeologicalUnits.Where(x => Contains(x.ReferenceIds, id)).Select(x => "Geological unit: " + x.Name));
                references.AddRange(_catalog.StratigraphicAges.Where(x => Contains(x.ReferenceIds, id)).Select(x => "Stratigraphic age: " + x.Name));
                references.AddRange(_catalog.Lithologies.Where(x => Contains(x.ReferenceIds, id)).Select(x => "Lithology: " + x.Name));
                references.AddRange(_catalog.Environments.Where(x => Contains(x.ReferenceIds, id)).Select(x => "Environment: " + x.Name));
                references.AddRange(_catalog.Localities.Where(x => Contains(x.ReferenceIds, id)).Select(x => "Locality: " + x.Name));
                references.AddRange(_catalog.Paleocoordinates.Where(x => Contains(x.ReferenceIds, id)).Select(x => "Paleocoordinate: " + LocalityName(x.LocalityId)));
            }
            if (section == GeologySection.Sources)
            {
                // Every record is scanned because any type may carry source links. Each match is
                // labelled with its .NET type name and its display name.
                foreach (var record in _catalog.EnumerateRecords())
                    if (GetSourceLinks(record).Any(link => Same(link.SourceId, id)))
                        references.Add(record.GetType().Name + ": " + RecordDisplayName(record));
            }
            return references.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the SourceLinks list for the record types that carry one, or an empty array for
        /// any other type.
        /// </summary>
        private static IEnumerable<ExternalSourceLink> GetSourceLinks(GeologyRecordBase record)
        {
            return record switch
            {
                GeologicalUnit x => x.SourceLinks,
                StratigraphicAge x => x.SourceLinks,
                Lithology x => x.SourceLinks,
                DepositionalEnvironment x => x.SourceLinks,
                GeologicalLocality x => x.SourceLinks,
                PaleocoordinateRecord x => x.SourceLinks,
                GeologicalReference x => x.SourceLinks,
                _ => Array.Empty<ExternalSourceLink>()
            };
        }

        /// <summary>
        /// Label for a record in reference lists. A paleocoordinate is shown by its stored locality
        /// id.
        /// </summary>
        private static string RecordDisplayName(GeologyRecordBase record)
        {
            return record switch
            {
                GeologicalUnit x => x.Name,
                StratigraphicAge x => x.Name,
                Lithology x => x.Name,
                DepositionalEnvironment x => x.Name,
                GeologicalLocality x => x.Name,
                PaleocoordinateRecord x => x.LocalityId,
                GeologicalReference x => x.Title,
                GeologySource x => x.Name,
                _ => record.Id
            };
        }

        /// <summary>
        /// Sections whose records have an Active flag that SetActive can clear instead of deleting
        /// the record.
        /// </summary>
        private static bool SupportsSoftDelete(GeologySection section)
        {
            return section is GeologySection.GeologicalUnits or GeologySection.StratigraphicAges or GeologySection.Lithologies
                or GeologySection.Environments or GeologySection.Localities;
        }

        /// <summary>
        /// Sets IsActive on the record with this id. A missing id, or a section not listed here,
        /// changes nothing.
        /// </summary>
        private void SetActive(GeologySection section, string id, bool value)
        {
            switch (section)
            {
                case GeologySection.GeologicalUnits:
                    var unit = Find(_catalog.GeologicalUnits, id); if (unit != null) unit.IsActive = value; break;
                case GeologySection.StratigraphicAges:
                    var age = Find(_catalog.StratigraphicAges, id); if (age != null) age.IsActive = value; break;
                case GeologySection.Lithologies:
                    var lithology = Find(_catalog.Lithologies, id); if (lithology != null) lithology.IsActive = value; break;
                case GeologySection.Environments:
                    var environment = Find(_catalog.Environments, id); if (environment != null) environment.IsActive = value; break;
                case GeologySection.Localities:
                    var locality = Find(_catalog.Localities, id); if (locality != null) locality.IsActive = value; break;
            }
        }

        private void RemoveById(GeologySection section, string id)
        {
            switch (section)
            {
                case GeologySection.GeologicalUnits: RemoveById(_catalog.GeologicalUnits, id); break;
                case GeologySection.StratigraphicAges: RemoveById(_catalog.StratigraphicAges, id); break;
                case GeologySection.Lithologies: RemoveById(_catalog.Lithologies, id); break;
                case GeologySection.Environments: RemoveById(_catalog.Environments, id); break;
                case GeologySection.Localities: RemoveById(_catalog.Localities, id); break;
                case GeologySection.Paleocoordinates: RemoveById(_catalog.Paleocoordinates, id); break;
                case GeologySection.References: RemoveById(_catalog.References, id); break;
                case GeologySection.Sources: RemoveById(_catalog.Sources, id); break;
            }
        }

        /// <summary>
        /// Removes the first record whose id matches, ignoring case.
        /// </summary>
        private static void RemoveById<T>(ICollection<T> values, string id) where T : GeologyRecordBase
        {
            var match = values.FirstOrDefault(x => Same(x.Id, id));
            if (match != null) values.Remove(match);
        }

        /// <summary>
        /// Runs validation again, rebuilds the tree, and writes the error and warning counts to the
        /// status bar; only those two severities are counted. With showOkMessage true, as from the
        /// Validate button, the Validation section is selected and shown; otherwise the current
        /// section is kept.
        /// </summary>
        private void ValidateCatalog(bool showOkMessage = false)
        {
            _validationIssues = _validator.Validate(_catalog);
            RefreshSectionTree(showOkMessage ? GeologySection.Validation : CurrentSection());
            if (showOkMessage) RefreshCurrentSection();
            var errors = _validationIssues.Count(x => x.Severity == GeologyValidationSeverity.Error);
            var warnings = _validationIssues.Count(x => x.Severity == GeologyValidationSeverity.Warning);
            SetStatus(errors == 0 && warnings == 0 ? "Validation completed: no issues found." : $"Validation completed: {errors} error(s), {warnings} warning(s).");
        }

        /// <summary>
        /// Writes the catalog to the current profile file. A clean catalog returns true without
        /// writing, and a dirty one with no current profile returns false. Validation errors
        /// trigger a confirmation that defaults to No; declining shows the Validation section and
        /// returns false. On success the dirty and parse-error flags are cleared, Apply is disabled
        /// and the combo is reloaded so a newly created file appears in it. Any exception is shown
        /// and leaves the catalog dirty.
        /// </summary>
        private bool SaveCurrent()
        {
            if (!_dirty) return true;
            if (_currentProfileFile == null) return false;
            _validationIssues = _validator.Validate(_catalog);
            var errors = _validationIssues.Count(x => x.Severity == GeologyValidationSeverity.Error);
            if (errors > 0)
            {
                var answer = MessageBox.Show(this, $"The geology catalog has {errors} validation error(s). Save it anyway?\r\n\r\nYou can inspect the Validation section before saving.",
                    "Geology validation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes)
                {
                    RefreshSectionTree(GeologySection.Validation);
                    RefreshCurrentSection();
                    return false;
                }
            }
            try
            {
                // The third argument is true here and false in RenameProfile, which writes to a
                // path that was checked not to exist.
                _store.Save(_currentProfileFile.FilePath, _catalog, true);
                _dirty = false;
                _loadHadErrors = false;
                _applyButton.Enabled = false;
                SetStatus("Saved '" + _currentProfileFile.ProfileName + "'. A backup was retained when replacing an existing file.");
                // ReloadProfiles keeps the combo on the saved file without loading it again,
                // because _switchingProfile mutes the selection handler.
                ReloadProfiles(_currentProfileFile.FilePath);
                RefreshSectionTree(CurrentSection());
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Unable to save geology profile", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Records an unsaved change: sets the dirty flag, enables Apply and reports it in the
        /// status bar.
        /// </summary>
        private void MarkDirty()
        {
            _dirty = true;
            _applyButton.Enabled = true;
            SetStatus("Unsaved geology changes.");
        }

        private void SetStatus(string value)
        {
            _statusLabel.Text = value;
        }

        /// <summary>
        /// Places the splitter at 245 px or less and sets pane minimums of 210 px for navigation
        /// and 420 px for the list, each reduced to fit. The minimums are zeroed first so the first
        /// distance assignment is not rejected by the old limits; then they are set and the
        /// distance is clamped between them. A 500 px split with the default 4 px splitter gives
        /// 496 available, minimums of 210 and 286, a maximum distance of 214, and a final distance
        /// of 214.
        /// </summary>
        private void ApplyDefaultSplitterLayout()
        {
            if (!IsHandleCreated || _split.ClientSize.Width <= 0) return;
            var availableSpace = Math.Max(0, _split.ClientSize.Width - _split.SplitterWidth);
            _split.Panel1MinSize = 0;
            _split.Panel2MinSize = 0;
            var desiredDistance = Math.Max(0, Math.Min(availableSpace, DesiredInitialSplitterDistance));
            // Any exception from the setter is ignored; the next resize tries again.
            try { _split.SplitterDistance = desiredDistance; }
            catch { }

            var navigationMinimum = Math.Min(210, availableSpace);
            var listMinimum = Math.Min(420, Math.Max(0, availableSpace - navigationMinimum));
            _split.Panel1MinSize = navigationMinimum;
            _split.Panel2MinSize = listMinimum;

            var maximumAllowedDistance = Math.Max(navigationMinimum, _split.ClientSize.Width - listMinimum);
            desiredDistance = Math.Max(navigationMinimum, Math.Min(maximumAllowedDistance, desiredDistance));
            try { _split.SplitterDistance = desiredDistance; }
            catch { }
        }

        /// <summary>
        /// Returns the first record whose id equals id, ignoring case, or null.
        /// </summary>
        private static T Find<T>(IEnumerable<T> values, string id) where T : GeologyRecordBase
        {
            return values.FirstOrDefault(x => Same(x.Id, id));
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison; two nulls compare equal, and null never equals a
        /// non-null string.
        /// </summary>
        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// False for a null list; otherwise true when any entry equals id, ignoring case.
        /// </summary>
        private static bool Contains(IEnumerable<string> values, string id)
        {
            return values != null && values.Any(x => Same(x, id));
        }

        /// <summary>
        /// Display-name resolvers over the current catalog, used for grid cells, search and
        /// reference descriptions.
        /// </summary>
        private string UnitName(string id) => Name(id, _catalog.GeologicalUnits, x => x.Name);
        private string AgeName(string id) => Name(id, _catalog.StratigraphicAges, x => x.Name);
        private string LithologyName(string id) => Name(id, _catalog.Lithologies, x => x.Name);
        private string EnvironmentName(string id) => Name(id, _catalog.Environments, x => x.Name);
        private string LocalityName(string id) => Name(id, _catalog.Localities, x => x.Name);

        /// <summary>
        /// Returns an empty string for a blank id, the selected name when the id resolves, and
        /// '[Missing: id]' when it does not, so dangling links stay visible in the grid.
        /// </summary>
        private static string Name<T>(string id, IEnumerable<T> values, Func<T, string> selector) where T : GeologyRecordBase
        {
            if (string.IsNullOrWhiteSpace(id)) return string.Empty;
            var match = values.FirstOrDefault(x => Same(x.Id, id));
            return match == null ? "[Missing: " + id + "]" : selector(match);
        }

        /// <summary>
        /// Resolves each id and joins the names with '; ', skipping blank results; a null list
        /// gives an empty string.
        /// </summary>
        private static string Names(IEnumerable<string> ids, Func<string, string> resolver)
        {
            return string.Join("; ", (ids ?? Array.Empty<string>()).Select(resolver).Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// Lookup options for units, labelled 'Rank: Name' and sorted by label. excludeId drops one
        /// record so the unit being edited is not offered as its own parent; with excludeId null,
        /// only a unit with a null id would be dropped.
        /// </summary>
        private IReadOnlyList<LookupOption> UnitLookup(string excludeId = null)
        {
            return _catalog.GeologicalUnits.Where(x => !Same(x.Id, excludeId))
                .Select(x => Option(x.Id, $"{x.Rank}: {x.Name}")).OrderBy(x => x.Label).ToList();
        }

        private IReadOnlyList<LookupOption> AgeLookup(string excludeId = null)
        {
            return _catalog.StratigraphicAges.Where(x => !Same(x.Id, excludeId))
                .Select(x => Option(x.Id, $"{x.Rank}: {x.Name}")).OrderBy(x => x.Label).ToList();
        }

        private IReadOnlyList<LookupOption> LithologyLookup(string excludeId = null)
        {
            return _catalog.Lithologies.Where(x => !Same(x.Id, excludeId))
                .Select(x => Option(x.Id, x.Name)).OrderBy(x => x.Label).ToList();
        }

        private IReadOnlyList<LookupOption> EnvironmentLookup(string excludeId = null)
        {
            return _catalog.Environments.Where(x => !Same(x.Id, excludeId))
                .Select(x => Option(x.Id, x.Name)).OrderBy(x => x.Label).ToList();
        }

        /// <summary>
        /// Localities with a site code are labelled 'CODE — Name', the others by name only, sorted
        /// by label.
        /// </summary>
        private IReadOnlyList<LookupOption> LocalityLookup()
        {
            return _catalog.Localities
                .Select(x => Option(x.Id, string.IsNullOrWhiteSpace(x.SiteCode) ? x.Name : x.SiteCode + " — " + x.Name))
                .OrderBy(x => x.Label).ToList();
        }

        private IReadOnlyList<LookupOption> ReferenceLookup()
        {
            return _catalog.References.Select(x => Option(x.Id, ReferenceLabel(x))).OrderBy(x => x.Label).ToList();
        }

        private static LookupOption Option(string id, string label) => new() { Id = id, Label = label };

        /// <summary>
        /// Formats 'Authors (Year) — Title'. The year appears only together with authors, so a
        /// reference without authors shows just its title; authors 'AB' and title 'T' with no year
        /// give 'AB — T'.
        /// </summary>
        private static string ReferenceLabel(GeologicalReference x)
        {
            var year = x.Year.HasValue ? $" ({x.Year})" : string.Empty;
            return (string.IsNullOrWhiteSpace(x.Authors) ? string.Empty : x.Authors + year + " — ") + x.Title;
        }

        /// <summary>
        /// Case-insensitive substring search over the given fields. A blank filter matches
        /// everything, and null fields never match.
        /// </summary>
        private static bool Match(string filter, params string[] values)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            return values.Any(x => x?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true);
        }

        /// <summary>
        /// Formats with up to eight decimals, the invariant culture and no trailing zeros: 12.50
        /// gives '12.5', 3 gives '3', and null gives ''.
        /// </summary>
        private static string Decimal(decimal? value) => value?.ToString("0.########", CultureInfo.InvariantCulture) ?? string.Empty;
        /// <summary>
        /// Joins with '; ', a separator that Split accepts when the text is read back.
        /// </summary>
        private static string Join(IEnumerable<string> values) => string.Join("; ", values ?? Array.Empty<string>());

        /// <summary>
        /// Splits on semicolons and line breaks, trims the entries, drops empty ones and removes
        /// duplicates ignoring case, keeping the first spelling. 'Alpha; alpha ;Beta' followed by a
        /// line break gives Alpha and Beta; null gives an empty list.
        /// </summary>
        private static List<string> Split(string value)
        {
            return (value ?? string.Empty)
                .Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Factories for DynamicForm field descriptors. The key is the name the dialog getters take
        /// when the values are read back.
        /// </summary>
        private static FormField Text(string key, string label, object value, bool required = false, string help = null)
            => new() { Key = key, Label = label, Kind = CustomFieldKind.Text, Value = value, Required = required, HelpText = help };
        private static FormField LongText(string key, string label, object value)
            => new() { Key = key, Label = label, Kind = CustomFieldKind.Multiline, Value = value };
        private static FormField Boolean(string key, string label, bool value)
            => new() { Key = key, Label = label, Kind = CustomFieldKind.Boolean, Value = value };
        private static FormField Choice(string key, string label, string value, IReadOnlyList<string> choices)
            => new() { Key = key, Label = label, Kind = CustomFieldKind.Choice, Value = value, Choices = choices };
        private static FormField Lookup(string key, string label, string value, IReadOnlyList<LookupOption> choices, bool required = false)
            => new() { Key = key, Label = label, Kind = CustomFieldKind.Lookup, Value = value, LookupOptions = choices, Required = required };
        /// <summary>
        /// The current ids are passed as a new list, or null, separate from the record's own list.
        /// </summary>
        private static FormField MultiLookup(string key, string label, IEnumerable<string> value, IReadOnlyList<LookupOption> choices)
            => new() { Key = key, Label = label, Kind = CustomFieldKind.MultiLookup, Value = value?.ToList(), LookupOptions = choices };
        private static FormField Decimal(string key, string label, decimal? value)
            => new() { Key = key, Label = label, Kind = CustomFieldKind.Decimal, Value = value };
        private static FormField Integer(string key, string label, int? value)
            => new() { Key = key, Label = label, Kind = CustomFieldKind.Integer, Value = value };

        /// <summary>
        /// Shows a one-line text prompt and returns the trimmed text on OK, or null on cancel.
        /// Callers treat both null and blank as no action.
        /// </summary>
        private string Prompt(string prompt, string title, string value)
        {
            using var dlg = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                Width = 520,
                Height = 165,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowIcon = false
            };
            // Attaches the help topic for managing profiles to this dialog.
            HtmlHelpService.SetContext(dlg, HelpContextIds.CreatingRenamingDescribingAndDeletingProfiles);
            var box = new TextBox { Text = value, Dock = DockStyle.Top, Margin = new Padding(8) };
            var label = new Label { Text = prompt, Dock = DockStyle.Top, Height = 30, Padding = new Padding(0, 6, 0, 0) };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            panel.Controls.Add(box);
            panel.Controls.Add(label);
            dlg.Controls.Add(panel);
            dlg.Controls.Add(buttons);
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
            // The initial text is selected and focused so typing replaces it.
            dlg.Shown += (_, _) => { box.SelectAll(); box.Focus(); };
            return dlg.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
        }

        /// <summary>
        /// Edits the catalog's stored profile name and description and marks the catalog dirty. The
        /// file name, and so the combo entry, does not change.
        /// </summary>
        private void EditProfileMetadata()
        {
            var fields = new[]
            {
                Text("Name", "Profile name", _catalog.Profile.Name, required: true),
                LongText("Description", "Description", _catalog.Profile.Description)
            };
            using var dialog = new DynamicForm("Geology profile details", fields);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            _catalog.Profile.Name = dialog.GetText("Name");
            _catalog.Profile.Description = dialog.GetOptionalText("Description");
            MarkDirty();
            SetStatus("Profile metadata changed. The profile filename is unchanged; use Rename to change it.");
        }

        /// <summary>
        /// Deletes the current profile file after a confirmation, with no save prompt. It then
        /// loads the first remaining profile with force. When none remain, an empty catalog named
        /// 'Default' is shown; it is not dirty and has no current profile, so SaveCurrent will not
        /// write it until a new profile is created.
        /// </summary>
        private void DeleteProfile()
        {
            if (_currentProfileFile == null) return;
            var answer = MessageBox.Show(this,
                "Delete geology profile '" + _currentProfileFile.ProfileName + "'?\r\n\r\nThis deletes the catalog file but does not modify fossil or site records that reference it.",
                "Delete geology profile", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;
            if (File.Exists(_currentProfileFile.FilePath)) File.Delete(_currentProfileFile.FilePath);
            // The path is kept for the status message because _currentProfileFile is cleared next.
            var removedPath = _currentProfileFile.FilePath;
            _currentProfileFile = null;
            _catalog = new GeologyCatalog();
            _dirty = false;
            _applyButton.Enabled = false;
            var selected = ReloadProfiles();
            if (selected != null)
                SwitchToProfile(selected, true);
            else
            {
                _catalog.Profile.Name = "Default";
                _catalog.Normalize("Default");
                RefreshSectionTree();
                SetStatus("Deleted '" + Path.GetFileNameWithoutExtension(removedPath) + "'. No profiles remain.");
            }
        }

        /// <summary>
        /// Re-reads the profile list and reloads the current profile from disk after the save
        /// prompt, dropping in-memory edits if the user chose No. When the current file no longer
        /// exists, ReloadProfiles picks the first profile; with none left, the start-up path builds
        /// a new unsaved catalog.
        /// </summary>
        private void ReloadCurrentFromDisk()
        {
            // Captured before the prompt; saving keeps the same path, so the reload returns to
            // this profile.
            var path = _currentProfileFile?.FilePath;
            if (!PromptToSaveIfDirty()) return;
            var selected = ReloadProfiles(path);
            if (selected != null)
                SwitchToProfile(selected, true);
            else
                LoadInitialProfile();
        }

        /// <summary>
        /// Creates a profile from a typed name and rejects the name if its file already exists. The
        /// user may save the current profile first; then an empty catalog is saved to the new path
        /// right away and reloaded from disk, so the combo lists and selects it.
        /// </summary>
        private void NewProfile()
        {
            var name = Prompt("Profile name", "New geology profile", "New Geology Profile");
            if (string.IsNullOrWhiteSpace(name)) return;
            var path = _store.BuildProfileFilePath(_pathOrDirectory, name.Trim());
            if (File.Exists(path))
            {
                MessageBox.Show(this, "A geology profile already uses this name.", "CalteMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!PromptToSaveIfDirty()) return;
            // ProfileName is taken from the built file name, while the catalog's own name keeps
            // the typed text.
            _currentProfileFile = new GeologyProfileFileInfo { FilePath = path, ProfileName = Path.GetFileNameWithoutExtension(path) };
            _catalog = new GeologyCatalog();
            _catalog.Profile.Name = name.Trim();
            _catalog.Normalize(name.Trim());
            MarkDirty();
            if (!SaveCurrent()) return;
            var loaded = ReloadProfiles(path);
            if (loaded != null) SwitchToProfile(loaded, true);
        }

        /// <summary>
        /// Renames by writing the catalog to the new path and deleting the old file. It refuses
        /// when the profile failed to parse or when the new name's file exists. A name whose path
        /// equals the current one, ignoring case, does nothing, so a change of letter case alone
        /// has no effect. Pending edits are saved first, and the catalog's stored name and modified
        /// time are updated before writing.
        /// </summary>
        private void RenameProfile()
        {
            if (_currentProfileFile == null) return;
            if (_loadHadErrors)
            {
                MessageBox.Show(this, "The current geology profile could not be parsed. Repair the JSON file before renaming the profile.",
                    "Rename geology profile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var name = Prompt("New profile name", "Rename geology profile", _currentProfileFile.ProfileName);
            if (string.IsNullOrWhiteSpace(name)) return;
            var newPath = _store.BuildProfileFilePath(_pathOrDirectory, name.Trim());
            if (string.Equals(newPath, _currentProfileFile.FilePath, StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(newPath))
            {
                MessageBox.Show(this, "Another geology profile already uses this name.", "CalteMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!SaveCurrent()) return;
            var oldPath = _currentProfileFile.FilePath;
            _catalog.Profile.Name = name.Trim();
            _catalog.Profile.ModifiedAtUtc = DateTimeOffset.UtcNow;
            _store.Save(newPath, _catalog, false);
            // The old file is deleted only after the new one has been written.
            if (File.Exists(oldPath)) File.Delete(oldPath);
            _currentProfileFile = new GeologyProfileFileInfo { FilePath = newPath, ProfileName = Path.GetFileNameWithoutExtension(newPath) };
            var loaded = ReloadProfiles(newPath);
            if (loaded != null) SwitchToProfile(loaded, true);
        }
    }
}
