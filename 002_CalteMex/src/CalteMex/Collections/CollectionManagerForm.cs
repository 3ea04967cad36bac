using System.Drawing;
using System.Windows.Forms;
using CalteMex.Collections.Backup;

namespace CalteMex.Collections;

/// <summary>
/// The registry of collections: choose the active one, edit a collection's catalogue entry,
/// register an existing data folder, take one off the list (its files stay), and back up or
/// restore a collection. Every change is saved through the store at once; ActiveCollectionChanged
/// tells the caller to switch.
/// </summary>
public sealed class CollectionManagerForm : Form
{
    private readonly CollectionStore _store;
    private readonly CollectionCatalog _catalog;
    private readonly CollectionContext _context;
    /// <summary>
    /// Each of these is given a short reason phrase or a collection. Only an explicit false cancels
    /// the action, so a null callback means it goes ahead.
    /// </summary>
    private readonly Func<string, bool>? _prepareForActiveCollectionChange;
    private readonly Func<string, bool>? _canReplaceCollectionByName;
    private readonly Func<CollectionDefinition, bool>? _prepareForReplacement;

    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false
    };

    private readonly TextBox _name = new();
    private readonly TextBox _code = new();
    private readonly TextBox _dataFolder = new();
    private readonly ComboBox _ownership = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _author = new();
    private readonly TextBox _institution = new();
    private readonly TextBox _contact = new();
    private readonly TextBox _description = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 70 };
    private readonly CheckBox _readOnly = new() { Text = "Read-only (records can be viewed but not changed)", AutoSize = true };
    private readonly Label _status = new() { Dock = DockStyle.Fill, AutoSize = false };

    private readonly Button _saveButton = new() { Text = "Save Changes", AutoSize = true };
    private readonly Button _activateButton = new() { Text = "Set Active", AutoSize = true };
    private readonly Button _addButton = new() { Text = "Add Existing Folder...", AutoSize = true };
    private readonly Button _removeButton = new() { Text = "Remove from List", AutoSize = true };
    private readonly Button _backupButton = new() { Text = "Backup...", AutoSize = true };
    private readonly Button _restoreButton = new() { Text = "Restore...", AutoSize = true };
    private readonly Button _closeButton = new() { Text = "Close", AutoSize = true };

    public CollectionManagerForm(
        CollectionStore store,
        CollectionCatalog catalog,
        CollectionContext context,
        Func<string, bool>? prepareForActiveCollectionChange = null,
        Func<string, bool>? canReplaceCollectionByName = null,
        Func<CollectionDefinition, bool>? prepareForReplacement = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _prepareForActiveCollectionChange = prepareForActiveCollectionChange;
        _canReplaceCollectionByName = canReplaceCollectionByName;
        _prepareForReplacement = prepareForReplacement;

        Text = "Collection Manager";
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        Size = new Size(1040, 600);
        MinimumSize = new Size(860, 520);
        ShowIcon = false;
        BuildUi();
        // Filled once the list's window exists: under Mono a selection made before that reads as empty.
        Load += (_, _) => LoadList(_catalog.ActiveCollectionId);
    }

    /// <summary>True once the active collection was changed, removed, or restored over.</summary>
    public bool ActiveCollectionChanged { get; private set; }

    /// <summary>True once the collection list was saved with a change.</summary>
    public bool RegistryChanged { get; private set; }

    /// <summary>
    /// Null unless exactly one item is selected.
    /// </summary>
    private CollectionDefinition? Selected => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as CollectionDefinition : null;

    private void BuildUi()
    {
        var split = new SplitContainer { Dock = DockStyle.Fill };
        _list.Columns.Add("Collection", 190);
        _list.Columns.Add("Code", 70);
        _list.Columns.Add("Ownership", 90);
        _list.Columns.Add("Data folder", 300);
        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        _list.DoubleClick += (_, _) => SetActive();
        split.Panel1.Controls.Add(_list);

        var editor = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(8), AutoScroll = true };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        foreach (CollectionOwnershipCategory category in new[] { CollectionOwnershipCategory.Unspecified, CollectionOwnershipCategory.Personal, CollectionOwnershipCategory.Institutional })
            _ownership.Items.Add(category);
        var browse = new Button { Text = "...", Width = 32 };
        browse.Click += (_, _) =>
        {
            string? folder = ChooseFolder(_dataFolder.Text);
            if (folder is not null)
                _dataFolder.Text = folder;
        };
        AddRow(editor, "Name", _name);
        AddRow(editor, "Code", _code);
        AddRow(editor, "Data folder", _dataFolder, browse);
        AddRow(editor, "Ownership", _ownership);
        AddRow(editor, "Author / owner", _author);
        AddRow(editor, "Institution", _institution);
        AddRow(editor, "Contact", _contact);
        AddRow(editor, "Description", _description);
        // These rows come after the ones added by AddRow, and RowCount++ gives each its own row.
        editor.Controls.Add(_readOnly, 1, editor.RowCount++);
        editor.Controls.Add(_saveButton, 1, editor.RowCount++);
        split.Panel2.Controls.Add(editor);

        var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 78, ColumnCount = 1, RowCount = 2, Padding = new Padding(8, 2, 8, 8) };
        bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        bottom.Controls.Add(_status, 0, 0);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange(new Control[] { _closeButton, _restoreButton, _backupButton, _removeButton, _addButton, _activateButton });
        bottom.Controls.Add(buttons, 0, 1);

        _saveButton.Click += (_, _) => SaveSelected();
        _activateButton.Click += (_, _) => SetActive();
        _addButton.Click += (_, _) => AddExisting();
        _removeButton.Click += (_, _) => RemoveSelected();
        _backupButton.Click += (_, _) => BackupSelected();
        _restoreButton.Click += (_, _) => RestoreBackup();
        _closeButton.Click += (_, _) => Close();
        CancelButton = _closeButton;

        Controls.Add(split);
        // Set once the split is docked to the form's width; set earlier it is clamped to the default width.
        split.SplitterDistance = 520;
        Controls.Add(bottom);
    }

    private static void AddRow(TableLayoutPanel layout, string caption, Control field, Control? extra = null)
    {
        // RowCount++ returns the old count, which becomes this row's index.
        int row = layout.RowCount++;
        layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        field.Dock = DockStyle.Fill;
        layout.Controls.Add(field, 1, row);
        if (extra is not null)
            layout.Controls.Add(extra, 2, row);
    }

    /// <summary>
    /// Sorted by display name. Selects selectId if it is present, otherwise the first item, and
    /// leaves nothing selected when the list is empty.
    /// </summary>
    private void LoadList(Guid? selectId)
    {
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (CollectionDefinition collection in _catalog.Collections.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                bool active = collection.Id == _catalog.ActiveCollectionId;
                var item = new ListViewItem(collection.DisplayName + (active ? "  (active)" : string.Empty)) { Tag = collection };
                item.SubItems.Add(collection.CollectionCode);
                item.SubItems.Add(collection.OwnershipDisplayName);
                item.SubItems.Add(collection.DataFolder);
                if (active)
                    item.Font = new Font(_list.Font, FontStyle.Bold);
                // A collection whose data folder is missing stays listed but is shown in red.
                if (!Directory.Exists(collection.DataFolder))
                    item.ForeColor = Color.Firebrick;
                _list.Items.Add(item);
                if (collection.Id == selectId)
                    item.Selected = true;
            }
        }
        finally
        {
            _list.EndUpdate();
        }

        if (_list.SelectedItems.Count == 0 && _list.Items.Count > 0)
            _list.Items[0].Selected = true;
        // Called directly so the editor and buttons match the list even when no selection event
        // was raised.
        ShowSelected();
    }

    private void ShowSelected()
    {
        CollectionDefinition? collection = Selected;
        bool hasSelection = collection is not null;
        // Restore is left enabled because it works without a selection.
        foreach (Control control in new Control[] { _saveButton, _activateButton, _removeButton, _backupButton })
            control.Enabled = hasSelection;
        _name.Text = collection?.Name ?? string.Empty;
        _code.Text = collection?.CollectionCode ?? string.Empty;
        _dataFolder.Text = collection?.DataFolder ?? string.Empty;
        _ownership.SelectedItem = collection?.OwnershipCategory ?? CollectionOwnershipCategory.Unspecified;
        _author.Text = collection?.Author ?? string.Empty;
        _institution.Text = collection?.Institution ?? string.Empty;
        _contact.Text = collection?.ContactInformation ?? string.Empty;
        _description.Text = collection?.Description ?? string.Empty;
        _readOnly.Checked = collection?.IsReadOnly ?? false;
        _status.Text = collection is null
            ? "No collection is registered. Add an existing collection folder or create a new collection."
            : Directory.Exists(collection.DataFolder) ? collection.DataFolder : "The data folder is unavailable: " + collection.DataFolder;
    }

    /// <summary>
    /// The edited entry is checked against the other collections first; nothing is saved when it
    /// is not valid.
    /// </summary>
    private void SaveSelected()
    {
        CollectionDefinition? collection = Selected;
        if (collection is null)
            return;

        // A new object is built so the original stays untouched if saving fails. Fields the editor
        // does not show, such as Id, AcquisitionDate and CreatedDateUtc, are carried over.
        var edited = new CollectionDefinition
        {
            Id = collection.Id,
            Name = _name.Text.Trim(),
            CollectionCode = _code.Text.Trim(),
            DataFolder = _dataFolder.Text.Trim(),
            OwnershipCategory = _ownership.SelectedItem is CollectionOwnershipCategory category ? category : collection.OwnershipCategory,
            Author = _author.Text.Trim(),
            Institution = _institution.Text.Trim(),
            ContactInformation = _contact.Text.Trim(),
            Description = _description.Text.Trim(),
            AcquisitionDate = collection.AcquisitionDate,
            IsReadOnly = _readOnly.Checked,
            CreatedDateUtc = collection.CreatedDateUtc,
            ModifiedDateUtc = DateTime.UtcNow
        };
        // The entry is checked only against the other collections, so it is not compared with
        // itself.
        if (!IsValid(edited, _catalog.Collections.Where(c => c.Id != collection.Id)))
            return;

        // Case is ignored, so changing only the case of the folder does not count as moving it.
        bool folderChanged = !string.Equals(collection.DataFolder, edited.DataFolder, StringComparison.OrdinalIgnoreCase);
        bool isActive = collection.Id == _catalog.ActiveCollectionId;
        // Only a folder or read-only change to the active collection needs the caller's consent.
        // Other edits are saved directly.
        if (isActive && (folderChanged || collection.IsReadOnly != edited.IsReadOnly) &&
            _prepareForActiveCollectionChange?.Invoke("changing the active collection") == false)
            return;

        int index = _catalog.Collections.IndexOf(collection);
        _catalog.Collections[index] = edited;
        // On failure the original object is put back at the same index.
        if (!TrySave(() => _catalog.Collections[index] = collection))
            return;

        // |= keeps a change recorded earlier in this dialog.
        ActiveCollectionChanged |= isActive && (folderChanged || collection.IsReadOnly != edited.IsReadOnly);
        LoadList(edited.Id);
        _status.Text = "Saved " + edited.DisplayName + ".";
    }

    private void SetActive()
    {
        CollectionDefinition? collection = Selected;
        // Choosing the collection that is already active does nothing.
        if (collection is null || collection.Id == _catalog.ActiveCollectionId)
            return;
        if (!Directory.Exists(collection.DataFolder))
        {
            MessageBox.Show(this, "The collection's data folder is unavailable:" + Environment.NewLine + collection.DataFolder,
                "Collection Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_prepareForActiveCollectionChange?.Invoke("switching the active collection") == false)
            return;

        Guid? previous = _catalog.ActiveCollectionId;
        _catalog.ActiveCollectionId = collection.Id;
        if (!TrySave(() => _catalog.ActiveCollectionId = previous))
            return;

        ActiveCollectionChanged = true;
        LoadList(collection.Id);
    }

    private void AddExisting()
    {
        string? folder = ChooseFolder(null);
        if (folder is null)
            return;

        // TrimEndingDirectorySeparator means "D:\Fossils\" gives the name "Fossils" rather than an
        // empty string.
        var collection = new CollectionDefinition
        {
            Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)),
            DataFolder = folder,
            OwnershipCategory = CollectionOwnershipCategory.Personal
        };
        if (!IsValid(collection, _catalog.Collections))
            return;

        _catalog.Collections.Add(collection);
        if (!TrySave(() => _catalog.Collections.Remove(collection)))
            return;

        LoadList(collection.Id);
        _status.Text = "Registered " + collection.DisplayName + ". Edit its name and details on the right.";
    }

    /// <summary>
    /// Only the registry entry goes; the collection's files stay where they are.
    /// </summary>
    private void RemoveSelected()
    {
        CollectionDefinition? collection = Selected;
        if (collection is null)
            return;
        // No is the default button, so pressing Enter does not remove the entry.
        if (MessageBox.Show(this,
                $"Remove '{collection.DisplayName}' from the collection list?{Environment.NewLine}{Environment.NewLine}Its files in {collection.DataFolder} are not deleted; the folder can be added again later.",
                "Collection Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        bool isActive = collection.Id == _catalog.ActiveCollectionId;
        if (isActive && _prepareForActiveCollectionChange?.Invoke("removing the active collection") == false)
            return;

        // The index is kept so that undoing the change reinserts the entry where it was.
        int index = _catalog.Collections.IndexOf(collection);
        Guid? previousActive = _catalog.ActiveCollectionId;
        _catalog.Collections.RemoveAt(index);
        // Removing the active collection leaves no collection active.
        if (isActive)
            _catalog.ActiveCollectionId = null;
        if (!TrySave(() =>
            {
                _catalog.Collections.Insert(index, collection);
                _catalog.ActiveCollectionId = previousActive;
            }))
            return;

        ActiveCollectionChanged |= isActive;
        // Selects the active collection, or the first item when none is active.
        LoadList(_catalog.ActiveCollectionId);
    }

    private void BackupSelected()
    {
        CollectionDefinition? collection = Selected;
        if (collection is null)
            return;

        using var form = new CollectionBackupForm(collection, null);
        form.ShowDialog(this);
        if (form.OperationSucceeded)
            _status.Text = "Backup saved: " + form.Result?.BackupFilePath;
    }

    private void RestoreBackup()
    {
        CollectionDefinition? target = Selected;
        using var form = new CollectionRestoreForm(
            _catalog,
            _store,
            _context,
            target,
            _prepareForActiveCollectionChange,
            collection => _canReplaceCollectionByName?.Invoke(collection.DisplayName) != false &&
                          _prepareForReplacement?.Invoke(collection) != false);
        form.ShowDialog(this);
        // A null result means nothing was restored, so there is nothing to refresh.
        if (form.Result is null)
            return;

        RegistryChanged |= form.RegistryChanged;
        // Restoring over the currently active collection counts as an active change.
        ActiveCollectionChanged |= form.ActiveCollectionChanged ||
            (form.Result.ReplacedExistingCollection && form.Result.RestoredCollectionId == _catalog.ActiveCollectionId);
        LoadList(form.Result.RestoredCollectionId);
    }

    private bool IsValid(CollectionDefinition collection, IEnumerable<CollectionDefinition> others)
    {
        CollectionValidationResult result = new CollectionValidator().Validate(collection, others);
        if (result.IsValid)
            return true;

        MessageBox.Show(this, string.Join(Environment.NewLine, result.Errors), "Collection Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Saves the registry; on failure the in-memory change is undone and the reason shown.
    /// </summary>
    private bool TrySave(Action undo)
    {
        // RegistryChanged is set only after the store accepts the save. Exceptions other than the
        // three listed propagate without the undo.
        try
        {
            _store.Save(_catalog);
            RegistryChanged = true;
            return true;
        }
        catch (Exception ex) when (ex is CollectionStoreException or UnauthorizedAccessException or IOException)
        {
            undo();
            MessageBox.Show(this, "The collection list could not be saved." + Environment.NewLine + Environment.NewLine + ex.Message,
                "Collection Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    private string? ChooseFolder(string? initial)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a collection data folder",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        // A suggested folder is used only if it still exists.
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
            dialog.SelectedPath = initial;
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }
}
