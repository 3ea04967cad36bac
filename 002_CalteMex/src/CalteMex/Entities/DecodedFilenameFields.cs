/*
 * Plain holder for ten nullable string code fields with no behaviour; it has no JSON attributes,
 * so any serialization would use the property names themselves as keys.
 */
namespace CalteMex.Entities;

public sealed class DecodedFilenameFields
{
    public string? CatalogId { get; set; }
    public string? SiteCode { get; set; }
    public string? GeologicalAgeCode { get; set; }
    public string? PhylumCode { get; set; }
    public string? SupportCode { get; set; }
    public string? StorageCode { get; set; }
    public string? QualityCode { get; set; }
    public string? TaxKeywords { get; set; }
    public string? CountCode { get; set; }
    public string? DimensionCode { get; set; }
}
