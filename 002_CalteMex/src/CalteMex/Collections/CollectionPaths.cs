/*
 * Turns one collection data folder into the fixed layout of sub-folders and JSON files that a
 * collection uses. The constructor checks and resolves the root once into DataFolder. Every other
 * path property is rebuilt from DataFolder with Path.Combine on each access, nesting under the
 * Locations, Inventory, DataQuality, Images and Thumbnails folders. GetStandardFolders gathers the
 * folder paths, but not the file paths, into one list for callers that create or check the whole
 * tree.
 */
using CalteMex.Collections;

namespace CalteMex.Collections;

/// <summary>
/// Defines the standard on-disk location of a CalteMex collection's operational folders.
/// Paths are resolved and cached once when the instance is constructed.
/// </summary>
public sealed class CollectionPaths
{
    /// <summary>
    /// These are names relative to their parent folder, not full paths; the properties below join
    /// them to DataFolder or to another folder property.
    /// </summary>
    public const string FossilsDirectoryName = "Fossils";
    public const string SitesDirectoryName = "Sites";
    public const string DropdownDirectoryName = "Dropdown";
    public const string TaxonomyDirectoryName = "Taxonomy";
    public const string GeologyDirectoryName = "Geology";
    public const string ExhibitionsDirectoryName = "Exhibitions";
    public const string ExhibitionsFileName = "exhibitions.json";
    public const string FieldSessionsDirectoryName = "FieldSessions";
    public const string FieldSessionsFileName = "field_sessions.json";
    public const string LocationsDirectoryName = "Locations";
    public const string LocationsFileName = "locations.json";
    public const string LocationMovementsFileName = "movements.json";
    public const string LocationStaysFileName = "location-stays.json";
    public const string LocationTrackingSettingsFileName = "location-settings.json";
    public const string CollectionLoansFileName = "loans.json";
    public const string CollectionReorganizationsFileName = "reorganizations.json";
    public const string LocationAuditsFileName = "audits.json";
    public const string InventoryDirectoryName = "Inventory";
    public const string DataQualityDirectoryName = "DataQuality";
    public const string DataQualityRulesFileName = "data_quality_rules.json";
    public const string DataQualityExceptionsFileName = "data_quality_exceptions.json";
    public const string InventorySessionsDirectoryName = "Sessions";
    public const string InventoryIndexFileName = "inventory-index.json";
    public const string InventorySchedulesFileName = "inventory-schedules.json";
    public const string DocumentsDirectoryName = "Documents";
    public const string ImagesDirectoryName = "Images";
    public const string ThumbnailsDirectoryName = "Thumbnails";
    public const string DrawingsDirectoryName = "Drawings";
    public const string SpecimenThumbnailsDirectoryName = "Specimens";
    public const string FormationDrawingThumbnailsDirectoryName = "FormationDrawings";
    /// <summary>
    /// This has the same text as DrawingsDirectoryName, but it is joined under Thumbnails rather
    /// than Images, so the two drawing folders never coincide.
    /// </summary>
    public const string DrawingThumbnailsDirectoryName = "Drawings";
    public const string GoogleMapThumbnailsDirectoryName = "GoogleMap";
    public const string MacrostratThumbnailsDirectoryName = "Macrostrat";

    public CollectionPaths(string dataFolder)
    {
        // Null, empty or whitespace-only input is refused here, so DataFolder is never blank.
        if (string.IsNullOrWhiteSpace(dataFolder))
        {
            throw new ArgumentException("A collection data folder is required.", nameof(dataFolder));
        }

        // Surrounding spaces are trimmed before environment variables such as %VAR% are expanded.
        // When PortableFilePathService.Resolve returns null, the expanded text is made absolute
        // instead.
        var expandedPath = Environment.ExpandEnvironmentVariables(dataFolder.Trim());
        var resolvedPath = PortableFilePathService.Resolve(expandedPath)
            ?? Path.GetFullPath(expandedPath);
        // GetFullPath runs again on the resolved result, and any trailing separator is removed so
        // the stored root has one form. On Windows, "C:\Data\Coll\" becomes "C:\Data\Coll", and
        // FossilsFolder then becomes "C:\Data\Coll\Fossils".
        DataFolder = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(resolvedPath));
    }

    /// <summary>
    /// Only the constructor sets this, so all derived paths of one instance share the same root.
    /// </summary>
    public string DataFolder { get; }

    public string FossilsFolder => Path.Combine(DataFolder, FossilsDirectoryName);

    public string SitesFolder => Path.Combine(DataFolder, SitesDirectoryName);

    public string DropdownFolder => Path.Combine(DataFolder, DropdownDirectoryName);

    public string TaxonomyFolder => Path.Combine(DataFolder, TaxonomyDirectoryName);

    public string GeologyFolder => Path.Combine(DataFolder, GeologyDirectoryName);

    public string ExhibitionsFolder =>
        Path.Combine(DataFolder, ExhibitionsDirectoryName);

    /// <summary>
    /// File properties join a file name to a folder property, so exhibitions.json ends up at
    /// DataFolder\Exhibitions\exhibitions.json.
    /// </summary>
    public string ExhibitionsFile =>
        Path.Combine(ExhibitionsFolder, ExhibitionsFileName);

    public string FieldSessionsFolder =>
        Path.Combine(DataFolder, FieldSessionsDirectoryName);

    public string FieldSessionsFile =>
        Path.Combine(FieldSessionsFolder, FieldSessionsFileName);

    public string LocationsFolder => Path.Combine(DataFolder, LocationsDirectoryName);

    public string LocationsFile => Path.Combine(LocationsFolder, LocationsFileName);

    public string LocationMovementsFile =>
        Path.Combine(LocationsFolder, LocationMovementsFileName);

    public string LocationStaysFile =>
        Path.Combine(LocationsFolder, LocationStaysFileName);

    public string LocationTrackingSettingsFile =>
        Path.Combine(LocationsFolder, LocationTrackingSettingsFileName);

    /// <summary>
    /// Loans, reorganizations and audits are stored in the Locations folder next to the location
    /// files, not in folders of their own.
    /// </summary>
    public string CollectionLoansFile =>
        Path.Combine(LocationsFolder, CollectionLoansFileName);

    public string CollectionReorganizationsFile =>
        Path.Combine(LocationsFolder, CollectionReorganizationsFileName);

    public string LocationAuditsFile =>
        Path.Combine(LocationsFolder, LocationAuditsFileName);

    public string InventoryFolder => Path.Combine(DataFolder, InventoryDirectoryName);

    public string DataQualityFolder =>
        Path.Combine(DataFolder, DataQualityDirectoryName);

    public string DataQualityRulesFile =>
        Path.Combine(DataQualityFolder, DataQualityRulesFileName);

    public string DataQualityExceptionsFile =>
        Path.Combine(DataQualityFolder, DataQualityExceptionsFileName);

    /// <summary>
    /// Sessions sits inside Inventory, giving DataFolder\Inventory\Sessions.
    /// </summary>
    public string InventorySessionsFolder =>
        Path.Combine(InventoryFolder, InventorySessionsDirectoryName);

    public string InventoryIndexFile =>
        Path.Combine(InventoryFolder, InventoryIndexFileName);

    public string InventorySchedulesFile =>
        Path.Combine(InventoryFolder, InventorySchedulesFileName);

    public string DocumentsFolder => Path.Combine(DataFolder, DocumentsDirectoryName);

    public string ImagesFolder => Path.Combine(DataFolder, ImagesDirectoryName);

    /// <summary>
    /// Thumbnails and Drawings both sit inside Images. The five thumbnail folders below sit one
    /// level deeper, inside Images\Thumbnails.
    /// </summary>
    public string ThumbnailsFolder => Path.Combine(ImagesFolder, ThumbnailsDirectoryName);

    public string DrawingsFolder => Path.Combine(ImagesFolder, DrawingsDirectoryName);

    public string SpecimenThumbnailsFolder =>
        Path.Combine(ThumbnailsFolder, SpecimenThumbnailsDirectoryName);

    public string FormationDrawingThumbnailsFolder =>
        Path.Combine(ThumbnailsFolder, FormationDrawingThumbnailsDirectoryName);

    public string DrawingThumbnailsFolder =>
        Path.Combine(ThumbnailsFolder, DrawingThumbnailsDirectoryName);

    public string GoogleMapThumbnailsFolder =>
        Path.Combine(ThumbnailsFolder, GoogleMapThumbnailsDirectoryName);

    public string MacrostratThumbnailsFolder =>
        Path.Combine(ThumbnailsFolder, MacrostratThumbnailsDirectoryName);

    /// <summary>
    /// Returns nineteen folder paths, each nested folder listed after its parent (for example
    /// Images, then Thumbnails, then Specimens), so creating them in list order walks down the
    /// tree. File paths are left out, and a new list is built on every call.
    /// </summary>
    public IReadOnlyList<string> GetStandardFolders()
    {
        return
        [
            FossilsFolder,
            SitesFolder,
            DropdownFolder,
            TaxonomyFolder,
            GeologyFolder,
            ExhibitionsFolder,
            LocationsFolder,
            InventoryFolder,
            InventorySessionsFolder,
            DataQualityFolder,
            DocumentsFolder,
            ImagesFolder,
            DrawingsFolder,
            ThumbnailsFolder,
            SpecimenThumbnailsFolder,
            FormationDrawingThumbnailsFolder,
            DrawingThumbnailsFolder,
            GoogleMapThumbnailsFolder,
            MacrostratThumbnailsFolder
        ];
    }
}
