/*
 * Plain data models for a snapshot of a collection's folder-based structure: its sites, its
 * profiles with their usage counts, its archived items and any warnings, plus the outcome of a
 * rename. Sites can turn their flat fields into a nested setup definition.
 */
using CalteMex.Collections.Setup;
using CalteMex.Pbdb.Profiles;

namespace CalteMex.Collections.Structure
{
    /// <summary>
    /// Operational snapshot of the collection's folder-based data structure.
    /// </summary>
    public sealed class CollectionStructureSnapshot
    {
        public required CollectionDefinition Collection { get; init; }
        public required CollectionPaths Paths { get; init; }

        /// <summary>
        /// The collections are get-only but mutable: callers fill them after construction rather
        /// than assigning new lists.
        /// </summary>
        public List<CollectionStructureSite> Sites { get; } = new();
        public List<CollectionStructureProfile> Profiles { get; } = new();
        public List<CollectionStructureArchivedItem> ArchivedItems { get; } = new();
        public List<string> Warnings { get; } = new();

        /// <summary>
        /// Lazy query: filtering by kind and case-insensitive sorting by name under the current
        /// culture rerun on each enumeration, so later changes to Profiles show up.
        /// </summary>
        public IEnumerable<CollectionStructureProfile> ProfilesOf(CollectionProfileKind kind)
            => Profiles.Where(profile => profile.Kind == kind)
                       .OrderBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase);
    }

    public sealed class CollectionStructureSite
    {
        public string Name { get; init; } = string.Empty;
        public string FilePath { get; init; } = string.Empty;

        public string DropdownProfile { get; init; } = string.Empty;
        public string GeologyProfile { get; init; } = string.Empty;
        public string TaxonomyProfile { get; init; } = string.Empty;

        public string Country { get; init; } = string.Empty;
        public string ProvinceState { get; init; } = string.Empty;
        public string Region { get; init; } = string.Empty;
        public string Locality { get; init; } = string.Empty;
        public string Formation { get; init; } = string.Empty;

        /// <summary>
        /// Null means no coordinate was given; it passes through unchanged into the setup location.
        /// </summary>
        public double? Latitude { get; init; }
        public double? Longitude { get; init; }

        public PbdbProfileGenerationOptions PbdbGeneration { get; init; } = new();
        public PbdbProfileQuery? PbdbProfileQuery { get; init; }

        /// <summary>
        /// A new selection object is built on every read, so changing the returned object does not
        /// change this site.
        /// </summary>
        public SiteProfileSelection Profiles => new()
        {
            DropdownProfile = DropdownProfile,
            GeologyProfile = GeologyProfile,
            TaxonomyProfile = TaxonomyProfile
        };

        /// <summary>
        /// The location fields are nested into a SiteLocationSetup, and the query and generation
        /// options are passed as the results of Clone rather than this site's own instances. A null
        /// query stays null.
        /// </summary>
        public SiteSetupDefinition ToSetupDefinition() => new()
        {
            SiteName = Name,
            FormationName = Formation,
            DropdownProfile = DropdownProfile,
            GeologyProfile = GeologyProfile,
            TaxonomyProfile = TaxonomyProfile,
            Location = new SiteLocationSetup
            {
                Country = Country,
                ProvinceState = ProvinceState,
                Region = Region,
                Locality = Locality,
                Latitude = Latitude,
                Longitude = Longitude
            },
            PbdbProfileQuery = PbdbProfileQuery?.Clone(),
            PbdbGeneration = PbdbGeneration.Clone()
        };
    }

    public sealed class CollectionStructureProfile
    {
        public CollectionProfileKind Kind { get; init; }
        public string Name { get; init; } = string.Empty;
        public string FilePath { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a profile is treated as present unless the creator sets otherwise.
        /// </summary>
        public bool Exists { get; init; } = true;
        public List<string> ReferencingSites { get; } = new();
        /// <summary>
        /// Only code in the same assembly can set the counts, and nothing here ties them to the
        /// length of ReferencingSites.
        /// </summary>
        public int SiteReferenceCount { get; internal set; }
        public int SpecimenReferenceCount { get; internal set; }
        /// <summary>
        /// Uses N0 grouping from the current culture, e.g. 1234 sites and 1 specimen give "1,234
        /// site(s), 1 specimen(s)" where comma grouping applies.
        /// </summary>
        public string UsageText => $"{SiteReferenceCount:N0} site(s), {SpecimenReferenceCount:N0} specimen(s)";
    }

    public sealed class CollectionStructureArchivedItem
    {
        public CollectionStructureArchivedKind Kind { get; init; }
        public string Name { get; init; } = string.Empty;
        public string FilePath { get; init; } = string.Empty;
    }

    public sealed class CollectionStructureRenameResult
    {
        public required string OldName { get; init; }
        public required string NewName { get; init; }
        public int UpdatedSiteReferences { get; init; }
    }
}
