/*
 * Capture of an identification's taxonomy and attribution whose values are fixed once initialized.
 * HasMeaningfulIdentification reports whether any taxonomic text is present, and
 * DisplayIdentification picks the most specific non-blank name, falling back to "Unidentified".
 */
namespace CalteMex.Entities;

public sealed class IdentificationRevisionSnapshot
{
    public string? Identification { get; init; }
    public string? Kingdom { get; init; }
    public string? Phylum { get; init; }
    public string? TaxonomicClass { get; init; }
    public string? Order { get; init; }
    public string? Family { get; init; }
    public string? Genus { get; init; }
    public string? Species { get; init; }
    public string? IdentifiedBy { get; init; }
    public string? Confidence { get; init; }

    /// <summary>
    /// IdentifiedBy and Confidence are not checked, so a snapshot with only those set counts as not
    /// meaningful.
    /// </summary>
    public bool HasMeaningfulIdentification =>
        !string.IsNullOrWhiteSpace(Identification) ||
        !string.IsNullOrWhiteSpace(Kingdom) ||
        !string.IsNullOrWhiteSpace(Phylum) ||
        !string.IsNullOrWhiteSpace(TaxonomicClass) ||
        !string.IsNullOrWhiteSpace(Order) ||
        !string.IsNullOrWhiteSpace(Family) ||
        !string.IsNullOrWhiteSpace(Genus) ||
        !string.IsNullOrWhiteSpace(Species);

    public string DisplayIdentification
    {
        get
        {
            // A non-blank free-text identification always takes precedence over the rank fields.
            string identification = Identification?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(identification))
            {
                return identification;
            }

            string genus = Genus?.Trim() ?? string.Empty;
            string species = Species?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(genus) && !string.IsNullOrWhiteSpace(species))
            {
                // Genus "Canis" with species "lupus" yields "Canis lupus"; a species of "canis
                // lupus" starts with the genus case-insensitively and is returned as is, so the
                // genus is not doubled.
                return species.StartsWith(genus + " ", StringComparison.OrdinalIgnoreCase)
                    ? species
                    : $"{genus} {species}";
            }

            if (!string.IsNullOrWhiteSpace(species))
            {
                return species;
            }

            if (!string.IsNullOrWhiteSpace(genus))
            {
                return genus;
            }

            // With no genus or species, each rank from family up to kingdom is tried in turn, and
            // the first non-blank one is returned trimmed.
            if (!string.IsNullOrWhiteSpace(Family))
            {
                return Family.Trim();
            }

            if (!string.IsNullOrWhiteSpace(Order))
            {
                return Order.Trim();
            }

            if (!string.IsNullOrWhiteSpace(TaxonomicClass))
            {
                return TaxonomicClass.Trim();
            }

            if (!string.IsNullOrWhiteSpace(Phylum))
            {
                return Phylum.Trim();
            }

            if (!string.IsNullOrWhiteSpace(Kingdom))
            {
                return Kingdom.Trim();
            }

            return "Unidentified";
        }
    }
}
