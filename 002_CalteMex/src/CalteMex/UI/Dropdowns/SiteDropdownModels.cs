/*
 * Serialization models for a site's dropdown catalog. Each named definition has a mode, a column
 * list and items, and each item carries either a Label or a per-column Fields map plus an Id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalteMex.UI.Dropdowns;

public sealed class SiteDropdownCatalogRoot
{
    /// <summary>
    /// A freshly built root uses a case-insensitive key comparer. After loading,
    /// DropdownCatalogStore.Normalize rebuilds the map the same way.
    /// </summary>
    [JsonPropertyName("Dropdowns")]
    public Dictionary<string, DropdownDefinition> Dropdowns { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class DropdownDefinition
{
    [JsonPropertyName("Mode")]
    public DropdownMode Mode { get; set; }

    [JsonPropertyName("Columns")]
    public List<string> Columns { get; set; } = ["Label"];

    [JsonPropertyName("Items")]
    public List<DropdownItem> Items { get; set; } = [];
}

public sealed class DropdownItem
{
    [JsonPropertyName("Label")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Label { get; set; }

    [JsonPropertyName("Fields")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? Fields { get; set; }
    
    /// <summary>
    /// Each new instance gets a GUID. A value read from JSON replaces it, and EnsureId regenerates
    /// a blank one.
    /// </summary>
    [JsonPropertyName("Id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("D");

    public void EnsureId()
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            Id = Guid.NewGuid().ToString("D");
        }
    }

    /// <summary>
    /// Never returns null: a blank key, no map, a missing key or a null value all give "".
    /// </summary>
    public string GetField(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || Fields is null)
        {
            return string.Empty;
        }

        return Fields.TryGetValue(key, out var value)
            ? value ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Ignores blank keys, creates a case-insensitive map on first use, and stores null as "".
    /// </summary>
    public void SetField(string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        Fields ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Fields[key] = value ?? string.Empty;
    }
}
