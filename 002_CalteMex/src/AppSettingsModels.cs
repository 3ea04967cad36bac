/*
 * Plain settings models serialized with System.Text.Json. Each class has a parameterless
 * constructor and property initializers, so any key missing from the settings JSON keeps the
 * default written here, while keys that are present overwrite it. The classes nest into a tree:
 * panel settings hold title-bar, collapsible-panel and image-selection objects, and tooltip
 * settings hold a message object. The settings store replaces several nested objects that
 * deserialize as null. DropdownItem and TooltipSettings carry the only logic: per-item ids,
 * null-tolerant field access, and rebuilding the tooltip dictionary with case-insensitive keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

/// <summary>
/// Per-section on/off flags. Every flag defaults to true, so a settings file that lacks a key
/// leaves that section enabled.
/// </summary>
public sealed class OptionSettings
{
    public bool ImageSelection { get; set; } = true;
    public bool ScientificClassification { get; set; } = true;
    public bool EstimatedMonetaryValue { get; set; } = true;
    public bool ScientificClassificationView { get; set; } = true;
    public bool RecordIdentity { get; set; } = true;
    public bool Provenance { get; set; } = true;
    public bool TaxonomicIdentification { get; set; } = true;
    public bool PhysicalDescription { get; set; } = true;
    public bool Taphonomy { get; set; } = true;
    public bool ObservedLithology { get; set; } = true;
    public bool RockMineralProperties { get; set; } = true;
    public bool SecondaryFossils { get; set; } = true;
    public bool Lithostratigraphic { get; set; } = true;
    public bool TaGeologicalAgephonomy { get; set; } = true;
    public bool MatrixSupport { get; set; } = true;
    public bool ConservationState { get; set; } = true;
    public bool ConservationRecommendations { get; set; } = true;
    public bool ConditionMonitoring { get; set; } = true;
    public bool HandlingAndTransport { get; set; } = true;
    public bool SiteVisit { get; set; } = true;
    /// <summary>
    /// Stored in the same object as the flags, so it is saved and loaded with them; 393 is only the
    /// value used when the key is absent.
    /// </summary>
    public int SplitterLastPosition { get; set; } = 393;
}

/// <summary>
/// Wraps the index column widths under a JSON key spelled exactly "Index", so renaming the C#
/// property would not change the stored key.
/// </summary>
public sealed class CollumnSettings
{
    [JsonPropertyName("Index")]
    public IndexSettings Index { get; set; } = new IndexSettings();
}

/// <summary>
/// Default widths for three index columns, used whenever the stored JSON omits them.
/// </summary>
public sealed class IndexSettings
{
    public int IndexColInventoryWidth { get; set; } = 60;
    public int IndexColTaxonWidth { get; set; } = 420;
    public int IndexColFileWidth { get; set; } = 420;
}

/// <summary>
/// Mode starts at the enum's zero value unless set. Columns defaults to a single "Label" entry and
/// Items to an empty list, so a new definition has no null lists.
/// </summary>
public sealed class DropdownDefinition
{
    public DropdownMode Mode { get; set; }
    public List<string> Columns { get; set; } = new List<string> { "Label" };
    public List<DropdownItem> Items { get; set; } = new List<DropdownItem>();
}

/// <summary>
/// One dropdown entry. Label and Fields are left out of written JSON when null, so items without
/// them stay compact.
/// </summary>
public sealed class DropdownItem
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Label { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Fields { get; set; }

    /// <summary>
    /// A fresh GUID in hyphenated "D" form is created for each constructed item. When JSON supplies
    /// an Id, deserialization overwrites it, and a blank or null stored Id stays until EnsureId is
    /// called.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");

    /// <summary>
    /// Repairs an Id that is null, empty or whitespace (for example "Id": "" in loaded JSON) by
    /// assigning a new GUID. A non-blank Id is kept even if another item has the same value.
    /// </summary>
    public void EnsureId()
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            Id = Guid.NewGuid().ToString("D");
        }
    }

    /// <summary>
    /// Null-tolerant read: a blank key, a missing Fields dictionary, an absent key or a stored null
    /// all yield an empty string, so callers need no null checks. Key matching follows the
    /// dictionary's own comparer, which is case-insensitive only when SetField created it.
    /// </summary>
    public string GetField(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || Fields == null)
        {
            return string.Empty;
        }

        if (!Fields.TryGetValue(key, out string value))
        {
            return string.Empty;
        }

        return value ?? string.Empty;
    }

    /// <summary>
    /// Blank keys are ignored without error. A null value is stored as an empty string to match
    /// GetField's results. For example, SetField("Color", null) followed by GetField("color")
    /// returns "" when SetField created the dictionary.
    /// </summary>
    public void SetField(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Created lazily with a case-insensitive comparer. An existing dictionary, such as one
        // loaded from JSON, is reused with whatever comparer it already has.
        Fields ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Fields[key] = value ?? string.Empty;
    }
}

/// <summary>
/// Per-panel settings grouped under one object. Only a few panels have real options; the rest use
/// EmptyPanelSettings so each still appears as an object in the saved JSON.
/// </summary>
public sealed class UserControlPanelsSettings
{
    public UserControlTitleBarSettings TitleBar { get; set; } = new UserControlTitleBarSettings();
    public CollapsibleSpecimenPanelsSettings CollapsiblePanels { get; set; } = new CollapsibleSpecimenPanelsSettings();
    public ImageSelectionControlSettings ImageSelectionControl { get; set; } = new ImageSelectionControlSettings();
    public ScientificClassificationSettings ScientificClassification { get; set; } = new ScientificClassificationSettings();
    public RecordIdentitySettings RecordIdentity { get; set; } = new RecordIdentitySettings();
    public FormationDrawingSettings FormationDrawing { get; set; } = new FormationDrawingSettings();
    public EmptyPanelSettings AcquisitionDetails { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings LabelAvery5267 { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings GpsForm { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings CatalogueMetadata { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings EstimatedMonetaryValue { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings ObservedLithology { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings RockMineralProperties { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings SecondaryFossils { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings TaxonomicIdentification { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings PhysicalDescriptionGroup { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings PhysicalDescription { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings TaphonomySummary { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings TaphonomyPreservation { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings Preparation { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings Provenance { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings MatrixDescription1 { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings MatrixDescription2 { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings PaleoecologicalInterpretation { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings Lithostratigraphic { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings GeologicalAge { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings MatrixSupport { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings ConservationState { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings ConservationRecommendations { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings ConditionMonitoring { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings HandlingAndTransport { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings SiteVisit { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings ArticleOrBookReferences { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings WebsiteOrLocaldocReferences { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings PublicExhibitLabel { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings ChildrenExhibitLabel { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings MuseumExibition { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings ScientificValue { get; set; } = new EmptyPanelSettings();
    public EmptyPanelSettings DrawingColoring { get; set; } = new EmptyPanelSettings();
}

/// <summary>
/// Text and layout of panel title bars; the settings store passes this object to the title-bar
/// style manager when a save asks for it. Colors are hex strings. Italic, Underline and
/// TextAlignment start at false and the enum's zero member, while Bold starts true.
/// </summary>
public sealed class UserControlTitleBarSettings
{
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public UserControlTitleBarTextAlignment TextAlignment { get; set; }
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 11d;
    public bool Bold { get; set; } = true;
    public string BackgroundColor { get; set; } = "#E3E3E3";
    public string ForegroundColor { get; set; } = "#1F1F1F";
    public int Height { get; set; } = 42;
    public int LeftPadding { get; set; } = 8;
    public int RightPadding { get; set; } = 84;
    public bool AutoEllipsis { get; set; } = true;
}

/// <summary>
/// Groups the image-selection sub-settings. Each sub-object is created here, so a fresh instance
/// never has a null section.
/// </summary>
public sealed class ImageSelectionControlSettings
{
    public MagnifierSettings Magnifier { get; set; } = new MagnifierSettings();
    public ScaleBarSettings ScaleBar { get; set; } = new ScaleBarSettings();
    public SlideshowSettings Slideshow { get; set; } = new SlideshowSettings();
    public FileSelectionSettings FileSelection { get; set; } = new FileSelectionSettings();
    public ImageSelectionAppearanceSettings Appearance { get; set; } = new ImageSelectionAppearanceSettings();
    public HoverBehaviorSettings HoverBehavior { get; set; } = new HoverBehaviorSettings();
}

/// <summary>
/// Magnifier defaults used when the JSON omits them; the magnifier is enabled and follows the
/// cursor by default.
/// </summary>
public sealed class MagnifierSettings
{
    public bool Enable { get; set; } = true;
    public int Size { get; set; } = 220;
    public int CropSizeInImagePx { get; set; } = 300;
    public bool FollowCursor { get; set; } = true;
    public int OffsetX { get; set; } = 16;
    public int OffsetY { get; set; } = 16;
}

/// <summary>
/// Scale bar defaults. Unit, position and colors are plain strings, such as "BottomRight" and
/// "#000000", and nothing here validates them, so whatever reads them must cope with unexpected
/// text.
/// </summary>
public sealed class ScaleBarSettings
{
    public bool Enable { get; set; } = true;
    public string DefaultUnit { get; set; } = "mm";
    public double DefaultRealValue { get; set; } = 1d;
    public int DefaultPixels { get; set; } = 80;
    public double MicronsPerPixel { get; set; } = 75d;
    public int MarginPx { get; set; } = 12;
    public int HeightPx { get; set; } = 6;
    public string Position { get; set; } = "BottomRight";
    public string TextFontName { get; set; } = "Segoe UI";
    public double TextFontSize { get; set; } = 9d;
    public bool TextBold { get; set; } = true;
    public string BarColor { get; set; } = "#000000";
    public string BorderColor { get; set; } = "#FFFFFF";
    public string TextColor { get; set; } = "#000000";
    public string TextOutlineColor { get; set; } = "#FFFFFF";
}

/// <summary>
/// Slideshow defaults: auto-rotation and looping on, subfolders off. SortMode is a free-form string
/// defaulting to "Alphabetical".
/// </summary>
public sealed class SlideshowSettings
{
    public bool IncludeSubfolders { get; set; }
    public bool EnableAutoRotate { get; set; } = true;
    public int AutoRotateIntervalMs { get; set; } = 1200;
    public bool StopOnHover { get; set; } = true;
    public bool StartAutomaticallyForFolder { get; set; } = true;
    public string SortMode { get; set; } = "Alphabetical";
    public bool Loop { get; set; } = true;
    public bool KeepLastDisplayedSlideWhenHovering { get; set; } = true;
}

/// <summary>
/// PreferredBrowseMode is a string defaulting to "Ask". DefaultImageFolder defaults to an empty
/// string rather than null.
/// </summary>
public sealed class FileSelectionSettings
{
    public string PreferredBrowseMode { get; set; } = "Ask";
    public string DefaultImageFolder { get; set; } = string.Empty;
    public bool AllowDragDrop { get; set; } = true;
    public bool ShowAbsolutePath { get; set; } = true;
    public bool ResolveRelativePathsFromApplicationBase { get; set; } = true;
}

/// <summary>
/// NoImageMessageText contains a CR/LF pair, so the message shows on two lines, and its second line
/// is in French.
/// </summary>
public sealed class ImageSelectionAppearanceSettings
{
    public bool ShowImageStatus { get; set; } = true;
    public bool ShowExtractedFileRow { get; set; } = true;
    public bool ShowNoImageMessage { get; set; } = true;
    public string NoImageMessageText { get; set; } = "No image selected.\r\nCliquez … pour choisir, ou glissez-déposez un fichier image / dossier ici.";
    public string BorderStyle { get; set; } = "FixedSingle";
    public int Padding { get; set; } = 12;
}

/// <summary>
/// Both hover modes are off by default; HoverCheckIntervalMs defaults to 60 milliseconds.
/// </summary>
public sealed class HoverBehaviorSettings
{
    public bool UseFullImageModeWhenNotHovering { get; set; }
    public bool RestoreNormalLayoutOnHover { get; set; }
    public int HoverCheckIntervalMs { get; set; } = 60;
}

/// <summary>
/// Appearance and tooltip text for the scientific classification panel; the tooltip string defaults
/// to empty.
/// </summary>
public sealed class ScientificClassificationSettings
{
    public PanelAppearanceSettings Appearance { get; set; } = new PanelAppearanceSettings();
    public ScientificClassificationToolTipSettings ToolTip { get; set; } = new ScientificClassificationToolTipSettings();
}

public sealed class ScientificClassificationToolTipSettings
{
    public string ScientificClassification { get; set; } = string.Empty;
}

public sealed class RecordIdentitySettings
{
    public PanelAppearanceSettings Appearance { get; set; } = new PanelAppearanceSettings();
}

/// <summary>
/// DisplayName, Description and Browsable are System.ComponentModel attributes read by property
/// grids. The first four properties show with these labels, while CollapsedState is hidden from
/// such editors but is still serialized.
/// </summary>
public sealed class CollapsibleSpecimenPanelsSettings
{
    [DisplayName("Enable collapsible specimen panels")]
    [Description("Adds an expand/collapse chevron to specimen panel title bars. When disabled, specimen panels behave exactly as before.")]
    public bool Enabled { get; set; }

    [DisplayName("Remember collapsed/expanded state")]
    [Description("Remember which specimen panels you leave collapsed between CalteMex sessions.")]
    public bool RememberState { get; set; } = true;

    [DisplayName("Allow title-bar double-click")]
    [Description("Double-clicking a panel title also expands or collapses the panel. The chevron button always remains available when collapsible panels are enabled.")]
    public bool DoubleClickTitleToToggle { get; set; } = true;

    [DisplayName("Show collapsed-panel summaries")]
    [Description("Reserved for panel-specific summaries such as image counts and open work-item counts. The setting can be enabled now; summaries are shown by panels that provide one.")]
    public bool ShowCollapsedSummaries { get; set; } = true;

    /// <summary>
    /// Maps a panel key to its collapsed flag. The case-insensitive comparer applies only to this
    /// default instance; a dictionary loaded from JSON replaces it, and the store recreates it only
    /// when it is null.
    /// </summary>
    [Browsable(false)]
    public Dictionary<string, bool> CollapsedState { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Holds a single PanelAppearanceSettings under the property name Provenance rather than
/// Appearance, so its JSON shape differs from the other panel classes.
/// </summary>
public sealed class ProvenanceSettings
{
    public PanelAppearanceSettings Provenance { get; set; } = new PanelAppearanceSettings();
}

public sealed class FormationDrawingSettings
{
    public PanelAppearanceSettings Appearance { get; set; } = new PanelAppearanceSettings();
}

/// <summary>
/// BorderStyle is a string defaulting to "FixedSingle" and Padding defaults to 12, the same
/// defaults as ImageSelectionAppearanceSettings.
/// </summary>
public sealed class PanelAppearanceSettings
{
    public string BorderStyle { get; set; } = "FixedSingle";
    public int Padding { get; set; } = 12;
}

/// <summary>
/// Has no members and serializes as {}, reserving a JSON key for a panel without options.
/// </summary>
public sealed class EmptyPanelSettings
{
}

public sealed class TooltipSettings
{
    /// <summary>
    /// Starts at the enum's zero value when the JSON omits it.
    /// </summary>
    public SectionToolTipDisplayMode DisplayMode { get; set; }

    /// <summary>
    /// Keyed case-insensitively by default. Deserialization may replace this dictionary with one
    /// using another comparer, which is why Normalize rebuilds it.
    /// </summary>
    public Dictionary<string, string> SmallMessages { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public TooltipMessageSettings Message { get; set; } = new TooltipMessageSettings();

    /// <summary>
    /// Called by the settings store after loading and before saving. It restores a null Message and
    /// always rebuilds SmallMessages as a new case-insensitive copy, so lookups ignore case
    /// whatever comparer the loaded dictionary had. Two keys that differ only by case, such as
    /// "Tip" and "tip", make the copy constructor throw ArgumentException.
    /// </summary>
    public void Normalize()
    {
        Message ??= new TooltipMessageSettings();
        SmallMessages = SmallMessages == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(SmallMessages, StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Tooltip text for each section. Most entries default to empty and a few carry built-in
/// descriptions; these defaults apply whenever the JSON omits that key.
/// </summary>
public sealed class TooltipMessageSettings
{
    public string ScientificClassification { get; set; } = string.Empty;
    public string PreparationAndConservation { get; set; } = string.Empty;
    public string StructuredTaxonomy { get; set; } = string.Empty;
    public string ImagesAsset { get; set; } = string.Empty;
    public string PaleoecologicalInterpretation { get; set; } = string.Empty;
    public string ObservedLithology { get; set; } = string.Empty;
    public string RockMineralProperties { get; set; } = "Mineralogical and petrological properties for mineral and rock specimens.";
    public string SecondaryFossils { get; set; } = "Secondary fossils or fossil fragments found on the same plate, with optional length and width measurements.";
    public string TypeSpecimenInformation { get; set; } = "Institutional nomenclatural type and figured-specimen metadata, including type status, publication, repository, and published catalogue number.";
    public string AdvancedGeoreferenceMetadata { get; set; } = "Georeferencing provenance: coordinate uncertainty, precision, georeferencer, date, method, sources, original coordinate notation, and remarks.";
    public string VerbatimOriginalLabelInformation { get; set; } = "Preserve historical label wording before normalization: original identification, locality, geology, coordinates, date, collector, numbers, transcription, and remarks.";
    public string ImageSelection { get; set; } = string.Empty;
    public string AcquisitionDetails { get; set; } = string.Empty;
    public string AdministrationAndValue { get; set; } = string.Empty;
    public string CatalogMetadata { get; set; } = string.Empty;
    public string ConditionMonitoring { get; set; } = string.Empty;
    public string ConservationAndStorage { get; set; } = string.Empty;
    public string EstimatedMonetaryValue { get; set; } = string.Empty;
    public string RecordIdentity { get; set; } = string.Empty;
    public string SourceAndAssets { get; set; } = string.Empty;
    public string TaxonomicIdentification { get; set; } = string.Empty;
    public string PhysicalDescriptionGroup { get; set; } = string.Empty;
    public string TaphonomySummary { get; set; } = string.Empty;
    public string TaphonomyPreservation { get; set; } = string.Empty;
    public string Preparation { get; set; } = string.Empty;
    public string Provenance { get; set; } = string.Empty;
    public string MatrixDescription1 { get; set; } = string.Empty;
    public string MatrixDescription2 { get; set; } = string.Empty;
    public string Lithostratigraphic { get; set; } = string.Empty;
    public string GeologicalAge { get; set; } = string.Empty;
    public string MatrixSupport { get; set; } = string.Empty;
    public string ConservationState { get; set; } = string.Empty;
    public string ConservationRecommendations { get; set; } = string.Empty;
    public string HandlingAndTransport { get; set; } = string.Empty;
    public string SiteVisit { get; set; } = string.Empty;
    public string LabelAvery5267 { get; set; } = string.Empty;
    public string References { get; set; } = string.Empty;
    public string PublicExhibitLabel { get; set; } = string.Empty;
    public string ChildrenExhibitLabel { get; set; } = string.Empty;
    public string MuseumExibitionValue { get; set; } = string.Empty;
    public string ScientificValue { get; set; } = string.Empty;
    public string DigitalDocuments { get; set; } = string.Empty;
    public string DrawingColoring { get; set; } = string.Empty;
    public string CatalogueMetadata { get; set; } = string.Empty;
    public string WordTemplateFolder { get; set; } = string.Empty;
}

/// <summary>
/// Specimen description fields mapped to snake_case JSON names, so the stored keys stay fixed even
/// if the C# property names change. All of them start as null.
/// </summary>
public sealed class PhysicalDescription
{
    [JsonPropertyName("represented_part")]
    public string RepresentedPart { get; set; }

    [JsonPropertyName("estimated_size")]
    public string EstimatedSize { get; set; }

    [JsonPropertyName("color")]
    public string Color { get; set; }

    [JsonPropertyName("shape")]
    public string Shape { get; set; }

    [JsonPropertyName("ornamentation")]
    public string Ornamentation { get; set; }

    [JsonPropertyName("main_characteristics")]
    public string MainCharacteristics { get; set; }
}
