/*
 * Runs a read-only PBDB preview for a profile query and packages the result for display.
 * PbdbPreviewService.ImportPreviewAsync validates the request and fetches a geology preview
 * through ToGeologyQuery, a taxonomy preview through ToProfileQuery, or both. It reports each
 * stage through one progress callback and returns a PbdbProfilePreview holding a clone of the
 * query. When taxonomy is requested without a profile path, an empty taxonomy profile is created
 * in a temporary folder for that call and deleted afterwards. PbdbProfilePreview derives counts
 * from whichever previews are present and renders them as a plain-text summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CalteMex.Collections.Setup;
using CalteMex.Geology.Import;
using CalteMex.Pbdb.Profiles;
using FreePreview;

namespace PhoneScanner
{
    /// <summary>
    /// Read-only PBDB preview for a profile/site draft.
    ///
    /// Its goal is to tell the researcher how much geography, formation and
    /// taxonomy data PBDB can supply before any profile data is imported.
    /// </summary>
    internal sealed class PbdbProfilePreview
    {
        /// <summary>
        /// The service sets this to a clone, so later edits to the caller's query do not change the
        /// preview.
        /// </summary>
        public required PbdbProfileQuery Query { get; init; }
        /// <summary>
        /// Defaults to construction time; the service sets it again when it builds the preview.
        /// </summary>
        public DateTimeOffset RetrievedAtUtc { get; init; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Either preview is null when that kind was not requested, and the counts drawn from it
        /// then read 0.
        /// </summary>
        public PbdbImportPreview? GeologyPreview { get; init; }
        public PbdbImportResult2? TaxonomyPreview { get; init; }
        public bool TaxonomyPreviewUsedTemporaryProfile { get; init; }

        public int GeologicalCollectionCount => GeologyPreview?.Records.Count ?? 0;
        public int TaxonomyOccurrenceCount => TaxonomyPreview?.OccurrenceCount ?? 0;
        public int TaxonomyTaxonCount => TaxonomyPreview?.Rows.Count ?? 0;

        /// <summary>
        /// Counts distinct non-blank formation names, ignoring case under the current culture, so
        /// "Formation A" and "formation a" count once.
        /// </summary>
        public int FormationCount => GeologyPreview?.Records
            .Select(r => r.Formation)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Count() ?? 0;

        /// <summary>
        /// All five interval fields from every record go into one set, so a label that appears as a
        /// stage in one record and as an early interval in another counts once.
        /// </summary>
        public int GeologicalIntervalCount => GeologyPreview?.Records
            .SelectMany(r => new[] { r.Stage, r.Epoch, r.Period, r.EarlyInterval, r.LateInterval })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Count() ?? 0;

        /// <summary>
        /// Only geology warnings are gathered, and a new list is built on each read.
        /// </summary>
        public IReadOnlyList<string> Warnings
        {
            get
            {
                var warnings = new List<string>();
                if (GeologyPreview is not null)
                    warnings.AddRange(GeologyPreview.Warnings);

                return warnings;
            }
        }

        /// <summary>
        /// A section is added only for a preview that exists, and the closing line is always added.
        /// </summary>
        public string BuildSummary()
        {
            var lines = new List<string>
            {
                "PBDB PROFILE PREVIEW",
                string.Empty,
                "Query:",
                "  " + Query.DisplayName,
                string.Empty
            };

            if (GeologyPreview is not null)
            {
                lines.Add("Geology");
                // N0 adds group separators in the current culture.
                lines.Add($"  Collections found: {GeologicalCollectionCount:N0}");
                lines.Add($"  Distinct formations: {FormationCount:N0}");
                lines.Add($"  Geological interval labels: {GeologicalIntervalCount:N0}");
                lines.Add($"  Request: {GeologyPreview.RequestUri}");
                lines.Add(string.Empty);
            }

            if (TaxonomyPreview is not null)
            {
                lines.Add("Taxonomy");
                lines.Add($"  Occurrences found: {TaxonomyOccurrenceCount:N0}");
                lines.Add($"  Taxa available for profile mapping: {TaxonomyTaxonCount:N0}");
                lines.Add("  Request: " + TaxonomyPreview.RequestUrl);
                // Notes that the taxonomy comparison ran against an empty temporary profile rather
                // than one the caller supplied.
                if (TaxonomyPreviewUsedTemporaryProfile)
                    lines.Add("  Preview comparison used a temporary empty CalteMex taxonomy profile.");
                lines.Add(string.Empty);
            }

            if (Warnings.Count > 0)
            {
                lines.Add("Warnings");
                foreach (var warning in Warnings)
                    lines.Add("  • " + warning);
                lines.Add(string.Empty);
            }

            lines.Add("No collection/profile data was changed by this preview.");
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Small orchestration service.  No WinForms dependency here.
    /// </summary>
    internal sealed class PbdbPreviewService : IDisposable
    {
        private readonly PbdbGeologyImportService _geologyService;
        private readonly bool _ownsGeologyService;
        /// <summary>
        /// Created for each service instance and not released by Dispose.
        /// </summary>
        private readonly PbdbTaxonomyImporter _taxonomyService = new();
        private readonly CollectionProfileSetupService _profileService = new();

        /// <summary>
        /// Passing no geology service makes this instance create and own one; a service passed in
        /// stays the caller's to dispose.
        /// </summary>
        public PbdbPreviewService(PbdbGeologyImportService? geologyService = null)
        {
            _ownsGeologyService = geologyService is null;
            _geologyService = geologyService ?? new PbdbGeologyImportService(null);
        }

        /// <summary>
        /// Requires geology, taxonomy or both, and throws InvalidOperationException when none is
        /// selected or validation fails, before any request is sent. Cancellation is checked
        /// between stages and is also passed to each service.
        /// </summary>
        public async Task<PbdbProfilePreview> ImportPreviewAsync(
            PbdbProfileRequest request,
            IProgress<PbdbProfileBuilderProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Query);

            if (!request.PreviewGeology && !request.PreviewTaxonomy)
                throw new InvalidOperationException("Select Geology, Taxonomy, or both for the PBDB preview.");

            progress?.Report(new PbdbProfileBuilderProgress(
                GeologyImportStage.Validating,
                "Validating PBDB search criteria..."));

            // Validating here reports every message at once before any network work; the
            // conversions below validate again.
            var validationErrors = request.Query.Validate();
            if (validationErrors.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, validationErrors));

            cancellationToken.ThrowIfCancellationRequested();

            PbdbImportPreview? geologyPreview = null;
            if (request.PreviewGeology)
            {
                progress?.Report(new PbdbProfileBuilderProgress(
                    GeologyImportStage.Geology,
                    "Previewing PBDB geology collections..."));

                // Wraps the plain-text messages from the geology service as Geology-stage
                // progress, so the caller sees a single progress type.
                var geologyProgress = new Progress<string>(message =>
                    progress?.Report(new PbdbProfileBuilderProgress(
                        GeologyImportStage.Geology,
                        message)));

                geologyPreview = await _geologyService
                    .PreviewAsync(request.Query.ToGeologyQuery(), geologyProgress, cancellationToken)
                    .ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();

            PbdbImportResult2? taxonomyPreview = null;
            string? temporaryRoot = null;
            bool usedTemporaryTaxonomyProfile = false;

            // The try covers only the taxonomy stage, the only part that can create temporary
            // files.
            try
            {
                if (request.PreviewTaxonomy)
                {
                    var taxonomyProfilePath = request.TaxonomyProfilePath?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(taxonomyProfilePath))
                    {
                        // A new GUID folder for each call keeps concurrent previews from sharing a
                        // temporary profile.
                        temporaryRoot = Path.Combine(
                            Path.GetTempPath(),
                            "CalteMex",
                            "PbdbProfilePreview",
                            Guid.NewGuid().ToString("N"));
                        // The returned profile path, not the folder, is handed to the importer.
                        taxonomyProfilePath = _profileService.EnsureEmptyTaxonomyProfile(
                            temporaryRoot,
                            "PBDB_Preview");
                        usedTemporaryTaxonomyProfile = true;
                    }

                    progress?.Report(new PbdbProfileBuilderProgress(
                        GeologyImportStage.Taxonomy,
                        "Previewing PBDB taxonomy occurrences..."));

                    var taxonomyProgress = new Progress<string>(message =>
                        progress?.Report(new PbdbProfileBuilderProgress(
                            GeologyImportStage.Taxonomy,
                            message)));

                    // ToProfileQuery validates again and converts the query to the options type
                    // the taxonomy importer takes.
                    taxonomyPreview = await _taxonomyService.BuildPreviewAsync(
                        request.Query.ToProfileQuery(),
                        taxonomyProfilePath,
                        taxonomyProgress,
                        cancellationToken).ConfigureAwait(false);
                }

                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new PbdbProfileBuilderProgress(
                    GeologyImportStage.Complete,
                    "PBDB preview complete."));

                // The clone trims text fields, so Query may differ from the request in whitespace.
                return new PbdbProfilePreview
                {
                    Query = request.Query.Clone(),
                    GeologyPreview = geologyPreview,
                    TaxonomyPreview = taxonomyPreview,
                    TaxonomyPreviewUsedTemporaryProfile = usedTemporaryTaxonomyProfile,
                    RetrievedAtUtc = DateTimeOffset.UtcNow
                };
            }
            finally
            {
                // Runs on success, failure and cancellation alike. When taxonomy was skipped or a
                // path was supplied, temporaryRoot is still null and nothing is deleted.
                if (!string.IsNullOrWhiteSpace(temporaryRoot))
                {
                    try
                    {
                        // Deletion errors are swallowed so they cannot replace the preview result
                        // or an exception already in flight.
                        if (Directory.Exists(temporaryRoot))
                            Directory.Delete(temporaryRoot, recursive: true);
                    }
                    catch
                    {
                        // Preview artifact cleanup is non-critical.
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the geology service only when this instance created it.
        /// </summary>
        public void Dispose()
        {
            if (_ownsGeologyService)
                _geologyService.Dispose();
        }
    }
}
