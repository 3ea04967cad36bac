/*
 * Settings and outcome for one placeholder export. The options decide what replaces unresolved
 * text or images, the image sizes in inches, the file retry behavior and extra host-supplied token
 * values. The result counts replacements and collects missing JSON paths, missing images and
 * invalid image paragraphs in deduplicating sets.
 */
namespace CalteMex.WordExport;

public sealed class PlaceholderExportOptions
{
    public bool KeepUnresolvedTextPlaceholders { get; set; }
    public double DefaultImageWidthInches { get; set; } = 6.0;
    public double MaximumImageWidthInches { get; set; } = 7.0;
    /// <summary>
    /// Null turns off the height cap, and an image without a `height` option then gets no height.
    /// </summary>
    public double? MaximumImageHeightInches { get; set; } = 8.5;
    public string MissingTextValue { get; set; } = string.Empty;
    public string MissingImageText { get; set; } = string.Empty;
    /// <summary>
    /// The count and delay are handed to every file read and write and to image creation.
    /// </summary>
    public int FileAccessRetryCount { get; set; } = 40;
    public int FileAccessRetryDelayMilliseconds { get; set; } = 250;

    /// <summary>
    /// Extra placeholders can be added by host applications without changing the library.
    /// </summary>
    public IDictionary<string, string> AdditionalValues { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed class PlaceholderExportResult
{
    /// <summary>
    /// Text placeholders filled with `MissingTextValue` are included in this count.
    /// </summary>
    public int TextPlaceholdersReplaced { get; internal set; }
    public int ImagePlaceholdersReplaced { get; internal set; }

    /// <summary>
    /// Paths and image files compare case-insensitively. Invalid placeholders compare exactly,
    /// since they store whole paragraph text.
    /// </summary>
    private readonly HashSet<string> _missingJsonPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missingImages = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _invalidImagePlaceholders = new(StringComparer.Ordinal);

    public IReadOnlyCollection<string> MissingJsonPaths => _missingJsonPaths;
    public IReadOnlyCollection<string> MissingImages => _missingImages;
    public IReadOnlyCollection<string> InvalidImagePlaceholders => _invalidImagePlaceholders;

    internal void AddMissingJsonPath(string path)
    {
        // Blank entries are ignored, and a repeat adds nothing because the set keeps one copy.
        if (!string.IsNullOrWhiteSpace(path))
            _missingJsonPaths.Add(path);
    }

    internal void AddMissingImage(string path)
    {
        if (!string.IsNullOrWhiteSpace(path))
            _missingImages.Add(path);
    }

    internal void AddInvalidImagePlaceholder(string placeholder)
    {
        if (!string.IsNullOrWhiteSpace(placeholder))
            _invalidImagePlaceholders.Add(placeholder);
    }
}
