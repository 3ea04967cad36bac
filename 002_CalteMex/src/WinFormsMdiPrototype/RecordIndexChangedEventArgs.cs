/*
 * Event data for a loaded specimen record and its path, all get-only; the previous path stays null
 * unless the constructor is given one.
 */
using CalteMex.Entities;

namespace WinFormsMdiPrototype;

public sealed class RecordIndexChangedEventArgs : EventArgs
{
    public RecordIndexChangedEventArgs(string loadedPath, MuseumSpecimenRecord record, string? previousPath = null)
    {
        LoadedPath = loadedPath;
        PreviousPath = previousPath;
        Record = record;
    }

    public string LoadedPath { get; }
    public string? PreviousPath { get; }

    public MuseumSpecimenRecord Record { get; }
}
