using CalteMex.Geology.Import;

namespace FreePreview
{
    /// <summary>
    /// Filters of a PBDB taxonomy (occurrence) import: the same area, formation, interval and
    /// base-taxon filters as a <see cref="PbdbImportQuery"/> of the collections request.
    /// </summary>
    public sealed class PbdbImportOptions
    {
        public PbdbImportMode Mode { get; set; }

        public string? CountryCode { get; set; }

        public string? CountryName { get; set; }

        public string? StateProvince { get; set; }

        public decimal? LatitudeMinimum { get; set; }

        public decimal? LatitudeMaximum { get; set; }

        public decimal? LongitudeMinimum { get; set; }

        public decimal? LongitudeMaximum { get; set; }

        public string? Formation { get; set; }

        public string? Interval { get; set; }

        public string? BaseTaxon { get; set; }
    }
}
