using System.ComponentModel;

namespace CalteMex.Licensing;

/// <summary>
/// Commercial editions, lowest first. The underlying values order them (CalteMexBuild compares
/// them directly) and match FeatureEntitlementRegistry.EditionRank.
/// </summary>
public enum CalteMexEdition
{
    [Description("CalteMex FREE")]
    FreePersonal = 1,

    [Description("CalteMex PRO")]
    ProPersonal = 2,

    [Description("CalteMex Institutional")]
    Institutional = 3
}

/// <summary>
/// Every feature that the edition policy governs. FeatureCatalog must hold exactly one entry for
/// each member, in this order.
/// </summary>
public enum CalteMexFeature
{
    BasicSpecimenManagement,
    SiteAndLocalityManagement,
    BasicTaxonomy,
    BasicSearch,
    BasicImageManagement,
    RockMineralProperties,
    SecondaryFossils,
    BasicMaps,
    BasicCatalogue,
    BasicWordExport,
    BasicLabels,
    ProfileManager,
    CollectionExplorer,
    BasicStorageLocation,
    AdvancedSearch,
    FourImageManagement,
    ImageAnnotations,
    AdvancedCatalogue,
    RenderedWordCatalogue,
    CollectionAnalytics,
    CollectionMatrix,
    SpecimenStructure,
    IdentificationHistory,
    TaxonomyImpactTracking,
    TypeSpecimenInformation,
    AdvancedGeoreferenceMetadata,
    VerbatimOriginalLabelInformation,
    DarwinCoreReadiness,
    DarwinCoreExport,
    DarwinCoreArchive,
    InstitutionalDarwinCorePublishing,
    StratigraphicColumnBuilder,
    AdvancedDataQualityRules,
    GraphicalCollectionExplorer,
    CompareSpecimens,
    FieldCollectingSessions,
    ExhibitionManager,
    PbdbAdvancedTools,
    WormsIntegration,
    MacrostratIntegration,
    AdvancedLabels,
    TaxonKeyBuilder,
    ProfessionalLocationTracking,
    PersonalLoanTracking,
    BasicBulkLocationMove,
    FossilsMobileTransfer,
    MonetaryValueSpreadsheet,
    MultiUserAdministration,
    InstitutionalAdministration,
    SharedStorageAdministration,
    EnvironmentBackupRestore,
    StorageMigration,
    InstitutionalLocationManagement,
    InstitutionalLoanManagement,
    MassCollectionReorganization,
    QrBarcodeTracking,
    LocationAudits,
    InstitutionalLocationAnalytics,
    InventoryManagement,
    InventoryLocationManagement,
    InstitutionalInventoryManagement,
    FileMakerImport,
    FileMakerXmlImport,
    FileMakerServerIntegration,
    MicrosoftAccessImport,
    MicrosoftAccessRelationalMigration,
    MicrosoftAccessMigrationProjects,
    TriloBaseImport,
    TriloBaseFullRelationalMigration,
    MobileSpecimenAccess,
    SpecimenWorkItemsPanel,
    WorkDashboardAnalytics,
    InstitutionalDataQualityPolicy
}

public enum CalteMexLicenseState
{
    FreePersonal
}

public enum CalteMexDeclaredUseCategory
{
    Personal,
    Institutional
}

public enum LicensingProviderMode
{
    Legacy,
    LemonSqueezy,
    CloudflareGateway
}

/// <summary>How an entitlement was established; the FREE edition needs no activation.</summary>
public enum LicenseActivationMode
{
    None
}

public enum LicenseEntitlementIssue
{
    None,
    EditionNotIncludedInBuild
}

/// <summary>What an edition may do with a feature.</summary>
public enum FeatureAccess
{
    Allowed,
    PreviewOnly,
    Locked,
    Denied
}

/// <summary>How much of a feature this build contains.</summary>
public enum FeatureBuildAvailability
{
    Absent,
    ReadOnlyPreview,
    Full
}

public enum FeatureRuntimeCapability
{
    Absent,
    Locked,
    ReadOnlyPreview,
    FullReadOnly,
    FullReadWrite
}

public enum FeaturePreviewCapability
{
    None,
    ReadOnly
}

/// <summary>What happens to a feature's data when a licence no longer grants it.</summary>
public enum FeatureDowngradeBehavior
{
    RemainsEditable,
    PreserveDataReadOnly,
    NoCollectionData
}

public enum EntitlementOperation
{
    None,
    View,
    Preview,
    Create,
    Edit,
    Update,
    Delete,
    ImportApply,
    Export,
    Backup,
    Administer,
    ResetProvider
}

public enum EntitlementDenialReason
{
    None,
    UnknownFeature,
    UnknownOperation,
    EditionInsufficient,
    NotIncludedInBuild,
    PreviewUnavailable,
    PreviewIsReadOnly,
    ReadOnlyLicense
}
