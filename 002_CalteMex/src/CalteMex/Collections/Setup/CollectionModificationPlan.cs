/*
 * Describes an edit to one existing Collection as a list of per-Site modifications. It also
 * derives from them the setup plan used for later PBDB generation. Each CollectionSiteModification
 * decides whether its Site needs PBDB data regenerated. A Site qualifies when it is new, when a
 * refresh is requested, or when its location inputs or PBDB query changed. It never qualifies when
 * it is archived, has no query, or has generation turned off.
 */
using DataQualityForms;
using CalteMex.Collections.Setup;
using CalteMex.Pbdb.Profiles;

namespace CalteMex.Collections.Setup;

/// <summary>
/// Complete edit plan for one existing Collection.
///
/// Site actions are applied one by one by the existing site/profile writers.
/// PBDB fetching/import is then performed from PbdbGenerationPlan.
/// </summary>
public sealed class CollectionModificationPlan
{
    public required CollectionDefinition OriginalCollection { get; init; }
    public required CollectionDefinition UpdatedCollection { get; init; }
    public List<CollectionSiteModification> Sites { get; } = [];

    /// <summary>
    /// An unchanged Site still counts here when RefreshPbdb is set.
    /// </summary>
    public IEnumerable<CollectionSiteModification> ChangedSites =>
        Sites.Where(s => s.ChangeKind != CollectionSiteChangeKind.Unchanged || s.RefreshPbdb);

    public CollectionSetupPlan BuildPbdbGenerationPlan()
    {
        // The dropdown default is fixed to "Default Dropdown" and does not come from either
        // Collection definition.
        var plan = new CollectionSetupPlan
        {
            Collection = UpdatedCollection,
            Defaults = new CollectionSetupDefaults
            {
                DropdownProfile = "Default Dropdown"
            }
        };

        // Only Sites passing RequiresPbdbGeneration go into the plan, so a plan with none has an
        // empty Site list.
        foreach (var modification in Sites.Where(s => s.RequiresPbdbGeneration))
            plan.Sites.Add(CloneForPlan(modification.Current));

        return plan;
    }

    /// <summary>
    /// Builds a new definition and a new Location object, so changes to the plan's Site do not
    /// touch these fields of the modification. A null PbdbGeneration becomes default options.
    /// </summary>
    private static SiteSetupDefinition CloneForPlan(SiteSetupDefinition source)
    {
        return new SiteSetupDefinition
        {
            SiteName = source.SiteName,
            FormationName = source.FormationName,
            DropdownProfile = source.DropdownProfile,
            GeologyProfile = source.GeologyProfile,
            TaxonomyProfile = source.TaxonomyProfile,
            Location = new SiteLocationSetup
            {
                Country = source.Location.Country,
                ProvinceState = source.Location.ProvinceState,
                Region = source.Location.Region,
                Locality = source.Location.Locality,
                Latitude = source.Location.Latitude,
                Longitude = source.Location.Longitude
            },
            PbdbProfileQuery = source.PbdbProfileQuery?.Clone(),
            PbdbGeneration = source.PbdbGeneration?.Clone() ?? new PbdbProfileGenerationOptions()
        };
    }
}

public sealed class CollectionSiteModification
{
    public CollectionSiteChangeKind ChangeKind { get; set; }
    /// <summary>
    /// An empty string means the Site has no file yet; Execute and ManagedCollectionFiles treat a
    /// blank value as absent.
    /// </summary>
    public string OriginalFilePath { get; set; } = string.Empty;
    public SiteSetupDefinition? Original { get; set; }
    public SiteSetupDefinition Current { get; set; } = new();
    public bool RefreshPbdb { get; set; }
    public int ExpectedGeologyCollections { get; set; }
    public int ExpectedTaxonomyOccurrences { get; set; }
    public int ExpectedTaxonomyTaxa { get; set; }

    /// <summary>
    /// Regenerate PBDB only for actually added or materially relocated requests.
    /// Named profile availability is not itself a reason to refresh a remote source.
    /// </summary>
    public bool RequiresPbdbGeneration
    {
        get
        {
            if (ChangeKind == CollectionSiteChangeKind.Archive ||
                Current.PbdbProfileQuery is null ||
                Current.PbdbGeneration?.IsEnabled != true)
            {
                return false;
            }

            // A new Site qualifies once it has an enabled query, even without an Original to
            // compare against.
            return ChangeKind == CollectionSiteChangeKind.New ||
                   RefreshPbdb ||
                   LocationChanged();
        }
    }

    /// <summary>
    /// Only Country, ProvinceState, FormationName and the query are compared. A change to Region,
    /// Locality, Latitude or Longitude alone returns false, for example moving Latitude from 10.0
    /// to 10.5.
    /// </summary>
    private bool LocationChanged()
    {
        // With no Original to compare against, the location is treated as changed.
        if (Original is null)
            return true;

        return !string.Equals(
                   Original.Location.Country,
                   Current.Location.Country,
                   StringComparison.CurrentCultureIgnoreCase) ||
               !string.Equals(
                   Original.Location.ProvinceState,
                   Current.Location.ProvinceState,
                   StringComparison.CurrentCultureIgnoreCase) ||
               !string.Equals(
                   Original.FormationName,
                   Current.FormationName,
                   StringComparison.CurrentCultureIgnoreCase) ||
               !PbdbProfileQueryComparer.AreSameProfileQuery(Original.PbdbProfileQuery, Current.PbdbProfileQuery);
    }
}
