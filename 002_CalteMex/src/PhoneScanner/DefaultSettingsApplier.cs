/*
 * Fills in missing settings with default values and never overwrites anything already stored.
 * ApplyDefaults runs the settings through DataNode and then takes one of two parallel paths. When
 * the root value is an IDictionary, it walks nested dictionaries with GetOrCreateSection and
 * SetDefault. Any other root value is walked by reflection with ApplyToProperty,
 * SetPropertyDefault and the other property helpers. Both paths match names ignoring case, so a
 * stored key "theme" or a property named "THEME" counts as present for "Theme". Sections are
 * ensured top-down, so each child is reached through a parent that the same call has already
 * created or reused.
 */
using CalteMex.Theming;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PhoneScanner;

/// <summary>
/// Holds no state: all members are static and there are no fields, so each call works only on the
/// settings object passed in.
/// </summary>
internal static class DefaultSettingsApplier
{
    /// <summary>
    /// Null settings, or a DataNode root whose value is null, leave nothing to do. The runtime type
    /// of the root value picks the path: any IDictionary, including a generic Dictionary, takes the
    /// key-based path, and every other object takes the reflection path. Defaults are applied to
    /// the object returned by GetValue, not to settings directly.
    /// </summary>
    public static void ApplyDefaults(object? settings, IReadOnlyCollection<string> controlPanelOrder, IReadOnlyCollection<string> imageSelectionOrder)
    {
        if (settings == null) return;
        var root = DataNode.CreateRoot(settings);
        var value = root.GetValue();
        if (value == null) return;

        if (value is IDictionary dictionary)
        {
            ApplyDictionaryDefaults(dictionary, controlPanelOrder, imageSelectionOrder);
            return;
        }

        ApplyObjectDefaults(value, controlPanelOrder, imageSelectionOrder);
    }

    /// <summary>
    /// Every step only adds what is absent. GetOrCreateSection reuses a stored section whose key
    /// matches ignoring case and seeds only the keys it lacks, and SetDefault writes only missing
    /// keys. New sections are Dictionary&lt;string, object?&gt; with an OrdinalIgnoreCase comparer.
    /// Values are plain strings, numbers and booleans: for example, the theme is the string
    /// "RegularWindows", whereas the reflection path stores enum values for the same settings.
    /// </summary>
    private static void ApplyDictionaryDefaults(IDictionary root, IReadOnlyCollection<string> controlPanelOrder, IReadOnlyCollection<string> imageSelectionOrder)
    {
        SetDefault(GetOrCreateSection(root, "Appearance", null), "Theme", "RegularWindows");

        var calteMex = GetOrCreateSection(root, "CalteMex", null);
        var general = GetOrCreateSection(calteMex, "General", null);
        SetDefault(general, "ShowSuccessfulStartupIndexingSummary", true);

        // The Option section is kept in a local because hiddenSettings/PanelVisibility is later
        // copied from it. Stored option values therefore carry over into that copy, and so does
        // SplitterLastPosition, which sits in the same seed.
        var options = GetOrCreateSection(general, "Option", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ImageSelection"] = true,
            ["ScientificClassification"] = true,
            ["EstimatedMonetaryValue"] = true,
            ["ScientificClassificationView"] = true,
            ["RecordIdentity"] = true,
            ["TaxonomicIdentification"] = true,
            ["PhysicalDescription"] = true,
            ["Taphonomy"] = true,
            ["TaphonomyPreservation"] = true,
            ["Preparation"] = true,
            ["MatrixDescription1"] = true,
            ["MatrixDescription2"] = true,
            ["ObservedLithology"] = true,
            ["RockMineralProperties"] = true,
            ["SecondaryFossils"] = true,
            ["Lithostratigraphic"] = true,
            ["TaGeologicalAgephonomy"] = true,
            ["MatrixSupport"] = true,
            ["ConservationState"] = true,
            ["ConservationRecommendations"] = true,
            ["ConditionMonitoring"] = true,
            ["HandlingAndTransport"] = true,
            ["SplitterLastPosition"] = 393
        });
        // For example, a stored Index section that already has IndexColTaxonWidth = 300 keeps 300,
        // and only the two missing widths are added, at 60 and 420.
        var columns = GetOrCreateSection(general, "Collumn", null);
        GetOrCreateSection(columns, "Index", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["IndexColInventoryWidth"] = 60,
            ["IndexColTaxonWidth"] = 420,
            ["IndexColFileWidth"] = 420
        });

        // Dropdowns is only ensured to exist as a dictionary; no entries are seeded into it.
        GetOrCreateSection(calteMex, "Dropdowns", null);

        var panels = GetOrCreateSection(root, "UserControlPanels", null);
        // Each name in controlPanelOrder gets an empty section, in list order, and names already
        // present keep their contents. An empty list adds nothing here, while the fixed panels
        // below are still ensured.
        foreach (var panelName in controlPanelOrder)
        {
            GetOrCreateSection(panels, panelName, null);
        }

        // TitleBar is a sibling of the panel sections inside UserControlPanels, so it can only be
        // created once panels exists.
        ApplyTitleBarDefaults(panels);

        // Collapsing is off by default (Enabled false), while the related switches default to
        // true. CollapsedState starts as an empty section.
        var collapsible = GetOrCreateSection(panels, "CollapsiblePanels", null);
        SetDefault(collapsible, "Enabled", false);
        SetDefault(collapsible, "RememberState", true);
        SetDefault(collapsible, "DoubleClickTitleToToggle", true);
        SetDefault(collapsible, "ShowCollapsedSummaries", true);
        GetOrCreateSection(collapsible, "CollapsedState", null);

        // Creates the ImageSelectionControl section with its subsections, then the three named
        // panels with Appearance defaults. Only ScientificClassification also gets an empty
        // ToolTip section.
        ApplyImageSelectionDefaults(panels);
        EnsurePanel(panels, "ScientificClassification", true);
        EnsurePanel(panels, "RecordIdentity", false);
        EnsurePanel(panels, "FormationDrawing", false);

        // DisplayMode is seeded only on this path; the reflection path does not set it.
        var tooltip = GetOrCreateSection(root, "Tooltip", null);
        SetDefault(tooltip, "DisplayMode", "Small");
        GetOrCreateSection(tooltip, "SmallMessages", null);
        GetOrCreateSection(tooltip, "Message", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["Unknown"] = "No tooltip avalable for this panel"
        });

        // CopyDictionary(options) is a shallow snapshot taken at this point. It holds the option
        // values as they stand after seeding, and later edits to the Option section do not reach
        // it. If PanelVisibility already exists, only the keys it lacks are copied in.
        var hidden = GetOrCreateSection(root, "hiddenSettings", null);
        GetOrCreateSection(hidden, "PanelVisibility", CopyDictionary(options));
        GetOrCreateSection(hidden, "TooltipMessage", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["Unknown"] = "No tooltip avalable for this panel"
        });
        // Keys here are written in snake_case, whereas the reflection path names the same settings
        // in PascalCase. The case-insensitive matching does not skip underscores, so the two
        // spellings are different names.
        SetDefault(hidden, "SplitterLastPosition", 393);
        SetDefault(hidden, "IndexColInventoryWidth", 60);
        SetDefault(hidden, "IndexColTaxonWidth", 420);
        SetDefault(hidden, "IndexColFileWidth", 420);
        SetDefault(hidden, "AskBeforeApplyingSearchResults", true);
        SetDefault(hidden, "section_save_timer_interval_ms", 400);
        SetDefault(hidden, "section_active_border", false);
        SetDefault(hidden, "section_x_label_position", 5);
        SetDefault(hidden, "section_fix_height", true);
        SetDefault(hidden, "section_height", 380);
        SetDefault(hidden, "section_collapsed_height", 34);
        SetDefault(hidden, "section_expanded_height_fallback", 200);
        SetDefault(hidden, "tooltip_auto_pop_delay_ms", 15000);
        SetDefault(hidden, "tooltip_initial_delay_ms", 400);
        SetDefault(hidden, "tooltip_reshow_delay_ms", 200);
        SetDefault(hidden, "tooltip_show_always", true);
    }

    /// <summary>
    /// Mirrors the dictionary path over typed objects. Each ApplyToProperty call runs its lambda
    /// only when the named property exists and has, or can be given, a non-null value. A missing
    /// property silently skips that whole branch, including everything nested inside it.
    /// SetPropertyDefault writes only where the current value is null, so non-nullable value-type
    /// properties such as a plain bool or int keep whatever they hold.
    /// </summary>
    private static void ApplyObjectDefaults(object root, IReadOnlyCollection<string> controlPanelOrder, IReadOnlyCollection<string> imageSelectionOrder)
    {
        // Stores the CalteMexTheme enum value. If the Theme property has another type, SetValue
        // throws inside SetPropertyDefault and the catch leaves the property as it was.
        ApplyToProperty(root, "Appearance", static appearance =>
        {
            SetPropertyDefault(appearance, "Theme", CalteMexTheme.RegularWindows);
        });

        ApplyToProperty(root, "CalteMex", static calteMex =>
        {
            ApplyToProperty(calteMex, "General", static general =>
            {
                ApplyToProperty(general, "Option", static options =>
                {
                    SetPropertyDefault(options, "ImageSelection", true);
                    SetPropertyDefault(options, "ScientificClassification", true);
                    SetPropertyDefault(options, "EstimatedMonetaryValue", true);
                    SetPropertyDefault(options, "ScientificClassificationView", true);
                    SetPropertyDefault(options, "RecordIdentity", true);
                    SetPropertyDefault(options, "TaxonomicIdentification", true);
                    SetPropertyDefault(options, "PhysicalDescription", true);
                    SetPropertyDefault(options, "Taphonomy", true);
                    SetPropertyDefault(options, "TaphonomyPreservation", true);
                    SetPropertyDefault(options, "Preparation", true);
                    SetPropertyDefault(options, "MatrixDescription1", true);
                    SetPropertyDefault(options, "MatrixDescription2", true);
                    SetPropertyDefault(options, "ObservedLithology", true);
                    SetPropertyDefault(options, "RockMineralProperties", true);
                    SetPropertyDefault(options, "SecondaryFossils", true);
                    SetPropertyDefault(options, "Lithostratigraphic", true);
                    SetPropertyDefault(options, "TaGeologicalAgephonomy", true);
                    SetPropertyDefault(options, "MatrixSupport", true);
                    SetPropertyDefault(options, "ConservationState", true);
                    SetPropertyDefault(options, "ConservationRecommendations", true);
                    SetPropertyDefault(options, "ConditionMonitoring", true);
                    SetPropertyDefault(options, "HandlingAndTransport", true);
                    SetPropertyDefault(options, "SplitterLastPosition", 393);
                });

                ApplyToProperty(general, "Collumn", static columns =>
                {
                    ApplyToProperty(columns, "Index", static index =>
                    {
                        SetPropertyDefault(index, "IndexColInventoryWidth", 60);
                        SetPropertyDefault(index, "IndexColTaxonWidth", 420);
                        SetPropertyDefault(index, "IndexColFileWidth", 420);
                    });
                });
            });

            EnsureProperty(calteMex, "Dropdowns");
        });

        // Written as an anonymous method rather than a static lambda because it captures
        // controlPanelOrder and imageSelectionOrder.
        ApplyToProperty(root, "UserControlPanels", delegate (object panels)
        {
            // Instantiates, through parameterless constructors, each panel property named in
            // controlPanelOrder that is currently null. Names with no matching property are
            // skipped.
            EnsureProperties(panels, controlPanelOrder);
            ApplyTitleBarDefaults(panels);

            ApplyToProperty(panels, "CollapsiblePanels", static collapsible =>
            {
                SetPropertyDefault(collapsible, "Enabled", false);
                SetPropertyDefault(collapsible, "RememberState", true);
                SetPropertyDefault(collapsible, "DoubleClickTitleToToggle", true);
                SetPropertyDefault(collapsible, "ShowCollapsedSummaries", true);
                EnsureProperty(collapsible, "CollapsedState");
            });

            // ImageSelectionControl is read here but not created. It is non-null only if the
            // object already had it, or if the EnsureProperties call above instantiated it because
            // controlPanelOrder names it. When it is null, no image-selection defaults are
            // applied.
            object? imageSelection = GetPropertyValue(panels, "ImageSelectionControl");
            if (imageSelection != null)
            {
                EnsureProperties(imageSelection, imageSelectionOrder);
                ApplyImageSelectionDefaults(imageSelection);
            }

            // Unlike EnsurePanel on the dictionary path, EnsurePanelProperty does not create a
            // panel whose value is null. It only fills the Appearance of panels that already
            // exist.
            EnsurePanelProperty(panels, "ScientificClassification", true);
            EnsurePanelProperty(panels, "RecordIdentity", false);
            EnsurePanelProperty(panels, "FormationDrawing", false);
        });

        // Only SmallMessages and Message are handled; no DisplayMode default is set on this path.
        ApplyToProperty(root, "Tooltip", static tooltip =>
        {
            EnsureProperty(tooltip, "SmallMessages");
            ApplyToProperty(tooltip, "Message", static message =>
            {
                SetPropertyDefault(message, "Unknown", "No tooltip avalable for this panel");
            });
        });

        ApplyToProperty(root, "hiddenSettings", static hidden =>
        {
            EnsureProperty(hidden, "PanelVisibility");
            EnsureProperty(hidden, "TooltipMessage");
            SetPropertyDefault(hidden, "SplitterLastPosition", 393);
            SetPropertyDefault(hidden, "IndexColInventoryWidth", 60);
            SetPropertyDefault(hidden, "IndexColTaxonWidth", 420);
            SetPropertyDefault(hidden, "IndexColFileWidth", 420);
            SetPropertyDefault(hidden, "AskBeforeApplyingSearchResults", true);
            SetPropertyDefault(hidden, "SectionSaveTimerIntervalMs", 400);
            SetPropertyDefault(hidden, "SectionActiveBorder", false);
            SetPropertyDefault(hidden, "SectionXLabelPosition", 5);
            SetPropertyDefault(hidden, "SectionFixHeight", true);
            SetPropertyDefault(hidden, "SectionHeight", 380);
            SetPropertyDefault(hidden, "SectionCollapsedHeight", 34);
            SetPropertyDefault(hidden, "SectionExpandedHeightFallback", 200);
            SetPropertyDefault(hidden, "TooltipAutoPopDelayMs", 15000);
            SetPropertyDefault(hidden, "TooltipInitialDelayMs", 400);
            SetPropertyDefault(hidden, "TooltipReshowDelayMs", 200);
            SetPropertyDefault(hidden, "TooltipShowAlways", true);
            // PanelVisibility and TooltipMessage are treated as dictionaries. EnsureProperty above
            // creates them first, then MergePropertyDefaults adds only the keys they lack. Unlike
            // the dictionary path, this visibility list is fixed rather than copied from the
            // Option values, and it has no SplitterLastPosition entry.
            MergePropertyDefaults(hidden, "PanelVisibility", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["ImageSelection"] = true,
                ["ScientificClassification"] = true,
                ["EstimatedMonetaryValue"] = true,
                ["ScientificClassificationView"] = true,
                ["RecordIdentity"] = true,
                ["TaxonomicIdentification"] = true,
                ["PhysicalDescription"] = true,
                ["Taphonomy"] = true,
                ["TaphonomyPreservation"] = true,
                ["Preparation"] = true,
                ["MatrixDescription1"] = true,
                ["MatrixDescription2"] = true,
                ["ObservedLithology"] = true,
                ["RockMineralProperties"] = true,
                ["SecondaryFossils"] = true,
                ["Lithostratigraphic"] = true,
                ["TaGeologicalAgephonomy"] = true,
                ["MatrixSupport"] = true,
                ["ConservationState"] = true,
                ["ConservationRecommendations"] = true,
                ["ConditionMonitoring"] = true,
                ["HandlingAndTransport"] = true
            });
            MergePropertyDefaults(hidden, "TooltipMessage", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["Unknown"] = "No tooltip avalable for this panel"
            });
        });
    }

    /// <summary>
    /// Always creates the panel section when it is missing, then seeds its Appearance with
    /// BorderStyle and Padding unless those keys are stored. With withTooltip the panel also gets
    /// an empty ToolTip dictionary, and an existing ToolTip dictionary is kept as it is.
    /// </summary>
    private static void EnsurePanel(IDictionary panels, string panelName, bool withTooltip = false)
    {
        var panel = GetOrCreateSection(panels, panelName, null);
        GetOrCreateSection(panel, "Appearance", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["BorderStyle"] = "FixedSingle",
            ["Padding"] = 12
        });

        if (withTooltip)
        {
            GetOrCreateSection(panel, "ToolTip", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Returns at once when the panel property is missing or null. Appearance is instantiated
    /// through its parameterless constructor if needed, then BorderStyle and Padding are set only
    /// where they read null. withTooltip only makes sure a ToolTip object exists and sets no values
    /// in it.
    /// </summary>
    private static void EnsurePanelProperty(object panels, string panelName, bool withTooltip = false)
    {
        var panel = GetPropertyValue(panels, panelName);
        if (panel == null) return;

        ApplyToProperty(panel, "Appearance", static appearance =>
        {
            SetPropertyDefault(appearance, "BorderStyle", "FixedSingle");
            SetPropertyDefault(appearance, "Padding", 12);
        });

        if (withTooltip)
        {
            EnsureProperty(panel, "ToolTip");
        }
    }

    /// <summary>
    /// Seeds a TitleBar section with font, colour, size and padding values, and keys already stored
    /// (matched ignoring case) keep their values. TextAlignment is stored as the string "Left",
    /// while the object overload uses the UserControlTitleBarTextAlignment enum.
    /// </summary>
    private static void ApplyTitleBarDefaults(IDictionary panels)
    {
        GetOrCreateSection(panels, "TitleBar", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["FontFamily"] = "Segoe UI",
            ["FontSize"] = 11.0,
            ["Bold"] = true,
            ["Italic"] = false,
            ["Underline"] = false,
            ["BackgroundColor"] = "#E3E3E3",
            ["ForegroundColor"] = "#1F1F1F",
            ["Height"] = 42,
            ["LeftPadding"] = 8,
            ["RightPadding"] = 84,
            ["AutoEllipsis"] = true,
            ["TextAlignment"] = "Left"
        });
    }

    /// <summary>
    /// Overload chosen when panels is typed as object, that is, on the reflection path. Each
    /// title-bar property is set only if it currently reads null, so a non-nullable Height or Bold
    /// keeps its existing value, even its type default.
    /// </summary>
    private static void ApplyTitleBarDefaults(object panels)
    {
        ApplyToProperty(panels, "TitleBar", static titleBar =>
        {
            SetPropertyDefault(titleBar, "FontFamily", "Segoe UI");
            SetPropertyDefault(titleBar, "FontSize", 11.0);
            SetPropertyDefault(titleBar, "Bold", true);
            SetPropertyDefault(titleBar, "Italic", false);
            SetPropertyDefault(titleBar, "Underline", false);
            SetPropertyDefault(titleBar, "BackgroundColor", "#E3E3E3");
            SetPropertyDefault(titleBar, "ForegroundColor", "#1F1F1F");
            SetPropertyDefault(titleBar, "Height", 42);
            SetPropertyDefault(titleBar, "LeftPadding", 8);
            SetPropertyDefault(titleBar, "RightPadding", 84);
            SetPropertyDefault(titleBar, "AutoEllipsis", true);
            SetPropertyDefault(titleBar, "TextAlignment", UserControlTitleBarTextAlignment.Left);
        });
    }

    /// <summary>
    /// Creates or reuses ImageSelectionControl under panels and seeds its six subsections, each
    /// keeping stored keys and gaining only missing ones. For example, a stored Magnifier holding
    /// only Size = 150 keeps 150 and receives Enable, CropSizeInImagePx, FollowCursor, OffsetX and
    /// OffsetY.
    /// </summary>
    private static void ApplyImageSelectionDefaults(IDictionary panels)
    {
        var imageSelection = GetOrCreateSection(panels, "ImageSelectionControl", null);
        GetOrCreateSection(imageSelection, "Magnifier", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["Enable"] = true,
            ["Size"] = 220,
            ["CropSizeInImagePx"] = 300,
            ["FollowCursor"] = true,
            ["OffsetX"] = 16,
            ["OffsetY"] = 16
        });
        GetOrCreateSection(imageSelection, "ScaleBar", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["Enable"] = true,
            ["DefaultUnit"] = "mm",
            ["DefaultRealValue"] = 1.0,
            ["DefaultPixels"] = 80,
            ["MicronsPerPixel"] = 75.0,
            ["MarginPx"] = 12,
            ["HeightPx"] = 6,
            ["Position"] = "BottomRight",
            ["TextFontName"] = "Segoe UI",
            ["TextFontSize"] = 9.0,
            ["TextBold"] = true,
            ["BarColor"] = "#000000",
            ["BorderColor"] = "#FFFFFF",
            ["TextColor"] = "#000000",
            ["TextOutlineColor"] = "#FFFFFF"
        });
        GetOrCreateSection(imageSelection, "Slideshow", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["EnableAutoRotate"] = true,
            ["AutoRotateIntervalMs"] = 1200,
            ["StopOnHover"] = true,
            ["StartAutomaticallyForFolder"] = true,
            ["SortMode"] = "Alphabetical",
            ["Loop"] = true,
            ["IncludeSubfolders"] = false,
            ["KeepLastDisplayedSlideWhenHovering"] = true
        });
        GetOrCreateSection(imageSelection, "FileSelection", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["PreferredBrowseMode"] = "Ask",
            ["DefaultImageFolder"] = string.Empty,
            ["AllowDragDrop"] = true,
            ["ShowAbsolutePath"] = true,
            ["ResolveRelativePathsFromApplicationBase"] = true
        });
        // Repeats the BorderStyle and Padding values that EnsurePanel gives the other panels, next
        // to flags specific to image display.
        GetOrCreateSection(imageSelection, "Appearance", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ShowImageStatus"] = true,
            ["ShowExtractedFileRow"] = true,
            ["ShowNoImageMessage"] = true,
            ["NoImageMessageText"] = "No image selected.\r\nCliquez … pour choisir, ou glissez-déposez un fichier image / dossier ici.",
            ["BorderStyle"] = "FixedSingle",
            ["Padding"] = 12
        });
        GetOrCreateSection(imageSelection, "HoverBehavior", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["UseFullImageModeWhenNotHovering"] = false,
            ["RestoreNormalLayoutOnHover"] = false,
            ["HoverCheckIntervalMs"] = 60
        });
    }

    /// <summary>
    /// Receives the ImageSelectionControl object itself, not the panels container. Subsections
    /// whose properties are missing are skipped, and those that read null are instantiated before
    /// their defaults are applied.
    /// </summary>
    private static void ApplyImageSelectionDefaults(object imageSelection)
    {
        ApplyToProperty(imageSelection, "Magnifier", static magnifier =>
        {
            SetPropertyDefault(magnifier, "Enable", true);
            SetPropertyDefault(magnifier, "Size", 220);
            SetPropertyDefault(magnifier, "CropSizeInImagePx", 300);
            SetPropertyDefault(magnifier, "FollowCursor", true);
            SetPropertyDefault(magnifier, "OffsetX", 16);
            SetPropertyDefault(magnifier, "OffsetY", 16);
        });
        ApplyToProperty(imageSelection, "ScaleBar", static scaleBar =>
        {
            SetPropertyDefault(scaleBar, "Enable", true);
            SetPropertyDefault(scaleBar, "DefaultUnit", "mm");
            SetPropertyDefault(scaleBar, "DefaultRealValue", 1.0);
            SetPropertyDefault(scaleBar, "DefaultPixels", 80);
            SetPropertyDefault(scaleBar, "MicronsPerPixel", 75.0);
            SetPropertyDefault(scaleBar, "MarginPx", 12);
            SetPropertyDefault(scaleBar, "HeightPx", 6);
            SetPropertyDefault(scaleBar, "Position", "BottomRight");
            SetPropertyDefault(scaleBar, "TextFontName", "Segoe UI");
            SetPropertyDefault(scaleBar, "TextFontSize", 9.0);
            SetPropertyDefault(scaleBar, "TextBold", true);
            SetPropertyDefault(scaleBar, "BarColor", "#000000");
            SetPropertyDefault(scaleBar, "BorderColor", "#FFFFFF");
            SetPropertyDefault(scaleBar, "TextColor", "#000000");
            SetPropertyDefault(scaleBar, "TextOutlineColor", "#FFFFFF");
        });
        ApplyToProperty(imageSelection, "Slideshow", static slideshow =>
        {
            SetPropertyDefault(slideshow, "EnableAutoRotate", true);
            SetPropertyDefault(slideshow, "AutoRotateIntervalMs", 1200);
            SetPropertyDefault(slideshow, "StopOnHover", true);
            SetPropertyDefault(slideshow, "StartAutomaticallyForFolder", true);
            SetPropertyDefault(slideshow, "SortMode", "Alphabetical");
            SetPropertyDefault(slideshow, "Loop", true);
            SetPropertyDefault(slideshow, "IncludeSubfolders", false);
            SetPropertyDefault(slideshow, "KeepLastDisplayedSlideWhenHovering", true);
        });
        ApplyToProperty(imageSelection, "FileSelection", static fileSelection =>
        {
            SetPropertyDefault(fileSelection, "PreferredBrowseMode", "Ask");
            SetPropertyDefault(fileSelection, "DefaultImageFolder", string.Empty);
            SetPropertyDefault(fileSelection, "AllowDragDrop", true);
            SetPropertyDefault(fileSelection, "ShowAbsolutePath", true);
            SetPropertyDefault(fileSelection, "ResolveRelativePathsFromApplicationBase", true);
        });
        ApplyToProperty(imageSelection, "Appearance", static appearance =>
        {
            SetPropertyDefault(appearance, "ShowImageStatus", true);
            SetPropertyDefault(appearance, "ShowExtractedFileRow", true);
            SetPropertyDefault(appearance, "ShowNoImageMessage", true);
            SetPropertyDefault(appearance, "NoImageMessageText", "No image selected.\r\nCliquez … pour choisir, ou glissez-déposez un fichier image / dossier ici.");
            SetPropertyDefault(appearance, "BorderStyle", "FixedSingle");
            SetPropertyDefault(appearance, "Padding", 12);
        });
        ApplyToProperty(imageSelection, "HoverBehavior", static hover =>
        {
            SetPropertyDefault(hover, "UseFullImageModeWhenNotHovering", false);
            SetPropertyDefault(hover, "RestoreNormalLayoutOnHover", false);
            SetPropertyDefault(hover, "HoverCheckIntervalMs", 60);
        });
    }

    /// <summary>
    /// Resolves the named property's value and instantiates it through GetOrCreatePropertyValue
    /// only when it reads null and the property exists. In that case the property is looked up
    /// twice, once in GetPropertyValue and once in FindProperty. apply is not called when the value
    /// stays null, for example for a read-only null property or a type without a public
    /// parameterless constructor.
    /// </summary>
    private static void ApplyToProperty(object target, string propertyName, Action<object> apply)
    {
        var value = GetPropertyValue(target, propertyName);
        if (value == null)
        {
            var property = FindProperty(target, propertyName);
            if (property != null)
            {
                value = GetOrCreatePropertyValue(target, property);
            }
        }

        if (value != null)
        {
            apply(value);
        }
    }

    /// <summary>
    /// Makes the property's value non-null when possible and discards the result. Used for sections
    /// that must exist but get no defaults.
    /// </summary>
    private static void EnsureProperty(object target, string propertyName)
    {
        var property = FindProperty(target, propertyName);
        if (property != null)
        {
            GetOrCreatePropertyValue(target, property);
        }
    }

    /// <summary>
    /// Read-only or missing properties are ignored. A value counts as missing only when GetValue
    /// returns null, so a non-nullable int keeps its current value, even 0. Any exception from
    /// reading or writing, such as one caused by a value whose type does not match the property, is
    /// swallowed and the property stays unchanged.
    /// </summary>
    private static void SetPropertyDefault(object target, string propertyName, object? value)
    {
        var property = FindProperty(target, propertyName);
        if (property == null || !property.CanWrite) return;

        try
        {
            var current = property.GetValue(target);
            if (current == null)
            {
                property.SetValue(target, value);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Works only when the property's value is, or can be made, a non-generic IDictionary;
    /// otherwise nothing is merged. Keys are compared through ContainsKey ignoring case, so a
    /// stored "unknown" blocks the default for "Unknown".
    /// </summary>
    private static void MergePropertyDefaults(object target, string propertyName, IDictionary<string, object?> defaults)
    {
        var property = FindProperty(target, propertyName);
        if (property == null) return;

        var dictionary = GetOrCreatePropertyValue(target, property) as IDictionary;
        if (dictionary == null) return;

        foreach (var entry in defaults)
        {
            if (!ContainsKey(dictionary, entry.Key))
            {
                dictionary[entry.Key] = entry.Value;
            }
        }
    }

    /// <summary>
    /// For a read-only property, returns the current value, possibly null, and never creates one.
    /// For a writable property, returns a non-null current value unchanged. Otherwise it builds the
    /// type (with Nullable&lt;T&gt; unwrapped to T) through its public parameterless constructor
    /// and stores it. A type without such a constructor, such as string or an interface, or any
    /// failure while creating or setting, yields null and leaves the property untouched.
    /// </summary>
    private static object? GetOrCreatePropertyValue(object target, PropertyInfo property)
    {
        if (!property.CanWrite)
        {
            return property.GetValue(target);
        }

        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        var value = property.GetValue(target);
        if (value != null)
        {
            return value;
        }

        try
        {
            if (type.GetConstructor(Type.EmptyTypes) == null)
            {
                return null;
            }

            value = Activator.CreateInstance(type);
            property.SetValue(target, value);
            return value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Applies GetOrCreatePropertyValue to each listed name in order. A repeated name does no harm,
    /// because the second pass finds a non-null value.
    /// </summary>
    private static void EnsureProperties(object target, IEnumerable<string> propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            var property = FindProperty(target, propertyName);
            if (property != null)
            {
                GetOrCreatePropertyValue(target, property);
            }
        }
    }

    /// <summary>
    /// Searches public instance properties, inherited ones included, and returns the first whose
    /// name matches ignoring case, or null. The property list is rebuilt by reflection on every
    /// call; nothing is cached.
    /// </summary>
    private static PropertyInfo? FindProperty(object target, string propertyName)
    {
        return target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(property => property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null both when the property does not exist and when its value is null, so callers
    /// cannot tell the two cases apart from the result.
    /// </summary>
    private static object? GetPropertyValue(object target, string propertyName)
    {
        return FindProperty(target, propertyName)?.GetValue(target);
    }

    /// <summary>
    /// Existing keys are matched by their ToString() ignoring case, whatever comparer the parent
    /// uses. For example, a loaded "caltemex" section is reused for "CalteMex". Seed entries
    /// are only added where the key is absent, so stored values win over the seed.
    /// </summary>
    private static IDictionary GetOrCreateSection(IDictionary parent, string key, IDictionary<string, object?>? seed)
    {
        object? existingKey = null;
        foreach (DictionaryEntry entry in parent)
        {
            if (string.Equals(entry.Key?.ToString(), key, StringComparison.OrdinalIgnoreCase))
            {
                existingKey = entry.Key;
                break;
            }
        }

        // When the stored entry is not a dictionary, for instance a string or a null value, a new
        // empty section is stored under key, spelled as passed here, and returned.
        var section = existingKey != null ? parent[existingKey] as IDictionary : null;
        if (section == null)
        {
            section = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            parent[key] = section;
        }

        if (seed != null)
        {
            foreach (var entry in seed)
            {
                if (!ContainsKey(section, entry.Key))
                {
                    section[entry.Key] = entry.Value;
                }
            }
        }

        return section;
    }

    /// <summary>
    /// Keys are converted with ToString, and entries with null or whitespace keys are dropped.
    /// Values are assigned as they are, so nested objects are shared with the source. Two keys that
    /// differ only in case end up as one entry, with the later one in enumeration order winning:
    /// "Taphonomy" = true followed by "taphonomy" = false leaves false.
    /// </summary>
    private static Dictionary<string, object?> CopyDictionary(IDictionary source)
    {
        var copy = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in source)
        {
            var key = entry.Key?.ToString();
            if (!string.IsNullOrWhiteSpace(key))
            {
                copy[key] = entry.Value;
            }
        }

        return copy;
    }

    /// <summary>
    /// Writes only when no key matches ignoring case; a stored null value still counts as present
    /// and is not replaced.
    /// </summary>
    private static void SetDefault(IDictionary dictionary, string key, object? value)
    {
        if (!ContainsKey(dictionary, key))
        {
            dictionary[key] = value;
        }
    }

    /// <summary>
    /// Scans every entry instead of calling the dictionary's own lookup, so matching ignores case
    /// even when the dictionary's comparer is case-sensitive. Null keys never match. Each call
    /// costs time linear in the number of entries.
    /// </summary>
    private static bool ContainsKey(IDictionary dictionary, string key)
    {
        foreach (DictionaryEntry entry in dictionary)
        {
            if (string.Equals(entry.Key?.ToString(), key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
