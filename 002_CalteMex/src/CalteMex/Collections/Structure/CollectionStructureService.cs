/*
 * Manages the on-disk layout of a collection: site record JSON files and dropdown, geology and
 * taxonomy profile files, each kept in its own folder taken from CollectionPaths. Load scans those
 * folders into a CollectionStructureSnapshot. It then counts how many sites and specimen records
 * name each profile, adds placeholder entries for named profiles whose files are absent, and lists
 * items moved into the _Archive subfolders. The mutating methods call the licensing guard first,
 * then create, clone, rename, archive or restore files, and rewrite site JSON through
 * JsonStore.SaveRawJson. RenameProfile and ArchiveProfile rely on a snapshot's paths and reference
 * counts, so they should be given one loaded after the last change. Renames and clones that fail
 * partway try to move or delete files back, and restore site text, before rethrowing.
 */
using CalteMex.Collections.Setup;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalteMex.Pbdb.Profiles;
using CalteMex.Geology.Persistence;

namespace CalteMex.Collections.Structure
{
    public sealed class CollectionStructureService
    {
        /// <summary>
        /// Name of the subfolder, inside each site or profile folder, that holds archived files;
        /// any path segment with this name is skipped when sites are listed.
        /// </summary>
        private const string ArchiveDirectoryName = "_Archive";
        /// <summary>
        /// Suffix that ArchiveItem puts after a file's base name and that
        /// LoadArchivedItemsFromFolder strips to recover the item name, e.g. "Alpha.json" is
        /// archived as "Alpha.json.archived".
        /// </summary>
        private const string ArchivedExtension = ".json.archived";

        /// <summary>
        /// Shared options used whenever an edited JsonObject is written back, so rewritten site
        /// files stay indented.
        /// </summary>
        private static readonly JsonSerializerOptions IndentedJson = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Site record helper used to build file paths, create and clone JSON, normalize record
        /// shape, and read profile and PBDB settings.
        /// </summary>
        private readonly SiteRecordSetupService _siteService;
        /// <summary>
        /// Profile helper used to normalize profile names and to create new dropdown, geology and
        /// taxonomy profile files.
        /// </summary>
        private readonly CollectionProfileSetupService _profileService;

        /// <summary>
        /// Either service may be omitted; a default instance is then created, which also lets
        /// callers pass shared or substitute instances.
        /// </summary>
        public CollectionStructureService(
            SiteRecordSetupService? siteService = null,
            CollectionProfileSetupService? profileService = null)
        {
            _siteService = siteService ?? new SiteRecordSetupService();
            _profileService = profileService ?? new CollectionProfileSetupService();
        }

        /// <summary>
        /// Builds a fresh snapshot of the collection by scanning its folders; it does not call the
        /// licensing guard and writes nothing to disk.
        /// </summary>
        public CollectionStructureSnapshot Load(CollectionDefinition collection)
        {
            ArgumentNullException.ThrowIfNull(collection);

            var paths = new CollectionPaths(collection.DataFolder);
            var snapshot = new CollectionStructureSnapshot
            {
                Collection = collection,
                Paths = paths
            };

            // The order matters: sites and on-disk profiles must be listed before references are
            // counted, so that counts attach to those entries instead of creating duplicate
            // placeholders marked as missing.
            LoadSites(snapshot);
            AddProfileObjects(snapshot, CollectionProfileKind.Dropdown, paths.DropdownFolder);
            AddProfileObjects(snapshot, CollectionProfileKind.Geology, paths.GeologyFolder);
            AddProfileObjects(snapshot, CollectionProfileKind.Taxonomy, paths.TaxonomyFolder);
            AddSiteReferences(snapshot);
            AddSpecimenReferences(snapshot);
            // Archived items are listed last and separately from profiles; they never add to any
            // reference count.
            LoadArchivedItems(snapshot);

            return snapshot;
        }

        /// <summary>
        /// Creates an empty site record file and returns its path. Throws IOException when the path
        /// built from the site name already exists, so an existing site is never overwritten.
        /// </summary>
        public string CreateSite(CollectionPaths paths, SiteSetupDefinition site)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            ArgumentNullException.ThrowIfNull(paths);
            ArgumentNullException.ThrowIfNull(site);

            // The site service builds the path, so the duplicate check looks at exactly the file
            // name that would be written.
            var filePath = _siteService.BuildSiteRecordFilePath(paths.SitesFolder, site.SiteName);
            if (File.Exists(filePath))
            {
                throw new IOException($"A site named '{site.SiteName}' already exists.");
            }

            var json = _siteService.CreateEmptySiteRecordJson(site);
            JsonStore.SaveRawJson(filePath, json, reason: "Collection Structure Manager site creation");
            return filePath;
        }

        /// <summary>
        /// Copies an existing site's JSON into a new file named for targetSite, letting the site
        /// service prepare the copy for its new identity. The source must exist and the target must
        /// not; the source file is left untouched.
        /// </summary>
        public string CloneSite(CollectionPaths paths, string sourcePath, SiteSetupDefinition targetSite)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            ArgumentNullException.ThrowIfNull(paths);
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("The source site could not be found.", sourcePath);
            }

            var targetPath = _siteService.BuildSiteRecordFilePath(paths.SitesFolder, targetSite.SiteName);
            if (File.Exists(targetPath))
            {
                throw new IOException($"A site named '{targetSite.SiteName}' already exists.");
            }

            var sourceJson = File.ReadAllText(sourcePath);
            var preparedJson = _siteService.PrepareClonedSiteJson(sourceJson, targetSite);
            JsonStore.SaveRawJson(targetPath, preparedJson, reason: "Collection Structure Manager site clone");
            return targetPath;
        }

        /// <summary>
        /// Renames a site by moving its file within its current folder and rewriting the name
        /// fields inside it. Returns the new path, or sourcePath unchanged when the cleaned name
        /// maps to the same file.
        /// </summary>
        public string RenameSite(CollectionPaths paths, string sourcePath, string newName)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            ArgumentNullException.ThrowIfNull(paths);
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("The site could not be found.", sourcePath);
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new InvalidOperationException("Enter a site name.");
            }

            var cleanName = _siteService.NormalizeSiteFileName(newName);
            // The new file stays in the same directory as the old one, so a site kept in a
            // subfolder of the sites folder remains there; the sites folder is used only when no
            // directory can be taken from the path.
            var sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? paths.SitesFolder;
            var destinationPath = Path.Combine(sourceDirectory, cleanName + ".json");
            // Full paths are compared ignoring case, so a rename that only changes letter case, or
            // that cleans to the current file name, returns early without moving the file or
            // rewriting its JSON.
            if (SameFile(sourcePath, destinationPath))
            {
                return sourcePath;
            }

            if (File.Exists(destinationPath))
            {
                throw new IOException($"A site named '{newName.Trim()}' already exists.");
            }

            // The JSON is parsed and edited in memory before the move, so a parse failure leaves
            // the original file where it was.
            var root = ParseObject(File.ReadAllText(sourcePath), sourcePath);
            _siteService.NormalizeSiteRecordShape(root, newName.Trim());
            SetSiteNameEverywhere(root, newName.Trim());

            // The file is moved first and then overwritten at its new path; if saving fails,
            // TryMoveBack returns it to sourcePath before the exception is rethrown.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Move(sourcePath, destinationPath);
            try
            {
                JsonStore.SaveRawJson(
                    destinationPath,
                    root.ToJsonString(IndentedJson),
                    reason: "Collection Structure Manager site rename");
                return destinationPath;
            }
            catch
            {
                TryMoveBack(destinationPath, sourcePath);
                throw;
            }
        }

        /// <summary>
        /// Moves a site file into the sites folder's _Archive subfolder and returns the archived
        /// path. Sites kept in subfolders are archived into the same top-level archive folder.
        /// </summary>
        public string ArchiveSite(CollectionPaths paths, string sourcePath)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            ArgumentNullException.ThrowIfNull(paths);
            return ArchiveItem(paths.SitesFolder, sourcePath);
        }

        /// <summary>
        /// Sets the three profile names in the site's record_identity object and saves the file.
        /// Null names become empty strings and other names are trimmed, e.g. "  Coastal " is stored
        /// as "Coastal". RenameProfile also calls this once for each site it rewrites.
        /// </summary>
        public void UpdateSiteProfiles(string sitePath, SiteProfileSelection profiles)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            if (!File.Exists(sitePath))
            {
                throw new FileNotFoundException("The site could not be found.", sitePath);
            }

            ArgumentNullException.ThrowIfNull(profiles);
            var root = ParseObject(File.ReadAllText(sitePath), sitePath);
            _siteService.NormalizeSiteRecordShape(root, null);
            var identity = GetOrCreateObject(root, "record_identity");
            identity["dropdown_profile"] = profiles.DropdownProfile?.Trim() ?? string.Empty;
            identity["geology_profile"] = profiles.GeologyProfile?.Trim() ?? string.Empty;
            identity["taxonomy_profile"] = profiles.TaxonomyProfile?.Trim() ?? string.Empty;
            JsonStore.SaveRawJson(
                sitePath,
                root.ToJsonString(IndentedJson),
                reason: "Collection Structure Manager profile reassignment");
        }

        /// <summary>
        /// Stores or clears the site's PBDB query and stores generation options under
        /// profile_setup. A null query removes pbdb_query, and a null generation is replaced by
        /// default options. Both are cloned before serialization.
        /// </summary>
        public void UpdateSitePbdbSetup(
            string sitePath,
            PbdbProfileQuery? query,
            PbdbProfileGenerationOptions? generation)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            if (!File.Exists(sitePath))
            {
                throw new FileNotFoundException("The site could not be found.", sitePath);
            }

            var root = ParseObject(File.ReadAllText(sitePath), sitePath);
            var profileSetup = GetOrCreateObject(root, "profile_setup");
            if (query is null)
            {
                profileSetup.Remove("pbdb_query");
            }
            else
            {
                profileSetup["pbdb_query"] = JsonSerializer.SerializeToNode(query.Clone());
            }

            // Because of this default, pbdb_generation is written on every call.
            generation ??= new PbdbProfileGenerationOptions();
            profileSetup["pbdb_generation"] = JsonSerializer.SerializeToNode(generation.Clone());

            if (profileSetup.Count == 0)
            {
                root.Remove("profile_setup");
            }

            JsonStore.SaveRawJson(
                sitePath,
                root.ToJsonString(IndentedJson),
                reason: "Collection Structure Manager PBDB setup update");
        }

        /// <summary>
        /// Creates an empty profile of the given kind under a normalized name and returns whatever
        /// the matching profile service call returns. An existing file with that name causes an
        /// IOException before anything is written; an unknown kind makes GetProfileFolder throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string CreateProfile(CollectionPaths paths, CollectionProfileKind kind, string requestedName)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            var name = NormalizeProfileName(kind, requestedName);
            var folder = GetProfileFolder(paths, kind);
            var destination = Path.Combine(folder, name + ".json");
            if (File.Exists(destination))
            {
                throw new IOException($"The {kind} profile '{name}' already exists.");
            }

            // The profile folder may not exist yet in a new collection, so it is created before
            // the service writes into it.
            Directory.CreateDirectory(folder);
            return kind switch
            {
                CollectionProfileKind.Dropdown =>
                    _profileService.CreateGenericDropdownProfile(folder, name, null),
                CollectionProfileKind.Geology =>
                    _profileService.CreateEmptyGeologyProfile(folder, name),
                CollectionProfileKind.Taxonomy =>
                    _profileService.EnsureEmptyTaxonomyProfile(folder, name),
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
        }

        /// <summary>
        /// Copies a profile file to a new normalized name in the folder for its kind and returns
        /// the new path. Dropdown and taxonomy copies keep the file's content unchanged, while
        /// geology copies also get their stored profile name rewritten.
        /// </summary>
        public string CloneProfile(
            CollectionPaths paths,
            CollectionProfileKind kind,
            string sourcePath,
            string requestedName)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("The profile could not be found.", sourcePath);
            }

            var name = NormalizeProfileName(kind, requestedName);
            var folder = GetProfileFolder(paths, kind);
            var destination = Path.Combine(folder, name + ".json");
            if (File.Exists(destination))
            {
                throw new IOException($"The {kind} profile '{name}' already exists.");
            }

            Directory.CreateDirectory(folder);
            // With overwrite set to false, the copy fails rather than replacing a file that
            // appeared after the existence check.
            File.Copy(sourcePath, destination, overwrite: false);
            try
            {
                if (kind == CollectionProfileKind.Geology)
                {
                    RewriteGeologyProfileIdentity(destination, name);
                }
                return destination;
            }
            catch
            {
                // If the geology rewrite fails, the half-made copy is deleted. Errors while
                // deleting are ignored so that the original exception is the one rethrown.
                try
                {
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }
                }
                catch
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Renames a profile file and updates every site in the snapshot that names it, returning
        /// the old and new names and the number of sites rewritten. The snapshot must be current,
        /// because the profile's file path, its reference counts and each site's other profile
        /// names are all taken from it.
        /// </summary>
        public CollectionStructureRenameResult RenameProfile(
            CollectionStructureSnapshot snapshot,
            CollectionProfileKind kind,
            string oldName,
            string newRequestedName)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            ArgumentNullException.ThrowIfNull(snapshot);
            var profile = FindProfile(snapshot, kind, oldName)
                ?? throw new InvalidOperationException($"The {kind} profile '{oldName}' was not found.");
            if (!profile.Exists)
            {
                throw new InvalidOperationException($"The {kind} profile '{oldName}' is referenced but its file is missing.");
            }

            // Specimen records are never rewritten here, so any specimen reference blocks the
            // rename with a message that includes the count.
            if (profile.SpecimenReferenceCount > 0)
            {
                throw new InvalidOperationException(
                    $"'{oldName}' is referenced by {profile.SpecimenReferenceCount:N0} specimen(s). " +
                    "Phase 5 will not silently rewrite specimen records. Reassign/rename specimen references in the Phase 6 restructuring workflow first.");
            }

            var newName = NormalizeProfileName(kind, newRequestedName);
            // A new name that differs from the old one only in letter case counts as no change:
            // nothing is moved and UpdatedSiteReferences is left unset.
            if (string.Equals(oldName, newName, StringComparison.CurrentCultureIgnoreCase))
            {
                return new CollectionStructureRenameResult
                {
                    OldName = oldName,
                    NewName = oldName
                };
            }

            var destination = Path.Combine(GetProfileFolder(snapshot.Paths, kind), newName + ".json");
            if (File.Exists(destination))
            {
                throw new IOException($"The {kind} profile '{newName}' already exists.");
            }

            // Holds each site's original text, keyed by path ignoring case, captured just before
            // that site is rewritten; only these sites are restored on failure.
            var originalSiteText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            File.Move(profile.FilePath, destination);
            var updatedSiteCount = 0;
            try
            {
                if (kind == CollectionProfileKind.Geology)
                {
                    RewriteGeologyProfileIdentity(destination, newName);
                }

                // Each matching site is rewritten through UpdateSiteProfiles with only the renamed
                // kind changed, and its other two names come from the snapshot. Example: a site
                // with geology "Delta" and taxonomy "Reef" that goes through a rename of "Delta"
                // to "Delta2" is saved with geology "Delta2" and taxonomy "Reef".
                foreach (var site in snapshot.Sites)
                {
                    if (!ReferencesProfile(site, kind, oldName))
                    {
                        continue;
                    }

                    originalSiteText[site.FilePath] = File.ReadAllText(site.FilePath);
                    var selection = WithProfileName(site.Profiles, kind, newName);
                    UpdateSiteProfiles(site.FilePath, selection);
                    updatedSiteCount++;
                }

                return new CollectionStructureRenameResult
                {
                    OldName = oldName,
                    NewName = newName,
                    UpdatedSiteReferences = updatedSiteCount
                };
            }
            catch
            {
                // Rollback runs in reverse order: site texts are saved back first, then the
                // profile file is moved back, then a geology profile has its stored name reset to
                // oldName. Each step swallows its own errors, so the rollback carries on and the
                // original exception is rethrown.
                foreach (var original in originalSiteText)
                {
                    try
                    {
                        JsonStore.SaveRawJson(original.Key, original.Value, reason: "Collection Structure Manager rename rollback");
                    }
                    catch
                    {
                    }
                }

                TryMoveBack(destination, profile.FilePath);
                if (kind == CollectionProfileKind.Geology && File.Exists(profile.FilePath))
                {
                    try
                    {
                        RewriteGeologyProfileIdentity(profile.FilePath, oldName);
                    }
                    catch
                    {
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Archives a profile only when the snapshot shows no site or specimen referring to it;
        /// otherwise the exception includes its usage text. A placeholder that Load made for a
        /// missing file always carries a reference count, so it is refused here.
        /// </summary>
        public string ArchiveProfile(
            CollectionStructureSnapshot snapshot,
            CollectionProfileKind kind,
            string name)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            ArgumentNullException.ThrowIfNull(snapshot);
            var profile = FindProfile(snapshot, kind, name)
                ?? throw new InvalidOperationException($"The {kind} profile '{name}' was not found.");

            if (profile.SiteReferenceCount > 0 || profile.SpecimenReferenceCount > 0)
            {
                throw new InvalidOperationException(
                    "The profile cannot be archived while it is referenced (" + profile.UsageText + "). Reassign those references first.");
            }

            return ArchiveItem(GetProfileFolder(snapshot.Paths, kind), profile.FilePath);
        }

        /// <summary>
        /// Moves an archived file back into the live folder for its kind as "&lt;name&gt;.json" and
        /// returns that path, refusing to overwrite a live file of the same name. Archived sites
        /// return to the top of the sites folder, and a name that received a time stamp when
        /// archived keeps that suffix.
        /// </summary>
        public string RestoreArchivedItem(CollectionPaths paths, CollectionStructureArchivedItem item)
        {
            CalteMex.Licensing.CollectionMutationGuard.Demand("change collection structure");
            ArgumentNullException.ThrowIfNull(paths);
            ArgumentNullException.ThrowIfNull(item);
            if (!File.Exists(item.FilePath))
            {
                throw new FileNotFoundException("The archived item could not be found.", item.FilePath);
            }

            var folder = item.Kind switch
            {
                CollectionStructureArchivedKind.Site => paths.SitesFolder,
                CollectionStructureArchivedKind.DropdownProfile => paths.DropdownFolder,
                CollectionStructureArchivedKind.GeologyProfile => paths.GeologyFolder,
                CollectionStructureArchivedKind.TaxonomyProfile => paths.TaxonomyFolder,
                _ => throw new ArgumentOutOfRangeException(nameof(item))
            };
            var destination = Path.Combine(folder, item.Name + ".json");
            Directory.CreateDirectory(folder);
            if (File.Exists(destination))
            {
                throw new IOException(
                    $"'{item.Name}' already exists and must be renamed before the archived copy can be restored.");
            }

            File.Move(item.FilePath, destination);
            return destination;
        }

        /// <summary>
        /// Reads each site JSON file under the sites folder, including subfolders but skipping
        /// anything inside an _Archive folder, and adds one CollectionStructureSite per readable
        /// file in case-insensitive path order. A file that cannot be read or parsed adds a
        /// warning, and the scan continues.
        /// </summary>
        private void LoadSites(CollectionStructureSnapshot snapshot)
        {
            if (!Directory.Exists(snapshot.Paths.SitesFolder))
            {
                return;
            }

            var paths = Directory
                .EnumerateFiles(snapshot.Paths.SitesFolder, "*.json", SearchOption.AllDirectories)
                .Where(path => !ContainsUnderscoreDirectory(path))
                .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase);
            foreach (var path in paths)
            {
                try
                {
                    var root = ParseObject(File.ReadAllText(path), path);
                    // The shape is normalized in memory only; nothing is saved while loading.
                    _siteService.NormalizeSiteRecordShape(root, null);
                    var profiles = _siteService.ReadProfileSelection(root);
                    var pbdbQuery = _siteService.ReadPbdbProfileQuery(root);
                    var pbdbGeneration = _siteService.ReadPbdbGenerationOptions(root);
                    var identity = root["record_identity"] as JsonObject;
                    var provenance = root["provenance"] as JsonObject;
                    var gps = provenance?["gps_coordinates"] as JsonObject;
                    var lithostratigraphy = (root["geology_and_context"] as JsonObject)?["lithostratigraphy"] as JsonObject;

                    // The designation inside the record is the display name; when it is blank or
                    // absent the file name without extension is used, e.g. "sites/Alpha.json"
                    // gives "Alpha".
                    var name = NodeText(identity?["designation"]);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = Path.GetFileNameWithoutExtension(path);
                    }

                    snapshot.Sites.Add(new CollectionStructureSite
                    {
                        Name = name,
                        FilePath = path,
                        DropdownProfile = profiles.DropdownProfile,
                        GeologyProfile = profiles.GeologyProfile,
                        TaxonomyProfile = profiles.TaxonomyProfile,
                        Country = NodeText(provenance?["country"]),
                        ProvinceState = NodeText(provenance?["province_state"]),
                        Region = NodeText(provenance?["region"]),
                        Locality = NodeText(provenance?["locality"]),
                        Latitude = NodeDouble(gps?["latitude"]),
                        Longitude = NodeDouble(gps?["longitude"]),
                        Formation = NodeText(lithostratigraphy?["formation"]),
                        PbdbProfileQuery = pbdbQuery?.Clone(),
                        PbdbGeneration = pbdbGeneration.Clone()
                    });
                }
                catch (Exception ex)
                {
                    snapshot.Warnings.Add($"Site '{Path.GetFileName(path)}' could not be read: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Adds one profile entry per "*.json" file directly in the folder, named after the file
        /// and marked as existing. Subfolders, including _Archive, are not searched, and a missing
        /// folder adds nothing.
        /// </summary>
        private static void AddProfileObjects(
            CollectionStructureSnapshot snapshot,
            CollectionProfileKind kind,
            string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            foreach (var path in Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
                         .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase))
            {
                snapshot.Profiles.Add(new CollectionStructureProfile
                {
                    Kind = kind,
                    Name = Path.GetFileNameWithoutExtension(path),
                    FilePath = path,
                    Exists = true
                });
            }
        }

        /// <summary>
        /// Counts site references for all three profile kinds; a site with a blank name for a kind
        /// adds nothing for that kind.
        /// </summary>
        private static void AddSiteReferences(CollectionStructureSnapshot snapshot)
        {
            foreach (var site in snapshot.Sites)
            {
                AddSiteReference(snapshot, CollectionProfileKind.Dropdown, site.DropdownProfile, site.Name);
                AddSiteReference(snapshot, CollectionProfileKind.Geology, site.GeologyProfile, site.Name);
                AddSiteReference(snapshot, CollectionProfileKind.Taxonomy, site.TaxonomyProfile, site.Name);
            }
        }

        /// <summary>
        /// Finds the profile of this kind by case-insensitive name, or adds a placeholder with
        /// Exists false and the path where its file would be. SiteReferenceCount rises on every
        /// call, while ReferencingSites keeps each site name once ignoring case, so two sites both
        /// called "Alpha" give a count of 2 but one listed name.
        /// </summary>
        private static void AddSiteReference(
            CollectionStructureSnapshot snapshot,
            CollectionProfileKind kind,
            string name,
            string siteName)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var profile = FindProfile(snapshot, kind, name);
            if (profile is null)
            {
                var folder = GetProfileFolder(snapshot.Paths, kind);
                profile = new CollectionStructureProfile
                {
                    Kind = kind,
                    Name = name.Trim(),
                    FilePath = Path.Combine(folder, name.Trim() + ".json"),
                    Exists = false
                };
                snapshot.Profiles.Add(profile);
            }

            profile.SiteReferenceCount++;
            if (!profile.ReferencingSites.Contains(siteName, StringComparer.CurrentCultureIgnoreCase))
            {
                profile.ReferencingSites.Add(siteName);
            }
        }

        /// <summary>
        /// Scans every JSON file under the fossils folder, including subfolders, for profile names
        /// in its record_identity object. Files without that object are skipped silently, and
        /// unreadable or invalid files add a warning.
        /// </summary>
        private static void AddSpecimenReferences(CollectionStructureSnapshot snapshot)
        {
            if (!Directory.Exists(snapshot.Paths.FossilsFolder))
            {
                return;
            }

            foreach (var path in Directory.EnumerateFiles(
                         snapshot.Paths.FossilsFolder,
                         "*.json",
                         SearchOption.AllDirectories))
            {
                try
                {
                    // Specimens are only inspected, never edited, so a read-only JsonDocument is
                    // used and disposed after each file.
                    using var document = JsonDocument.Parse(File.ReadAllText(path));
                    if (!document.RootElement.TryGetProperty("record_identity", out var identity)
                        || identity.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    AddSpecimenReference(snapshot, CollectionProfileKind.Dropdown, JsonText(identity, "dropdown_profile"));
                    AddSpecimenReference(snapshot, CollectionProfileKind.Geology, JsonText(identity, "geology_profile"));
                    AddSpecimenReference(snapshot, CollectionProfileKind.Taxonomy, JsonText(identity, "taxonomy_profile"));
                }
                catch (Exception ex)
                {
                    snapshot.Warnings.Add(
                        $"Specimen '{Path.GetFileName(path)}' could not be scanned for profile usage: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Uses the same lookup and placeholder rule as AddSiteReference, but keeps only the
        /// specimen count; it does not record which specimens refer to the profile.
        /// </summary>
        private static void AddSpecimenReference(
            CollectionStructureSnapshot snapshot,
            CollectionProfileKind kind,
            string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var profile = FindProfile(snapshot, kind, name);
            if (profile is null)
            {
                var folder = GetProfileFolder(snapshot.Paths, kind);
                profile = new CollectionStructureProfile
                {
                    Kind = kind,
                    Name = name.Trim(),
                    FilePath = Path.Combine(folder, name.Trim() + ".json"),
                    Exists = false
                };
                snapshot.Profiles.Add(profile);
            }

            profile.SpecimenReferenceCount++;
        }

        /// <summary>
        /// Lists archived items from the _Archive subfolder of each of the four live folders,
        /// tagged with the matching archived kind.
        /// </summary>
        private static void LoadArchivedItems(CollectionStructureSnapshot snapshot)
        {
            LoadArchivedItemsFromFolder(snapshot, snapshot.Paths.SitesFolder, CollectionStructureArchivedKind.Site);
            LoadArchivedItemsFromFolder(snapshot, snapshot.Paths.DropdownFolder, CollectionStructureArchivedKind.DropdownProfile);
            LoadArchivedItemsFromFolder(snapshot, snapshot.Paths.GeologyFolder, CollectionStructureArchivedKind.GeologyProfile);
            LoadArchivedItemsFromFolder(snapshot, snapshot.Paths.TaxonomyFolder, CollectionStructureArchivedKind.TaxonomyProfile);
        }

        /// <summary>
        /// Adds one archived item per "*.json.archived" file directly in root's archive folder; a
        /// missing folder adds nothing.
        /// </summary>
        private static void LoadArchivedItemsFromFolder(
            CollectionStructureSnapshot snapshot,
            string root,
            CollectionStructureArchivedKind kind)
        {
            var archiveFolder = Path.Combine(root, ArchiveDirectoryName);
            if (!Directory.Exists(archiveFolder))
            {
                return;
            }

            foreach (var path in Directory
                         .EnumerateFiles(archiveFolder, "*.json.archived", SearchOption.TopDirectoryOnly))
            {
                var fileName = Path.GetFileName(path);
                // The name is the file name with the whole double suffix removed, e.g.
                // "Alpha.json.archived" gives "Alpha", which RestoreArchivedItem later writes back
                // as "Alpha.json".
                var name = fileName.EndsWith(ArchivedExtension, StringComparison.OrdinalIgnoreCase)
                    ? fileName[..^ArchivedExtension.Length]
                    : Path.GetFileNameWithoutExtension(fileName);
                snapshot.ArchivedItems.Add(new CollectionStructureArchivedItem
                {
                    Kind = kind,
                    Name = name,
                    FilePath = path
                });
            }
        }

        /// <summary>
        /// Loads a geology catalog file, sets its profile name and modified time, normalizes the
        /// catalog under the new name and saves it without a backup. Throws
        /// InvalidOperationException when the file is missing or is not valid JSON, using the
        /// store's error message when it has one.
        /// </summary>
        private static void RewriteGeologyProfileIdentity(string path, string name)
        {
            var store = new JsonGeologyCatalogStore();
            var load = store.Load(path);
            if (!load.FileExists || !load.IsValidJson)
            {
                var detail = string.IsNullOrWhiteSpace(load.ErrorMessage)
                    ? "The geology profile could not be read as valid JSON."
                    : load.ErrorMessage;
                throw new InvalidOperationException(
                    $"Geology profile '{Path.GetFileNameWithoutExtension(path)}' cannot be changed because it is not valid JSON. {detail}");
            }

            load.Catalog.Profile.Name = name;
            load.Catalog.Profile.ModifiedAtUtc = DateTimeOffset.UtcNow;
            load.Catalog.Normalize(name);
            store.Save(path, load.Catalog, createBackup: false);
        }

        /// <summary>
        /// Leaves name cleaning to the profile service and passes a default name for each kind; an
        /// unknown kind gets "New_Profile".
        /// </summary>
        private string NormalizeProfileName(CollectionProfileKind kind, string requestedName)
        {
            return _profileService.NormalizeProfileName(
                requestedName,
                kind switch
                {
                    CollectionProfileKind.Dropdown => "New_Dropdown_Profile",
                    CollectionProfileKind.Geology => "New_Geology_Profile",
                    CollectionProfileKind.Taxonomy => "New_Taxonomy_Profile",
                    _ => "New_Profile"
                });
        }

        /// <summary>
        /// Returns the first profile of this kind whose name matches ignoring case, or null.
        /// Placeholders count as matches, so a later reference to the same name reuses the same
        /// entry.
        /// </summary>
        private static CollectionStructureProfile? FindProfile(
            CollectionStructureSnapshot snapshot,
            CollectionProfileKind kind,
            string name)
        {
            return snapshot.Profiles.FirstOrDefault(profile =>
                profile.Kind == kind &&
                string.Equals(profile.Name, name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Compares the site's name for this kind with the given name ignoring case; an unknown
        /// kind compares against an empty string.
        /// </summary>
        private static bool ReferencesProfile(
            CollectionStructureSite site,
            CollectionProfileKind kind,
            string name)
        {
            var value = kind switch
            {
                CollectionProfileKind.Dropdown => site.DropdownProfile,
                CollectionProfileKind.Geology => site.GeologyProfile,
                CollectionProfileKind.Taxonomy => site.TaxonomyProfile,
                _ => string.Empty
            };
            return string.Equals(value, name, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Returns a new selection with only the given kind replaced; the input selection is not
        /// changed.
        /// </summary>
        private static SiteProfileSelection WithProfileName(
            SiteProfileSelection selection,
            CollectionProfileKind kind,
            string name)
        {
            return new SiteProfileSelection
            {
                DropdownProfile = kind == CollectionProfileKind.Dropdown ? name : selection.DropdownProfile,
                GeologyProfile = kind == CollectionProfileKind.Geology ? name : selection.GeologyProfile,
                TaxonomyProfile = kind == CollectionProfileKind.Taxonomy ? name : selection.TaxonomyProfile
            };
        }

        /// <summary>
        /// Maps a profile kind to its folder; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetProfileFolder(CollectionPaths paths, CollectionProfileKind kind)
        {
            return kind switch
            {
                CollectionProfileKind.Dropdown => paths.DropdownFolder,
                CollectionProfileKind.Geology => paths.GeologyFolder,
                CollectionProfileKind.Taxonomy => paths.TaxonomyFolder,
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
        }

        /// <summary>
        /// Moves a file into root's _Archive folder as "&lt;name&gt;.json.archived" and returns the
        /// new path. If that name is taken, a local time stamp in yyyyMMdd_HHmmss form is appended.
        /// If that name is also taken, as with two archives of the same name within one second,
        /// File.Move throws.
        /// </summary>
        private static string ArchiveItem(string root, string sourcePath)
        {
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("The item could not be found.", sourcePath);
            }

            var archiveFolder = Path.Combine(root, ArchiveDirectoryName);
            Directory.CreateDirectory(archiveFolder);
            var name = Path.GetFileNameWithoutExtension(sourcePath);
            var destination = Path.Combine(archiveFolder, name + ArchivedExtension);
            if (File.Exists(destination))
            {
                destination = Path.Combine(
                    archiveFolder,
                    $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}{ArchivedExtension}");
            }

            File.Move(sourcePath, destination);
            return destination;
        }

        /// <summary>
        /// Parses text into a JsonObject. Any failure, including a root that is an array or a plain
        /// value, surfaces as InvalidOperationException naming the path, with the underlying error
        /// as the inner exception.
        /// </summary>
        private static JsonObject ParseObject(string json, string path)
        {
            try
            {
                return JsonNode.Parse(json) as JsonObject
                    ?? throw new InvalidOperationException("The JSON root is not an object.");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"'{path}' contains invalid JSON.", ex);
            }
        }

        /// <summary>
        /// Returns the object stored under key, or stores a new empty object there and returns it.
        /// A value under key that is not an object, such as a string, is replaced.
        /// </summary>
        private static JsonObject GetOrCreateObject(JsonObject root, string key)
        {
            if (root[key] is JsonObject existing)
            {
                return existing;
            }

            var created = new JsonObject();
            root[key] = created;
            return created;
        }

        /// <summary>
        /// Writes the new site name into three identity fields and into source.file_name, creating
        /// any missing parent objects. The file name field gets a cleaned form, e.g. "Pit 3/North."
        /// is stored as "Pit 3_North".
        /// </summary>
        private static void SetSiteNameEverywhere(JsonObject root, string name)
        {
            var identity = GetOrCreateObject(root, "record_identity");
            identity["designation"] = name;
            identity["inventory_number"] = name;
            identity["summary_display_label_short"] = name;

            var source = GetOrCreateObject(GetOrCreateObject(root, "source_and_assets"), "source");
            source["file_name"] = CleanFileBase(name);
        }

        /// <summary>
        /// Replaces each character not allowed in file names with '_', then trims spaces and
        /// trailing dots. Null gives an empty string.
        /// </summary>
        private static string CleanFileBase(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var cleaned = new string((value ?? string.Empty).Trim()
                .Select(c => invalid.Contains(c) ? '_' : c)
                .ToArray());
            return cleaned.Trim().TrimEnd('.');
        }

        /// <summary>
        /// Turns a node into display text. Strings come back as they are, and other values use
        /// their JSON text with quotes trimmed, e.g. 42 gives "42". Objects are searched
        /// recursively for the first non-blank Label, Name, Value or Id in that order, each tried
        /// capitalized and then lower case. Arrays and null give an empty string.
        /// </summary>
        private static string NodeText(JsonNode? node)
        {
            if (node is null)
            {
                return string.Empty;
            }

            if (node is JsonValue value)
            {
                try
                {
                    return value.GetValue<string>() ?? string.Empty;
                }
                catch
                {
                    return value.ToJsonString().Trim('"');
                }
            }

            if (node is JsonObject nested)
            {
                foreach (var key in new[] { "Label", "label", "Name", "name", "Value", "value", "Id", "id" })
                {
                    var nestedText = NodeText(nested[key]);
                    if (!string.IsNullOrWhiteSpace(nestedText))
                    {
                        return nestedText;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads a coordinate as a double. A JSON number is returned directly. A string is parsed
        /// with invariant culture, so "12.5" gives 12.5 while "12,5" does not parse and gives null.
        /// Anything else gives null.
        /// </summary>
        private static double? NodeDouble(JsonNode? node)
        {
            if (node is null)
            {
                return null;
            }

            if (node is JsonValue value)
            {
                try
                {
                    return value.GetValue<double>();
                }
                catch
                {
                }

                try
                {
                    return double.TryParse(
                        value.GetValue<string>(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var parsed) ? parsed : null;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the property's string value trimmed, or an empty string when the property is
        /// absent or not a string, so a number stored as a profile name is ignored.
        /// </summary>
        private static string JsonText(JsonElement element, string property)
        {
            if (!element.TryGetProperty(property, out var value))
            {
                return string.Empty;
            }

            return value.ValueKind == JsonValueKind.String
                ? value.GetString()?.Trim() ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Returns true when any segment of the path equals "_Archive" ignoring case; the path is
        /// split on both separator characters.
        /// </summary>
        private static bool ContainsUnderscoreDirectory(string path)
        {
            return path
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(part => string.Equals(part, ArchiveDirectoryName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compares full paths ignoring case, so relative and absolute forms of the same path
        /// match.
        /// </summary>
        private static bool SameFile(string left, string right)
        {
            return string.Equals(
                Path.GetFullPath(left),
                Path.GetFullPath(right),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves source back to destination only when source still exists and nothing occupies
        /// destination. Any error is swallowed, so callers inside catch blocks can rethrow their
        /// original exception.
        /// </summary>
        private static void TryMoveBack(string source, string destination)
        {
            try
            {
                if (File.Exists(source) && !File.Exists(destination))
                {
                    File.Move(source, destination);
                }
            }
            catch
            {
            }
        }
    }
}
