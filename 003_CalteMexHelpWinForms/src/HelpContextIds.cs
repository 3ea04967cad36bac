/*
 * Declares a flat set of public integer constants, one per help topic, grouped under section
 * comments that run from First Steps to Analytics and workspaces. There are no methods, no
 * instance state and no call order to respect; callers simply read a constant by name wherever an
 * int id is expected. Most sections open at a round base value such as 2000 or 7300, and their
 * topics usually climb in steps of ten. Values that fall between those steps mark topics placed
 * between neighbours, and windows with tabs give each tab the window's value plus one, two and so
 * on.
 */
namespace CalteMex.Help.WinForms;

/// <summary>
/// Being static and holding only const fields, the class cannot be instantiated and needs no
/// initialisation. C# copies each const value into every compiled caller, so a changed number here
/// reaches other assemblies only after they are rebuilt. Renaming a constant breaks each caller
/// that uses the old name.
/// </summary>
public static class HelpContextIds
{
    // First Steps
    public const int WelcomeToCalteMex = 1000;
    public const int WhatCaltemexDoes = 1010;
    public const int IntendedUsers = 1020;
    public const int MainConceptsCollectionSiteProfileSpecimen = 1030;
    public const int ApplicationRequirementsAndLocalResources = 1040;
    public const int StartingCaltemexAndAcceptingTheLicense = 1050;
    public const int EvaluationBuildLimitations = 1060;

    // Getting Started
    public const int GettingStarted = 1100;
    public const int FirstStartupAndLegacyRepositoryMigration = 1110;
    public const int SelectingOrCreatingACollection = 1120;
    public const int UnderstandingTheMainWindow = 1130;
    public const int RepositoryModesSpecimensAndSites = 1140;
    public const int RecommendedBeginnerWorkflow = 1150;
    public const int OpeningCaltemexHelpAndTheStarterGuide = 1160;

    // Collections
    public const int CollectionManager = 2000;
    public const int WhatACollectionContains = 2010;
    public const int OpeningCollectionManager = 2020;
    public const int CreatingACollectionRegistration = 2030;
    public const int RegisteringAnExistingCollection = 2040;
    public const int SelectingTheActiveCollection = 2050;
    public const int EditingCollectionInformation = 2060;
    public const int RemovingACollectionRegistration = 2070;
    public const int ReadOnlyCollections = 2080;
    public const int UnavailableAndInvalidCollections = 2090;
    public const int CollectionFolderStructure = 2100;
    public const int ValidatingACollection = 2110;
    public const int CreatingMissingCollectionFolders = 2120;
    public const int OpeningACollectionFolder = 2130;
    public const int CollectionIsolationAndPathHandling = 2140;

    // Sites
    public const int Sites = 3000;
    public const int UnderstandingCollectingSites = 3010;
    public const int CreatingASite = 3020;
    public const int NewSiteSetupAndProfileSelection = 3030;
    public const int EditingASiteRecord = 3040;
    public const int SiteImageSelection = 3050;
    public const int SiteRecordIdentity = 3060;
    public const int SiteProvenance = 3070;
    public const int SiteFormationDrawing = 3080;
    public const int SiteLithostratigraphicInformation = 3090;
    public const int SiteGpsMap = 3100;
    public const int SiteObservedLithology = 3110;
    public const int SiteGeologicalAge = 3120;
    public const int SiteReferences = 3130;
    public const int SiteVisit = 3140;
    /// <summary>
    /// This topic holds 3150 under Sites. The Specimens group has a matching topic at 4020, which
    /// had to be given a different member name.
    /// </summary>
    public const int CreatingASpecimenFromASite = 3150;
    public const int SearchingAndOpeningSites = 3160;
    public const int CloningAndDeletingSiteRecords = 3170;
    public const int SiteRecordBackupAndRecovery = 3180;

    // Specimens
    public const int SpecimenRecords = 4000;
    public const int UnderstandingSpecimenRecords = 4010;
    /// <summary>
    /// The name ends in its own value because CreatingASpecimenFromASite is already declared at
    /// 3150, and C# does not allow two members of one class to share a name.
    /// </summary>
    public const int CreatingASpecimenFromASite4020 = 4020;
    public const int CreatingASpecimenFromTheSelectedRecord = 4030;
    public const int OpeningAndNavigatingASpecimen = 4040;
    public const int ProtectedAutosaveAndSaveValidation = 4050;
    public const int ReadOnlySpecimenRecords = 4060;
    public const int RecordIdentity = 4070;
    public const int ImageSelection = 4080;
    public const int ScientificClassificationTaxonomy = 4090;
    /// <summary>
    /// 4095 lies between ScientificClassificationTaxonomy (4090) and Lithostratigraphic (4100), so
    /// it was added without changing either neighbour's value.
    /// </summary>
    public const int AdditionalTaxonomicRanksAndClades = 4095;
    public const int Lithostratigraphic = 4100;
    public const int Provenance = 4110;
    public const int DrawingColoring = 4120;
    public const int FormationDrawing = 4130;
    public const int AcquisitionDetails = 4140;
    public const int GpsMap = 4150;
    /// <summary>
    /// 4155 sits between GpsMap (4150) and CatalogueMetadata (4160), following the same
    /// between-the-steps pattern.
    /// </summary>
    public const int MacrostratMap = 4155;
    public const int CatalogueMetadata = 4160;
    public const int EstimatedMonetaryValue = 4170;
    public const int ObservedLithology = 4180;
    /// <summary>
    /// 4185 and 4187 both fall between ObservedLithology (4180) and TaxonomicIdentification (4190).
    /// This leaves 4181 to 4184, 4186, 4188 and 4189 still free in that gap.
    /// </summary>
    public const int RockMineralProperties = 4185;
    public const int SecondaryFossils = 4187;
    public const int TaxonomicIdentification = 4190;
    public const int PhysicalDescriptionGroup = 4200;
    public const int PhysicalDescription = 4210;
    public const int TaphonomySummary = 4220;
    public const int TaphonomyPreservation = 4230;
    public const int Preparation = 4240;
    /// <summary>
    /// These two names end in digits that do not match their values. Their Options counterparts at
    /// 9831 and 9832 are cased differently, and C# treats member names as case-sensitive, so a
    /// search by name has to match each spelling exactly.
    /// </summary>
    public const int Matrixdescription1 = 4250;
    public const int Matrixdescription2 = 4260;
    public const int PaleoecologicalInterpretation = 4270;
    public const int Labelavery5267 = 4280;
    public const int GeologicalAge = 4290;
    public const int MatrixSupport = 4300;
    public const int ConservationState = 4310;
    public const int ConservationRecommendations = 4320;
    public const int ConditionMonitoring = 4330;
    public const int HandlingAndTransport = 4340;
    public const int ArticleOrBookReferences = 4350;
    public const int WebsiteOrLocaldocReferences = 4360;
    public const int PublicExhibitLabel = 4370;
    public const int ChildrenExhibitLabel = 4380;
    public const int MuseumExibitionValue = 4390;
    public const int ScientificValue = 4400;
    public const int ShowingHidingAndReorderingSections = 4410;
    public const int DataEntryPreferencesAndProfiles = 4420;
    public const int PreviewingPrintingAndEditorDocxExport = 4430;
    public const int RenamingByInventoryNumber = 4440;
    public const int DeletingSpecimenRecords = 4450;

    // Dropdown Manager
    public const int DropdownManager = 5000;
    public const int UnderstandingDropdownProfiles = 5010;
    public const int OpeningDropdownManager = 5020;
    public const int CreatingRenamingAndDeletingProfiles = 5030;
    public const int AddingRenamingAndDeletingLists = 5040;
    public const int AddingAndEditingSimpleValues = 5050;
    public const int EditingComplexValues = 5060;
    public const int ReorderingValues = 5070;
    public const int SavingApplyingAndCancellingChanges = 5080;
    public const int ReferencesAndSafeProfileMaintenance = 5090;

    // Taxonomy and Geology
    public const int Taxonomy = 5100;
    public const int UnderstandingTaxonomyProfiles = 5110;
    public const int OpeningTaxonomyManager = 5120;
    public const int CreatingRenamingRemovingAndRefreshingProfiles = 5130;
    public const int BrowsingTheTaxonomyTree = 5140;
    public const int AddingTaxaAndSubTaxa = 5150;
    public const int EditingTaxonDetails = 5160;
    public const int DeletingTaxaAndDependencyWarnings = 5170;
    public const int TaxonReferences = 5180;
    public const int AnatomyAndMorphologyImages = 5190;
    public const int FilteringAndSearchingTaxa = 5200;
    /// <summary>
    /// The importer topic (5210) and the key-builder topic (5220) are separate from the key-builder
    /// tab ids at 9660 to 9665. A tab-level topic and its parent topic therefore use unrelated
    /// numbers.
    /// </summary>
    public const int SimplePbdbTaxonomyImporter = 5210;
    public const int AdvancedTaxonKeyBuilderPbdb = 5220;
    public const int RegionSelectionAndImportModes = 5230;
    public const int ReviewingAndValidatingImportedTaxonomy = 5240;
    public const int TaxonomyProfileArchivesAndRecovery = 5250;
    public const int ClassificationUncertaintyAndScientificReview = 5260;

    /// <summary>
    /// Geology has no heading of its own and sits under the Taxonomy and Geology comment. Its
    /// values run from 6000 to 6180, a separate thousand from Taxonomy.
    /// </summary>
    public const int Geology = 6000;
    public const int UnderstandingGeologyProfiles = 6010;
    public const int OpeningGeologicalInformationManager = 6020;
    public const int CreatingRenamingDescribingAndDeletingProfiles = 6030;
    public const int GeologicalUnits = 6040;
    public const int StratigraphicAgesAndAgeHierarchy = 6050;
    public const int Lithologies = 6060;
    public const int DepositionalEnvironments = 6070;
    public const int Localities = 6080;
    public const int Paleocoordinates = 6090;
    public const int GeologicalReferences = 6100;
    public const int GeologicalSources = 6110;
    public const int AddingEditingDuplicatingAndReorderingRecords = 6120;
    public const int RemovingOrDeactivatingReferencedRecords = 6130;
    public const int ValidatingAGeologyProfile = 6140;
    public const int PbdbGeologyImporter = 6150;
    public const int ReviewingImportedGeologicalData = 6160;
    public const int RepairAgeHierarchy = 6170;
    public const int MigrateDropdownProfiles = 6180;

    // Images and Media
    public const int ImagesAndMedia = 7000;
    public const int SelectingAnImageFileOrFolder = 7010;
    public const int DraggingAndDroppingImages = 7020;
    public const int ImageFoldersRelativePathsAndCollectionIsolation = 7030;
    public const int FolderSlideshowAndAutomaticRotation = 7040;
    public const int MagnifierAndScaleBar = 7050;
    public const int AnnotatedImagePreview = 7060;
    public const int MissingOrMovedImages = 7070;
    public const int ThumbnailsAndCachedMapImages = 7080;
    /// <summary>
    /// The numeric suffix separates this member from AnatomyAndMorphologyImages, which holds 5190
    /// under Taxonomy. Both names therefore compile in one class while pointing at different
    /// values.
    /// </summary>
    public const int AnatomyAndMorphologyImages7090 = 7090;

    // Search, Browsing, and Comparison
    public const int SearchBrowsingAndComparison = 7100;
    public const int BrowsingTheRepositoryIndex = 7110;
    public const int InstantIndexFilter = 7120;
    public const int FilteringByCollectionSubfolder = 7130;
    public const int ResettingTheIndexView = 7140;
    public const int SortingSpecimenAndSiteIndexes = 7150;
    public const int AdvancedCollectionSearch = 7160;
    public const int BasicFullAndImagesResultModes = 7170;
    public const int FullTextSearchEngine = 7180;
    public const int OpeningSearchResults = 7190;
    public const int ComparingTwoToFourSpecimens = 7200;
    public const int SynchronizedScrolling = 7210;
    public const int OpenClassificationView = 7220;
    public const int MapTaxonSiteCode = 7230;
    public const int MosaicGalleryAndIdleDisplay = 7240;

    // Files, Import, and Export
    public const int FilesImportAndExport = 7300;
    public const int JsonRecordFiles = 7310;
    public const int OpenSelectedJson = 7320;
    public const int ShowInExplorerAndCopySelectedPath = 7330;
    public const int WordExportOverview = 7340;
    public const int SelectingAWordTemplate = 7350;
    public const int PlaceholderBasedWordTemplates = 7360;
    public const int SectionBasedWordTemplatesAndPresets = 7370;
    public const int WordExportOutputFoldersAndWarnings = 7380;
    public const int PrintingAvery5267Labels = 7390;
    public const int AdvancedLabelLibraryAveryCatalogue = 7395;
    public const int SendingSelectedRecordsToFossilsMobile = 7400;
    public const int SelectingFossilsMobileSections = 7410;
    public const int FossilsMobilePreviewOverwriteAndTransferResults = 7420;
    public const int ImportingRecordsIntoCaltemex = 7430;
    public const int PrivacyAndScientificReviewBeforeExport = 7440;

    // Exhibitions and Presentation
    public const int ExhibitionsAndPresentation = 7500;
    public const int OpeningExhibitionManager = 7510;
    public const int CreatingDuplicatingDeletingAndOrderingExhibitions = 7520;
    public const int ExhibitionDetails = 7530;
    public const int ExhibitionSectionsExhibits = 7540;
    public const int PosterImages = 7550;
    public const int AssociatingSpecimenExhibitData = 7560;
    public const int PreviewingAndPrintingPosters = 7570;
    public const int PreviewingAndPrintingSpecimenCards = 7580;
    public const int MonetaryValueSpreadsheet = 7590;
    public const int FilteringAndPrintingMonetaryValueResults = 7600;
    public const int OutputsNotPresentInTheCurrentUi = 7610;

    // Backup and Recovery
    public const int BackupAndRecovery = 8000;
    public const int RecordVersionsVersusCollectionBackups = 8010;
    public const int HowProtectedSavingWorks = 8020;
    public const int AutomaticRecordVersions = 8030;
    public const int ManualRecordSnapshots = 8040;
    public const int VersionRetentionAndCleanup = 8050;
    public const int OpeningTheRecoveryCenter = 8060;
    public const int ReviewingRetainedHistory = 8070;
    public const int ExportingARetainedVersion = 8080;
    public const int RestoringAnEarlierVersion = 8090;
    public const int RecoveringFromAFailedSave = 8100;
    public const int RecoveryAfterAnUncleanShutdown = 8110;
    public const int CreatingAFullCollectionBackup = 8120;
    public const int TheFossilbackupPackage = 8130;
    public const int BackupDestinationVerificationAndCancellation = 8140;
    public const int RestoringAsANewCollection = 8150;
    public const int ReplacingAnExistingCollection = 8160;
    public const int SafetyBackupsAndRollback = 8170;
    public const int BackupAndHistoryStorageLocations = 8180;

    // Settings
    public const int SettingsAndCustomization = 9000;
    public const int ApplicationSettingsApplicationProperties = 9010;
    public const int GeneralPanelsAndTooltipsTabs = 9020;
    public const int OptionsTree = 9030;
    public const int DataEntryPreferences = 9040;
    public const int BuiltInUserProfiles = 9050;
    public const int ManagingAndCreatingProfiles = 9055;
    public const int SectionVisibilityAndOrder = 9060;
    public const int ScreenSaverIdleMosaicTiming = 9070;
    public const int CollectionSpecificVersusApplicationWideSettings = 9080;
    public const int PathsAndFolders = 9090;
    public const int ResettingOrRepairingSettings = 9100;
    public const int ThemesAndAppearance = 9110;
    public const int ChoosingAThemeFromThePreviewGallery = 9111;
    public const int CreatingAndEditingCustomThemes = 9112;

    // Troubleshooting
    public const int Troubleshooting = 9200;
    public const int EmptyDropdownLists = 9210;
    public const int MissingTaxonomyOrGeologyProfiles = 9220;
    /// <summary>
    /// The suffix separates this member from MissingOrMovedImages at 7070. The two are distinct ids
    /// that share a title, one under Images and Media and one under Troubleshooting.
    /// </summary>
    public const int MissingOrMovedImages9230 = 9230;
    public const int InvalidOrCorruptedJson = 9240;
    public const int FailedSavesAndInterruptedWrites = 9250;
    public const int ReadOnlyCollectionWarnings = 9260;
    public const int UnavailableCollectionFolder = 9270;
    public const int PbdbImportAndNetworkErrors = 9280;
    public const int MapAndWebview2Problems = 9290;
    public const int WordTemplatesAndExportWarnings = 9300;
    public const int FossilsMobileTransferErrors = 9310;
    public const int HelpViewerDoesNotDisplayContent = 9320;
    public const int RepairingTheLocalHelpViewer = 9330;
    public const int HelpContentPathsAndPortableDeployment = 9340;
    public const int InformationToIncludeInASupportRequest = 9350;

    // Reference
    public const int Reference = 9500;
    public const int MenuCommandReference = 9510;
    public const int RepositoryContextMenuReference = 9520;
    public const int KeyboardAndMouseShortcuts = 9530;
    public const int CollectionFileAndFolderReference = 9540;
    public const int RecordTerminology = 9550;
    public const int GeologicalTerminology = 9560;
    public const int TaxonomicTerminology = 9570;
    public const int ExternalServicesAndPrerequisites = 9580;
    public const int ContextHelpTopicList = 9590;
    public const int Glossary = 9600;
    public const int FrequentlyAskedQuestions = 9610;
    public const int AboutVersionAndLicense = 9620;

    // Analytics and workspaces
    public const int CollectionAnalyticsDashboard = 9630;
    public const int CollectionExplorer = 9640;
    /// <summary>
    /// FieldCollectingSessions is 9650, and its five tabs take 9651 to 9655, each one more than the
    /// last. Other windows in this block follow the same window-plus-one pattern.
    /// </summary>
    public const int FieldCollectingSessions = 9650;
    public const int FieldCollectingSessionTab = 9651;
    public const int FieldCollectingSiteGeologyTab = 9652;
    public const int FieldCollectingSpecimensTab = 9653;
    public const int FieldCollectingMediaTab = 9654;
    public const int FieldCollectingChecklistTab = 9655;
    /// <summary>
    /// The six key-builder tab ids take 9660 to 9665. Unlike the 9650 window, none of them is at
    /// the round value, so 9660 itself belongs to the first tab.
    /// </summary>
    public const int TaxonKeyBuilderAgeTab = 9660;
    public const int TaxonKeyBuilderRegionTab = 9661;
    public const int TaxonKeyBuilderStratigraphyTab = 9662;
    public const int TaxonKeyBuilderOutputOptionsTab = 9663;
    public const int TaxonKeyBuilderHelpTab = 9664;
    public const int TaxonKeyBuilderQuestionsAnswersTab = 9665;
    /// <summary>
    /// The backup window is 9670 and its three tabs are 9671 to 9673. This is separate from the
    /// Backup and Recovery topics in the 8000 range.
    /// </summary>
    public const int BackupRestoreManager = 9670;
    public const int BackupRestoreBackupTab = 9671;
    public const int BackupRestoreRestoreTab = 9672;
    public const int BackupRestoreHistoryTab = 9673;
    public const int UserAdministration = 9680;
    public const int StorageLocations = 9681;
    public const int LegacyStorageMigration = 9682;
    public const int ExhibitionWorkspaceOverviewTab = 9690;
    public const int ExhibitionWorkspaceSpecimensTab = 9691;
    public const int ExhibitionWorkspaceChecklistTab = 9692;
    public const int CollectionAnalyticsOverviewTab = 9700;
    public const int CollectionAnalyticsTaxonomyTab = 9701;
    public const int CollectionAnalyticsGeologyLocalityTab = 9702;
    public const int CollectionAnalyticsHealthIssuesTab = 9703;
    public const int SpecimenImagesCatalogueOptions = 9710;
    /// <summary>
    /// 9720 to 9730 run in steps of one with no gaps. The next id, GraphicalCollection, jumps to
    /// 9735, and its four tabs follow at 9736 to 9739.
    /// </summary>
    public const int TrialAndActivation = 9720;
    public const int UserSignIn = 9721;
    public const int UserAccountEditor = 9722;
    public const int FossilForumSupportPage = 9723;
    public const int CollectionFileLocations = 9724;
    public const int FileLocationEditor = 9725;
    public const int FileLocationDiscovery = 9726;
    public const int CollectionAnalyticsRecordList = 9727;
    public const int DrawingModificationHistory = 9728;
    public const int ExhibitionSpecimenPicker = 9729;
    public const int TaxonomicAssignmentEditor = 9730;
    public const int GraphicalCollection = 9735;
    public const int GraphicalCollectionTaxonomyTab = 9736;
    public const int GraphicalCollectionGeologicalTimeTab = 9737;
    public const int GraphicalCollectionStratigraphyTab = 9738;
    public const int GraphicalCollectionLocalitiesTab = 9739;
    /// <summary>
    /// Location tracking and inventory take consecutive values from 9740 to 9757, then 9760 to
    /// 9772. 9758 and 9759 are left unused between the two runs.
    /// </summary>
    public const int CollectionLocationTracking = 9740;
    public const int CollectionLocationManager = 9741;
    public const int CollectionLocationEditor = 9742;
    public const int SpecimenLocationMovement = 9743;
    public const int SpecimenLocationHistory = 9744;
    public const int LoanManagement = 9745;
    public const int CollectionReorganization = 9746;
    public const int QrBarcodeLabels = 9747;
    public const int QrStickerPrinting = 9748;
    public const int PcCameraSpecimenSearch = 9749;
    public const int ScanSpecimenToLocation = 9750;
    public const int LocationAudit = 9751;
    public const int LocationAuditHistory = 9752;
    public const int LocationAnalytics = 9753;
    public const int PhoneScannerPairing = 9754;
    public const int PhoneScannerFindSpecimen = 9755;
    public const int LocationTrackingMode = 9756;
    public const int SelectHomeLocation = 9757;
    public const int InventorySystem = 9760;
    public const int InventoryManager = 9761;
    public const int NewInventory = 9762;
    public const int InventorySession = 9763;
    public const int LocationInventory = 9764;
    public const int InventoryQrBarcodeScanning = 9765;
    public const int RecordObservedInventorySpecimen = 9766;
    public const int InventoryExceptionResolution = 9767;
    public const int SpecimenInventoryHistory = 9768;
    public const int InventoryReports = 9769;
    public const int InventoryTeam = 9770;
    public const int InventoryCycleSchedules = 9771;
    public const int InstitutionalInventoryAnalytics = 9772;
    /// <summary>
    /// CollectionMatrix is 9780, but its filters and drill-down ids (9781, 9782) are declared
    /// further down, and WorkDashboard (9783) is on the last line of the class.
    /// </summary>
    public const int CollectionMatrix = 9780;
    public const int SpecimenQrMobileAccess = 9930;
    public const int NewCollectionWizard = 9940;
    public const int NewCollectionWizardCollectionPage = 9941;
    public const int NewCollectionWizardSitesPage = 9942;
    public const int NewCollectionWizardProfilesPage = 9943;
    public const int NewCollectionWizardReviewPage = 9944;
    public const int PbdbProfileBuilder = 9950;
    public const int PbdbProfileBuilderLocation = 9951;
    public const int PbdbProfileBuilderFiltersPreview = 9952;
    public const int PbdbAutomaticProfileGeneration = 9953;
    public const int CollectionStructureManager = 9960;
    public const int CollectionStructureSiteAssignments = 9961;
    public const int CollectionStructureProfiles = 9962;
    public const int CollectionStructureArchiveRestore = 9963;
    public const int SafeRestructuring = 9970;
    public const int SafeRestructuringProfileMigration = 9971;
    public const int SafeRestructuringSiteDefaults = 9972;
    public const int SafeRestructuringAudit = 9973;
    public const int SafeRestructuringLegacyMatching = 9974;
    public const int SafeRestructuringTransactionBackup = 9975;
    /// <summary>
    /// 9980 to 9982 are declared here, before the 9900 to 9918 run below. Numeric order and source
    /// order differ within this block.
    /// </summary>
    public const int PbdbProfileGenerationProgress = 9980;
    public const int SpecimenWorkItems = 9981;
    public const int EditWorkItem = 9982;
    public const int SpecimenStructure = 9900;
    public const int IdentificationHistory = 9910;
    public const int TaxonomyImpactPreview = 9911;
    public const int TypeSpecimenInformation = 9912;
    public const int AdvancedGeoreferenceMetadata = 9913;
    public const int VerbatimOriginalLabelInformation = 9914;
    public const int DarwinCoreReadiness = 9915;
    public const int DarwinCoreExport = 9916;
    public const int DarwinCoreArchive = 9917;
    /// <summary>
    /// These two names share the value 9918, so code that compares an int id sees them as one
    /// topic. They cannot both appear as case labels in the same switch statement, because C#
    /// rejects duplicate case values.
    /// </summary>
    public const int InstitutionalDarwinCorePublishing = 9918;
    public const int InstitutionalPublishingDarwinCoreDataPackage = 9918;
    public const int CollectionMatrixFilters = 9781;
    public const int CollectionMatrixDrillDown = 9782;
    /// <summary>
    /// The data quality and policy ids fill 9790 to 9799, the last ten values before the Options
    /// block begins at 9800.
    /// </summary>
    public const int AdvancedDataQualityRules = 9790;
    public const int DataQualityRuleEditor = 9791;
    public const int DataQualityRuleTemplates = 9792;
    public const int DataQualityRuleTestResults = 9793;
    public const int DataQualityExceptionReason = 9794;
    public const int DataQualityExceptionManager = 9795;
    public const int InstitutionalDataQualityPolicy = 9796;
    public const int InstitutionalPolicyScope = 9797;
    public const int InstitutionalPolicyAudit = 9798;
    public const int InstitutionalPolicyCompliance = 9799;
    /// <summary>
    /// The import and migration ids run from 9920 to 9928, just below SpecimenQrMobileAccess at
    /// 9930, which is declared earlier in the class.
    /// </summary>
    public const int FileMakerImport = 9920;
    public const int FileMakerAdvancedMigration = 9921;
    public const int FileMakerXmlMigration = 9922;
    public const int FileMakerServerIntegration = 9923;
    public const int MicrosoftAccessImport = 9924;
    public const int MicrosoftAccessAdvancedMigration = 9925;
    public const int MicrosoftAccessRelationalMigration = 9926;
    public const int MicrosoftAccessMigrationProjects = 9927;
    public const int TriloBaseImport = 9928;

    /// <summary>
    /// Options ids run from 9800 to 9856 in steps of one. Many mirror a Specimens topic by name,
    /// for example OptionsProvenance at 9848 against Provenance at 4110, so a section's editing
    /// topic and its options topic are looked up by two separate values.
    /// </summary>
    public const int OptionsAppearance = 9800;
    public const int OptionsCalteMex = 9801;
    public const int OptionsCalteMexGeneral = 9802;
    public const int OptionsCalteMexDropdowns = 9803;
    public const int OptionsUserControlPanels = 9804;
    public const int OptionsTitleBars = 9805;
    public const int OptionsImageSelection = 9806;
    public const int OptionsImageSelectionMagnifier = 9807;
    public const int OptionsImageSelectionScaleBar = 9808;
    public const int OptionsImageSelectionSlideshow = 9809;
    public const int OptionsImageSelectionFileSelection = 9810;
    public const int OptionsImageSelectionAppearance = 9811;
    public const int OptionsImageSelectionHoverBehavior = 9812;
    public const int OptionsScientificClassification = 9813;
    public const int OptionsScientificClassificationAppearance = 9814;
    public const int OptionsScientificClassificationToolTip = 9815;
    public const int OptionsRecordIdentity = 9816;
    public const int OptionsRecordIdentityAppearance = 9817;
    public const int OptionsFormationDrawing = 9818;
    public const int OptionsAcquisitionDetails = 9819;
    public const int OptionsLabelAvery5267 = 9820;
    public const int OptionsGpsForm = 9821;
    public const int OptionsCatalogueMetadata = 9822;
    public const int OptionsEstimatedMonetaryValue = 9823;
    public const int OptionsObservedLithology = 9824;
    public const int OptionsTaxonomicIdentification = 9825;
    public const int OptionsPhysicalDescriptionGroup = 9826;
    public const int OptionsPhysicalDescription = 9827;
    public const int OptionsTaphonomySummary = 9828;
    public const int OptionsTaphonomyPreservation = 9829;
    public const int OptionsPreparation = 9830;
    public const int OptionsMatrixDescription1 = 9831;
    public const int OptionsMatrixDescription2 = 9832;
    public const int OptionsPaleoecologicalInterpretation = 9833;
    public const int OptionsLithostratigraphic = 9834;
    public const int OptionsGeologicalAge = 9835;
    public const int OptionsMatrixSupport = 9836;
    public const int OptionsConservationState = 9837;
    public const int OptionsConservationRecommendations = 9838;
    public const int OptionsConditionMonitoring = 9839;
    public const int OptionsHandlingAndTransport = 9840;
    public const int OptionsArticleOrBookReferences = 9841;
    public const int OptionsWebsiteOrLocaldocReferences = 9842;
    public const int OptionsPublicExhibitLabel = 9843;
    public const int OptionsChildrenExhibitLabel = 9844;
    public const int OptionsMuseumExibition = 9845;
    public const int OptionsScientificValue = 9846;
    public const int OptionsDrawingColoring = 9847;
    public const int OptionsProvenance = 9848;
    public const int OptionsSiteVisit = 9849;
    public const int OptionsTooltip = 9850;
    public const int OptionsLargeTooltipDescriptions = 9851;
    public const int OptionsRecovery = 9852;
    public const int OptionsStorageLocations = 9853;
    public const int OptionsFileLocations = 9854;
    /// <summary>
    /// OptionsHiddenSettings (9855) and OptionsSitePanelOrder (9856) are the highest values in the
    /// Options block. The next value, 9857, is not declared anywhere in the class.
    /// </summary>
    public const int OptionsHiddenSettings = 9855;
    public const int OptionsSitePanelOrder = 9856;
    /// <summary>
    /// WorkDashboard takes 9783, the next value after CollectionMatrixDrillDown (9782), even though
    /// it is declared after the whole Options block.
    /// </summary>
    public const int WorkDashboard = 9783;
}
