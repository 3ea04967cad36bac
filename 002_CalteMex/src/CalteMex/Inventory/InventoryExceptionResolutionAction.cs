namespace CalteMex.Inventory;

/// <summary>The resolution chosen for an inventory exception in InventoryExceptionResolutionDialog.</summary>
public enum InventoryExceptionResolutionAction
{
    FlagForInvestigation,
    ResolveNoChange,
    CorrectLocationToObserved,
    MarkFoundLater,
    ClearResolution
}
