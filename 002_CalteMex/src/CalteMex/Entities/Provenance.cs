using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>Provenance &amp; Acquisition / Provenance.</summary>
public class Provenance
{
    [JsonPropertyName("country")]
    public WinFormsMdiPrototype.DropdownValue2? Country { get; set; }

    [JsonPropertyName("province_state")]
    public WinFormsMdiPrototype.DropdownValue2? ProvinceState { get; set; }

    [JsonPropertyName("region")]
    public WinFormsMdiPrototype.DropdownValue2? Region { get; set; }

    [JsonPropertyName("locality")]
    public WinFormsMdiPrototype.DropdownValue2? Locality { get; set; }

    /// <summary>
    /// WhenWritingDefault omits false, so the key appears only when true, and a missing key reads
    /// back as false.
    /// </summary>
    [JsonPropertyName("hide_sensitive_locality_data")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HideSensitiveLocalityData { get; set; }

    [JsonPropertyName("elevation_m")]
    public double? ElevationM { get; set; }

    [JsonPropertyName("site_type")]
    public WinFormsMdiPrototype.DropdownValue2? SiteType { get; set; }

    [JsonPropertyName("land_owner")]
    public string? LandOwner { get; set; }

    // narrative access model, e.g., "The site is on private land in a coastal bluff.
    // Access requires crossing a clifftop, double check for coastal activity."
    [JsonPropertyName("access_description")]
    public string? AccessDescription { get; set; }

    /// <summary>
    /// This has no initialiser and no ignore attribute. By contrast, SiteReference and
    /// AdvancedGeoreference are dropped from the JSON when null.
    /// </summary>
    [JsonPropertyName("gps_coordinates")]
    public GpsCoordinates GpsCoordinates { get; set; }

    // Omitted from the JSON when null.
    [JsonPropertyName("site_reference")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SiteRecordReference? SiteReference { get; set; }

    // Advanced survey/geodetic fieldset; omitted from the JSON when null or empty.
    [JsonPropertyName("advanced_georeference")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AdvancedGeoreferenceMetadata? AdvancedGeoreference { get; set; }

    /// <summary>
    /// Typed AdministrationDetails, although it is keyed acquisition_details.
    /// </summary>
    [JsonPropertyName("acquisition_details")]
    public AdministrationDetails AcquisitionDetails { get; set; }
}

/// <summary>
/// Public exhibit: public exhibit label, children exhibit label and
/// educational comic strip.
/// </summary>
public sealed class PublicExhibit
{
    /// <summary>
    /// This group type is separate from the record's public_exhibit list, which holds ExhibitLabel
    /// items directly.
    /// </summary>
    [JsonPropertyName("public_exhibit_label")]
    public ExhibitLabel PublicExhibitLabel { get; set; }

    [JsonPropertyName("children_exhibit_label")]
    public ExhibitLabel ChildrenExhibitLabel { get; set; }

    /// <summary>
    /// The property name differs from its key, educational_comic_strip.
    /// </summary>
    [JsonPropertyName("educational_comic_strip")]
    public ExhibitComicStrip ExhibitComicStrip { get; set; }
}
