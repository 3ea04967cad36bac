using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.Distribution;
using DataQualityForms;

namespace CalteMex.Explorer;

/// <summary>
/// Keeps the Collection Matrix's saved views and the last view of each collection in one file of
/// the user's state folder. These are UI preferences: no collection data is stored here.
/// </summary>
internal sealed class CollectionMatrixViewStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path;

    public CollectionMatrixViewStore(string? path = null)
    {
        _path = path ?? Path.Combine(CalteMexPaths.UserStateRoot, "collection_explorer_state.json");
    }

    public IReadOnlyList<CollectionMatrixSavedView> LoadSavedViews(Guid collectionId)
        => Load().SavedViews
            .Where(view => view.CollectionId == collectionId)
            .OrderBy(view => view.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>A view with the same name (ignoring case) is replaced and keeps its Id.</summary>
    public CollectionMatrixSavedView SaveView(Guid collectionId, string name, CollectionMatrixViewState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0)
            throw new ArgumentException("A saved view needs a name.", nameof(name));

        ExplorerStateDocument document = Load();
        CollectionMatrixSavedView? view = document.SavedViews.FirstOrDefault(item =>
            item.CollectionId == collectionId && string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
        if (view is null)
        {
            view = new CollectionMatrixSavedView { CollectionId = collectionId };
            document.SavedViews.Add(view);
        }

        view.Name = name;
        view.State = state.Clone();
        view.UpdatedUtc = DateTime.UtcNow;
        Save(document);
        return view;
    }

    public void DeleteView(Guid collectionId, Guid viewId)
    {
        ExplorerStateDocument document = Load();
        if (document.SavedViews.RemoveAll(view => view.CollectionId == collectionId && view.Id == viewId) > 0)
            Save(document);
    }

    public CollectionMatrixViewState? LoadLastState(Guid collectionId)
        => Load().LastViews.FirstOrDefault(record => record.CollectionId == collectionId)?.State?.Clone();

    public void SaveLastState(Guid collectionId, CollectionMatrixViewState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        ExplorerStateDocument document = Load();
        document.LastViews.RemoveAll(record => record.CollectionId == collectionId);
        document.LastViews.Add(new SavedViewRecord { CollectionId = collectionId, State = state.Clone() });
        Save(document);
    }

    private ExplorerStateDocument Load()
    {
        if (!File.Exists(_path))
            return new ExplorerStateDocument();

        ExplorerStateDocument document = JsonSerializer.Deserialize<ExplorerStateDocument>(File.ReadAllText(_path), JsonOptions) ?? new ExplorerStateDocument();
        document.SavedViews ??= [];
        document.LastViews ??= [];
        document.SavedViews.RemoveAll(view => view is null);
        document.LastViews.RemoveAll(record => record is null);
        return document;
    }

    private void Save(ExplorerStateDocument document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(document, JsonOptions));
    }
}
