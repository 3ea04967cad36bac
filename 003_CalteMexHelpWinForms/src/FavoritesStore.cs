using System.Text.Json;

namespace CalteMex.Help.WinForms;

/// <summary>
/// Stores the user's favorite help pages under the user's profile.
/// </summary>
internal sealed class FavoritesStore
{
    private readonly string _path;
    /// <summary>
    /// File names that differ only in case count as one favourite, so "Intro.htm" and "intro.htm"
    /// toggle the same entry.
    /// </summary>
    private readonly HashSet<string> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a store rooted under the user's local app data folder.
    /// </summary>
    public FavoritesStore(string? stateRoot = null)
    {
        // A null or blank root falls back to local app data; a supplied root is made absolute.
        var root = string.IsNullOrWhiteSpace(stateRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalteMex", "HtmlHelp")
            : Path.GetFullPath(stateRoot);
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "favorites.json");
        Load();
    }

    /// <summary>
    /// Gets a read-only view of the favorite help page file names.
    /// </summary>
    public IReadOnlyCollection<string> Files => _files;

    /// <summary>
    /// Returns whether the supplied help page is a favorite.
    /// </summary>
    public bool Contains(string fileName)
    {
        return _files.Contains(fileName);
    }

    /// <summary>
    /// Toggles whether the supplied help page is a favorite and persists the result.
    /// </summary>
    public void Toggle(string fileName)
    {
        // Add returns false when the name is already present, so one call either adds or removes
        // it.
        if (!_files.Add(fileName))
        {
            _files.Remove(fileName);
        }
        Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }
            // A JSON null literal yields null, and malformed JSON throws into the catch; both
            // leave the set empty.
            var values = JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path));
            if (values == null)
            {
                return;
            }
            foreach (var value in values.Where(v => !string.IsNullOrWhiteSpace(v)))
            {
                _files.Add(value);
            }
        }
        catch
        {
            // Bad preference data should not prevent help from opening.
        }
    }

    private void Save()
    {
        try
        {
            // Sorting keeps the file's order stable across saves, and the whole file is rewritten
            // each time.
            File.WriteAllText(_path, JsonSerializer.Serialize(_files.OrderBy(v => v), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Read-only profiles should not prevent help from running.
        }
    }
}
