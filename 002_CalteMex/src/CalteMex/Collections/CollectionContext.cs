/*
 * Holds the currently selected collection in memory and raises ActiveCollectionChanged only when
 * the selection actually changes.
 */
using System;

namespace CalteMex.Collections;

public sealed class CollectionContext
{
    private CollectionDefinition? _activeCollection;

    public CollectionDefinition? ActiveCollection => _activeCollection;

    public bool HasActiveCollection => _activeCollection is not null;

    /// <summary>
    /// Builds a new CollectionPaths on every read, so the result always follows the current
    /// DataFolder and is never cached.
    /// </summary>
    public CollectionPaths? Paths =>
        _activeCollection is null
            ? null
            : new CollectionPaths(_activeCollection.DataFolder);

    public event EventHandler? ActiveCollectionChanged;

    /// <summary>
    /// A null argument throws even though the parameter is declared nullable; use
    /// ClearActiveCollection to deselect. Change is tested by reference, so passing a different
    /// object with the same Id still replaces the selection and raises the event.
    /// </summary>
    public void SelectCollection(CollectionDefinition? collection)
    {
        ArgumentNullException.ThrowIfNull(collection);

        if (ReferenceEquals(_activeCollection, collection))
        {
            return;
        }

        _activeCollection = collection;

        ActiveCollectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearActiveCollection()
    {
        if (_activeCollection is null)
        {
            return;
        }

        _activeCollection = null;

        ActiveCollectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
