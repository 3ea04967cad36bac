namespace CalteMex.Collections;

/// <summary>
/// An MDI document bound to a file of the active collection. Before the collection is switched,
/// closed or restored, the main window asks each one for pending edits and saves or discards them.
/// </summary>
public interface ICollectionSwitchAwareDocument
{
    /// <summary>The record or dataset file the window shows, or null when it has none.</summary>
    string? CollectionDocumentPath { get; }

    bool HasUnsavedChanges { get; }

    /// <summary>False when the edits could not be written; the switch is then cancelled.</summary>
    bool TrySavePendingChangesForCollectionSwitch();

    void DiscardPendingChangesForCollectionSwitch();
}

/// <summary>
/// An MDI document that follows the write permission of the active collection.
/// </summary>
public interface ICollectionReadOnlyAwareDocument
{
    bool IsCollectionReadOnly { get; }

    void SetCollectionReadOnly(bool isReadOnly);
}
