/*
 * Stores one resource entry that points either at a web address or at a local file, and a catalog
 * that wraps a list of such entries with a version number. The JSON-ignored properties are
 * recomputed from ResourceType on every read, so only the stored fields are serialized and the
 * derived values never go out of step with them.
 */
using System.Text.Json.Serialization;

namespace CalteMex.OnlineResources;

/// <summary>
/// A link to a web site or a local file.
/// </summary>
public sealed class OnlineResourceLink
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public string Category { get; set; } = "Other";

    public string Url { get; set; } = string.Empty;

    public string ResourceType { get; set; } = "Web";

    public string LocalPath { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public int SortOrder { get; set; }

    /// <summary>
    /// Only "LocalFile" in any casing counts as a local file; every other ResourceType, including
    /// an unknown one, is treated as a web link, so Target then returns Url.
    /// </summary>
    [JsonIgnore]
    public bool IsLocalFile =>
        string.Equals(
            ResourceType,
            "LocalFile",
            StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string Target => IsLocalFile ? LocalPath : Url;

    [JsonIgnore]
    public string DisplayType => IsLocalFile ? "Local file" : "Web link";

    /// <summary>
    /// Copies all nine stored properties, including Id, so the copy and its source share the same
    /// Id.
    /// </summary>
    public OnlineResourceLink Clone()
    {
        return new OnlineResourceLink
        {
            Id = Id,
            Name = Name,
            Category = Category,
            Url = Url,
            ResourceType = ResourceType,
            LocalPath = LocalPath,
            Description = Description,
            Enabled = Enabled,
            SortOrder = SortOrder
        };
    }
}

public sealed class OnlineResourceCatalog
{
    public int Version { get; set; } = 2;

    public List<OnlineResourceLink> Links { get; set; } = new();
}
