/*
 * Edits the registry of shared folder locations for one collection. The registry is loaded from
 * and saved through a CollectionFileLocationStore rooted at the collection's data folder. Add,
 * edit and discover change only the in-memory registry and set a dirty flag. Disk writes happen on
 * Save or when a migration command runs: that command saves the registry first, reloads
 * CollectionPathAliasService, then runs CollectionPathMigrationService over the record files.
 * Per-location reference counts from the migration service feed the grid and decide how removal
 * works. The two optional callbacks let the host approve or veto a migration beforehand and react
 * after it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DataQualityForms;

namespace CalteMex.Collections;

public sealed class FileLocationsForm : Form
{
    private readonly CollectionDefinition _collection;
    private readonly CollectionFileLocationStore _store;
    /// <summary>
    /// Called before a conversion or a reference restore; returning false aborts the command before
    /// anything is saved.
    /// </summary>
    private readonly Func<bool>? _prepareForMigration;
    /// <summary>
    /// Invoked after a migration has run, and also after a failed removal attempt, because record
    /// files may already have changed.
    /// </summary>
    private readonly Action? _migrationCompleted;
    /// <summary>
    /// Working copy of the registry; replaced by a fresh load from disk when a removal fails part
    /// way.
    /// </summary>
    private CollectionFileLocationRegistry _registry;
    /// <summary>
    /// Set by every in-memory change and cleared whenever the registry is written; CancelAndClose
    /// uses it to decide whether to ask before discarding.
    /// </summary>
    private bool _dirty;

    private readonly DataGridView _grid = new();
    private readonly Label _summary = new();

    public FileLocationsForm(
        CollectionDefinition collection,
        Func<bool>? prepareForMigration = null,
        Action? migrationCompleted = null)
    {
        _collection = collection ?? throw new ArgumentNullException(nameof(collection));
        _store = new CollectionFileLocationStore(collection.DataFolder);
        _prepareForMigration = prepareForMigration;
        _migrationCompleted = migrationCompleted;
        // Counts must be computed before the first RefreshGrid, because that method reads
        // _referenceCounts to fill the References column.
        _registry = _store.Load();

        Text = "File Locations — " + collection.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        Width = 1120;
        Height = 650;
        MinimumSize = new System.Drawing.Size(900, 520);

        BuildUi();
        RefreshReferenceCounts();
        RefreshGrid();
    }

    private void BuildUi()
    {
        var intro = new Label
        {
            Dock = DockStyle.Top,
            Height = 64,
            Padding = new Padding(12, 10, 12, 4),
            Text = "Register folders that are shared by many specimen or site records. CalteMex stores a stable location ID and a relative file name. Changing a folder here reconnects every reference that uses that ID."
        };

        // The grid is read-only; all edits go through dialogs and are applied to _registry, after
        // which RefreshGrid rebuilds the rows.
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.AutoGenerateColumns = false;
        _grid.MultiSelect = false;
        _grid.ReadOnly = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Double-click goes straight to EditSelected, which checks the read-only flag itself, so
        // disabling the Edit button alone is not what blocks edits.
        _grid.CellDoubleClick += (_, _) => EditSelected();
        // With AutoGenerateColumns off, only these five bound properties of FileLocationRow are
        // shown; Id stays hidden but is kept for mapping rows back to the registry.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(FileLocationRow.Name), HeaderText = "Name", FillWeight = 22 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(FileLocationRow.Type), HeaderText = "Type", FillWeight = 12 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(FileLocationRow.Folder), HeaderText = "Current folder", FillWeight = 45 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(FileLocationRow.Status), HeaderText = "Status", FillWeight = 11 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(FileLocationRow.References), HeaderText = "References", FillWeight = 10 });

        var commands = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 50,
            Padding = new Padding(10, 8, 10, 4),
            WrapContents = false
        };
        var add = Button("Add location...", (_, _) => AddLocation(), 130);
        var edit = Button("Edit...", (_, _) => EditSelected(), 100);
        var remove = Button("Remove", (_, _) => RemoveSelected(), 100);
        // Open folder stays enabled for read-only collections because it changes nothing.
        var open = Button("Open folder", (_, _) => OpenSelected(), 115);
        var discover = Button("Discover from records...", (_, _) => DiscoverCommonFolders(), 170);
        var convert = Button("Convert existing paths...", (_, _) => ConvertExistingPaths(), 180);
        var editable = !_collection.IsReadOnly;
        add.Enabled = editable;
        edit.Enabled = editable;
        remove.Enabled = editable;
        discover.Enabled = editable;
        convert.Enabled = editable;
        commands.Controls.Add(add);
        commands.Controls.Add(edit);
        commands.Controls.Add(remove);
        commands.Controls.Add(open);
        commands.Controls.Add(discover);
        commands.Controls.Add(convert);

        _summary.Dock = DockStyle.Bottom;
        _summary.Height = 34;
        _summary.Padding = new Padding(12, 7, 12, 4);
        // Right-to-left flow places Cancel, added first, at the far right and Save to its left.
        var bottomPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(10),
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        var cancel = Button("Cancel", (_, _) => CancelAndClose(), 105);
        var save = Button("Save", (_, _) => SaveAndClose(), 105);
        save.Enabled = editable;
        bottomPanel.Controls.Add(cancel);
        bottomPanel.Controls.Add(save);

        // Docked controls are laid out from the last added to the first: the bottom panel goes
        // first, then the summary above it, then intro at the top and commands under it, and the
        // grid, added first, fills what is left.
        Controls.Add(_grid);
        Controls.Add(commands);
        Controls.Add(intro);
        Controls.Add(_summary);
        Controls.Add(bottomPanel);
    }

    private static Button Button(string text, EventHandler handler, int width)
    {
        var button = new Button { Text = text, Width = width, Height = 30, Margin = new Padding(4, 0, 4, 0) };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Grid rows are sorted snapshots rather than registry objects, so the selection is matched
    /// back by Id. Returns null when no row is current or when the Id is no longer registered.
    /// </summary>
    private CollectionFileLocation? SelectedLocation()
    {
        var row = _grid.CurrentRow?.DataBoundItem as FileLocationRow;
        if (row == null) return null;
        return _registry.Locations.FirstOrDefault(location => location.Id == row.Id);
    }

    private void AddLocation()
    {
        // A null existing location makes the dialog create a new entry.
        using var dialog = new FileLocationDialog(_store.DataFolder, null);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;

        // Folders are compared by resolved root, so a relative and an absolute form of the same
        // folder count as duplicates.
        if (HasDuplicateFolder(dialog.Result.Path))
        {
            MessageBox.Show(this, "That folder is already registered for this collection.",
                "File Locations", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _registry.Locations.Add(dialog.Result);
        _dirty = true;
        RefreshGrid();
    }

    private void EditSelected()
    {
        var selected = SelectedLocation();
        if (selected == null || _collection.IsReadOnly) return;
        // The dialog works on a clone, so cancelling leaves the registry entry untouched and the
        // old path stays available for the history check below.
        var original = selected.Clone();

        using var dialog = new FileLocationDialog(_store.DataFolder, original);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;

        var edited = dialog.Result;
        // The entry being edited is excluded by Id so that keeping its own folder is not reported
        // as a duplicate.
        if (HasDuplicateFolder(edited.Path, selected.Id))
        {
            MessageBox.Show(this, "That folder is already registered for this collection.",
                "File Locations", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // When the folder really changes, the old path is kept in PreviousPaths once. For example,
        // moving from D:\Img to E:\Img adds D:\Img, unless it is already listed in any letter
        // case.
        if (!PathsAreEquivalent(original.Path, edited.Path) &&
            !edited.PreviousPaths.Contains(original.Path, StringComparer.OrdinalIgnoreCase))
        {
            edited.PreviousPaths.Add(original.Path);
        }

        // Replacing at the same index keeps the entry's position in the stored list; selected is
        // the registry object itself, so IndexOf finds it.
        var index = _registry.Locations.IndexOf(selected);
        _registry.Locations[index] = edited;
        _dirty = true;
        RefreshGrid();
    }

    private void RemoveSelected()
    {
        var selected = SelectedLocation();
        if (selected == null || _collection.IsReadOnly) return;
        // Uses the counts cached at the last refresh; a location missing from the map counts as
        // unreferenced.
        var referenceCount = _referenceCounts.TryGetValue(selected.Id, out var count) ? count : 0;
        if (referenceCount > 0)
        {
            // Referenced locations are never removed directly; their references are restored to
            // full paths first, and the outcome decides whether the entry goes.
            RevertAliasesBeforeRemoving(selected, referenceCount);
            return;
        }

        var answer = MessageBox.Show(this,
            $"Remove '{selected.DisplayName}'? No files will be deleted.",
            "Remove File Location",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;

        // Removal of an unreferenced location is in memory only and is written on Save.
        _registry.Locations.Remove(selected);
        _dirty = true;
        RefreshGrid();
    }

    private void RevertAliasesBeforeRemoving(CollectionFileLocation selected, int referenceCount)
    {
        string resolvedRoot;
        try
        {
            // Resolving first lets the prompt show the exact root used for the restored paths. A
            // folder that cannot be resolved stops the command before any file is touched.
            resolvedRoot = _store.ResolveRoot(selected.Path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The location cannot be removed because its current folder cannot be resolved.\r\n\r\n" + ex.Message,
                "Remove File Location", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var answer = MessageBox.Show(this,
            $"'{selected.DisplayName}' is used by {referenceCount} stored " +
            "reference(s).\r\n\r\n" +
            "Before removing this location, CalteMex will replace every matching location ID in " +
            "the specimen, site, and exhibition JSON files with its complete path based on:\r\n\r\n" +
            resolvedRoot + "\r\n\r\n" +
            "Record-version backups will be created. No physical files will be moved or deleted. Continue?",
            "Restore Paths and Remove Location",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (answer != DialogResult.Yes) return;
        if (_prepareForMigration != null && !_prepareForMigration()) return;

        try
        {
            // The whole current registry, including other unsaved edits, is written and the alias
            // service reloaded before the restore runs. From here on the dirty flag is clear.
            _store.Save(_registry);
            CollectionPathAliasService.Reload();
            _dirty = false;

            var service = new CollectionPathMigrationService(new CollectionPaths(_collection.DataFolder));
            var result = service.RestoreLocationReferences(selected.Id);
            // Counts are recomputed after the restore, so the decision below rests on the files as
            // they are now rather than on the cached numbers.
            var refreshedCounts = service.CountAliasReferences();
            var remaining = refreshedCounts.TryGetValue(selected.Id, out var count) ? count : 0;

            // Any error or any remaining reference keeps the location, because removing it would
            // leave those references pointing at an unknown ID.
            if (result.Errors.Count > 0 || remaining > 0)
            {
                _referenceCounts = refreshedCounts;
                _migrationCompleted?.Invoke();
                RefreshGrid();
                var errorSummary = result.Errors.Count == 0
                    ? string.Empty
                    : "\r\n\r\nErrors:\r\n" + string.Join("\r\n", result.Errors.Take(8));
                MessageBox.Show(this,
                    $"The location was not removed.\r\n\r\n" +
                    $"Restored references: {result.ReferencesChanged}\r\n" +
                    $"References still using this ID: {remaining}" + errorSummary,
                    "Location Kept for Safety",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // RemoveAll by Id drops every entry with that Id. The registry is saved a second time
            // so the removal itself is persisted.
            _registry.Locations.RemoveAll(location => location.Id == selected.Id);
            _store.Save(_registry);
            CollectionPathAliasService.Reload();
            _migrationCompleted?.Invoke();
            _referenceCounts = refreshedCounts;
            _dirty = false;
            RefreshGrid();
            MessageBox.Show(this,
                $"'{selected.DisplayName}' was removed successfully.\r\n\r\n" +
                $"Updated JSON files: {result.FilesChanged}\r\n" +
                $"Restored paths: {result.ReferencesChanged}\r\n\r\n" +
                "No physical files were moved or deleted.",
                "File Location Removed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            try
            {
                // On failure the in-memory registry is replaced from disk, which discards edits
                // not yet saved. Errors while recovering are swallowed so the failure message is
                // still shown.
                _registry = _store.Load();
                CollectionPathAliasService.Reload();
                RefreshReferenceCounts();
                RefreshGrid();
                _dirty = false;
            }
            catch
            {
            }
            _migrationCompleted?.Invoke();
            MessageBox.Show(this, "The location was not removed.\r\n\r\n" + ex.Message,
                "Remove File Location", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenSelected()
    {
        var selected = SelectedLocation();
        if (selected == null) return;
        try
        {
            // A path that cannot be resolved throws and is reported by the catch below.
            var resolved = _store.ResolveRoot(selected.Path);
            if (!Directory.Exists(resolved))
            {
                MessageBox.Show(this, "The configured folder is not currently available:\r\n\r\n" + resolved,
                    "File Location", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Shell execute lets the operating system open the directory with its default file
            // browser.
            Process.Start(new ProcessStartInfo { FileName = resolved, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Open folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void DiscoverCommonFolders()
    {
        try
        {
            var service = new CollectionPathMigrationService(new CollectionPaths(_collection.DataFolder));
            // Folders already registered, under any equivalent spelling, are dropped before the
            // choice is offered.
            var candidates = service.DiscoverCommonFolders()
                .Where(candidate => !HasDuplicateFolder(candidate.Folder))
                .ToList();
            if (candidates.Count == 0)
            {
                MessageBox.Show(this, "No unregistered folder shared by two or more stored paths was found.",
                    "Discover File Locations", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dialog = new CandidateSelectionDialog(candidates);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            foreach (var candidate in dialog.SelectedCandidates)
            {
                // Checked again because an earlier candidate in the same selection may already
                // have registered an equivalent folder.
                if (HasDuplicateFolder(candidate.Folder)) continue;
                // The last folder segment becomes the name; trimming the trailing separator first
                // turns D:\Photos\ into Photos. A drive root yields an empty segment, so "Shared
                // files" is used.
                var baseName = Path.GetFileName(Path.TrimEndingDirectorySeparator(candidate.Folder));
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "Shared files";
                var uniqueName = baseName;
                var suffix = 2;
                // Appends a number until the name is unused, ignoring case. With Photos and Photos
                // 2 taken, the new entry becomes Photos 3.
                while (_registry.Locations.Any(location => location.Name.Equals(uniqueName, StringComparison.OrdinalIgnoreCase)))
                    uniqueName = baseName + " " + suffix++;

                _registry.Locations.Add(new CollectionFileLocation
                {
                    Name = uniqueName,
                    Path = _store.NormalizeRootForStorage(candidate.Folder),
                    Type = InferType(candidate.Folder)
                });
                // Discovered entries are only added in memory; nothing is written until Save or a
                // migration command.
                _dirty = true;
            }
            RefreshGrid();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Discover File Locations", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ConvertExistingPaths()
    {
        // With no locations, no path could match an ID, so the scan would change nothing.
        if (_registry.Locations.Count == 0)
        {
            MessageBox.Show(this, "Add at least one file location before converting existing paths.",
                "Convert Existing Paths", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var answer = MessageBox.Show(this,
            "CalteMex will replace matching image, drawing, map, document, and exhibition paths in the specimen and site JSON files with stable location IDs. " +
            "Existing record-version backups will be created by the normal save system. Continue?",
            "Convert Existing Paths",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;
        if (_prepareForMigration != null && !_prepareForMigration()) return;

        try
        {
            // Saving and reloading first lets the conversion see every current location, including
            // unsaved ones. Those edits count as saved afterwards, so _dirty is cleared.
            _store.Save(_registry);
            CollectionPathAliasService.Reload();
            var service = new CollectionPathMigrationService(new CollectionPaths(_collection.DataFolder));
            var result = service.ConvertExistingReferences();
            _migrationCompleted?.Invoke();
            // Counts are refreshed because converted paths now reference location IDs.
            RefreshReferenceCounts();
            RefreshGrid();
            _dirty = false;

            var errorSummary = result.Errors.Count == 0
                ? string.Empty
                : "\r\n\r\nErrors: " + result.Errors.Count + "\r\n" + string.Join("\r\n", result.Errors.Take(8));
            MessageBox.Show(this,
                $"Scanned files: {result.FilesScanned}\r\n" +
                $"Updated files: {result.FilesChanged}\r\n" +
                $"Converted references: {result.ReferencesChanged}" + errorSummary,
                "Path Conversion Complete",
                MessageBoxButtons.OK,
                result.Errors.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Convert Existing Paths", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void SaveAndClose()
    {
        try
        {
            // If saving throws, the form stays open with the edits intact.
            _store.Save(_registry);
            CollectionPathAliasService.Reload();
            _dirty = false;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save File Locations", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void CancelAndClose()
    {
        // Changes already written to disk by a migration command or a removal are not undone by
        // cancelling.
        if (_dirty)
        {
            var answer = MessageBox.Show(this, "Discard the unsaved file-location changes?", "File Locations",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;
        }
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>
    /// Maps a location Id to the number of stored references using it; a missing key means zero.
    /// </summary>
    private Dictionary<Guid, int> _referenceCounts = new();

    private void RefreshReferenceCounts()
    {
        try
        {
            _referenceCounts = new CollectionPathMigrationService(new CollectionPaths(_collection.DataFolder))
                .CountAliasReferences();
        }
        catch
        {
            // If counting fails, the map is emptied, so every location shows zero references and
            // removal treats each one as unreferenced.
            _referenceCounts = new Dictionary<Guid, int>();
        }
    }

    private void RefreshGrid()
    {
        var rows = _registry.Locations
            .OrderBy(location => location.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(location =>
            {
                string resolved;
                try { resolved = _store.ResolveRoot(location.Path); }
                catch { resolved = location.Path; }
                var status = Directory.Exists(resolved) ? "Available" : "Missing";
                var count = _referenceCounts.TryGetValue(location.Id, out var value) ? value : 0;
                return new FileLocationRow
                {
                    Id = location.Id,
                    Name = location.DisplayName,
                    Type = location.Type,
                    Folder = resolved,
                    Status = status,
                    References = count
                };
            })
            .ToList();
        // A new list is bound on each refresh, so the grid always mirrors _registry and
        // _referenceCounts as they are now.
        _grid.DataSource = new BindingList<FileLocationRow>(rows);
        _summary.Text = _collection.IsReadOnly
            ? "This collection is read-only. File locations can be viewed but not changed."
            : $"{rows.Count} registered location(s). Changing a location never moves or deletes files.";
    }

    /// <summary>
    /// exceptId excludes the entry being edited so it is not compared against itself.
    /// </summary>
    private bool HasDuplicateFolder(string storedFolder, Guid? exceptId = null)
        => _registry.Locations.Any(location =>
            (!exceptId.HasValue || location.Id != exceptId.Value) &&
            PathsAreEquivalent(location.Path, storedFolder));

    private bool PathsAreEquivalent(string left, string right)
    {
        try
        {
            // Both sides are resolved to absolute roots and compared ignoring case. If either
            // resolve throws, the raw strings are compared instead.
            return string.Equals(_store.ResolveRoot(left), _store.ResolveRoot(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Checks keywords in order and the first match wins. For example, "D:\Photo maps" gives
    /// Images, because photo is tested before map. Matching is by substring, so "Imagery" also
    /// counts.
    /// </summary>
    private static string InferType(string folder)
    {
        var lower = folder.ToLowerInvariant();
        if (lower.Contains("image") || lower.Contains("photo")) return "Images";
        if (lower.Contains("document") || lower.Contains("reference")) return "Documents";
        if (lower.Contains("map")) return "Maps";
        if (lower.Contains("drawing")) return "Drawings";
        if (lower.Contains("media") || lower.Contains("video")) return "Media";
        return "Files";
    }

    /// <summary>
    /// Display-only snapshot of a location for one grid row; Id is kept so the selection can be
    /// mapped back to the registry.
    /// </summary>
    private sealed class FileLocationRow
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
        public string Folder { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public int References { get; init; }
    }
}
