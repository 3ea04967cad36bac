/*
 * Runs the startup check for interrupted saves, but only when the active collection can be
 * modified. A RecoveryCollector scans the specimens and sites repository roots on a worker thread,
 * and any recovery actions it returns are summarized in a yes/no prompt that can open the recovery
 * center at the first affected record. With no actions, an unclean previous session may show a
 * check dialog whose opt-out is saved to settings. Any exception during the check becomes a
 * warning box instead of escaping the async void method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Backup;
using CalteMex.Collections;
using CalteMex.Theming;
using TaxonomyImpact;

namespace CalteMex;

public partial class MainForm : Form
{
    private async void CheckRecordRecoveryOnStartup()
    {
        try
        {
            var collector = new RecoveryCollector();
            RefreshActiveCollection();
            // Returning here skips the scan entirely, so the wait cursor is never set on this
            // path.
            if (!CanModifyActiveCollection)
            {
                SetStatus(IsActiveCollectionReadOnly
                    ? "Ready — the active collection is read-only; retained backups remain available for review"
                    : "Ready — select an available collection to enable automatic recovery");
                return;
            }

            UseWaitCursor = true;
            SetStatus("Checking interrupted saves and record backups...");
            // Repainting the status strip now makes the checking message visible before the scan
            // starts.
            _status.Refresh();
            // Both roots must be assigned before CollectRecoveryActions runs on the worker thread.
            collector.specimensRoot = _specimensRepositoryRoot;
            collector.sitesRoot = _sitesRepositoryRoot;
            List<RecordRecoveryAction> actions = await Task.Run(collector.CollectRecoveryActions);
            // The form may have closed during the scan, so no UI is touched after that.
            if (IsDisposed || Disposing) return;
            UseWaitCursor = false;

            if (actions.Count > 0)
            {
                RefreshIndexList(true);
                // The prompt lists at most eight records; with 11 actions it shows eight lines
                // followed by "...and 3 more".
                string details = string.Join(Environment.NewLine, actions.Take(8).Select(ToRecoveryLine));
                if (actions.Count > 8)
                    details = string.Concat(details, Environment.NewLine, $"• ...and {actions.Count - 8} more");
                DialogResult answer = MessageBox.Show(this,
                    $"CalteMex completed automatic recovery for {actions.Count} record(s) after an interrupted save."
                    + Environment.NewLine + Environment.NewLine + details
                    + Environment.NewLine + Environment.NewLine + "Open the recovery center to review retained versions?",
                    "Automatic record recovery", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                SetStatus($"Interrupted-save recovery completed for {actions.Count} record(s)");
                // Only the first action's path is passed, so the recovery center opens at that
                // record.
                if (answer == DialogResult.Yes) OpenRecordRecovery(actions[0].SourcePath);
                return;
            }

            if (RecordVersionService.PreviousSessionWasUnclean)
            {
                SetStatus("Recovery check completed after an unexpected shutdown");
                if (_settings.Recovery.ShowValidRecordRecoveryCheck)
                {
                    using var checkForm = new RecoveryCheckForm();
                    ApplicationThemeManager.Register(checkForm);
                    DialogResult result = checkForm.ShowDialog(this);
                    if (checkForm.DontShowAgain)
                    {
                        _settings.Recovery.ShowValidRecordRecoveryCheck = false;
                        AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
                    }
                    if (result == DialogResult.Yes) OpenRecordRecoveryForSelection();
                }
            }
            else
            {
                SetStatus("Ready — automatic backups and version recovery are active");
            }
        }
        catch (Exception ex)
        {
            // The wait cursor may already be on if the failure happened during the scan.
            UseWaitCursor = false;
            SetStatus("Recovery check could not be completed");
            MessageBox.Show(this,
                "CalteMex could not complete the startup recovery check." + Environment.NewLine + Environment.NewLine + ex.Message,
                "Record recovery", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// One line of the recovery prompt: the record's file name and why it was recovered.
    /// </summary>
    private static string ToRecoveryLine(RecordRecoveryAction action)
        => $"• {System.IO.Path.GetFileName(action.SourcePath)} — {action.Reason}";

    /// <summary>
    /// Yields the taxonomy folder once when it is set, and an empty sequence when the path is null,
    /// empty or whitespace.
    /// </summary>
    private static IEnumerable<string> EnumerateTaxonomyFolders()
    {
        string folder = CollectionDataPathProvider.TaxonomyFolder;
        if (!string.IsNullOrWhiteSpace(folder)) yield return folder;
    }
}
