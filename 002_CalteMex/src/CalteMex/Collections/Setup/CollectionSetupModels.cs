/*
 * Defines the setup plan model that any host fills and serializes as JSON with snake_case names. A
 * plan holds the collection definition, the default profile names and a list of sites. Each site
 * can override the defaults and carries a location, an optional PBDB query and generation options.
 * Strings and nested objects start non-null so a new plan can be used at once, except
 * PbdbProfileQuery, which starts null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CalteMex.Pbdb.Profiles;

namespace CalteMex.Collections.Setup
{
	/// <summary>
	/// Versioned setup plan used by the shared collection-creation API.
	///
	/// The model is independent of controls. Any host can populate the plan
	/// and then pass it to CollectionSetupExecutionService.
	/// </summary>
	public sealed class CollectionSetupPlan
	{
		/// <summary>
		/// SchemaVersion defaults to this value for newly created plans.
		/// </summary>
		public const int CurrentSchemaVersion = 2;

		[JsonPropertyName("schema_version")]
		public int SchemaVersion { get; set; } = CurrentSchemaVersion;

		[JsonPropertyName("collection")]
		public CollectionDefinition Collection { get; set; } = new CollectionDefinition();

		[JsonPropertyName("defaults")]
		public CollectionSetupDefaults Defaults { get; set; } = new CollectionSetupDefaults();

		[JsonPropertyName("sites")]
		public List<SiteSetupDefinition> Sites { get; set; } = new List<SiteSetupDefinition>();
	}

	public sealed class CollectionSetupDefaults
	{
		[JsonPropertyName("dropdown_profile")]
		public string DropdownProfile { get; set; } = string.Empty;

		[JsonPropertyName("geology_profile")]
		public string GeologyProfile { get; set; } = string.Empty;

		[JsonPropertyName("taxonomy_profile")]
		public string TaxonomyProfile { get; set; } = string.Empty;
	}

	public sealed class SiteSetupDefinition
	{
		[JsonPropertyName("site_name")]
		public string SiteName { get; set; } = string.Empty;

		[JsonPropertyName("formation_name")]
		public string FormationName { get; set; } = string.Empty;

		/// <summary>
		/// A blank value here means the site uses the plan default when it is resolved.
		/// </summary>
		[JsonPropertyName("dropdown_profile")]
		public string DropdownProfile { get; set; } = string.Empty;

		[JsonPropertyName("geology_profile")]
		public string GeologyProfile { get; set; } = string.Empty;

		[JsonPropertyName("taxonomy_profile")]
		public string TaxonomyProfile { get; set; } = string.Empty;

		[JsonPropertyName("location")]
		public SiteLocationSetup Location { get; set; } = new SiteLocationSetup();

		/// <summary>
		/// Null means the site has no PBDB query. Enabling either generation flag without a query
		/// fails validation.
		/// </summary>
		[JsonPropertyName("pbdb_profile_query")]
		public PbdbProfileQuery PbdbProfileQuery { get; set; }

		[JsonPropertyName("pbdb_generation")]
		public PbdbProfileGenerationOptions PbdbGeneration { get; set; } = new PbdbProfileGenerationOptions();

		/// <summary>
		/// Builds a fresh trimmed snapshot on each read. Geology falls back to the dropdown name
		/// only when GeologyProfile is null; an empty string stays empty.
		/// </summary>
		[JsonIgnore]
		public SiteProfileSelection Profiles
		{
			get
			{
				return new SiteProfileSelection
				{
					DropdownProfile = DropdownProfile?.Trim() ?? string.Empty,
					GeologyProfile = GeologyProfile?.Trim() ?? DropdownProfile?.Trim() ?? string.Empty,
					TaxonomyProfile = TaxonomyProfile?.Trim() ?? string.Empty
				};
			}
		}
	}

	public sealed class PbdbProfileGenerationOptions
	{
		[JsonPropertyName("generate_geology")]
		public bool GenerateGeology { get; set; }

		[JsonPropertyName("generate_taxonomy")]
		public bool GenerateTaxonomy { get; set; }

		[JsonPropertyName("save_raw_geology_response")]
		public bool SaveRawGeologyResponse { get; set; }

		[JsonPropertyName("fetch_wikipedia_descriptions")]
		public bool FetchWikipediaDescriptions { get; set; }

		/// <summary>
		/// Only the geology and taxonomy flags turn generation on. The raw-response and description
		/// flags alone leave this false.
		/// </summary>
		[JsonIgnore]
		public bool IsEnabled
		{
			get { return GenerateGeology || GenerateTaxonomy; }
		}

		/// <summary>
		/// Copies all four flags, so a resolved site definition does not share its options object
		/// with the plan.
		/// </summary>
		public PbdbProfileGenerationOptions Clone()
		{
			return new PbdbProfileGenerationOptions
			{
				GenerateGeology = GenerateGeology,
				GenerateTaxonomy = GenerateTaxonomy,
				SaveRawGeologyResponse = SaveRawGeologyResponse,
				FetchWikipediaDescriptions = FetchWikipediaDescriptions
			};
		}
	}

	public sealed class SiteLocationSetup
	{
		/// <summary>
		/// Latitude and longitude must be set together or both left null. Validation accepts -90 to
		/// 90 and -180 to 180, inclusive.
		/// </summary>
		[JsonPropertyName("latitude")]
		public double? Latitude { get; set; }

		[JsonPropertyName("longitude")]
		public double? Longitude { get; set; }

		[JsonPropertyName("country")]
		public string Country { get; set; } = string.Empty;

		[JsonPropertyName("province_state")]
		public string ProvinceState { get; set; } = string.Empty;

		[JsonPropertyName("region")]
		public string Region { get; set; } = string.Empty;

		[JsonPropertyName("locality")]
		public string Locality { get; set; } = string.Empty;
	}

	/// <summary>
	/// The init-only properties make a selection fixed once built.
	/// </summary>
	public sealed class SiteProfileSelection
	{
		public string DropdownProfile { get; init; } = string.Empty;
		public string GeologyProfile { get; init; } = string.Empty;
		public string TaxonomyProfile { get; init; } = string.Empty;
	}
}
