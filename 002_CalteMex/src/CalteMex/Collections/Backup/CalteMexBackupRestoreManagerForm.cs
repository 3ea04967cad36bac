/*
 * Writes an environment backup of a chosen scope, or restores chosen parts of one, while keeping
 * the window responsive during the service calls. Both operations go through RunAsync, which owns
 * the single CancellationTokenSource. While that source is non-null, both start buttons are
 * disabled, Close becomes Cancel, and closing the window only requests cancellation. Restore
 * depends on OpenBackup having stored an inspection in _inspection; its manifest decides which
 * parts can be ticked and which existing collections a Replace would overwrite. Progress callbacks
 * update the shared status label and bar, and completed restores set the three flags the caller
 * reads.
 */
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Storage;

namespace CalteMex.Collections.Backup;

/// <summary>
/// Environment backups (".fcbak"): one tab writes a backup of the chosen scope through
/// CalteMexBackupService, the other inspects a backup and restores the chosen parts through
/// CalteMexRestoreService. The caller reads RegistryChanged, ActiveCollectionDataChanged and
/// RequiresRestart afterwards.
/// </summary>
public sealed class CalteMexBackupRestoreManagerForm : Form
{
    private readonly CollectionCatalog _catalog;
    private readonly ICollectionCatalogStore _store;
    /// <summary>
    /// A caller veto checked by display name before anything is replaced. A single false aborts the
    /// whole restore before it starts.
    /// </summary>
    private readonly Func<string, bool>? _canReplaceCollectionByName;
    /// <summary>
    /// Passed through unchanged to the restore service.
    /// </summary>
    private readonly Func<CollectionDefinition, bool>? _canReplaceActiveCollection;
    /// <summary>
    /// One instance serves backups and inspections, and it is also handed to each restore service.
    /// </summary>
    private readonly CalteMexBackupService _backupService = new();

    private readonly ComboBox _scope = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly CheckedListBox _collections = new() { Dock = DockStyle.Fill, CheckOnClick = true };
    private readonly TextBox _backupFile = new() { Dock = DockStyle.Fill };
    private readonly Button _createButton = new() { Text = "Create Backup", AutoSize = true };

    private readonly TextBox _restoreFile = new() { Dock = DockStyle.Fill, ReadOnly = true };
    private readonly Label _restoreSummary = new() { Dock = DockStyle.Fill, AutoSize = false };
    private readonly CheckBox _restoreCollections = new() { Text = "Collections", AutoSize = true, Checked = true };
    private readonly CheckBox _restoreConfiguration = new() { Text = "Shared configuration", AutoSize = true };
    private readonly CheckBox _restoreSecurity = new() { Text = "Users and security", AutoSize = true };
    private readonly CheckBox _restoreTemplates = new() { Text = "Templates", AutoSize = true };
    private readonly CheckBox _restoreUsers = new() { Text = "Portable user data", AutoSize = true };
    private readonly ComboBox _conflicts = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly Button _restoreButton = new() { Text = "Start Restore", AutoSize = true, Enabled = false };

    private readonly ProgressBar _progressBar = new() { Dock = DockStyle.Fill };
    private readonly Label _statusLabel = new() { Dock = DockStyle.Fill, AutoSize = false, Text = "Ready." };
    private readonly Button _closeButton = new() { Text = "Close", AutoSize = true };
    /// <summary>
    /// The last opened backup's inspection, null until one is opened. It is kept even when invalid,
    /// so RunAsync leaves Start Restore disabled afterwards.
    /// </summary>
    private CalteMexBackupInspectionResult? _inspection;
    /// <summary>
    /// Non-null exactly while an operation runs. Every start path and close path checks it to
    /// prevent overlapping runs.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public CalteMexBackupRestoreManagerForm(
        CollectionCatalog catalog,
        ICollectionCatalogStore store,
        Func<string, bool>? canReplaceCollectionByName = null,
        Func<CollectionDefinition, bool>? canReplaceActiveCollection = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _canReplaceCollectionByName = canReplaceCollectionByName;
        _canReplaceActiveCollection = canReplaceActiveCollection;

        Text = "Backup & Restore Manager";
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        Size = new Size(900, 620);
        MinimumSize = new Size(760, 540);
        ShowIcon = false;
        BuildUi();
        // A close requested during an operation cancels it and keeps the window open. Once
        // RunAsync's finally clears the source, the next close goes through.
        FormClosing += (_, e) =>
        {
            if (_cancellation is not null)
            {
                _cancellation.Cancel();
                e.Cancel = true;
            }
        };
    }

    /// <summary>True once a restore added or replaced a registered collection.</summary>
    public bool RegistryChanged { get; private set; }

    /// <summary>True once the active collection's data were replaced in place.</summary>
    public bool ActiveCollectionDataChanged { get; private set; }

    /// <summary>True once shared configuration, security or portable user data were restored.</summary>
    public bool RequiresRestart { get; private set; }

    private void BuildUi()
    {
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildBackupTab());
        tabs.TabPages.Add(BuildRestoreTab());

        // Rows hold the progress bar at 22 px, a stretching status label, and a 34 px button
        // strip.
        var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 96, ColumnCount = 1, RowCount = 3, Padding = new Padding(10, 4, 10, 8) };
        bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        bottom.Controls.Add(_progressBar, 0, 0);
        bottom.Controls.Add(_statusLabel, 0, 1);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        footer.Controls.Add(_closeButton);
        bottom.Controls.Add(footer, 0, 2);
        // The same button cancels a running operation or otherwise closes the window.
        _closeButton.Click += (_, _) =>
        {
            if (_cancellation is not null) _cancellation.Cancel();
            else Close();
        };
        // Escape acts as a click on this button, so during an operation it cancels instead of
        // closing.
        CancelButton = _closeButton;

        // The bottom strip is added last, so it is docked first, and the tabs fill the space above
        // it.
        Controls.Add(tabs);
        Controls.Add(bottom);
    }

    private TabPage BuildBackupTab()
    {
        var page = new TabPage("Backup") { Padding = new Padding(10) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        page.Controls.Add(layout);

        foreach (CalteMexBackupScope scope in new[]
                 {
                     CalteMexBackupScope.CompleteEnvironment, CalteMexBackupScope.AllCollections,
                     CalteMexBackupScope.SelectedCollections, CalteMexBackupScope.CurrentCollection,
                     CalteMexBackupScope.ConfigurationOnly, CalteMexBackupScope.SecurityOnly
                 })
            _scope.Items.Add(scope);
        // The selection is set before the handler is attached, so no event fires for it. That is
        // why the list state and the default path are set by hand below.
        _scope.SelectedItem = CalteMexBackupScope.CompleteEnvironment;
        _scope.SelectedIndexChanged += (_, _) =>
        {
            // The list is only editable for SelectedCollections, but CreateBackupAsync reads the
            // checked items for every scope.
            _collections.Enabled = Equals(_scope.SelectedItem, CalteMexBackupScope.SelectedCollections);
            // Changing the scope overwrites any typed or browsed path with the service's default
            // path for that scope.
            _backupFile.Text = CalteMexBackupService.CreateDefaultBackupPath((CalteMexBackupScope)_scope.SelectedItem!);
        };
        // Collections are listed by display name, ignoring case in the current culture, and all
        // start unchecked.
        foreach (CollectionDefinition collection in _catalog.Collections.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            _collections.Items.Add(collection, false);
        _collections.Enabled = false;
        _backupFile.Text = CalteMexBackupService.CreateDefaultBackupPath(CalteMexBackupScope.CompleteEnvironment);

        layout.Controls.Add(new Label { Text = "Scope", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(_scope, 1, 0);
        layout.Controls.Add(new Label { Text = "Collections", AutoSize = true }, 0, 1);
        layout.Controls.Add(_collections, 1, 1);
        layout.Controls.Add(new Label { Text = "Backup file", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        layout.Controls.Add(_backupFile, 1, 2);
        var browse = new Button { Text = "Browse...", AutoSize = true };
        browse.Click += (_, _) =>
        {
            // The dialog starts with only the file-name part of the current path.
            using var dialog = new SaveFileDialog { Filter = "CalteMex backup (*.fcbak)|*.fcbak", FileName = Path.GetFileName(_backupFile.Text), OverwritePrompt = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                _backupFile.Text = dialog.FileName;
        };
        layout.Controls.Add(browse, 2, 2);
        layout.Controls.Add(_createButton, 1, 3);
        // Failures and cancellation are caught inside RunAsync, so this async handler does not let
        // them escape.
        _createButton.Click += async (_, _) => await CreateBackupAsync();
        return page;
    }

    private TabPage BuildRestoreTab()
    {
        var page = new TabPage("Restore") { Padding = new Padding(10) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        page.Controls.Add(layout);

        layout.Controls.Add(new Label { Text = "Backup file", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(_restoreFile, 1, 0);
        var open = new Button { Text = "Open...", AutoSize = true };
        open.Click += (_, _) => OpenBackup();
        layout.Controls.Add(open, 2, 0);
        layout.Controls.Add(_restoreSummary, 1, 1);

        var parts = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
        parts.Controls.AddRange(new Control[] { _restoreCollections, _restoreConfiguration, _restoreSecurity, _restoreTemplates, _restoreUsers });
        layout.Controls.Add(new Label { Text = "Restore", AutoSize = true }, 0, 2);
        layout.Controls.Add(parts, 1, 2);

        _conflicts.Items.Add(CalteMexRestoreConflictStrategy.Skip);
        _conflicts.Items.Add(CalteMexRestoreConflictStrategy.RestoreAsNew);
        _conflicts.Items.Add(CalteMexRestoreConflictStrategy.Replace);
        // Skip is preselected, so an unchanged restore leaves existing collections untouched.
        _conflicts.SelectedItem = CalteMexRestoreConflictStrategy.Skip;
        layout.Controls.Add(new Label { Text = "Existing collections", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
        layout.Controls.Add(_conflicts, 1, 3);
        layout.Controls.Add(_restoreButton, 1, 4);
        _restoreButton.Click += async (_, _) => await RestoreAsync();
        return page;
    }

    private async Task CreateBackupAsync()
    {
        // Does nothing while an operation runs or when no scope is selected.
        if (_cancellation is not null || _scope.SelectedItem is not CalteMexBackupScope scope)
            return;

        // Only three options are set. The rest keep their defaults: thumbnails included, optimal
        // compression, verification after creation, no overwrite, and the Include flags off.
        var options = new CalteMexBackupOptions
        {
            Scope = scope,
            CurrentCollectionId = _catalog.ActiveCollectionId,
            SelectedCollectionIds = [.. _collections.CheckedItems.OfType<CollectionDefinition>().Select(c => c.Id)]
        };
        await RunAsync("Backup", async token =>
        {
            // Progress created here captures the UI synchronization context, so ReportProgress
            // runs on the UI thread.
            CalteMexBackupResult result = await _backupService.CreateBackupAsync(_catalog, _backupFile.Text, options, new Progress<CalteMexBackupProgress>(ReportProgress), token);
            _statusLabel.Text = $"Backup completed: {result.Manifest.Collections.Count:N0} collection(s), {result.Manifest.Files.Count:N0} file(s) in {result.BackupFilePath}";
        });
    }

    private void OpenBackup()
    {
        // An empty InitialDirectory leaves the starting folder to the dialog when the backup root
        // does not exist.
        using var dialog = new OpenFileDialog
        {
            Filter = "CalteMex backup (*.fcbak)|*.fcbak",
            InitialDirectory = Directory.Exists(CalteMexStoragePaths.BackupRoot) ? CalteMexStoragePaths.BackupRoot : string.Empty
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        _restoreFile.Text = dialog.FileName;
        // A quick look without checksums; RestoreAsync verifies them all before writing anything.
        _inspection = _backupService.Inspect(dialog.FileName, false);
        // An invalid backup shows its errors in red and keeps Start Restore disabled.
        if (!_inspection.IsValid || _inspection.Manifest is null)
        {
            _restoreSummary.ForeColor = Color.DarkRed;
            _restoreSummary.Text = "Invalid backup:" + Environment.NewLine + string.Join(Environment.NewLine, _inspection.Errors);
            _restoreButton.Enabled = false;
            return;
        }

        CalteMexBackupManifest manifest = _inspection.Manifest;
        _restoreSummary.ForeColor = SystemColors.ControlText;
        _restoreSummary.Text =
            $"Created {manifest.CreatedUtc.ToLocalTime():g} on {manifest.Machine} — scope {manifest.Scope}" + Environment.NewLine +
            $"Collections: {string.Join(", ", manifest.Collections.Select(c => c.Name))}";
        // Each part is enabled only if the manifest says the backup holds it; Collections stays
        // enabled. A disabled checkbox keeps its checked state, which is why RestoreAsync tests
        // Enabled together with Checked.
        _restoreConfiguration.Enabled = manifest.IncludesSharedConfiguration;
        _restoreSecurity.Enabled = manifest.IncludesSecurity;
        _restoreTemplates.Enabled = manifest.IncludesTemplates;
        _restoreUsers.Enabled = manifest.IncludesPortableUsers;
        _restoreButton.Enabled = true;
    }

    private async Task RestoreAsync()
    {
        if (_cancellation is not null || _inspection?.Manifest is null || _conflicts.SelectedItem is not CalteMexRestoreConflictStrategy strategy)
            return;

        CalteMexBackupManifest manifest = _inspection.Manifest;
        // Only Replace with Collections ticked builds this list. Manifest entries are looked up by
        // id, and ids missing from the catalog drop out through OfType. No collection ids are
        // passed, so the whole manifest is in play.
        List<CollectionDefinition> replaced = strategy == CalteMexRestoreConflictStrategy.Replace && _restoreCollections.Checked
            ? manifest.Collections.Select(entry => _catalog.Find(entry.CollectionId)).OfType<CollectionDefinition>().ToList()
            : [];
        // Each collection that would be replaced is released by the caller first.
        if (replaced.Any(collection => _canReplaceCollectionByName?.Invoke(collection.DisplayName) == false))
            return;

        // SelectedCollectionIds stays empty, meaning every collection in the backup.
        // CreateSafetyBackup keeps its true default.
        var options = new CalteMexRestoreOptions
        {
            RestoreCollections = _restoreCollections.Checked,
            ConflictStrategy = strategy,
            RestoreSharedConfiguration = _restoreConfiguration.Enabled && _restoreConfiguration.Checked,
            RestoreSecurity = _restoreSecurity.Enabled && _restoreSecurity.Checked,
            RestoreTemplates = _restoreTemplates.Enabled && _restoreTemplates.Checked,
            RestorePortableUsers = _restoreUsers.Enabled && _restoreUsers.Checked
        };
        await RunAsync("Restore", async token =>
        {
            // A new restore service is built for each run over the shared store and backup
            // service.
            CalteMexRestoreResult result = await new CalteMexRestoreService(_store, _backupService).RestoreAsync(
                _restoreFile.Text, _catalog, options, _canReplaceActiveCollection, new Progress<CalteMexBackupProgress>(ReportProgress), token);
            // The compound assignments keep each flag set across several restores in one session
            // of the window.
            RegistryChanged |= result.CollectionsRestored > 0;
            // Uses the replace list computed before the run. For example, if the active collection
            // was in that list and one collection was restored, the flag is set; under Skip the
            // list is empty, so it stays false.
            ActiveCollectionDataChanged |= result.CollectionsRestored > 0 && replaced.Any(c => c.Id == _catalog.ActiveCollectionId);
            RequiresRestart |= result.SharedConfigurationRestored || result.SecurityRestored || result.PortableUsersRestored;
            // Shows at most the first three warnings under the summary.
            _statusLabel.Text = $"Restore completed: {result.CollectionsRestored:N0} collection(s) restored, {result.CollectionsSkipped:N0} skipped." +
                (result.Warnings.Count == 0 ? string.Empty : Environment.NewLine + string.Join(Environment.NewLine, result.Warnings.Take(3)));
        });
    }

    /// <summary>
    /// Runs one backup or restore with cancellation and locks the start buttons for its duration.
    /// </summary>
    private async Task RunAsync(string operation, Func<CancellationToken, Task> action)
    {
        _cancellation = new CancellationTokenSource();
        _createButton.Enabled = _restoreButton.Enabled = false;
        _closeButton.Text = "Cancel";
        try
        {
            await action(_cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation only updates the status. Any other exception also shows its message in
            // a message box.
            _statusLabel.Text = operation + " cancelled.";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = operation + " failed.";
            MessageBox.Show(this, ex.Message, "Backup & Restore", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Clearing the source re-enables starts and a normal close. Restore is re-enabled only
            // when the current inspection is valid.
            _cancellation.Dispose();
            _cancellation = null;
            _createButton.Enabled = true;
            _restoreButton.Enabled = _inspection?.IsValid == true;
            _closeButton.Text = "Close";
        }
    }

    private void ReportProgress(CalteMexBackupProgress progress)
    {
        _statusLabel.Text = progress.Message;
        // Maximum is set before Value, and Value is clamped to it. For example, TotalItems 0 gives
        // maximum 1 and value 0; 12 processed of 10 shows 10.
        _progressBar.Maximum = Math.Max(1, progress.TotalItems);
        _progressBar.Value = Math.Clamp(progress.ItemsProcessed, 0, _progressBar.Maximum);
    }
}
