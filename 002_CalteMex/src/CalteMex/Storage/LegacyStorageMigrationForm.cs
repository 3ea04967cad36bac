namespace CalteMex.Storage;

/// <summary>
/// Administrator summary shown once after legacy storage migration: each legacy item with its
/// disposition, the recovery archive, and any warnings or errors. Closing it acknowledges the
/// summary so it is not shown again.
/// </summary>
public sealed class LegacyStorageMigrationForm : Form
{
    /// <summary>True once the administrator ran the current user's migration step from this window.</summary>
    public bool MigrationRun { get; private set; }

    public LegacyStorageMigrationForm()
    {
        Text = "CalteMex Storage Migration Summary";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(900, 560);
        MinimizeBox = false;

        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        list.Columns.Add("Item", 200);
        list.Columns.Add("Disposition", 100);
        list.Columns.Add("Files", 60, HorizontalAlignment.Right);
        list.Columns.Add("Source", 220);
        list.Columns.Add("Destination", 220);
        list.Columns.Add("Note", 300);

        // A null state shows an empty list and the "has not completed" note.
        LegacyStorageMigrationState? state = LegacyStorageMigrationService.GetState();
        foreach (LegacyStorageMigrationItem item in state?.Items ?? new List<LegacyStorageMigrationItem>())
        {
            list.Items.Add(new ListViewItem(new[]
            {
                item.Category, item.Disposition.ToString(), item.FileCount.ToString(),
                item.SourcePath, item.DestinationPath, item.Message
            }));
        }

        var notes = new List<string>
        {
            state?.CompletedUtc is { } completed
                ? "Migration completed " + completed.ToLocalTime().ToString("g") + " on " + state.Machine + "."
                : "Migration has not completed on this workstation."
        };
        if (!string.IsNullOrWhiteSpace(state?.RecoveryArchivePath))
            notes.Add("Recovery archive: " + state!.RecoveryArchivePath);
        notes.AddRange((state?.Warnings ?? new List<string>()).Select(warning => "Warning: " + warning));
        notes.AddRange((state?.Errors ?? new List<string>()).Select(error => "Error: " + error));

        var summary = new TextBox
        {
            Dock = DockStyle.Bottom,
            Height = 110,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = string.Join("\r\n", notes)
        };
        var close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 30, DialogResult = DialogResult.OK };
        CancelButton = close;
        AcceptButton = close;
        var run = new Button { Text = "Run Migration", Dock = DockStyle.Bottom, Height = 30 };
        // On success, setting DialogResult closes the window. On failure the error is shown and
        // the window stays open for another attempt.
        run.Click += (_, _) =>
        {
            try
            {
                LegacyStorageMigrationService.RunForCurrentUser();
                MigrationRun = true;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // Docking runs from the last-added control back, so Close sits lowest, Run above it, then
        // the summary. The Fill list is added first so it gets only the remaining space.
        Controls.Add(list);
        Controls.Add(summary);
        Controls.Add(run);
        Controls.Add(close);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // This runs on every close, including after a failed run, so the summary is acknowledged
        // even when migration did not run.
        LegacyStorageMigrationService.MarkSummaryAcknowledged();
    }
}
