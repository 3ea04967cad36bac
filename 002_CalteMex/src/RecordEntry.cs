/*
 * Pairs a loaded specimen record with its file path and a search string that is computed at
 * construction and again whenever RebuildIndex is called.
 */
using CalteMex.Entities;

public sealed class RecordEntry
{
    public string FilePath { get; }
    public MuseumSpecimenRecord Record { get; }
    public string SearchText { get; private set; } = "";

    public RecordEntry(string filePath, MuseumSpecimenRecord record)
    {
        FilePath = filePath;
        Record = record;
        RebuildIndex();
    }

    public void RebuildIndex()
    {
        SearchText = SearchIndexBuilder.Build(Record);
    }
}
