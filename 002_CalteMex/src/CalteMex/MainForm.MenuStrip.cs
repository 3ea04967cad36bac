/*
 * Builds the main window's menu bar in one method, BuildMenuStrip, and returns it without
 * attaching it to the form. Every command's Click goes to a method on a single AsyncStateHolder
 * whose Owner is this form. Many items are also kept in _mi fields of MainForm and tied to a
 * CalteMexFeature through FeatureUiManager.MarkMenuItem. Helpers that fill submenus
 * (RebuildCollectionMenu, BuildSortMenu, RebuildSectionsMenu, PopulateResourcesMenu) run only
 * after their parent item exists. The Administration submenu is added only when
 * CalteMexSession.IsAdministrator is true at build time, and the comparison scroll host is
 * prepared first and placed last on the strip.
 */
using CalteMex.Licensing;
using CalteMex.Security;
using CalteMex.UI;
using System.Drawing.Drawing2D;
using System.IO.Compression;



using System.Windows.Forms;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        // ----------------
        // MENU
        // ----------------
        private MenuStrip BuildMenuStrip()
        {

            // A new MenuStrip and new items are created on every call. The strip is returned, and
            // adding it to the form is left to the caller. Each _mi field assigned here is
            // overwritten on every call, so after a second call those fields point at the new
            // strip's items and no longer at the old ones.
            MenuStrip menu = new MenuStrip();
            // Each command is joined to the handler in AsyncStateHolder that does what its text says.
            AsyncStateHolder handlers = new AsyncStateHolder { Owner = this };
            // Runs before any item is built. The strip's last item, _comparisonScrollHost, is
            // added by the final AddRange, and UpdateComparisonScrollVisibility(null) is called
            // only after that, so both come after this call.
            InitializeComparisonScrollControl();

            // The ampersand marks the mnemonic letter, so Alt+F opens this menu. The same holds
            // for &Collection, &Search, &View, &Tools, &Resources, &Window and &Help on the strip.
            ToolStripMenuItem mnuFile = new ToolStripMenuItem("&File");

            // The (text, image, onClick) constructor subscribes the handler to Click, and
            // RenderGlyph supplies the Image built from the "+" symbol. Ctrl+N raises the same
            // Click from the keyboard.
            _miNewRecordMenu = new ToolStripMenuItem(
                "New specimen record...",
                RenderGlyph("+"),
                handlers.RefreshCatalog)
            {
                ShortcutKeys = Keys.Control | Keys.N,
                ShowShortcutKeys = true
            };

            // CreateMenuCommand takes an identifier string, the display text, a glyph string or
            // null, and the Click handler. It returns the item, so shortcut keys and feature marks
            // are set on it afterwards.
            _miAddFromExistingMenu = CreateMenuCommand(
                "NewFromSelected",
                "New specimen from this one...",
                "+",
                handlers.ResetWorkspace);
            // Ctrl+Shift+N is a different key combination from the Ctrl+N on New specimen record,
            // so the two commands do not compete for one shortcut.
            _miAddFromExistingMenu.ShortcutKeys = Keys.Control | Keys.Shift | Keys.N;
            _miAddFromExistingMenu.ShowShortcutKeys = true;

            // The export command is added to the Export / Share submenu, not directly to File. Its
            // Ctrl+E shortcut still belongs to this item.
            _miExportWordMenu = CreateMenuCommand(
                "ExportWord",
                "Export selected to Word...",
                "⇩",
                handlers.OpenAzPanel);
            _miExportWordMenu.ShortcutKeys = Keys.Control | Keys.E;
            _miExportWordMenu.ShowShortcutKeys = true;

            // Readiness is created before the three export items but is added to Export / Share
            // after them. The order of the Add calls, not the order of creation, decides where an
            // item appears.
            _miDarwinCoreReadinessMenu = CreateMenuCommand(
                "DarwinCoreReadiness",
                "Darwin Core readiness...",
                "Dc",
                handlers.OpenDarwinCoreReadiness);
            // MarkMenuItem links the item to exactly one CalteMexFeature value. What that link
            // changes on screen is decided inside FeatureUiManager and is not set here.
            FeatureUiManager.MarkMenuItem(_miDarwinCoreReadinessMenu, CalteMexFeature.DarwinCoreReadiness);

            _miDarwinCoreExportMenu = CreateMenuCommand(
                "DarwinCoreExport",
                "Export Darwin Core...",
                "Dc",
                handlers.ExportDarwinCore);
            FeatureUiManager.MarkMenuItem(_miDarwinCoreExportMenu, CalteMexFeature.DarwinCoreExport);

            // The archive and publishing commands follow the same create-then-mark pattern, each
            // with its own CalteMexFeature value.
            _miDarwinCoreArchiveMenu = CreateMenuCommand(
                "DarwinCoreArchive",
                "Export Darwin Core Archive (DwC-A)...",
                "Da",
                handlers.ArchiveDarwinCore);
            FeatureUiManager.MarkMenuItem(_miDarwinCoreArchiveMenu, CalteMexFeature.DarwinCoreArchive);

            _miInstitutionalDarwinCorePublishingMenu = CreateMenuCommand(
                "InstitutionalDarwinCorePublishing",
                "Institutional Publishing / DwC Data Package...",
                "Dp",
                handlers.PublishDarwinCore);
            FeatureUiManager.MarkMenuItem(_miInstitutionalDarwinCorePublishingMenu, CalteMexFeature.InstitutionalDarwinCorePublishing);

            // This item has the id "Catalogue" and sits among the Darwin Core commands, but unlike
            // them it gets no feature mark.
            _miBuildCompositeMenu = CreateMenuCommand(
                "Catalogue",
                "Create Specimen Images Catalogue...",
                "▦",
                handlers.ShowSummaryPanel);

            // Send to Fossils Mobile ends up after the separator in Export / Share, so it is
            // visually set apart from the file exports.
            _miSendToMobileMenu = CreateMenuCommand(
               "SendMobile",
               "Send selected to Fossils Mobile...",
               "⇢",
               handlers.LoadDataAsync);
            FeatureUiManager.MarkMenuItem(_miSendToMobileMenu, CalteMexFeature.FossilsMobileTransfer);

            // Print labels lives in the Print submenu rather than in Export / Share, and Ctrl+P
            // raises its Click.
            _miPrintLabelMenu = CreateMenuCommand(
                "PrintLabels",
                "Print specimen labels...",
                "P",
                handlers.ShowBpPanel);
            _miPrintLabelMenu.ShortcutKeys = Keys.Control | Keys.P;
            _miPrintLabelMenu.ShowShortcutKeys = true;

            // OpenJson, Reveal and CopyPath pass null as the glyph and get no image. Delete passes
            // "×".
            _miOpenJsonMenu = CreateMenuCommand(
                "OpenJson",
                "Open selected JSON",
                null,
                handlers.ShowBpDetails);
            _miRevealMenu = CreateMenuCommand(
                "Reveal",
                "Show in Explorer",
                null,
                handlers.ShowBwPanel);
            _miCopyPathMenu = CreateMenuCommand(
                "CopyPath",
                "Copy selected path",
                null,
                handlers.OpenBxView);
            // Delete is placed near the bottom of File, between separators and just above Exit,
            // apart from the other record commands.
            _miDeleteRecordMenu = CreateMenuCommand(
                "Delete",
                "Delete selected record(s)",
                "×",
                handlers.OpenBlView);

            // This submenu's text has no ampersand, so it has no mnemonic. It ends up with six
            // commands, a separator, then Send to Fossils Mobile.
            ToolStripMenuItem mnuExport = new ToolStripMenuItem("Export / Share");
            mnuExport.DropDownItems.Add(_miExportWordMenu);
            mnuExport.DropDownItems.Add(_miDarwinCoreExportMenu);
            mnuExport.DropDownItems.Add(_miDarwinCoreArchiveMenu);
            mnuExport.DropDownItems.Add(_miInstitutionalDarwinCorePublishingMenu);
            mnuExport.DropDownItems.Add(_miDarwinCoreReadinessMenu);
            mnuExport.DropDownItems.Add(_miBuildCompositeMenu);
            mnuExport.DropDownItems.Add(new ToolStripSeparator());
            mnuExport.DropDownItems.Add(_miSendToMobileMenu);

            // _miPrintRoot is kept in a field. The QR sticker and label library items are locals,
            // so after this method they can be reached only through its DropDownItems.
            _miPrintRoot = new ToolStripMenuItem("Print");
            _miPrintRoot.DropDownItems.Add(_miPrintLabelMenu);
            // This is one of four items tagged QrBarcodeTracking in this method. The others are
            // Find specimen by QR / Barcode, Scan Specimen → Scan Location and Phone Scanner, so
            // all four share one feature mark.
            ToolStripMenuItem miPrintQrStickers = new ToolStripMenuItem("Print QR specimen stickers...", RenderGlyph("▣"), handlers.OpenBoView);
            FeatureUiManager.MarkMenuItem(miPrintQrStickers, CalteMexFeature.QrBarcodeTracking);
            _miPrintRoot.DropDownItems.Add(miPrintQrStickers);
            ToolStripMenuItem miLabelLibrary = new ToolStripMenuItem("Label Library / Avery Catalogue...", RenderGlyph("▦"), handlers.OpenAdvancedLabels);
            FeatureUiManager.MarkMenuItem(miLabelLibrary, CalteMexFeature.AdvancedLabels);
            _miPrintRoot.DropDownItems.Add(miLabelLibrary);

            // File is assembled in this order: new record, new from selected, Import, Export /
            // Share, Print, the three path commands, Delete and Exit, with separators between the
            // groups.
            mnuFile.DropDownItems.Add(_miNewRecordMenu);
            mnuFile.DropDownItems.Add(_miAddFromExistingMenu);
            mnuFile.DropDownItems.Add(new ToolStripSeparator());
            // Import gets four commands. Each one is built with the same three steps: constructor
            // with handler, a wrapped tooltip, then MarkMenuItem with its own feature.
            ToolStripMenuItem mnuImport = new ToolStripMenuItem("Import");

            // Every tooltip in this method passes 72 to ToolTipTextFormatter.Wrap, so all wrapped
            // tooltips share the same width value.
            ToolStripMenuItem miImportFileMaker =
                new ToolStripMenuItem(
                    "Advanced FileMaker Migration (Files / Server)...",
                    RenderGlyph("⇩"),
                    handlers.ImportFromFileMaker)
                {
                    ToolTipText = ToolTipTextFormatter.Wrap(
                        "Import FileMaker CSV/TSV/XLSX exports in PRO/Institutional, plus XML and direct FileMaker Server migration in Institutional.",
                        72)
                };

            FeatureUiManager.MarkMenuItem(
                miImportFileMaker,
                CalteMexFeature.FileMakerImport);

            mnuImport.DropDownItems.Add(miImportFileMaker);

            ToolStripMenuItem miImportAccess =
                new ToolStripMenuItem(
                    "Advanced Microsoft Access Migration (.accdb / .mdb)...",
                    RenderGlyph("⇩"),
                    handlers.ImportFromMicrosoftAccess)
                {
                    ToolTipText = ToolTipTextFormatter.Wrap(
                        "Advanced Microsoft Access migration in PRO/Institutional, plus relational multi-table reconstruction in Institutional.",
                        72)
                };

            FeatureUiManager.MarkMenuItem(
                miImportAccess,
                CalteMexFeature.MicrosoftAccessImport);

            mnuImport.DropDownItems.Add(miImportAccess);

            // The plain TriloBase import and the full relational migration below are separate
            // items with separate handlers and separate CalteMexFeature values.
            ToolStripMenuItem miImportTriloBase =
                new ToolStripMenuItem(
                    "TriloBase Fossil Import (.fdb)...",
                    RenderGlyph("⇩"),
                    handlers.ImportFromTriloBase)
                {
                    ToolTipText = ToolTipTextFormatter.Wrap(
                        "Import native TriloBase fossils with Sites, Storage, Images and Bibliography using schema detection, mapping, validation, duplicate protection and legacy-ID traceability.",
                        72)
                };

            FeatureUiManager.MarkMenuItem(
                miImportTriloBase,
                CalteMexFeature.TriloBaseImport);

            mnuImport.DropDownItems.Add(miImportTriloBase);

            ToolStripMenuItem miImportTriloBaseFull =
                new ToolStripMenuItem(
                    "Full Relational TriloBase Migration (Institutional)...",
                    RenderGlyph("⇩"),
                    handlers.MigrateTriloBaseRelational)
                {
                    ToolTipText = ToolTipTextFormatter.Wrap(
                        "Institutional full relational TriloBase migration with Groups, complete image preservation, source lineage, fingerprints and audited run history.",
                        72)
                };

            FeatureUiManager.MarkMenuItem(
                miImportTriloBaseFull,
                CalteMexFeature.TriloBaseFullRelationalMigration);

            mnuImport.DropDownItems.Add(miImportTriloBaseFull);

            // Import is added to File only after all four of its commands are in place.
            mnuFile.DropDownItems.Add(mnuImport);
            mnuFile.DropDownItems.Add(new ToolStripSeparator());
            mnuFile.DropDownItems.Add(mnuExport);
            mnuFile.DropDownItems.Add(_miPrintRoot);
            mnuFile.DropDownItems.Add(new ToolStripSeparator());
            mnuFile.DropDownItems.Add(_miOpenJsonMenu);
            mnuFile.DropDownItems.Add(_miRevealMenu);
            mnuFile.DropDownItems.Add(_miCopyPathMenu);
            mnuFile.DropDownItems.Add(new ToolStripSeparator());
            mnuFile.DropDownItems.Add(_miDeleteRecordMenu);
            mnuFile.DropDownItems.Add(new ToolStripSeparator());
            // Close() on the main form raises FormClosing, so a handler there can still cancel the
            // exit.
            mnuFile.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (_, __) => Close()));

            // The Collection menu text has no glyph. Its children mix field-held items and one
            // local, the Backup && Restore submenu.
            ToolStripMenuItem mnuCollection = new ToolStripMenuItem("&Collection");
            _miSelectCollection = new ToolStripMenuItem("Select collection");
            // DropDownOpening fires each time the submenu is about to open, so this handler runs
            // on every open, not once at build time.
            _miSelectCollection.DropDownOpening += handlers.OpenStorageIndex;
            // Called after the new _miSelectCollection is assigned and its DropDownOpening handler
            // attached, so anything it reads from that field is the item created here.
            RebuildCollectionMenu();
            // The wizard, modify and structure manager items carry wrapped tooltips. Collection
            // Manager has none.
            _miNewCollectionWizard = new ToolStripMenuItem("New Collection Wizard...", RenderGlyph("✦"), handlers.OpenAiView) { ToolTipText = ToolTipTextFormatter.Wrap("Create a new collection, its initial sites, and reusable Dropdown, Geology, and Taxonomy profiles in one guided workflow.", 72) };
            _miModifyCollection = new ToolStripMenuItem("Modify Collection...", RenderGlyph("✎"), handlers.OpenAjView) { ToolTipText = ToolTipTextFormatter.Wrap("Modify the active collection in a guided workflow: edit Sites and formations, refine or refresh PBDB profiles, rename profiles, and review all changes before Apply.", 72) };
            _miCollectionManager = new ToolStripMenuItem("Collection Manager...", RenderGlyph("▣"), handlers.OpenAkView);
            _miCollectionStructureManager = new ToolStripMenuItem("Collection Structure Manager...", RenderGlyph("⌘"), handlers.OpenAlternateView) { ToolTipText = ToolTipTextFormatter.Wrap("View and maintain the active collection hierarchy: sites, Dropdown/Geology/Taxonomy profile assignments, shared profile usage, PBDB setup, and archived structure items.", 72) };


            // With CheckOnClick off, a click does not flip Checked by itself. The Click handlers
            // below call ApplyApplicationMode instead. Specimens starts checked and Sites
            // unchecked, so exactly one of the pair is checked at start.
            _miModeSpecimens = new ToolStripMenuItem("Specimens"){CheckOnClick=false, Checked=true, ToolTipText = ToolTipTextFormatter.Wrap("Show the specimen records in the active Collection. Use this view to create, open, search, compare, print, and export fossils.", 72)};
            _miModeSites = new ToolStripMenuItem("Sites"){CheckOnClick=false, Checked=false, ToolTipText = ToolTipTextFormatter.Wrap("Show collecting Site records in the active Collection. Use Sites to maintain locality, geology, maps, images, visits, and profile assignments shared by specimens.", 72)};
            // These handlers are attached with += after construction. They use the same Click
            // event that the onClick constructor argument uses for the other items.
            _miModeSpecimens.Click += handlers.ShowSpecimensList;
            _miModeSites.Click += handlers.ShowSitesList;
            // Enabled is already true for a new ToolStripMenuItem, so setting it on this item and
            // on Reset index view keeps the default.
            _miSearchRepository = new ToolStripMenuItem("Filter by collection subfolder...", null, handlers.OpenBxPanel);
            // F5 is bound as a real ShortcutKeys value, so pressing it raises this item's Click.
            _miResetIndex = new ToolStripMenuItem("Reset index view", null, handlers.OpenAePanel) { ShortcutKeys = Keys.F5, ShowShortcutKeys = true, Enabled = true };
            _miSearchRepository.Enabled = true;
            // BuildSortMenu runs right after _miSortRoot is assigned, so the sort submenu root
            // exists before it is filled.
            _miSortRoot = new ToolStripMenuItem("Sort index");
            BuildSortMenu();
            _miBackupCollection = new ToolStripMenuItem("Backup current collection...", RenderGlyph("↑"), handlers.OpenAlPanel);
            _miRestoreCollection = new ToolStripMenuItem("Restore collection...", RenderGlyph("↓"), handlers.OpenAmPanel);
            // A doubled ampersand shows as one literal "&" rather than marking a mnemonic, so the
            // text reads Backup & Restore. Collection Analytics && Health and Location Analytics
            // && Health work the same way.
            ToolStripMenuItem miBackupRestore = new ToolStripMenuItem("Backup && Restore");
            miBackupRestore.DropDownItems.Add(_miBackupCollection);
            miBackupRestore.DropDownItems.Add(_miRestoreCollection);

            // Specimens and Sites sit together between separators, after the five collection
            // commands and before the index commands.
            mnuCollection.DropDownItems.Add(_miSelectCollection);
            mnuCollection.DropDownItems.Add(_miNewCollectionWizard);
            mnuCollection.DropDownItems.Add(_miModifyCollection);
            mnuCollection.DropDownItems.Add(_miCollectionManager);
            mnuCollection.DropDownItems.Add(_miCollectionStructureManager);
            mnuCollection.DropDownItems.Add(new ToolStripSeparator());
            mnuCollection.DropDownItems.Add(_miModeSpecimens);
            mnuCollection.DropDownItems.Add(_miModeSites);
            mnuCollection.DropDownItems.Add(new ToolStripSeparator());
            mnuCollection.DropDownItems.Add(_miSearchRepository);
            mnuCollection.DropDownItems.Add(_miSortRoot);
            mnuCollection.DropDownItems.Add(_miResetIndex);
            mnuCollection.DropDownItems.Add(new ToolStripSeparator());
            mnuCollection.DropDownItems.Add(miBackupRestore);

            ToolStripMenuItem mnuSearch = new ToolStripMenuItem("&Search");
            // Search collection is a local tied to AdvancedSearch. Ctrl+F raises its Click.
            ToolStripMenuItem miSearchCollection = new ToolStripMenuItem("Search collection...", RenderGlyph("⌕"), handlers.ToggleRecordFilters)
            {
                ShortcutKeys = Keys.Control | Keys.F,
                ShowShortcutKeys = true
            };
            FeatureUiManager.MarkMenuItem(miSearchCollection, CalteMexFeature.AdvancedSearch);
            // Full-text search is kept in a field, while the other two Search commands are locals.
            _miSearchEngine = new ToolStripMenuItem("Full-text search...", null, handlers.OpenAeDetail);
            // Ctrl+Shift+Q raises this item's Click. The tooltip describes a camera scan, and the
            // item is marked with QrBarcodeTracking.
            ToolStripMenuItem miFindByBarcode = new ToolStripMenuItem("Find specimen by QR / Barcode (Camera)...", RenderGlyph("▣"), handlers.OpenQrBarcodeTracking)
            {
                ShortcutKeys = Keys.Control | Keys.Shift | Keys.Q,
                ShowShortcutKeys = true,
                ToolTipText = ToolTipTextFormatter.Wrap("Use the laptop/PC camera to scan a CalteMex specimen QR code or barcode and open the matching specimen.", 72)
            };
            FeatureUiManager.MarkMenuItem(miFindByBarcode, CalteMexFeature.QrBarcodeTracking);
            mnuSearch.DropDownItems.Add(miSearchCollection);
            mnuSearch.DropDownItems.Add(_miSearchEngine);
            mnuSearch.DropDownItems.Add(new ToolStripSeparator());
            mnuSearch.DropDownItems.Add(miFindByBarcode);

            ToolStripMenuItem mnuView = new ToolStripMenuItem("&View");
            // RebuildSectionsMenu is called right after _miSectionsRoot is created, so the Profile
            // submenu root exists before it is filled.
            _miSectionsRoot = new ToolStripMenuItem("Profile");
            RebuildSectionsMenu();
            // Choose theme and Create or edit themes are both placed under the Appearance submenu,
            // which has no handler of its own.
            _miThemeSelector = new ToolStripMenuItem("Choose theme...", null, handlers.OpenBjView)
            {
                ToolTipText = ToolTipTextFormatter.Wrap("Browse CalteMex themes visually and preview them before applying one.", 72)
            };
            _miThemeDesigner = new ToolStripMenuItem("Create or edit themes...", null, handlers.OpenBkView)
            {
                ToolTipText = ToolTipTextFormatter.Wrap("Create a custom theme or edit one of your existing themes.", 72)
            };
            ToolStripMenuItem miAppearance = new ToolStripMenuItem("Appearance");
            miAppearance.DropDownItems.Add(_miThemeSelector);
            miAppearance.DropDownItems.Add(_miThemeDesigner);
            // The classification view is kept in a field. Map, gallery and the other View commands
            // below are locals reachable only through the View menu.
            _miClassificationViewMenu = new ToolStripMenuItem("Classification view", null, handlers.OpenBwDialog);
            ToolStripMenuItem miMap = new ToolStripMenuItem("Collection map...", null, handlers.OpenYView);
            ToolStripMenuItem miGallery = new ToolStripMenuItem("Mosaic gallery...", null, handlers.OpenBkDialog);
            ToolStripMenuItem miExplorer = new ToolStripMenuItem("Collection Explorer...", RenderGlyph("▦"), handlers.OpenVView) { ToolTipText = ToolTipTextFormatter.Wrap("Browse the collection visually by taxonomy, geological time, formation, locality, site, or acquisition year.", 72) };
            ToolStripMenuItem miMatrix = new ToolStripMenuItem("Collection Matrix...", RenderGlyph("▦"), handlers.OpenCollectionMatrix) { ToolTipText = ToolTipTextFormatter.Wrap("Compare geological and taxonomic dimensions in a two-way specimen-count matrix.", 72) };
            ToolStripMenuItem miSpecimenStructure = new ToolStripMenuItem("Specimen Structure Manager...", RenderGlyph("≡"), handlers.OpenSpecimenStructure) { ToolTipText = ToolTipTextFormatter.Wrap("Browse and maintain main/sub-specimen hierarchies, bulk-create components, move components, and audit hierarchy integrity.", 72) };
            ToolStripMenuItem miGraphicalCollection = new ToolStripMenuItem("Graphical Collection...", RenderGlyph("◇"), handlers.ToggleSpecimenStructureView) { ToolTipText = ToolTipTextFormatter.Wrap("Explore the active collection as an interactive taxonomy, geological-time, stratigraphy, or locality tree.", 72) };
            ToolStripMenuItem miProfileWorkDashboard = new ToolStripMenuItem("Profile Work Dashboard...", RenderGlyph("▤"), handlers.OpenAoView) { ToolTipText = ToolTipTextFormatter.Wrap("Plan collection work with profile-specific priorities such as loans, exhibitions, inventory progress, imaging, preparation, conservation, and assigned work items.", 72) };
            ToolStripMenuItem miAnalytics = new ToolStripMenuItem("Collection Analytics && Health...", RenderGlyph("▥"), handlers.OpenCollectionAnalytics) { ToolTipText = ToolTipTextFormatter.Wrap("Analyze collection coverage, taxonomy, geology, provenance, and record-health issues.", 72) };
            ToolStripMenuItem miDataQualityRules = new ToolStripMenuItem("Advanced Data Quality Rules...", RenderGlyph("✓"), handlers.ToggleCollectionAnalytics) { ToolTipText = ToolTipTextFormatter.Wrap("Define non-destructive IF/THEN validation rules and review violations in Analytics & Health.", 72) };

            // The item starts visible but disabled. Nothing in this method enables it, so it stays
            // disabled until other code changes Enabled.
            _miAnatomyMorphologyMenu = new ToolStripMenuItem("Anatomy and morphology", null, handlers.OpenZView)
            {
                Visible = true,
                Enabled = false,
                ToolTipText = ToolTipTextFormatter.Wrap("Available when the selected specimen taxon has a matching reference image.", 72)
            };

            // Compare is built with CreateMenuCommand and null as the glyph, then added at the
            // bottom of View after a separator.
            _miCompareSelectedMenu = CreateMenuCommand(
                "Compare",
                "Compare selected specimens...",
                null,
                handlers.OpenKView);
            // The View feature marks are applied together here. The other View commands, such as
            // map, gallery, explorer, dashboard, classification view and anatomy, get none.
            FeatureUiManager.MarkMenuItem(miMatrix, CalteMexFeature.CollectionMatrix);
            FeatureUiManager.MarkMenuItem(miSpecimenStructure, CalteMexFeature.SpecimenStructure);
            FeatureUiManager.MarkMenuItem(miGraphicalCollection, CalteMexFeature.GraphicalCollectionExplorer);
            FeatureUiManager.MarkMenuItem(miAnalytics, CalteMexFeature.CollectionAnalytics);
            FeatureUiManager.MarkMenuItem(miDataQualityRules, CalteMexFeature.AdvancedDataQualityRules);
            FeatureUiManager.MarkMenuItem(_miCompareSelectedMenu, CalteMexFeature.CompareSpecimens);

            // View is assembled as Profile, Appearance, a separator, the ten browse and analysis
            // commands, a separator, then Compare.
            mnuView.DropDownItems.Add(_miSectionsRoot);
            mnuView.DropDownItems.Add(miAppearance);
            mnuView.DropDownItems.Add(new ToolStripSeparator());
            mnuView.DropDownItems.Add(_miClassificationViewMenu);
            mnuView.DropDownItems.Add(miMap);
            mnuView.DropDownItems.Add(miGallery);
            mnuView.DropDownItems.Add(miExplorer);
            mnuView.DropDownItems.Add(miMatrix);
            mnuView.DropDownItems.Add(miSpecimenStructure);
            mnuView.DropDownItems.Add(miGraphicalCollection);
            mnuView.DropDownItems.Add(miProfileWorkDashboard);
            mnuView.DropDownItems.Add(miAnalytics);
            mnuView.DropDownItems.Add(miDataQualityRules);
            mnuView.DropDownItems.Add(_miAnatomyMorphologyMenu);
            mnuView.DropDownItems.Add(new ToolStripSeparator());
            mnuView.DropDownItems.Add(_miCompareSelectedMenu);

            ToolStripMenuItem mnuTools = new ToolStripMenuItem("&Tools");
            // Options is created already enabled and is added at the end of Tools, after a
            // separator.
            _miOptions = new ToolStripMenuItem("Options...", RenderGlyph("⚙"), handlers.OpenBjPanel){Enabled=true,ToolTipText=ToolTipTextFormatter.Wrap("Application, panel, appearance, recovery, file-location and administrator options.",72)};
            _miTaxonomyManager = new ToolStripMenuItem("Taxonomy Manager...", null, handlers.OpenUView);
            _miTaxonKeyBuilder = new ToolStripMenuItem("Taxon Key Builder (PBDB)...", null, handlers.OpenTaxonKeyBuilder);
            _miDropdownManager = new ToolStripMenuItem("Dropdown Manager...", null, handlers.OpenBhView);
            _miGeologyManager = new ToolStripMenuItem("Geological Information Manager...", null, handlers.OpenBiView);
            _miExhibitionManager = new ToolStripMenuItem("Exhibition Manager...", null, handlers.OpenExhibitionManager);
            _miFieldSessionManager = new ToolStripMenuItem("Field Collecting Sessions...", RenderGlyph("⌖"), handlers.OpenFieldCollectingSessions) { ToolTipText = ToolTipTextFormatter.Wrap("Plan field trips, capture shared field context, and create or link specimens from a collecting session.", 72) };

            // Inventory Manager is a local marked right away. The other Data Managers items are
            // marked together further down.
            ToolStripMenuItem miInventoryManager = new ToolStripMenuItem("Inventory Manager...", RenderGlyph("✓"), handlers.ToggleDashboardPanel) { ToolTipText = ToolTipTextFormatter.Wrap("Create resumable inventory sessions with a frozen specimen baseline, manual verification, and progress tracking.", 72) };
            FeatureUiManager.MarkMenuItem(miInventoryManager, CalteMexFeature.InventoryManagement);
            // The Collection Location Manager is one of the Data Managers commands that get no
            // feature mark, along with Taxonomy, Dropdown and Geology.
            _miCollectionLocationManager = new ToolStripMenuItem(
                "Collection Location Manager...",
                RenderGlyph("⌂"),
                handlers.OpenAPView)
            {
                ToolTipText = ToolTipTextFormatter.Wrap("Create and maintain the physical Building → Room → Cabinet → Drawer → Tray hierarchy used by specimen location tracking.", 72)
            };

            _miCollectionReorganization = new ToolStripMenuItem(
                "Mass Move / Collection Reorganization...",
                RenderGlyph("⇄"),
                handlers.OpenMassCollectionReorganization)
            {
                ToolTipText = ToolTipTextFormatter.Wrap("Preview and execute grouped specimen moves, old-to-new storage mappings, and auditable collection reorganizations.", 72)
            };

            _miLocationScanMove = new ToolStripMenuItem(
                "Scan Specimen → Scan Location...",
                RenderGlyph("▣"),
                handlers.EditQrBarcodeTracking)
            {
                ToolTipText = ToolTipTextFormatter.Wrap("Use QR/barcode scanner input to identify a specimen and its destination and record an audited movement.", 72)
            };

            _miPhoneScanner = new ToolStripMenuItem(
                "Phone Scanner — Find Specimen...",
                RenderGlyph("⌁"),
                handlers.OpenQrBarcodeHistory)
            {
                ToolTipText = ToolTipTextFormatter.Wrap("Pair a phone browser over the local Wi-Fi/network, scan a CalteMex specimen QR/barcode with the phone camera, and open the matching specimen on this workstation.", 72)
            };

            // Location Analytics is created before Location Audit History but is added after it in
            // Data Managers.
            _miLocationAnalytics = new ToolStripMenuItem(
                "Location Analytics && Health...",
                RenderGlyph("▥"),
                handlers.OpenLocationAnalytics)
            {
                ToolTipText = ToolTipTextFormatter.Wrap("Review location status, overdue returns, exceptions and specimen counts by physical location.", 72)
            };

            _miLocationAuditHistory = new ToolStripMenuItem(
                "Location Audit History...",
                RenderGlyph("✓"),
                handlers.OpenLocationAudits)
            {
                ToolTipText = ToolTipTextFormatter.Wrap("Review completed physical location audits, missing specimens and unexpected finds.", 72)
            };

            // Two of these marks use QrBarcodeTracking, the feature also set on the QR sticker and
            // Find by barcode items.
            FeatureUiManager.MarkMenuItem(_miTaxonKeyBuilder, CalteMexFeature.TaxonKeyBuilder);
            FeatureUiManager.MarkMenuItem(_miExhibitionManager, CalteMexFeature.ExhibitionManager);
            FeatureUiManager.MarkMenuItem(_miFieldSessionManager, CalteMexFeature.FieldCollectingSessions);
            FeatureUiManager.MarkMenuItem(_miCollectionReorganization, CalteMexFeature.MassCollectionReorganization);
            FeatureUiManager.MarkMenuItem(_miLocationScanMove, CalteMexFeature.QrBarcodeTracking);
            FeatureUiManager.MarkMenuItem(_miPhoneScanner, CalteMexFeature.QrBarcodeTracking);
            FeatureUiManager.MarkMenuItem(_miLocationAuditHistory, CalteMexFeature.LocationAudits);
            FeatureUiManager.MarkMenuItem(_miLocationAnalytics, CalteMexFeature.InstitutionalLocationAnalytics);
            // Data Managers receives thirteen commands in the order added below. This order
            // differs from the order of creation for the audit and analytics pair.
            ToolStripMenuItem mnuDataManagers = new ToolStripMenuItem("Data Managers");
            mnuDataManagers.DropDownItems.Add(_miTaxonomyManager);
            mnuDataManagers.DropDownItems.Add(_miTaxonKeyBuilder);
            mnuDataManagers.DropDownItems.Add(_miDropdownManager);
            mnuDataManagers.DropDownItems.Add(_miGeologyManager);
            mnuDataManagers.DropDownItems.Add(_miExhibitionManager);
            mnuDataManagers.DropDownItems.Add(_miFieldSessionManager);
            mnuDataManagers.DropDownItems.Add(miInventoryManager);
            mnuDataManagers.DropDownItems.Add(_miCollectionLocationManager);
            mnuDataManagers.DropDownItems.Add(_miCollectionReorganization);
            mnuDataManagers.DropDownItems.Add(_miLocationScanMove);
            mnuDataManagers.DropDownItems.Add(_miPhoneScanner);
            mnuDataManagers.DropDownItems.Add(_miLocationAuditHistory);
            mnuDataManagers.DropDownItems.Add(_miLocationAnalytics);

            // The ledger is the only command in the Analysis submenu and is marked
            // MonetaryValueSpreadsheet.
            ToolStripMenuItem miLedger =
                new ToolStripMenuItem(
                    "Monetary Value Spreadsheet...",
                    null,
                    handlers.OpenTPanel);

            FeatureUiManager.MarkMenuItem(
                miLedger,
                CalteMexFeature.MonetaryValueSpreadsheet);

            ToolStripMenuItem mnuAnalysis =
                new ToolStripMenuItem("Analysis");

            mnuAnalysis.DropDownItems.Add(miLedger);

            // The record backup and restore commands use CreateMenuCommand, while Open Recovery
            // Center is built inline with no field and no glyph.
            _miRecordBackupMenu = CreateMenuCommand(
                "RecordBackup",
                "Create backup of selected record now",
                "↑",
                handlers.OpenBaView);

            _miRecordRestoreMenu = CreateMenuCommand(
                "RecordRestore",
                "Restore selected record version...",
                "↓",
                handlers.OpenBBView);

            ToolStripMenuItem mnuRecordHistory =
                new ToolStripMenuItem("Record History");

            mnuRecordHistory.DropDownItems.Add(_miRecordBackupMenu);
            mnuRecordHistory.DropDownItems.Add(_miRecordRestoreMenu);
            mnuRecordHistory.DropDownItems.Add(new ToolStripSeparator());
            mnuRecordHistory.DropDownItems.Add(new ToolStripMenuItem(
                "Open Recovery Center...",
                null,
                handlers.OpenBbView));

            // Tools always gets Data Managers, Analysis, Record History, a separator and Options.
            // The administration part follows only for administrators.
            mnuTools.DropDownItems.Add(mnuDataManagers);
            mnuTools.DropDownItems.Add(mnuAnalysis);
            mnuTools.DropDownItems.Add(mnuRecordHistory);
            mnuTools.DropDownItems.Add(new ToolStripSeparator());
            mnuTools.DropDownItems.Add(_miOptions);

            // CalteMexSession.IsAdministrator is read once while the strip is built. If it changes
            // later, the menu stays as built until this method runs again.
            if (CalteMexSession.IsAdministrator)
            {
                // When the check is false, none of _miAdministrationRoot, _miUserAdministration,
                // _miStorageLocations, _miBackupRestoreManager or _miStorageMigration is assigned
                // by this call. Code that uses them must allow for an unassigned or earlier value.
                _miAdministrationRoot = new ToolStripMenuItem("Administration");

                _miUserAdministration = new ToolStripMenuItem(
                    "User Administration...",
                    null,
                    handlers.OpenMultiUserAdministration)
                {
                    ToolTipText = ToolTipTextFormatter.Wrap(
                        "Add, edit, or remove CalteMex user accounts and passwords.",
                        72)
                };

                _miStorageLocations = new ToolStripMenuItem(
                    "Storage Locations...",
                    null,
                    handlers.OpenSharedStorageAdministration)
                {
                    ToolTipText = ToolTipTextFormatter.Wrap(
                        "Configure and validate shared CalteMex storage locations.",
                        72)
                };

                _miBackupRestoreManager = new ToolStripMenuItem(
                    "Backup && Restore Manager...",
                    null,
                    handlers.OpenEnvironmentBackupRestore)
                {
                    ToolTipText = ToolTipTextFormatter.Wrap(
                        "Back up the complete CalteMex environment, all or selected collections, or shared configuration/security.",
                        72)
                };

                _miStorageMigration = new ToolStripMenuItem(
                    "Legacy Storage Migration...",
                    null,
                    handlers.OpenStorageMigration)
                {
                    ToolTipText = ToolTipTextFormatter.Wrap(
                        "Review the Phase 6 non-destructive migration from older CalteMex storage layouts.",
                        72)
                };

                // Each of the four administration commands gets its own feature mark before being
                // placed in the submenu.
                FeatureUiManager.MarkMenuItem(_miUserAdministration, CalteMexFeature.MultiUserAdministration);
                FeatureUiManager.MarkMenuItem(_miStorageLocations, CalteMexFeature.SharedStorageAdministration);
                FeatureUiManager.MarkMenuItem(_miBackupRestoreManager, CalteMexFeature.EnvironmentBackupRestore);
                FeatureUiManager.MarkMenuItem(_miStorageMigration, CalteMexFeature.StorageMigration);

                _miAdministrationRoot.DropDownItems.Add(_miUserAdministration);
                _miAdministrationRoot.DropDownItems.Add(_miStorageLocations);
                _miAdministrationRoot.DropDownItems.Add(new ToolStripSeparator());
                _miAdministrationRoot.DropDownItems.Add(_miBackupRestoreManager);
                _miAdministrationRoot.DropDownItems.Add(_miStorageMigration);

                // The separator before Administration is added only inside this branch, so
                // non-administrators get no trailing separator after Options.
                mnuTools.DropDownItems.Add(new ToolStripSeparator());
                mnuTools.DropDownItems.Add(_miAdministrationRoot);
            }

            // _miAppProperties is set to null on every build, so after this method it holds no
            // menu item.
            _miAppProperties = null;

            // Resources has a mnemonic and a wrapped tooltip but no Click handler of its own.
            ToolStripMenuItem resources = new ToolStripMenuItem("&Resources") { ToolTipText = ToolTipTextFormatter.Wrap("Open useful external paleontology, taxonomy, geology, literature, community, and CalteMex resources.",72) };
            // The handler object receives the Resources item before DropDownOpening is subscribed
            // and before PopulateResourcesMenu fills it, so the item is already in place for any
            // handler that reads it.
            handlers.resources = resources;
            resources.DropDownOpening += handlers.ShowMdiWindowMenu;
            // PopulateResourcesMenu fills the submenu once at build time. ShowMdiWindowMenu is
            // then raised on every later open of the menu.
            PopulateResourcesMenu(resources);

            ToolStripMenuItem mnuWindow = new ToolStripMenuItem("&Window");
            // The Window commands arrange this form's MDI children through LayoutMdi. Close all
            // closes every document window (CloseAllDocuments); a window that refuses to close
            // stays open.
            mnuWindow.DropDownItems.AddRange(new ToolStripItem[] {
        new ToolStripMenuItem("&Cascade", null, (_, __) => LayoutMdi(MdiLayout.Cascade)),
        new ToolStripMenuItem("Tile &Horizontal", null, (_, __) => LayoutMdi(MdiLayout.TileHorizontal)),
        new ToolStripMenuItem("Tile &Vertical", null, (_, __) => LayoutMdi(MdiLayout.TileVertical)),
        new ToolStripSeparator(),
        new ToolStripMenuItem("C&lose all", null, handlers.OpenBqView)
    });

            // Help mixes field-free locals and inline items. None of its commands is stored in a
            // field or marked with a feature.
            ToolStripMenuItem mnuHelp = new ToolStripMenuItem("&Help");
            // ShortcutKeyDisplayString only sets the text shown beside the item. No ShortcutKeys
            // value is set, so F1 is not routed to this item's Click by the menu.
            ToolStripMenuItem miHelpContents = new ToolStripMenuItem("&CalteMex Help", null, handlers.OpenBrView) { ShortcutKeyDisplayString = "F1", ShowShortcutKeys = true, ToolTipText = ToolTipTextFormatter.Wrap("Open the built-in CalteMex Help viewer with Contents, Index, Search, and contextual F1 navigation.", 72) };
            ToolStripMenuItem miStarterGuide = new ToolStripMenuItem("&Starter Guide (PDF)", null, handlers.OpenBsView) { ToolTipText = ToolTipTextFormatter.Wrap("Open the printable CalteMex Starter Guide in the default PDF viewer.", 72) };
            ToolStripMenuItem miComparison = new ToolStripMenuItem("Compare Free / Pro features...", null, handlers.ShowProEditionInformation) { ToolTipText = ToolTipTextFormatter.Wrap("Compare CalteMex Free, Pro, and Institutional capabilities and open help for any feature.", 72) };
            // CalteMex Guide is a parent item without a handler. Its three reset commands are the
            // only items in it, with a separator before Reset all guidance.
            ToolStripMenuItem miGuide = new ToolStripMenuItem("CalteMex &Guide") { ToolTipText = ToolTipTextFormatter.Wrap("Manage CalteMex guided-assistance state. The reset commands are intended for testing onboarding and milestone messages.", 72) };
            miGuide.DropDownItems.Add(new ToolStripMenuItem("Reset guidance for current collection", null, handlers.OpenAuView));
            miGuide.DropDownItems.Add(new ToolStripMenuItem("Reset global guidance", null, handlers.OpenAvView));
            miGuide.DropDownItems.Add(new ToolStripSeparator());
            miGuide.DropDownItems.Add(new ToolStripMenuItem("Reset all guidance", null, handlers.OpenAvPanel));

            mnuHelp.DropDownItems.Add(miHelpContents);
            mnuHelp.DropDownItems.Add(miStarterGuide);
            mnuHelp.DropDownItems.Add(miComparison);
            mnuHelp.DropDownItems.Add(miGuide);
            mnuHelp.DropDownItems.Add(new ToolStripSeparator());
            // Registration, support bundle and update check form one group between separators, and
            // About comes last.
            mnuHelp.DropDownItems.Add(new ToolStripMenuItem("Optional FREE registration...", null, handlers.ShowFreeRegistration));
            mnuHelp.DropDownItems.Add(new ToolStripMenuItem("Create safe support bundle...", null, handlers.OpenBtView));
            mnuHelp.DropDownItems.Add(new ToolStripMenuItem("Check for signed updates...", null, handlers.RefreshAsync));
            mnuHelp.DropDownItems.Add(new ToolStripSeparator());
            mnuHelp.DropDownItems.Add(new ToolStripMenuItem("&About", null, handlers.OpenBsPanel));

            // The top-level order is fixed by this array. _comparisonScrollHost is appended after
            // Help as the final item on the strip.
            menu.Items.AddRange(new ToolStripItem[] { mnuFile, mnuCollection, mnuSearch, mnuView, mnuTools, resources, mnuWindow, mnuHelp, _comparisonScrollHost });
            // Called only after the host is on the strip, with null as its argument.
            UpdateComparisonScrollVisibility(null);
            return menu;
        }
    }
}
