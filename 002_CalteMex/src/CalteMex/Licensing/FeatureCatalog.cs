/*
 * Holds a fixed table that maps each CalteMexFeature value to a FeatureDefinition, and exposes it
 * through All, TryGet and Get. The static field initializer builds the table first. The static
 * constructor then checks it before any member can be reached, and throws if the table has a gap,
 * an extra entry, or an entry that does not fit its key. After that, no code here changes the
 * table, so the three accessors only read the same dictionary. Use Get when a missing entry should
 * throw, and TryGet when a false result should be handled by the caller.
 */
using System.Linq;

namespace CalteMex.Licensing;

/// <summary>
/// This is a read-only lookup from each CalteMexFeature to its single definition, built once per
/// process. The static constructor makes it total: every declared member must have exactly one
/// valid entry, or the class cannot be used at all.
/// </summary>
public static class FeatureCatalog
{

    /// <summary>
    /// The collection initializer uses indexer assignment (`[key] = value`), not Add. A repeated
    /// key therefore silently replaces the earlier entry instead of throwing. If a pasted block
    /// reuses another feature's key, the feature it displaced goes missing and the static
    /// constructor reports it. A plain duplicate of a key that is already present leaves the count
    /// unchanged, so the later block wins without any error. Each FeatureDefinition takes
    /// positional arguments: the feature itself first, then two strings, an edition, a preview
    /// capability, a downgrade behavior, and a positive help context id last. The static
    /// constructor checks only the first and the last of these.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<CalteMexFeature, FeatureDefinition> Definitions =
    new System.Collections.Generic.Dictionary<CalteMexFeature, FeatureDefinition>
    {
        // -----------------------------------------------------------------
        // Free Personal
        // -----------------------------------------------------------------

        [CalteMexFeature.BasicSpecimenManagement] =
            new FeatureDefinition(
                CalteMexFeature.BasicSpecimenManagement,
                "Specimen management",
                "Create, edit, organize, and review specimen records.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                4000),

        [CalteMexFeature.SiteAndLocalityManagement] =
            new FeatureDefinition(
                CalteMexFeature.SiteAndLocalityManagement,
                "Sites and localities",
                "Manage collecting sites, localities, and associated field information.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                3000),

        [CalteMexFeature.BasicTaxonomy] =
            new FeatureDefinition(
                CalteMexFeature.BasicTaxonomy,
                "Basic taxonomy",
                "Enter and review the principal taxonomic identification fields.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                4090),

        [CalteMexFeature.BasicSearch] =
            new FeatureDefinition(
                CalteMexFeature.BasicSearch,
                "Basic collection search",
                "Search core specimen, taxonomy, locality, and collection fields.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                7100),

        [CalteMexFeature.BasicImageManagement] =
            new FeatureDefinition(
                CalteMexFeature.BasicImageManagement,
                "Basic image management",
                "Attach and view the representative specimen image.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                4080),

        [CalteMexFeature.RockMineralProperties] =
            new FeatureDefinition(
                CalteMexFeature.RockMineralProperties,
                "Rock / Mineral Properties",
                "Record structured rock and mineral properties.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                4185),

        [CalteMexFeature.SecondaryFossils] =
            new FeatureDefinition(
                CalteMexFeature.SecondaryFossils,
                "Secondary Fossils",
                "Record secondary fossils found on a plate or specimen.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                4187),

        [CalteMexFeature.BasicMaps] =
            new FeatureDefinition(
                CalteMexFeature.BasicMaps,
                "Basic maps",
                "View basic specimen and site map information.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                4150),

        [CalteMexFeature.BasicCatalogue] =
            new FeatureDefinition(
                CalteMexFeature.BasicCatalogue,
                "Basic specimen image catalogue",
                "Create a basic specimen image catalogue.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                9710),

        [CalteMexFeature.BasicWordExport] =
            new FeatureDefinition(
                CalteMexFeature.BasicWordExport,
                "Basic Word export",
                "Export core specimen information to Word.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                7340),

        [CalteMexFeature.BasicLabels] =
            new FeatureDefinition(
                CalteMexFeature.BasicLabels,
                "Basic labels",
                "Create basic specimen labels.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                7390),


        [CalteMexFeature.ProfileManager] =
            new FeatureDefinition(
                CalteMexFeature.ProfileManager,
                "Profile Manager",
                "Select and configure the working panel profile.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                9055),


        [CalteMexFeature.CollectionExplorer] =
            new FeatureDefinition(
                CalteMexFeature.CollectionExplorer,
                "Collection Explorer",
                "Browse a collection by taxonomy, time, formation, locality, site, and related categories.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                9640),

        [CalteMexFeature.BasicStorageLocation] =
            new FeatureDefinition(
                CalteMexFeature.BasicStorageLocation,
                "Basic specimen storage location",
                "Assign a specimen to a simple internal storage path such as office, cabinet, shelf, drawer, box, or tray.",
                CalteMexEdition.FreePersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.RemainsEditable,
                9681),

        [CalteMexFeature.AdvancedSearch] =
            new FeatureDefinition(
                CalteMexFeature.AdvancedSearch,
                "Advanced collection search",
                "Use advanced filters such as date ranges, secondary fossils, and extended search criteria.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.NoCollectionData,
                7160),

        [CalteMexFeature.FourImageManagement] =
            new FeatureDefinition(
                CalteMexFeature.FourImageManagement,
                "Four-image specimen management",
                "Maintain up to four independently configured images and choose the system default image.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                4080),

        [CalteMexFeature.ImageAnnotations] =
            new FeatureDefinition(
                CalteMexFeature.ImageAnnotations,
                "Advanced image annotations",
                "Annotate specimen images with persistent circles, arrows, and per-marker colors.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                7060),

        [CalteMexFeature.AdvancedCatalogue] =
            new FeatureDefinition(
                CalteMexFeature.AdvancedCatalogue,
                "Advanced Specimen Images Catalogue",
                "Use long descriptions, scale bars, higher-density catalogue layouts, and binder-margin controls.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9710),

        [CalteMexFeature.RenderedWordCatalogue] =
            new FeatureDefinition(
                CalteMexFeature.RenderedWordCatalogue,
                "Specimen Images Catalogue (Word)",
                "Create the rendered multi-page Specimen Images Catalogue as a Word document.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.NoCollectionData,
                9710),

        [CalteMexFeature.CollectionAnalytics] =
            new FeatureDefinition(
                CalteMexFeature.CollectionAnalytics,
                "Collection Analytics & Health",
                "Analyze collection composition, completeness, and health.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.NoCollectionData,
                9630),

        [CalteMexFeature.CollectionMatrix] =
            new FeatureDefinition(
                CalteMexFeature.CollectionMatrix,
                "Collection Matrix",
                "Compare geological and taxonomic dimensions in a two-way matrix with specimen or distinct-taxon counts, filters, drill-down, totals, saved views, optional heat-map display, Excel/CSV export, and print/PDF output.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9780),

        [CalteMexFeature.SpecimenStructure] =
            new FeatureDefinition(
                CalteMexFeature.SpecimenStructure,
                "Specimen Structure",
                "Organize a main specimen and its sub-specimen records with context-sensitive component metadata, selective copy-on-create options, sibling navigation, a collection-wide Structure Manager, bulk component creation, re-parenting, and hierarchy integrity auditing/repair.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9900),

        [CalteMexFeature.IdentificationHistory] =
            new FeatureDefinition(
                CalteMexFeature.IdentificationHistory,
                "Identification History",
                "Preserve and compare the scientific determination timeline for a specimen, with automatic revision tracking plus author, date, confidence, reason, reference, source, and current accepted identification.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9910),

        [CalteMexFeature.TaxonomyImpactTracking] =
            new FeatureDefinition(
                CalteMexFeature.TaxonomyImpactTracking,
                "Taxonomy Impact & External Sources",
                "Preview which specimens are affected by taxonomy-profile changes and selectively propagate curated manual, PBDB, or WoRMS taxonomy updates while preserving Identification History.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9911),

        [CalteMexFeature.TypeSpecimenInformation] =
            new FeatureDefinition(
                CalteMexFeature.TypeSpecimenInformation,
                "Type Specimen Information",
                "Record nomenclatural type status, figured-specimen status, typified taxon, publication, DOI, repository, and published catalogue number while keeping type status distinct from ordinary scientific identification.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9912),

        [CalteMexFeature.AdvancedGeoreferenceMetadata] =
            new FeatureDefinition(
                CalteMexFeature.AdvancedGeoreferenceMetadata,
                "Advanced Georeference Metadata",
                "Document coordinate uncertainty, precision, georeferencer, date, method, sources, original coordinate notation, and remarks without changing the specimen's GPS coordinates.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9913),

        [CalteMexFeature.VerbatimOriginalLabelInformation] =
            new FeatureDefinition(
                CalteMexFeature.VerbatimOriginalLabelInformation,
                "Verbatim / Original Label Information",
                "Preserve historical label wording exactly as recorded before normalization, including original identification, locality, geological context, coordinates, date, collector, field/catalogue number, transcription, and remarks.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9914),

        [CalteMexFeature.DarwinCoreReadiness] =
            new FeatureDefinition(
                CalteMexFeature.DarwinCoreReadiness,
                "Darwin Core Readiness",
                "Preview CalteMex specimen mappings to the current Darwin Core vocabulary, validate export readiness, protect sensitive locality data, and identify missing or ambiguous fields before formal CSV or Darwin Core Archive export.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.NoCollectionData,
                9915),

        [CalteMexFeature.DarwinCoreExport] =
            new FeatureDefinition(
                CalteMexFeature.DarwinCoreExport,
                "Darwin Core Export",
                "Export ready CalteMex specimen records as a Simple Darwin Core CSV using the authoritative readiness mapping, with sensitive-locality protection and an optional validation/warnings report.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9916),

        [CalteMexFeature.DarwinCoreArchive] =
            new FeatureDefinition(
                CalteMexFeature.DarwinCoreArchive,
                "Darwin Core Archive (DwC-A)",
                "Package ready CalteMex specimen records as a Darwin Core Archive ZIP with occurrence.txt, meta.xml, EML dataset metadata, sensitive-locality protection, and an optional CalteMex validation report.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9917),

        [CalteMexFeature.InstitutionalDarwinCorePublishing] =
            new FeatureDefinition(
                CalteMexFeature.InstitutionalDarwinCorePublishing,
                "Institutional Publishing / DwC Data Package",
                "Create a relational Darwin Core Data Package publishing bundle with Event, Occurrence, Material, Identification and Geological Context tables, EML metadata, validation report, checksums, publishing history, and an optional legacy DwC-A companion.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9918),

        [CalteMexFeature.StratigraphicColumnBuilder] =
            new FeatureDefinition(
                CalteMexFeature.StratigraphicColumnBuilder,
                "Stratigraphic Column Builder",
                "Build graphical measured sections for a Site using Formation → Member → Bed → Horizon, with stable IDs, bed geology, direct specimen links, and Field Session station integration.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                3090),

        [CalteMexFeature.AdvancedDataQualityRules] =
            new FeatureDefinition(
                CalteMexFeature.AdvancedDataQualityRules,
                "Advanced Data Quality Rules",
                "Define non-destructive collection validation rules with AND/OR logic, typed and field-to-field comparisons, cross-system loan/location/structure/stratigraphy/inventory checks, reasoned exceptions, and Rule Compliance reporting in Analytics & Health.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9703),

        [CalteMexFeature.GraphicalCollectionExplorer] =
            new FeatureDefinition(
                CalteMexFeature.GraphicalCollectionExplorer,
                "Graphical Collection Explorer",
                "Explore the collection through graphical views.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.NoCollectionData,
                9735),

        [CalteMexFeature.CompareSpecimens] =
            new FeatureDefinition(
                CalteMexFeature.CompareSpecimens,
                "Compare Specimens",
                "Compare specimen records and images side by side.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.NoCollectionData,
                7200),

        [CalteMexFeature.FieldCollectingSessions] =
            new FeatureDefinition(
                CalteMexFeature.FieldCollectingSessions,
                "Field Collecting Sessions",
                "Plan and manage structured field collecting sessions.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9650),

        [CalteMexFeature.ExhibitionManager] =
            new FeatureDefinition(
                CalteMexFeature.ExhibitionManager,
                "Exhibition Manager",
                "Prepare and manage exhibition selections and associated information.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                7510),

        [CalteMexFeature.PbdbAdvancedTools] =
            new FeatureDefinition(
                CalteMexFeature.PbdbAdvancedTools,
                "Advanced PBDB tools",
                "Use advanced Paleobiology Database import/export and taxonomy workflows.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.NoCollectionData,
                5210),

        [CalteMexFeature.WormsIntegration] =
            new FeatureDefinition(
                CalteMexFeature.WormsIntegration,
                "WoRMS integration",
                "Search, verify, preview, and import taxonomic lineage information from WoRMS.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.NoCollectionData,
                4190),

        [CalteMexFeature.MacrostratIntegration] =
            new FeatureDefinition(
                CalteMexFeature.MacrostratIntegration,
                "Macrostrat geology integration",
                "Use Macrostrat geology and map integration.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                4155),

        [CalteMexFeature.AdvancedLabels] =
            new FeatureDefinition(
                CalteMexFeature.AdvancedLabels,
                "Advanced labels",
                "Use multiple Avery formats and advanced/custom label layouts.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                7395),

        [CalteMexFeature.TaxonKeyBuilder] =
            new FeatureDefinition(
                CalteMexFeature.TaxonKeyBuilder,
                "Taxon Key Builder",
                "Build and manage advanced taxonomic identification keys.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                5220),

        [CalteMexFeature.ProfessionalLocationTracking] =
            new FeatureDefinition(
                CalteMexFeature.ProfessionalLocationTracking,
                "Professional location tracking",
                "Track Home and Current locations, time at location, temporary/external movements, and permanent movement history.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9740),

        [CalteMexFeature.PersonalLoanTracking] =
            new FeatureDefinition(
                CalteMexFeature.PersonalLoanTracking,
                "Research loan tracking",
                "Track a specimen temporarily held by a museum, university, laboratory, researcher, or other external custodian.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9745),

        [CalteMexFeature.BasicBulkLocationMove] =
            new FeatureDefinition(
                CalteMexFeature.BasicBulkLocationMove,
                "Bulk specimen location move",
                "Move a selected group of specimens to one destination or relocate a movable tray, box, or drawer.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9743),

        [CalteMexFeature.FossilsMobileTransfer] =
            new FeatureDefinition(
                CalteMexFeature.FossilsMobileTransfer,
                "Fossils Mobile transfer",
                "Send selected specimen records and images to Fossils Mobile.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                7400),

        [CalteMexFeature.MonetaryValueSpreadsheet] =
            new FeatureDefinition(
                CalteMexFeature.MonetaryValueSpreadsheet,
                "Monetary Value Spreadsheet",
                "Review and edit specimen monetary values in the collection spreadsheet workflow.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                7590),

        [CalteMexFeature.MultiUserAdministration] =
            new FeatureDefinition(
                CalteMexFeature.MultiUserAdministration,
                "Multi-user administration",
                "Manage multiple CalteMex users and application roles.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9680),

        [CalteMexFeature.InstitutionalAdministration] =
            new FeatureDefinition(
                CalteMexFeature.InstitutionalAdministration,
                "Institutional administration",
                "Use institution-oriented administration and deployment capabilities.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9620),

        [CalteMexFeature.SharedStorageAdministration] =
            new FeatureDefinition(
                CalteMexFeature.SharedStorageAdministration,
                "Shared storage administration",
                "Configure and validate institution-wide shared storage locations.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9681),

        [CalteMexFeature.EnvironmentBackupRestore] =
            new FeatureDefinition(
                CalteMexFeature.EnvironmentBackupRestore,
                "Environment backup and restore",
                "Back up or restore the complete institutional environment and shared security configuration.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9670),

        [CalteMexFeature.StorageMigration] =
            new FeatureDefinition(
                CalteMexFeature.StorageMigration,
                "Legacy storage migration",
                "Migrate older workstation storage into the controlled shared institutional layout.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9682),

        [CalteMexFeature.InstitutionalLocationManagement] =
            new FeatureDefinition(
                CalteMexFeature.InstitutionalLocationManagement,
                "Museum location management",
                "Use Small Museum and Large Museum location modes for complex institutional hierarchies and custody workflows.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9741),

        [CalteMexFeature.InstitutionalLoanManagement] =
            new FeatureDefinition(
                CalteMexFeature.InstitutionalLoanManagement,
                "Institutional loan management",
                "Manage collection-wide multi-specimen museum loans and external custody records.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9745),

        [CalteMexFeature.MassCollectionReorganization] =
            new FeatureDefinition(
                CalteMexFeature.MassCollectionReorganization,
                "Mass Move / Collection Reorganization",
                "Map old storage to new storage, preserve hierarchy, distribute specimens, import CSV/Excel plans, and safely roll back reorganizations.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9746),

        [CalteMexFeature.QrBarcodeTracking] =
            new FeatureDefinition(
                CalteMexFeature.QrBarcodeTracking,
                "QR / barcode location tracking",
                "Generate specimen/location QR and barcode labels, print sticker sheets, search specimens with a PC/laptop camera, and use scan-based movement workflows.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9747),

        [CalteMexFeature.LocationAudits] =
            new FeatureDefinition(
                CalteMexFeature.LocationAudits,
                "Physical location audits",
                "Audit expected versus observed specimens and preserve missing/unexpected specimen evidence.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9751),

        [CalteMexFeature.InstitutionalLocationAnalytics] =
            new FeatureDefinition(
                CalteMexFeature.InstitutionalLocationAnalytics,
                "Institutional location analytics",
                "Analyze location health, overdue returns, unknown locations, external custody, and storage exceptions.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.NoCollectionData,
                9753),

        [CalteMexFeature.InventoryManagement] =
            new FeatureDefinition(
                CalteMexFeature.InventoryManagement,
                "Inventory Manager",
                "Create resumable specimen inventory sessions with a frozen expected baseline, manual verification, progress tracking, specimen inventory history, and report exports.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9761),

        [CalteMexFeature.InventoryLocationManagement] =
            new FeatureDefinition(
                CalteMexFeature.InventoryLocationManagement,
                "Location inventory",
                "Inventory a drawer, cabinet, room, or location subtree; detect missing, unexpected, and wrong-location specimens; then flag or formally resolve discrepancies while preserving the original evidence.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9764),

        [CalteMexFeature.InstitutionalInventoryManagement] =
            new FeatureDefinition(
                CalteMexFeature.InstitutionalInventoryManagement,
                "Institutional inventory",
                "Coordinate multi-user inventories, recurring cycle schedules, inventory analytics, and large-collection workflows.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9772),

        [CalteMexFeature.FileMakerImport] =
            new FeatureDefinition(
                CalteMexFeature.FileMakerImport,
                "FileMaker Import",
                "Import FileMaker CSV, TSV, or XLSX exports with editable field mapping, validation, duplicate protection, source-record traceability, and import reporting.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                4000),

        [CalteMexFeature.FileMakerXmlImport] =
            new FeatureDefinition(
                CalteMexFeature.FileMakerXmlImport,
                "FileMaker XML Migration",
                "Import structured FileMaker XML exports with record IDs, repeating fields, related/qualified fields, editable mappings, validation, duplicate protection, and migration reporting.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                4000),

        [CalteMexFeature.FileMakerServerIntegration] =
            new FeatureDefinition(
                CalteMexFeature.FileMakerServerIntegration,
                "Direct FileMaker Server Migration",
                "Connect directly to FileMaker Server through the FileMaker Data API, discover databases and layouts, retrieve found sets in pages, preserve record IDs and portal data, and feed records through CalteMex mapping and validation.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                4000),

        [CalteMexFeature.MicrosoftAccessImport] =
            new FeatureDefinition(
                CalteMexFeature.MicrosoftAccessImport,
                "Advanced Microsoft Access Migration",
                "Import Microsoft Access .accdb or .mdb tables and saved queries with reusable mappings, value translation, Site/taxonomy/geology/location matching, image-path migration, validation, duplicate protection, source-row traceability, and import reporting.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                4000),

        [CalteMexFeature.MicrosoftAccessRelationalMigration] =
            new FeatureDefinition(
                CalteMexFeature.MicrosoftAccessRelationalMigration,
                "Relational Microsoft Access Migration",
                "Assemble institutional specimen records from multiple related Access tables with discovered/manual joins, one-to-many expansion, relationship profiles, source lineage, validation, and audit reporting.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                4000),

        [CalteMexFeature.MicrosoftAccessMigrationProjects] =
            new FeatureDefinition(
                CalteMexFeature.MicrosoftAccessMigrationProjects,
                "Access Institutional Migration Projects",
                "Run repeatable saved-query migration projects with incremental New/Changed/Unchanged comparison, project history, source fingerprints, reusable mappings, and auditable institutional migration runs.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                4000),

        [CalteMexFeature.TriloBaseImport] =
            new FeatureDefinition(
                CalteMexFeature.TriloBaseImport,
                "TriloBase Fossil Import",
                "Import native TriloBase Firebird fossils plus related Sites, Storage locations, image BLOBs, and Bibliography with schema detection, preview, editable mapping, duplicate protection, legacy-ID traceability, validation, and audit reporting.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9928),

        [CalteMexFeature.TriloBaseFullRelationalMigration] =
            new FeatureDefinition(
                CalteMexFeature.TriloBaseFullRelationalMigration,
                "Full Relational TriloBase Migration",
                "Institutional migration that reconstructs TriloBase specimen relationships, Groups, Sites, Storage, Bibliography and all image assets while preserving source lineage, fingerprints and audited migration-run history.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9928),

        [CalteMexFeature.MobileSpecimenAccess] =
            new FeatureDefinition(
                CalteMexFeature.MobileSpecimenAccess,
                "Mobile specimen access",
                "Generate a native full specimen PDF and securely open the current specimen summary, images, and PDF on a phone over the temporary local CalteMex session.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                9930),

        [CalteMexFeature.SpecimenWorkItemsPanel] =
            new FeatureDefinition(
                CalteMexFeature.SpecimenWorkItemsPanel,
                "Specimen Work Items panel",
                "View and manage work items linked directly to the current specimen from its dedicated Work Items panel.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                4000),

        [CalteMexFeature.WorkDashboardAnalytics] =
            new FeatureDefinition(
                CalteMexFeature.WorkDashboardAnalytics,
                "Work Dashboard analytics",
                "Show interactive work-item KPIs and charts by category, assignee, progress, and due date in the profile dashboard.",
                CalteMexEdition.ProPersonal,
                FeaturePreviewCapability.None,
                FeatureDowngradeBehavior.NoCollectionData,
                4000),

        [CalteMexFeature.InstitutionalDataQualityPolicy] =
            new FeatureDefinition(
                CalteMexFeature.InstitutionalDataQualityPolicy,
                "Institutional Data Quality Policy",
                "Manage shared, locked data-quality policies with administrator governance, collection scopes, audit history, exception approval, and institution-wide compliance reporting.",
                CalteMexEdition.Institutional,
                FeaturePreviewCapability.ReadOnly,
                FeatureDowngradeBehavior.PreserveDataReadOnly,
                9703)

    };

/// <summary>
/// Each read copies the dictionary's values into a new array. A caller that casts the result cannot
/// reach the dictionary itself, and repeated reads allocate each time. The order is the
/// dictionary's enumeration order, which Dictionary does not promise to match the order of the
/// initializer, so callers that need a stable order must sort the result themselves. Because the
/// static constructor has already checked the table, the array holds exactly one definition per
/// declared enum member.
/// </summary>
public static System.Collections.Generic.IReadOnlyCollection<FeatureDefinition> All => Definitions.Values.ToArray();

    /// <summary>
    /// This is the non-throwing lookup. It returns true and sets definition when the feature has an
    /// entry, and false otherwise. Once the type has initialized, false can only come from a value
    /// outside the declared enum members, such as a number cast to CalteMexFeature.
    /// </summary>
    public static bool TryGet(CalteMexFeature feature, out FeatureDefinition definition)
    {
        // On a miss, TryGetValue sets the out argument to its default, which is null for a
        // reference type. The `!` silences the nullable warning, so callers must check the
        // returned bool before using definition, even though the signature declares it
        // non-nullable.
        return Definitions.TryGetValue(feature, out definition!);
    }

    /// <summary>
    /// This is the throwing lookup, for callers that treat an unknown feature as a programming
    /// error. It reads the same dictionary as TryGet, so both accessors always agree about which
    /// features exist. The exception text says "entitlement policy", which matches the wording the
    /// static constructor uses for the table.
    /// </summary>
    public static FeatureDefinition Get(CalteMexFeature feature)
    {
        // Once the static constructor has succeeded, every declared member has an entry. This
        // throw can then only be reached with a value outside the declared members, such as
        // (CalteMexFeature)999.
        if (!Definitions.TryGetValue(feature, out FeatureDefinition? definition))
            throw new System.Collections.Generic.KeyNotFoundException($"No entitlement policy is registered for feature '{feature}'.");

        // This point is reached only after TryGetValue succeeded, so definition holds the entry
        // stored under this key. The static constructor has already confirmed that the entry's
        // Feature equals this key and that its help context id is above zero.
        return definition;
    }

    /// <summary>
    /// C# runs the static field initializers, including the one that builds the dictionary, before
    /// this body. The dictionary therefore exists when these checks run. The runtime runs this
    /// constructor once, before the first use of any static member. If it throws, the runtime wraps
    /// the exception in a TypeInitializationException, and every later access to All, TryGet or Get
    /// throws again, with no retry. A bad table therefore stops the first feature lookup instead of
    /// failing on one feature later.
    /// </summary>
    static FeatureCatalog()
    {
        // This lists every declared enum member that has no key in the dictionary. For example, if
        // a new member were added to CalteMexFeature without a matching block in the initializer,
        // this array would hold just that member, and the check below would fail with its name.
        var missingFeatures =
            System.Enum.GetValues<CalteMexFeature>()
                .Where(feature => !Definitions.ContainsKey(feature))
                .ToArray();

        // The first test catches gaps. The second test catches what the gap test cannot see: keys
        // that are not declared members, such as a cast number, and an enum in which two names
        // share one value, since GetValues lists each name. For example, with no gaps but one
        // extra key, Count exceeds the member count and the throw fires. In that case
        // missingFeatures is empty, so the message ends after "Missing: ".
        if (missingFeatures.Length > 0 || Definitions.Count != System.Enum.GetValues<CalteMexFeature>().Length)
        {
            // The missing names are joined with ", ", so two absent members A and B produce
            // "Missing: A, B". The static lambda cannot capture local state, so this projection
            // allocates no closure.
            throw new System.InvalidOperationException(
                "The CalteMex feature policy is incomplete. Missing: " +
                string.Join(", ", missingFeatures.Select(static feature => feature.ToString())));
        }

        // This runs only after the completeness check has passed, so the table has one entry per
        // member here. Each KeyValuePair is deconstructed into the key and its definition. The
        // loop stops at the first bad entry, so a table with several faults reports only the first
        // one it meets in enumeration order.
        foreach ((CalteMexFeature feature, FeatureDefinition definition) in Definitions)
        {
            // The key and the definition's own Feature must match. This catches a copied block
            // whose key was changed but whose first constructor argument was not. For example, if
            // the entry keyed by BasicSearch were built with CalteMexFeature.BasicMaps, the error
            // would read "The policy for BasicSearch is invalid." A help context id of zero or
            // below fails the same way. Repeated ids pass this check.
            if (definition.Feature != feature || definition.HelpContextId <= 0)
                throw new System.InvalidOperationException($"The policy for {feature} is invalid.");
        }
    }
}
