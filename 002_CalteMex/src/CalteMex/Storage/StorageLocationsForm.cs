/*
 * Lets an administrator view and change the eight CalteMex storage folders: the Shared and System
 * roots, which go to the bootstrap, and six derived folders, which go to the storage
 * configuration. The constructor checks the license feature and the administrator session, builds
 * one grid row per key, then fills the editors from the current path snapshot. Editing the Shared
 * or System root recomputes defaults through CalteMexStoragePaths.GetDefaults and rewrites every
 * derived editor that is not customized and still shows the old default. The _updatingDerivedPaths
 * flag keeps these programmatic edits from counting as user customizations. Save validates with
 * folder creation, builds a configuration that stores defaults as empty values, previews and
 * applies it, and then either restarts the application or closes the dialog.
 */
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.Security;
using CalteMex.Theming;

namespace CalteMex.Storage;

/// <summary>
/// Administrator dialog for the shared CalteMex data structure.
/// The fixed bootstrap pointer remains on each PC; collection and security
/// JSON files can then be shared from one structured location.
/// </summary>
public sealed class StorageLocationsForm : Form
{
    /// <summary>
    /// Help context id passed to HtmlHelpService for both the form and its "?" button.
    /// </summary>
    private const int StorageLocationsHelpContextId = 9681;
    /// <summary>
    /// These strings are the dictionary keys for _editors and _statusLabels, and they are the
    /// Button tags. BuildLayout calls AddRow with the same literal text, so renaming one side alone
    /// makes lookups such as _editors[SharedDataRootKey] throw KeyNotFoundException.
    /// </summary>
    private const string SharedDataRootKey = "SharedDataRoot";
    private const string SystemDataRootKey = "SystemDataRoot";
    private const string CollectionsRootKey = "CollectionsRoot";
    private const string SecurityRootKey = "SecurityRoot";
    private const string TemplatesRootKey = "TemplatesRoot";
    private const string BackupRootKey = "BackupRoot";
    private const string ExportRootKey = "ExportRoot";
    private const string ImportRootKey = "ImportRoot";
    /// <summary>
    /// Used by ResolveEditorPath when the System editor is blank: the System root then becomes this
    /// folder name combined with the resolved Shared root.
    /// </summary>
    private const string DefaultSystemDirectoryName = "System";

    /// <summary>
    /// Sets the order in which ValidateAll tests the rows and lists failures in its message box.
    /// </summary>
    private static readonly string[] Keys =
    {
        SharedDataRootKey,
        SystemDataRootKey,
        CollectionsRootKey,
        SecurityRootKey,
        TemplatesRootKey,
        BackupRootKey,
        ExportRootKey,
        ImportRootKey
    };

    /// <summary>
    /// Both maps are keyed case-insensitively by the key constants. The status label for a row is
    /// the same label that shows its description.
    /// </summary>
    private readonly Dictionary<string, TextBox> _editors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Label> _statusLabels = new(StringComparer.OrdinalIgnoreCase);
    private readonly TableLayoutPanel _grid = new();
    private readonly Button _saveButton = new();
    private readonly Button _validateAllButton = new();
    private readonly Label _bootstrapPathLabel = new();
    /// <summary>
    /// Effective paths when the dialog opened, or after the last successful save. Save compares it
    /// with the preview to decide whether a restart is needed, and passes it to the migration
    /// service as the old state.
    /// </summary>
    private StoragePathSnapshot _initialSnapshot;
    /// <summary>
    /// Defaults computed for the Shared and System roots as they last stood. An editor whose text
    /// still resolves to one of these values counts as "still default" and follows the next root
    /// change.
    /// </summary>
    private StoragePathSnapshot _lastDerivedDefaults;
    /// <summary>
    /// Editors that the administrator typed into, or that loaded with values differing from the
    /// defaults. UpdateDerivedEditor never rewrites these.
    /// </summary>
    private readonly HashSet<string> _customizedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True while code, not the user, writes editor text. The TextChanged handlers then neither
    /// mark a key customized nor start another derived-path update.
    /// </summary>
    private bool _updatingDerivedPaths;

    public StorageLocationsForm()
    {
        // Both checks throw from the constructor, so the dialog is never built and the caller
        // receives UnauthorizedAccessException. Save checks the administrator role again before
        // writing.
        if (!FeatureManager.IsAvailable(CalteMexFeature.SharedStorageAdministration))
        {
            throw new UnauthorizedAccessException(
                "An active CalteMex Institutional license is required to change shared storage locations.");
        }
        if (!CalteMexSession.IsAdministrator)
        {
            throw new UnauthorizedAccessException("Only a CalteMex administrator can change storage locations.");
        }

        // Read once here. The starting _lastDerivedDefaults is recomputed by LoadFrom, which also
        // rebuilds the customization set from the same snapshot.
        _initialSnapshot = CalteMexStoragePaths.Current;
        _lastDerivedDefaults = CalteMexStoragePaths.GetDefaults(
            _initialSnapshot.SharedDataRoot,
            _initialSnapshot.SystemDataRoot);
        Text = "CalteMex Storage Locations";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(980, 650);
        Size = new Size(1120, 760);
        HtmlHelpService.SetContext(this, StorageLocationsHelpContextId);

        // BuildLayout must run before LoadFrom, because LoadFrom indexes _editors, and AddRow
        // fills that map.
        BuildLayout();
        LoadFrom(_initialSnapshot);
        // Registered last so the theme manager sees the finished control tree.
        ApplicationThemeManager.Register(this);
    }

    private void BuildLayout()
    {
        Panel header = new() { Dock = DockStyle.Top, Height = 118, Padding = new Padding(14, 12, 14, 8) };
        Label title = new()
        {
            Dock = DockStyle.Top,
            Height = 28,
            Font = new Font(Font.FontFamily, 11, FontStyle.Bold),
            Text = "Shared CalteMex storage"
        };
        Label instructions = new()
        {
            Dock = DockStyle.Top,
            Height = 52,
            AutoEllipsis = true,
            Text = "Configure the shared CalteMex folders used by a personal installation or by multiple PCs on a server/NAS. The Shared/System roots may be absolute/UNC paths or portable paths relative to the CalteMex application folder. Phase 2 stores collections.json, users.json, portable CalteMex-user state, and shared templates in this structure. Scientific collection folders remain where each registered collection points until the administrator moves them explicitly."
        };
        _bootstrapPathLabel.Dock = DockStyle.Top;
        _bootstrapPathLabel.Height = 24;
        _bootstrapPathLabel.ForeColor = SystemColors.GrayText;
        _bootstrapPathLabel.Text = $"Active bootstrap: {StorageBootstrapService.BootstrapFilePath}";
        // Top-docked controls are laid out in reverse order of adding. Adding the bootstrap label
        // first and the title last therefore puts the title at the very top.
        header.Controls.Add(_bootstrapPathLabel);
        header.Controls.Add(instructions);
        header.Controls.Add(title);

        Panel center = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(14, 4, 14, 8) };
        // The grid sizes to its rows and docks to the top of an AutoScroll panel, so the eight
        // two-row entries scroll when the window is short. Column 1 takes all the remaining width
        // for the path editors.
        _grid.Dock = DockStyle.Top;
        _grid.AutoSize = true;
        _grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _grid.ColumnCount = 4;
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
        center.Controls.Add(_grid);

        // Each call appends two grid rows, one with the editor and one with the description. The
        // row order here is the on-screen order.
        AddRow("SharedDataRoot", "Shared data root",
            "Top-level CalteMex data folder. Relative paths are resolved from the CalteMex application folder; absolute, mapped-drive, and UNC paths are also supported.");
        AddRow("SystemDataRoot", "System data",
            "Shared system/configuration area containing storage.json and collections.json. A relative bootstrap value is resolved from the CalteMex application folder.");
        AddRow("CollectionsRoot", "Collections root",
            "Default parent folder for new CalteMex collections. Relative paths are resolved from Shared data root; existing collections are not moved automatically.");
        AddRow("SecurityRoot", "Users / security",
            "Shared CalteMex security location containing users.json.");
        AddRow("TemplatesRoot", "Shared templates",
            "Default shared Word/report template folder.");
        AddRow("BackupRoot", "Backup folder",
            "Default destination for the redesigned Backup/Restore feature.");
        AddRow("ExportRoot", "Export folder",
            "Default location for institution/shared exports.");
        AddRow("ImportRoot", "Import / staging",
            "Default location for shared import and staging files.");

        Panel footer = new() { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10) };
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        // TabStop is off so keyboard tabbing moves between the real actions and skips the help
        // button.
        Button help = new() { Text = "?", Width = 42, Height = 32, TabStop = false };
        help.Click += (_, _) => HtmlHelpService.ShowContext(this, StorageLocationsHelpContextId);
        HtmlHelpService.SetContext(help, StorageLocationsHelpContextId);
        Button reset = new() { Text = "Reset defaults", Width = 120, Height = 32 };
        reset.Click += (_, _) => ResetToDefaults();
        _validateAllButton.Text = "Validate all";
        _validateAllButton.Width = 110;
        _validateAllButton.Height = 32;
        // Only tests accessibility and never creates folders. Save calls the same method with
        // createIfMissing true.
        _validateAllButton.Click += (_, _) => ValidateAll(createIfMissing: false, showResult: true);
        _saveButton.Text = "Save";
        _saveButton.Width = 100;
        _saveButton.Height = 32;
        _saveButton.Click += (_, _) => Save();
        // Combined with CancelButton, Escape closes the dialog with DialogResult.Cancel and saves
        // nothing.
        Button cancel = new() { Text = "Cancel", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(help);
        buttons.Controls.Add(reset);
        buttons.Controls.Add(_validateAllButton);
        buttons.Controls.Add(_saveButton);
        buttons.Controls.Add(cancel);
        footer.Controls.Add(buttons);

        // Fill must be processed after the top and bottom docks. Adding center first and header
        // last gives header and footer their space before center takes the rest.
        Controls.Add(center);
        Controls.Add(footer);
        Controls.Add(header);
        CancelButton = cancel;

        // Wires the six derived editors. A user edit pins the key as customized, and a
        // programmatic edit made under _updatingDerivedPaths does not. Each lambda captures its
        // own iteration's key.
        foreach (string key in _editors.Keys)
        {
            if (key != SharedDataRootKey
                && key != SystemDataRootKey)
            {
                _editors[key].TextChanged += (_, _) =>
                {
                    if (!_updatingDerivedPaths)
                    {
                        _customizedKeys.Add(key);
                    }
                };
            }
        }
        // A manual edit marks the Shared root, then propagates new defaults. SharedRootChanged
        // returns at once when the change was programmatic.
        _editors[SharedDataRootKey].TextChanged += (_, _) =>
        {
            if (!_updatingDerivedPaths)
            {
                _customizedKeys.Add(SharedDataRootKey);
            }
            SharedRootChanged();
        };
        // Any manual edit of the System root pins it as customized. SharedRootChanged from then on
        // keeps it instead of deriving it from the Shared root.
        _editors[SystemDataRootKey].TextChanged += (_, _) =>
        {
            if (!_updatingDerivedPaths)
            {
                _customizedKeys.Add(SystemDataRootKey);
            }
            SystemRootChanged();
        };
    }

    private void AddRow(string key, string title, string description)
    {
        // RowCount before the call is the index of this entry's first row. The description goes in
        // the row just after it.
        int row = _grid.RowCount;
        _grid.RowCount += 2;
        _grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        Label label = new()
        {
            Text = title,
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(3, 9, 8, 3),
            Anchor = AnchorStyles.Left
        };
        TextBox editor = new()
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 5, 6, 3)
        };
        _editors[key] = editor;

        // The key travels in Tag, so BrowseFolder and TestFolder can serve every row with a single
        // handler each.
        Button browse = new()
        {
            Text = "Browse...",
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 3, 3, 3),
            Tag = key
        };
        browse.Click += BrowseFolder;
        Button test = new()
        {
            Text = "Test",
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 3, 3, 3),
            Tag = key
        };
        test.Click += TestFolder;

        Label description_label = new()
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(3, 0, 3, 8),
            Text = description
        };
        // Validation messages overwrite this label's text and color. After a row is tested, its
        // description does not come back while the dialog stays open.
        _statusLabels[key] = description_label;

        _grid.Controls.Add(label, 0, row);
        _grid.Controls.Add(editor, 1, row);
        _grid.Controls.Add(browse, 2, row);
        _grid.Controls.Add(test, 3, row);
        // The description starts under the editor and spans the editor, Browse and Test columns.
        _grid.Controls.Add(description_label, 1, row + 1);
        _grid.SetColumnSpan(description_label, 3);
    }

    /// <summary>
    /// Fills every editor from a snapshot and rebuilds the customization set. It runs at startup
    /// and again after a successful save.
    /// </summary>
    private void LoadFrom(StoragePathSnapshot snapshot)
    {
        StorageBootstrapConfiguration bootstrap = StorageBootstrapService.Load();
        StorageConfiguration config;
        // An unreadable storage configuration is treated as empty. Each derived editor then shows
        // its effective path from the snapshot instead of a configured value.
        try
        {
            config = StorageConfigurationService.Load(snapshot.SystemDataRoot);
        }
        catch
        {
            config = new StorageConfiguration();
        }

        // The flag stops these assignments from marking keys customized and from starting the
        // root-change handlers part-way through the load.
        _updatingDerivedPaths = true;
        try
        {
            // Root editors show the raw bootstrap text when one exists, keeping relative or
            // variable forms. Otherwise they show the effective path made portable against the
            // application folder.
            _editors[SharedDataRootKey].Text =
                string.IsNullOrWhiteSpace(bootstrap.SharedDataRoot) ? MakePortable(snapshot.SharedDataRoot) : bootstrap.SharedDataRoot;
            _editors[SystemDataRootKey].Text =
                string.IsNullOrWhiteSpace(bootstrap.SystemDataRoot) ? MakePortable(snapshot.SystemDataRoot) : bootstrap.SystemDataRoot;
            // DisplayPath shows the configured text as stored. If nothing is configured, it shows
            // the effective path, relative when it lies under the Shared root.
            _editors[CollectionsRootKey].Text =
                DisplayPath(config.CollectionsRoot, snapshot.CollectionsRoot, snapshot.SharedDataRoot);
            _editors[SecurityRootKey].Text =
                DisplayPath(config.SecurityRoot, snapshot.SecurityRoot, snapshot.SharedDataRoot);
            _editors[TemplatesRootKey].Text =
                DisplayPath(config.TemplatesRoot, snapshot.TemplatesRoot, snapshot.SharedDataRoot);
            _editors[BackupRootKey].Text =
                DisplayPath(config.BackupRoot, snapshot.BackupRoot, snapshot.SharedDataRoot);
            _editors[ExportRootKey].Text =
                DisplayPath(config.ExportRoot, snapshot.ExportRoot, snapshot.SharedDataRoot);
            _editors[ImportRootKey].Text =
                DisplayPath(config.ImportRoot, snapshot.ImportRoot, snapshot.SharedDataRoot);
        }
        finally
        {
            _updatingDerivedPaths = false;
        }

        // Paths that still match the defaults derived from the Shared data
        // root follow it when it changes; paths that differ are treated as
        // customized and preserved unless the administrator edits the field.
        try
        {
            // Defaults computed with a null System root give the System folder that would follow
            // the Shared root. The System key counts as customized only when the actual System
            // root differs from it.
            StoragePathSnapshot sharedDefaults =
                CalteMexStoragePaths.GetDefaults(snapshot.SharedDataRoot, null);
            // Computed with the real System root, because the Security and Templates defaults can
            // depend on it. That matches what the root-change handlers compare against.
            _lastDerivedDefaults =
                CalteMexStoragePaths.GetDefaults(snapshot.SharedDataRoot, snapshot.SystemDataRoot);
            // Discards customization marks from earlier edits, such as those left before a save.
            _customizedKeys.Clear();
            if (!PathsEqual(snapshot.SystemDataRoot, sharedDefaults.SystemDataRoot))
            {
                _customizedKeys.Add(SystemDataRootKey);
            }
            if (!PathsEqual(snapshot.CollectionsRoot, _lastDerivedDefaults.CollectionsRoot))
            {
                _customizedKeys.Add(CollectionsRootKey);
            }
            if (!PathsEqual(snapshot.SecurityRoot, _lastDerivedDefaults.SecurityRoot))
            {
                _customizedKeys.Add(SecurityRootKey);
            }
            if (!PathsEqual(snapshot.TemplatesRoot, _lastDerivedDefaults.TemplatesRoot))
            {
                _customizedKeys.Add(TemplatesRootKey);
            }
            if (!PathsEqual(snapshot.BackupRoot, _lastDerivedDefaults.BackupRoot))
            {
                _customizedKeys.Add(BackupRootKey);
            }
            if (!PathsEqual(snapshot.ExportRoot, _lastDerivedDefaults.ExportRoot))
            {
                _customizedKeys.Add(ExportRootKey);
            }
            if (!PathsEqual(snapshot.ImportRoot, _lastDerivedDefaults.ImportRoot))
            {
                _customizedKeys.Add(ImportRootKey);
            }
        }
        catch
        {
            // The form still retains the saved paths exactly as the administrator set them.
        }
    }

    /// <summary>
    /// Recomputes defaults after a Shared root edit and moves each non-customized editor that still
    /// resolves to its old default onto the new one. An editor holding relative text resolves
    /// against the new root by itself and is left as typed. While the Shared text cannot be
    /// resolved, the catch leaves every editor and _lastDerivedDefaults unchanged.
    /// </summary>
    private void SharedRootChanged()
    {
        if (_updatingDerivedPaths)
        {
            return;
        }

        try
        {
            string sharedRoot = ResolveEditorPath(
                SharedDataRootKey,
                _editors[SharedDataRootKey].Text);
            // Captured before any editor changes, because the comparisons need the defaults that
            // belong to the previous root.
            StoragePathSnapshot oldDefaults = _lastDerivedDefaults;
            // Keep the System data folder independent of Shared data root once
            // it has an explicit location. Only collection/security/content
            // defaults follow the Shared data root by default.
            string? customSystemRoot = _customizedKeys.Contains(SystemDataRootKey)
                ? ResolveEditorPath(SystemDataRootKey, _editors[SystemDataRootKey].Text)
                : null;
            // A null System root lets GetDefaults derive it from the Shared root. A customized
            // System root is passed through, so defaults that depend on it keep using the explicit
            // location.
            StoragePathSnapshot newDefaults =
                CalteMexStoragePaths.GetDefaults(sharedRoot, customSystemRoot);

            // Set before the rewrites so each rewritten editor's TextChanged neither pins that key
            // nor re-enters this method.
            _updatingDerivedPaths = true;
            UpdateDerivedEditor(SystemDataRootKey,
                oldDefaults.SystemDataRoot, newDefaults.SystemDataRoot, sharedRoot);
            UpdateDerivedEditor(CollectionsRootKey,
                oldDefaults.CollectionsRoot, newDefaults.CollectionsRoot, sharedRoot);
            UpdateDerivedEditor(SecurityRootKey,
                oldDefaults.SecurityRoot, newDefaults.SecurityRoot, sharedRoot);
            UpdateDerivedEditor(TemplatesRootKey,
                oldDefaults.TemplatesRoot, newDefaults.TemplatesRoot, sharedRoot);
            UpdateDerivedEditor(BackupRootKey,
                oldDefaults.BackupRoot, newDefaults.BackupRoot, sharedRoot);
            UpdateDerivedEditor(ExportRootKey,
                oldDefaults.ExportRoot, newDefaults.ExportRoot, sharedRoot);
            UpdateDerivedEditor(ImportRootKey,
                oldDefaults.ImportRoot, newDefaults.ImportRoot, sharedRoot);
            _lastDerivedDefaults = newDefaults;
        }
        catch
        {
            // Invalid intermediate text is reported by the path validator.
        }
        finally
        {
            _updatingDerivedPaths = false;
        }
    }

    /// <summary>
    /// Handles a System root edit. Only the Security and Templates editors are refreshed here,
    /// using defaults computed from both resolved roots. _lastDerivedDefaults is then replaced as a
    /// whole.
    /// </summary>
    private void SystemRootChanged()
    {
        if (_updatingDerivedPaths)
        {
            return;
        }

        try
        {
            string sharedRoot = ResolveEditorPath(
                SharedDataRootKey,
                _editors[SharedDataRootKey].Text);
            string systemRoot = ResolveEditorPath(
                SystemDataRootKey,
                _editors[SystemDataRootKey].Text);

            StoragePathSnapshot oldDefaults = _lastDerivedDefaults;
            StoragePathSnapshot newDefaults =
                CalteMexStoragePaths.GetDefaults(sharedRoot, systemRoot);

            _updatingDerivedPaths = true;
            UpdateDerivedEditor(SecurityRootKey,
                oldDefaults.SecurityRoot, newDefaults.SecurityRoot, sharedRoot);
            UpdateDerivedEditor(TemplatesRootKey,
                oldDefaults.TemplatesRoot, newDefaults.TemplatesRoot, sharedRoot);
            _lastDerivedDefaults = newDefaults;
        }
        catch
        {
            // Invalid intermediate text is reported by the path validator.
        }
        finally
        {
            _updatingDerivedPaths = false;
        }
    }

    /// <summary>
    /// Rewrites one derived editor only when the key is not customized and its trimmed text
    /// resolves, against the current Shared editor, to oldDefault. Example: if the text resolves to
    /// oldDefaults.SecurityRoot, it becomes newDefault, shown relative when it lies under
    /// sharedRoot.
    /// </summary>
    private void UpdateDerivedEditor(
        string key,
        string oldDefault,
        string newDefault,
        string sharedRoot)
    {
        if (_customizedKeys.Contains(key))
        {
            return;
        }

        string current = _editors[key].Text.Trim();
        try
        {
            // A resolution failure raises here and is swallowed, so text the user is still typing
            // stays as it is.
            if (PathsEqual(ResolveEditorPath(key, current), oldDefault))
            {
                _editors[key].Text = DisplayPathForKey(key, newDefault, sharedRoot);
            }
        }
        catch
        {
            // Leave non-derived or partially edited paths untouched.
        }
    }

    /// <summary>
    /// Opens a folder picker for the row named by the button tag, preselecting the current folder
    /// when it resolves and exists.
    /// </summary>
    private void BrowseFolder(object? sender, EventArgs e)
    {
        if (sender is not Button { Tag: string key })
        {
            return;
        }

        using FolderBrowserDialog dialog = new()
        {
            Description = "Select the CalteMex folder",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        try
        {
            string currentPath = ResolveEditorPath(key, _editors[key].Text);
            if (Directory.Exists(currentPath))
            {
                dialog.SelectedPath = currentPath;
            }
        }
        catch
        {
            // Browse opens without a preselected folder if the existing text is invalid.
        }

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // When the Shared root itself is browsed, the new selection is the root for display.
        // DisplayPathForKey ignores this argument for both root keys anyway.
        string sharedRoot = key == SharedDataRootKey
            ? dialog.SelectedPath
            : ResolveEditorPath(
                SharedDataRootKey,
                _editors[SharedDataRootKey].Text);
        // Runs with _updatingDerivedPaths false, so the chosen folder pins the key as customized.
        // For a root key it also triggers the matching root-change handler.
        _editors[key].Text = DisplayPathForKey(key, dialog.SelectedPath, sharedRoot);
    }

    private void TestFolder(object? sender, EventArgs e)
    {
        if (sender is not Button { Tag: string key })
        {
            return;
        }

        ValidatePath(key, createIfMissing: false);
    }

    /// <summary>
    /// Resolves one editor, writes the outcome into that row's status label, and returns it. Text
    /// that cannot be resolved gets an "Invalid path" result built here, without calling the
    /// validator.
    /// </summary>
    private StorageFolderValidationResult ValidatePath(string key, bool createIfMissing)
    {
        string path;
        try
        {
            path = ResolveEditorPath(key, _editors[key].Text);
        }
        catch (Exception ex)
        {
            StorageFolderValidationResult invalid = new()
            {
                Path = _editors[key].Text,
                Message = $"Invalid path: {ex.Message}"
            };
            _statusLabels[key].Text = "⚠ " + invalid.Message;
            _statusLabels[key].ForeColor = Color.Firebrick;
            return invalid;
        }

        StorageFolderValidationResult result =
            StorageFolderValidator.Validate(path, createIfMissing);
        // Example: a valid network path reporting 5368709120 free bytes shows "✓ Network/shared
        // location. " followed by the validator message and " Free space: 5 GB.".
        _statusLabels[key].Text =
            (result.IsValid ? "✓ " : "⚠ ") +
            (result.IsNetworkLocation ? "Network/shared location. " : string.Empty) +
            result.Message +
            (result.AvailableBytes is { } free
                ? $" Free space: {FormatBytes(free)}."
                : string.Empty);
        _statusLabels[key].ForeColor = result.IsValid
            ? SystemColors.ControlText
            : Color.Firebrick;
        return result;
    }

    /// <summary>
    /// Validates every key, even after a failure, so every row's status label is refreshed. Returns
    /// true only when no row failed.
    /// </summary>
    private bool ValidateAll(bool createIfMissing, bool showResult = false)
    {
        List<string> failures = new();
        foreach (string key in Keys)
        {
            StorageFolderValidationResult result = ValidatePath(key, createIfMissing);
            if (!result.IsValid)
            {
                failures.Add($"{key}: {result.Message}");
            }
        }

        if (showResult)
        {
            if (failures.Count == 0)
            {
                MessageBox.Show(this, "All configured storage folders are accessible for reading and writing.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(this, "Some storage folders are not ready:\r\n\r\n" + string.Join("\r\n", failures),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        return failures.Count == 0;
    }

    /// <summary>
    /// Writes the configuration, migrating shared resources, and restarts when needed. Any
    /// exception after validation leaves the dialog open with an error message.
    /// </summary>
    private void Save()
    {
        if (!CalteMexSession.IsAdministrator)
        {
            MessageBox.Show(this, "Only a CalteMex administrator can change storage locations.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Runs with createIfMissing true, so missing folders are created before anything is
        // written. One failing row blocks the whole save.
        if (!ValidateAll(createIfMissing: true))
        {
            MessageBox.Show(this, "The storage configuration was not saved because one or more folders could not be created or written.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // The raw trimmed root texts are passed to PreviewConfiguration and
            // ApplyConfiguration, so relative or portable forms are stored as typed. The resolved
            // forms are used only to compute defaults and storage values.
            string sharedText = _editors[SharedDataRootKey].Text.Trim();
            string systemText = _editors[SystemDataRootKey].Text.Trim();
            string sharedRoot = ResolveEditorPath(
                SharedDataRootKey, sharedText);
            string systemRoot = ResolveEditorPath(
                SystemDataRootKey, systemText);
            // Each derived editor is compared with these defaults. A match is stored empty, so
            // that folder keeps following its root later.
            StoragePathSnapshot defaults = CalteMexStoragePaths.GetDefaults(sharedRoot, systemRoot);

            StorageConfiguration configuration = new()
            {
                CollectionsRoot = EditorValueForStorage(
                    CollectionsRootKey,
                    _editors[CollectionsRootKey].Text,
                    defaults.CollectionsRoot,
                    sharedRoot),
                SecurityRoot = EditorValueForStorage(
                    SecurityRootKey,
                    _editors[SecurityRootKey].Text,
                    defaults.SecurityRoot,
                    sharedRoot),
                TemplatesRoot = EditorValueForStorage(
                    TemplatesRootKey,
                    _editors[TemplatesRootKey].Text,
                    defaults.TemplatesRoot,
                    sharedRoot),
                BackupRoot = EditorValueForStorage(
                    BackupRootKey,
                    _editors[BackupRootKey].Text,
                    defaults.BackupRoot,
                    sharedRoot),
                ExportRoot = EditorValueForStorage(
                    ExportRootKey,
                    _editors[ExportRootKey].Text,
                    defaults.ExportRoot,
                    sharedRoot),
                ImportRoot = EditorValueForStorage(
                    ImportRootKey,
                    _editors[ImportRootKey].Text,
                    defaults.ImportRoot,
                    sharedRoot)
            };

            // Computes the resulting paths without applying them, so the restart check and the
            // migration preparation can compare the old and new layouts first.
            StoragePathSnapshot previewSnapshot =
                CalteMexStoragePaths.PreviewConfiguration(sharedText, systemText, configuration);
            // A restart is needed only when the collection registry, user database, users root or
            // templates root moves. Changing only Collections, Backup, Export or Import folders
            // closes the dialog without restarting.
            bool needsRestart = !PathsEqual(
                    _initialSnapshot.CollectionRegistryPath,
                    previewSnapshot.CollectionRegistryPath)
                || !PathsEqual(
                    _initialSnapshot.UserDatabasePath,
                    previewSnapshot.UserDatabasePath)
                || !PathsEqual(_initialSnapshot.UsersRoot, previewSnapshot.UsersRoot)
                || !PathsEqual(_initialSnapshot.TemplatesRoot, previewSnapshot.TemplatesRoot);

            // The order matters: the move is prepared from the old and new snapshots before the
            // configuration is applied, and migration is ensured after the new paths are active.
            SharedStorageMigrationService.PrepareSharedResourceMove(
                _initialSnapshot,
                previewSnapshot);
            CalteMexStoragePaths.ApplyConfiguration(sharedText, systemText, configuration);
            SharedStorageMigrationService.EnsureSharedResourcesMigrated();

            // Reloading resets the editors and customization marks to what was actually stored, in
            // case the dialog stays visible.
            _initialSnapshot = CalteMexStoragePaths.Current;
            LoadFrom(_initialSnapshot);
            if (needsRestart)
            {
                MessageBox.Show(this,
                    "Storage locations were saved and the shared resources/migration state were prepared.\r\n\r\n" +
                    "CalteMex will now restart so the collection registry, security database, portable user state, and templates are reloaded from the new location. Existing scientific collection folders were not moved.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
                // The dialog is closed first, then the process restarts so the registry, security
                // data, user state and templates load from the new locations.
                Application.Restart();
                return;
            }

            MessageBox.Show(this,
                "Storage locations were saved and validated.\r\n\r\n" +
                "Relative paths remain portable; CalteMex expands them only while running. Shared registries, templates, and Phase 6 migration state use these locations.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "The storage configuration could not be saved. Existing CalteMex data was not deleted.\r\n\r\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Puts every editor back to the defaults for the current Shared root, or for the bootstrap
    /// default root if the Shared text cannot be resolved. The System root is derived too, because
    /// GetDefaults receives null for it.
    /// </summary>
    private void ResetToDefaults()
    {
        string root;
        try
        {
            root = ResolveEditorPath(
                SharedDataRootKey,
                _editors[SharedDataRootKey].Text);
        }
        catch
        {
            root = StorageBootstrapService.DefaultSharedDataRoot;
        }
        StoragePathSnapshot defaults = CalteMexStoragePaths.GetDefaults(root, null);
        // The flag keeps these eight writes from pinning keys or starting the root-change
        // handlers. The customization set is cleared and the last defaults are recorded only after
        // all of them.
        _updatingDerivedPaths = true;
        try
        {
            _editors[SharedDataRootKey].Text = DisplayPathForKey(SharedDataRootKey, defaults.SharedDataRoot, root);
            _editors[SystemDataRootKey].Text = DisplayPathForKey(SystemDataRootKey, defaults.SystemDataRoot, root);
            _editors[CollectionsRootKey].Text = DisplayPathForKey(CollectionsRootKey, defaults.CollectionsRoot, root);
            _editors[SecurityRootKey].Text = DisplayPathForKey(SecurityRootKey, defaults.SecurityRoot, root);
            _editors[TemplatesRootKey].Text = DisplayPathForKey(TemplatesRootKey, defaults.TemplatesRoot, root);
            _editors[BackupRootKey].Text = DisplayPathForKey(BackupRootKey, defaults.BackupRoot, root);
            _editors[ExportRootKey].Text = DisplayPathForKey(ExportRootKey, defaults.ExportRoot, root);
            _editors[ImportRootKey].Text = DisplayPathForKey(ImportRootKey, defaults.ImportRoot, root);
        }
        finally
        {
            _updatingDerivedPaths = false;
        }
        _customizedKeys.Clear();
        _lastDerivedDefaults = defaults;
    }

    /// <summary>
    /// Decides what the configuration stores for one editor. A value that resolves to the current
    /// default is stored empty, so it keeps following the Shared or System root later. Text that is
    /// still relative after environment expansion is kept exactly as typed. Anything else is stored
    /// relative when it lies inside the shared root, and absolute otherwise. Example: with shared
    /// root D:\CalteMex, "D:\CalteMex\Exports\Lab" is stored as "Exports\Lab", and
    /// "%USERPROFILE%\Exports" is stored as its expanded absolute path.
    /// </summary>
    private string EditorValueForStorage(
        string key,
        string text,
        string effectiveDefault,
        string sharedRoot)
    {
        // An empty return value means the configuration holds no override for this key.
        string resolved = ResolveEditorPath(key, text);
        if (PathsEqual(resolved, effectiveDefault))
        {
            return string.Empty;
        }
        // Quotes are stripped so a pasted quoted path is judged correctly. The rooted test runs on
        // the expanded text, so a variable that expands to an absolute path is not kept as
        // relative text.
        string trimmed = text.Trim().Trim('"');
        if (!string.IsNullOrWhiteSpace(trimmed)
            && !Path.IsPathRooted(Environment.ExpandEnvironmentVariables(trimmed)))
        {
            return trimmed;
        }
        return IsInsideRoot(resolved, sharedRoot)
            ? Path.GetRelativePath(sharedRoot, resolved)
            : resolved;
    }

    /// <summary>
    /// Turns editor text into an absolute path. The Shared root resolves through the bootstrap
    /// service. The System root resolves against the application folder, or defaults to the
    /// "System" folder under the Shared root when blank. Every other key resolves against the
    /// current Shared root, so text the Shared editor cannot resolve makes every derived resolve
    /// throw too.
    /// </summary>
    private string ResolveEditorPath(string key, string text)
    {
        if (key == SharedDataRootKey)
        {
            return StorageBootstrapService.ResolveSharedDataRoot(
                new StorageBootstrapConfiguration { SharedDataRoot = text });
        }
        if (key == SystemDataRootKey)
        {
            string sharedForSystemRoot = ResolveEditorPath(
                SharedDataRootKey,
                _editors[SharedDataRootKey].Text);
            return string.IsNullOrWhiteSpace(text)
                ? Path.Combine(sharedForSystemRoot, DefaultSystemDirectoryName)
                : StorageBootstrapService.ResolvePath(text, StorageBootstrapService.ApplicationDirectory);
        }

        string root = ResolveEditorPath(
            SharedDataRootKey,
            _editors[SharedDataRootKey].Text);
        return StorageBootstrapService.ResolvePath(text, root);
    }

    /// <summary>
    /// Example: with nothing configured, an effective path of D:\CalteMex\Templates under the
    /// shared root D:\CalteMex shows as "Templates". An effective path of E:\Templates is shown
    /// unchanged.
    /// </summary>
    private static string DisplayPath(string? configured, string effective, string sharedRoot)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }
        return IsInsideRoot(effective, sharedRoot)
            ? Path.GetRelativePath(sharedRoot, effective)
            : effective;
    }

    private static string MakePortable(string absolutePath)
    {
        return StorageBootstrapService.MakePortableApplicationPath(absolutePath);
    }

    /// <summary>
    /// Root editors are always shown portable against the application folder. Other editors are
    /// shown relative to the Shared root when inside it, and as absolute paths otherwise.
    /// </summary>
    private static string DisplayPathForKey(string key, string absolutePath, string sharedRoot)
    {
        bool alwaysPortable = key is SharedDataRootKey
            or SystemDataRootKey;
        if (alwaysPortable)
        {
            return MakePortable(absolutePath);
        }

        return IsInsideRoot(absolutePath, sharedRoot)
            ? Path.GetRelativePath(sharedRoot, absolutePath)
            : absolutePath;
    }

    /// <summary>
    /// A blank value on either side never matches, so two empty editors do not count as equal. Any
    /// normalization exception also yields false instead of propagating.
    /// </summary>
    private static bool PathsEqual(string? a, string? b)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(a)
                && !string.IsNullOrWhiteSpace(b)
                && string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Example: ` "D:\CalteMex\" ` becomes D:\CalteMex. Relative input is made absolute against the
    /// process's current directory by Path.GetFullPath.
    /// </summary>
    private static string Normalize(string path)
    {
        return Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))));
    }

    /// <summary>
    /// Inside means the relative path from root is "." or descends without climbing out. Example
    /// with root D:\CalteMex: D:\CalteMex\Exports gives "Exports" (true), D:\Other gives "..\Other"
    /// (false), and a path on E: comes back rooted (false).
    /// </summary>
    private static bool IsInsideRoot(string path, string root)
    {
        try
        {
            string fullPath = Normalize(path);
            string relative = Path.GetRelativePath(Normalize(root), fullPath);
            return relative == "."
                || (!relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                    && !Path.IsPathRooted(relative)
                    && !string.Equals(relative, "..", StringComparison.Ordinal));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. Example: 1536 gives
    /// "1.5 KB", and 2^50 bytes gives "1024 TB".
    /// </summary>
    private static string FormatBytes(long value)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double number = value;
        int unit = 0;
        while (number >= 1024 && unit < units.Length - 1)
        {
            number /= 1024;
            unit++;
        }
        return $"{number:0.#} {units[unit]}";
    }
}
