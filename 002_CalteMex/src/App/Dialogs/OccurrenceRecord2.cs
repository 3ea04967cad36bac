/*
 * Maps one JSON object describing a taxon occurrence onto a record of nullable values: names and
 * ranks, the taxonomy hierarchy, a time interval, a place and a literature reference. FromJson is
 * the only way shown to build one. Each ordinary property is read through JsonPropertyReader under
 * one fixed snake_case key. Each reference field instead receives a list of alternative keys
 * through GetFirstString, so JSON that names those fields in different ways can fill the same
 * record.
 */
using System.Text.Json;
using CountryPresets;

namespace App.Dialogs;

/// <summary>
/// Every property is nullable and init-only, so each value is set once in the FromJson initializer,
/// and a null from the reader stays null rather than becoming 0 or an empty string.
/// </summary>
internal sealed class OccurrenceRecord2
{
    public long? OccurrenceNo { get; init; }
    public long? CollectionNo { get; init; }
    public string? IdentifiedName { get; init; }
    public string? IdentifiedRank { get; init; }
    public string? AcceptedName { get; init; }
    public string? AcceptedRank { get; init; }
    public long? AcceptedNo { get; init; }
    public string? Phylum { get; init; }
    public long? PhylumNo { get; init; }
    /// <summary>
    /// Read from the JSON key "class"; the property is named ClassName because class is a reserved
    /// word in C#.
    /// </summary>
    public string? ClassName { get; init; }
    public long? ClassNo { get; init; }
    public string? Order { get; init; }
    public long? OrderNo { get; init; }
    public string? Family { get; init; }
    public long? FamilyNo { get; init; }
    public string? Genus { get; init; }
    public long? GenusNo { get; init; }
    public string? EarlyInterval { get; init; }
    public string? LateInterval { get; init; }
    /// <summary>
    /// Numeric age bounds read as doubles from max_ma and min_ma, alongside the EarlyInterval and
    /// LateInterval names above.
    /// </summary>
    public double? MaxMa { get; init; }
    public double? MinMa { get; init; }
    public string? Country { get; init; }
    public string? State { get; init; }
    /// <summary>
    /// Longitude is read from the short key "lng" and Latitude from "lat".
    /// </summary>
    public double? Longitude { get; init; }
    public double? Latitude { get; init; }
    public long? ReferenceNo { get; init; }
    public string? ReferenceAuthor { get; init; }
    /// <summary>
    /// The year is kept as a string, so it is read like the other reference text rather than parsed
    /// as a number.
    /// </summary>
    public string? ReferenceYear { get; init; }
    public string? ReferenceTitle { get; init; }
    public string? ReferencePublication { get; init; }
    public string? ReferenceFormatted { get; init; }

    /// <summary>
    /// The order of each key array is the order GetFirstString receives the keys in. For example,
    /// ReferenceAuthor passes ref_author first and primary_reference_author last, so if
    /// GetFirstString returns the first match, reordering a list changes which value wins when the
    /// JSON holds several of those keys.
    /// </summary>
    public static OccurrenceRecord2 FromJson(JsonElement element) => new()
    {
        OccurrenceNo = JsonPropertyReader.GetLong(element, "occurrence_no"),
        CollectionNo = JsonPropertyReader.GetLong(element, "collection_no"),
        IdentifiedName = JsonPropertyReader.GetString(element, "identified_name"),
        IdentifiedRank = JsonPropertyReader.GetString(element, "identified_rank"),
        AcceptedName = JsonPropertyReader.GetString(element, "accepted_name"),
        AcceptedRank = JsonPropertyReader.GetString(element, "accepted_rank"),
        AcceptedNo = JsonPropertyReader.GetLong(element, "accepted_no"),
        Phylum = JsonPropertyReader.GetString(element, "phylum"),
        PhylumNo = JsonPropertyReader.GetLong(element, "phylum_no"),
        ClassName = JsonPropertyReader.GetString(element, "class"),
        ClassNo = JsonPropertyReader.GetLong(element, "class_no"),
        Order = JsonPropertyReader.GetString(element, "order"),
        OrderNo = JsonPropertyReader.GetLong(element, "order_no"),
        Family = JsonPropertyReader.GetString(element, "family"),
        FamilyNo = JsonPropertyReader.GetLong(element, "family_no"),
        Genus = JsonPropertyReader.GetString(element, "genus"),
        GenusNo = JsonPropertyReader.GetLong(element, "genus_no"),
        EarlyInterval = JsonPropertyReader.GetString(element, "early_interval"),
        LateInterval = JsonPropertyReader.GetString(element, "late_interval"),
        MaxMa = JsonPropertyReader.GetDouble(element, "max_ma"),
        MinMa = JsonPropertyReader.GetDouble(element, "min_ma"),
        Country = JsonPropertyReader.GetString(element, "country"),
        State = JsonPropertyReader.GetString(element, "state"),
        Longitude = JsonPropertyReader.GetDouble(element, "lng"),
        Latitude = JsonPropertyReader.GetDouble(element, "lat"),
        ReferenceNo = JsonPropertyReader.GetLong(element, "reference_no"),

        ReferenceAuthor = JsonPropertyReader.GetFirstString(
            element,
            new[]
            {
            "ref_author",
            "reference_author",
            "author",
            "primary_reference_author"
            }),

        ReferenceYear = JsonPropertyReader.GetFirstString(
            element,
            new[]
            {
            "ref_pubyr",
            "reference_year",
            "pubyr",
            "published_year",
            "primary_reference_year"
            }),

        ReferenceTitle = JsonPropertyReader.GetFirstString(
            element,
            new[]
            {
            "ref_title",
            "reference_title",
            "title",
            "primary_reference_title"
            }),

        ReferencePublication = JsonPropertyReader.GetFirstString(
            element,
            new[]
            {
            "pub_title",
            "publication",
            "journal",
            "primary_reference_publication"
            }),

        ReferenceFormatted = JsonPropertyReader.GetFirstString(
            element,
            new[]
            {
            "formatted",
            "ref",
            "reference",
            "primary_reference"
            })
    };
}
