/*
 * One dated identification in a history: taxonomy fields, attribution, reason, external
 * references, a current flag and a creation time. New entries get a fresh Guid, today's local date
 * and the current UTC time; deserialization overwrites these whenever their keys are present.
 * DisplayIdentification joins qualifier and name into one label, and Clone copies every stored
 * property into a new instance.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class IdentificationHistoryEntry
{
    /// <summary>
    /// IdentificationHistory.SetCurrent matches entries by this id, and Clone keeps it, so a clone
    /// is treated as the same entry.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// DateTime.Today gives local midnight with no time part, while CreatedUtc uses UTC;
    /// IdentificationHistory uses them only as separate sort keys.
    /// </summary>
    [JsonPropertyName("identification_date")]
    public DateTime IdentificationDate { get; set; } = DateTime.Today;

    [JsonPropertyName("identification")]
    public string? Identification { get; set; }

    [JsonPropertyName("identification_qualifier")]
    public string? IdentificationQualifier { get; set; }

    [JsonPropertyName("kingdom")]
    public string? Kingdom { get; set; }

    [JsonPropertyName("phylum")]
    public string? Phylum { get; set; }

    /// <summary>
    /// Named TaxonomicClass because class is a keyword; the JSON key remains "class".
    /// </summary>
    [JsonPropertyName("class")]
    public string? TaxonomicClass { get; set; }

    [JsonPropertyName("order")]
    public string? Order { get; set; }

    [JsonPropertyName("family")]
    public string? Family { get; set; }

    [JsonPropertyName("genus")]
    public string? Genus { get; set; }

    [JsonPropertyName("species")]
    public string? Species { get; set; }

    [JsonPropertyName("identified_by")]
    public string? IdentifiedBy { get; set; }

    [JsonPropertyName("confidence")]
    public string? Confidence { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("reference")]
    public string? Reference { get; set; }

    [JsonPropertyName("source")]
    public string? Source { get; set; }

    [JsonPropertyName("external_id")]
    public string? ExternalId { get; set; }

    [JsonPropertyName("external_url")]
    public string? ExternalUrl { get; set; }

    /// <summary>
    /// IdentificationHistory.NormalizeCurrentEntry and SetCurrent manage this flag across the list;
    /// setting it directly can leave several entries current until NormalizeCurrentEntry runs.
    /// </summary>
    [JsonPropertyName("is_current")]
    public bool IsCurrent { get; set; }

    /// <summary>
    /// Tie-breaker after IdentificationDate when IdentificationHistory orders entries.
    /// </summary>
    [JsonPropertyName("created_utc")]
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// WhenWritingDefault drops the key while false, so only true is written; a missing key reads
    /// back as false.
    /// </summary>
    [JsonPropertyName("identification_date_is_approximate")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IdentificationDateIsApproximate { get; set; }

    [JsonPropertyName("captured_automatically")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CapturedAutomatically { get; set; }

    /// <summary>
    /// Computed on each read and excluded from JSON.
    /// </summary>
    [JsonIgnore]
    public string DisplayIdentification
    {
        get
        {
            // Nulls become empty strings and both parts are trimmed before joining.
            string qualifier = (IdentificationQualifier ?? string.Empty).Trim();
            string identification = (Identification ?? string.Empty).Trim();

            // Qualifier "cf." with identification "Canis lupus" gives "cf. Canis lupus"; a blank
            // qualifier returns just the trimmed identification, which may be empty.
            if (string.IsNullOrWhiteSpace(qualifier))
            {
                return identification;
            }

            if (string.IsNullOrWhiteSpace(identification))
            {
                return qualifier;
            }

            return qualifier + " " + identification;
        }
    }

    /// <summary>
    /// Field-by-field copy that includes Id and IsCurrent; all members are strings, value types or
    /// Guid, so editing the copy does not affect the original.
    /// </summary>
    public IdentificationHistoryEntry Clone()
    {
        return new IdentificationHistoryEntry
        {
            Id = Id,
            IdentificationDate = IdentificationDate,
            Identification = Identification,
            IdentificationQualifier = IdentificationQualifier,
            Kingdom = Kingdom,
            Phylum = Phylum,
            TaxonomicClass = TaxonomicClass,
            Order = Order,
            Family = Family,
            Genus = Genus,
            Species = Species,
            IdentifiedBy = IdentifiedBy,
            Confidence = Confidence,
            Reason = Reason,
            Reference = Reference,
            Source = Source,
            ExternalId = ExternalId,
            ExternalUrl = ExternalUrl,
            IsCurrent = IsCurrent,
            CreatedUtc = CreatedUtc,
            IdentificationDateIsApproximate = IdentificationDateIsApproximate,
            CapturedAutomatically = CapturedAutomatically
        };
    }
}
