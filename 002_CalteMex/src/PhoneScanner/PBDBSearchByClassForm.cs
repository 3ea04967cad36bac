/*
 * Runs PBDB profile generation for a setup plan in a modal dialog, starting the work when the form
 * is first shown and closing it once the work finishes or fails. The builder reports per-site
 * progress through a Progress callback that updates the labels, and the Cancel button and any
 * close attempt both signal the same cancellation token. Results come back as a GenerationResult
 * holding one SiteResult per site, which BuildSummary turns into plain text. The caller reads
 * Result after the dialog closes; DialogResult is OK whether the run succeeded or not.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Help.WinForms;
using CalteMex.UI;

namespace PhoneScanner
{
    internal sealed class GenerationProgressForm : Form
    {
        private readonly CollectionSetupPlan _plan;
        private readonly CollectionPaths _paths;
        /// <summary>
        /// Non-null only while RunAsync is running; Cancel and the FormClosing handler test it for
        /// null before touching it.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// Keeps RunAsync to a single run even if Shown is raised again.
        /// </summary>
        private bool _started;

        private readonly Label _headline = new Label();
        private readonly Label _detail = new Label();
        private readonly ProgressBar _progress = new ProgressBar();
        private readonly Button _cancel = new Button();

        public GenerationProgressForm(
            CollectionSetupPlan plan,
            CollectionPaths paths)
        {
            _plan = plan ?? throw new ArgumentNullException(nameof(plan));
            _paths = paths ?? throw new ArgumentNullException(nameof(paths));

            Text = "Generating PBDB Profiles";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;
            ClientSize = new Size(620, 210);
            Font = new Font("Segoe UI", 9F);
            ControlBox = false;

            HtmlHelpService.SetContext(this, HelpContextIds.PbdbProfileGenerationProgress);

            TableLayoutPanel root = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                ColumnCount = 1,
                RowCount = 4
            };

            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Controls.Add(root);

            _headline.Dock = DockStyle.Fill;
            _headline.Font = new Font(Font, FontStyle.Bold);
            _headline.Text = "Preparing PBDB automatic profile generation...";
            _headline.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(_headline, 0, 0);

            _detail.Dock = DockStyle.Fill;
            _detail.Text = "An internet connection is required. Large geographic or " +
                "taxonomic selections can take time to download and process.";
            _detail.ForeColor = SystemColors.GrayText;
            _detail.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(_detail, 0, 1);

            _progress.Dock = DockStyle.Fill;
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 24;
            root.Controls.Add(_progress, 0, 2);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 8, 0, 0)
            };

            _cancel.Text = "Cancel";
            _cancel.Width = 105;
            _cancel.Click += (_, __) => Cancel();

            Button help = new Button()
            {
                Text = "?",
                Width = 38,
                Height = 28,
                TabStop = false,
                AccessibleName = "PBDB generation progress help"
            };

            help.Click += (_, __) => HtmlHelpService.ShowContext(
                this,
                HelpContextIds.PbdbProfileGenerationProgress);

            HtmlHelpService.SetContext(
                help,
                HelpContextIds.PbdbProfileGenerationProgress);

            ToolTip helpToolTip = new ToolTip();

            helpToolTip.SetToolTip(
                help,
                ToolTipTextFormatter.Wrap(
                    "PBDB generation progress and cancellation help",
                    72));

            // The tooltip has no container that would dispose it, so it is disposed together with
            // the help button.
            help.Disposed += (_, __) => helpToolTip.Dispose();

            buttonPanel.Controls.Add(_cancel);
            buttonPanel.Controls.Add(help);
            root.Controls.Add(buttonPanel, 0, 3);

            // The async lambda returns void, so RunAsync catches everything itself rather than
            // letting exceptions escape to the message loop.
            Shown += async (_, __) => await RunAsync();
            // Blocks closing while a run is active and no result exists yet, and requests
            // cancellation instead; the form then closes when RunAsync reaches its own Close call.
            FormClosing += (_, e) =>
            {
                if (_cancellation != null &&
                    !_cancellation.IsCancellationRequested &&
                    Result == null)
                {
                    _cancellation.Cancel();
                    e.Cancel = true;
                }
            };
        }

        public GenerationResult Result { get; private set; }

        private async Task RunAsync()
        {
            if (_started) return;
            _started = true;
            // Created here, not in the constructor, so that a non-null source means a run is in
            // progress.
            _cancellation = new CancellationTokenSource();

            try
            {
                using PbdbProfileBuilder service = new PbdbProfileBuilder();
                // Progress is built on the UI thread inside the Shown handler, so it captures that
                // synchronization context and ReportProgress can update the labels directly.
                IProgress<PbdbProfileGenerationProgress> progress =
                    new Progress<PbdbProfileGenerationProgress>(ReportProgress);

                Result = await service.GenerateAllSites(
                    _plan,
                    _paths,
                    progress,
                    _cancellation.Token)
                    .ConfigureAwait(true);

                // Result is assigned before Close so the FormClosing guard, which checks Result,
                // lets the form close.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception error)
            {
                GenerationResult failed = new GenerationResult();

                failed.Sites.Add(new SiteResult()
                {
                    SiteName = "PBDB profile generation",
                    Error = error.Message
                });

                Result = failed;
                // OK is used even for failure, so callers must inspect Result rather than
                // DialogResult.
                DialogResult = DialogResult.OK;
                Close();
            }
            finally
            {
                // Runs after Close has returned; clearing the field makes any later Cancel call a
                // no-op.
                _cancellation.Dispose();
                _cancellation = null;
            }
        }

        private void ReportProgress(PbdbProfileGenerationProgress progress)
        {
            // For example, SiteIndex 3, SiteCount 12 and SiteName "Alpha" give "Site 3 of 12:
            // Alpha"; a SiteCount of 0 or less shows the generic heading. N0 adds the culture's
            // group separators, so 1234 becomes 1,234 in English cultures.
            _headline.Text = progress.SiteCount > 0
                ? "Site " + progress.SiteIndex.ToString("N0") + " of " +
                    progress.SiteCount.ToString("N0") + ": " + progress.SiteName
                : "PBDB profile generation";

            _detail.Text = progress.Message;
        }

        private void Cancel()
        {
            // Ignores clicks before the run starts, after it ends, or after cancellation has
            // already been requested.
            if (_cancellation == null || _cancellation.IsCancellationRequested)
                return;

            _cancel.Enabled = false;
            _cancel.Text = "Cancelling...";
            _detail.Text = "Cancelling the current PBDB request. Profiles already " +
                "completed are preserved.";

            // Only signals the token; the dialog stays open until the builder returns or throws.
            _cancellation.Cancel();
        }
    }

    /// <summary>
    /// Payload passed from the builder to ReportProgress; this form shows SiteIndex, SiteCount,
    /// SiteName and Message but does not read Stage.
    /// </summary>
    internal sealed record PbdbProfileGenerationProgress(
        int SiteIndex,
        int SiteCount,
        string SiteName,
        EnrichmentProgressStage Stage,
        string Message);

    /// <summary>
    /// Per-site outcome: the Requested flags are fixed at creation, while the Applied flags,
    /// counts, paths and Error are filled in as generation proceeds.
    /// </summary>
    internal sealed class SiteResult
    {
        public required string SiteName { get; init; }

        public bool RequestedGeology { get; init; }
        public bool RequestedTaxonomy { get; init; }

        public bool GeologyApplied { get; set; }
        public bool TaxonomyApplied { get; set; }

        public int GeologicalCollections { get; set; }
        public int TaxonomyOccurrences { get; set; }
        public int TaxonomyTaxa { get; set; }

        public string GeologyProfilePath { get; set; }
        public string TaxonomyProfilePath { get; set; }
        public string GeologyArtifactDirectory { get; set; }
        public string TaxonomyReportPath { get; set; }

        public int WikipediaDescriptionsAdded { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// A site succeeds only when it has no error text and every requested part was applied. For
        /// example, RequestedGeology true with GeologyApplied false fails, and a site that
        /// requested nothing and has no error succeeds.
        /// </summary>
        public bool Succeeded =>
            string.IsNullOrWhiteSpace(Error) &&
            (!RequestedGeology || GeologyApplied) &&
            (!RequestedTaxonomy || TaxonomyApplied);

        public List<string> Warnings { get; } = new List<string>();
    }

    internal sealed class GenerationResult
    {
        public bool WasCancelled { get; set; }

        /// <summary>
        /// Recomputed by scanning Sites on each access; SuccessfulSites plus FailedSites always
        /// equals Sites.Count.
        /// </summary>
        public int SuccessfulSites =>
            Sites.Count(site => site.Succeeded);

        public int FailedSites =>
            Sites.Count(site => !site.Succeeded);

        public bool HasFailures => FailedSites > 0;

        public List<SiteResult> Sites { get; } =
            new List<SiteResult>();

        /// <summary>
        /// Builds a header line, a blank line and the two counts, followed by one block per site
        /// separated by blank lines, all joined with the platform newline.
        /// </summary>
        public string BuildSummary()
        {
            List<string> lines = new List<string>
            {
                WasCancelled
                    ? "PBDB automatic profile generation was cancelled."
                    : "PBDB automatic profile generation completed.",
                string.Empty,
                "Sites completed successfully: " + SuccessfulSites.ToString("N0"),
                "Sites with errors: " + FailedSites.ToString("N0")
            };

            foreach (SiteResult site in Sites)
            {
                lines.Add(string.Empty);
                lines.Add(site.SiteName);

                // Geology and taxonomy lines appear only for parts the site requested, so an
                // unrequested part is omitted rather than shown as "not generated".
                if (site.RequestedGeology)
                {
                    lines.Add(
                        "  Geology: " +
                        (site.GeologyApplied
                            ? "generated from " +
                                site.GeologicalCollections.ToString("N0") +
                                " PBDB collection(s)"
                            : "not generated"));
                }

                if (site.RequestedTaxonomy)
                {
                    lines.Add(
                        "  Taxonomy: " +
                        (site.TaxonomyApplied
                            ? "generated from " +
                                site.TaxonomyOccurrences.ToString("N0") +
                                " occurrence(s), " +
                                site.TaxonomyTaxa.ToString("N0") +
                                " mapped taxon row(s)"
                            : "not generated"));

                    // Wikipedia counts are listed only inside the taxonomy block and only when at
                    // least one description was added.
                    if (site.WikipediaDescriptionsAdded > 0)
                    {
                        lines.Add(
                            "  Wikipedia descriptions: " +
                            site.WikipediaDescriptionsAdded.ToString("N0") +
                            " added");
                    }
                }

                if (!string.IsNullOrWhiteSpace(site.Error))
                    lines.Add("  Error: " + site.Error);

                // Lists at most eight warnings per site; with 11 warnings, eight are printed
                // followed by "... 3 additional warning(s)".
                foreach (string warning in site.Warnings.Take(8))
                    lines.Add("  Warning: " + warning);

                if (site.Warnings.Count > 8)
                {
                    lines.Add(
                        "  ... " +
                        (site.Warnings.Count - 8).ToString("N0") +
                        " additional warning(s)");
                }
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
