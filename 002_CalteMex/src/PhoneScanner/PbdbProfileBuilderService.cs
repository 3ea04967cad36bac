/*
 * Generates PBDB-backed geology and taxonomy profiles for every site in a collection setup plan
 * that has a PBDB query and has generation enabled. Sites are processed in order. For each site,
 * the builder makes sure the target profile files exist, validates the query, and downloads a
 * preview through the shared geology service. It then merges geology and applies taxonomy,
 * optionally adding Wikipedia descriptions. If any step fails, both profiles are rolled back to
 * the text they had before being touched. After every site, success or failure, a last-generation
 * audit entry is written into that site's record file.
 */
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Geology.Import;
using CalteMex.Geology.Persistence;
using CalteMex.Pbdb.Profiles;
using CalteMex.Storage;
using FreePreview;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PhoneScanner;

/// <summary>
/// Phase-level progress reported while PBDB geology and taxonomy data are fetched.
/// </summary>
internal sealed record PbdbProfileBuilderProgress(GeologyImportStage Stage, string Message);

/// <summary>
/// Owns one geology import service, and the preview service shares it. The same instance that
/// fetches a preview also merges it and saves its artifacts. Only these two services are disposed;
/// the other fields are created inline and never disposed.
/// </summary>
internal sealed class PbdbProfileBuilder : IDisposable
{
    private readonly PbdbGeologyImportService _geologyService;
    private readonly PbdbPreviewService _previewService;
    private readonly PbdbTaxonomyImporter _taxonomyService = new();
    private readonly TaxonDescriptionEnricher _descriptionService = new();
    private readonly CollectionSetupService _setupService = new();
    private readonly CollectionProfileSetupService _profileService = new();
    private readonly JsonGeologyCatalogStore _geologyStore = new();

    public PbdbProfileBuilder()
    {
        // The preview service wraps this exact geology service instance, so it must be constructed
        // after it and disposed before it.
        _geologyService = new PbdbGeologyImportService(null);
        _previewService = new PbdbPreviewService(_geologyService);
    }

    /// <summary>
    /// Generates each configured site's profiles independently. A failure in one
    /// site does not discard any profiles already completed.
    /// </summary>
    public async Task<GenerationResult> GenerateAllSites(
        CollectionSetupPlan plan,
        CollectionPaths paths,
        IProgress<PbdbProfileGenerationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(paths);

        // A missing Sites list gives an empty run. Each site is resolved against the plan before
        // filtering, so the query and generation settings checked here are the resolved values.
        var sites = (plan.Sites ?? [])
            .Select(site => _setupService.ResolveSiteDefinition(plan, site))
            .Where(site => site.PbdbProfileQuery is not null
                && site.PbdbGeneration?.IsEnabled == true)
            .ToList();

        var result = new GenerationResult();
        for (var index = 0; index < sites.Count; index++)
        {
            var site = sites[index];
            // Cancellation is checked between sites. A cancelled run keeps the results of the
            // sites that already finished.
            if (cancellationToken.IsCancellationRequested)
            {
                result.WasCancelled = true;
                break;
            }

            try
            {
                var siteResult = await GenerateSiteProfilesAsync(
                        site,
                        paths,
                        index + 1,
                        sites.Count,
                        progress,
                        cancellationToken)
                    .ConfigureAwait(true);
                result.Sites.Add(siteResult);
                SaveGenerationAudit(paths, site, siteResult);
            }
            catch (OperationCanceledException)
            {
                result.WasCancelled = true;
                break;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a failed site entry carrying only the message. The
                // loop then moves on to the next site.
                var siteResult = new SiteResult
                {
                    SiteName = site.SiteName,
                    RequestedGeology = site.PbdbGeneration?.GenerateGeology == true,
                    RequestedTaxonomy = site.PbdbGeneration?.GenerateTaxonomy == true,
                    Error = ex.Message
                };
                result.Sites.Add(siteResult);
                SaveGenerationAudit(paths, site, siteResult);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the populated site result or throws. By the time it throws, any profile it modified
    /// has been restored. Geology is applied before taxonomy, and report artifacts are saved only
    /// after both have succeeded.
    /// </summary>
    private async Task<SiteResult> GenerateSiteProfilesAsync(
        SiteSetupDefinition site,
        CollectionPaths paths,
        int siteIndex,
        int siteCount,
        IProgress<PbdbProfileGenerationProgress>? progress,
        CancellationToken cancellationToken)
    {
        var query = site.PbdbProfileQuery
            ?? throw new InvalidOperationException($"Site '{site.SiteName}' has no PBDB query.");
        // Sites without explicit generation options fall back to a default options object rather
        // than failing.
        var generation = site.PbdbGeneration ?? new PbdbProfileGenerationOptions();

        string? geologyProfilePath = null;
        string? taxonomyProfilePath = null;
        if (generation.GenerateGeology)
        {
            // The file is created up front so that loading, merging and saving have a file to work
            // on.
            geologyProfilePath = _geologyStore.BuildProfileFilePath(paths.GeologyFolder, site.GeologyProfile);
            if (!File.Exists(geologyProfilePath))
                _profileService.CreateEmptyGeologyProfile(paths.GeologyFolder, site.GeologyProfile);
        }
        if (generation.GenerateTaxonomy)
        {
            // The taxonomy path is built here from the normalized profile name, with
            // "Taxonomy_Profile" as the fallback name. This same path is later passed to the
            // preview for match recommendations, to the rollback and to the description enricher.
            taxonomyProfilePath = Path.Combine(
                paths.TaxonomyFolder,
                _profileService.NormalizeProfileName(site.TaxonomyProfile, "Taxonomy_Profile") + ".json");
            if (!File.Exists(taxonomyProfilePath))
                _profileService.EnsureEmptyTaxonomyProfile(paths.TaxonomyFolder, site.TaxonomyProfile);
        }

        var siteResult = new SiteResult
        {
            SiteName = site.SiteName,
            RequestedGeology = generation.GenerateGeology,
            RequestedTaxonomy = generation.GenerateTaxonomy,
            GeologyProfilePath = geologyProfilePath,
            TaxonomyProfilePath = taxonomyProfilePath
        };

        Report(progress, siteIndex, siteCount, site.SiteName, EnrichmentProgressStage.Validating,
            "Validating PBDB profile generation settings...");
        // All validation messages are joined by newlines into one exception, which the caller
        // records as the site's error.
        var validationErrors = query.Validate();
        if (validationErrors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, validationErrors));

        cancellationToken.ThrowIfCancellationRequested();
        Report(progress, siteIndex, siteCount, site.SiteName, EnrichmentProgressStage.Downloading,
            "Downloading and reviewing PBDB geology/taxonomy data...");
        // Forwards each import phase message under the Downloading stage, prefixed with this
        // site's position and name.
        var pbdbProgress = new Progress<PbdbProfileBuilderProgress>(value =>
            Report(progress, siteIndex, siteCount, site.SiteName,
                EnrichmentProgressStage.Downloading, value.Message));
        var preview = await _previewService.ImportPreviewAsync(new PbdbProfileRequest
        {
            Query = query,
            PreviewGeology = generation.GenerateGeology,
            PreviewTaxonomy = generation.GenerateTaxonomy,
            TaxonomyProfilePath = taxonomyProfilePath
        }, pbdbProgress, cancellationToken).ConfigureAwait(true);

        siteResult.GeologicalCollections = preview.GeologicalCollectionCount;
        siteResult.TaxonomyOccurrences = preview.TaxonomyOccurrenceCount;
        siteResult.TaxonomyTaxa = preview.TaxonomyTaxonCount;
        siteResult.Warnings.AddRange(preview.Warnings);

        // Rollback state. A snapshot stays null when the file did not exist before writing. In
        // that case restoring means deleting the file rather than rewriting it.
        string? geologyOriginalJson = null;
        string? taxonomyOriginalJson = null;
        var geologyWasApplied = false;
        var taxonomyWasApplied = false;
        PbdbImportResult? appliedGeology = null;
        TaxonomyImportSummary? taxonomyReport = null;

        // Everything from the first geology write to the end of description enrichment shares this
        // block. A failure or cancellation anywhere inside it, including in the optional Wikipedia
        // step, undoes both profiles.
        try
        {
        if (generation.GenerateGeology)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (preview.GeologyPreview is null || geologyProfilePath is null)
                throw new InvalidOperationException("PBDB geology preview was not available for generation.");
            // An empty result is treated as a failure rather than saving an unchanged profile.
            if (preview.GeologyPreview.Records.Count == 0)
                throw new InvalidOperationException("PBDB returned no geological collections for this site's search.");

            Report(progress, siteIndex, siteCount, site.SiteName, EnrichmentProgressStage.ApplyingGeology,
                $"Populating geology profile '{site.GeologyProfile}'...");
            // The profile is loaded and checked before any snapshot or write, so an invalid file
            // is never overwritten.
            var geologyLoad = _geologyStore.Load(geologyProfilePath);
            if (!geologyLoad.IsValidJson)
            {
                throw new InvalidOperationException(
                    $"The geology profile '{site.GeologyProfile}' is not valid JSON: {geologyLoad.ErrorMessage}");
            }

            // When the empty profile created above exists on disk, the snapshot is that empty
            // profile. A rollback then restores the empty profile instead of deleting the file.
            if (File.Exists(geologyProfilePath))
                geologyOriginalJson = SharedJsonFileStore.ReadText(geologyProfilePath, true);
            // The merge mutates the loaded catalog in place, and the next line persists that same
            // object.
            appliedGeology = _geologyService.MergeIntoCatalog(geologyLoad.Catalog, preview.GeologyPreview, null);
            _geologyStore.Save(geologyProfilePath, geologyLoad.Catalog, true);
            geologyWasApplied = true;
            siteResult.GeologyApplied = true;
            siteResult.Warnings.AddRange(appliedGeology.Warnings);
        }

        if (generation.GenerateTaxonomy)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (preview.TaxonomyPreview is null || taxonomyProfilePath is null)
                throw new InvalidOperationException("PBDB taxonomy preview was not available for generation.");
            if (preview.TaxonomyPreview.Rows.Count == 0)
                throw new InvalidOperationException("PBDB returned no mappable taxonomy rows for this site's search.");

            Report(progress, siteIndex, siteCount, site.SiteName, EnrichmentProgressStage.ApplyingTaxonomy,
                $"Populating taxonomy profile '{site.TaxonomyProfile}'...");
            // The snapshot is taken before the apply flag is set. The flag is set before row
            // selection, so every later failure in this branch triggers a restore.
            if (File.Exists(taxonomyProfilePath))
                taxonomyOriginalJson = SharedJsonFileStore.ReadText(taxonomyProfilePath, true);
            taxonomyWasApplied = true;
            // Only selected rows with a non-blank key count, and keys are de-duplicated ignoring
            // case. For example, selected rows keyed "Trilobita", "trilobita" and " " yield one
            // taxon.
            var selectedTaxa = preview.TaxonomyPreview.Rows
                .Where(row => row.Selected && !string.IsNullOrWhiteSpace(row.Taxon.Key))
                .Select(row => row.Taxon.Key)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (selectedTaxa.Count == 0)
                throw new InvalidOperationException("No PBDB taxonomy rows are selected for generation.");

            taxonomyReport = _taxonomyService.ApplyImport(
                preview.TaxonomyPreview,
                selectedTaxa,
                true);
            siteResult.TaxonomyReportPath = taxonomyReport.ReportPath;
            siteResult.Warnings.AddRange(taxonomyReport.ValidationWarnings);
            // An import that reports it was not applied is turned into an exception using its
            // summary. That exception triggers the rollback below.
            if (!taxonomyReport.Applied)
                throw new InvalidOperationException(taxonomyReport.Summary);
            siteResult.TaxonomyApplied = true;

            if (generation.FetchWikipediaDescriptions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Report(progress, siteIndex, siteCount, site.SiteName, EnrichmentProgressStage.EnrichingTaxonomyDescriptions,
                    "Fetching optional Wikipedia descriptions for imported taxa...");
                var descriptionProgress = new Progress<string>(message =>
                    Report(progress, siteIndex, siteCount, site.SiteName,
                        EnrichmentProgressStage.EnrichingTaxonomyDescriptions, message));
                var descriptionResult = await _descriptionService
                    .EnrichWikipediaDescriptionsAsync(taxonomyProfilePath, descriptionProgress, cancellationToken)
                    .ConfigureAwait(true);
                siteResult.WikipediaDescriptionsAdded = descriptionResult.DescriptionsAdded;
                siteResult.Warnings.AddRange(descriptionResult.Warnings);
                // Taxa without a usable description are reported as a warning and do not fail the
                // site.
                if (descriptionResult.NotFound > 0)
                    siteResult.Warnings.Add($"Wikipedia had no usable description for {descriptionResult.NotFound:N0} imported taxon/taxa.");
            }
        }
        }
        catch
        {
            // Taxonomy is restored before geology. Both flags are then cleared so the rethrown
            // failure never reports applied profiles.
            if (taxonomyWasApplied && taxonomyProfilePath is not null)
                RestoreProfileAfterFailure(taxonomyProfilePath, taxonomyOriginalJson);
            if (geologyWasApplied && geologyProfilePath is not null)
                RestoreProfileAfterFailure(geologyProfilePath, geologyOriginalJson);
            siteResult.GeologyApplied = false;
            siteResult.TaxonomyApplied = false;
            throw;
        }

        if (appliedGeology is not null && preview.GeologyPreview is not null)
        {
            Report(progress, siteIndex, siteCount, site.SiteName, EnrichmentProgressStage.SavingReports,
                "Saving PBDB geology provenance and import report...");
            // Saving artifacts happens outside the rollback block. Failing to write the report
            // only adds a warning; the generated profiles are kept.
            try
            {
                var geologyArtifactRoot = Path.Combine(paths.GeologyFolder, "Imports", "PBDB");
                siteResult.GeologyArtifactDirectory = _geologyService.SaveImportArtifacts(
                    geologyArtifactRoot,
                    preview.GeologyPreview,
                    appliedGeology,
                    generation.SaveRawGeologyResponse);
            }
            catch (Exception ex)
            {
                siteResult.Warnings.Add($"Profile data was generated, but the geology import report could not be saved: {ex.Message}");
            }
        }

        Report(progress, siteIndex, siteCount, site.SiteName, EnrichmentProgressStage.Complete,
            "PBDB profiles generated for this site.");
        return siteResult;
    }

    /// <summary>
    /// Records the attempt in the site's own record file under profile_setup.pbdb_last_generation,
    /// replacing any earlier entry. A site with no record file, or a record that does not parse to
    /// a JSON object, is skipped.
    /// </summary>
    private static void SaveGenerationAudit(
        CollectionPaths paths,
        SiteSetupDefinition site,
        SiteResult result)
    {
        try
        {
            var recordStore = new SiteRecordSetupService();
            var recordPath = recordStore.BuildSiteRecordFilePath(paths.SitesFolder, site.SiteName);
            if (!File.Exists(recordPath))
                return;

            var root = JsonNode.Parse(SharedJsonFileStore.ReadText(recordPath, true)) as JsonObject;
            if (root is null)
                return;

            // Keeps any existing profile_setup content and replaces only the last-generation entry
            // inside it.
            var profileSetup = root["profile_setup"] as JsonObject ?? new JsonObject();
            root["profile_setup"] = profileSetup;
            profileSetup["pbdb_last_generation"] = new JsonObject
            {
                ["attempted_at_utc"] = DateTimeOffset.UtcNow.ToString("O"),
                ["status"] = result.Succeeded ? "Completed" : "Failed",
                ["geology_applied"] = result.GeologyApplied,
                ["taxonomy_applied"] = result.TaxonomyApplied,
                ["geological_collections"] = result.GeologicalCollections,
                ["taxonomy_occurrences"] = result.TaxonomyOccurrences,
                ["taxonomy_taxa"] = result.TaxonomyTaxa,
                ["geology_artifact_directory"] = result.GeologyArtifactDirectory,
                ["taxonomy_report_path"] = result.TaxonomyReportPath,
                ["error"] = result.Error,
                ["warnings"] = new JsonArray(result.Warnings.Select(value => JsonValue.Create(value)).ToArray())
            };
            JsonStore.SaveRawJson(
                recordPath,
                root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                "PBDB automatic profile generation audit");
        }
        catch
        {
            // An audit-file failure must not erase other site results.
        }
    }

    /// <summary>
    /// A null original means the file did not exist before generation. The file is deleted and its
    /// tracked version forgotten. Otherwise the saved text is written back.
    /// </summary>
    private static void RestoreProfileAfterFailure(string path, string? originalJson)
    {
        try
        {
            if (originalJson is null)
            {
                if (File.Exists(path))
                    File.Delete(path);
                SharedJsonFileStore.ForgetTrackedVersion(path);
            }
            else
            {
                SharedJsonFileStore.WriteJsonText(path, originalJson, false, false);
            }
        }
        catch
        {
            // The original generation failure remains the actionable error.
        }
    }

    private static void Report(
        IProgress<PbdbProfileGenerationProgress>? progress,
        int siteIndex,
        int siteCount,
        string siteName,
        EnrichmentProgressStage stage,
        string message)
    {
        // Does nothing when no progress sink was supplied.
        progress?.Report(new PbdbProfileGenerationProgress(siteIndex, siteCount, siteName, stage, message));
    }

    public void Dispose()
    {
        // The preview service goes first because it holds the geology service disposed on the next
        // line.
        _previewService.Dispose();
        _geologyService.Dispose();
    }
}
