/*
 * Shows a recovery dialog for JSON record files that have retained backup versions. The user can
 * preview any version's text, restore it over the record, export a copy, or take a manual
 * snapshot. The left list is filled first from the given startup-failure or initial paths, then
 * from histories found under the repository roots. Each path appears once, compared
 * case-insensitively as a full path. Selecting a record loads its versions, and selecting a
 * version loads a preview and recomputes which buttons are enabled. Both manual backup and restore
 * raise RestoreStarting first so the host can cancel; a successful restore then sets RestoredPath
 * and raises RestoreCompleted.
 */
using CalteMex.Help.WinForms;
using CalteMex.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CalteMex.Backup;

public sealed class RecordRecoveryForm : Form
{
    /// <summary>
    /// Non-blank, full, case-insensitively distinct roots; the first one is used as the Browse
    /// dialog's starting folder when it exists.
    /// </summary>
    private readonly string[] _repositoryRoots;
    /// <summary>
    /// Normalized the same way as the roots; its length is the count reported in the
    /// startup-failure status message.
    /// </summary>
    private readonly string[] _startupFailurePaths;
    /// <summary>
    /// True only when built through the IEnumerable constructor; it changes the title, the list
    /// heading and marks the listed paths "Load failed".
    /// </summary>
    private readonly bool _startupFailureMode;

    private readonly ListView _recordsList = new();
    private readonly ListView _versionsList = new();
    private readonly TextBox _pathTextBox = new();
    private readonly TextBox _previewTextBox = new();
    private readonly Label _statusLabel = new();
    private readonly Button _restoreButton = new();
    private readonly Button _exportButton = new();
    private readonly Button _manualBackupButton = new();

    /// <summary>
    /// Set only after RestoreVersion succeeds, and overwritten by each later successful restore; it
    /// stays null if nothing was restored.
    /// </summary>
    public string? RestoredPath { get; private set; }

    /// <summary>
    /// Raised before both a manual backup and a restore; a handler that sets Cancel stops the
    /// operation before anything touches disk.
    /// </summary>
    public event EventHandler<RecordRestoreStartingEventArgs>? RestoreStarting;

    /// <summary>
    /// Raised only after a restore has succeeded on disk; exceptions thrown by handlers are caught
    /// and reported as a warning, not as a failed restore.
    /// </summary>
    public event EventHandler<RecordRestoredEventArgs>? RestoreCompleted;

    /// <summary>
    /// Normal mode: a blank initial path becomes an empty list. A real one is listed first, with an
    /// Available or Missing state rather than "Load failed".
    /// </summary>
    public RecordRecoveryForm(string? initialSourcePath, params string[] repositoryRoots)
        : this(
            string.IsNullOrWhiteSpace(initialSourcePath)
                ? Array.Empty<string>()
                : [initialSourcePath],
            repositoryRoots,
            startupFailureMode: false)
    {
    }

    /// <summary>
    /// Startup-failure mode: every given path is listed ahead of the retained histories and shown
    /// as "Load failed".
    /// </summary>
    public RecordRecoveryForm(
        IEnumerable<string> startupFailurePaths,
        params string[] repositoryRoots)
        : this(startupFailurePaths, repositoryRoots, startupFailureMode: true)
    {
    }

    /// <summary>
    /// Fields must be assigned before BuildLayout reads the mode and before LoadRecords reads the
    /// roots and failure paths.
    /// </summary>
    private RecordRecoveryForm(
        IEnumerable<string> startupFailurePaths,
        string[] repositoryRoots,
        bool startupFailureMode)
    {
        // Blank roots are dropped and relative ones resolve against the current directory;
        // "C:\Data" and "c:\DATA" collapse to one entry.
        _repositoryRoots =
            [
                .. repositoryRoots
                    .Where(static root => !string.IsNullOrWhiteSpace(root))
                    .Select(Path.GetFullPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
            ];
        _startupFailureMode = startupFailureMode;

        _startupFailurePaths =
            [
                .. startupFailurePaths
                    .Where(static path => !string.IsNullOrWhiteSpace(path))
                    .Select(Path.GetFullPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
            ];

        Text = startupFailureMode
            ? "CalteMex — Record backup and recovery — startup load failures"
            : "CalteMex — Record backup and recovery";

        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(900, 560);
        Size = new Size(1120, 700);
        ShowInTaskbar = false;

        // Gives F1 on the form the recovery-center help topic.
        HtmlHelpService.SetContext(this, HelpContextIds.OpeningTheRecoveryCenter);

        // Layout must come first because it wires SelectedIndexChanged; otherwise the first-record
        // selection made by LoadRecords would not load that record's versions.
        BuildLayout();
        LoadRecords(_startupFailurePaths);
    }

    private void BuildLayout()
    {
        // The path box is read-only and is filled only by LoadVersions from the selected record's
        // Tag.
        TableLayoutPanel sourcePanel = new()
        {
            Dock = DockStyle.Top,
            Height = 42,
            ColumnCount = 3,
            Padding = new Padding(8, 6, 8, 4)
        };
        sourcePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        sourcePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        sourcePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95f));

        sourcePanel.Controls.Add(
            new Label
            {
                Text = "Record file:",
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill
            }, 0, 0);

        _pathTextBox.Dock = DockStyle.Fill;
        _pathTextBox.ReadOnly = true;
        sourcePanel.Controls.Add(_pathTextBox, 1, 0);

        Button browseButton = new()
        {
            Text = "Browse...",
            Dock = DockStyle.Fill
        };
        browseButton.Click += (_, _) => BrowseRecord();
        sourcePanel.Controls.Add(browseButton, 2, 0);

        // Size is set before SplitterDistance and the panel minimums, so the 330 splitter and the
        // 240/500 minimums fit inside an 1100-wide container.
        SplitContainer split = new()
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            Size = new Size(1100, 600),
            SplitterDistance = 330,
            Panel1MinSize = 240,
            Panel2MinSize = 500
        };

        Label recordLabel = new()
        {
            Text = _startupFailureMode
                ? "Startup load failures (followed by retained history)"
                : "Records with retained history",
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(8, 7, 0, 0),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };

        _recordsList.Dock = DockStyle.Fill;
        _recordsList.View = View.Details;
        _recordsList.FullRowSelect = true;
        _recordsList.HideSelection = false;
        _recordsList.MultiSelect = false;
        _recordsList.Columns.Add("Record", 180);
        _recordsList.Columns.Add("Versions", 70);
        _recordsList.Columns.Add("State", 70);
        // MultiSelect is off, so at most one record is selected when LoadVersions runs.
        _recordsList.SelectedIndexChanged += (_, _) => LoadVersions();

        // The Fill list is added before the Top label, so the label takes its strip and the list
        // fills the remainder.
        split.Panel1.Controls.Add(_recordsList);
        split.Panel1.Controls.Add(recordLabel);

        TableLayoutPanel rightLayout = new()
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1,
            Padding = new Padding(6)
        };
        // Rows: a 28-pixel heading, the versions list at 58%, another 28-pixel heading, and the
        // preview at 42% of the remaining height.
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));

        rightLayout.Controls.Add(
            new Label
            {
                Text = "Available versions",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);

        _versionsList.Dock = DockStyle.Fill;
        _versionsList.View = View.Details;
        _versionsList.FullRowSelect = true;
        _versionsList.HideSelection = false;
        _versionsList.MultiSelect = false;
        _versionsList.Columns.Add("Version", 190);
        _versionsList.Columns.Add("Date", 145);
        _versionsList.Columns.Add("Size", 80);
        _versionsList.Columns.Add("Validation", 85);
        // Double-click goes straight to RestoreSelected, bypassing the button's Enabled state, so
        // that method repeats the same checks.
        _versionsList.SelectedIndexChanged += (_, _) => ShowSelectedPreview();
        _versionsList.DoubleClick += (_, _) => RestoreSelected();
        rightLayout.Controls.Add(_versionsList, 0, 1);

        rightLayout.Controls.Add(
            new Label
            {
                Text = "JSON preview",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 2);

        _previewTextBox.Dock = DockStyle.Fill;
        _previewTextBox.Multiline = true;
        _previewTextBox.ReadOnly = true;
        _previewTextBox.ScrollBars = ScrollBars.Both;
        _previewTextBox.WordWrap = false;
        _previewTextBox.Font = new Font("Consolas", 9f);
        rightLayout.Controls.Add(_previewTextBox, 0, 3);

        split.Panel2.Controls.Add(rightLayout);

        // The status label stretches in the first column; backup, export, restore, close and help
        // sit in fixed-width columns to its right.
        TableLayoutPanel bottomPanel = new()
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            ColumnCount = 6,
            Padding = new Padding(8, 7, 8, 7)
        };
        bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145f));
        bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115f));
        bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135f));
        bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95f));
        bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42f));

        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.AutoEllipsis = true;
        bottomPanel.Controls.Add(_statusLabel, 0, 0);

        _manualBackupButton.Text = "Backup current now";
        _manualBackupButton.Dock = DockStyle.Fill;
        _manualBackupButton.Click += (_, _) => CreateManualBackup();
        bottomPanel.Controls.Add(_manualBackupButton, 1, 0);

        _exportButton.Text = "Export copy...";
        _exportButton.Dock = DockStyle.Fill;
        _exportButton.Click += (_, _) => ExportSelectedVersion();
        bottomPanel.Controls.Add(_exportButton, 2, 0);

        _restoreButton.Text = "Restore selected";
        _restoreButton.Dock = DockStyle.Fill;
        _restoreButton.Click += (_, _) => RestoreSelected();
        bottomPanel.Controls.Add(_restoreButton, 3, 0);

        Button closeButton = new()
        {
            Text = "Close",
            Dock = DockStyle.Fill,
            DialogResult = DialogResult.Cancel
        };
        bottomPanel.Controls.Add(closeButton, 4, 0);

        // The Cancel DialogResult plus CancelButton lets both the button and the Esc key close the
        // dialog.
        CancelButton = closeButton;

        Button helpButton = new()
        {
            Text = "?",
            Dock = DockStyle.Fill,
            TabStop = false
        };
        helpButton.Click += (_, _) =>
            HtmlHelpService.ShowContext(this, HelpContextIds.OpeningTheRecoveryCenter);

        // F1 on the help button resolves to the same topic as clicking it.
        HtmlHelpService.SetContext(helpButton, HelpContextIds.OpeningTheRecoveryCenter);

        bottomPanel.Controls.Add(helpButton, 5, 0);

        // Fill is added before Top and Bottom for the same docking reason as the left panel.
        Controls.Add(split);
        Controls.Add(sourcePanel);
        Controls.Add(bottomPanel);
    }

    /// <summary>
    /// Rebuilds the records list and selects its first item, which triggers LoadVersions through
    /// the selection event.
    /// </summary>
    private void LoadRecords(IEnumerable<string> startupFailurePaths)
    {
        _recordsList.BeginUpdate();

        try
        {
            _recordsList.Items.Clear();
            // Shared with AddRecord to skip repeats. A failure path that also has a history is
            // listed once, keeping its failure state.
            HashSet<string> known = new(StringComparer.OrdinalIgnoreCase);

            foreach (string startupFailurePath in startupFailurePaths)
            {
                if (string.IsNullOrWhiteSpace(startupFailurePath))
                {
                    continue;
                }

                // A null versionCount makes AddRecord count the versions itself; the state
                // override applies only in failure mode.
                AddRecord(
                    Path.GetFullPath(startupFailurePath),
                    known,
                    stateOverride: _startupFailureMode
                        ? "Load failed"
                        : null);
            }

            IReadOnlyList<RecordHistoryInfo> histories =
                RecordVersionService.FindHistories(_repositoryRoots);

            foreach (RecordHistoryInfo history in histories)
            {
                // The history already carries its count, so no GetVersions call is made per
                // history.
                AddRecord(history.SourcePath, known, history.VersionCount);
            }
        }
        finally
        {
            // EndUpdate stays in finally, so the list repaints even if FindHistories throws.
            _recordsList.EndUpdate();
        }

        if (_recordsList.Items.Count > 0)
        {
            _recordsList.Items[0].Selected = true;
            _recordsList.Items[0].Focused = true;

            // This runs after the first-item selection, so it replaces whatever status
            // LoadVersions set for that record.
            if (_startupFailureMode && _startupFailurePaths.Length > 0)
            {
                _statusLabel.Text =
                    $"{_startupFailurePaths.Length:N0} record(s) failed during startup indexing. " +
                    "Select a record to inspect its current JSON and retained versions.";
            }
        }
        else
        {
            // With nothing listed, no selection event fires, so the path and versions are cleared
            // here.
            _statusLabel.Text =
                "No retained record history was found. Browse to a JSON record or create a backup from CalteMex.";
            _pathTextBox.Clear();
            _versionsList.Items.Clear();
        }
    }
    /// <summary>
    /// Appends one row unless the normalized path is already in known. Tag holds the full path,
    /// which SelectedRecordPath and BrowseRecord read back.
    /// </summary>
    private void AddRecord(
        string sourcePath,
        HashSet<string> known,
        int? versionCount = null,
        string? stateOverride = null)
    {
        sourcePath = Path.GetFullPath(sourcePath);

        // A false result from Add means a duplicate; the first row added for a path keeps its
        // count and state.
        if (!known.Add(sourcePath))
        {
            return;
        }

        // The current version is excluded; if GetVersions returns the current file plus three
        // snapshots, the Versions column shows "3".
        int count = versionCount ??
            RecordVersionService
                .GetVersions(sourcePath)
                .Count(static version => !version.IsCurrent);

        ListViewItem item = new(Path.GetFileName(sourcePath))
        {
            Tag = sourcePath,
            ToolTipText =
                ToolTipTextFormatter.Wrap(sourcePath, 72)
        };
        item.SubItems.Add(count.ToString("N0"));
        // An explicit state wins; otherwise the state reflects whether the record file exists
        // right now.
        item.SubItems.Add(
            stateOverride ??
            (File.Exists(sourcePath) ? "Available" : "Missing"));

        _recordsList.Items.Add(item);
    }

    /// <summary>
    /// Fills the versions list for the selected record and selects its first version, which
    /// triggers the preview.
    /// </summary>
    private void LoadVersions()
    {
        // With no selection, the path box and versions list keep their previous contents.
        if (_recordsList.SelectedItems.Count == 0 ||
            _recordsList.SelectedItems[0].Tag is not string sourcePath)
        {
            return;
        }

        _pathTextBox.Text = sourcePath;
        _versionsList.BeginUpdate();

        try
        {
            _versionsList.Items.Clear();

            // If GetVersions throws, its message goes to the status label and any rows already
            // added remain.
            foreach (RecordVersionInfo version in
                     RecordVersionService.GetVersions(sourcePath))
            {
                ListViewItem item = new(version.DisplayName)
                {
                    Tag = version,
                    ToolTipText =
                        ToolTipTextFormatter.Wrap(version.VersionPath, 72)
                };
                item.SubItems.Add(
                    version.CreatedUtc.ToLocalTime().ToString(
                        "yyyy-MM-dd HH:mm:ss"));
                item.SubItems.Add(FormatSize(version.SizeBytes));
                // Each row's Tag is the RecordVersionInfo itself, which SelectedVersion casts
                // back.
                item.SubItems.Add(version.IsValidJson ? "Valid" : "Damaged");
                _versionsList.Items.Add(item);
            }
        }
        catch (Exception exception)
        {
            _statusLabel.Text = exception.Message;
        }
        finally
        {
            _versionsList.EndUpdate();
        }

        // Selecting the first row triggers ShowSelectedPreview. In the empty case no event fires,
        // so the preview and status are reset here.
        if (_versionsList.Items.Count > 0)
        {
            _versionsList.Items[0].Selected = true;
            _versionsList.Items[0].Focused = true;
        }
        else
        {
            _previewTextBox.Clear();
            _statusLabel.Text = "No usable version is available for this record.";
        }

        // Needed in the empty case, where no version selection event recomputes the buttons.
        UpdateButtonStates();
    }

    /// <summary>
    /// Loads up to 100,000 characters of the selected version into the preview, sets the status and
    /// recomputes the buttons.
    /// </summary>
    private void ShowSelectedPreview()
    {
        _previewTextBox.Clear();

        RecordVersionInfo? version = SelectedVersion();
        if (version is null)
        {
            UpdateButtonStates();
            return;
        }

        try
        {
            using StreamReader reader =
                new(version.VersionPath, Encoding.UTF8, true);
            char[] buffer = new char[100_000];
            // ReadBlock keeps reading until the buffer is full or the stream ends, so read is
            // below 100,000 only when the whole file fit.
            int read = reader.ReadBlock(buffer, 0, buffer.Length);
            _previewTextBox.Text = new string(buffer, 0, read);

            // Any text left after the block means the file was longer than the buffer, so a
            // truncation marker is appended.
            if (!reader.EndOfStream)
            {
                _previewTextBox.AppendText(
                    Environment.NewLine + Environment.NewLine +
                    "[Preview truncated]");
            }

            _statusLabel.Text = version.IsValidJson
                ? $"Selected {version.Kind} from {version.CreatedUtc.ToLocalTime():g}."
                : "This version is damaged and cannot be restored.";
        }
        catch (Exception exception)
        {
            // Read failures appear in the preview itself, and the buttons are still recomputed
            // afterwards.
            _previewTextBox.Text =
                "The selected version could not be read." +
                Environment.NewLine +
                Environment.NewLine +
                exception.Message;
            _statusLabel.Text = "Preview failed.";
        }

        UpdateButtonStates();
    }

    /// <summary>
    /// Lets the user pick any file; a path already listed is selected, otherwise it is appended as
    /// a new row and selected.
    /// </summary>
    private void BrowseRecord()
    {
        using OpenFileDialog dialog = new()
        {
            Filter = "JSON records (*.json)|*.json|All files (*.*)|*.*",
            Title = "Select a CalteMex record"
        };

        if (_repositoryRoots.Length > 0 &&
            Directory.Exists(_repositoryRoots[0]))
        {
            dialog.InitialDirectory = _repositoryRoots[0];
        }

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        string selected = Path.GetFullPath(dialog.FileName);

        // Selecting an existing row fires LoadVersions, so no row is added.
        foreach (ListViewItem item in _recordsList.Items)
        {
            if (item.Tag is string path &&
                string.Equals(path, selected, StringComparison.OrdinalIgnoreCase))
            {
                item.Selected = true;
                item.Focused = true;
                item.EnsureVisible();
                return;
            }
        }

        // Rebuilds the duplicate set from the row Tags, because the set from LoadRecords was local
        // to that call.
        HashSet<string> known =
            _recordsList.Items
                .Cast<ListViewItem>()
                .Select(static item => item.Tag as string)
                .Where(static item => !string.IsNullOrWhiteSpace(item))
                .Select(static item => item!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        AddRecord(selected, known);
        // AddRecord appends, and the loop above showed the path is new, so the last row is the one
        // just added.
        ListViewItem added = _recordsList.Items[_recordsList.Items.Count - 1];
        added.Selected = true;
        added.Focused = true;
        added.EnsureVisible();
    }

    /// <summary>
    /// Snapshots the selected record's current file after the host confirms through
    /// RestoreStarting, then refreshes that record's row and versions.
    /// </summary>
    private void CreateManualBackup()
    {
        string? sourcePath = SelectedRecordPath();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        RecordRestoreStartingEventArgs creationEvent = new(sourcePath);
        RestoreStarting?.Invoke(this, creationEvent);

        if (creationEvent.Cancel)
        {
            _statusLabel.Text =
                "Backup cancelled because the open record could not be saved safely.";
            return;
        }

        try
        {
            // On success the row count is recomputed and the versions list reloads, so the new
            // snapshot appears.
            RecordVersionInfo created = RecordVersionService.CreateManualSnapshot(
                sourcePath,
                "Manual backup");

            _statusLabel.Text = $"Manual backup created: {created.CreatedUtc.ToLocalTime():g}.";
            RefreshSelected();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "The manual backup could not be created." +
                Environment.NewLine +
                Environment.NewLine +
                exception.Message,
                "Record backup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The guard matches the restore button's enable rule, because double-click reaches this method
    /// directly.
    /// </summary>
    private void RestoreSelected()
    {
        RecordVersionInfo? version = SelectedVersion();
        if (version is null ||
            version.IsCurrent ||
            !version.IsValidJson)
        {
            return;
        }

        DialogResult confirmation = MessageBox.Show(
            this,
            "Restore the selected version?" +
            Environment.NewLine +
            Environment.NewLine +
            "Record: " + version.SourcePath +
            Environment.NewLine +
            "Version: " + version.Kind +
            Environment.NewLine +
            $"Date: {version.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}" +
            Environment.NewLine +
            Environment.NewLine +
            "CalteMex will automatically retain the current record as a 'Before restore' backup.",
            "Restore record version",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (confirmation != DialogResult.Yes)
        {
            return;
        }

        RecordRestoreStartingEventArgs restoreEvent = new(version.SourcePath);
        RestoreStarting?.Invoke(this, restoreEvent);

        if (restoreEvent.Cancel)
        {
            _statusLabel.Text =
                "Restore cancelled because the open record could not be prepared safely.";
            return;
        }

        try
        {
            RecordVersionService.RestoreVersion(version);
            RestoredPath = version.SourcePath;
            _statusLabel.Text = "Restored " + version.Kind + ". The record on disk is valid JSON.";
            RefreshSelected();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "The record version could not be restored." +
                Environment.NewLine +
                Environment.NewLine +
                exception.Message,
                "Restore record version",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Returning here means RestoreCompleted is not raised and RestoredPath keeps its old
            // value after a failed restore.
            return;
        }

        // Kept in its own try so a failing handler cannot be mistaken for a failed restore; the
        // file on disk is already replaced.
        try
        {
            RestoreCompleted?.Invoke(
                this,
                new RecordRestoredEventArgs(version.SourcePath));
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "The record was restored on disk, but an open editor could not be refreshed automatically." +
                Environment.NewLine +
                Environment.NewLine +
                exception.Message +
                Environment.NewLine +
                Environment.NewLine +
                "Close and reopen the record to display the restored information.",
                "Restore record version",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        // This is shown after every successful restore, including when the handler warning above
        // was displayed.
        MessageBox.Show(
            this,
            "The selected version was restored successfully." +
            Environment.NewLine +
            Environment.NewLine +
            "Open CalteMex views of this record were refreshed from the recovered file.",
            "Restore record version",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Copies the selected version's file to a user-chosen path without changing the record or its
    /// history.
    /// </summary>
    private void ExportSelectedVersion()
    {
        RecordVersionInfo? version = SelectedVersion();
        if (version is null || !File.Exists(version.VersionPath))
        {
            return;
        }

        using SaveFileDialog dialog = new()
        {
            Filter = "JSON file (*.json)|*.json|All files (*.*)|*.*",
            FileName =
                Path.GetFileNameWithoutExtension(version.SourcePath) +
                "_Recovered.json",
            Title = "Export a copy of the selected record version"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Overwriting is allowed because the save dialog has already let the user choose an
            // existing file.
            File.Copy(version.VersionPath, dialog.FileName, overwrite: true);
            _statusLabel.Text = "Exported a copy to " + dialog.FileName + ".";
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "The selected version could not be exported." +
                Environment.NewLine +
                Environment.NewLine +
                exception.Message,
                "Export record version",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// After a backup or restore, recounts the selected record's versions and rechecks its file,
    /// then reloads its versions list.
    /// </summary>
    private void RefreshSelected()
    {
        string? sourcePath = SelectedRecordPath();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        if (_recordsList.SelectedItems.Count > 0)
        {
            ListViewItem item = _recordsList.SelectedItems[0];
            int count = RecordVersionService
                .GetVersions(sourcePath)
                .Count(static version => !version.IsCurrent);
            item.SubItems[1].Text = count.ToString("N0");
            item.SubItems[2].Text = File.Exists(sourcePath) ? "Available" : "Missing";
        }

        // LoadVersions reselects the first version, which refreshes the preview and button states.
        LoadVersions();
    }

    private string? SelectedRecordPath()
    {
        // Returns null when nothing is selected or the Tag is not a string.
        return _recordsList.SelectedItems.Count > 0
            ? _recordsList.SelectedItems[0].Tag as string
            : null;
    }

    private RecordVersionInfo? SelectedVersion()
    {
        return _versionsList.SelectedItems.Count > 0
            ? _versionsList.SelectedItems[0].Tag as RecordVersionInfo
            : null;
    }

    /// <summary>
    /// Restore requires a valid, non-current version. Export requires the version file to exist,
    /// and backup requires the record file itself to exist.
    /// </summary>
    private void UpdateButtonStates()
    {
        RecordVersionInfo? version = SelectedVersion();
        string? sourcePath = SelectedRecordPath();

        _restoreButton.Enabled =
            version is not null &&
            !version.IsCurrent &&
            version.IsValidJson;
        _exportButton.Enabled =
            version is not null &&
            File.Exists(version.VersionPath);
        _manualBackupButton.Enabled =
            !string.IsNullOrWhiteSpace(sourcePath) &&
            File.Exists(sourcePath);
    }

    /// <summary>
    /// Uses 1024-based units: 1023 gives "1023 B", 1536 gives "1.5 KB" and 3145728 gives "3.0 MB",
    /// with the current culture's separators.
    /// </summary>
    private static string FormatSize(long sizeBytes)
    {
        if (sizeBytes < 1024)
        {
            return $"{sizeBytes} B";
        }

        if (sizeBytes < 1024 * 1024)
        {
            return $"{sizeBytes / 1024d:N1} KB";
        }

        return $"{sizeBytes / (1024d * 1024d):N1} MB";
    }
}
