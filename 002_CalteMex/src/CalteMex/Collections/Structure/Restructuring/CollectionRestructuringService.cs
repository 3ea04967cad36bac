/*
 * Plans and applies bulk edits to a collection's JSON records: moving site and specimen profile
 * references from one profile name to another, pushing a Site's defaults onto the specimens linked
 * to it, and archiving profiles that nothing references. Each plan builder reads the snapshot and
 * the files, then records every intended change as a Write or Delete mutation that carries the new
 * text, whether the path should already exist and, for existing files, a SHA-256 of the bytes seen
 * at preview. Execute takes such a plan, checks that the disk still matches those expectations,
 * and copies every touched file into a timestamped transaction backup with a manifest. It then
 * applies the mutations in list order, validates the results, and restores from the backup if any
 * step throws. A plan stays usable only until a file it hashed changes; Execute then rejects it,
 * and the caller must preview again.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalteMex.Collections.Structure.Restructuring;

/// <summary>
/// Holds no instance state, so one instance can serve any number of plans. The only state carried
/// between preview and apply is the plan object and the files on disk.
/// </summary>
public sealed class CollectionRestructuringService
{
    /// <summary>
    /// Folder created under the collection's Documents folder. Each Execute call adds one
    /// transaction subfolder here, holding the manifest, the file copies and the execution report.
    /// </summary>
    private const string BackupDirectoryName = "StructureRestructuringBackups";
    /// <summary>
    /// Serves two purposes: it names the per-kind folder that archived profiles are written into,
    /// and EnumerateJsonFiles skips any path segment with this name. Archived files therefore never
    /// show up in reference scans.
    /// </summary>
    private const string ArchiveDirectoryName = "_Archive";
    /// <summary>
    /// Archived copies take this extension instead of ".json", so a "*.json" search does not match
    /// them even apart from the _Archive folder filter.
    /// </summary>
    private const string ArchivedExtension = ".json.archived";
    /// <summary>
    /// Shared by the plan text, the manifest and the report, so every file this class writes is
    /// indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>
    /// Classifies every snapshot profile by whether it exists and whether anything references it. A
    /// profile that is missing and also unreferenced appears in neither list.
    /// </summary>
    public CollectionStructureAuditResult Audit(CollectionStructureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var result = new CollectionStructureAuditResult();

        // Sorting by kind and then by name, ignoring case, gives a stable display order.
        // BuildArchiveUnusedProfilesPlan inherits this order for its mutations.
        foreach (var profile in snapshot.Profiles.OrderBy(profile => profile.Kind)
                 .ThenBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // A broken reference is a profile name that sites or specimens still point at although
            // no profile file backs it. For example, two sites and zero specimens naming a deleted
            // profile give one entry with SiteReferenceCount 2.
            if (!profile.Exists && (profile.SiteReferenceCount > 0 || profile.SpecimenReferenceCount > 0))
            {
                result.BrokenProfileReferences.Add(new CollectionBrokenProfileReference
                {
                    Kind = profile.Kind,
                    ProfileName = profile.Name,
                    SiteReferenceCount = profile.SiteReferenceCount,
                    SpecimenReferenceCount = profile.SpecimenReferenceCount,
                    ReferencingSites = profile.ReferencingSites.ToArray()
                });
            }

            // Only profiles that exist and have zero references of both kinds count as unused, so
            // a profile used by a single specimen is kept.
            if (profile.Exists && profile.SiteReferenceCount == 0 && profile.SpecimenReferenceCount == 0)
            {
                result.UnusedProfiles.Add(new CollectionUnusedProfile
                {
                    Kind = profile.Kind,
                    ProfileName = profile.Name,
                    FilePath = profile.FilePath
                });
            }
        }

        // Snapshot warnings are passed through unchanged, so callers see them next to the audit
        // findings.
        result.Warnings.AddRange(snapshot.Warnings);
        return result;
    }

    /// <summary>
    /// Builds the plan that rewrites one profile name to another in record_identity. It can also
    /// rename the source profile file so that it becomes the target profile. Nothing is written
    /// here; files are only read and hashed.
    /// </summary>
    public CollectionRestructuringPlan BuildProfileMigrationPlan(
        CollectionStructureSnapshot snapshot,
        ProfileReferenceMigrationRequest request)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(request);

        // A null name becomes empty after trimming, so the two blank checks below also reject null
        // and all-space input.
        var source = request.SourceProfileName?.Trim() ?? string.Empty;
        var target = request.TargetProfileName?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(source))
        {
            throw new InvalidOperationException("Choose the source profile reference to migrate.");
        }

        if (string.IsNullOrWhiteSpace(target))
        {
            throw new InvalidOperationException("Choose or enter a target profile name.");
        }

        // This first equality check uses the names as typed. The check further down repeats it
        // after both names have been resolved against the snapshot and sanitized.
        if (string.Equals(source, target, StringComparison.CurrentCultureIgnoreCase))
        {
            throw new InvalidOperationException("Source and target profile names are the same.");
        }

        // When the source is a known profile, its stored spelling replaces the typed one, so "
        // jurassic " becomes "Jurassic". An unknown source is kept as typed, which lets broken
        // references be migrated.
        var sourceProfile = FindProfile(snapshot, request.Kind, source);
        if (sourceProfile is not null)
        {
            source = sourceProfile.Name;
        }

        var targetProfile = FindProfile(snapshot, request.Kind, target);
        if (targetProfile is not null)
        {
            target = targetProfile.Name;
        }
        else
        {
            // Only an unknown target is sanitized, and the snapshot is searched again with the
            // result. For example, "Upper/Lower." becomes "Upper_Lower", which may then match an
            // existing profile.
            target = SanitizeProfileName(target, request.Kind);
            targetProfile = FindProfile(snapshot, request.Kind, target);
            if (targetProfile is not null)
            {
                target = targetProfile.Name;
            }
        }

        if (string.Equals(source, target, StringComparison.CurrentCultureIgnoreCase))
        {
            throw new InvalidOperationException("Source and target profile names resolve to the same profile name.");
        }

        // Both the snapshot flag and a live File.Exists call must agree. A profile that the
        // snapshot lists but that has since vanished from disk counts as absent.
        var sourceFileExists = sourceProfile?.Exists == true && File.Exists(sourceProfile.FilePath);
        var targetFileExists = targetProfile?.Exists == true && File.Exists(targetProfile.FilePath);
        // Renaming is allowed only when the target file does not exist yet and every reference set
        // left out of the update has zero references to the source. Otherwise deleting the source
        // file would leave those references pointing at nothing. Example: UpdateSites is false and
        // the source has 2 site references, so no rename takes place.
        var renameSourceProfile = request.RenameProfileFileWhenPossible && sourceFileExists && !targetFileExists
            && (request.UpdateSites || sourceProfile!.SiteReferenceCount == 0)
            && (request.UpdateSpecimens || sourceProfile!.SpecimenReferenceCount == 0);

        // With no target file and no rename, the migrated references would point at a profile that
        // does not exist, so the plan is refused instead of creating a broken reference.
        if (!targetFileExists && !renameSourceProfile)
        {
            throw new InvalidOperationException(
                $"The target {request.Kind} profile '{target}' does not exist. " +
                "Either create it first or enable profile-file rename so the source profile becomes the target.");
        }

        var plan = new CollectionRestructuringPlan
        {
            OperationKey = "profile-reference-migration",
            Title = $"Migrate {request.Kind} profile '{source}' → '{target}'",
            Summary = "Update exact profile references in site/specimen JSON. When requested and safe, the source profile file is renamed to the target name."
        };
        // Metadata values are stored as strings. ValidatePostExecutionState later parses
        // profile_kind, source_profile and the two update flags back out of them.
        plan.Metadata["profile_kind"] = request.Kind.ToString();
        plan.Metadata["source_profile"] = source;
        plan.Metadata["target_profile"] = target;
        plan.Metadata["rename_profile_file"] = renameSourceProfile.ToString();
        plan.Metadata["update_sites"] = request.UpdateSites.ToString();
        plan.Metadata["update_specimens"] = request.UpdateSpecimens.ToString();

        // Sites are selected from the snapshot's profile values and not from the file contents.
        // Each matched file is then parsed again from disk to produce its updated text.
        if (request.UpdateSites)
        {
            foreach (var site in snapshot.Sites)
            {
                if (!SiteMatchesProfile(site, request.Kind, source))
                {
                    continue;
                }

                // There is no try/catch here, so an unreadable site file makes planning throw.
                // Specimen files below are skipped with a warning instead.
                var json = ParseObject(File.ReadAllText(site.FilePath), site.FilePath);
                // If record_identity is missing, or is not an object, EnsureObject puts an empty
                // object there before the profile property is set.
                var identity = EnsureObject(json, "record_identity");
                identity[GetProfilePropertyName(request.Kind)] = target;

                plan.Mutations.Add(new CollectionRestructuringMutation
                {
                    Path = site.FilePath,
                    MutationKind = CollectionRestructuringMutationKind.Write,
                    FileKind = CollectionRestructuringFileKind.Site,
                    Description = $"Site '{site.Name}': {request.Kind} profile {source} → {target}",
                    UpdatedText = json.ToJsonString(IndentedJson),
                    ExpectedExists = true,
                    OriginalSha256 = ComputeSha256(site.FilePath),
                    CountsAsSiteChange = true
                });
            }
        }

        // Specimens are found by scanning every *.json file under the fossils folder, outside
        // _Archive folders. The snapshot is not used for them, so the count reflects what is on
        // disk right now.
        if (request.UpdateSpecimens && Directory.Exists(snapshot.Paths.FossilsFolder))
        {
            foreach (var specimenPath in EnumerateJsonFiles(snapshot.Paths.FossilsFolder))
            {
                JsonObject json;
                try
                {
                    json = ParseObject(File.ReadAllText(specimenPath), specimenPath);
                }
                catch (Exception ex)
                {
                    plan.Warnings.Add($"Skipped specimen '{Path.GetFileName(specimenPath)}': {ex.Message}");
                    continue;
                }

                // A specimen whose value differs from the source only in case or surrounding
                // spaces still matches, because AreEquivalent trims and ignores case.
                var identity = json["record_identity"] as JsonObject;
                if (!AreEquivalent(
                        GetString(identity?[GetProfilePropertyName(request.Kind)]),
                        source))
                {
                    continue;
                }

                // The null-forgiving operator holds because a null identity yields an empty
                // string, which cannot equal a non-blank source, so that case has already
                // continued.
                identity![GetProfilePropertyName(request.Kind)] = target;
                plan.Mutations.Add(new CollectionRestructuringMutation
                {
                    Path = specimenPath,
                    MutationKind = CollectionRestructuringMutationKind.Write,
                    FileKind = CollectionRestructuringFileKind.Specimen,
                    Description = $"Specimen '{GetSpecimenDisplayName(json, specimenPath)}': {request.Kind} profile {source} → {target}",
                    UpdatedText = json.ToJsonString(IndentedJson),
                    ExpectedExists = true,
                    OriginalSha256 = ComputeSha256(specimenPath),
                    CountsAsSpecimenChange = true
                });
            }
        }

        // The new profile file is listed before the delete. Mutations run in list order, so the
        // target file exists before the source file is removed.
        if (renameSourceProfile && sourceProfile is not null)
        {
            // The target file is named after the resolved target name in the kind's profile
            // folder, for example "Jurassic_v2.json" in the geology folder.
            var targetProfilePath = Path.Combine(GetFolder(snapshot.Paths, request.Kind), target + ".json");
            var newProfileText = RenameProfileJson(sourceProfile.FilePath, request.Kind, target);

            plan.Mutations.Add(new CollectionRestructuringMutation
            {
                Path = targetProfilePath,
                MutationKind = CollectionRestructuringMutationKind.Write,
                FileKind = ToFileKind(request.Kind),
                Description = $"Create renamed {request.Kind} profile '{target}'",
                UpdatedText = newProfileText,
                ExpectedExists = false,
                CountsAsProfileChange = true
            });
            plan.Mutations.Add(new CollectionRestructuringMutation
            {
                Path = sourceProfile.FilePath,
                MutationKind = CollectionRestructuringMutationKind.Delete,
                FileKind = ToFileKind(request.Kind),
                Description = $"Remove old profile file '{source}' after all references are migrated",
                ExpectedExists = true,
                OriginalSha256 = ComputeSha256(sourceProfile.FilePath),
                CountsAsProfileChange = true
            });
        }
        else if (sourceFileExists && targetFileExists)
        {
            plan.Notes.Add(
                $"The source profile file '{source}' is not removed. After migration it may become unused and can be archived from the Structure Audit.");
        }
        else if (!sourceFileExists)
        {
            plan.Notes.Add(
                $"'{source}' is a broken/missing profile reference. The migration repairs those references by redirecting them to the existing profile '{target}'.");
        }

        if (plan.SpecimenChangeCount > 0)
        {
            plan.Warnings.Add(
                $"{plan.SpecimenChangeCount:N0} existing specimen record(s) will be rewritten. A transaction backup will be created before the first write.");
        }

        if (!plan.HasChanges)
        {
            plan.Notes.Add("No site/specimen references matched the requested source profile.");
        }

        return plan;
    }

    /// <summary>
    /// Returns the specimens linked to a Site, giving each one the strongest kind of link it shows.
    /// Checks run in order: explicit site reference, then legacy site code, then, only when
    /// requested, inference from geography and stratigraphy. Because of the continue after each
    /// match, a specimen is listed at most once.
    /// </summary>
    public IReadOnlyList<SiteSpecimenMatch> FindSpecimensForSite(
        CollectionStructureSnapshot snapshot,
        CollectionStructureSite site,
        bool includeLegacyContextMatches)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(site);

        // A missing fossils folder means there are no specimens, and an empty list is returned
        // before the site file is read.
        if (!Directory.Exists(snapshot.Paths.FossilsFolder))
        {
            return [];
        }

        // The site file must parse. A bad site file throws, while bad specimen files are skipped
        // below.
        var siteJson = ParseObject(File.ReadAllText(site.FilePath), site.FilePath);
        var siteContext = BuildSiteContext(siteJson, site.FilePath);
        var matches = new List<SiteSpecimenMatch>();

        foreach (var specimenPath in EnumerateJsonFiles(snapshot.Paths.FossilsFolder))
        {
            JsonObject json;
            try
            {
                json = ParseObject(File.ReadAllText(specimenPath), specimenPath);
            }
            catch
            {
                continue;
            }

            if (MatchesBySiteId(json, siteContext, out var idReason))
            {
                matches.Add(new SiteSpecimenMatch
                {
                    SpecimenPath = specimenPath,
                    SpecimenName = GetSpecimenDisplayName(json, specimenPath),
                    MatchKind = SiteSpecimenMatchKind.ExplicitSiteReference,
                    Reason = idReason
                });
                continue;
            }

            if (MatchesBySiteCode(json, siteContext.SiteName, out var codeReason))
            {
                matches.Add(new SiteSpecimenMatch
                {
                    SpecimenPath = specimenPath,
                    SpecimenName = GetSpecimenDisplayName(json, specimenPath),
                    MatchKind = SiteSpecimenMatchKind.LegacySiteCode,
                    Reason = codeReason
                });
                continue;
            }

            if (includeLegacyContextMatches && MatchesByLegacyContext(json, siteContext, out var contextReason))
            {
                matches.Add(new SiteSpecimenMatch
                {
                    SpecimenPath = specimenPath,
                    SpecimenName = GetSpecimenDisplayName(json, specimenPath),
                    MatchKind = SiteSpecimenMatchKind.LegacyContextInference,
                    Reason = contextReason
                });
            }
        }

        return matches;
    }

    /// <summary>
    /// Builds a plan that pushes the chosen site-owned values onto every specimen
    /// FindSpecimensForSite links to this Site. Every matched specimen receives a Write mutation,
    /// even when no Apply option is set, because the site reference is always rewritten.
    /// </summary>
    public CollectionRestructuringPlan BuildReapplySiteDefaultsPlan(
        CollectionStructureSnapshot snapshot,
        CollectionStructureSite site,
        SiteDefaultsReapplyOptions options)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(options);

        // The site is parsed here and again inside FindSpecimensForSite. This copy supplies the
        // geography and stratigraphy values that get copied.
        var siteJson = ParseObject(File.ReadAllText(site.FilePath), site.FilePath);
        var siteContext = BuildSiteContext(siteJson, site.FilePath);
        var matches = FindSpecimensForSite(snapshot, site, options.IncludeLegacyContextMatches);
        var plan = new CollectionRestructuringPlan
        {
            OperationKey = "reapply-site-defaults",
            Title = "Reapply Site defaults — " + site.Name,
            Summary = "Update selected site-owned defaults on specimens linked to this Site. Specimen-specific acquisition data and observed lithology are preserved."
        };
        plan.Metadata["site_path"] = site.FilePath;
        plan.Metadata["site_name"] = site.Name;
        plan.Metadata["site_unique_id"] = siteContext.UniqueId;
        plan.Metadata["include_legacy_context_matches"] = options.IncludeLegacyContextMatches.ToString();

        var inferredCount = 0;
        foreach (var match in matches)
        {
            // Each specimen is parsed again. A file that became unreadable since the match makes
            // planning throw.
            var specimenJson = ParseObject(File.ReadAllText(match.SpecimenPath), match.SpecimenPath);
            var identity = EnsureObject(specimenJson, "record_identity");

            if (options.ApplyDropdownProfile)
            {
                // Profile names come from the snapshot's site entry, not from the site JSON parsed
                // above.
                identity["dropdown_profile"] = site.DropdownProfile;
            }

            if (options.ApplyGeologyProfile)
            {
                identity["geology_profile"] = site.GeologyProfile;
            }

            if (options.ApplyTaxonomyProfile)
            {
                identity["taxonomy_profile"] = site.TaxonomyProfile;
            }

            // Preserve the site association. For legacy matches, attach the durable Site ID after confirming the match.
            var provenance = EnsureObject(specimenJson, "provenance");
            // Writing both the ID and the name means the specimen will match later through
            // MatchesBySiteId, even if it was found only by site code or context inference this
            // time.
            var siteReference = EnsureObject(provenance, "site_reference");
            siteReference["site_unique_id"] = siteContext.UniqueId;
            siteReference["site_name"] = siteContext.SiteName;

            if (options.ApplyGeographyAndStratigraphy)
            {
                CopySiteGeographyAndStratigraphy(siteJson, specimenJson);
            }

            plan.Mutations.Add(new CollectionRestructuringMutation
            {
                Path = match.SpecimenPath,
                MutationKind = CollectionRestructuringMutationKind.Write,
                FileKind = CollectionRestructuringFileKind.Specimen,
                Description = $"{match.SpecimenName}: {match.Reason}",
                UpdatedText = specimenJson.ToJsonString(IndentedJson),
                ExpectedExists = true,
                OriginalSha256 = ComputeSha256(match.SpecimenPath),
                CountsAsSpecimenChange = true
            });

            // Only inferred matches are counted in the loop. The explicit and site-code counts in
            // the note below are computed from the match list instead.
            if (match.MatchKind == SiteSpecimenMatchKind.LegacyContextInference)
            {
                inferredCount++;
            }
        }

        plan.Notes.Add(
            $"Matched {matches.Count:N0} specimen(s): {matches.Count(match => match.MatchKind == SiteSpecimenMatchKind.ExplicitSiteReference):N0} explicit link(s), {matches.Count(match => match.MatchKind == SiteSpecimenMatchKind.LegacySiteCode):N0} legacy site-code match(es), {inferredCount:N0} inferred context match(es).");

        if (inferredCount > 0)
        {
            plan.Warnings.Add(
                $"{inferredCount:N0} specimen(s) were matched by legacy geography/stratigraphy inference rather than a durable Site ID. Review the impact list carefully before applying.");
        }

        if (options.ApplyGeographyAndStratigraphy)
        {
            plan.Warnings.Add(
                "Geography/stratigraphy reapply changes site-derived location and stratigraphic fields. Acquisition details, privacy flags, specimen observed lithology, and specimen images are intentionally preserved.");
        }

        if (!plan.HasChanges)
        {
            plan.Notes.Add("No specimens matched this Site under the selected matching policy.");
        }

        return plan;
    }

    /// <summary>
    /// Moves every profile that the audit reports as unused into its kind's _Archive folder. The
    /// move is built as a Write of the original text followed by a Delete of the active file.
    /// </summary>
    public CollectionRestructuringPlan BuildArchiveUnusedProfilesPlan(CollectionStructureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The audit is recomputed from the snapshot, so the plan reflects the snapshot's reference
        // counts and not a fresh scan of the disk.
        var audit = Audit(snapshot);
        var plan = new CollectionRestructuringPlan
        {
            OperationKey = "archive-unused-profiles",
            Title = "Archive unused data profiles",
            Summary = "Move active profile files with zero Site references and zero specimen references into their _Archive folders."
        };

        foreach (var profile in audit.UnusedProfiles)
        {
            // A file that is already gone from disk is skipped without a note.
            if (!File.Exists(profile.FilePath))
            {
                continue;
            }

            var archiveFolder = Path.Combine(GetFolder(snapshot.Paths, profile.Kind), ArchiveDirectoryName);
            var archivedPath = Path.Combine(archiveFolder, profile.ProfileName + ArchivedExtension);
            // On a name clash, the archive name gets a timestamp and the first 6 hex characters of
            // the plan ID. For example, "Old" could become
            // "Old_20240101_120000_a1b2c3.json.archived".
            if (File.Exists(archivedPath))
            {
                archivedPath = Path.Combine(
                    archiveFolder,
                    $"{profile.ProfileName}_{DateTime.Now:yyyyMMdd_HHmmss}_{plan.Id.ToString("N")[..6]}{ArchivedExtension}");
            }

            // The text is copied verbatim, without parsing, so the archived copy keeps the
            // profile's exact formatting.
            var originalText = File.ReadAllText(profile.FilePath);
            plan.Mutations.Add(new CollectionRestructuringMutation
            {
                Path = archivedPath,
                MutationKind = CollectionRestructuringMutationKind.Write,
                FileKind = ToFileKind(profile.Kind),
                Description = $"Archive unused {profile.Kind} profile '{profile.ProfileName}'",
                UpdatedText = originalText,
                ExpectedExists = false,
                CountsAsProfileChange = true
            });
            plan.Mutations.Add(new CollectionRestructuringMutation
            {
                Path = profile.FilePath,
                MutationKind = CollectionRestructuringMutationKind.Delete,
                FileKind = ToFileKind(profile.Kind),
                Description = $"Remove '{profile.ProfileName}' from the active {profile.Kind} profile set",
                ExpectedExists = true,
                OriginalSha256 = ComputeSha256(profile.FilePath),
                CountsAsProfileChange = true
            });
        }

        if (audit.UnusedProfiles.Count > 0)
        {
            plan.Warnings.Add(
                "An unused profile may still be a template you intend to use later. Review every listed profile before applying this archive operation.");
        }
        else
        {
            plan.Notes.Add("No unused active profiles were found.");
        }

        return plan;
    }

    /// <summary>
    /// Applies a previewed plan as a single transaction. The order is: validate against the
    /// preview, let the caller close open site and specimen records, back up every touched path,
    /// apply the mutations, validate the results, and write a report. If anything fails after the
    /// backup exists, all touched paths are restored.
    /// </summary>
    public CollectionRestructuringExecutionResult Execute(
        CollectionStructureSnapshot snapshot,
        CollectionRestructuringPlan plan,
        Action<string>? closeOpenRecord = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(plan);
        if (!plan.HasChanges)
        {
            throw new InvalidOperationException("The restructuring plan contains no changes to apply.");
        }

        // If this call throws, no validation, backup or file change has happened yet.
        CalteMex.Licensing.CollectionMutationGuard.Demand("restructure a collection");

        // Runs before the backup is made, so a stale plan fails without writing anything, not even
        // a backup folder.
        ValidateExpectedState(plan);
        // Paths are normalized and deduplicated case-insensitively. A path that is both written
        // and deleted in the same plan is backed up and restored once.
        var touchedPaths = plan.Mutations
            .Select(mutation => Path.GetFullPath(mutation.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only site and specimen files are offered to the callback, and only those that exist. The
        // callback receives the path exactly as stored in the plan, not the normalized one.
        foreach (var mutation in plan.Mutations.Where(mutation => mutation.CountsAsSiteChange || mutation.CountsAsSpecimenChange))
        {
            if (File.Exists(mutation.Path) && closeOpenRecord is not null)
            {
                closeOpenRecord(mutation.Path);
            }
        }

        // The backup also covers paths that do not exist yet. Their manifest entries carry existed
        // = false, so a rollback deletes any file the plan created there.
        var backupFolder = CreateTransactionBackup(snapshot.Paths, plan, touchedPaths);
        var rolledBack = false;

        try
        {
            foreach (var mutation in plan.Mutations)
            {
                // Mutations run strictly in list order. This is what makes a rename's create
                // happen before its delete.
                ApplyMutation(mutation);
            }

            ValidatePostExecutionState(snapshot, plan);
            // This report is written inside the try, so an exception while writing it also
            // triggers the rollback below.
            var reportPath = WriteExecutionReport(backupFolder, plan, success: true, rolledBack: false, error: null);
            return new CollectionRestructuringExecutionResult
            {
                Success = true,
                RolledBack = false,
                BackupFolder = backupFolder,
                ReportPath = reportPath,
                ChangedFileCount = touchedPaths.Count,
                Message = $"Restructuring completed successfully. {touchedPaths.Count:N0} file path(s) changed."
            };
        }
        catch (Exception ex)
        {
            try
            {
                // If the restore throws partway through, some files may already be restored and
                // others not. The error message therefore points at the preserved backup folder
                // and report.
                RestoreFromTransactionBackup(snapshot.Paths, backupFolder, touchedPaths);
                rolledBack = true;
            }
            catch (Exception rollbackEx)
            {
                var reportPath = WriteExecutionReport(backupFolder, plan, false, false, ex.Message + " | Rollback error: " + rollbackEx.Message);
                throw new InvalidOperationException(
                    "The restructuring operation failed and automatic rollback also encountered an error. " +
                    $"The transaction backup is preserved at '{backupFolder}'. Review the report '{reportPath}'.",
                    ex);
            }

            var finalReportPath = WriteExecutionReport(backupFolder, plan, false, rolledBack, ex.Message);
            throw new InvalidOperationException(
                "The restructuring operation failed. All touched files were restored from the transaction backup. " +
                $"Backup/report: '{finalReportPath}'. Reason: {ex.Message}",
                ex);
        }
    }

    /// <summary>
    /// Runs before any write. Each mutation's path must still exist or be absent as recorded at
    /// preview, and existing files with a recorded hash must still have that hash. A mutation with
    /// a null ExpectedExists skips the existence check.
    /// </summary>
    private static void ValidateExpectedState(CollectionRestructuringPlan plan)
    {
        foreach (var mutation in plan.Mutations)
        {
            var path = Path.GetFullPath(mutation.Path);
            var exists = File.Exists(path);
            if (mutation.ExpectedExists.HasValue && exists != mutation.ExpectedExists.Value)
            {
                var expected = mutation.ExpectedExists.Value ? "exist" : "not exist";
                throw new InvalidOperationException(
                    $"The structure changed after preview: '{path}' was expected to {expected}. Refresh and preview the operation again.");
            }

            // The hash is compared only when the file exists and a hash was recorded. Writes to
            // new files, such as archive copies, are therefore checked for absence only.
            if (exists && !string.IsNullOrWhiteSpace(mutation.OriginalSha256)
                && !string.Equals(ComputeSha256(path), mutation.OriginalSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"'{path}' changed after preview. No restructuring changes were applied. Refresh and preview again.");
            }
        }
    }

    /// <summary>
    /// The file is hashed as uppercase hex. Opening it with FileShare.ReadWrite lets the hash run
    /// while another process keeps the file open for writing.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        // Comparisons elsewhere ignore case, so the uppercase output of Convert.ToHexString
        // matches hashes stored in either case.
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static void ApplyMutation(CollectionRestructuringMutation mutation)
    {
        // Normalized here as well, so relative plan paths resolve against the current directory in
        // the same way as in backup and validation.
        var path = Path.GetFullPath(mutation.Path);
        switch (mutation.MutationKind)
        {
            case CollectionRestructuringMutationKind.Write:
                if (mutation.UpdatedText is null)
                {
                    throw new InvalidOperationException($"No output content was prepared for '{path}'.");
                }

                // Creates missing parent folders, such as a kind's _Archive folder the first time
                // a profile is archived there.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                JsonStore.SaveRawJson(path, mutation.UpdatedText, "Safe collection restructuring");
                break;
            case CollectionRestructuringMutationKind.Delete:
                // Deleting a path that no longer exists is a no-op, not an error.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mutation.MutationKind));
        }
    }

    /// <summary>
    /// Copies every touched file into Files/ under a new transaction folder and writes
    /// manifest.json, which RestoreFromTransactionBackup relies on. The folder name joins a local
    /// timestamp, the sanitized operation key and 8 hex characters of the plan ID.
    /// </summary>
    private static string CreateTransactionBackup(
        CollectionPaths paths,
        CollectionRestructuringPlan plan,
        IReadOnlyList<string> touchedPaths)
    {
        var backupRoot = Path.Combine(paths.DocumentsFolder, BackupDirectoryName);
        Directory.CreateDirectory(backupRoot);

        // Falls back to the title only when the operation key is empty. Every plan built in this
        // class sets a key.
        var safeTitle = SanitizeFileName(plan.OperationKey.Length > 0 ? plan.OperationKey : plan.Title);
        var backupFolder = Path.Combine(
            backupRoot,
            $"{DateTime.Now:yyyyMMdd_HHmmss}_{safeTitle}_{plan.Id.ToString("N")[..8]}");
        Directory.CreateDirectory(backupFolder);
        Directory.CreateDirectory(Path.Combine(backupFolder, "Files"));

        var manifestFiles = new List<object>();
        foreach (var filePath in touchedPaths)
        {
            var existed = File.Exists(filePath);
            var relativeOriginal = MakeSafeRelativePath(paths.DataFolder, filePath);
            // Backup names are prefixed with the first 16 hex characters of a SHA-256 of the full
            // path. Two files named "A.json" in different folders therefore get different backup
            // copies.
            var pathHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(filePath))))[..16];
            var backupRelative = Path.Combine("Files", pathHash + "_" + SanitizeFileName(Path.GetFileName(filePath)));
            var destination = Path.Combine(backupFolder, backupRelative);

            // Files that do not exist yet are recorded but not copied, so their backup_relative
            // stays null.
            if (existed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(filePath, destination, overwrite: true);
            }

            // The restore step reads path, existed and backup_relative back from these entries, so
            // renaming these properties breaks rollback.
            manifestFiles.Add(new
            {
                path = filePath,
                relative_path = relativeOriginal,
                existed,
                backup_relative = existed ? backupRelative : null
            });
        }

        // Apart from the files array, the manifest is descriptive. It records the plan and its
        // mutations so a person can inspect the transaction later.
        var manifest = new
        {
            transaction_version = 1,
            id = plan.Id,
            created_at_utc = DateTimeOffset.UtcNow,
            source_folder = new
            {
                paths.DataFolder
            },
            operation = new
            {
                plan.OperationKey,
                plan.Title,
                plan.Summary
            },
            warnings = plan.Warnings,
            notes = plan.Notes,
            metadata = plan.Metadata,
            files = manifestFiles,
            mutations = plan.Mutations.Select(mutation => new
            {
                path = Path.GetFullPath(mutation.Path),
                mutation = mutation.MutationKind.ToString(),
                file_kind = mutation.FileKind.ToString(),
                expected_exists = mutation.ExpectedExists,
                original_sha256 = mutation.OriginalSha256,
                description = mutation.Description
            }).ToArray()
        };

        File.WriteAllText(Path.Combine(backupFolder, "manifest.json"), JsonSerializer.Serialize(manifest, IndentedJson));
        return backupFolder;
    }

    /// <summary>
    /// Reads the manifest, then walks the touched paths. Files that existed are copied back from
    /// their backup copies, and files that did not exist are deleted if the plan created them.
    /// Paths that are not in the manifest are skipped.
    /// </summary>
    private static void RestoreFromTransactionBackup(CollectionPaths paths, string backupFolder, IReadOnlyList<string> touchedPaths)
    {
        var manifestPath = Path.Combine(backupFolder, "manifest.json");
        using var manifestDoc = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var backupRecords = new Dictionary<string, (bool Existed, string? BackupRelative)>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifestDoc.RootElement.GetProperty("files").EnumerateArray())
        {
            var originalPath = file.GetProperty("path").GetString() ?? string.Empty;
            var existed = file.GetProperty("existed").GetBoolean();
            var backupRelative = file.TryGetProperty("backup_relative", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
            // Keys are normalized full paths compared without case, matching how touchedPaths was
            // built in Execute.
            backupRecords[Path.GetFullPath(originalPath)] = (existed, backupRelative is null ? null : Path.Combine(backupFolder, backupRelative));
        }

        foreach (var originalPath in touchedPaths)
        {
            var normalized = Path.GetFullPath(originalPath);
            if (!backupRecords.TryGetValue(normalized, out var record))
            {
                continue;
            }

            if (record.Existed)
            {
                // A file that existed but has no readable backup copy stops the restore at that
                // point. Execute reports this as a rollback failure.
                if (string.IsNullOrWhiteSpace(record.BackupRelative) || !File.Exists(record.BackupRelative))
                {
                    throw new IOException($"Backup copy missing for '{normalized}'.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(normalized)!);
                File.Copy(record.BackupRelative, normalized, overwrite: true);
            }
            else if (File.Exists(normalized))
            {
                File.Delete(normalized);
            }
        }
    }

    /// <summary>
    /// Checks the result after all mutations have run. Every Write target must exist and parse as
    /// JSON. For a profile migration, no reference to the source name may remain in the record sets
    /// that were updated. Any throw here sends Execute into rollback.
    /// </summary>
    private static void ValidatePostExecutionState(CollectionStructureSnapshot snapshot, CollectionRestructuringPlan plan)
    {
        foreach (var mutation in plan.Mutations.Where(mutation => mutation.MutationKind == CollectionRestructuringMutationKind.Write))
        {
            if (!File.Exists(mutation.Path))
            {
                throw new IOException($"Expected output file '{mutation.Path}' was not created.");
            }

            var text = File.ReadAllText(mutation.Path);
            try
            {
                // Any valid JSON passes here, including a non-object root. The parsed value is
                // discarded.
                _ = JsonNode.Parse(text);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Output file '{mutation.Path}' is not valid JSON.", ex);
            }
        }

        if (string.Equals(plan.OperationKey, "profile-reference-migration", StringComparison.OrdinalIgnoreCase)
            && plan.Metadata.TryGetValue("profile_kind", out var kindText)
            && Enum.TryParse<CollectionProfileKind>(kindText, out var kind)
            && plan.Metadata.TryGetValue("source_profile", out var source))
        {
            // A missing or unparsable flag counts as true, so in doubt that folder is rescanned.
            // For example, "False" parses to false and excludes the sites folder.
            var updateSites = !plan.Metadata.TryGetValue("update_sites", out var updateSitesText) || !bool.TryParse(updateSitesText, out var parsedSites) || parsedSites;
            var updateSpecimens = !plan.Metadata.TryGetValue("update_specimens", out var updateSpecimensText) || !bool.TryParse(updateSpecimensText, out var parsedSpecimens) || parsedSpecimens;
            // The count rescans the folders on disk. A matching reference in any file the plan did
            // not touch also fails the migration and rolls it back.
            var remaining = CountProfileReferences(snapshot.Paths, kind, source, updateSites, updateSpecimens);
            if (remaining > 0)
            {
                throw new InvalidOperationException(
                    $"Validation found {remaining:N0} remaining '{source}' {kind} reference(s) in the record sets selected for migration. No changes were kept.");
            }
        }
    }

    /// <summary>
    /// Counts files in the chosen folders, outside _Archive folders, whose record_identity property
    /// for the kind equals the name after trimming and ignoring case. Files that fail to parse are
    /// ignored and never counted.
    /// </summary>
    private static int CountProfileReferences(CollectionPaths paths, CollectionProfileKind kind, string profileName, bool updateSites, bool updateSpecimens)
    {
        var count = 0;
        var folders = new List<string>();
        if (updateSites)
        {
            folders.Add(paths.SitesFolder);
        }

        if (updateSpecimens)
        {
            folders.Add(paths.FossilsFolder);
        }

        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            foreach (var file in EnumerateJsonFiles(folder))
            {
                try
                {
                    var json = ParseObject(File.ReadAllText(file), file);
                    var identity = json["record_identity"] as JsonObject;
                    if (AreEquivalent(GetString(identity?[GetProfilePropertyName(kind)]), profileName))
                    {
                        count++;
                    }
                }
                catch
                {
                }
            }
        }

        return count;
    }

    private static string WriteExecutionReport(string backupFolder, CollectionRestructuringPlan plan, bool success, bool rolledBack, string? error)
    {
        // The report has a fixed name, so a later call for the same backup folder overwrites the
        // earlier report.
        var reportPath = Path.Combine(backupFolder, "execution-result.json");
        var payload = new
        {
            completed_at_utc = DateTimeOffset.UtcNow,
            success,
            rolled_back = rolledBack,
            error,
            plan_title = plan.Title,
            affected_files = plan.Mutations.Select(mutation => Path.GetFullPath(mutation.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
        File.WriteAllText(reportPath, JsonSerializer.Serialize(payload, IndentedJson));
        return reportPath;
    }

    /// <summary>
    /// Returns the profile's text for its new name. Only geology profiles carry their name inside
    /// the file, in Profile.Name, which is set along with a fresh ModifiedAtUtc. Other kinds come
    /// back reformatted but otherwise unchanged.
    /// </summary>
    private static string RenameProfileJson(string profilePath, CollectionProfileKind kind, string newName)
    {
        var root = ParseObject(File.ReadAllText(profilePath), profilePath);
        if (kind == CollectionProfileKind.Geology)
        {
            if (root["Profile"] is not JsonObject profileMetadata)
            {
                throw new InvalidOperationException(
                    $"Geology profile '{Path.GetFileNameWithoutExtension(profilePath)}' does not contain the expected Profile metadata object.");
            }

            profileMetadata["Name"] = newName;
            profileMetadata["ModifiedAtUtc"] = DateTimeOffset.UtcNow;
        }

        return root.ToJsonString(IndentedJson);
    }

    /// <summary>
    /// Copies only the listed stratigraphy and location keys from site to specimen. Any other
    /// specimen field, such as observed lithology or acquisition data, is left untouched, and a key
    /// the site lacks leaves the specimen's own value in place.
    /// </summary>
    private static void CopySiteGeographyAndStratigraphy(JsonObject site, JsonObject specimen)
    {
        var siteGeology = site["geology_and_context"] as JsonObject;
        // The specimen gets a geology_and_context object, and a provenance object below, even when
        // the site has none, so the rewritten specimen may gain empty objects.
        var specimenGeology = EnsureObject(specimen, "geology_and_context");
        if (siteGeology is not null)
        {
            CopyNodeIfPresent(siteGeology, specimenGeology, "lithostratigraphy");
            CopyNodeIfPresent(siteGeology, specimenGeology, "geological_age");
            CopyNodeIfPresent(siteGeology, specimenGeology, "paleocoordinate");
            CopyNodeIfPresent(siteGeology, specimenGeology, "geological_references");
        }

        var siteProvenance = site["provenance"] as JsonObject;
        var specimenProvenance = EnsureObject(specimen, "provenance");
        if (siteProvenance is not null)
        {
            foreach (var key in new[]
                     {
                         "country", "province_state", "region", "locality", "site_type", "elevation_m",
                         "land_owner", "access_description", "gps_coordinates", "advanced_georeference"
                     })
            {
                CopyNodeIfPresent(siteProvenance, specimenProvenance, key);
            }
        }
    }

    /// <summary>
    /// A property holding JSON null reads as null, so it is treated like a missing key and not
    /// copied.
    /// </summary>
    private static void CopyNodeIfPresent(JsonObject source, JsonObject destination, string key)
    {
        if (source[key] is not null)
        {
            // The node is deep-cloned because a JsonNode can belong to only one parent. Attaching
            // the site's own node would throw.
            destination[key] = source[key]!.DeepClone();
        }
    }

    /// <summary>
    /// Checks for an explicit link stored on the specimen. The ID is tried first, and only when the
    /// Site has a non-blank ID; the name is tried second, and only when the specimen's stored name
    /// is non-blank.
    /// </summary>
    private static bool MatchesBySiteId(JsonObject specimen, SiteContext site, out string reason)
    {
        reason = string.Empty;
        var siteReference = ((specimen["provenance"] as JsonObject)?["site_reference"] as JsonObject)
            ?? null;
        if (siteReference is null)
        {
            return false;
        }

        var id = GetString(siteReference["site_unique_id"]);
        var name = GetString(siteReference["site_name"]);
        if (!string.IsNullOrWhiteSpace(site.UniqueId) && AreEquivalent(id, site.UniqueId))
        {
            reason = $"explicit Site ID link to '{site.SiteName}'";
            return true;
        }

        if (!string.IsNullOrWhiteSpace(name) && AreEquivalent(name, site.SiteName))
        {
            reason = $"explicit Site name link to '{site.SiteName}'";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks for a legacy link: the specimen's provenance.site_code equals the Site name, or one
    /// of four decoded filename fields does. The fields are tried in the listed order and the first
    /// hit wins.
    /// </summary>
    private static bool MatchesBySiteCode(JsonObject specimen, string siteName, out string reason)
    {
        reason = string.Empty;
        var provenance = specimen["provenance"] as JsonObject;
        var code = GetString(provenance?["site_code"]);
        if (AreEquivalent(code, siteName))
        {
            reason = $"legacy provenance.site_code matches '{siteName}'";
            return true;
        }

        var filenameFields = ((specimen["ai_extensions"] as JsonObject)?["decoded_filename_fields"] as JsonObject);
        foreach (var key in new[] { "SiteCode", "site_code", "site", "Site" })
        {
            var decodedCode = GetString(filenameFields?[key]);
            if (AreEquivalent(decodedCode, siteName))
            {
                reason = $"legacy decoded site code matches '{siteName}'";
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Infers a link from matching geography, stratigraphy and GPS. Country, province or state and
    /// region weigh 1; locality and formation weigh 2; GPS weighs 3. A match needs a score of at
    /// least 3 and no conflicting field. For example, country plus locality gives 3 and matches,
    /// country plus region gives 2 and does not, and any differing locality blocks the match.
    /// </summary>
    private static bool MatchesByLegacyContext(JsonObject specimen, SiteContext site, out string reason)
    {
        reason = string.Empty;
        var provenance = specimen["provenance"] as JsonObject;
        var stratigraphy = ((specimen["geology_and_context"] as JsonObject)?["lithostratigraphy"] as JsonObject);
        var gps = provenance?["gps_coordinates"] as JsonObject;

        var score = 0;
        var blockers = 0;
        var evidence = new List<string>();

        EvaluateField("country", site.Country, GetString(provenance?["country"]), 1, ref score, ref blockers, evidence);
        EvaluateField("province/state", site.ProvinceState, GetString(provenance?["province_state"]), 1, ref score, ref blockers, evidence);
        EvaluateField("region", site.Region, GetString(provenance?["region"]), 1, ref score, ref blockers, evidence);
        EvaluateField("locality", site.Locality, GetString(provenance?["locality"]), 2, ref score, ref blockers, evidence);
        EvaluateField("formation", site.Formation, GetString(stratigraphy?["formation"]), 2, ref score, ref blockers, evidence);

        var specimenLat = GetDouble(gps?["latitude"]);
        var specimenLon = GetDouble(gps?["longitude"]);
        // Coordinates count only when both sides have both values. Partial GPS neither scores nor
        // blocks.
        if (site.Latitude.HasValue
            && site.Longitude.HasValue
            && specimenLat.HasValue
            && specimenLon.HasValue)
        {
            // The tolerance is 0.0005 degrees on each axis, about 55 m of latitude. Agreement adds
            // 3, which alone reaches the threshold; a larger gap blocks the match.
            if (Math.Abs(site.Latitude.Value - specimenLat.Value) <= 0.0005
                && Math.Abs(site.Longitude.Value - specimenLon.Value) <= 0.0005)
            {
                score += 3;
                evidence.Add("GPS");
            }
            else
            {
                blockers++;
            }
        }

        if (blockers == 0 && score >= 3)
        {
            reason = "legacy context match: " + string.Join(", ", evidence);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A field that is blank on either side is ignored. A field that is filled on both sides either
    /// adds its weight and a piece of evidence or adds one blocker.
    /// </summary>
    private static void EvaluateField(string name, string expected, string actual, int weight, ref int score, ref int blockers, List<string> evidence)
    {
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual))
        {
            return;
        }

        if (AreEquivalent(expected, actual))
        {
            score += weight;
            evidence.Add(name);
        }
        else
        {
            blockers++;
        }
    }

    /// <summary>
    /// Extracts what the matchers need from a site record. Missing parts become empty strings or
    /// null coordinates, never null strings.
    /// </summary>
    private static SiteContext BuildSiteContext(JsonObject site, string sitePath)
    {
        var identity = site["record_identity"] as JsonObject;
        var provenance = site["provenance"] as JsonObject;
        var gps = provenance?["gps_coordinates"] as JsonObject;
        var stratigraphy = ((site["geology_and_context"] as JsonObject)?["lithostratigraphy"] as JsonObject);

        return new SiteContext(
            GetString(identity?["unique_id"]),
            FirstNonBlank(GetString(identity?["designation"]), GetString(identity?["inventory_number"]), Path.GetFileNameWithoutExtension(sitePath)),
            GetString(provenance?["country"]),
            GetString(provenance?["province_state"]),
            GetString(provenance?["region"]),
            GetString(provenance?["locality"]),
            GetString(stratigraphy?["formation"]),
            GetDouble(gps?["latitude"]),
            GetDouble(gps?["longitude"]));
    }

    private static string GetSpecimenDisplayName(JsonObject specimen, string specimenPath)
    {
        var identity = specimen["record_identity"] as JsonObject;
        // For specimens the order is reversed: the inventory number comes before the designation,
        // ahead of the file name.
        return FirstNonBlank(GetString(identity?["inventory_number"]), GetString(identity?["designation"]), Path.GetFileNameWithoutExtension(specimenPath));
    }

    /// <summary>
    /// Uses the snapshot's stored profile names, not the site file. An unknown kind compares
    /// against an empty string.
    /// </summary>
    private static bool SiteMatchesProfile(CollectionStructureSite site, CollectionProfileKind kind, string profileName)
        => AreEquivalent(
            kind switch
            {
                CollectionProfileKind.Dropdown => site.DropdownProfile,
                CollectionProfileKind.Geology => site.GeologyProfile,
                CollectionProfileKind.Taxonomy => site.TaxonomyProfile,
                _ => string.Empty
            },
            profileName);

    /// <summary>
    /// Returns the first profile of the kind whose name matches after trimming and ignoring case.
    /// Null means the snapshot has no such profile.
    /// </summary>
    private static CollectionStructureProfile? FindProfile(
        CollectionStructureSnapshot snapshot,
        CollectionProfileKind kind,
        string profileName)
        => snapshot.Profiles.FirstOrDefault(profile
            => profile.Kind == kind && AreEquivalent(profile.Name, profileName));

    /// <summary>
    /// The property name inside record_identity that holds the profile name for a kind. An unknown
    /// kind throws.
    /// </summary>
    private static string GetProfilePropertyName(CollectionProfileKind kind)
        => kind switch
        {
            CollectionProfileKind.Dropdown => "dropdown_profile",
            CollectionProfileKind.Geology => "geology_profile",
            CollectionProfileKind.Taxonomy => "taxonomy_profile",
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

    private static string GetFolder(CollectionPaths paths, CollectionProfileKind kind)
        => kind switch
        {
            CollectionProfileKind.Dropdown => paths.DropdownFolder,
            CollectionProfileKind.Geology => paths.GeologyFolder,
            CollectionProfileKind.Taxonomy => paths.TaxonomyFolder,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

    /// <summary>
    /// Unlike GetFolder and GetProfilePropertyName, an unknown kind maps to Other here instead of
    /// throwing.
    /// </summary>
    private static CollectionRestructuringFileKind ToFileKind(CollectionProfileKind kind)
        => kind switch
        {
            CollectionProfileKind.Dropdown => CollectionRestructuringFileKind.DropdownProfile,
            CollectionProfileKind.Geology => CollectionRestructuringFileKind.GeologyProfile,
            CollectionProfileKind.Taxonomy => CollectionRestructuringFileKind.TaxonomyProfile,
            _ => CollectionRestructuringFileKind.Other
        };

    /// <summary>
    /// Searches recursively for *.json files and drops any path that has a segment named _Archive,
    /// compared without case. Results are sorted case-insensitively, so plan order is stable across
    /// runs.
    /// </summary>
    private static IEnumerable<string> EnumerateJsonFiles(string folder)
        => Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories)
            .Where(path => !path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(segment => string.Equals(segment, ArchiveDirectoryName, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Both invalid JSON and a non-object root end up as one InvalidOperationException that names
    /// the file. The specific cause is kept as the inner exception.
    /// </summary>
    private static JsonObject ParseObject(string text, string filePath)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject
                ?? throw new InvalidOperationException("The JSON root is not an object.");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"'{filePath}' contains invalid JSON.", ex);
        }
    }

    /// <summary>
    /// Returns the child object, creating it if needed. A property that exists but holds another
    /// JSON type, such as a string, is replaced by an empty object, and its old value is lost.
    /// </summary>
    private static JsonObject EnsureObject(JsonObject parent, string propertyName)
    {
        if (parent[propertyName] is JsonObject child)
        {
            return child;
        }

        child = [];
        parent[propertyName] = child;
        return child;
    }

    /// <summary>
    /// Reads a node as trimmed text. A JSON string returns its value, and another scalar returns
    /// its JSON text, so 42 gives "42". An object is read through the first non-blank Label, Name,
    /// Value or Id property, checked recursively, so {"Label":" Morrison "} gives "Morrison".
    /// Anything else, including arrays and null, gives an empty string.
    /// </summary>
    private static string GetString(JsonNode? node)
    {
        if (node is null)
        {
            return string.Empty;
        }

        if (node is JsonValue value)
        {
            try
            {
                return value.GetValue<string>()?.Trim() ?? string.Empty;
            }
            catch
            {
                return value.ToJsonString().Trim('"').Trim();
            }
        }

        if (node is JsonObject obj)
        {
            foreach (var propertyName in new[] { "Label", "label", "Name", "name", "Value", "value", "Id", "id" })
            {
                var text = GetString(obj[propertyName]);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture, so "45.5" gives
    /// 45.5. A string like "45,5" or any non-value node gives null.
    /// </summary>
    private static double? GetDouble(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        try
        {
            return value.GetValue<double>();
        }
        catch
        {
            // Fall through to the string parser below.
        }

        try
        {
            if (double.TryParse(value.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
        }
        catch
        {
            // Missing or non-numeric coordinates are treated as unavailable.
        }

        return null;
    }

    /// <summary>
    /// Trims both sides and compares using the current culture, ignoring case, so " jurassic" and
    /// "Jurassic " are equal.
    /// </summary>
    private static bool AreEquivalent(string a, string b)
        => string.Equals(a?.Trim(), b?.Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is blank.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// Makes a typed profile name usable as a file name: characters invalid for file names become
    /// '_', and outer spaces and trailing dots are removed. "Upper/Lower." becomes "Upper_Lower"; a
    /// name left blank falls back to a default per kind.
    /// </summary>
    private static string SanitizeProfileName(string name, CollectionProfileKind kind)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string((name ?? string.Empty).Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(sanitized)
            ? kind switch
            {
                CollectionProfileKind.Dropdown => "New_Dropdown_Profile",
                CollectionProfileKind.Geology => "New_Geology_Profile",
                CollectionProfileKind.Taxonomy => "New_Taxonomy_Profile",
                _ => "New_Profile"
            }
            : sanitized;
    }

    /// <summary>
    /// Used for backup folder and file names. Whitespace is also replaced, so "My Plan" becomes
    /// "My_Plan", and leading or trailing underscores are trimmed. Blank input gives "restructure".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string((name ?? string.Empty).Select(ch => invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "restructure" : sanitized.Trim('_');
    }

    private static string MakeSafeRelativePath(string root, string path)
    {
        // The result is used only for the manifest's relative_path field. Restore works from the
        // absolute path instead.
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var fullPath = Path.GetFullPath(path);
        // The trailing separator keeps a sibling such as "Data2" from counting as inside "Data";
        // a drive root already ends in one. Outside paths are flattened under "_external".
        return fullPath.StartsWith(Path.EndsInDirectorySeparator(rootPath) ? rootPath : rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? Path.GetRelativePath(rootPath, fullPath)
            : "_external" + Path.DirectorySeparatorChar + SanitizeFileName(fullPath);
    }

    /// <summary>
    /// Holds the Site values the matchers compare against. BuildSiteContext always fills the string
    /// fields with non-null text, and the coordinates are null when absent or unparsable.
    /// </summary>
    private sealed record SiteContext(
        string UniqueId,
        string SiteName,
        string Country,
        string ProvinceState,
        string Region,
        string Locality,
        string Formation,
        double? Latitude,
        double? Longitude);
}
