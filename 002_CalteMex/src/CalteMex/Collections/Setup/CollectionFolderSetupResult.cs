namespace CalteMex.Collections.Setup;

/// <summary>
/// Result returned after creating a collection folder structure.
/// </summary>
public sealed class CollectionFolderSetupResult
{
    /// <summary>
    /// Internal, so only this assembly creates results. CreatedFolders is stored as passed, not
    /// copied.
    /// </summary>
    internal CollectionFolderSetupResult(
        CollectionPaths paths,
        IReadOnlyList<string> createdFolders)
    {
        Paths = paths;
        CreatedFolders = createdFolders;
    }

    public CollectionPaths Paths { get; }

    public IReadOnlyList<string> CreatedFolders { get; }
}
