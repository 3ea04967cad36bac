using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// the single central specimen record.
/// </summary>
public sealed class MuseumSpecimenRecord : IJsonOnDeserialized, IJsonOnSerializing
{
    /// <summary>
    /// Most sections have no initialiser. A new record, or JSON lacking a section, leaves it null,
    /// which is why the hooks below use ?. throughout.
    /// </summary>
    [JsonPropertyName("record_identity")]
    public RecordIdentity RecordIdentity
    { get; set; }

    // --- Source & Assets ---
    [JsonPropertyName("source_and_assets")]
    public SourceAndAssets SourceAndAssets
    { get; set; }

    [JsonPropertyName("taxonomy_and_identification")]
    public TaxonomyAndIdentification TaxonomyAndIdentification
    { get; set; }

    [JsonPropertyName("physical_description")]
    public PhysicalDescriptionGroup PhysicalDescription
    { get; set; }

    [JsonPropertyName("rock_mineral_properties")]
    public RockMineralProperties RockMineralProperties
    { get; set; }

    [JsonPropertyName("secondary_fossils")]
    public SecondaryFossils SecondaryFossils
    { get; set; }

    [JsonPropertyName("taphonomy_and_paleoecology")]
    public TaphonomyAndPaleoecology TaphonomyAndPaleoecology
    { get; set; }

    [JsonPropertyName("geology_and_context")]
    public GeologyAndContext GeologyAndContext
    { get; set; }

    [JsonPropertyName("provenance")]
    public Provenance Provenance
    { get; set; }

    [JsonPropertyName("location_tracking")]
    public SpecimenLocationTracking LocationTracking
    { get; set; }

    // Omitted from the JSON when null.
    [JsonPropertyName("specimen_structure")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SpecimenStructure SpecimenStructure
    { get; set; }

    // Null (absent from the JSON entirely) for any record where no type-status
    // information has been entered.
    [JsonPropertyName("type_specimen_information")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TypeSpecimenInformation TypeSpecimenInformation
    { get; set; }

    // Null (absent from the JSON entirely) for any record where no verbatim label
    // text has been entered.
    [JsonPropertyName("verbatim_original_label_information")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public VerbatimOriginalLabelInformation VerbatimOriginalLabelInformation
    { get; set; }

    // --- References ---
    [JsonPropertyName("references_section")]
    public ReferencesSection Reference
    { get; set; }

    // --- Conservation ---
    [JsonPropertyName("conservation_and_storage")]
    public ConservationAndStorage ConservationAndStorage
    { get; set; }

    [JsonPropertyName("preparation")]
    public Preparation Preparation
    { get; set; }

    // --- Provenance & Acquisition ---
    [JsonPropertyName("administration_and_value")]
    public AdministrationAndValue AdministrationAndValue
    { get; set; }

    [JsonPropertyName("ai_extensions")]
    public AiExtensions AiExtensions
    { get; set; }

    /// <summary>
    /// This is a list of ExhibitLabel that starts empty, not the PublicExhibit type declared beside
    /// Provenance.
    /// </summary>
    [JsonPropertyName("public_exhibit")]
    public List<ExhibitLabel> PublicExhibit { get; set; } = new();

    // Record-level drawing image.
    [JsonPropertyName("drawing")]
    public ImageAsset Drawing { get; set; }

    // ---- Provenance & Acquisition > Fieldwork & Collecting Sessions ----
    // An ordered list: a specimen can be revisited across multiple trips.
    [JsonPropertyName("site_visits")]
    public List<SiteVisit> SiteVisits { get; set; }

    /// <summary>
    /// Inverse pointer: if set, this specimen was collected as part of a
    /// <see cref="FieldCollectingSession"/>.
    /// </summary>
    [JsonPropertyName("field_collecting_session")]
    public FieldCollectingSessionLink FieldCollectingSession { get; set; }

    // Legacy top-level annotation settings; moved into image slot 1 on load.
    [JsonPropertyName("annotation_settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AnnotationSettings AnnotationSettings
    { get; set; }

    // Load-state only, never saved.
    [JsonIgnore]
    public bool ImageSelectionLegacyMigrationApplied { get; set; }

    [JsonPropertyName("legacy_migration")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyMigrationInfo LegacyMigration
    { get; set; }

    [JsonPropertyName("last_modification")]
    public bool LastModification
    { get; set; }

    /// <summary>
    /// This is the load-side counterpart of OnSerializing. It normalises sections but never nulls
    /// empty ones, so empty sections stay until the next save.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized()
    {
        NormalizeImageSelectionCompatibility();
        TypeSpecimenInformation?.Normalize();
        VerbatimOriginalLabelInformation?.Normalize();
        Provenance?.AdvancedGeoreference?.Normalize();
    }

    /// <summary>
    /// Import-time normalization, called after every deserialization: normalizes the
    /// default image of the image collection, and moves legacy top-level annotation
    /// settings into image slot 1.
    /// </summary>
    public void NormalizeImageSelectionCompatibility()
    {
        var collection = SourceAndAssets?.Images;
        // Read the collection's flags before they are reset below, or the migration would go
        // unreported.
        bool migrationApplied = collection?.WasLoadedFromLegacySingleImage == true
            || collection?.DefaultImageMigrationApplied == true;
        if (collection is not null)
        {
            // Cleared so a later call does not report the same migration again; the record-level
            // flag keeps it.
            collection.WasLoadedFromLegacySingleImage = false;
            collection.DefaultImageMigrationApplied = false;
            // A true result also counts as a migration.
            if (collection.NormalizeDefaultImage())
            {
                migrationApplied = true;
            }
        }

        if (AnnotationSettings is not null)
        {
            // Created when absent so the legacy settings always have a slot 1 to land in.
            SourceAndAssets ??= new SourceAndAssets();

            ImageAsset image1 = SourceAndAssets.GetOrCreateImage(1);

            // Never overwrite an image slot's own annotation_settings if it
            // already has one.
            if (image1.AnnotationSettings is null)
            {
                image1.AnnotationSettings = AnnotationSettings;
            }

            // Cleared even when slot 1 already had its own settings, in which case the legacy
            // values are dropped. The top-level key then disappears on the next save.
            AnnotationSettings = null;
            migrationApplied = true;
        }

        // This flag is only ever set to true here. A later call with nothing to migrate leaves an
        // earlier true in place.
        if (migrationApplied)
        {
            ImageSelectionLegacyMigrationApplied = true;
        }
    }

    /// <summary>
    /// Write-time normalization, run before every serialization of this object.
    /// </summary>
    void IJsonOnSerializing.OnSerializing()
    {
        // The result is ignored here, so a save never sets ImageSelectionLegacyMigrationApplied.
        SourceAndAssets?.Images?.NormalizeDefaultImage();

        // Omit the whole object when every one of its fields is blank.
        if (TypeSpecimenInformation is not null)
        {
            // Normalise before testing HasContent so the test sees normalised values.
            TypeSpecimenInformation.Normalize();
            if (!TypeSpecimenInformation.HasContent)
            {
                // This changes the live object. After saving a blank section the property is null
                // in memory too, and WhenWritingNull drops the key.
                TypeSpecimenInformation = null;
            }
        }

        // Provenance itself is kept; only its blank georeference is cleared.
        if (Provenance?.AdvancedGeoreference is not null)
        {
            Provenance.AdvancedGeoreference.Normalize();
            if (!Provenance.AdvancedGeoreference.HasContent)
            {
                Provenance.AdvancedGeoreference = null;
            }
        }

        // Same null-on-empty discipline as TypeSpecimenInformation above.
        if (VerbatimOriginalLabelInformation is not null)
        {
            VerbatimOriginalLabelInformation.Normalize();
            if (!VerbatimOriginalLabelInformation.HasContent)
            {
                VerbatimOriginalLabelInformation = null;
            }
        }
    }
}
