/*
 * Adds a SaveRequested event carrying RecordChangedEventArgs to section editors.
 */
using System;

public interface ISaveRequestingEditor<TRoot> : IJsonSectionEditor<TRoot>
{
    event EventHandler<RecordChangedEventArgs> SaveRequested;
}
