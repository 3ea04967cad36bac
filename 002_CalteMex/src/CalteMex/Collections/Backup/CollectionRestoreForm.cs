/*
 * Runs a modal dialog that restores a collection backup. The user picks a file, which the
 * validator inspects. The backup is then restored either as a new collection in a fresh folder or
 * over an existing catalog entry. `InspectBackup` stores the validation result that gates the
 * Start button. `RunAsync` validates the inputs, consults the optional veto callbacks, and awaits
 * the restore service with a `Progress` reporter feeding `ReportProgress`. On success it records
 * the result properties and syncs `_context` with the catalog's active collection. `_running` and
 * `_cancellation` are shared by `RunAsync`, the Cancel/Close button and the closing handler, and
 * `SetBusy` is the only place that flips `_running`.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Help.WinForms;
using CalteMex.Storage;
using CalteMex.UI;

namespace CalteMex.Collections.Backup;

/// <summary>
/// The four public result properties are written only on the success path of `RunAsync`; after a
/// cancelled or failed run they keep their defaults of false and null.
/// </summary>
public sealed class CollectionRestoreForm : Form
{
    private readonly CollectionCatalog _catalog;
    private readonly CollectionContext _context;
    private readonly CollectionBackupValidator _validator;
    private readonly CollectionRestoreService _restoreService;
    /// <summary>
    /// Optional veto hook called with a short reason before a restore that would select the new
    /// collection; returning false aborts before any restore work or UI lock.
    /// </summary>
    private readonly Func<string, bool>? _prepareForActiveCollectionChange;
    /// <summary>
    /// Optional veto hook given the target collection before a replacement; returning false aborts
    /// the same way, after the user has already confirmed.
    /// </summary>
    private readonly Func<CollectionDefinition, bool>? _prepareForReplacement;

    private readonly TextBox _backupFileTextBox = new();
    private readonly Label _backupSummaryLabel = new();
    private readonly RadioButton _restoreAsNewRadio = new();
    private readonly RadioButton _replaceExistingRadio = new();

    private readonly Panel _newCollectionPanel = new();
    private readonly TextBox _newNameTextBox = new();
    private readonly TextBox _newCodeTextBox = new();
    private readonly TextBox _destinationTextBox = new();
    private readonly CheckBox _selectAfterRestoreCheckBox = new();

    private readonly Panel _replacePanel = new();
    private readonly ComboBox _targetCollectionComboBox = new();
    private readonly CheckBox _restoreMetadataCheckBox = new();

    private readonly Label _phaseLabel = new();
    private readonly Label _detailLabel = new();
    private readonly Label _timeLabel = new();
    private readonly ProgressBar _progressBar = new();
    private readonly Button _startButton = new();
    private readonly Button _cancelButton = new();

    /// <summary>
    /// Latest validation result. Start can be enabled only while it is valid, and both `RunAsync`
    /// and `SetBusy` re-check `IsValid`; it is reset to null when inspection throws.
    /// </summary>
    private CollectionBackupValidationResult? _inspection;
    /// <summary>
    /// Exists only while a restore runs: created in `RunAsync` and disposed and nulled in its
    /// finally block, so the `?.Cancel()` calls do nothing when idle.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Feeds the elapsed and remaining time in `ReportProgress`; after a run it is stopped but not
    /// cleared.
    /// </summary>
    private Stopwatch? _stopwatch;
    /// <summary>
    /// Changed only through `SetBusy`; it decides whether the Cancel/Close button cancels or
    /// closes, and whether `OnFormClosing` blocks closing.
    /// </summary>
    private bool _running;

    public CollectionRestoreForm(
        CollectionCatalog catalog,
        ICollectionCatalogStore store,
        CollectionContext context,
        CollectionDefinition? preferredReplacementTarget = null,
        Func<string, bool>? prepareForActiveCollectionChange = null,
        Func<CollectionDefinition, bool>? prepareForReplacement = null,
        CollectionBackupValidator? validator = null,
        CollectionRestoreService? restoreService = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        // `store` is only null-checked and otherwise used just to build the default restore
        // service, so it is ignored when a `restoreService` is supplied.
        ArgumentNullException.ThrowIfNull(store);
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // When both defaults are used, the same validator instance does the dialog's inspection
        // and the service's checks.
        _validator = validator ?? new CollectionBackupValidator();
        _restoreService = restoreService ?? new CollectionRestoreService(store, _validator, null, null);
        _prepareForActiveCollectionChange = prepareForActiveCollectionChange;
        _prepareForReplacement = prepareForReplacement;

        Text = "Restore Collection";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(900, 700);
        Size = new Size(980, 800);
        Font = new Font("Segoe UI", 9F);
        ShowIcon = false;
        KeyPreview = true;
        HtmlHelpService.SetContext(this, HelpContextIds.RestoringAsANewCollection);

        // `BuildUi` must run first because `LoadTargetCollection` fills the combo box it creates
        // and `UpdateModeVisibility` toggles its panels.
        BuildUi();
        LoadTargetCollection(preferredReplacementTarget?.Id);
        UpdateModeVisibility();
        // Hooked last, so the handler can block closing while a restore is running.
        FormClosing += OnFormClosing;
    }

    public bool OperationSucceeded { get; private set; }

    /// <summary>
    /// Set true on every successful restore or replacement, whichever mode ran.
    /// </summary>
    public bool RegistryChanged { get; private set; }

    public bool ActiveCollectionChanged { get; private set; }

    public CollectionRestoreResult? Result { get; private set; }

    private void BuildUi()
    {
        // The rows, top to bottom, are: title, file picker, summary, mode radios, new-collection
        // panel, replace panel, phase, detail, progress with time, and footer. Column 0 is a fixed
        // 150 px label column, column 1 stretches, and column 2 sizes to its buttons.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14),
            ColumnCount = 3,
            RowCount = 10,
            AutoScroll = true
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Controls.Add(root);

        var title = new Label
        {
            AutoSize = true,
            Font = new Font(Font.FontFamily, 13F, FontStyle.Bold),
            Text = "Restore a CalteMex Collection",
            Margin = new Padding(0, 0, 0, 12)
        };
        root.Controls.Add(title, 0, 0);
        root.SetColumnSpan(title, 3);

        root.Controls.Add(CreateLabel("Backup file"), 0, 1);
        _backupFileTextBox.Dock = DockStyle.Fill;
        _backupFileTextBox.ReadOnly = true;
        root.Controls.Add(_backupFileTextBox, 1, 1);
        var browseButton = new Button { Text = "Browse...", AutoSize = true };
        browseButton.Click += (_, _) => BrowseForBackup();
        root.Controls.Add(browseButton, 2, 1);

        _backupSummaryLabel.AutoSize = true;
        _backupSummaryLabel.MaximumSize = new Size(820, 100);
        _backupSummaryLabel.ForeColor = SystemColors.GrayText;
        // The placeholder names one extension, but the browse filter also offers .zip and all
        // files; the validator decides what is acceptable.
        _backupSummaryLabel.Text = "Select a .fossilbackup file to inspect it.";
        _backupSummaryLabel.Margin = new Padding(0, 8, 0, 12);
        root.Controls.Add(_backupSummaryLabel, 0, 2);
        root.SetColumnSpan(_backupSummaryLabel, 3);

        var modePanel = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };

        _restoreAsNewRadio.AutoSize = true;
        _restoreAsNewRadio.Text = "Restore as a new collection (recommended)";
        _restoreAsNewRadio.Checked = true;
        // The handler is attached after `Checked` is set, so the initial default does not trigger
        // `UpdateModeVisibility`; the constructor calls it explicitly.
        _restoreAsNewRadio.CheckedChanged += (_, _) => UpdateModeVisibility();

        _replaceExistingRadio.AutoSize = true;
        _replaceExistingRadio.Text = "Replace an existing collection (advanced)";
        _replaceExistingRadio.Margin = new Padding(24, 3, 3, 3);
        _replaceExistingRadio.CheckedChanged += (_, _) => UpdateModeVisibility();

        modePanel.Controls.Add(_restoreAsNewRadio);
        modePanel.Controls.Add(_replaceExistingRadio);
        root.Controls.Add(modePanel, 0, 3);
        root.SetColumnSpan(modePanel, 3);

        BuildNewCollectionPanel();
        root.Controls.Add(_newCollectionPanel, 0, 4);
        root.SetColumnSpan(_newCollectionPanel, 3);

        BuildReplacePanel();
        root.Controls.Add(_replacePanel, 0, 5);
        root.SetColumnSpan(_replacePanel, 3);

        _phaseLabel.AutoSize = true;
        _phaseLabel.Font = new Font(Font, FontStyle.Bold);
        _phaseLabel.Text = "Ready";
        _phaseLabel.Margin = new Padding(0, 12, 0, 4);
        root.Controls.Add(_phaseLabel, 0, 6);
        root.SetColumnSpan(_phaseLabel, 3);

        _detailLabel.AutoSize = true;
        _detailLabel.MaximumSize = new Size(850, 60);
        _detailLabel.Text = "Select and inspect a backup before restoring.";
        root.Controls.Add(_detailLabel, 0, 7);
        root.SetColumnSpan(_detailLabel, 3);

        _progressBar.Dock = DockStyle.Fill;
        // A scale of 1000 gives tenth-of-a-percent resolution; `ReportProgress` multiplies the
        // percentage by 10 to fit it.
        _progressBar.Maximum = 1000;
        root.Controls.Add(_progressBar, 0, 8);
        root.SetColumnSpan(_progressBar, 2);

        _timeLabel.AutoSize = true;
        _timeLabel.Anchor = AnchorStyles.Right;
        root.Controls.Add(_timeLabel, 2, 8);

        var footer = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 16, 0, 0)
        };

        _startButton.Text = "Start Restore";
        _startButton.AutoSize = true;
        _startButton.Enabled = false;
        // This is an async void handler, so `RunAsync` catches its own exceptions, and its
        // `_running` guard blocks a second start while one is pending.
        _startButton.Click += async (_, _) => await RunAsync();

        _cancelButton.Text = "Close";
        _cancelButton.AutoSize = true;
        _cancelButton.Click += (_, _) =>
        {
            // One button serves both roles; `SetBusy` swaps its caption between "Cancel" and
            // "Close" to match.
            if (_running) _cancellation?.Cancel();
            else Close();
        };

        var helpButton = CreateHelpButton("Restore Collection help");
        // The footer flows right to left, so the first control added sits rightmost: Close on the
        // far right, then Start, then the help button.
        footer.Controls.Add(_cancelButton);
        footer.Controls.Add(_startButton);
        footer.Controls.Add(helpButton);
        root.Controls.Add(footer, 0, 9);
        root.SetColumnSpan(footer, 3);

        // Enter clicks Start and Esc clicks `_cancelButton`, so Esc during a restore requests
        // cancellation through the same handler.
        AcceptButton = _startButton;
        CancelButton = _cancelButton;
    }

    private Button CreateHelpButton(string description)
    {
        var button = new Button
        {
            AutoSize = false,
            Size = new Size(38, 30),
            Text = "?",
            TabStop = false,
            AccessibleName = description,
            AccessibleDescription = "Open contextual help for this form."
        };
        // The help context is resolved at click time, so the button follows whichever restore mode
        // is currently selected.
        button.Click += (_, _) => HtmlHelpService.ShowContext(this, CurrentHelpContext());

        var toolTip = new ToolTip();
        toolTip.SetToolTip(button, ToolTipTextFormatter.Wrap(description, 72));
        // The tooltip is not owned by a container, so it is disposed together with the button.
        button.Disposed += (_, _) => toolTip.Dispose();

        HtmlHelpService.SetContext(button, HelpContextIds.RestoringAsANewCollection);
        return button;
    }

    private int CurrentHelpContext()
    {
        // Maps the selected radio to a help topic; anything other than Replace falls back to the
        // restore-as-new topic.
        return _replaceExistingRadio.Checked ? HelpContextIds.ReplacingAnExistingCollection : HelpContextIds.RestoringAsANewCollection;
    }

    private void BuildNewCollectionPanel()
    {
        _newCollectionPanel.Dock = DockStyle.Top;
        _newCollectionPanel.AutoSize = true;

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 4,
            Padding = new Padding(12),
            BackColor = SystemColors.ControlLight
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _newCollectionPanel.Controls.Add(panel);

        panel.Controls.Add(CreateLabel("Collection name"), 0, 0);
        _newNameTextBox.Dock = DockStyle.Fill;
        panel.Controls.Add(_newNameTextBox, 1, 0);
        panel.SetColumnSpan(_newNameTextBox, 2);

        panel.Controls.Add(CreateLabel("Collection code"), 0, 1);
        _newCodeTextBox.Dock = DockStyle.Fill;
        panel.Controls.Add(_newCodeTextBox, 1, 1);
        panel.SetColumnSpan(_newCodeTextBox, 2);

        panel.Controls.Add(CreateLabel("New data folder"), 0, 2);
        _destinationTextBox.Dock = DockStyle.Fill;
        panel.Controls.Add(_destinationTextBox, 1, 2);
        var chooseButton = new Button { Text = "Choose parent...", AutoSize = true };
        chooseButton.Click += (_, _) => ChooseParentFolder();
        panel.Controls.Add(chooseButton, 2, 2);

        _selectAfterRestoreCheckBox.AutoSize = true;
        _selectAfterRestoreCheckBox.Checked = true;
        _selectAfterRestoreCheckBox.Text = "Select the restored collection when complete";
        // An empty placeholder in column 0 lines the checkbox up with the input column.
        panel.Controls.Add(new Label(), 0, 3);
        panel.Controls.Add(_selectAfterRestoreCheckBox, 1, 3);
        panel.SetColumnSpan(_selectAfterRestoreCheckBox, 2);
    }

    private void BuildReplacePanel()
    {
        _replacePanel.Dock = DockStyle.Top;
        _replacePanel.AutoSize = true;

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(12),
            BackColor = SystemColors.ControlLight
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _replacePanel.Controls.Add(panel);

        var warning = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            ForeColor = Color.DarkRed,
            Text = "CalteMex will create and verify a safety backup, restore into a staging folder, and roll back automatically if replacement fails."
        };
        panel.Controls.Add(warning, 0, 0);
        panel.SetColumnSpan(warning, 2);

        panel.Controls.Add(CreateLabel("Collection to replace"), 0, 1);
        _targetCollectionComboBox.Dock = DockStyle.Fill;
        // A drop-down list lets the user pick only catalog entries, and `RunAsync` casts
        // `SelectedItem` back to `CollectionDefinition`.
        _targetCollectionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        panel.Controls.Add(_targetCollectionComboBox, 1, 1);

        _restoreMetadataCheckBox.AutoSize = true;
        _restoreMetadataCheckBox.Checked = true;
        _restoreMetadataCheckBox.Text = "Restore collection metadata from the backup";
        panel.Controls.Add(new Label(), 0, 2);
        panel.Controls.Add(_restoreMetadataCheckBox, 1, 2);
    }

    private void BrowseForBackup()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Open CalteMex collection backup",
            Filter = "CalteMex collection backup (*.fossilbackup)|*.fossilbackup|ZIP archives (*.zip)|*.zip|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(CalteMexStoragePaths.BackupRoot)
                ? CalteMexStoragePaths.BackupRoot
                : string.Empty,
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        InspectBackup(dialog.FileName);
    }

    private void InspectBackup(string filePath)
    {
        try
        {
            // A validator exception is handled by the catch block below; a normal invalid result
            // is handled in place.
            _inspection = _validator.Inspect(filePath);
            if (!_inspection.IsValid)
            {
                // The path is shown even for an invalid file so the user sees which file failed,
                // while `_inspection` keeps the invalid result that stops `RunAsync`.
                _backupFileTextBox.Text = filePath;
                _backupSummaryLabel.ForeColor = Color.DarkRed;
                _backupSummaryLabel.Text = "Invalid backup:" + Environment.NewLine +
                                            string.Join(Environment.NewLine, _inspection.Errors);
                _startButton.Enabled = false;
                return;
            }

            _backupFileTextBox.Text = filePath;
            // The code assumes `Manifest` and `Collection` are populated whenever `IsValid` is
            // true.
            var manifest = _inspection.Manifest!;
            var collection = _inspection.Collection!;
            _backupSummaryLabel.ForeColor = SystemColors.ControlText;
            _backupSummaryLabel.Text =
                $"Collection: {collection.DisplayName} ({collection.CollectionCode}){Environment.NewLine}" +
                $"Created: {manifest.CreatedUtc.ToLocalTime():g} — " +
                $"Files: {manifest.FileCount:N0} — Size: {FormatBytes(manifest.TotalUncompressedBytes)} — " +
                $"Format: {manifest.BackupFormatVersion}";
            // Each successful inspection overwrites whatever the user typed. For example, a backup
            // of "Ammonites" proposes "Ammonites (Restored)" with the backup's code, and
            // `UpdateDestinationPath` derives the folder from that new name.
            _newNameTextBox.Text = collection.DisplayName + " (Restored)";
            _newCodeTextBox.Text = collection.CollectionCode;
            UpdateDestinationPath();
            _startButton.Enabled = true;
            _phaseLabel.Text = "Backup inspected";
            _detailLabel.Text = "Full checksums will be verified before any files are restored.";
        }
        catch (Exception ex)
        {
            _inspection = null;
            _startButton.Enabled = false;
            ShowError("The backup could not be inspected.", ex);
        }
    }

    private async Task RunAsync()
    {
        // Rejects re-entry and invalid or missing inspections, which also covers Start being
        // triggered through the Enter key.
        if (_running || _inspection?.IsValid != true) return;

        var replacing = _replaceExistingRadio.Checked;
        // The combo selection is read only in replace mode; in new-collection mode `target` stays
        // null and the `target!` uses below are never reached.
        var target = replacing
            ? _targetCollectionComboBox.SelectedItem as CollectionDefinition
            : null;

        if (replacing)
        {
            if (target is null)
            {
                MessageBox.Show(this, "Select a collection to replace.", "Restore Collection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The default button is No, so pressing Enter on this prompt does not confirm the
            // replacement.
            if (MessageBox.Show(
                    this,
                    $"Replace all data in '{target.DisplayName}' with the selected backup?{Environment.NewLine}{Environment.NewLine}" +
                    "An automatic safety backup will be created first.",
                    "Confirm Collection Replacement",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // Every early return in this method happens before `SetBusy`, so a veto leaves the
            // dialog's state unchanged.
            if (_prepareForReplacement is not null && !_prepareForReplacement(target))
            {
                return;
            }
        }
        else
        {
            // Only name and destination are required; the code is passed through after `Trim`,
            // even if empty.
            if (string.IsNullOrWhiteSpace(_newNameTextBox.Text) ||
                string.IsNullOrWhiteSpace(_destinationTextBox.Text))
            {
                MessageBox.Show(this, "Enter a collection name and a new destination folder.", "Restore Collection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The active-collection hook is consulted only when the restored collection would be
            // selected.
            if (_selectAfterRestoreCheckBox.Checked &&
                _prepareForActiveCollectionChange is not null &&
                !_prepareForActiveCollectionChange("selecting the restored collection"))
            {
                return;
            }
        }

        // Captured before the service runs so `ActiveCollectionChanged` can compare before and
        // after.
        var previousActiveCollectionId = _catalog.ActiveCollectionId;
        SetBusy(true);
        _cancellation = new CancellationTokenSource();
        _stopwatch = Stopwatch.StartNew();
        // `Progress<T>` captures the UI synchronization context here, so `ReportProgress` runs on
        // the UI thread and can update controls directly.
        var progress = new Progress<CollectionOperationProgress>(ReportProgress);

        try
        {
            // Options carry fields for both modes, so values from the hidden panel are passed as
            // well and the service picks what applies.
            var restoreOptions = new CollectionRestoreOptions
            {
                CollectionName = _newNameTextBox.Text.Trim(),
                CollectionCode = _newCodeTextBox.Text.Trim(),
                SelectAfterRestore = _selectAfterRestoreCheckBox.Checked,
                RestoreCollectionMetadata = _restoreMetadataCheckBox.Checked
            };

            CollectionRestoreResult result = replacing
                ? await _restoreService.ReplaceExistingAsync(
                    _backupFileTextBox.Text,
                    target!,
                    _catalog,
                    restoreOptions,
                    progress,
                    _cancellation.Token)
                : await _restoreService.RestoreAsNewAsync(
                    _backupFileTextBox.Text,
                    _destinationTextBox.Text,
                    _catalog,
                    restoreOptions,
                    progress,
                    _cancellation.Token);

            Result = result;
            OperationSucceeded = true;
            RegistryChanged = true;
            // True either when the catalog's active id changed, or when the replaced collection
            // was the active one. For example, replacing the active collection A keeps the id
            // equal, but the second test makes this true.
            ActiveCollectionChanged =
                previousActiveCollectionId != _catalog.ActiveCollectionId ||
                (replacing && target!.Id == previousActiveCollectionId);
            // Pushes the catalog's active collection into `_context`, or clears the context when
            // the catalog has none.
            RefreshCoordinatorSelection();
            _phaseLabel.Text = replacing ? "Collection replaced" : "Collection restored";
            _detailLabel.Text = Result.RestoredCollection.DisplayName + Environment.NewLine + Result.DestinationFolder;
            // Fills the bar even if the last reported percentage was below 100.
            _progressBar.Value = _progressBar.Maximum;

            var safety = string.IsNullOrWhiteSpace(Result.SafetyBackupFilePath)
                ? string.Empty
                : Environment.NewLine + Environment.NewLine + "Safety backup:" + Environment.NewLine + Result.SafetyBackupFilePath;
            // The dialog lists at most the first five warnings, while the count shows the total.
            var warnings = Result.Warnings.Count == 0
                ? string.Empty
                : Environment.NewLine + Environment.NewLine + $"Warnings: {Result.Warnings.Count}" + Environment.NewLine +
                  string.Join(Environment.NewLine, Result.Warnings.Take(5));

            MessageBox.Show(
                this,
                (replacing ? "The collection was replaced successfully." : "The collection was restored and registered successfully.") + safety + warnings,
                "Restore Completed",
                MessageBoxButtons.OK,
                Result.Warnings.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (OperationCanceledException)
        {
            // Cancellation surfaces as `OperationCanceledException` and is reported as a status,
            // not an error; the result properties keep their defaults.
            _phaseLabel.Text = "Restore cancelled";
            _detailLabel.Text = "Temporary restore files were removed. Existing collection data was preserved.";
        }
        catch (Exception ex)
        {
            // Any other failure leaves the result properties untouched and shows the exception
            // message.
            _phaseLabel.Text = "Restore failed";
            ShowError("The collection restore could not be completed.", ex);
        }
        finally
        {
            _stopwatch?.Stop();
            // The token source is disposed and nulled before `SetBusy(false)`, so later
            // Cancel/Close clicks and closing requests see no running operation.
            _cancellation?.Dispose();
            _cancellation = null;
            // After a success `OperationSucceeded` is true, so `SetBusy` leaves Start disabled and
            // the dialog cannot run a second restore.
            SetBusy(false);
        }
    }

    private void RefreshCoordinatorSelection()
    {
        var activeCollection = _catalog.ActiveCollection;
        if (activeCollection is null)
        {
            _context.ClearActiveCollection();
            return;
        }

        _context.SelectCollection(activeCollection);
    }

    private void LoadTargetCollection(Guid? preferredId)
    {
        _targetCollectionComboBox.Items.Clear();
        // Entries are sorted by display name using a case-insensitive comparison in the current
        // culture.
        foreach (var collection in _catalog.Collections.OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            _targetCollectionComboBox.Items.Add(collection);
        }

        // With an empty catalog nothing is selected, so replace mode stops at the "Select a
        // collection to replace" prompt.
        if (_targetCollectionComboBox.Items.Count == 0) return;

        // Falls back to the first entry when no preferred id is given or it is not found in the
        // catalog.
        var selectedIndex = 0;
        if (preferredId.HasValue)
        {
            for (var index = 0; index < _targetCollectionComboBox.Items.Count; index++)
            {
                if (_targetCollectionComboBox.Items[index] is CollectionDefinition collection &&
                    collection.Id == preferredId.Value)
                {
                    selectedIndex = index;
                    break;
                }
            }
        }

        _targetCollectionComboBox.SelectedIndex = selectedIndex;
    }

    private void UpdateModeVisibility()
    {
        // Both radios raise `CheckedChanged` on a toggle, so this runs twice per switch; it
        // depends only on the current state, so repeated runs are harmless.
        _newCollectionPanel.Visible = _restoreAsNewRadio.Checked;
        _replacePanel.Visible = _replaceExistingRadio.Checked;
        var helpContext = CurrentHelpContext();
        // The form-level help topic follows the mode, while the per-control topics below stay
        // fixed to their own mode.
        HtmlHelpService.SetContext(this, helpContext);
        HtmlHelpService.SetContext(_restoreAsNewRadio, HelpContextIds.RestoringAsANewCollection);
        HtmlHelpService.SetContext(_newCollectionPanel, HelpContextIds.RestoringAsANewCollection);
        HtmlHelpService.SetContext(_replaceExistingRadio, HelpContextIds.ReplacingAnExistingCollection);
        HtmlHelpService.SetContext(_replacePanel, HelpContextIds.ReplacingAnExistingCollection);
    }

    private void ChooseParentFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select the parent folder where the restored collection will be created",
            ShowNewFolderButton = true,
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(CalteMexStoragePaths.CollectionsRoot)
                ? CalteMexStoragePaths.CollectionsRoot
                : string.Empty
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Uses the chosen parent with the current name; changing the name later does not
            // update the destination text.
            var name = CollectionBackupHistoryLogger.Sanitize(string.IsNullOrWhiteSpace(_newNameTextBox.Text)
                ? "RestoredCollection"
                : _newNameTextBox.Text);
            _destinationTextBox.Text = CreateUniqueFolderPath(dialog.SelectedPath, name);
        }
    }

    /// <summary>
    /// Same naming rule as `ChooseParentFolder`, but always under the collections root; it is
    /// called from `InspectBackup`.
    /// </summary>
    private void UpdateDestinationPath()
    {
        var root = CalteMexStoragePaths.CollectionsRoot;
        var name = CollectionBackupHistoryLogger.Sanitize(string.IsNullOrWhiteSpace(_newNameTextBox.Text)
            ? "RestoredCollection"
            : _newNameTextBox.Text);
        _destinationTextBox.Text = CreateUniqueFolderPath(root, name);
    }

    /// <summary>
    /// Appends `_2`, `_3`, and so on until neither a folder nor a file has that name. For example,
    /// if "parent/Foo" and "parent/Foo_2" exist, the result is "parent/Foo_3".
    /// </summary>
    private static string CreateUniqueFolderPath(string parent, string name)
    {
        var path = Path.Combine(parent, name);
        var suffix = 2;
        while (Directory.Exists(path) || File.Exists(path))
        {
            path = Path.Combine(parent, $"{name}_{suffix++}");
        }

        return path;
    }

    private void ReportProgress(CollectionOperationProgress progress)
    {
        _phaseLabel.Text = progress.Message;
        // The current file name is shown above the counts only when the service reports one.
        _detailLabel.Text = string.IsNullOrWhiteSpace(progress.CurrentFile)
            ? $"Files: {progress.FilesProcessed:N0} / {progress.TotalFiles:N0}"
            : $"{progress.CurrentFile}{Environment.NewLine}Files: {progress.FilesProcessed:N0} / {progress.TotalFiles:N0}";
        // Treats `Percent` as 0–100 on the 1000-step bar. For example, 37.46 becomes 374.6 and
        // rounds to 375; the clamp keeps out-of-range reports from throwing.
        _progressBar.Value = Math.Clamp((int)Math.Round(progress.Percent * 10), 0, 1000);

        var elapsed = _stopwatch?.Elapsed ?? TimeSpan.Zero;
        var remaining = string.Empty;
        // The estimate is shown only strictly between 0.5% and 100%, which avoids dividing by a
        // near-zero percentage. For example, 20 s elapsed at 25% gives 20 × 75 / 25 = 60 s, shown
        // as "1:00".
        if (progress.Percent > 0.5 && progress.Percent < 100)
        {
            var totalSeconds = elapsed.TotalSeconds * (100 - progress.Percent) / progress.Percent;
            remaining = " — remaining " + FormatTime(TimeSpan.FromSeconds(totalSeconds));
        }

        _timeLabel.Text = "Elapsed " + FormatTime(elapsed) + remaining;
    }

    private void SetBusy(bool busy)
    {
        _running = busy;
        _backupFileTextBox.Enabled = !busy;
        _restoreAsNewRadio.Enabled = !busy;
        _replaceExistingRadio.Enabled = !busy;
        _newCollectionPanel.Enabled = !busy;
        _replacePanel.Enabled = !busy;
        // Start is enabled only when idle, with no earlier success, and with a valid inspection.
        _startButton.Enabled = !busy && !OperationSucceeded && _inspection?.IsValid == true;
        _cancelButton.Text = busy ? "Cancel" : "Close";
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_running) return;
        var result = MessageBox.Show(this, "Cancel the restore operation?", "Restore In Progress",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (result == DialogResult.Yes) _cancellation?.Cancel();
        // Closing is always blocked while running. Answering Yes only requests cancellation, and
        // the user can close once `RunAsync` has finished.
        e.Cancel = true;
    }

    private static Label CreateLabel(string text) => new()
    {
        AutoSize = true,
        Text = text,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 6, 8, 6)
    };

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unitIndex = 0;
        // Divides by 1024 until the value is under 1024 or the largest unit is reached. For
        // example, 1536 bytes gives "1.5 KB"; values beyond the last step stay in TB.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }

    private static string FormatTime(TimeSpan value)
    {
        // For example, 75 s formats as "1:15" and 3725 s as "1:02:05".
        return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
    }

    private void ShowError(string message, Exception exception)
    {
        // Only the top exception's message is shown, without inner exceptions or a stack trace.
        MessageBox.Show(this,
            message + Environment.NewLine + Environment.NewLine + exception.Message,
            "Restore Collection",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
