/*
 * Turns a settings or section key into a display label. Blank keys give an empty string, keys
 * found in a case-insensitive table give their fixed text, and any other key is split into words
 * at case and digit boundaries. GetLabel is the only public entry point. FormatUnknownKey runs
 * only when the table has no match, and the table is only read after it is built.
 */
using System;
using System.Collections.Generic;

namespace PhoneScanner {
    internal static class LabelFormatter {
        /// <summary>
        /// Null, empty and whitespace-only keys all return an empty string, which also keeps a null
        /// key away from the dictionary lookup. The lookup ignores case, so "theme" and "THEME"
        /// both return "Application Theme". Only a miss falls through to FormatUnknownKey.
        /// </summary>
        public static string GetLabel(string key) => string.IsNullOrWhiteSpace(key)
                ? string.Empty
                : DisplayNames.TryGetValue(key, out var displayName)
                ? displayName
                : FormatUnknownKey(key);

        /// <summary>
        /// Inserts a space before an uppercase letter that follows a lowercase letter or a digit,
        /// then turns underscores into spaces and trims the ends. For example "SectionXLabel"
        /// becomes "Section XLabel": X follows n, but L follows the uppercase X. "Col2Width"
        /// becomes "Col2 Width", and "_my_key_" becomes "my key" after the replace and trim.
        /// </summary>
        private static string FormatUnknownKey(string key) {
            // Initial capacity only: it leaves room for the key plus eight inserted spaces, and a
            // key that needs more spaces just makes the list grow.
            var measuredLen = key.Length + 8;
            var spaced = new List<char>(measuredLen);

            for (int i = 0; i < key.Length; i++) {
                char ch = key[i];
                // The i > 0 test keeps the first character from getting a leading space and keeps
                // key[i - 1] in range. A run of capitals stays together, since each capital after
                // the first follows another capital, so "ABCDef" comes out unchanged.
                if (i > 0 && char.IsUpper(ch) && (char.IsLower(key[i - 1]) || char.IsDigit(key[i - 1]))) {
                    spaced.Add(' ');
                }
                spaced.Add(ch);
            }

            // Underscores are replaced only after the loop, so an uppercase letter after an
            // underscore gets no extra space: "a_B" yields "a B", not "a  B". Trim removes spaces
            // left by leading or trailing underscores.
            return new string([.. spaced]).Replace('_', ' ').Trim();
        }

        /// <summary>
        /// Keys match ignoring case. Entries are set through the indexer, so a key equal to an
        /// earlier one ignoring case replaces its text instead of throwing. Values equal to their
        /// keys return the key verbatim where the word splitter would insert spaces:
        /// "MatrixDescription1" and "CalteMex" would otherwise become "Matrix Description1" and
        /// "Calte Mex".
        /// </summary>
        private static readonly Dictionary<string, string> DisplayNames = new(StringComparer.OrdinalIgnoreCase) {
            ["Appearance"] = "Appearance",
            ["Theme"] = "Application Theme",
            ["CalteMex"] = "CalteMex",
            ["General"] = "General",
            ["CurrentEdition"] = "Current CalteMex edition",
            ["LicenseStatus"] = "License status",
            ["ProTrialStatus"] = "Legacy trial state",
            ["FeatureAccessMode"] = "Feature access mode",
            ["ShowSuccessfulStartupIndexingSummary"] = "Show successful startup indexing summary",
            ["Option"] = "Option",
            ["Collumn"] = "Collumn",
            ["Index"] = "Index",
            ["Dropdowns"] = "Dropdowns",
            ["Tooltip"] = "Tooltips",
            ["DisplayMode"] = "Tooltip Size",
            ["SmallMessages"] = "Small Tooltip Descriptions",
            ["Message"] = "Large Tooltip Descriptions",
            ["hiddenSettings"] = "hiddenSettings",
            ["PanelVisibility"] = "Panel Visibility",
            ["TooltipMessage"] = "Tooltip Messages",
            ["SplitterLastPosition"] = "Splitter Last Position",
            ["IndexColInventoryWidth"] = "Index Column Inventory Width",
            ["IndexColTaxonWidth"] = "Index Column Taxon Width",
            ["IndexColFileWidth"] = "Index Column File Width",
            ["UserControlPanels"] = "User Control Panels",
            ["TitleBar"] = "Title Bars",
            ["CollapsiblePanels"] = "Collapsible Specimen Panels",
            ["Enabled"] = "Enable Collapsible Specimen Panels",
            ["RememberState"] = "Remember Collapsed / Expanded State",
            ["DoubleClickTitleToToggle"] = "Double-click Title Bar to Toggle",
            ["ShowCollapsedSummaries"] = "Show Collapsed-panel Summaries",
            ["FontFamily"] = "Font Family",
            ["FontSize"] = "Font Size",
            ["Bold"] = "Bold",
            ["Italic"] = "Italic",
            ["Underline"] = "Underline",
            ["BackgroundColor"] = "Background Color",
            ["ForegroundColor"] = "Text Color",
            ["LeftPadding"] = "Left Padding",
            ["RightPadding"] = "Right Padding",
            ["AutoEllipsis"] = "Use Ellipsis for Long Titles",
            ["TextAlignment"] = "Text Alignment",
            ["ImageSelectionControl"] = "Image Selection Control",
            ["LabelAvery5267"] = "Label Avery 5267",
            ["GpsForm"] = "GPS Form",
            ["CatalogueMetadata"] = "Catalogue Metadata",
            ["EstimatedMonetaryValue"] = "Estimated Monetary Value",
            ["ObservedLithology"] = "Observed Lithology",
            ["RockMineralProperties"] = "Rock / Mineral Properties",
            ["SecondaryFossils"] = "Secondary Fossils",
            ["CollectionLocation"] = "Collection Location",
            ["TaxonomicIdentification"] = "Taxonomic Identification",
            ["PhysicalDescriptionGroup"] = "Physical Description Group",
            ["PhysicalDescription"] = "Physical Description",
            ["TaphonomySummary"] = "Taphonomy Summary",
            ["TaphonomyPreservation"] = "Taphonomy Preservation",
            ["Preparation"] = "Preparation",
            ["MatrixDescription1"] = "MatrixDescription1",
            ["MatrixDescription2"] = "MatrixDescription2",
            ["PaleoecologicalInterpretation"] = "Paleoecological Interpretation",
            ["Lithostratigraphic"] = "Lithostratigraphic",
            ["GeologicalAge"] = "Geological Age",
            ["MatrixSupport"] = "Matrix Support",
            ["ConservationState"] = "Conservation State",
            ["ConservationRecommendations"] = "Conservation Recommendations",
            ["ConditionMonitoring"] = "Condition Monitoring",
            ["HandlingAndTransport"] = "Handling And Transport",
            ["PublicExhibitLabel"] = "Public Exhibit Label",
            ["ChildrenExhibitLabel"] = "Children Exhibit Label",
            ["MuseumExibition"] = "Museum Exibition",
            ["MuseumExibitionValue"] = "Museum Exibition Value",
            ["ScientificValue"] = "Scientific Value",
            ["SourceAndAssets"] = "Source And Assets",
            ["DigitalDocuments"] = "Digital Documents",
            ["ArticleOrBookReferences"] = "Article Or Book References",
            ["WebsiteOrLocaldocReferences"] = "Website Or Localdoc References",
            ["DrawingColoring"] = "Drawing Coloring",
            ["FormationDrawing"] = "Formation Drawing",
            ["AcquisitionDetails"] = "Acquisition Details",
            ["RecordIdentity"] = "Record Identity",
            ["ScientificClassification"] = "Scientific Classification",
            ["Magnifier"] = "Magnifier",
            ["ScaleBar"] = "Scale Bar",
            ["FileSelection"] = "File Selection",
            ["HoverBehavior"] = "Hover Behavior",
            ["Slideshow"] = "Slideshow",
            ["ToolTip"] = "Tool Tip",
            ["EnableAutoRotate"] = "Enable Auto Rotate",
            ["AutoRotateIntervalMs"] = "Auto Rotate Interval Ms",
            ["DefaultUnit"] = "Default Unit",
            ["DefaultRealValue"] = "Default Real Value",
            ["DefaultPixels"] = "Default Pixels",
            ["CropSizeInImagePx"] = "Crop Size In Image Px",
            ["MicronsPerPixel"] = "Microns Per Pixel",
            ["TextFontName"] = "Text Font Name",
            ["TextFontSize"] = "Text Font Size",
            ["TextBold"] = "Text Bold",
            ["BarColor"] = "Bar Color",
            ["BorderColor"] = "Border Color",
            ["TextColor"] = "Text Color",
            ["TextOutlineColor"] = "Text Outline Color",
            ["OffsetX"] = "Offset X",
            ["OffsetY"] = "Offset Y",
            ["MarginPx"] = "Margin Px",
            ["HeightPx"] = "Height Px",
            ["SectionSaveTimerIntervalMs"] = "Section Save Timer Interval Ms",
            ["SectionActiveBorder"] = "Section Active Border",
            ["SectionXLabelPosition"] = "Section X Label Position",
            ["SectionFixHeight"] = "Section Fix Height",
            ["SectionHeight"] = "Section Height",
            ["SectionCollapsedHeight"] = "Section Collapsed Height",
            ["SectionExpandedHeightFallback"] = "Section Expanded Height Fallback",
            ["TooltipAutoPopDelayMs"] = "Tooltip Auto Pop Delay Ms",
            ["TooltipInitialDelayMs"] = "Tooltip Initial Delay Ms",
            ["TooltipReshowDelayMs"] = "Tooltip Reshow Delay Ms",
            ["TooltipShowAlways"] = "Tooltip Show Always",
            ["TaGeologicalAgephonomy"] = "Ta Geological Agephonomy"
        };
    }
}
