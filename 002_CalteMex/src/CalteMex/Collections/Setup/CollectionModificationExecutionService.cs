/*
 * Applies an already reviewed Modify Collection plan to the files of one existing Collection, and
 * can undo the changes if something fails. Execute first checks the plan's preconditions. It then
 * captures the text of every file the plan may touch, both in memory and in a timestamped backup
 * folder. Next it creates any missing profile catalogs and walks the Site modifications in order,
 * recording each file it creates. On any exception, Rollback deletes the recorded created files
 * and writes the captured originals back. The returned result keeps the same two lists, so a
 * caller can still undo a finished run.
 */
using CalteMex.Collections.Setup;
using CalteMex.Collections.Structure;
using CalteMex.Licensing;
using CalteMex.Pbdb.Profiles;
using CalteMex.Storage;

namespace CalteMex.Collections.Setup;

/// <summary>
/// Applies a previously calculated Modify Collection plan as one guarded transaction.
///
/// This service performs the durable metadata mutations for an existing Collection:
/// Site creation, Site rewrite, Site archival, and reusable profile catalog creation.
/// It deliberately does not delete PBDB records.
/// </summary>
public sealed class CollectionModificationExecutionService
{
    private readonly SiteRecordSetupService _siteService = new();
    private readonly CollectionProfileSetupService _profileService = new();
    private readonly CollectionStructureService _structureService = new(null, null);

    public CollectionModificationExecutionResult Execute(
        CollectionStructureSnapshot snapshot,
        CollectionModificationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(plan);
        // The guard is demanded after the null checks and before any folder or file is created, so
        // a refused mutation leaves disk untouched.
        CollectionMutationGuard.Demand("modify collection sites and profiles");

        ValidateApplicationPreconditions(snapshot, plan);

        var paths = snapshot.Paths;
        // The timestamp is only to the second, so the appended GUID keeps two runs started in the
        // same second from sharing a backup folder.
        string transactionBackup = Path.Combine(
            CalteMexStoragePaths.LocalTempRoot,
            "CollectionTransactions",
            "ModifyCollection_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transactionBackup);

        // Keys are full paths. A null value means the file did not exist before the run, and
        // Rollback deletes any such file it finds.
        var original = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var created = new List<string>();

        // ToList materialises the whole list before the first read, so every capture happens
        // before anything is written.
        foreach (var file in ManagedCollectionFiles(paths, plan).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            string full = Path.GetFullPath(file);
            if (File.Exists(full))
            {
                original[full] = File.ReadAllText(full);
                // original.Count is read after the insert, so the first captured file becomes
                // 0001_<name>, the second 0002_<name>. The prefix keeps same-named files from
                // different folders apart.
                File.WriteAllText(Path.Combine(transactionBackup, $"{original.Count:D4}_{Path.GetFileName(full)}"), original[full]!);
            }
            else
            {
                original[full] = null;
            }
        }

        int changedSites = 0;
        int archivedSites = 0;

        try
        {
            // Profiles are created before any Site is written, so a Site never points at a catalog
            // that does not exist yet.
            EnsureReusableProfiles(paths, plan, created);

            foreach (var modification in plan.Sites)
            {
                switch (modification.ChangeKind)
                {
                    case CollectionSiteChangeKind.New:
                    {
                        string target = _siteService.BuildSiteRecordFilePath(paths.SitesFolder, modification.Current.SiteName);
                        string json = _siteService.CreateEmptySiteRecordJson(modification.Current);
                        JsonStore.SaveRawJson(target, json, "Modify Collection site creation");
                        // The target was already yielded by ManagedCollectionFiles, so it is
                        // normally in original. The originals pass then restores it, or deletes it
                        // if it was absent; an uncaptured target is listed as created instead.
                        if (!original.ContainsKey(Path.GetFullPath(target)))
                            created.Add(target);
                        changedSites++;
                        break;
                    }

                    case CollectionSiteChangeKind.Modified:
                    {
                        // The file is checked again here because it may have changed or vanished
                        // between review and apply.
                        if (string.IsNullOrWhiteSpace(modification.OriginalFilePath) || !File.Exists(modification.OriginalFilePath))
                            throw new FileNotFoundException("The Site changed or disappeared after review.", modification.OriginalFilePath);

                        string target = _siteService.BuildSiteRecordFilePath(paths.SitesFolder, modification.Current.SiteName);
                        string json = _siteService.UpdateExistingSiteJson(File.ReadAllText(modification.OriginalFilePath), modification.Current);
                        // A rename must not overwrite another Site's file. The check only applies
                        // when the name change moves the target to a different path.
                        if (!SamePath(modification.OriginalFilePath, target) && File.Exists(target))
                            throw new IOException("A Site file named '" + Path.GetFileName(target) + "' already exists.");

                        // The new file is saved before the old one is deleted, so a failed save
                        // still leaves the old file in place.
                        JsonStore.SaveRawJson(target, json, "Modify Collection site update");
                        if (!SamePath(modification.OriginalFilePath, target))
                        {
                            File.Delete(modification.OriginalFilePath);
                            SharedJsonFileStore.ForgetTrackedVersion(modification.OriginalFilePath);
                            if (!original.ContainsKey(Path.GetFullPath(target)))
                                created.Add(target);
                        }
                        changedSites++;
                        break;
                    }

                    case CollectionSiteChangeKind.Archive:
                    {
                        if (string.IsNullOrWhiteSpace(modification.OriginalFilePath) || !File.Exists(modification.OriginalFilePath))
                            throw new FileNotFoundException("The Site changed or disappeared after review.", modification.OriginalFilePath);

                        // The archived copy is new and goes into created so rollback removes it,
                        // while the source file is restored from original.
                        string archivePath = _structureService.ArchiveSite(paths, modification.OriginalFilePath);
                        created.Add(archivePath);
                        archivedSites++;
                        changedSites++;
                        break;
                    }
                }
            }

            return new CollectionModificationExecutionResult
            {
                Paths = paths,
                TransactionBackupFolder = transactionBackup,
                PbdbGenerationPlan = plan.BuildPbdbGenerationPlan(),
                ChangedSiteCount = changedSites,
                ArchivedSiteCount = archivedSites,
                OriginalFiles = original,
                CreatedFiles = created
            };
        }
        catch
        {
            // Rollback swallows its own errors, so the bare throw rethrows the failure that
            // started the rollback with its stack intact.
            Rollback(original, created);
            throw;
        }
    }

    /// <summary>
    /// Undoes a run that already succeeded, using the lists kept in the result; the backup folder
    /// is not consulted.
    /// </summary>
    public void Rollback(CollectionModificationExecutionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Rollback(result.OriginalFiles, result.CreatedFiles);
    }

    private void ValidateApplicationPreconditions(
        CollectionStructureSnapshot snapshot,
        CollectionModificationPlan plan)
    {
        // SamePath resolves both folders to full paths, so a relative and an absolute spelling of
        // the same folder pass this check.
        if (!SamePath(snapshot.Collection.DataFolder, plan.UpdatedCollection.DataFolder))
        {
            throw new InvalidOperationException(
                "Modify Collection does not move the physical collection folder. Use the advanced storage migration tools for that operation.");
        }

        // Names are trimmed and compared without case, so "Site A" and " site a " collide.
        // Archived Sites are left out, so a new Site may reuse an archived name.
        var active = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var modification in plan.Sites.Where(s => s.ChangeKind != CollectionSiteChangeKind.Archive))
        {
            if (string.IsNullOrWhiteSpace(modification.Current.SiteName))
                throw new InvalidOperationException("Every active Site requires a name.");

            if (!active.Add(modification.Current.SiteName.Trim()))
                throw new InvalidOperationException("The Site name '" + modification.Current.SiteName + "' is duplicated.");
        }
    }

    /// <summary>
    /// Yields every path Execute may write or delete: each Site's original file, the target file of
    /// new or modified Sites, and the geology and taxonomy profiles of Sites that need PBDB
    /// generation. Blank profile names map to the fallback file names. Duplicates are removed by
    /// the caller.
    /// </summary>
    private IEnumerable<string> ManagedCollectionFiles(CollectionPaths paths, CollectionModificationPlan plan)
    {
        foreach (var modification in plan.Sites)
        {
            if (!string.IsNullOrWhiteSpace(modification.OriginalFilePath))
                yield return modification.OriginalFilePath;

            if (modification.ChangeKind is CollectionSiteChangeKind.New or CollectionSiteChangeKind.Modified)
                yield return _siteService.BuildSiteRecordFilePath(paths.SitesFolder, modification.Current.SiteName);

            if (!modification.RequiresPbdbGeneration)
                continue;

            if (modification.Current.PbdbGeneration.GenerateGeology)
                yield return Path.Combine(paths.GeologyFolder, _profileService.NormalizeProfileName(modification.Current.GeologyProfile, "Geology_Profile") + ".json");

            if (modification.Current.PbdbGeneration.GenerateTaxonomy)
                yield return Path.Combine(paths.TaxonomyFolder, _profileService.NormalizeProfileName(modification.Current.TaxonomyProfile, "Taxonomy_Profile") + ".json");
        }
    }

    private void EnsureReusableProfiles(
        CollectionPaths paths,
        CollectionModificationPlan plan,
        List<string> created)
    {
        // Archived Sites are skipped, so archiving never creates a catalog.
        foreach (var modification in plan.Sites.Where(s => s.ChangeKind != CollectionSiteChangeKind.Archive))
        {
            if (!string.IsNullOrWhiteSpace(modification.Current.DropdownProfile))
            {
                string file = Path.Combine(paths.DropdownFolder, _profileService.NormalizeProfileName(modification.Current.DropdownProfile, "Dropdown_Profile") + ".json");
                // Only catalogs missing before the call are created and recorded, so rollback
                // never removes a catalog the Collection already had.
                if (!File.Exists(file))
                {
                    _profileService.CreateGenericDropdownProfile(paths.DropdownFolder, modification.Current.DropdownProfile);
                    created.Add(file);
                }
            }

            if (!string.IsNullOrWhiteSpace(modification.Current.GeologyProfile))
            {
                string file = Path.Combine(paths.GeologyFolder, _profileService.NormalizeProfileName(modification.Current.GeologyProfile, "Geology_Profile") + ".json");
                if (!File.Exists(file))
                {
                    _profileService.CreateEmptyGeologyProfile(paths.GeologyFolder, modification.Current.GeologyProfile);
                    created.Add(file);
                }
            }

            if (!string.IsNullOrWhiteSpace(modification.Current.TaxonomyProfile))
            {
                string file = Path.Combine(paths.TaxonomyFolder, _profileService.NormalizeProfileName(modification.Current.TaxonomyProfile, "Taxonomy_Profile") + ".json");
                if (!File.Exists(file))
                {
                    _profileService.EnsureEmptyTaxonomyProfile(paths.TaxonomyFolder, modification.Current.TaxonomyProfile);
                    created.Add(file);
                }
            }
        }
    }

    /// <summary>
    /// Deletes created files first and restores originals second, so a restored file is never
    /// deleted afterwards. Each file is handled in its own try, so one failure does not stop the
    /// rest.
    /// </summary>
    private static void Rollback(
        Dictionary<string, string?> originals,
        IEnumerable<string> created)
    {
        foreach (var file in created.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (File.Exists(file))
                    File.Delete(file);
                SharedJsonFileStore.ForgetTrackedVersion(file);
            }
            catch
            {
                // Ignore cleanup failures and continue restoring remaining files.
            }
        }

        foreach (var (file, content) in originals)
        {
            try
            {
                if (content == null)
                {
                    if (File.Exists(file))
                        File.Delete(file);
                    continue;
                }

                // Recreates the parent folder in case it no longer exists, so the captured text
                // can be written back.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The file was deleted or rewritten by this modification itself, so the version
                // read before it no longer stands in the way of putting the captured text back.
                SharedJsonFileStore.ForgetTrackedVersion(file);
                JsonStore.SaveRawJson(file, content, "Modify Collection rollback");
            }
            catch
            {
                // Preserve original exception. Restoration remains best-effort.
            }
        }
    }

    /// <summary>
    /// Paths are compared without case on Windows and ordinally elsewhere: "C:\Data\a.json" and
    /// "c:\data\A.json" are equal only on Windows.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        return string.Equals(
            Path.GetFullPath(a),
            Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}

public sealed class CollectionModificationExecutionResult
{
    public required CollectionPaths Paths { get; init; }
    public required string TransactionBackupFolder { get; init; }
    public required CollectionSetupPlan PbdbGenerationPlan { get; init; }
    public int ChangedSiteCount { get; init; }
    public int ArchivedSiteCount { get; init; }
    /// <summary>
    /// Internal, so only code in this assembly can read what Rollback needs. Both start empty if
    /// not set.
    /// </summary>
    internal Dictionary<string, string?> OriginalFiles { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    internal List<string> CreatedFiles { get; init; } = [];
}
