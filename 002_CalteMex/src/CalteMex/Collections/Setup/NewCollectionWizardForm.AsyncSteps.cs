/*
 * Runs the asynchronous steps of the new-collection wizard: moving between pages, refreshing PBDB
 * lists for the selected site, and reacting to site grid edits. Moving on from the first page
 * loads countries. Moving on from the second page runs a PBDB preview, and the wizard stays put if
 * that preview fails. RunWithBusyStatusAsync stores its cancellation source in
 * _siteLookupCancellation, so starting one operation cancels the one before it, and only the
 * newest operation clears the busy state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalteMex.Collections.Setup
{
    public sealed partial class NewCollectionWizardForm : Form
    {
        private async Task AdvanceWizardAsync()
        {
            CommitPendingEdits();

            if (_pages.SelectedIndex == 0)
            {
                if (!ValidateCollectionInfo(true))
                {
                    return;
                }

                // The page is shown before the countries load, so the list fills in after the page
                // is already visible.
                ShowPage(1);
                await LoadAvailableCountriesAsync();
                return;
            }

            if (_pages.SelectedIndex == 1)
            {
                if (!ValidateSites(true))
                {
                    return;
                }

                if (!await RunPbdbPreviewPipelineAsync())
                {
                    return;
                }

                ShowPage(2);
                return;
            }

            // Any other page moves forward but is capped at index 2. For example, from index 2 the
            // result is Min(2, 3) = 2, so the last page stays put.
            ShowPage(Math.Min(2, _pages.SelectedIndex + 1));
        }

        private async Task RefreshSelectedSitePbdbListsAsync()
        {
            UpdatePbdbQueryStatus();
            // The status is refreshed in every case. The lookup runs only on the sites page, after
            // countries have loaded, and while no lookup or grid update is in progress.
            if (_pages.SelectedIndex != 1 || !_siteCountriesLoaded || _siteLookupBusy || _updatingGridLookups)
            {
                return;
            }

            SiteRow? row = GetCurrentSiteRow();
            if (row is null)
            {
                return;
            }

            await LookupSiteAsync(row);
        }

        private async Task<bool> RunWithBusyStatusAsync(string initialMessage, Func<CancellationToken, Task> action, bool restoreStatusAfterwards = false)
        {
            // Cancelling the earlier source makes that earlier call's token throw, which sends it
            // into its own cancellation branch.
            _siteLookupCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _siteLookupCancellation = cancellation;
            SetLookupBusyState(true, initialMessage);

            bool restoreStatus = false;
            try
            {
                await action(cancellation.Token);
                restoreStatus = true;
                return true;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only a cancellation of this call's own token reaches this branch, and other
                // OperationCanceledExceptions go to the general handler. The form may have closed
                // during the await, so controls are touched only while it is alive.
                if (!IsDisposed && !Disposing)
                {
                    _pbdbQueryStatus.Text = "PBDB list loading cancelled.";
                }

                return false;
            }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing)
                {
                    SiteRow? row = GetCurrentSiteRow();
                    if (row is not null)
                    {
                        row.LookupStatus = "PBDB list loading failed";
                    }

                    _pbdbQueryStatus.Text = "PBDB list loading failed. Check the Internet connection or use Refine with PBDB.";
                    MessageBox.Show(this, "CalteMex could not load the PBDB list." + Environment.NewLine + Environment.NewLine + ex.Message, "PBDB list lookup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                return false;
            }
            finally
            {
                // A newer call may have replaced the field. In that case this older call leaves
                // the field and the busy state to the newer one.
                bool currentOperation = ReferenceEquals(_siteLookupCancellation, cancellation);
                if (currentOperation)
                {
                    _siteLookupCancellation = null;
                }

                cancellation.Dispose();
                if (currentOperation && !IsDisposed && !Disposing)
                {
                    SetLookupBusyState(false, string.Empty);
                    // The status is restored only after success, and only when the caller asked
                    // for it.
                    if (restoreStatusAfterwards && restoreStatus)
                    {
                        UpdatePbdbQueryStatus();
                    }
                }
            }
        }

        private async Task OnCellValueChangedAsync(DataGridViewCellEventArgs e)
        {
            // Changes made while grid lookups are being updated or while a lookup is busy are
            // ignored. Header indices (-1) and rows past the end are ignored too.
            if (_updatingGridLookups || _siteLookupBusy || e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= _sitesGrid.Rows.Count)
            {
                return;
            }

            // Rows whose bound item is not a SiteRow are skipped.
            if (_sitesGrid.Rows[e.RowIndex].DataBoundItem is not SiteRow row)
            {
                return;
            }

            string columnName = _sitesGrid.Columns[e.ColumnIndex].Name;
            if (columnName == "Country")
            {
                await UpdateStateChoicesForCountryChangeAsync(row);
            }
            else if (columnName == "ProvinceState")
            {
                await UpdateFormationChoicesForStateChangeAsync(row);
            }
            else if (columnName == "Formation")
            {
                ApplyCountryLookup(row);
            }
        }
    }
}
