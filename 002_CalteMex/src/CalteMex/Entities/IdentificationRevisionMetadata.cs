/*
 * Details supplied by the caller about a new identification: when it was made, by whom, why, and
 * from which source.
 */
namespace CalteMex.Entities;

public sealed class IdentificationRevisionMetadata
{
    public DateTime IdentificationDate { get; set; } = DateTime.Today;

    public string? IdentifiedBy { get; set; }
    public string? Confidence { get; set; }
    public string? Reason { get; set; }
    public string? Reference { get; set; }
    /// <summary>
    /// Defaults to "Manual". ApplyRevision also falls back to "Manual" when this is blank.
    /// </summary>
    public string Source { get; set; } = "Manual";
    public string? ExternalId { get; set; }
    public string? ExternalUrl { get; set; }
}
