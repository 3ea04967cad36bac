/*
 * Checks each wizard Site against PBDB one after another and collects the findings, which the
 * wizard reads after the modal dialog closes. The check starts when the dialog is first shown.
 * CheckAsync walks the rows in order, updates the label and the bar, and asks CheckSiteAsync for
 * one LookupResult per row. A Site with no search, or one whose request fails, gets a result
 * carrying Error, and the loop moves on. Only cancelling the dialog's token ends the loop early;
 * it then sets WasCancelled and closes the dialog with Cancel.
 */
using System.Drawing;
using System.Windows.Forms;
using PhoneScanner;

namespace CalteMex.Collections.Setup;

public sealed partial class NewCollectionWizardForm
{
    /// <summary>
    /// What the PBDB check found for one Site: its record counts, or why it could not be checked.
    /// </summary>
    private sealed class LookupResult
    {
        public required SiteRow Row { get; init; }

        public int GeologyCollections { get; init; }

        public int TaxonomyOccurrences { get; init; }

        public int TaxonomyTaxa { get; init; }

        public string? Error { get; init; }
    }

    /// <summary>
    /// Runs each Site's PBDB search as a read-only preview, one Site after another, and shows
    /// which one is being checked. Cancel stops it and leaves WasCancelled set.
    /// </summary>
    private sealed class PbdbCheckDialog : Form
    {
        private readonly IReadOnlyList<SiteRow> _rows;
        /// <summary>
        /// Filled in row order as each check finishes. After a cancel it keeps the Sites checked so
        /// far, but not the one that was being checked.
        /// </summary>
        private readonly List<LookupResult> _results = [];
        private readonly Label _status = new() { Dock = DockStyle.Top, Height = 48, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ProgressBar _progress = new() { Dock = DockStyle.Top, Height = 22 };
        private readonly Button _cancelButton = new() { Text = "Cancel", Width = 90, Height = 30 };
        private readonly CancellationTokenSource _cancellation = new();

        public PbdbCheckDialog(IReadOnlyList<SiteRow> rows)
        {
            _rows = rows;
            Text = "PBDB record check";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 140);
            Padding = new Padding(14);

            // With zero rows the maximum would be 0, so 1 is used to keep the bar valid. The loop
            // then runs no check, and the dialog closes with OK.
            _progress.Maximum = Math.Max(1, rows.Count);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(_cancelButton);
            Controls.Add(buttons);
            Controls.Add(_progress);
            Controls.Add(_status);

            // Pressing Cancel and closing the window both cancel the same token, so an awaited
            // request stops either way.
            _cancelButton.Click += (_, _) => _cancellation.Cancel();
            FormClosing += (_, _) => _cancellation.Cancel();
            // Starting on Shown rather than in the constructor lets the dialog appear before the
            // first request runs.
            Shown += async (_, _) => await CheckAsync();
        }

        public bool WasCancelled { get; private set; }

        public IReadOnlyList<LookupResult> Results => _results;

        private async Task CheckAsync()
        {
            using var previewService = new PbdbPreviewService();
            try
            {
                for (int i = 0; i < _rows.Count; i++)
                {
                    SiteRow row = _rows[i];
                    _status.Text = $"Checking {row.SiteName} in PBDB ({i + 1:N0} of {_rows.Count:N0})...";
                    // Set before each check, so the bar counts the Sites already done: with 3
                    // Sites it shows 0, 1 and 2.
                    _progress.Value = i;
                    _results.Add(await CheckSiteAsync(previewService, row, _cancellation.Token));
                }
            }
            catch (OperationCanceledException)
            {
                WasCancelled = true;
            }

            // If the form was closed and disposed while a request was awaited, setting
            // DialogResult and calling Close are both skipped.
            if (!IsDisposed)
            {
                DialogResult = WasCancelled ? DialogResult.Cancel : DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Turns one Site into a LookupResult: counts on success, or Error when no search is set or
        /// the request fails. Only a cancellation of the dialog's own token escapes, and CheckAsync
        /// catches it.
        /// </summary>
        private static async Task<LookupResult> CheckSiteAsync(PbdbPreviewService previewService, SiteRow row, CancellationToken cancellationToken)
        {
            // No request is sent for such a Site.
            if (row.PbdbProfileQuery is null)
                return new LookupResult { Row = row, Error = "No PBDB search is set for this Site." };

            try
            {
                PbdbProfilePreview preview = await previewService.ImportPreviewAsync(
                    new PbdbProfileRequest
                    {
                        Query = row.PbdbProfileQuery,
                        PreviewGeology = true,
                        PreviewTaxonomy = true
                    },
                    null,
                    cancellationToken);
                return new LookupResult
                {
                    Row = row,
                    GeologyCollections = preview.GeologicalCollectionCount,
                    TaxonomyOccurrences = preview.TaxonomyOccurrenceCount,
                    TaxonomyTaxa = preview.TaxonomyTaxonCount
                };
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Rethrown only when this dialog's token asked for it. An
                // OperationCanceledException from any other source falls to the next catch and
                // becomes the Site's Error.
                throw;
            }
            catch (Exception ex)
            {
                return new LookupResult { Row = row, Error = ex.Message };
            }
        }

        /// <summary>
        /// Disposes the token source together with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _cancellation.Dispose();
            base.Dispose(disposing);
        }
    }
}
