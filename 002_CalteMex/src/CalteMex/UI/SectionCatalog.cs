/*
 * Defines which form sections exist and which of them each user profile starts with enabled. All
 * lists every section as a SectionOption, whose Key is the identifier that profile sets and user
 * preferences refer to. Defaults maps each UserProfile to an array of those keys. DefaultSet and
 * DefaultSetOrBeginner turn an array into a fresh case-insensitive set and always add
 * SpecimenQrMobileAccess. UserPreferences holds the chosen profile and the enabled keys in a set
 * with the same case-insensitive comparison.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalteMex.UI;

/// <summary>
/// One selectable section: Key identifies it in profile defaults and preference sets, DisplayName
/// is what users see, and Tag is a separate label that can differ from DisplayName, as the two
/// Physical Description entries show.
/// </summary>
public sealed class SectionOption
{
    public string Key { get; }
    public string DisplayName { get; }
    public string Tag { get; }

    public SectionOption(string key, string displayName, string tag)
    {
        Key = key;
        DisplayName = displayName;
        Tag = tag;
    }

    /// <summary>
    /// Returning DisplayName means any control or string formatting that calls ToString shows the
    /// friendly name rather than the key.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Per-user settings: the selected profile, identified both by a string id and an enum value, plus
/// the section keys the user has switched on.
/// </summary>
public sealed class UserPreferences
{
    /// <summary>
    /// Starts out as the id of the built-in Beginner profile, as returned by ProfileCatalog.
    /// </summary>
    public string ProfileId { get; set; } = ProfileCatalog.GetBuiltInId(UserProfile.Beginner);
    public UserProfile Profile { get; set; }
    /// <summary>
    /// Uses OrdinalIgnoreCase, like the catalog's own sets, so "gpsform" and "GpsForm" count as the
    /// same key and cannot both be stored.
    /// </summary>
    public HashSet<string> EnabledSectionKeys { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts at zero and has no logic here; it is stored alongside the enabled keys for other code
    /// to read.
    /// </summary>
    public int SectionSetVersion { get; set; }
}

public static class SectionCatalog
{
    /// <summary>
    /// Copies the profile's default keys into a new set, so callers can edit the result without
    /// changing Defaults. Using the indexer means a profile with no entry in Defaults throws
    /// KeyNotFoundException; DefaultSetOrBeginner is the variant that tolerates that. Example:
    /// Beginner has 8 keys, and adding SpecimenQrMobileAccess gives a set of 9.
    /// </summary>
    public static System.Collections.Generic.HashSet<string> DefaultSet(UserProfile profile)
    {
        var set = new HashSet<string>(Defaults[profile],System.StringComparer.OrdinalIgnoreCase);
        // Always enable QR/mobile labeling af well
        set.Add("SpecimenQrMobileAccess");
        // No profile array lists SpecimenQrMobileAccess, so this Add is what turns it on for every
        // profile. For Administrator, whose keys come from All, the key is already present and the
        // Add changes nothing.
        return set;
    }

    /// <summary>
    /// Default section set for a profile; falls back to Beginner.
    /// </summary>
    public static System.Collections.Generic.HashSet<string> DefaultSetOrBeginner(UserProfile profile)
    {
        // TryGetValue avoids the exception DefaultSet would raise; a missing profile silently gets
        // Beginner's 8 keys plus the QR key.
        var set = Defaults.TryGetValue(profile, out var sections)
            ? new HashSet<string>(sections, System.StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(Defaults[UserProfile.Beginner], System.StringComparer.OrdinalIgnoreCase);
        set.Add("SpecimenQrMobileAccess");
        return set;
    }

    /// <summary>
    /// The full catalog of 47 sections; its order is the order enumerating All yields. Keys are
    /// distinct. This field must stay declared before Defaults, because static field initializers
    /// run in textual order and the Administrator entry reads All while Defaults is being built.
    /// </summary>
    public static readonly List<SectionOption> All = new()
    {
        new("ImageSelection", "Image Selection", "Image Selection"),
        new("ScientificClassification", "Scientific Classification (Taxonomy)", "Scientific Classification (Taxonomy)"),
        new("IdentificationHistory", "Identification History", "Identification History"),
        new("TypeSpecimenInformation", "Type Specimen Information", "Type Specimen Information"),
        new("RecordIdentity", "Record Identity", "Record Identity"),
        new("SpecimenQrMobileAccess", "Specimen QR & Mobile Access", "Specimen QR & Mobile Access"),
        new("FormationDrawing", "Formation Drawing", "Formation Drawing"),
        new("AcquisitionDetails", "Acquisition Details", "Acquisition Details"),
        new("LabelAvery5267", "LabelAvery 5267", "LabelAvery 5267"),
        new("GpsForm", "GPS / Map", "GPS / Map"),
        new("AdvancedGeoreferenceMetadata", "Advanced Georeference Metadata", "Advanced Georeference Metadata"),
        new("VerbatimOriginalLabelInformation", "Verbatim / Original Label Information", "Verbatim / Original Label Information"),
        new("MacrostratMap", "Macrostrat / Map", "Macrostrat / Map"),
        new("CatalogueMetadata", "Catalogue Metadata", "Catalogue Metadata"),
        new("EstimatedMonetaryValue", "Estimated Monetary Value", "Estimated Monetary Value"),
        new("ObservedLithology", "Observed Lithology", "Observed Lithology"),
        new("RockMineralProperties", "Rock / Mineral Properties", "Rock / Mineral Properties"),
        new("SecondaryFossils", "Secondary Fossils", "Secondary Fossils"),
        new("SpecimenStructure", "Specimen Structure", "Specimen Structure"),
        new("CollectionLocation", "Collection Location", "Collection Location"),
        new("TaxonomicIdentification", "Taxonomic Identification", "Taxonomic Identification"),
        new("PhysicalDescriptionGroup", "Physical Description (Group)", "Physical Description"),
        new("PhysicalDescription", "Physical Description", "Physical Description"),
        new("TaphonomySummary", "Taphonomy Summary", "Taphonomy Summary"),
        new("TaphonomyPreservation", "Taphonomy Preservation", "Taphonomy Preservation"),
        new("Preparation", "Preparation", "Preparation"),
        new("WorkItems", "Work Items", "Work Items"),
        new("Provenance", "Provenance", "Provenance"),
        new("MatrixDescription1", "MatrixDescription1", "MatrixDescription1"),
        new("MatrixDescription2", "MatrixDescription2", "MatrixDescription2"),
        new("PaleoecologicalInterpretation", "Paleoecological Interpretation", "Paleoecological Interpretation"),
        new("Lithostratigraphic", "Lithostratigraphic", "Lithostratigraphic"),
        new("StratigraphicColumn", "Stratigraphic Column", "Stratigraphic Column"),
        new("GeologicalAge", "Geological Age", "Geological Age"),
        new("MatrixSupport", "Matrix Support", "Matrix Support"),
        new("ConservationState", "Conservation State", "Conservation State"),
        new("ConservationRecommendations", "Conservation Recommendations", "Conservation Recommendations"),
        new("ConditionMonitoring", "Condition Monitoring", "Condition Monitoring"),
        new("HandlingAndTransport", "Handling & Transport", "Handling & Transport"),
        new("SiteVisit", "Site Visit", "Site Visit"),
        new("ArticleOrBookReferences", "Article / Book References", "Article / Book References"),
        new("WebsiteOrLocaldocReferences", "Website / Local Document References", "Website / Local Document References"),
        new("PublicExhibitLabel", "Public Exhibit Label", "Public Exhibit Label"),
        new("ChildrenExhibitLabel", "Children Exhibit Label", "Children Exhibit Label"),

        new("MuseumExibition", "Museum Exhibition Value", "Museum Exhibition Value"),
        new("ScientificValue", "Scientific Value", "Scientific Value"),
        new("DrawingColoring", "Drawing Coloring", "Drawing Coloring Control"),
    };

    /// <summary>
    /// Default enabled section keys per profile. Every array begins with ImageSelection,
    /// RecordIdentity and Provenance, and Administrator gets every key in All, which is 47. Sets
    /// built from these arrays compare keys case-insensitively, so the spelling here only has to
    /// match All's keys up to letter case. Note that MuseumExibition is spelled exactly as in All
    /// and must stay that way to keep matching.
    /// </summary>
    public static readonly Dictionary<UserProfile, string[]> Defaults = new()
    {
        [UserProfile.Beginner] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "GeologicalAge", "GpsForm", "MacrostratMap", "CollectionLocation"
        },

        [UserProfile.SeriousCollector] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "IdentificationHistory", "TaxonomicIdentification",
            "GeologicalAge", "GpsForm", "AdvancedGeoreferenceMetadata", "VerbatimOriginalLabelInformation",
            "MacrostratMap", "CatalogueMetadata",
            "Lithostratigraphic", "SiteVisit", "PhysicalDescriptionGroup",
            "ArticleOrBookReferences", "WebsiteOrLocaldocReferences",
            "AcquisitionDetails", "EstimatedMonetaryValue", "LabelAvery5267",
            "ObservedLithology", "RockMineralProperties", "SecondaryFossils", "SpecimenStructure",
            "CollectionLocation", "MatrixSupport"
        },

        [UserProfile.Museum] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "IdentificationHistory", "TypeSpecimenInformation", "TaxonomicIdentification",
            "GeologicalAge", "GpsForm", "AdvancedGeoreferenceMetadata", "VerbatimOriginalLabelInformation", "MacrostratMap", "CatalogueMetadata",
            "Lithostratigraphic",
            "RockMineralProperties", "SecondaryFossils", "SpecimenStructure",
            "SiteVisit", "PhysicalDescriptionGroup",
            "ArticleOrBookReferences", "WebsiteOrLocaldocReferences",
            "LabelAvery5267", "CollectionLocation",
            "AcquisitionDetails", "Preparation", "WorkItems", "MatrixSupport",
            "ConservationState", "ConservationRecommendations", "ConditionMonitoring", "HandlingAndTransport",
            "PublicExhibitLabel", "ChildrenExhibitLabel",
            "MuseumExibition", "ScientificValue"
        },

        [UserProfile.Research] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "IdentificationHistory", "TypeSpecimenInformation", "TaxonomicIdentification",
            "GeologicalAge", "GpsForm", "AdvancedGeoreferenceMetadata", "VerbatimOriginalLabelInformation", "MacrostratMap",
            "Lithostratigraphic", "StratigraphicColumn",
            "ObservedLithology", "RockMineralProperties", "SecondaryFossils", "SpecimenStructure",
            "TaphonomySummary", "TaphonomyPreservation", "PaleoecologicalInterpretation",
            "Preparation", "WorkItems", "MatrixSupport",
            "ArticleOrBookReferences", "WebsiteOrLocaldocReferences", "PhysicalDescriptionGroup"
        },

        [UserProfile.Seller] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "PhysicalDescription", "EstimatedMonetaryValue", "AcquisitionDetails",
            "CatalogueMetadata", "LabelAvery5267", "WebsiteOrLocaldocReferences"
        },

        [UserProfile.Educator] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "GeologicalAge", "PublicExhibitLabel", "ChildrenExhibitLabel", "FormationDrawing"
        },

        [UserProfile.FieldCollector] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "GpsForm", "AdvancedGeoreferenceMetadata", "MacrostratMap", "GeologicalAge", "SiteVisit",
            "ObservedLithology", "Lithostratigraphic", "StratigraphicColumn"
        },

        [UserProfile.PrepConservationSpecialist] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "CollectionLocation",
            "SpecimenStructure", "PhysicalDescription",
            "ConservationState", "ConservationRecommendations", "ConditionMonitoring", "HandlingAndTransport",
            "MatrixSupport", "Preparation", "WorkItems",
            "MatrixDescription1", "MatrixDescription2", "DrawingColoring"
        },

        [UserProfile.InsuranceAssetInventory] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "CollectionLocation",
            "AcquisitionDetails", "EstimatedMonetaryValue", "CatalogueMetadata",
            "LabelAvery5267", "ConservationState", "ConditionMonitoring"
        },

        [UserProfile.ExhibitionCurator] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "CollectionLocation",
            "PublicExhibitLabel", "ChildrenExhibitLabel",
            "MuseumExibition", "ScientificValue", "FormationDrawing",
            "ConservationState", "ConditionMonitoring", "HandlingAndTransport"
        },

        [UserProfile.K12Teacher] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "GeologicalAge", "ChildrenExhibitLabel"
        },

        [UserProfile.CitizenScienceContributor] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance",
            "GpsForm", "AdvancedGeoreferenceMetadata", "MacrostratMap",
            "ScientificClassification", "TaxonomicIdentification",
            "WebsiteOrLocaldocReferences"
        },

        [UserProfile.Paleoartist] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "PhysicalDescription", "FormationDrawing",
            "GeologicalAge", "Lithostratigraphic", "PaleoecologicalInterpretation",
            "ObservedLithology", "ArticleOrBookReferences", "WebsiteOrLocaldocReferences"
        },

        [UserProfile.BulkDigitization] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance",
            "CatalogueMetadata", "ScientificClassification",
            "CollectionLocation", "VerbatimOriginalLabelInformation"
        },

        [UserProfile.TradeSwapMeet] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "ScientificClassification",
            "EstimatedMonetaryValue", "AcquisitionDetails", "LabelAvery5267"
        },

        [UserProfile.TaxonomyEnthusiast] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance",
            "ScientificClassification", "IdentificationHistory", "TaxonomicIdentification",
            "PhysicalDescription", "GeologicalAge",
            "SecondaryFossils", "ArticleOrBookReferences", "WebsiteOrLocaldocReferences", "CatalogueMetadata"
        },

        [UserProfile.Geologist] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "GpsForm", "AdvancedGeoreferenceMetadata", "MacrostratMap", "GeologicalAge",
            "Lithostratigraphic", "StratigraphicColumn",
            "ObservedLithology", "RockMineralProperties", "SecondaryFossils", "SpecimenStructure",
            "MatrixDescription1", "MatrixDescription2", "MatrixSupport", "SiteVisit",
            "ScientificClassification", "IdentificationHistory", "TaxonomicIdentification",
            "PhysicalDescriptionGroup", "TaphonomySummary", "TaphonomyPreservation", "PaleoecologicalInterpretation",
            "FormationDrawing", "ArticleOrBookReferences", "WebsiteOrLocaldocReferences"
        },

        [UserProfile.Administrator] = All.Select(o => o.Key).ToArray(),

        [UserProfile.RockMineralCollector] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance",
            "GpsForm", "AdvancedGeoreferenceMetadata", "MacrostratMap", "GeologicalAge",
            "ObservedLithology", "RockMineralProperties",
            "CollectionLocation", "AcquisitionDetails", "CatalogueMetadata", "EstimatedMonetaryValue",
            "ArticleOrBookReferences", "WebsiteOrLocaldocReferences"
        },

        [UserProfile.MuseumRegistrarCollectionsManager] = new[]
        {
            "ImageSelection", "RecordIdentity", "Provenance", "AcquisitionDetails", "CatalogueMetadata", "WorkItems",
            "VerbatimOriginalLabelInformation", "TypeSpecimenInformation", "CollectionLocation",
            "ConservationState", "ConditionMonitoring", "HandlingAndTransport", "SpecimenStructure"
        }
    };
}
