using System.Globalization;
using System.Text.Json.Serialization;

namespace CalteMex.Geology.Import;

/// <summary>A selectable PBDB country vocabulary item.</summary>
public sealed class PbdbCountryOption
{
    /// <summary>Stable PBDB two-letter country code (for example, <c>US</c>).</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>Human-readable PBDB country name (for example, <c>United States</c>).</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>PBDB collection count for this country when supplied by the endpoint.</summary>
    public int RecordCount { get; init; }

    /// <summary>Combobox text that lets users scan readable names instead of raw codes.</summary>
    [JsonIgnore]
    public string DisplayText =>
        string.IsNullOrWhiteSpace(Name) ? Code : $"{Name} ({Code})";

    /// <inheritdoc />
    public override string ToString() => DisplayText;
}

/// <summary>A selectable PBDB vocabulary value returned by a configuration endpoint.</summary>
public sealed class PbdbLookupOption
{
    /// <summary>Exact value to submit back to PBDB (for example, the state or province code).</summary>
    public string Value { get; init; } = string.Empty;

    /// <summary>PBDB collection count, when supplied by the endpoint.</summary>
    public int RecordCount { get; init; }

    /// <summary>Combobox text that includes the PBDB collection count when available.</summary>
    [JsonIgnore]
    public string DisplayText => RecordCount <= 0
        ? Value
        : $"{Value} ({RecordCount:N0})";

    /// <inheritdoc />
    public override string ToString() => DisplayText;
}

/// <summary>
///     One GUI filter combination submitted to the PBDB "List of Collections (Compact Format)"
///     endpoint.  Values are simply another way of supplying the documented API parameters.
/// </summary>
public sealed class PbdbImportQuery
{
    /// <summary>Choose between a political region and edge-inclusive bounding box.</summary>
    public PbdbImportMode Mode { get; set; }

    /// <summary>PBDB two-letter country code, dependency, or statistical area code.</summary>
    public string? CountryCode { get; set; }

    /// <summary>Human-readable name retained for reports and cache/log context.</summary>
    public string? CountryName { get; set; }

    /// <summary>State or province code/name copied exactly from PBDB's state vocabulary.</summary>
    public string? StateProvince { get; set; }

    /// <summary>Southern boundary in decimal degrees, inclusive.</summary>
    public decimal? LatitudeMinimum { get; set; }

    /// <summary>Northern boundary in decimal degrees, inclusive.</summary>
    public decimal? LatitudeMaximum { get; set; }

    /// <summary>Western boundary in decimal degrees, inclusive.</summary>
    public decimal? LongitudeMinimum { get; set; }

    /// <summary>Eastern boundary in decimal degrees, inclusive.</summary>
    public decimal? LongitudeMaximum { get; set; }

    /// <summary>Optional PBDB formation-name filter (matching formation or all members).</summary>
    public string? Formation { get; set; }

    /// <summary>Optional PBDB timescale interval such as <c>Oligocene</c>.</summary>
    public string? Interval { get; set; }

    /// <summary>Optional base taxon including all descendants in the PBDB taxonomic hierarchy.</summary>
    public string? BaseTaxon { get; set; }

    /// <summary>Deterministic location key used for repeatable CSV file names.</summary>
    [JsonIgnore]
    public string LocationKey => Mode switch
    {
        PbdbImportMode.PoliticalRegion => "political:" +
                                          CountryCode?.Trim().ToUpperInvariant() + ":" +
                                          Slug(StateProvince),
        PbdbImportMode.BoundingBox =>
            $"bbox:{FormatDecimal(LatitudeMinimum)}:{FormatDecimal(LatitudeMaximum)}:" +
            $"{FormatDecimal(LongitudeMinimum)}:{FormatDecimal(LongitudeMaximum)}",
        _ => Mode.ToString()
    };

    /// <summary>Short user-facing description of what was downloaded.</summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // Unlike LocationKey, the boundaries here use the current culture's number format, so
            // this text is for display only. A null CountryName falls back to CountryCode.
            var location = Mode switch
            {
                PbdbImportMode.PoliticalRegion => StateProvince + ", " + (CountryName ?? CountryCode),
                PbdbImportMode.BoundingBox =>
                    $"{LatitudeMinimum} to {LatitudeMaximum} latitude, " +
                    $"{LongitudeMinimum} to {LongitudeMaximum} longitude",
                _ => Mode.ToString()
            };
            var parts = new List<string> { location };
            if (!string.IsNullOrWhiteSpace(Interval))
            {
                parts.Add("interval: " + Interval);
            }

            if (!string.IsNullOrWhiteSpace(Formation))
            {
                parts.Add("formation: " + Formation);
            }

            if (!string.IsNullOrWhiteSpace(BaseTaxon))
            {
                parts.Add("taxon: " + BaseTaxon);
            }

            // Parts are joined with "; ", for example "Utah, United States; interval: Oligocene".
            return string.Join("; ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
    }

    /// <summary>
    ///     Validates the fields before any network transfer begins.  Coordinates are
    ///     inclusive, PBDB's documented boundary semantics for geographic queries.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Bounds are inclusive: -90, 90, -180 and 180 themselves are accepted.
        const decimal latitudeMinimum = -90;
        const decimal latitudeMaximum = 90;
        const decimal longitudeMinimum = -180;
        const decimal longitudeMaximum = 180;
        var validationErrors = new List<string>();
        // Any Mode other than the two handled cases adds no errors, and AddParameters then adds no
        // location parameters for it.
        switch (Mode)
        {
            case PbdbImportMode.PoliticalRegion:
                if (string.IsNullOrWhiteSpace(CountryCode))
                {
                    validationErrors.Add("Select a country from the PBDB country list.");
                }

                if (string.IsNullOrWhiteSpace(StateProvince))
                {
                    validationErrors.Add("Select a state or province from the PBDB list.");
                }

                break;
            case PbdbImportMode.BoundingBox:
                if (!LatitudeMinimum.HasValue ||
                    !LatitudeMaximum.HasValue ||
                    !LongitudeMinimum.HasValue ||
                    !LongitudeMaximum.HasValue)
                {
                    validationErrors.Add("Enter all four latitude and longitude boundaries.");
                    // Stops here so the range checks below never read Value from a missing
                    // boundary.
                    break;
                }

                // Each range check reports on its own, so one call can return several messages.
                if (LatitudeMinimum.Value < latitudeMinimum ||
                    LatitudeMinimum.Value > latitudeMaximum ||
                    LatitudeMaximum.Value < latitudeMinimum ||
                    LatitudeMaximum.Value > latitudeMaximum)
                {
                    validationErrors.Add("Latitude values must be between -90 and 90.");
                }

                if (LongitudeMinimum.Value < longitudeMinimum ||
                    LongitudeMinimum.Value > longitudeMaximum ||
                    LongitudeMaximum.Value < longitudeMinimum ||
                    LongitudeMaximum.Value > longitudeMaximum)
                {
                    validationErrors.Add("Longitude values must be between -180 and 180.");
                }

                // Equal latitudes are rejected as well as reversed ones, so the box must have a
                // nonzero height.
                if (LatitudeMinimum.Value >= LatitudeMaximum.Value)
                {
                    validationErrors.Add("Minimum latitude must be smaller than maximum latitude.");
                }

                // Only equal longitudes are rejected. A minimum greater than the maximum, such as
                // 170 and -170, passes validation and is sent unchanged.
                if (LongitudeMinimum.Value == LongitudeMaximum.Value)
                {
                    validationErrors.Add("Minimum and maximum longitude cannot be identical.");
                }

                break;
        }

        // An empty list means the query is valid.
        return validationErrors;
    }

    /// <summary>Creates the complete PBDB JSON URL for this saved filter combination.</summary>
    public Uri BuildUri(string serviceRoot, bool includeStateParameter = true)
    {
        // All errors are joined into one exception message, one per line. This check is what makes
        // the null-forgiving accesses in AddParameters hold.
        IReadOnlyList<string> errors = Validate();
        if (errors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
        }

        // "limit=all" requests every matching collection rather than one page.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("vocab", "pbdb"),
            new("show", "loc,paleoloc,strat,stratext,lith,lithext,env,geo,ref,refattr,timebins"),
            new("limit", "all"),
            new("datainfo", string.Empty)
        };

        // Location parameters go before the optional filters. Passing false omits "state" and
        // queries the whole country, even though Validate still requires a state.
        AddParameters(parameters, includeStateParameter);
        if (!string.IsNullOrWhiteSpace(Formation))
        {
            parameters.Add(new KeyValuePair<string, string>("formation", Formation.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(Interval))
        {
            parameters.Add(new KeyValuePair<string, string>("interval", Interval.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(BaseTaxon))
        {
            parameters.Add(new KeyValuePair<string, string>("base_name", BaseTaxon.Trim()));
        }

        return BuildRequestUri(serviceRoot, "colls/list.json", parameters);
    }

    /// <summary>
    /// Does no validation of its own. Callers must run Validate first, because a null CountryCode
    /// or StateProvince makes the null-forgiving Trim calls throw NullReferenceException.
    /// </summary>
    internal void AddParameters(
        ICollection<KeyValuePair<string, string>> parameters,
        bool includeStateParameter = true)
    {
        switch (Mode)
        {
            case PbdbImportMode.PoliticalRegion:
                parameters.Add(new KeyValuePair<string, string>(
                    "cc",
                    CountryCode!.Trim().ToUpperInvariant()));
                if (includeStateParameter)
                {
                    parameters.Add(new KeyValuePair<string, string>(
                        "state",
                        StateProvince!.Trim()));
                }

                break;
            // Validation guarantees all four values here; FormatDecimal would otherwise send a
            // missing one as "0".
            case PbdbImportMode.BoundingBox:
                parameters.Add(new KeyValuePair<string, string>(
                    "latmin",
                    FormatDecimal(LatitudeMinimum)));
                parameters.Add(new KeyValuePair<string, string>(
                    "latmax",
                    FormatDecimal(LatitudeMaximum)));
                parameters.Add(new KeyValuePair<string, string>(
                    "lngmin",
                    FormatDecimal(LongitudeMinimum)));
                parameters.Add(new KeyValuePair<string, string>(
                    "lngmax",
                    FormatDecimal(LongitudeMaximum)));
                break;
        }
    }

    internal static Uri BuildRequestUri(
        string serviceRoot,
        string relativePath,
        IEnumerable<KeyValuePair<string, string>> parameters)
    {
        // A null or empty value emits the bare key with no "=", which is how "datainfo" is sent.
        // Keys and values are percent-escaped separately, so an "=" or "&" inside a value cannot
        // split the pair.
        IEnumerable<string> encodedParameters = parameters
            .Select(parameter => string.IsNullOrEmpty(parameter.Value)
                ? Uri.EscapeDataString(parameter.Key)
                : Uri.EscapeDataString(parameter.Key) + "=" +
                  Uri.EscapeDataString(parameter.Value));
        var query = string.Join("&", encodedParameters);
        // Trimming the slashes yields exactly one separator, so root "a/" and path "/b" join as
        // "a/b". The "?" is appended even when there are no parameters.
        return new Uri(serviceRoot.TrimEnd('/') + "/" + relativePath.TrimStart('/') + "?" + query,
            UriKind.Absolute);
    }

    /// <summary>
    /// Keeps only lowercased letters and digits, so "New South Wales" becomes "newsouthwales".
    /// Distinct inputs such as "St. Paul" and "St Paul" map to the same slug, and null or blank
    /// gives an empty string.
    /// </summary>
    private static string Slug(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Concat(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit));
    }

    /// <summary>
    /// Invariant culture keeps "." as the separator, with at most eight decimals and no trailing
    /// zeros: 45.50 gives "45.5" and -120.123456789 gives "-120.12345679". A null value becomes
    /// "0".
    /// </summary>
    internal static string FormatDecimal(decimal? value) =>
        (value ?? 0m).ToString("0.########", CultureInfo.InvariantCulture);
}

/// <summary>PBDB collection row requested by the data-extraction script.</summary>
public sealed class PbdbCollectionRecord
{
    /// <summary>Formal PBDB collection identifier (for example, <c>{~collectionId=123}</c>).</summary>
    public string CollectionId { get; init; } = string.Empty;

    /// <summary>User-facing collection name.</summary>
    public string CollectionName { get; init; } = string.Empty;

    /// <summary>PBDB two-letter country code of the collection.</summary>
    public string? CountryCode { get; init; }

    /// <summary>Country name of the collection.</summary>
    public string? Country { get; init; }

    /// <summary>State or province of the collection.</summary>
    public string? StateProvince { get; init; }

    /// <summary>County of the collection.</summary>
    public string? County { get; init; }

    /// <summary>Present-day collection latitude in decimal degrees.</summary>
    public decimal? Latitude { get; init; }

    /// <summary>Present-day collection longitude in decimal degrees.</summary>
    public decimal? Longitude { get; init; }

    /// <summary>Paleocoordinate latitude in decimal degrees.</summary>
    public decimal? Paleolatitude { get; init; }

    /// <summary>Paleocoordinate longitude in decimal degrees.</summary>
    public decimal? Paleolongitude { get; init; }

    /// <summary>PBDB paleocoordinate model identifier or description.</summary>
    public string? PaleogeographicModel { get; init; }

    /// <summary>PBDB paleoplate identifier when supplied by the model.</summary>
    public string? PlateId { get; init; }

    /// <summary>Oldest age boundary in millions of years ago.</summary>
    public decimal? OlderBoundaryMa { get; init; }

    /// <summary>Youngest age boundary in millions of years ago.</summary>
    public decimal? YoungerBoundaryMa { get; init; }

    /// <summary>PBDB period interval.</summary>
    public string? Period { get; init; }

    /// <summary>PBDB epoch interval.</summary>
    public string? Epoch { get; init; }

    /// <summary>PBDB stage interval.</summary>
    public string? Stage { get; init; }

    /// <summary>Local collection-specific early interval, when supplied.</summary>
    public string? EarlyInterval { get; init; }

    /// <summary>Local collection-specific late interval, when supplied.</summary>
    public string? LateInterval { get; init; }

    /// <summary>PBDB geological group or supergroup.</summary>
    public string? GeologicalGroup { get; init; }

    /// <summary>PBDB formation name.</summary>
    public string? Formation { get; init; }

    /// <summary>PBDB member name.</summary>
    public string? Member { get; init; }

    /// <summary>Collection-level lithology created by PBDB import logic.</summary>
    public string? PrimaryLithology { get; init; }

    /// <summary>Collection-level secondary lithology created by PBDB import logic.</summary>
    public string? SecondaryLithology { get; init; }

    /// <summary>Detailed lithology description when supplied.</summary>
    public string? LithologyDescription { get; init; }

    /// <summary>Depositional environment returned by PBDB.</summary>
    public string? Environment { get; init; }

    /// <summary>Collection-level stratigraphic comments.</summary>
    public string? StratigraphicComments { get; init; }

    /// <summary>Collection-level paleoenvironmental or geological comments.</summary>
    public string? GeologyComments { get; init; }

    /// <summary>PBDB reference identifier joinable through the reference block.</summary>
    public string? ReferenceId { get; init; }

    /// <summary>PBDB author summary for the collection reference.</summary>
    public string? ReferenceAuthors { get; init; }

    /// <summary>PBDB reference publication year.</summary>
    public int? ReferenceYear { get; init; }

    /// <summary>PBDB reference title.</summary>
    public string? ReferenceTitle { get; init; }

    /// <summary>PBDB publication name carried by the reference object.</summary>
    public string? Publication { get; init; }

    /// <summary>PBDB volume carried by the reference object.</summary>
    public string? Volume { get; init; }

    /// <summary>PBDB issue carried by the reference object.</summary>
    public string? Issue { get; init; }

    /// <summary>PBDB page range carried by the reference object.</summary>
    public string? Pages { get; init; }

    /// <summary>DOI value/URL supplied by PBDB's reference properties.</summary>
    public string? Doi { get; init; }

    /// <summary>Primary PBDB reference URL when supplied.</summary>
    public string? ReferenceUrl { get; init; }

    /// <summary>Best available complete citation returned by PBDB.</summary>
    public string? FormattedReference { get; init; }

    /// <summary>Human-readable time interval used by the compiled analysis dataset.</summary>
    [JsonIgnore]
    public string IntervalDisplay
    {
        get
        {
            // The order is Stage, Epoch, Period, then the early and late intervals. Duplicates are
            // dropped ignoring case and the first spelling wins, so "Rupelian", "Oligocene" and a
            // late interval "oligocene" give "Rupelian / Oligocene".
            var values = new[] { Stage, Epoch, Period, EarlyInterval, LateInterval }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return string.Join(" / ", values);
        }
    }

    /// <summary>Human-readable geographic coordinates when available.</summary>
    [JsonIgnore]
    public string CoordinatesDisplay
    {
        get
        {
            // If either coordinate is missing, both are hidden rather than showing half a pair.
            if (!Latitude.HasValue || !Longitude.HasValue)
            {
                return string.Empty;
            }

            // Shows at most four decimals in the current culture, so 45.123456 appears as
            // "45.1235".
            return $"{Latitude.Value:0.####}, {Longitude.Value:0.####}";
        }
    }
}

/// <summary>
///     A complete filtered PBDB collection download, retaining the endpoint's returned JSON even
///     before any rows are selected or CSV files are created.
/// </summary>
public sealed class PbdbImportPreview
{
    /// <summary>Exact filter used for the request.</summary>
    public PbdbImportQuery Query { get; init; } = new();

    /// <summary>Complete HTTP request URL.</summary>
    public Uri RequestUri { get; init; } = new("https://paleobiodb.org/");

    /// <summary>UTC download timestamp.</summary>
    public DateTimeOffset RetrievedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Raw JSON response retained for reproducibility and diagnostics.</summary>
    public string RawJson { get; init; } = string.Empty;

    /// <summary>The PBDB-reported number of records for the query, when present.</summary>
    public int ServerRecordCount { get; init; }

    /// <summary>Collection rows mapped from the raw JSON.</summary>
    public IReadOnlyList<PbdbCollectionRecord> Records { get; init; } =
        Array.Empty<PbdbCollectionRecord>();

    /// <summary>Non-fatal parsing or cache messages.</summary>
    public List<string> Warnings { get; init; } = new();
}

/// <summary>Changes made to one normalized CSV section.</summary>
public sealed class PbdbSectionChange
{
    /// <summary>Newly added normalized rows or stable import keys.</summary>
    public int Added { get; set; }

    /// <summary>Existing normalized values or stable keys overwritten by newer PBDB data.</summary>
    public int Updated { get; set; }

    /// <summary>Equivalent PBDB data already present in the selected CalteMex profile.</summary>
    public int Matched { get; set; }

    /// <summary>Total rows or keys touched in this section.</summary>
    public int TotalTouched => Added + Updated + Matched;
}
