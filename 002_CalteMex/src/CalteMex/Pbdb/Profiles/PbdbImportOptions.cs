/*
 * Holds the user's PBDB occurrence-import filters and passes them on to two other request types.
 * The display name and the validation errors come from an equivalent PbdbImportQuery, built afresh
 * on each call. BuildCommand maps the same values onto the command-line importer's query.
 */
using CalteMex.Geology.Import;

namespace FreePreview
{
    /// <summary>
    /// Filters of a PBDB taxonomy (occurrence) import: the same area, formation, interval and
    /// base-taxon filters as a <see cref="PbdbImportQuery"/> of the collections request.
    /// </summary>
    public sealed class PbdbImportOptions
    {
        /// <summary>
        /// Mode decides in BuildCommand whether the region fields or the four coordinates are sent.
        /// </summary>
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

        /// <summary>
        /// Recomputed on every read, so it always follows the current property values.
        /// </summary>
        public string DisplayName => ToGeologyQuery().DisplayName;

        public IReadOnlyList<string> GetValidationErrors() => ToGeologyQuery().Validate();

        /// <summary>The same filters as an occurrence-list request of the command-line importer.</summary>
        internal App.Dialogs.PbdbQuery BuildCommand()
        {
            // In bounding-box mode country and state are dropped; otherwise the box is null. The
            // box string lists minimum longitude, minimum latitude, maximum longitude and maximum
            // latitude in invariant culture, e.g. "-105.5,30,-100,35.2". A missing bound leaves an
            // empty slot between commas.
            bool box = Mode == PbdbImportMode.BoundingBox;
            return new App.Dialogs.PbdbQuery
            {
                CountryOrContinentCode = box ? null : CountryCode,
                StateOrProvince = box ? null : StateProvince,
                BoundingBox = box
                    ? string.Join(",", new[] { LongitudeMinimum, LatitudeMinimum, LongitudeMaximum, LatitudeMaximum }
                        .Select(value => value?.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                    : null,
                StratigraphicName = Formation,
                Interval = Interval,
                BaseName = BaseTaxon
            };
        }

        /// <summary>
        /// Copies every property one for one, CountryName included, although BuildCommand does not
        /// send it.
        /// </summary>
        private PbdbImportQuery ToGeologyQuery() => new()
        {
            Mode = Mode,
            CountryCode = CountryCode,
            CountryName = CountryName,
            StateProvince = StateProvince,
            LatitudeMinimum = LatitudeMinimum,
            LatitudeMaximum = LatitudeMaximum,
            LongitudeMinimum = LongitudeMinimum,
            LongitudeMaximum = LongitudeMaximum,
            Formation = Formation,
            Interval = Interval,
            BaseTaxon = BaseTaxon
        };
    }
}
