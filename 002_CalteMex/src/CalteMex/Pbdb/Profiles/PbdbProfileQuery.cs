/*
 * Holds a saved PBDB search as JSON-serialisable settings in one of three location modes
 * (political region, GPS point with radius, or latitude/longitude box), plus optional formation,
 * interval and taxon filters. Validate checks only the fields the chosen mode uses and returns
 * readable messages. ToGeologyQuery and ToProfileQuery refuse to convert an invalid query and
 * throw those messages joined into one InvalidOperationException. Conversion turns a GPS radius
 * into an approximate box through GetEffectiveBoundingBox and turns blank text into null. FromSite
 * builds a query from a site definition: it picks GPS mode when both coordinates are known, and
 * otherwise a political region whose country code is derived from the country name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using CalteMex.Collections.Setup;
using CalteMex.Geology.Import;
using FreePreview;

namespace CalteMex.Pbdb.Profiles
{
    /// <summary>
    /// A compact, human-readable PBDB search specification that can be
    /// persisted in a collection profile and reused by future refresh code.
    /// </summary>
    public sealed class PbdbProfileQuery
    {
        /// <summary>
        /// Serialised as schema_version by default; nothing in this class reads it back, and Clone
        /// copies it unchanged.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        /// <summary>
        /// Used when no radius is given, both for new instances and as the FromSite parameter
        /// default.
        /// </summary>
        public const double DefaultRadiusKm = 25.0;
        /// <summary>
        /// Validate enforces these limits only in GpsRadius mode; a radius outside them stays on
        /// the object and is only reported.
        /// </summary>
        public const double MinimumRadiusKm = 0.1;
        public const double MaximumRadiusKm = 1000.0;
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        [JsonPropertyName("location_mode")]
        public PbdbProfileLocationMode LocationMode { get; set; } = PbdbProfileLocationMode.PoliticalRegion;
        [JsonPropertyName("country_code")]
        public string CountryCode { get; set; } = string.Empty;
        [JsonPropertyName("country_name")]
        public string CountryName { get; set; } = string.Empty;
        [JsonPropertyName("state_province")]
        public string StateProvince { get; set; } = string.Empty;
        /// <summary>
        /// Latitude and Longitude are read only in GpsRadius mode; they are doubles while the box
        /// edges below are decimals, and GetEffectiveBoundingBox converts between them.
        /// </summary>
        [JsonPropertyName("latitude")]
        public double? Latitude { get; set; }
        [JsonPropertyName("longitude")]
        public double? Longitude { get; set; }
        [JsonPropertyName("radius_km")]
        public double RadiusKm { get; set; } = DefaultRadiusKm;
        /// <summary>
        /// The four edges are read only in BoundingBox mode and are passed through unchanged to the
        /// converted queries.
        /// </summary>
        [JsonPropertyName("latitude_minimum")]
        public decimal? LatitudeMinimum { get; set; }
        [JsonPropertyName("latitude_maximum")]
        public decimal? LatitudeMaximum { get; set; }
        [JsonPropertyName("longitude_minimum")]
        public decimal? LongitudeMinimum { get; set; }
        [JsonPropertyName("longitude_maximum")]
        public decimal? LongitudeMaximum { get; set; }
        /// <summary>
        /// Free-text filters; blank values are left out of DisplayName and become null in
        /// ToGeologyQuery.
        /// </summary>
        [JsonPropertyName("formation")]
        public string Formation { get; set; } = string.Empty;
        [JsonPropertyName("interval")]
        public string Interval { get; set; } = string.Empty;
        [JsonPropertyName("base_taxon")]
        public string BaseTaxon { get; set; } = string.Empty;

        /// <summary>
        /// An explicit CountryCode wins after trimming and upper-casing; only a blank one is
        /// derived from CountryName, e.g. CountryCode "" with CountryName "Canada" resolves to
        /// "CA". The value is recomputed on every read, so each access may scan the culture list in
        /// NormalizeCountryCode.
        /// </summary>
        [JsonIgnore]
        public string ResolvedCountryCode =>
            string.IsNullOrWhiteSpace(CountryCode)
                ? NormalizeCountryCode(CountryName)
                : CountryCode.Trim().ToUpperInvariant();

        /// <summary>
        /// Builds a one-line label, e.g. a political region with StateProvince "Alberta",
        /// CountryName "Canada" and Interval "Campanian" gives "Alberta, Canada; interval
        /// Campanian".
        /// </summary>
        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                var parts = new List<string>();
                switch (LocationMode)
                {
                    case PbdbProfileLocationMode.PoliticalRegion:
                        // The full country name is preferred for display; the code shows only when
                        // no name is set.
                        var country = !string.IsNullOrWhiteSpace(CountryName)
                            ? CountryName.Trim()
                            : CountryCode.Trim();
                        // A blank state or country is left out, so a country alone shows without a
                        // stray comma.
                        parts.Add(string.Join(", ", new[] { StateProvince.Trim(), country }
                            .Where(value => !string.IsNullOrWhiteSpace(value))));
                        break;
                    case PbdbProfileLocationMode.GpsRadius:
                        // Invariant formatting keeps a decimal point whatever the user's locale,
                        // with up to four decimals for position and two for radius.
                        if (Latitude.HasValue && Longitude.HasValue)
                            parts.Add(FormattableString.Invariant($"GPS {Latitude.Value:0.####}, {Longitude.Value:0.####}; {RadiusKm:0.##} km radius"));
                        else
                            parts.Add("GPS + radius");
                        break;
                    case PbdbProfileLocationMode.BoundingBox:
                        // An unset nullable edge renders as empty text here rather than failing.
                        parts.Add(FormattableString.Invariant($"lat {LatitudeMinimum:0.####} to {LatitudeMaximum:0.####}; lng {LongitudeMinimum:0.####} to {LongitudeMaximum:0.####}"));
                        break;
                }

                if (!string.IsNullOrWhiteSpace(Interval)) parts.Add("interval " + Interval.Trim());
                if (!string.IsNullOrWhiteSpace(Formation)) parts.Add("formation " + Formation.Trim());
                if (!string.IsNullOrWhiteSpace(BaseTaxon)) parts.Add("taxon " + BaseTaxon.Trim());

                // Drops an empty location part, e.g. a political region with neither state nor
                // country.
                return string.Join("; ", parts.Where(value => !string.IsNullOrWhiteSpace(value)));
            }
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first; an empty list means the query
        /// is valid for its mode. Fields of the other modes are ignored, so a GPS query with no
        /// country still passes.
        /// </summary>
        public IReadOnlyList<string> Validate()
        {
            var errors = new List<string>();

            switch (LocationMode)
            {
                case PbdbProfileLocationMode.PoliticalRegion:
                    // A country name that no region matches resolves to empty and lands in this
                    // branch.
                    if (string.IsNullOrWhiteSpace(ResolvedCountryCode))
                    {
                        errors.Add("Select or enter a PBDB country (or country code).");
                    }
                    else
                    {
                        // An explicit code is not checked for letters, so only its length is
                        // tested here.
                        int length = ResolvedCountryCode.Length;
                        if ((length < 2 || length > 3))
                            errors.Add("PBDB country/continent codes are normally 2 or 3 letters.");
                    }
                    // This mode needs a state or province as well as the country.
                    if (string.IsNullOrWhiteSpace(StateProvince))
                        errors.Add("Enter or select a state/province for the PBDB region search.");
                    break;

                case PbdbProfileLocationMode.GpsRadius:
                    if (!Latitude.HasValue || !Longitude.HasValue)
                        errors.Add("Enter both latitude and longitude for the GPS-radius search.");
                    else
                    {
                        // The ranges are inclusive, so -90, 90, -180 and 180 are all accepted.
                        var latitude = Latitude.Value;
                        if (latitude < -90 || latitude > 90)
                            errors.Add("Latitude must be between -90 and 90.");
                        var longitude = Longitude.Value;
                        if (longitude < -180 || longitude > 180)
                            errors.Add("Longitude must be between -180 and 180.");
                        // NaN is tested on its own because every comparison with NaN is false and
                        // it would slip past the range test.
                        if (double.IsNaN(RadiusKm) || double.IsInfinity(RadiusKm)
                            || RadiusKm < MinimumRadiusKm || RadiusKm > MaximumRadiusKm)
                        {
                            // Formatted in the current culture, unlike DisplayName.
                            errors.Add($"Search radius must be between {MinimumRadiusKm:0.0} and {MaximumRadiusKm:0} km.");
                        }
                    }
                    break;

                case PbdbProfileLocationMode.BoundingBox:
                    ValidateBoundingBox(errors);
                    break;

                // Reached for enum values outside the three named modes, e.g. an undefined number
                // read from JSON.
                default:
                    errors.Add("Select a valid PBDB location mode.");
                    break;
            }

            return errors;
        }

        /// <summary>
        /// Throws InvalidOperationException carrying all messages when Validate finds any. Country
        /// code, country name and state are copied in every mode, with blanks turned into null.
        /// </summary>
        public PbdbImportQuery ToGeologyQuery()
        {
            EnsureValid();

            // The bounds depend on the mode: none for a political region, the stored edges for a
            // box, and a computed box for GPS.
            var bounds = GetEffectiveBoundingBox();
            // Both GPS radius and bounding box map to the bounding-box mode, which sends the
            // bounds; a political region sends its country and state, and its bounds are all null.
            return new PbdbImportQuery
            {
                Mode = LocationMode == PbdbProfileLocationMode.PoliticalRegion
                    ? PbdbImportMode.PoliticalRegion
                    : PbdbImportMode.BoundingBox,
                CountryCode = NormaliseOptional(ResolvedCountryCode),
                CountryName = NormaliseOptional(CountryName),
                StateProvince = NormaliseOptional(StateProvince),
                LatitudeMinimum = bounds.LatitudeMinimum,
                LatitudeMaximum = bounds.LatitudeMaximum,
                LongitudeMinimum = bounds.LongitudeMinimum,
                LongitudeMaximum = bounds.LongitudeMaximum,
                Formation = NormaliseOptional(Formation),
                Interval = NormaliseOptional(Interval),
                BaseTaxon = NormaliseOptional(BaseTaxon)
            };
        }

        /// <summary>
        /// Validates, then reuses ToGeologyQuery (which validates again) and copies its fields
        /// across, so both query types carry the same normalised values.
        /// </summary>
        internal PbdbImportOptions ToProfileQuery()
        {
            EnsureValid();
            var geologyQuery = ToGeologyQuery();
            return new PbdbImportOptions
            {
                Mode = geologyQuery.Mode,
                CountryCode = geologyQuery.CountryCode,
                CountryName = geologyQuery.CountryName,
                StateProvince = geologyQuery.StateProvince,
                LatitudeMinimum = geologyQuery.LatitudeMinimum,
                LatitudeMaximum = geologyQuery.LatitudeMaximum,
                LongitudeMinimum = geologyQuery.LongitudeMinimum,
                LongitudeMaximum = geologyQuery.LongitudeMaximum,
                Formation = geologyQuery.Formation,
                Interval = geologyQuery.Interval,
                BaseTaxon = geologyQuery.BaseTaxon
            };
        }

        /// <summary>
        /// Returns all nulls for a political region and for GPS mode with a missing coordinate; box
        /// mode returns the stored edges without checking them.
        /// </summary>
        public (decimal? LatitudeMinimum, decimal? LatitudeMaximum, decimal? LongitudeMinimum, decimal? LongitudeMaximum)
            GetEffectiveBoundingBox()
        {
            if (LocationMode == PbdbProfileLocationMode.PoliticalRegion)
                return (null, null, null, null);

            if (LocationMode == PbdbProfileLocationMode.BoundingBox)
                return (LatitudeMinimum, LatitudeMaximum, LongitudeMinimum, LongitudeMaximum);

            if (!Latitude.HasValue || !Longitude.HasValue)
                return (null, null, null, null);

            // Approximate kilometres per degree of latitude, treated as constant. Example: a 25 km
            // radius gives 25 / 111.32 ≈ 0.224578 degrees north and south.
            double kmPerLatitude = 111.32;
            double latitudeDegrees = RadiusKm / kmPerLatitude;
            // Clamping keeps the box inside the valid latitude range, e.g. latitude 89.9 with 25
            // km gives a maximum of 90 rather than about 90.12.
            double latitudeMinimum = Math.Max(-90, Latitude.Value - latitudeDegrees);
            double latitudeMaximum = Math.Min(90, Latitude.Value + latitudeDegrees);

            // At high latitudes, a degree of longitude covers less ground.
            double latitudeCosine = Math.Cos(Latitude.Value * Math.PI / 180.0);
            // Example: at latitude 60 the cosine is 0.5, so 25 km spans about 0.449156 degrees of
            // longitude. Near a pole the cosine approaches zero, so the span is capped at 180
            // degrees instead of dividing by almost nothing.
            double longitudeDegrees = Math.Abs(latitudeCosine) < 0.000001
                ? 180
                : Math.Min(180, RadiusKm / (kmPerLatitude * Math.Abs(latitudeCosine)));

            double longitudeMinimum = Longitude.Value - longitudeDegrees;
            double longitudeMaximum = Longitude.Value + longitudeDegrees;
            // If either side crosses ±180, the whole longitude range is used, e.g. longitude 179.9
            // with 25 km at the equator would reach about 180.12 and becomes -180 to 180.
            if (longitudeMinimum < -180 || longitudeMaximum > 180)
            {
                // The API accepts [-180, 180]; wrap-around is not modelled.
                // Keep the parsed range valid.
                longitudeMinimum = -180;
                longitudeMaximum = 180;
            }

            return (
                RoundCoordinate(latitudeMinimum),
                RoundCoordinate(latitudeMaximum),
                RoundCoordinate(longitudeMinimum),
                RoundCoordinate(longitudeMaximum));
        }

        /// <summary>
        /// Trims text and turns null strings into empty ones; numeric and nullable values are
        /// copied as they are.
        /// </summary>
        public PbdbProfileQuery Clone()
        {
            return new PbdbProfileQuery
            {
                SchemaVersion = SchemaVersion,
                LocationMode = LocationMode,
                CountryCode = CountryCode?.Trim() ?? string.Empty,
                CountryName = CountryName?.Trim() ?? string.Empty,
                StateProvince = StateProvince?.Trim() ?? string.Empty,
                Latitude = Latitude,
                Longitude = Longitude,
                RadiusKm = RadiusKm,
                LatitudeMinimum = LatitudeMinimum,
                LatitudeMaximum = LatitudeMaximum,
                LongitudeMinimum = LongitudeMinimum,
                LongitudeMaximum = LongitudeMaximum,
                Formation = Formation?.Trim() ?? string.Empty,
                Interval = Interval?.Trim() ?? string.Empty,
                BaseTaxon = BaseTaxon?.Trim() ?? string.Empty
            };
        }

        /// <summary>
        /// Throws ArgumentNullException for a null site and treats a missing location as empty. The
        /// radius is not checked here and is only reported later by Validate.
        /// </summary>
        public static PbdbProfileQuery FromSite(SiteSetupDefinition site, double radiusKm = DefaultRadiusKm)
        {
            ArgumentNullException.ThrowIfNull(site);
            var location = site.Location ?? new SiteLocationSetup();
            var query = new PbdbProfileQuery
            {
                Formation = site.FormationName?.Trim() ?? string.Empty,
                CountryName = location.Country?.Trim() ?? string.Empty,
                StateProvince = location.ProvinceState?.Trim() ?? string.Empty,
                RadiusKm = radiusKm
            };

            // GPS mode needs both coordinates; one alone falls back to a political region. Country
            // name and state are filled in either way.
            if (location.Latitude.HasValue && location.Longitude.HasValue)
            {
                query.LocationMode = PbdbProfileLocationMode.GpsRadius;
                query.Latitude = location.Latitude;
                query.Longitude = location.Longitude;
            }
            else
            {
                query.LocationMode = PbdbProfileLocationMode.PoliticalRegion;
                // Heuristic only: derive the country code from the country value.
                var country = location.Country?.Trim() ?? string.Empty;
                // A name that no region matches leaves the code empty, which Validate then
                // reports.
                query.CountryCode = NormalizeCountryCode(country);
            }
            return query;
        }

        /// <summary>
        /// Shared guard for both conversions; all messages are joined with newlines into one
        /// exception.
        /// </summary>
        private void EnsureValid()
        {
            var errors = Validate();
            if (errors.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
        }

        private void ValidateBoundingBox(List<string> errors)
        {
            // Returns early when an edge is missing, so the checks below never compare null
            // values.
            if (!LatitudeMinimum.HasValue || !LatitudeMaximum.HasValue
                || !LongitudeMinimum.HasValue || !LongitudeMaximum.HasValue)
            {
                errors.Add("Enter all four latitude/longitude boundaries.");
                return;
            }

            if (LatitudeMinimum < -90 || LatitudeMinimum > 90
                || LatitudeMaximum < -90 || LatitudeMaximum > 90)
            {
                errors.Add("Latitude boundaries must be between -90 and 90.");
            }

            if (LongitudeMinimum < -180 || LongitudeMinimum > 180
                || LongitudeMaximum < -180 || LongitudeMaximum > 180)
            {
                errors.Add("Longitude boundaries must be between -180 and 180.");
            }

            // Equal latitudes are rejected too, so the box must have some height.
            if (LatitudeMinimum >= LatitudeMaximum)
                errors.Add("Minimum latitude must be smaller than maximum latitude.");
            // Longitude is rejected only when both edges are equal; a minimum greater than the
            // maximum is not reported here.
            if (LongitudeMinimum == LongitudeMaximum)
                errors.Add("Minimum and maximum longitude cannot be identical.");
        }

        /// <summary>
        /// A two- or three-letter input is upper-cased and returned as is, without checking that it
        /// is a real code ("ca" gives "CA"). Any other input makes the method scan specific
        /// cultures and return the two-letter region code of the first region whose English, native
        /// or display name matches, ignoring case. No match, or a blank input, gives empty.
        /// </summary>
        internal static string NormalizeCountryCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var trimmed = value.Trim();
            if (trimmed.Length is 2 or 3 && trimmed.All(char.IsLetter))
                return trimmed.ToUpperInvariant();

            // Many cultures share one region, so a region may be tested several times; the first
            // match ends the loop.
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                try
                {
                    var region = new RegionInfo(culture.Name);
                    if (region.EnglishName.Equals(trimmed, StringComparison.CurrentCultureIgnoreCase)
                        || region.NativeName.Equals(trimmed, StringComparison.CurrentCultureIgnoreCase)
                        || region.DisplayName.Equals(trimmed, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return region.TwoLetterISORegionName.ToUpperInvariant();
                    }
                }
                catch
                {
                    // A culture can exist without a RegionInfo child; ignore it.
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts through decimal and rounds to 8 places, with halves going away from zero.
        /// </summary>
        private static decimal RoundCoordinate(double value)
            => decimal.Round((decimal)value, 8, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Turns blank or whitespace text into null and trims the rest.
        /// </summary>
        private static string? NormaliseOptional(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
