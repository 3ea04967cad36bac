/*
 * Provides the shared operations behind collection setup. ResolveSiteDefinition turns a raw site
 * into a new trimmed copy with blank profile names filled from the plan defaults. Validate
 * resolves every site that way and checks names, coordinates and PBDB options. It returns errors
 * that block setup and warnings that do not. EnsureStandardFolders creates the data folder and the
 * standard subfolders, reporting only subfolders it actually created.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CalteMex.Collections.Setup
{
	/// <summary>
	/// Shared setup operations: resolving site definitions against the
	/// collection defaults, validating a setup plan, and creating the
	/// standard folder layout of a collection.
	/// </summary>
	public sealed class CollectionSetupService
	{
		/// <summary>
		/// Returns a new definition and leaves the input untouched. A blank site profile takes the
		/// trimmed default, so "" with a default of " Main " gives "Main". Location strings are
		/// trimmed, coordinates copied as they are, PBDB objects cloned, and missing generation
		/// options become disabled ones.
		/// </summary>
		public SiteSetupDefinition ResolveSiteDefinition(CollectionSetupPlan plan, SiteSetupDefinition site)
		{
			if (plan == null) throw new ArgumentNullException(nameof(plan));
			if (site == null) throw new ArgumentNullException(nameof(site));

			CollectionSetupDefaults defaults = plan.Defaults ?? new CollectionSetupDefaults();
			SiteLocationSetup location = site.Location ?? new SiteLocationSetup();

			return new SiteSetupDefinition
			{
				SiteName = site.SiteName?.Trim() ?? string.Empty,
				FormationName = site.FormationName?.Trim() ?? string.Empty,
				DropdownProfile = ResolveProfile(site.DropdownProfile, defaults.DropdownProfile),
				GeologyProfile = ResolveProfile(site.GeologyProfile, defaults.GeologyProfile),
				TaxonomyProfile = ResolveProfile(site.TaxonomyProfile, defaults.TaxonomyProfile),
				Location = new SiteLocationSetup
				{
					Country = location.Country?.Trim() ?? string.Empty,
					ProvinceState = location.ProvinceState?.Trim() ?? string.Empty,
					Region = location.Region?.Trim() ?? string.Empty,
					Locality = location.Locality?.Trim() ?? string.Empty,
					Latitude = location.Latitude,
					Longitude = location.Longitude
				},
				PbdbProfileQuery = site.PbdbProfileQuery?.Clone(),
				PbdbGeneration = site.PbdbGeneration?.Clone() ?? new PbdbProfileGenerationOptions()
			};
		}

		/// <summary>
		/// Collects every problem instead of stopping at the first one, so a host can show them all
		/// at once.
		/// </summary>
		public CollectionSetupValidationResult Validate(CollectionSetupPlan plan)
		{
			if (plan == null) throw new ArgumentNullException(nameof(plan));

			var errors = new List<string>();
			var warnings = new List<string>();

			CollectionDefinition collection = plan.Collection ?? new CollectionDefinition();
			if (string.IsNullOrWhiteSpace(collection.Name))
			{
				errors.Add("Collection name is required.");
			}

			if (string.IsNullOrWhiteSpace(collection.DataFolder))
			{
				errors.Add("Collection data folder is required.");
			}
			else
			{
				try
				{
					// The instance is built only to see whether the path is accepted; the result
					// is discarded.
					new CollectionPaths(collection.DataFolder);
				}
				catch (Exception ex) when (
					ex is ArgumentException ||
					ex is NotSupportedException ||
					ex is PathTooLongException)
				{
					errors.Add("Collection data folder is invalid: " + ex.Message);
				}
			}

			// Names are compared after trimming and without regard to case, so "Site 1" and " site
			// 1" count as duplicates.
			var siteNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
			foreach (SiteSetupDefinition rawSite in plan.Sites ?? new List<SiteSetupDefinition>())
			{
				// A null entry is reported and skipped, since it cannot be resolved.
				if (rawSite == null)
				{
					errors.Add("The setup plan contains an empty site entry.");
					continue;
				}

				SiteSetupDefinition site = ResolveSiteDefinition(plan, rawSite);
				string siteName = site.SiteName;
				if (string.IsNullOrWhiteSpace(siteName))
				{
					errors.Add("Every site requires a site name or identification number.");
					continue;
				}

				// Every further occurrence of a name adds another message.
				if (!siteNames.Add(siteName))
				{
					errors.Add("The site name '" + siteName + "' is used more than once in the setup plan.");
				}

				SiteLocationSetup location = site.Location ?? new SiteLocationSetup();
				bool hasLatitude = location.Latitude.HasValue;
				bool hasLongitude = location.Longitude.HasValue;
				// Exactly one coordinate is an error. For example, latitude 10 with no longitude
				// fails, while both empty is accepted.
				if (hasLatitude != hasLongitude)
				{
					errors.Add("Site '" + siteName + "' must provide both latitude and longitude, or leave both blank.");
				}
				else if (hasLatitude)
				{
					if (location.Latitude.Value < -90d || location.Latitude.Value > 90d)
					{
						errors.Add("Site '" + siteName + "' latitude must be between -90 and 90.");
					}

					if (location.Longitude.Value < -180d || location.Longitude.Value > 180d)
					{
						errors.Add("Site '" + siteName + "' longitude must be between -180 and 180.");
					}
				}

				if (site.PbdbProfileQuery != null)
				{
					foreach (string error in site.PbdbProfileQuery.Validate())
					{
						errors.Add("Site '" + siteName + "' PBDB query: " + error);
					}
				}

				PbdbProfileGenerationOptions generation = site.PbdbGeneration ?? new PbdbProfileGenerationOptions();
				if (generation.IsEnabled && site.PbdbProfileQuery == null)
				{
					errors.Add("Site '" + siteName + "' enables automatic PBDB profile generation but has no PBDB query.");
				}

				// Missing dropdown and geology profiles are only warnings. A blank taxonomy
				// profile gets no warning unless taxonomy generation needs it.
				SiteProfileSelection profiles = site.Profiles;
				if (string.IsNullOrWhiteSpace(profiles.DropdownProfile))
				{
					warnings.Add("Site '" + siteName + "' does not yet have a dropdown profile.");
				}

				if (string.IsNullOrWhiteSpace(profiles.GeologyProfile))
				{
					warnings.Add("Site '" + siteName + "' does not yet have a geology profile.");
				}

				// Generation writes into the named profile, so a blank name is an error when the
				// matching flag is on.
				if (generation.GenerateGeology && string.IsNullOrWhiteSpace(profiles.GeologyProfile))
				{
					errors.Add("Site '" + siteName + "' cannot generate PBDB geology without a geology profile name.");
				}

				if (generation.GenerateTaxonomy && string.IsNullOrWhiteSpace(profiles.TaxonomyProfile))
				{
					errors.Add("Site '" + siteName + "' cannot generate PBDB taxonomy without a taxonomy profile name.");
				}

				// Descriptions are tied to taxonomy generation, so the flag alone is rejected.
				if (generation.FetchWikipediaDescriptions && !generation.GenerateTaxonomy)
				{
					errors.Add("Site '" + siteName + "' can fetch Wikipedia descriptions only when automatic taxonomy generation is enabled.");
				}
			}

			return new CollectionSetupValidationResult(errors, warnings);
		}

		/// <summary>
		/// The data folder is created but never included in the returned list. Rollback based on
		/// this result therefore never removes the data folder itself.
		/// </summary>
		public CollectionFolderSetupResult EnsureStandardFolders(CollectionDefinition collection)
		{
			if (collection == null) throw new ArgumentNullException(nameof(collection));

			var paths = new CollectionPaths(collection.DataFolder);
			Directory.CreateDirectory(paths.DataFolder);

			var createdFolders = new List<string>();
			foreach (string folder in paths.GetStandardFolders())
			{
				// Folders that already exist are skipped and not listed, so callers can treat the
				// list as exactly what this call created.
				if (Directory.Exists(folder)) continue;

				Directory.CreateDirectory(folder);
				createdFolders.Add(folder);
			}

			return new CollectionFolderSetupResult(paths, createdFolders);
		}

		/// <summary>
		/// Trims the site value when it has text, and otherwise the fallback. A null fallback gives
		/// an empty string.
		/// </summary>
		private static string ResolveProfile(string value, string fallback)
		{
			if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
			return fallback?.Trim() ?? string.Empty;
		}
	}

	public sealed class CollectionSetupValidationResult
	{
		internal CollectionSetupValidationResult(
			IReadOnlyList<string> errors,
			IReadOnlyList<string> warnings)
		{
			Errors = errors;
			Warnings = warnings;
		}

		public IReadOnlyList<string> Errors { get; }
		public IReadOnlyList<string> Warnings { get; }
		/// <summary>
		/// Warnings such as missing dropdown or geology profiles never make a plan invalid.
		/// </summary>
		public bool IsValid
		{
			get { return Errors.Count == 0; }
		}
	}
}
