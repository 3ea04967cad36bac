using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using CalteMex.Taxonomy.Descriptions;

/// <summary>
/// Main on-disk settings model for CalteMex.
///
/// Serialization shape:
/// - Nested component sections such as CalteMex, Appearance, ScreenSaver,
///   UserControlPanels, Tooltip, and Recovery are serialized as explicit objects.
/// - Internal settings are kept under `hiddenSettings`.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Controls whether major workflow forms show their first-time value explanation.
    /// </summary>
    [Category("Help & Guidance")]
    [DisplayName("Show introductions on major forms")]
    [Description("Show a short value-focused introduction near the top of major workflow forms such as Collection Explorer, Inventory Manager, Darwin Core Readiness, Collection Location Manager, and Stratigraphic Column Builder. Turn this off once you know the workflows and prefer a more compact interface.")]
    [JsonPropertyName("ShowLargeFormIntroductions")]
    public bool ShowLargeFormIntroductions { get; set; } = true;

    // ============================================================
    // AppSettings.json structure
    // CalteMex: general options and dropdowns
    // ScreenSaver: visual settings
    // UserControlPanels: main UI state
    // Tooltip: help behavior
    // hiddenSettings
    // used for internals, files, licensing
    // ============================================================
    [JsonPropertyName("CalteMex")]
    public CalteMexSettings CalteMex { get; set; } = new();

    /// <summary>
    /// Each JsonPropertyName fixes the stored key apart from the property name, so renaming a
    /// property keeps old files readable. Changing the string does not, and the section loads with
    /// its defaults.
    /// </summary>
    [JsonPropertyName("Appearance")]
    public ApplicationAppearanceSettings Appearance { get; set; } = new();

    [JsonPropertyName("ScreenSaver")]
    public ScreenSaver ScreenSaver { get; set; } = new();

    [JsonPropertyName("UserControlPanels")]
    public UserControlPanelsSettings UserControlPanels { get; set; } = new();

    [JsonPropertyName("Tooltip")]
    public TooltipSettings Tooltip { get; set; } = new();

    // Startup diagnostics use this section. The UI is only offered after unclean
    // shutdown; when enabled below, its dialog also reports healthy validation.
    [JsonPropertyName("Recovery")]
    public RecoverySettings Recovery { get; set; } = new();

    [JsonPropertyName("Guidance")]
    public GuidanceSettings Guidance { get; set; } = new();

    /// <summary>
    /// The default comes from CreateDefault rather than an empty instance. Browsable(false) hides
    /// it from the settings grid only and has no effect on serialization.
    /// </summary>
    [Browsable(false)]
    [JsonPropertyName("ExternalTaxonSearches")]
    public ExternalTaxonSearchSettings ExternalTaxonSearches { get; set; } = ExternalTaxonSearchSettings.CreateDefault();

    // The Fossils Mobile session token of the last login, saved only when it changes.
    [Browsable(false)]
    [JsonPropertyName("remember_token")]
    public string? Remembertoken { get; set; }

    // ============================================================
    // Hidden settings
    // internal app config
    // Example:
    // internal markers
    // folder paths
    // window geometry
    // ============================================================
    [JsonPropertyName("hiddenSettings")]
    public HiddenSettings hiddenSettings { get; set; } = new();
}

/// <summary>
/// Stores guided setup and optional checklist milestones. These flags are hidden
/// from the settings grid.
/// </summary>
public sealed class GuidanceSettings
{
    /// <summary>
    /// Browsable(false) only hides these from the property grid. They are still written to and read
    /// from the JSON.
    /// </summary>
    [Browsable(false)]
    [JsonPropertyName("CommonPanelControlsTourCompleted")]
    public bool CommonPanelControlsTourCompleted { get; set; }

    [Browsable(false)]
    [JsonPropertyName("CommonPanelControlsTourDismissed")]
    public bool CommonPanelControlsTourDismissed { get; set; }

    [Browsable(false)]
    [JsonPropertyName("DemoCreateCollectionPromptDismissed")]
    public bool DemoCreateCollectionPromptDismissed { get; set; }

    /// <summary>
    /// This and the lists below record collection ids as strings, one list per milestone. Each
    /// starts empty.
    /// </summary>
    [Browsable(false)]
    [JsonPropertyName("FirstSpecimenOfferCollectionIds")]
    public List<string> FirstSpecimenOfferCollectionIds { get; set; } = new();

    [Browsable(false)]
    [JsonPropertyName("FirstSpecimenWelcomeCollectionIds")]
    public List<string> FirstSpecimenWelcomeCollectionIds { get; set; } = new();

    [Browsable(false)]
    [JsonPropertyName("FirstSpecimenSavedCollectionIds")]
    public List<string> FirstSpecimenSavedCollectionIds { get; set; } = new();

    [Browsable(false)]
    [JsonPropertyName("ImageGuidanceCollectionIds")]
    public List<string> ImageGuidanceCollectionIds { get; set; } = new();

    [Browsable(false)]
    [JsonPropertyName("IdentificationGuidanceCollectionIds")]
    public List<string> IdentificationGuidanceCollectionIds { get; set; } = new();

    [Browsable(false)]
    [JsonPropertyName("ExplorerMilestoneCollectionIds")]
    public List<string> ExplorerMilestoneCollectionIds { get; set; } = new();

    [Browsable(false)]
    [JsonPropertyName("DataQualityMilestoneCollectionIds")]
    public List<string> DataQualityMilestoneCollectionIds { get; set; } = new();

    [Browsable(false)]
    [JsonPropertyName("BackupMilestoneCollectionIds")]
    public List<string> BackupMilestoneCollectionIds { get; set; } = new();

    [Browsable(false)]
    [JsonPropertyName("HundredSpecimenMilestoneCollectionIds")]
    public List<string> HundredSpecimenMilestoneCollectionIds { get; set; } = new();
}

public sealed class ApplicationAppearanceSettings
{
    /// <summary>
    /// There is no initializer, so a new instance holds the enum's zero value.
    /// </summary>
    [JsonPropertyName("Theme")]
    public CalteMex.Theming.CalteMexTheme Theme { get; set; }

    [JsonPropertyName("InitialThemeSelectionCompleted")]
    public bool InitialThemeSelectionCompleted { get; set; }

    [JsonPropertyName("InitialProfileSelectionCompleted")]
    public bool InitialProfileSelectionCompleted { get; set; }

    /// <summary>
    /// Matched against CustomThemes ids ignoring case. Normalize leaves it empty when Theme is
    /// Custom and no profile exists.
    /// </summary>
    [Browsable(false)]
    [JsonPropertyName("SelectedCustomThemeId")]
    public string SelectedCustomThemeId { get; set; } = string.Empty;

    [Browsable(false)]
    [JsonPropertyName("CustomThemes")]
    public List<CalteMex.Theming.ThemeProfile> CustomThemes { get; set; } = new();

    /// <summary>
    /// Repairs the custom-theme list in place. Afterwards the ids are unique, ignoring case, and a
    /// Custom theme selection points at an existing profile. If no profile exists, Theme is
    /// switched away from Custom.
    /// </summary>
    public void Normalize()
    {
        // A JSON null for CustomThemes becomes an empty list, so the loop and the lookups below
        // never meet a null list.
        CustomThemes ??= new();
        // Ids are compared ignoring case, so "abc" and "ABC" count as the same id.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var theme in CustomThemes)
        {
            // This runs before the duplicate check, so the check sees each id as this call leaves
            // it.
            theme.Normalize();
            // This is a loop, not an if, so a new id is tested again before it is kept. The first
            // profile with a given id keeps it and later ones get new ids. For example, ids "a",
            // "A", "b" end as "a", a new id, "b".
            while (!seen.Add(theme.Id))
            {
                // The "N" format gives 32 hex digits with no hyphens.
                theme.Id = Guid.NewGuid().ToString("N");
            }
        }

        // This applies only when Theme is Custom and no profile id matches the selection, for
        // example a stale or empty SelectedCustomThemeId.
        if (Theme == CalteMex.Theming.CalteMexTheme.Custom
            && CustomThemes.All(t => !string.Equals(t.Id, SelectedCustomThemeId, StringComparison.OrdinalIgnoreCase)))
        {
            // A stale selection falls back to the first profile in list order.
            SelectedCustomThemeId = CustomThemes.FirstOrDefault()?.Id ?? string.Empty;
            // This is reached when the list is empty, or when the first profile's id is blank.
            if (string.IsNullOrWhiteSpace(SelectedCustomThemeId))
            {
                Theme = global::App.Dialogs.ThemeCatalog.DefaultCustomTemplateTheme;
            }
        }
    }

    /// <summary>
    /// Normalize runs on every lookup, so this getter can rewrite profile ids, the selection and
    /// Theme. It returns null when no profile matches the selection.
    /// </summary>
    public CalteMex.Theming.ThemeProfile? FindSelectedCustomTheme()
    {
        Normalize();
        return CustomThemes.FirstOrDefault(t => string.Equals(t.Id, SelectedCustomThemeId, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class ScreenSaver
{
    // Minutes of idle after which the mosaic screen saver starts.
    [JsonPropertyName("idle_min_to_start_mosaic")]
    public int IdleMinToStartMosaic { get; set; } = 2;

    /// <summary>
    /// This public parameterless constructor lets System.Text.Json create the section when it reads
    /// the file.
    /// </summary>
    public ScreenSaver()
    {
    }
}

public sealed class RecoverySettings
{
    /// <summary>
    /// When enabled, the recovery-check dialog remains active after an unclean shutdown
    /// even if no problem is found. Invalid and recovered records are always reported.
    /// </summary>
    [Category("Startup recovery")]
    [DisplayName("Show recovery check when records are valid")]
    [Description("After an unclean shutdown, show the recovery-check dialog even when CalteMex verified that no record is damaged. Invalid or recovered records are always reported regardless of this option.")]
    [JsonPropertyName("ShowValidRecordRecoveryCheck")]
    public bool ShowValidRecordRecoveryCheck { get; set; } = true;
}

public sealed class HiddenSettings
{
    // Development/debug marker used by the split form layout.
    // Controls a visible coloured border around collapsible Collection Explorer sections.
    [JsonPropertyName("section_active_border")]
    public bool SectionActiveBorder { get; set; }

    // One-time onboarding marker for FossilForum.
    [JsonPropertyName("fossil_forum_support_page_completed")]
    public bool FossilForumSupportPageCompleted { get; set; } = false;

    // Last site map view state restored the next time Site Location Manager opens.
    [JsonPropertyName("last_site_map_latitude")]
    public double? LastSiteMapLatitude { get; set; } = null;

    [JsonPropertyName("last_site_map_longitude")]
    public double? LastSiteMapLongitude { get; set; } = null;

    [JsonPropertyName("last_site_map_zoom")]
    public int? LastSiteMapZoom { get; set; } = null;

    // Whether export batches overwrite an existing fossil with the same
    // accession_number -- true = new data wins, false = keep existing.
    // The user's choice is remembered here.
    public bool FossilsMobileOverwriteExistingDefault { get; set; }

    // Window state of the IDE-style Taxonomy Manager so it reopens where and how it was left.
    [JsonPropertyName("taxonomy_manager_form_window_state")]
    public System.Windows.Forms.FormWindowState TaxonomyManagerFormWindowState { get; set; } = System.Windows.Forms.FormWindowState.Normal;

    // Defaults for panel visibility, tooltips, splitter/column widths,
    // section sizing and window geometry.

    public Dictionary<string, bool> PanelVisibility { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
       {
            { "ImageSelection", true },            //  1
            { "ScientificClassification", true },  //  2
            { "EstimatedMonetaryValue", true },    //  3
            { "ScientificClassificationView", true },  //  4
            { "RecordIdentity", true },            //  5
            { "Provenance", true },                //  6
            { "TaxonomicIdentification", true },   //  7
            { "PhysicalDescription", true },       //  8
            { "Taphonomy", true },                 //  9
            { "ObservedLithology", true },         //  10
            { "RockMineralProperties", true },     //  11
            { "SecondaryFossils", true },          //  12
            { "Lithostratigraphic", true },        //  13
            { "TaGeologicalAgephonomy", true },    //  14
            { "MatrixSupport", true },             //  15
            { "ConservationState", true },         //  16
            { "ConservationRecommendations", true }, // 17
            { "ConditionMonitoring", true },        //  18
            { "HandlingAndTransport", true }       //  19
       };

    /// <summary>
    /// By default this holds only the "Unknown" entry.
    /// </summary>
    public Dictionary<string, string> TooltipMessage { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
       {
            { "Unknown","No tooltip avalable for this panel" }
       };

    /// <summary>
    /// These have no JsonPropertyName, so the stored key comes from the C# name. Renaming the
    /// property orphans saved values, which then load as the defaults shown.
    /// </summary>
    public int SplitterLastPosition { get; set; } = 393;

    public int IndexColInventoryWidth { get; set; } = 60;

    public int IndexColTaxonWidth { get; set; } = 420;

    public int IndexColFileWidth { get; set; } = 420;


    public bool AskBeforeApplyingSearchResults { get; set; } = true;

    /// <summary>
    /// 400 ms between section saves.
    /// </summary>
    [JsonPropertyName("section_save_timer_interval_ms")]
    public int SectionSaveTimerIntervalMs { get; set; } = 400;

    [JsonPropertyName("section_x_label_position")]
    public int SectionXLabelPosition { get; set; } = 5;

    [JsonPropertyName("section_fix_height")]
    public bool SectionFixHeight { get; set; } = true;

    [JsonPropertyName("section_height")]
    public int SectionHeight { get; set; } = 380;

    [JsonPropertyName("section_collapsed_height")]
    public int SectionCollapsedHeight { get; set; } = 34;

    [JsonPropertyName("section_expanded_height_fallback")]
    public int SectionExpandedHeightFallback { get; set; } = 200;

    /// <summary>
    /// 15000 ms is 15 seconds. The initial and reshow delays below are 400 ms and 200 ms.
    /// </summary>
    [JsonPropertyName("tooltip_auto_pop_delay_ms")]
    public int TooltipAutoPopDelayMs { get; set; } = 15000;

    [JsonPropertyName("tooltip_initial_delay_ms")]
    public int TooltipInitialDelayMs { get; set; } = 400;

    [JsonPropertyName("tooltip_reshow_delay_ms")]
    public int TooltipReshowDelayMs { get; set; } = 200;

    [JsonPropertyName("tooltip_show_always")]
    public bool TooltipShowAlways { get; set; } = true;

    // License acceptance (EULA) version the user has accepted.
    [JsonPropertyName("accepted_license_version")]
    public string AcceptedLicenseVersion { get; set; } = "";

    // Order in which the panels should appear in the form.
    // Order is required list of panel ids
    [JsonPropertyName("specimen_panel_order")]
    public List<string> SpecimenPanelOrder { get; set; } = new();

    [JsonPropertyName("site_panel_order")]
    public List<string> SitePanelOrder { get; set; } = new();

    [JsonPropertyName("Sinatra")]
    public int Sinatra { get; set; } = 1;

    [JsonPropertyName("specimens_repository_root")]
    public string SpecimensRepositoryRoot { get; set; } = string.Empty;

    [JsonPropertyName("sites_repository_root")]
    public string SitesRepositoryRoot { get; set; } = string.Empty;

    [JsonPropertyName("dropdown_repository_root")]
    public string DropdownRepositoryRoot { get; set; } = string.Empty;

    [JsonPropertyName("geology_repository_root")]
    public string GeologyRepositoryRoot { get; set; } = string.Empty;

    [JsonPropertyName("word_template_folder")]
    public string WordTemplateFolder { get; set; } = string.Empty;

    [JsonPropertyName("exhibition_folder")]
    public string ExhibitionFolder { get; set; } = string.Empty;

    [JsonPropertyName("taxonomy_folder")]
    public string TaxonomyFolder { get; set; } = string.Empty;

    [JsonPropertyName("thumbnails_folder")]
    public string ThumbnailsFolder { get; set; } = string.Empty;

    [JsonPropertyName("window_width")]
    public int WindowWidth { get; set; } = 1350;

    [JsonPropertyName("window_height")]
    public int WindowHeight { get; set; } = 820;

    [JsonPropertyName("window_maximize")]
    public bool WindowMaximize { get; set; } = true;

    // FossilsMobile (mobile app) export settings. Transfer mode defaults to FTP.
    public string FossilsMobileTransferMode { get; set; } = "Ftp";
    /// <summary>
    /// The FossilsMobile properties also have no JsonPropertyName. Renaming any of them changes its
    /// stored key, and a saved value no longer loads.
    /// </summary>
    public string FossilsMobileBaseUrl { get; set; } = string.Empty;
    public string FossilsMobileApiKey { get; set; } = string.Empty;
    public string FossilsMobileFtpHost { get; set; } = string.Empty;
    /// <summary>
    /// 21 is the standard FTP control port.
    /// </summary>
    public int FossilsMobileFtpPort { get; set; } = 21;
    // FTP username/password for FTP Direct.
    public string FossilsMobileFtpUserName { get; set; } = string.Empty;
    public string FossilsMobileFtpPassword { get; set; } = string.Empty;
    // Remote upload folder for the fossils JSON files (FTP Direct).
    public string FossilsMobileFtpJsonRemoteFolder { get; set; } = "/site1/Data/fossils";
    // Remote folder for fossil images (FTP Direct).
    public string FossilsMobileFtpImageRemoteFolder { get; set; } = "/site1/wwwroot/images/fossils";
    /// <summary>
    /// Binary and passive FTP transfer are both on by default.
    /// </summary>
    public bool FossilsMobileFtpUseBinary { get; set; } = true;
    public bool FossilsMobileFtpUsePassive { get; set; } = true;
    /// <summary>
    /// 300 seconds is five minutes.
    /// </summary>
    public int FossilsMobileTransferTimeoutSeconds { get; set; } = 300;
    // Absolute path of a local promotional photograph (FTP Direct).
    public string FossilsMobilePromotionalImagePath { get; set; } = string.Empty;

    // IDE-style Taxonomy Manager form geometry (last position/size/divider).
    [JsonPropertyName("taxonomy_manager_splitter_distance")]
    public int TaxonomyManagerSplitterDistance { get; set; } = 360;

    [JsonPropertyName("taxonomy_manager_form_width")]
    public int TaxonomyManagerFormWidth { get; set; } = 980;

    [JsonPropertyName("taxonomy_manager_form_height")]
    public int TaxonomyManagerFormHeight { get; set; } = 680;

    [JsonPropertyName("taxonomy_manager_form_left")]
    public int TaxonomyManagerFormLeft { get; set; } = -1;

    [JsonPropertyName("taxonomy_manager_form_top")]
    public int TaxonomyManagerFormTop { get; set; } = -1;
}

public sealed class CalteMexSettings
{
    [JsonPropertyName("General")]
    public GeneralSettings General { get; set; } = new();

    [JsonPropertyName("Dropdowns")]
    public Dictionary<string, DropdownDefinition> Dropdowns { get; set; } =
        new Dictionary<string, DropdownDefinition>(StringComparer.OrdinalIgnoreCase);
}

public sealed class GeneralSettings
{
    /// <summary>
    /// Read-only edition indicator shown in the settings grid.
    /// </summary>
    [Category("Edition")]
    [DisplayName("Current CalteMex edition")]
    [Description("CalteMex FREE works without activation or a licence key.")]
    [JsonIgnore]
    public string CurrentEdition => CalteMex.Licensing.FeatureManager.CurrentEditionDisplayName;

    /// <summary>
    /// This is JsonIgnore with only a getter, so it is shown in the grid but never read from or
    /// written to the file. Each read asks FeatureManager again.
    /// </summary>
    [Category("Edition")]
    [DisplayName("Feature access mode")]
    [Description("FREE features are fully usable; eligible paid features are preview-only.")]
    [JsonIgnore]
    public string FeatureAccessMode => CalteMex.Licensing.FeatureManager.AccessModeDisplayName;

    /// <summary>
    /// Controls whether the specimen/site indexing summary is shown when every JSON
    /// record loads successfully. A load failure is always reported.
    /// </summary>
    [Category("Startup")]
    [DisplayName("Show successful startup indexing summary")]
    [Description("Show the specimen/site indexing summary when every JSON record loads successfully. Any JSON load failure is always reported regardless of this setting.")]
    [JsonPropertyName("ShowSuccessfulStartupIndexingSummary")]
    public bool ShowSuccessfulStartupIndexingSummary { get; set; } = true;

    [JsonPropertyName("Option")]
    public OptionSettings Option { get; set; } = new();

    /// <summary>
    /// The stored key is the exact string "Collumn". Changing it leaves existing files' column
    /// settings unread, and they load as a new CollumnSettings.
    /// </summary>
    [JsonPropertyName("Collumn")]
    public CollumnSettings Collumn { get; set; } = new();
}
