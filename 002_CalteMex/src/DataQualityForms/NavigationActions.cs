/*
 * Holds optional navigation callbacks that can only be set in an object initializer; any callback
 * left unset stays null, and OpenWorkItem receives a work item.
 */
namespace DataQualityForms;

internal sealed class NavigationActions
{
    public Action? OpenLoans { get; init; }
    public Action? OpenExhibitions { get; init; }
    public Action? OpenInventory { get; init; }
    public Action? OpenLocations { get; init; }
    public Action? OpenAnalytics { get; init; }
    public Action? OpenCollectionExplorer { get; init; }
    public Action<WorkItem>? OpenWorkItem { get; init; }
}
