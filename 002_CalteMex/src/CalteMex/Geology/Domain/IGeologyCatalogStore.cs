namespace CalteMex.Geology.Domain;

using CalteMex.Geology.Persistence;

/// <summary>
/// Loads and saves geology profiles.
/// </summary>
public interface IGeologyCatalogStore
{
    IReadOnlyList<GeologyProfileFileInfo> DiscoverProfiles(string pathOrDirectory);

    GeologyCatalogLoadResult Load(string profileJsonPath);

    /// <summary>
    /// A backup is made unless the caller passes false.
    /// </summary>
    void Save(string profileJsonPath, GeologyCatalog catalog, bool createBackup = true);

    string BuildProfileFilePath(string pathOrDirectory, string profileName);
}
