/*
 * A WinForms dialog for browsing and editing the collection's physical location hierarchy as a
 * tree, and for opening the related tools (loans, reorganization, QR/barcode labels, scan moves,
 * audits, analytics). The constructor loads the tracking configuration, builds the controls and
 * then loads the catalogue. Add, edit and activate/deactivate change the in-memory catalogue, save
 * it through SaveCatalog, then reload it and rebuild the tree, keeping the selection by Id.
 * UpdateSelectedDetails recomputes every button's state whenever the selection changes or the tree
 * is rebuilt. The state depends on the read-only flag, the edition policy and the configuration.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.UI;
using PhoneScanner;

namespace CalteMex.LocationTracking;

public sealed class CollectionLocationManagerForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly CollectionLocationStore _store;
    private readonly LocationTrackingSettingsStore _settingsStore;
    /// <summary>
    /// True when the caller asks for read-only or the licence session cannot modify. Every mutating
    /// action checks it again at entry, not only through button state.
    /// </summary>
    private readonly bool _readOnly;
    /// <summary>
    /// Replaced wholesale on each LoadData. Tree node Tags hold this catalogue's own
    /// CollectionLocation objects, so changing the selected location changes the catalogue that
    /// SaveCatalog writes.
    /// </summary>
    private CollectionLocationCatalog _catalog = new();
    /// <summary>
    /// Holds the configuration after LocationEditionPolicy.Effective is applied, except for the
    /// preset used when loading fails.
    /// </summary>
    private LocationTrackingConfiguration _configuration = new();
    private readonly TreeView _tree = new();
    private readonly Label _lblPath = new();
    private readonly Label _lblDetails = new();
    private readonly Label _lblMode = new();
    private readonly Button _btnAddRoot = new();
    private readonly Button _btnAddChild = new();
    private readonly Button _btnEdit = new();
    private readonly Button _btnToggleActive = new();
    private readonly Button _btnMoveNode = new();
    private readonly Button _btnMode = new();
    private readonly Button _btnLoans = new();
    private readonly Button _btnReorganize = new();
    private readonly Button _btnReorganizationHistory = new();
    private readonly Button _btnCodeLabel = new();
    private readonly Button _btnScanMove = new();
    private readonly Button _btnAudit = new();
    private readonly Button _btnAuditHistory = new();
    private readonly Button _btnAnalytics = new();

    public CollectionLocationManagerForm(CollectionPaths paths, bool readOnly = false)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _store = new CollectionLocationStore(paths);
        _settingsStore = new LocationTrackingSettingsStore(paths);
        // Read-only is forced when either the argument or the licence says so; the argument alone
        // cannot lift a licence restriction.
        _readOnly = readOnly || !Licensing.CalteMexLicenseSession.Current.CanModify;
        Text = "Collection Location Manager";
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(this, HelpContextIds.CollectionLocationManager);
        StartPosition = FormStartPosition.CenterParent;
        Width = 1080;
        Height = 720;
        MinimumSize = new Size(860, 560);
        // Order matters: BuildUi calls UpdateModeLabel, which reads _configuration. LoadData needs
        // the tree and buttons to exist before it fills the tree and sets button state.
        LoadTrackingConfiguration();
        BuildUi();
        LoadData();
        Theming.ApplicationThemeManager.Register(this);
    }

    /// <summary>
    /// Null when nothing is selected or the selected node's Tag is not a CollectionLocation.
    /// </summary>
    private CollectionLocation? SelectedLocation => _tree.SelectedNode?.Tag as CollectionLocation;

    private void BuildUi()
    {
        // The header is 30 pixels taller in read-only mode to make room for the warning label
        // placed at y = 82.
        var header = new Panel { Dock = DockStyle.Top, Height = _readOnly ? 112 : 82, Padding = new Padding(10, 8, 10, 4) };
        Controls.Add(header);
        header.Controls.Add(new Label { Text = "Collection Locations", Font = new Font("Segoe UI", 13f, FontStyle.Bold), AutoSize = true, Location = new Point(10, 8) });
        header.Controls.Add(new Label { Text = "Build a macro-to-micro physical path such as Building → Room → Cabinet → Drawer → Tray.", AutoSize = true, Location = new Point(12, 36) });
        _lblMode.AutoSize = true;
        _lblMode.Location = new Point(12, 58);
        _lblMode.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        header.Controls.Add(_lblMode);
        UpdateModeLabel();
        if (_readOnly)
        {
            header.Controls.Add(new Label
            {
                Text = "This collection is read-only. Locations can be viewed but not modified.",
                AutoSize = true,
                ForeColor = Color.DarkRed,
                Location = new Point(12, 82)
            });
        }

        if (FeatureIntroductionBanner.ShouldShow)
        {
            var banner = FeatureIntroductionBanner.Create(
                "The Location Manager is the map of your physical collection: rooms, cabinets, drawers, trays and external custody. PRO users gain serious movement tracking; institutions get the most value when the hierarchy becomes shared infrastructure for inventory, audits, scanning and loans.",
                "PRO → INSTITUTIONAL");
            banner.Dock = DockStyle.Top;
            banner.Height = 82;
            Controls.Add(banner);
        }

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
        Controls.Add(footer);
        var btnClose = new Button { Text = "Close", Width = 90, Dock = DockStyle.Right };
        btnClose.Click += (_, _) => Close();
        footer.Controls.Add(btnClose);

        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
        Controls.Add(split);
        // Bringing the Fill-docked split to the front makes it dock last, so it takes only the
        // space left by the header, banner and footer.
        split.BringToFront();
        // Set once the split is docked to the form's width; set earlier it is clamped to the
        // split's default width and the fixed Panel2 keeps that sliver as the form grows.
        split.SplitterDistance = 670;

        _tree.Dock = DockStyle.Fill;
        _tree.HideSelection = false;
        _tree.FullRowSelect = true;
        // Selection changes refresh both the details text and the enabled state of every button.
        _tree.AfterSelect += (_, _) => UpdateSelectedDetails();
        // Double-click goes through the same read-only and edition checks as the Edit button.
        _tree.NodeMouseDoubleClick += (_, _) => EditSelected();
        split.Panel1.Controls.Add(_tree);

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4), FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        _btnAddRoot.Text = "Add Root";
        _btnAddChild.Text = "Add Child";
        _btnEdit.Text = "Edit";
        _btnToggleActive.Text = "Deactivate";
        _btnMoveNode.Text = "Move Container...";
        _btnMode.Text = "Tracking Mode...";
        _btnLoans.Text = "Loans...";
        _btnReorganize.Text = "Reorganize...";
        _btnReorganizationHistory.Text = "Reorganization History...";
        _btnCodeLabel.Text = "QR / Barcode...";
        _btnScanMove.Text = "Scan Move...";
        _btnAudit.Text = "Audit Location...";
        _btnAuditHistory.Text = "Audit History...";
        _btnAnalytics.Text = "Analytics...";
        // Each gated button is tied to the same feature that its click handler later passes to
        // FeatureUiManager.Execute.
        FeatureUiManager.MarkButton(_btnMode, CalteMexFeature.ProfessionalLocationTracking);
        FeatureUiManager.MarkButton(_btnLoans, CalteMexFeature.InstitutionalLoanManagement);
        FeatureUiManager.MarkButton(_btnMoveNode, CalteMexFeature.BasicBulkLocationMove);
        FeatureUiManager.MarkButton(_btnReorganize, CalteMexFeature.MassCollectionReorganization);
        FeatureUiManager.MarkButton(_btnReorganizationHistory, CalteMexFeature.MassCollectionReorganization);
        FeatureUiManager.MarkButton(_btnCodeLabel, CalteMexFeature.QrBarcodeTracking);
        FeatureUiManager.MarkButton(_btnScanMove, CalteMexFeature.QrBarcodeTracking);
        FeatureUiManager.MarkButton(_btnAudit, CalteMexFeature.LocationAudits);
        FeatureUiManager.MarkButton(_btnAuditHistory, CalteMexFeature.LocationAudits);
        FeatureUiManager.MarkButton(_btnAnalytics, CalteMexFeature.InstitutionalLocationAnalytics);

        // AutoSize lets long captions grow while MinimumSize keeps short ones uniform; the toolbar
        // wraps onto more rows when the tree pane is narrow.
        foreach (Button button in new[] { _btnAddRoot, _btnAddChild, _btnEdit, _btnToggleActive, _btnMoveNode, _btnMode, _btnLoans, _btnReorganize, _btnReorganizationHistory, _btnCodeLabel, _btnScanMove, _btnAudit, _btnAuditHistory, _btnAnalytics })
        {
            button.AutoSize = true;
            button.MinimumSize = new Size(92, 29);
            toolbar.Controls.Add(button);
        }

        split.Panel1.Controls.Add(toolbar);
        // The tree is brought to the front so it docks after the toolbar and takes the space below
        // it instead of running underneath it.
        _tree.BringToFront();
        _btnAddRoot.Click += (_, _) => AddLocation(null);
        _btnAddChild.Click += (_, _) =>
        {
            // Does nothing without a selection; AddLocation applies its own policy check to the
            // parent.
            if (SelectedLocation is { } parent) AddLocation(parent.Id);
        };
        _btnEdit.Click += (_, _) => EditSelected();
        _btnToggleActive.Click += (_, _) => ToggleActiveState();
        // Each call passes the feature, the full action and a second callback that is the
        // read-only counterpart where one exists. The second callback is null where none exists,
        // or the same method for history and analytics. The last argument is the kind of
        // operation.
        _btnMoveNode.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.BasicBulkLocationMove, MoveSelected, null, EntitlementOperation.Edit);
        _btnMode.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.ProfessionalLocationTracking, ConfigureTrackingMode, null, EntitlementOperation.Edit);
        _btnLoans.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.InstitutionalLoanManagement, OpenLoans, OpenLoansReadOnly, EntitlementOperation.View);
        _btnReorganize.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.MassCollectionReorganization, OpenReorganization, OpenReorganizationReadOnly, EntitlementOperation.View);
        _btnReorganizationHistory.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.MassCollectionReorganization, OpenReorganizationHistory, OpenReorganizationHistory, EntitlementOperation.View);
        _btnCodeLabel.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.QrBarcodeTracking, ShowSelectedCode, null, EntitlementOperation.View);
        _btnScanMove.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.QrBarcodeTracking, OpenScanMove, null, EntitlementOperation.Edit);
        _btnAudit.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.LocationAudits, AuditSelected, ViewSelectedAuditReadOnly, EntitlementOperation.Edit);
        _btnAuditHistory.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.LocationAudits, OpenAuditHistory, OpenAuditHistory, EntitlementOperation.View);
        _btnAnalytics.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.InstitutionalLocationAnalytics, OpenAnalytics, OpenAnalytics, EntitlementOperation.View);

        var details = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
        split.Panel2.Controls.Add(details);
        details.Controls.Add(new Label { Text = "Selected Location", Font = new Font("Segoe UI", 11f, FontStyle.Bold), Dock = DockStyle.Top, Height = 32 });
        _lblPath.Dock = DockStyle.Top;
        _lblPath.Height = 100;
        _lblPath.AutoEllipsis = true;
        _lblPath.Padding = new Padding(0, 8, 0, 8);
        details.Controls.Add(_lblPath);
        // Brought to the front so the path docks below the title label instead of above it.
        _lblPath.BringToFront();
        _lblDetails.Dock = DockStyle.Fill;
        _lblDetails.Padding = new Padding(0, 8, 0, 0);
        details.Controls.Add(_lblDetails);
        // In front of both, so the details fill the space below the path instead of under it.
        _lblDetails.BringToFront();
        // Bottom-docked, so the catalogue and settings file paths stay at the foot of the panel
        // whatever the details text height.
        details.Controls.Add(new Label
        {
            Dock = DockStyle.Bottom,
            Height = 90,
            AutoEllipsis = true,
            Text = "Catalogue: " + _paths.LocationsFile + "\r\nSettings: " + _paths.LocationTrackingSettingsFile,
            ForeColor = SystemColors.GrayText
        });
    }



    /// <summary>
    /// Any failure from loading or applying the edition policy falls back to the SimpleProfessional
    /// preset, which is used as returned without Effective.
    /// </summary>
    private void LoadTrackingConfiguration()
    {
        try { _configuration = LocationEditionPolicy.Effective(_settingsStore.Load()); }
        catch { _configuration = LocationTrackingConfiguration.CreatePreset("SimpleProfessional"); }
    }

    private void UpdateModeLabel()
    {
        // Without professional tracking the label always reads Basic Storage, whatever mode the
        // settings hold.
        _lblMode.Text = LocationEditionPolicy.HasProfessionalTracking
            ? "Tracking mode: " + LocationTrackingModes.DisplayName(_configuration.Mode)
            : "Tracking mode: Basic Storage (FREE)";
    }

    /// <summary>
    /// On a load failure the error is shown and an empty catalogue is used, so the tree shows
    /// nothing rather than the previous contents.
    /// </summary>
    private void LoadData(Guid? selectedId = null)
    {
        try
        {
            _catalog = _store.Load();
            PopulateTree(selectedId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Collection Locations", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _catalog = new CollectionLocationCatalog();
            PopulateTree(null);
        }
    }

    /// <summary>
    /// Rebuilds the whole tree from the root locations, inactive ones included. BeginUpdate
    /// suppresses repainting during the rebuild, and the finally block guarantees EndUpdate even if
    /// node creation throws.
    /// </summary>
    private void PopulateTree(Guid? selectedId)
    {
        _tree.BeginUpdate();
        try
        {
            _tree.Nodes.Clear();
            TreeNode? selected = null;
            foreach (var root in CollectionLocationStore.GetChildren(_catalog, null, includeInactive: true))
            {
                // The ref parameter collects the node whose location matches selectedId anywhere
                // in the recursion; it stays null if no location matches.
                _tree.Nodes.Add(CreateNode(root, selectedId, ref selected));
            }

            // Every level is expanded, so EnsureVisible mostly matters for scrolling a deep
            // selection into view.
            _tree.ExpandAll();
            if (selected is not null)
            {
                _tree.SelectedNode = selected;
                selected.EnsureVisible();
            }
        }
        finally
        {
            _tree.EndUpdate();
        }
        // Runs after EndUpdate so the details and button states reflect the new selection, or the
        // no-selection state when nothing matched.
        UpdateSelectedDetails();
    }

    /// <summary>
    /// Builds one node and, recursively, all of its children, in the order GetChildren returns
    /// them. For example, name "Drawer 3", code "D3", inactive and movable gives "Drawer 3  [D3]
    /// (inactive)  [Movable]", drawn in grey.
    /// </summary>
    private TreeNode CreateNode(CollectionLocation location, Guid? selectedId, ref TreeNode? selected)
    {
        var status = location.Active ? string.Empty : "  (inactive)";
        // Scope is compared case-insensitively, matching the External checks in AddLocation and
        // EditSelected.
        if (string.Equals(location.Scope, "External", StringComparison.OrdinalIgnoreCase))
        {
            status += "  [External]";
        }
        if (location.Movable)
        {
            status += "  [Movable]";
        }
        var display = $"{location.Name}  [{location.Code}]{status}";
        var node = new TreeNode(display) { Tag = location };
        if (!location.Active)
        {
            node.ForeColor = SystemColors.GrayText;
        }

        if (selectedId == location.Id)
        {
            selected = node;
        }

        foreach (var child in CollectionLocationStore.GetChildren(_catalog, location.Id, includeInactive: true))
        {
            node.Nodes.Add(CreateNode(child, selectedId, ref selected));
        }

        return node;
    }

    /// <summary>
    /// Each feature-gated button follows the pattern "!feature || (...)". When the edition lacks
    /// the feature the button stays enabled, so the click still reaches FeatureUiManager.Execute.
    /// Only with the feature do configuration, read-only state and selection narrow it.
    /// </summary>
    private void UpdateSelectedDetails()
    {
        var selected = SelectedLocation;
        var modern = _configuration.AllowExternalLocations;
        var professional = LocationEditionPolicy.HasProfessionalTracking;
        var basicMoves = LocationEditionPolicy.HasBasicBulkMoves;
        var loans = LocationEditionPolicy.HasInstitutionalLoans;
        var reorg = LocationEditionPolicy.HasMassReorganization;
        var codes = LocationEditionPolicy.HasQrBarcode;
        var audits = LocationEditionPolicy.HasAudits;
        var analytics = LocationEditionPolicy.HasInstitutionalAnalytics;
        // Both edit and child-creation checks take AllowExternalLocations from the configuration.
        // A child can only be created under an active location.
        var editableSelection = selected is not null && LocationEditionPolicy.CanEditLocationDefinition(_catalog, selected, modern);
        var canCreateChild = selected is not null && selected.Active && LocationEditionPolicy.CanCreateChildUnder(_catalog, selected, modern);
        _btnAddRoot.Enabled = !_readOnly;
        _btnAddChild.Enabled = !_readOnly && canCreateChild;
        _btnEdit.Enabled = !_readOnly && editableSelection;
        _btnToggleActive.Enabled = !_readOnly && editableSelection;
        // Disabled only when professional tracking is available and the form is read-only.
        _btnMode.Enabled = !professional || !_readOnly;
        // With basic moves the selection must be editable and movable, containers must be enabled
        // and the form writable; without the feature the button is always enabled.
        _btnMoveNode.Enabled = basicMoves ? (!_readOnly && editableSelection && _configuration.EnableContainers && selected?.Movable == true) : true;
        _btnLoans.Visible = true;
        _btnLoans.Enabled = !loans || _configuration.EnableLoans;
        _btnReorganize.Visible = true;
        _btnReorganize.Enabled = !reorg || (!_readOnly && _configuration.EnableBulkOperations);
        _btnReorganizationHistory.Visible = true;
        _btnReorganizationHistory.Enabled = true;
        _btnCodeLabel.Visible = true;
        _btnCodeLabel.Enabled = !codes || (_configuration.EnableQrBarcode && selected is not null);
        _btnScanMove.Visible = true;
        _btnScanMove.Enabled = !codes || (!_readOnly && _configuration.EnableQrBarcode);
        _btnAudit.Visible = true;
        _btnAudit.Enabled = !audits || (!_readOnly && _configuration.EnableLocationAudits && selected?.Active == true);
        _btnAuditHistory.Visible = true;
        _btnAuditHistory.Enabled = !audits || _configuration.EnableLocationAudits;
        _btnAnalytics.Visible = true;
        _btnAnalytics.Enabled = true;
        // Shows Reactivate only for an inactive selection; with no selection it reads Deactivate
        // and is disabled.
        _btnToggleActive.Text = selected?.Active == false ? "Reactivate" : "Deactivate";

        // Button states are already set at this point, so the early return only skips the details
        // text.
        if (selected is null)
        {
            _lblPath.Text = "Select a location to see its full path.";
            _lblDetails.Text = _catalog.Locations.Count == 0
                ? "No collection locations have been created yet. Use Add Root to create the first location."
                : string.Empty;
            return;
        }

        var path = CollectionLocationStore.GetDisplayPath(_catalog, selected.Id, " › ");
        var directChildren = _catalog.Locations.Count(l => l.ParentId == selected.Id);
        // Calls IsDescendantOf once for every location in the catalogue, so the work grows with
        // catalogue size on each selection change.
        var descendants = _catalog.Locations.Count(l => CollectionLocationStore.IsDescendantOf(_catalog, l.Id, selected.Id));
        _lblPath.Text = "Path\r\n" + path;
        _lblDetails.Text =
            $"Code: {selected.Code}\r\n" +
            $"Type: {selected.Type}\r\n" +
            $"Scope: {selected.Scope}\r\n" +
            $"Active: {(selected.Active ? "Yes" : "No")}\r\n" +
            $"Movable: {(selected.Movable ? "Yes" : "No")}\r\n" +
            $"Direct child locations: {directChildren}\r\n" +
            $"All descendant locations: {descendants}\r\n\r\n" +
            (string.IsNullOrWhiteSpace(selected.Note) ? string.Empty : "Note:\r\n" + selected.Note);
    }

    /// <summary>
    /// A null parentId creates a root. The new location keeps Guid.Empty until the dialog is
    /// confirmed, so a cancelled dialog adds nothing to the catalogue.
    /// </summary>
    private void AddLocation(Guid? parentId)
    {
        if (_readOnly) return;
        var parent = CollectionLocationStore.Find(_catalog, parentId);
        // Applies to roots too; the policy is asked about the parent found for parentId.
        if (!LocationEditionPolicy.CanCreateChildUnder(_catalog, parent, _configuration.AllowExternalLocations))
        {
            MessageBox.Show(this, "This part of the location hierarchy belongs to an Institutional location structure and is preserved read-only in the current CalteMex edition.", "Collection Locations", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var parentPath = CollectionLocationStore.GetDisplayPath(_catalog, parentId, " › ");
        // The sort order goes one past the largest among siblings. For siblings with 0, 2 and 5
        // the new value is 6. With no siblings, DefaultIfEmpty(-1) gives -1 + 1 = 0.
        var sortOrder = _catalog.Locations.Where(l => l.ParentId == parentId).Select(l => l.SortOrder).DefaultIfEmpty(-1).Max() + 1;
        var location = new CollectionLocation
        {
            Id = Guid.Empty,
            ParentId = parentId,
            Active = true,
            SortOrder = sortOrder,
            Scope = parent?.Scope ?? "Internal",
            Type = DefaultTypeFor(parent)
        };

        using var dialog = new LocationEditForm(location, parentPath, _configuration.AllowExternalLocations, _configuration.EnableContainers, CollectionLocationTypes.ForCurrentEdition(_configuration.AllowExternalLocations));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Checked again after the dialog because the user can set the scope inside it.
        if (!_configuration.AllowExternalLocations && string.Equals(location.Scope, "External", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "External locations are disabled for the current tracking mode.", "Collection Locations", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A fresh Id is assigned only now, just before adding and saving, and it becomes the
        // selection after the reload.
        location.Id = Guid.NewGuid();
        _catalog.Locations.Add(location);
        SaveCatalog(location.Id);
    }

    /// <summary>
    /// Only suggests the starting type; the user can change it in the dialog. The mode comparison
    /// is exact and case-sensitive. In SimpleProfessional a root gets "Office" and a Cabinet parent
    /// gives "Drawer". Otherwise a root gets "Building" and a Building parent gives "Room". Any
    /// unlisted parent type gives "Container".
    /// </summary>
    private string DefaultTypeFor(CollectionLocation? parent)
    {
        if (_configuration.Mode == "SimpleProfessional")
        {
            return parent is null ? "Office" : parent.Type switch
            {
                "Office" => "Cabinet",
                "Desk" => "Drawer",
                "Cabinet" => "Drawer",
                "Drawer" => "Tray",
                "Work Area" => "Cabinet",
                "Storage Area" => "Cabinet",
                _ => "Container"
            };
        }

        return parent is null ? "Building" : parent.Type switch
        {
            "Building" => "Room",
            "Room" => "Cabinet",
            "Cabinet" => "Drawer",
            "Drawer" => "Tray",
            _ => "Container"
        };
    }

    /// <summary>
    /// Edits a copy so that a cancelled dialog leaves the catalogue object untouched.
    /// </summary>
    private void EditSelected()
    {
        if (_readOnly) return;
        if (SelectedLocation is not { } location) return;
        if (!LocationEditionPolicy.CanEditLocationDefinition(_catalog, location, _configuration.AllowExternalLocations))
        {
            MessageBox.Show(this, "This Institutional location definition is preserved read-only in the current CalteMex edition.", "Collection Locations", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var parentPath = CollectionLocationStore.GetDisplayPath(_catalog, location.ParentId, " › ");
        var editable = new CollectionLocation
        {
            Id = location.Id,
            Code = location.Code,
            Name = location.Name,
            Type = location.Type,
            Scope = location.Scope,
            ParentId = location.ParentId,
            Movable = location.Movable,
            Active = location.Active,
            SortOrder = location.SortOrder,
            Note = location.Note
        };

        using var dialog = new LocationEditForm(editable, parentPath, _configuration.AllowExternalLocations, _configuration.EnableContainers, CollectionLocationTypes.ForCurrentEdition(_configuration.AllowExternalLocations));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only blocks turning a non-external location into an external one; a location that is
        // already external may stay external.
        if (!_configuration.AllowExternalLocations && !string.Equals(location.Scope, "External", StringComparison.OrdinalIgnoreCase) && string.Equals(editable.Scope, "External", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "External locations are disabled for the current tracking mode.", "Collection Locations", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Id, ParentId and SortOrder are not copied back, so this dialog never re-parents or
        // reorders a location.
        location.Code = editable.Code;
        location.Name = editable.Name;
        location.Type = editable.Type;
        location.Scope = editable.Scope;
        location.Movable = editable.Movable;
        location.Active = editable.Active;
        location.Note = editable.Note;
        SaveCatalog(location.Id);
    }

    /// <summary>
    /// Returns without a message when the form is read-only, containers are disabled or the
    /// selection is not movable.
    /// </summary>
    private void MoveSelected()
    {
        if (_readOnly || !_configuration.EnableContainers || SelectedLocation is not { Movable: true } location) return;
        if (!LocationEditionPolicy.CanEditLocationDefinition(_catalog, location, _configuration.AllowExternalLocations))
        {
            MessageBox.Show(this, "Moving this container would modify an Institutional location hierarchy. CalteMex Institutional is required.", "Move Container", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new MoveContainerForm(_catalog, location, _configuration.RequireMovementReason);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The relocation service works from the collection paths rather than _catalog. That is
            // why the catalogue is reloaded from storage afterwards instead of being saved from
            // memory.
            var service = new ContainerRelocationService(_paths);
            var result = service.Relocate(location.Id, dialog.NewParentId, dialog.MovedAt, dialog.Reason);
            LoadData(location.Id);
            MessageBox.Show(this, $"Container/location moved successfully.\r\n\r\n{result.OldPath}\r\n→ {result.NewPath}\r\n\r\nSpecimen records updated: {result.SpecimensAffected}", "Move Container", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Move Container", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Reloads after a failure as well, so the tree shows whatever the store now holds.
            LoadData(location.Id);
        }
    }

    /// <summary>
    /// The dialog's configuration is saved first and only then made current through Effective, so a
    /// failed save never leaves an unsaved configuration in use.
    /// </summary>
    private void ConfigureTrackingMode()
    {
        if (_readOnly) return;
        using var dialog = new LocationTrackingForm(_configuration);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _settingsStore.Save(dialog.Configuration);
            _configuration = LocationEditionPolicy.Effective(dialog.Configuration);
            UpdateModeLabel();
            // The tree is not rebuilt; re-evaluating the buttons is enough for the new
            // configuration flags.
            UpdateSelectedDetails();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Location Tracking Mode", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // After a failed save the configuration is read back from the settings store, with its
            // usual fallback.
            LoadTrackingConfiguration();
            UpdateModeLabel();
        }
    }

    private void OpenLoans()
    {
        // The full path passes on the form's read-only flag; the read-only variant below always
        // opens the dialog read-only and ignores EnableLoans.
        if (!_configuration.EnableLoans) return;
        using var dialog = new LoanManagerForm(_paths, _catalog, null, null, _readOnly);
        dialog.ShowDialog(this);
    }

    private void OpenLoansReadOnly()
    {
        using var dialog = new LoanManagerForm(_paths, _catalog, null, null, true);
        dialog.ShowDialog(this);
    }

    private void OpenReorganization()
    {
        if (!_configuration.EnableBulkOperations) return;
        using var dialog = new CollectionReorganizationForm(_paths, _readOnly, null);
        dialog.ShowDialog(this);
        // Reloads afterwards, keeping the selection, because the reorganization dialog may change
        // the stored locations; the read-only variant skips the reload.
        LoadData(SelectedLocation?.Id);
    }

    private void OpenReorganizationReadOnly()
    {
        using var dialog = new CollectionReorganizationForm(_paths, true, null);
        dialog.ShowDialog(this);
    }

    private void OpenReorganizationHistory()
    {
        using var dialog = new ReorganizationHistoryForm(_paths, _readOnly);
        dialog.ShowDialog(this);
    }

    private void ShowSelectedCode()
    {
        if (!_configuration.EnableQrBarcode || SelectedLocation is not { } location) return;
        var path = CollectionLocationStore.GetDisplayPath(_catalog, location.Id, " › ");
        // The label is titled "Location " plus the code and carries the display path and the scan
        // code built from the location's Id.
        using var dialog = new QrBarcodeLabelForm("Location " + location.Code, path, LocationScanCodeService.ForLocation(location.Id));
        dialog.ShowDialog(this);
    }

    private void OpenScanMove()
    {
        if (!_configuration.EnableQrBarcode) return;
        using var dialog = new ScanMoveForm(_paths, _readOnly);
        dialog.ShowDialog(this);
        // Reloaded because scan moves may change stored data while the dialog is open.
        LoadData(SelectedLocation?.Id);
    }

    private void AuditSelected()
    {
        if (!_configuration.EnableLocationAudits || SelectedLocation is not { } location) return;
        using var dialog = new LocationAuditForm(_paths, location, _readOnly);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Unlike AuditSelected, this ignores EnableLocationAudits and always opens the audit
    /// read-only.
    /// </summary>
    private void ViewSelectedAuditReadOnly()
    {
        if (SelectedLocation is not { } location) return;
        using var dialog = new LocationAuditForm(_paths, location, true);
        dialog.ShowDialog(this);
    }

    private void OpenAuditHistory()
    {
        using var dialog = new LocationAuditHistoryForm(_paths);
        dialog.ShowDialog(this);
    }

    private void OpenAnalytics()
    {
        using var dialog = new LocationAnalyticsForm(_paths);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Only deactivation asks for confirmation; reactivation applies at once. Children keep their
    /// own Active flag either way.
    /// </summary>
    private void ToggleActiveState()
    {
        if (_readOnly) return;
        if (SelectedLocation is not { } location) return;
        if (!LocationEditionPolicy.CanEditLocationDefinition(_catalog, location, _configuration.AllowExternalLocations))
        {
            MessageBox.Show(this, "This Institutional location definition is preserved read-only in the current CalteMex edition.", "Collection Locations", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var deactivating = location.Active;
        if (deactivating)
        {
            // Counts only direct active children, which is used solely to choose the warning text.
            var activeChildren = _catalog.Locations.Count(l => l.ParentId == location.Id && l.Active);
            var message = activeChildren == 0
                ? $"Deactivate '{location.Name}'? Existing specimen references remain valid, but the location can no longer be selected for new assignments."
                : $"Deactivate '{location.Name}'? It has {activeChildren} active child location(s). The hierarchy will remain intact and existing references will remain valid.";
            if (MessageBox.Show(this, message, "Collection Locations", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
        }
        location.Active = !deactivating;
        SaveCatalog(location.Id);
    }

    /// <summary>
    /// The catalogue is reloaded after the save, whether it succeeds or fails. On failure the
    /// reload replaces _catalog with the stored contents, which discards the unsaved in-memory
    /// change.
    /// </summary>
    private void SaveCatalog(Guid? selectedId)
    {
        try
        {
            _store.Save(_catalog);
            LoadData(selectedId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Collection Locations", MessageBoxButtons.OK, MessageBoxIcon.Error);
            LoadData(selectedId);
        }
    }
}
