using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// Institutional nomenclatural type and figured-specimen metadata. Blank text is stored as null,
/// and a section without content is dropped from the record when it is saved.
/// </summary>
public sealed class TypeSpecimenInformation
{
    [JsonPropertyName("is_type_material")]
    public bool IsTypeMaterial { get; set; }

    [JsonPropertyName("type_status")]
    public string? TypeStatus { get; set; }

    [JsonPropertyName("is_figured_specimen")]
    public bool IsFiguredSpecimen { get; set; }

    [JsonPropertyName("typified_scientific_name")]
    public string? TypifiedScientificName { get; set; }

    [JsonPropertyName("name_authorship")]
    public string? NameAuthorship { get; set; }

    [JsonPropertyName("publication_year")]
    public int? PublicationYear { get; set; }

    [JsonPropertyName("publication_reference")]
    public string? PublicationReference { get; set; }

    [JsonPropertyName("doi")]
    public string? Doi { get; set; }

    [JsonPropertyName("repository")]
    public string? Repository { get; set; }

    [JsonPropertyName("published_catalog_number")]
    public string? PublishedCatalogNumber { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonIgnore]
    public bool HasContent =>
        IsTypeMaterial || IsFiguredSpecimen || TypeStatus is not null || TypifiedScientificName is not null ||
        NameAuthorship is not null || PublicationYear is not null || PublicationReference is not null ||
        Doi is not null || Repository is not null || PublishedCatalogNumber is not null || Notes is not null;

    /// <summary>
    /// Trims every text, turns blank text into null and keeps the DOI bare: a doi.org URL or a
    /// "doi:" prefix is removed.
    /// </summary>
    public void Normalize()
    {
        TypeStatus = Clean(TypeStatus);
        TypifiedScientificName = Clean(TypifiedScientificName);
        NameAuthorship = Clean(NameAuthorship);
        PublicationReference = Clean(PublicationReference);
        Doi = NormalizeDoi(Doi);
        Repository = Clean(Repository);
        PublishedCatalogNumber = Clean(PublishedCatalogNumber);
        Notes = Clean(Notes);
    }

    private static string? NormalizeDoi(string? value)
    {
        var doi = Clean(value);
        if (doi is null)
            return null;

        foreach (var prefix in new[] { "https://doi.org/", "http://doi.org/", "https://dx.doi.org/", "http://dx.doi.org/", "doi:" })
        {
            if (doi.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                doi = doi.Substring(prefix.Length).Trim();
                break;
            }
        }

        return doi.Length == 0 ? null : doi;
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
}

/// <summary>The type statuses offered by the editor; any other text is kept as entered.</summary>
public static class TypeSpecimenStatuses
{
    public static readonly IReadOnlyList<string> All = new[]
    {
        "Holotype", "Paratype", "Syntype", "Lectotype", "Paralectotype", "Neotype", "Epitype", "Hypotype", "Plastotype", "Other"
    };
}
