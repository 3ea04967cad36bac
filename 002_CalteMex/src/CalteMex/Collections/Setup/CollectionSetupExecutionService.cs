/*
 * Checks a collection setup plan and then builds it on disk. Preflight combines the setup
 * validator, the collection validator, and checks for the data folder, site file names and profile
 * files. It returns errors and warnings with case-insensitive duplicates removed. Execute runs
 * Preflight again and stops on any error. It then creates the standard folders, then the missing
 * profiles, then one empty record per site, in that order. Each file and folder it creates is
 * recorded so that a failure at any step removes them before the exception is rethrown. Site and
 * profile names all pass through ResolveForExecution, so the checks and the writes compare the
 * same normalized names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.Pbdb.Profiles;

namespace CalteMex.Collections.Setup
{
	/// <summary>
	/// Executes a validated collection setup plan.
	///
	/// No WinForms controls are required.
	/// </summary>
	public sealed class CollectionSetupExecutionService
	{
		/// <summary>
		/// Resolves sites against the plan defaults, validates the plan and creates the standard
		/// folder layout.
		/// </summary>
		private readonly CollectionSetupService _setupService;
		private readonly SiteRecordSetupService _siteService;
		private readonly CollectionProfileSetupService _profileService;

		/// <summary>
		/// Each null argument is replaced by a new default instance, so a caller may pass any
		/// subset of the three services.
		/// </summary>
		public CollectionSetupExecutionService(
			CollectionSetupService setupService = null,
			SiteRecordSetupService siteService = null,
			CollectionProfileSetupService profileService = null)
		{
			_setupService = setupService ?? new CollectionSetupService();
			_siteService = siteService ?? new SiteRecordSetupService();
			_profileService = profileService ?? new CollectionProfileSetupService();
		}

		/// <summary>
		/// Reports problems without creating anything. Its own checks only read the file system, so
		/// a caller can run it repeatedly while a plan is being edited.
		/// </summary>
		public CollectionSetupPreflightResult Preflight(
			CollectionSetupPlan plan,
			CollectionSetupExecutionOptions options = null,
			IEnumerable<CollectionDefinition> registeredCollections = null)
		{
			if (plan == null) throw new ArgumentNullException(nameof(plan));
			if (options == null) options = new CollectionSetupExecutionOptions();

			var errors = new List<string>();
			var warnings = new List<string>();

			CollectionSetupValidationResult setupValidation = _setupService.Validate(plan);
			errors.AddRange(setupValidation.Errors);
			warnings.AddRange(setupValidation.Warnings);

			// A null collection is replaced by an empty definition so that both validators still
			// run. The setup validator then reports the missing name and data folder.
			CollectionDefinition collection = plan.Collection ?? new CollectionDefinition();
			CollectionValidationResult collectionValidation = new CollectionValidator().Validate(
				collection,
				registeredCollections ?? Array.Empty<CollectionDefinition>());
			errors.AddRange(collectionValidation.Errors);
			warnings.AddRange(collectionValidation.Warnings);

			CollectionPaths paths = null;
			// The folder, site-file and profile checks run only when no earlier error exists. A
			// plan with null site entries or a bad folder therefore never reaches
			// ResolveForExecution, which would throw on a null site.
			if (errors.Count == 0)
			{
				try
				{
					// The setup validator has already run this same guarded construction. The
					// catch keeps a malformed path as a reported error instead of an exception.
					paths = new CollectionPaths(collection.DataFolder);
				}
				catch (Exception ex) when (
					ex is ArgumentException ||
					ex is NotSupportedException ||
					ex is PathTooLongException)
				{
					errors.Add("Collection data folder is invalid: " + ex.Message);
				}
			}

			if (paths != null)
			{
				InspectFolderState(paths, warnings);
				ValidateSiteFileNames(plan, paths, errors);
				ValidatePlannedProfileFiles(plan, paths, options, errors, warnings);
			}

			// Messages that differ only by case are merged, and the first occurrence keeps its
			// place. For example, two identical duplicate-filename errors for three sites sharing
			// one name appear once.
			return new CollectionSetupPreflightResult(
				errors.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList(),
				warnings.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList());
		}

		public CollectionSetupExecutionResult Execute(
			CollectionSetupPlan plan,
			CollectionSetupExecutionOptions options = null,
			IEnumerable<CollectionDefinition> registeredCollections = null)
		{
			if (plan == null) throw new ArgumentNullException(nameof(plan));
			if (options == null) options = new CollectionSetupExecutionOptions();
			// The licensing check is called before preflight and before anything is written.
			CalteMex.Licensing.CollectionMutationGuard.Demand("create a collection");

			// Preflight runs again here so that the disk state is checked at execution time, even
			// if the caller ran it earlier.
			CollectionSetupPreflightResult preflight = Preflight(plan, options, registeredCollections);
			if (!preflight.IsValid)
			{
				throw new InvalidOperationException(
					"The collection setup plan is not valid:" +
					Environment.NewLine +
					string.Join(Environment.NewLine, preflight.Errors.Select(error => "• " + error)));
			}

			CollectionDefinition collection = plan.Collection;
			// Once preflight has passed, Collection is not null, because a null collection always
			// produces the missing-name error.
			var paths = new CollectionPaths(collection.DataFolder);
			// Profiles and site files go into the rollback list in creation order. The separate
			// profile and site lists exist only for the result.
			var createdFilesForRollback = new List<string>();
			var createdFolders = new List<string>();
			var createdProfiles = new List<string>();
			var createdSiteFiles = new List<string>();

			try
			{
				// Only folders that did not exist before are returned, so rollback never removes a
				// folder the user already had.
				CollectionFolderSetupResult folderResult = _setupService.EnsureStandardFolders(collection);
				createdFolders.AddRange(folderResult.CreatedFolders);

				// Profiles are created before site records. Any profile failure therefore aborts
				// before a site file is written.
				PrepareProfiles(
					plan,
					paths,
					options,
					createdFilesForRollback,
					createdProfiles);

				foreach (SiteSetupDefinition siteDefinition in plan.Sites)
				{
					SiteSetupDefinition resolved = ResolveForExecution(plan, siteDefinition);
					string siteFilePath = _siteService.BuildSiteRecordFilePath(paths.SitesFolder, resolved.SiteName);
					// Preflight already rejected existing site files. This second check covers a
					// file that appeared since then, and throwing here triggers rollback of
					// everything created so far.
					if (File.Exists(siteFilePath))
					{
						throw new IOException(
							"The site file already exists and will not be overwritten: " + siteFilePath);
					}

					string json = _siteService.CreateEmptySiteRecordJson(resolved);
					JsonStore.SaveRawJson(
						siteFilePath,
						json,
						"New Collection Wizard site creation");

					// The path is recorded only after the save returns, so rollback never deletes
					// a file this run did not write.
					createdFilesForRollback.Add(siteFilePath);
					createdSiteFiles.Add(siteFilePath);
				}

				return new CollectionSetupExecutionResult(
					paths,
					createdFolders,
					createdProfiles,
					createdSiteFiles,
					preflight.Warnings);
			}
			catch
			{
				// Cleanup runs first, and the bare throw keeps the original exception and its
				// stack trace.
				RemoveCreatedItems(createdFilesForRollback, createdFolders);
				throw;
			}
		}

		/// <summary>
		/// A missing data folder is fine, because Execute creates it. A non-empty folder gives a
		/// warning rather than an error, since existing content is kept. Enumeration failures also
		/// become warnings.
		/// </summary>
		private void InspectFolderState(CollectionPaths paths, List<string> warnings)
		{
			if (!Directory.Exists(paths.DataFolder)) return;

			try
			{
				bool hasEntries = Directory.EnumerateFileSystemEntries(paths.DataFolder).Any();
				if (!hasEntries) return;

				warnings.Add(
					"The selected collection folder already contains files or folders. " +
					"The wizard will preserve them and will not overwrite existing site/profile files.");
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				warnings.Add("The selected collection folder could not be inspected completely: " + ex.Message);
			}
		}

		/// <summary>
		/// Compares the file names that Execute will write. Blank names are skipped because the
		/// setup validator already reports them.
		/// </summary>
		private void ValidateSiteFileNames(
			CollectionSetupPlan plan,
			CollectionPaths paths,
			List<string> errors)
		{
			var fileNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
			foreach (SiteSetupDefinition rawSite in plan.Sites ?? new List<SiteSetupDefinition>())
			{
				SiteSetupDefinition site = ResolveForExecution(plan, rawSite);
				if (string.IsNullOrWhiteSpace(site.SiteName)) continue;

				// Different site names can normalize to the same file name. That is why duplicates
				// are checked here as well as by name in the setup validator.
				string sanitizedFileName = _siteService.NormalizeSiteFileName(site.SiteName);
				if (string.IsNullOrWhiteSpace(sanitizedFileName))
				{
					errors.Add("Site '" + site.SiteName + "' does not produce a valid site filename.");
					continue;
				}

				// Add returns false for a name already seen. Each extra occurrence adds the same
				// message, which Preflight later collapses.
				if (!fileNames.Add(sanitizedFileName))
				{
					errors.Add(
						"Two site names resolve to the same filename '" +
						sanitizedFileName +
						".json'. Rename one of the sites before continuing.");
				}

				// The path is built from the resolved site name, the same way Execute builds it,
				// so this check matches the file Execute would write.
				string path = _siteService.BuildSiteRecordFilePath(paths.SitesFolder, site.SiteName);
				if (File.Exists(path))
				{
					errors.Add("A site file named '" + Path.GetFileName(path) + "' already exists in the selected collection folder.");
				}
			}
		}

		/// <summary>
		/// Gathers the distinct normalized profile names for each type, from the plan defaults and
		/// from every resolved site. A default profile is therefore checked even if every site
		/// overrides it, matching what PrepareProfiles creates.
		/// </summary>
		private void ValidatePlannedProfileFiles(
			CollectionSetupPlan plan,
			CollectionPaths paths,
			CollectionSetupExecutionOptions options,
			List<string> errors,
			List<string> warnings)
		{
			var dropdownNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
			var geologyNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
			var taxonomyNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

			AddProfileName(dropdownNames, plan.Defaults?.DropdownProfile, "Dropdown_Profile");
			AddProfileName(geologyNames, plan.Defaults?.GeologyProfile, "Geology_Profile");
			AddProfileName(taxonomyNames, plan.Defaults?.TaxonomyProfile, "Taxonomy_Profile");

			foreach (SiteSetupDefinition rawSite in plan.Sites ?? new List<SiteSetupDefinition>())
			{
				SiteSetupDefinition site = ResolveForExecution(plan, rawSite);
				AddProfileName(dropdownNames, site.DropdownProfile, "Dropdown_Profile");
				AddProfileName(geologyNames, site.GeologyProfile, "Geology_Profile");
				AddProfileName(taxonomyNames, site.TaxonomyProfile, "Taxonomy_Profile");
			}

			ValidateProfileGroup(
				dropdownNames,
				paths.DropdownFolder,
				options.CreateMissingDropdownProfiles,
				"dropdown",
				errors,
				warnings);
			ValidateProfileGroup(
				geologyNames,
				paths.GeologyFolder,
				options.CreateMissingGeologyProfiles,
				"geology",
				errors,
				warnings);
			ValidateProfileGroup(
				taxonomyNames,
				paths.TaxonomyFolder,
				options.CreateMissingTaxonomyProfiles,
				"taxonomy",
				errors,
				warnings);

			// Uses the raw site entries. The warning appears when at least one site has a PBDB
			// query and either geology or taxonomy generation is enabled.
			if ((plan.Sites ?? new List<SiteSetupDefinition>()).Any(site =>
				site?.PbdbProfileQuery != null && (site.PbdbGeneration?.IsEnabled ?? false)))
			{
				warnings.Add(
					"Automatic PBDB profile generation requires an internet connection. Download and processing time depends on the geographic, geological, and taxonomic filters selected.");
			}
		}

		/// <summary>
		/// An existing profile file adds nothing. A missing one becomes a warning when creation is
		/// enabled, and an error otherwise. Preflight passes its warnings list as the last
		/// parameter.
		/// </summary>
		private void ValidateProfileGroup(
			IEnumerable<string> profileNames,
			string folder,
			bool createMissing,
			string profileType,
			List<string> errors,
			List<string> createdPlaceholders)
		{
			foreach (string profileName in profileNames)
			{
				if (!File.Exists(ProfilePath(folder, profileName)))
				{
					if (createMissing)
					{
						// Dropdown profiles get their own wording. They are filled with generic
						// content, while geology and taxonomy profiles start empty.
						if (profileType.Equals("dropdown", StringComparison.OrdinalIgnoreCase))
						{
							createdPlaceholders.Add(
								"A new generic paleontology dropdown profile '" + profileName +
								"' will be created. Dropdown content is supplied by CalteMex and does not depend on PBDB.");
						}
						else
						{
							createdPlaceholders.Add(
								$"A new empty {profileType} profile '{profileName}' will be created.");
						}
					}
					else
					{
						errors.Add(
							$"The {profileType} profile '{profileName}' does not exist in the selected collection folder. " +
							"Enable creation of missing profiles or choose an existing profile.");
					}
				}
			}
		}

		/// <summary>
		/// Collects names exactly as ValidatePlannedProfileFiles does, so the profiles created are
		/// the ones preflight checked. Existing files are skipped, and only newly written paths go
		/// into the rollback list.
		/// </summary>
		private void PrepareProfiles(
			CollectionSetupPlan plan,
			CollectionPaths paths,
			CollectionSetupExecutionOptions options,
			List<string> createdFilesForRollback,
			List<string> createdProfiles)
		{
			var dropdownNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
			var geologyNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
			var taxonomyNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

			AddProfileName(dropdownNames, plan.Defaults?.DropdownProfile, "Dropdown_Profile");
			AddProfileName(geologyNames, plan.Defaults?.GeologyProfile, "Geology_Profile");
			AddProfileName(taxonomyNames, plan.Defaults?.TaxonomyProfile, "Taxonomy_Profile");

			foreach (SiteSetupDefinition rawSite in plan.Sites)
			{
				SiteSetupDefinition site = ResolveForExecution(plan, rawSite);
				AddProfileName(dropdownNames, site.DropdownProfile, "Dropdown_Profile");
				AddProfileName(geologyNames, site.GeologyProfile, "Geology_Profile");
				AddProfileName(taxonomyNames, site.TaxonomyProfile, "Taxonomy_Profile");
			}

			if (options.CreateMissingDropdownProfiles)
			{
				foreach (string dropdownName in dropdownNames)
				{
					if (File.Exists(ProfilePath(paths.DropdownFolder, dropdownName))) continue;

					// Gathers the location of every site whose resolved dropdown profile matches
					// this name. For example, two sites sharing one profile both contribute their
					// locations. A profile used only as a plan default gets an empty list.
					List<SiteLocationSetup> dropdownLocations = plan.Sites
						.Select(site => ResolveForExecution(plan, site))
						.Where(site => string.Equals(
							site.DropdownProfile,
							dropdownName,
							StringComparison.CurrentCultureIgnoreCase))
						.Select(site => site.Location ?? new SiteLocationSetup())
						.ToList();

					string profilePath = _profileService.CreateGenericDropdownProfile(
						paths.DropdownFolder,
						dropdownName,
						dropdownLocations);
					createdFilesForRollback.Add(profilePath);
					createdProfiles.Add(profilePath);
				}
			}

			if (options.CreateMissingGeologyProfiles)
			{
				foreach (string geologyName in geologyNames)
				{
					if (File.Exists(ProfilePath(paths.GeologyFolder, geologyName))) continue;
					string profilePath = _profileService.CreateEmptyGeologyProfile(
						paths.GeologyFolder,
						geologyName);
					createdFilesForRollback.Add(profilePath);
					createdProfiles.Add(profilePath);
				}
			}

			if (options.CreateMissingTaxonomyProfiles)
			{
				foreach (string taxonomyName in taxonomyNames)
				{
					if (File.Exists(ProfilePath(paths.TaxonomyFolder, taxonomyName))) continue;
					string profilePath = _profileService.EnsureEmptyTaxonomyProfile(
						paths.TaxonomyFolder,
						taxonomyName);
					createdFilesForRollback.Add(profilePath);
					createdProfiles.Add(profilePath);
				}
			}
		}

		/// <summary>
		/// Resolves the site against the plan defaults, then normalizes each profile name. A blank
		/// name stays empty instead of taking the default name. When both the site and the default
		/// are blank, no profile of that type is checked or created.
		/// </summary>
		private SiteSetupDefinition ResolveForExecution(CollectionSetupPlan plan, SiteSetupDefinition site)
		{
			SiteSetupDefinition resolved = _setupService.ResolveSiteDefinition(plan, site);

			// Store profile names in the canonical file-name form used by
			// CollectionProfileSetupService.
			resolved.DropdownProfile = NormalizeOptionalProfileName(
				resolved.DropdownProfile,
				"Dropdown_Profile");
			resolved.GeologyProfile = NormalizeOptionalProfileName(
				resolved.GeologyProfile,
				"Geology_Profile");
			resolved.TaxonomyProfile = NormalizeOptionalProfileName(
				resolved.TaxonomyProfile,
				"Taxonomy_Profile");
			return resolved;
		}

		private string NormalizeOptionalProfileName(string value, string defaultName)
		{
			if (string.IsNullOrWhiteSpace(value)) return string.Empty;
			return _profileService.NormalizeProfileName(value, defaultName);
		}

		/// <summary>
		/// Blank values are ignored. The set's case-insensitive comparer merges names that differ
		/// only by case after normalization.
		/// </summary>
		private void AddProfileName(HashSet<string> target, string value, string defaultName)
		{
			if (string.IsNullOrWhiteSpace(value)) return;
			target.Add(_profileService.NormalizeProfileName(value, defaultName));
		}

		/// <summary>
		/// The folder is made absolute first, so relative collection folders give the same path for
		/// each check.
		/// </summary>
		private static string ProfilePath(string folder, string normalizedProfileName)
		{
			return Path.Combine(Path.GetFullPath(folder), normalizedProfileName + ".json");
		}

		/// <summary>
		/// Files are deleted first so that folders can become empty. Folders are visited in reverse
		/// creation order, so a folder created after its parent is tried first. A folder is removed
		/// only when it is empty, so any content already inside it stays.
		/// </summary>
		private static void RemoveCreatedItems(
			IReadOnlyList<string> files,
			IReadOnlyList<string> folders)
		{
			for (int i = files.Count - 1; i >= 0; i--)
			{
				try
				{
					if (File.Exists(files[i])) File.Delete(files[i]);
				}
				catch
				{
					// Setup failure rollback is opportunistic. The original
					// exception must remain the primary error.
				}
			}

			for (int i = folders.Count - 1; i >= 0; i--)
			{
				try
				{
					if (Directory.Exists(folders[i]) &&
						!Directory.EnumerateFileSystemEntries(folders[i]).Any())
					{
						Directory.Delete(folders[i]);
					}
				}
				catch
				{
					// Leave folders in place if deletion is not safe.
				}
			}
		}
	}

	/// <summary>
	/// All three options start as true, so by default missing profiles of every type are created
	/// rather than reported as errors.
	/// </summary>
	public sealed class CollectionSetupExecutionOptions
	{
		public bool CreateMissingDropdownProfiles { get; set; } = true;
		public bool CreateMissingGeologyProfiles { get; set; } = true;
		public bool CreateMissingTaxonomyProfiles { get; set; } = true;
	}

	public sealed class CollectionSetupPreflightResult
	{
		internal CollectionSetupPreflightResult(
			IReadOnlyList<string> errors,
			IReadOnlyList<string> warnings)
		{
			Errors = errors;
			Warnings = warnings;
		}

		public IReadOnlyList<string> Errors { get; }
		public IReadOnlyList<string> Warnings { get; }
		/// <summary>
		/// Only errors decide validity. Warnings are passed through to the execution result but
		/// never block Execute.
		/// </summary>
		public bool IsValid
		{
			get { return Errors.Count == 0; }
		}
	}

	public sealed class CollectionSetupExecutionResult
	{
		internal CollectionSetupExecutionResult(
			CollectionPaths paths,
			IReadOnlyList<string> createdFolders,
			IReadOnlyList<string> createdProfiles,
			IReadOnlyList<string> createdSiteFiles,
			IReadOnlyList<string> warnings)
		{
			Paths = paths;
			CreatedFolders = createdFolders;
			CreatedProfiles = createdProfiles;
			CreatedSiteFiles = createdSiteFiles;
			Warnings = warnings;
		}

		public CollectionPaths Paths { get; }
		public IReadOnlyList<string> CreatedFolders { get; }
		public IReadOnlyList<string> CreatedProfiles { get; }
		public IReadOnlyList<string> CreatedSiteFiles { get; }
		public IReadOnlyList<string> Warnings { get; }
	}
}
