using CalteMex.Collections;

namespace CalteMex;

/// <summary>
/// The collection registry: lists the registered collections and sets the active one, registers
/// an existing collection folder, edits a collection's name, code, institution and read-only flag,
/// removes a registration (the files stay) and restores a collection backup. The main window reads
/// ActiveCollectionChanged and RegistryChanged afterwards.
/// </summary>
internal sealed class CollectionManagerForm : Form
{
    private readonly CollectionStore _store;
    private readonly CollectionCatalog _catalog;
    private readonly CollectionContext _context;
    private readonly Func<string, bool> _canProceedWithRestore;
    private readonly Func<string, bool> _canReplaceCollectionByName;
    private readonly Func<CollectionDefinition, bool> _canReplaceActiveCollection;
    private readonly Guid? _initialActiveId;
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };

    public CollectionManagerForm(
        CollectionStore store,
        CollectionCatalog catalog,
        CollectionContext context,
        Func<string, bool> canProceedWithRestore,
        Func<string, bool> canReplaceCollectionByName,
        Func<CollectionDefinition, bool> canReplaceActiveCollection)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _canProceedWithRestore = canProceedWithRestore;
        _canReplaceCollectionByName = canReplaceCollectionByName;
        _canReplaceActiveCollection = canReplaceActiveCollection;
        _initialActiveId = catalog.ActiveCollectionId;

        Text = "Collection Manager";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Size = new Size(980, 520);
        MinimumSize = new Size(700, 360);

        _list.Columns.Add("Collection", 220);
        _list.Columns.Add("Code", 90);
        _list.Columns.Add("Institution", 160);
        _list.Columns.Add("Data folder", 330);
        _list.Columns.Add("State", 110);
        _list.DoubleClick += (_, _) => SetSelectedActive();

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 190, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8), WrapContents = false };
        AddButton(buttons, "Set active", SetSelectedActive);
        AddButton(buttons, "Register existing...", RegisterExisting);
        AddButton(buttons, "Edit details...", EditSelected);
        AddButton(buttons, "Remove from registry", RemoveSelected);
        AddButton(buttons, "Restore backup...", RestoreBackup);
        var close = new Button { Text = "Close", Width = 170, DialogResult = DialogResult.OK, Margin = new Padding(3, 24, 3, 3) };
        buttons.Controls.Add(close);
        CancelButton = close;

        Controls.Add(_list);
        Controls.Add(buttons);
        RefreshList();
    }

    /// <summary>True when the active collection now differs from the one at opening.</summary>
    public bool ActiveCollectionChanged => _catalog.ActiveCollectionId != _initialActiveId;

    /// <summary>True once the registry was saved.</summary>
    public bool RegistryChanged { get; private set; }

    private CollectionDefinition? SelectedCollection => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as CollectionDefinition : null;

    private static void AddButton(FlowLayoutPanel panel, string text, Action action)
    {
        var button = new Button { Text = text, Width = 170 };
        button.Click += (_, _) => action();
        panel.Controls.Add(button);
    }

    private void RefreshList()
    {
        Guid? selectedId = SelectedCollection?.Id ?? _catalog.ActiveCollectionId;
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (CollectionDefinition collection in _catalog.Collections.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                string state = collection.Id == _catalog.ActiveCollectionId ? "Active" : string.Empty;
                if (collection.IsReadOnly)
                    state = state.Length == 0 ? "Read-only" : state + ", read-only";
                if (!Directory.Exists(collection.DataFolder))
                    state = state.Length == 0 ? "Unavailable" : state + ", unavailable";

                var item = new ListViewItem(collection.DisplayName) { Tag = collection };
                item.SubItems.Add(collection.CollectionCode);
                item.SubItems.Add(collection.Institution);
                item.SubItems.Add(collection.DataFolder);
                item.SubItems.Add(state);
                _list.Items.Add(item);
                if (collection.Id == selectedId)
                    item.Selected = true;
            }
        }
        finally
        {
            _list.EndUpdate();
        }
    }

    private void SaveRegistry()
    {
        _store.Save(_catalog);
        RegistryChanged = true;
        RefreshList();
    }

    private void SetSelectedActive()
    {
        CollectionDefinition? collection = SelectedCollection;
        if (collection == null || collection.Id == _catalog.ActiveCollectionId)
            return;
        _catalog.ActiveCollectionId = collection.Id;
        SaveRegistry();
    }

    /// <summary>
    /// Registers a folder that already holds a collection. The new entry takes the folder name,
    /// and the definition must pass the collection validator against the other registrations.
    /// </summary>
    private void RegisterExisting()
    {
        using var dialog = new FolderBrowserDialog { Description = "Choose the data folder of an existing CalteMex collection" };
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
            return;

        string folder = Path.GetFullPath(dialog.SelectedPath);
        var collection = new CollectionDefinition
        {
            Name = new DirectoryInfo(folder).Name,
            DataFolder = folder
        };
        CollectionValidationResult validation = new CollectionValidator().Validate(collection, _catalog.Collections);
        if (!validation.IsValid)
        {
            MessageBox.Show(this, "The folder could not be registered:" + Environment.NewLine + Environment.NewLine +
                string.Join(Environment.NewLine, validation.Errors.Select(error => "• " + error)), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _catalog.Collections.Add(collection);
        _catalog.ActiveCollectionId ??= collection.Id;
        SaveRegistry();
    }

    private void EditSelected()
    {
        CollectionDefinition? collection = SelectedCollection;
        if (collection == null)
            return;

        using var dialog = new Form
        {
            Text = "Collection details",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(460, 200)
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        var name = new TextBox { Width = 300, Text = collection.Name };
        var code = new TextBox { Width = 300, Text = collection.CollectionCode };
        var institution = new TextBox { Width = 300, Text = collection.Institution };
        var readOnly = new CheckBox { Text = "Read-only", Checked = collection.IsReadOnly, AutoSize = true };
        layout.Controls.Add(new Label { Text = "Name", AutoSize = true });
        layout.Controls.Add(name);
        layout.Controls.Add(new Label { Text = "Code", AutoSize = true });
        layout.Controls.Add(code);
        layout.Controls.Add(new Label { Text = "Institution", AutoSize = true });
        layout.Controls.Add(institution);
        layout.Controls.Add(new Label());
        layout.Controls.Add(readOnly);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        dialog.Controls.Add(layout);
        dialog.Controls.Add(buttons);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        string previousName = collection.Name;
        string previousCode = collection.CollectionCode;
        string previousInstitution = collection.Institution;
        bool previousReadOnly = collection.IsReadOnly;
        collection.Name = name.Text.Trim();
        collection.CollectionCode = code.Text.Trim();
        collection.Institution = institution.Text.Trim();
        collection.IsReadOnly = readOnly.Checked;

        CollectionValidationResult validation = new CollectionValidator().Validate(collection, _catalog.Collections.Where(other => other.Id != collection.Id));
        if (!validation.IsValid)
        {
            collection.Name = previousName;
            collection.CollectionCode = previousCode;
            collection.Institution = previousInstitution;
            collection.IsReadOnly = previousReadOnly;
            MessageBox.Show(this, string.Join(Environment.NewLine, validation.Errors.Select(error => "• " + error)), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        collection.ModifiedDateUtc = DateTime.UtcNow;
        SaveRegistry();
    }

    /// <summary>Only the registration goes; the collection folder and its files are kept.</summary>
    private void RemoveSelected()
    {
        CollectionDefinition? collection = SelectedCollection;
        if (collection == null)
            return;
        if (MessageBox.Show(this, "Remove '" + collection.DisplayName + "' from the registry? Its folder and files are kept and it can be registered again.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        bool active = collection.Id == _catalog.ActiveCollectionId;
        if (active && !_canProceedWithRestore("removing the active collection from the registry"))
            return;

        _catalog.Collections.Remove(collection);
        if (active)
            _catalog.ActiveCollectionId = _catalog.Collections.FirstOrDefault()?.Id;
        SaveRegistry();
    }

    private void RestoreBackup()
    {
        using var form = new CalteMex.Collections.Backup.CollectionRestoreForm(_catalog, _store, _context, SelectedCollection, _canProceedWithRestore, _canReplaceActiveCollection);
        form.ShowDialog(this);
        if (form.Result != null)
        {
            RegistryChanged = true;
            RefreshList();
        }
    }
}
