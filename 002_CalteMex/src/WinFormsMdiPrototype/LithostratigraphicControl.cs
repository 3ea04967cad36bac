/*
 * Supplies the RuntimeSettings object that drives the lithostratigraphic editor's layout, labels
 * and tooltips, and the property names used to read dropdown and site JSON. The constructor calls
 * LoadLithostratigraphicRuntimeSettings before InitializeComponent, because every row position,
 * size and label built there is read from _runtimeSettings. The loader starts from compiled
 * defaults and overlays a "LithostratigraphicControlSettings" object from the application settings
 * file when one exists. It then runs ApplyDefaults to restore null strings and out-of-range sizes.
 * Right after loading, the constructor replaces both folder paths with the collection data
 * folders, so those two values from the file do not take effect.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Geology.Domain;
using CalteMex.ProfileSupport;
using CalteMex.UI;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public partial class LithostratigraphicControl
        : SectionEditorControlBase<MuseumSpecimenRecord, Lithostratigraphic>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private void LoadLithostratigraphicRuntimeSettings()
        {
            // Resetting first means each early return below leaves plain defaults in place, even
            // if this method runs more than once.
            _runtimeSettings = RuntimeSettings.CreateDefault();

            try
            {
                var settingsPath = CalteMex.Distribution.CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                // A read error or malformed JSON anywhere in the file lands in the catch and falls
                // back to defaults.
                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (!document.RootElement.TryGetProperty("LithostratigraphicControlSettings", out var element))
                {
                    return;
                }

                // Properties absent from the section keep their initializer values, because the
                // object is constructed first and only the listed members are set. Names are
                // matched with System.Text.Json's default case-sensitive rules, so "rowHeight"
                // would be ignored. A JSON null overwrites a string default with null, which
                // ApplyDefaults then restores. A type mismatch, such as text where a number is
                // expected, throws and drops to the catch.
                var loaded = JsonSerializer.Deserialize<RuntimeSettings>(element.GetRawText());
                // This is null only when the section itself is the JSON literal null.
                if (loaded == null)
                {
                    return;
                }

                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch
            {
                // Any failure discards a partial load completely, so no value from the file
                // survives.
                _runtimeSettings = RuntimeSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Most values are read once, while InitializeComponent builds the rows, and are read again
        /// by the dropdown, site-file and tooltip code.
        /// </summary>
        private sealed class RuntimeSettings
        {
            // --- Path and page identity ---
            public string SiteJsonFolderPath { get; set; } = CollectionDataPathProvider.SitesFolder ?? string.Empty;
            public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;
            /// <summary>
            /// LoadDynamicDropdownItems compares dropdown names against this key
            /// case-insensitively. On a match, it builds the Site list by scanning site files
            /// instead of reading Dropdown.json, so this key must differ from the other dropdown
            /// keys.
            /// </summary>
            public string SiteDropdownKey { get; set; } = "__SITE_FILES__";
            /// <summary>
            /// This is the search pattern for Directory.GetFiles; only the top level of the site
            /// folder is scanned.
            /// </summary>
            public string SiteFilePattern { get; set; } = "*.json";
            public string ControlName { get; set; } = "LithostratigraphicControl";
            public int ControlWidth { get; set; } = 545;
            /// <summary>
            /// This is added to the final row cursor to give the control height, unless a fixed
            /// height is in force. With the defaults the cursor ends at 326, so the height is 327.
            /// </summary>
            public int FinalHeightPadding { get; set; } = 1;

            // --- Section title ---
            public string SectionName { get; set; } = "Lithostratigraphic";
            public string SectionTitleText { get; set; } = "Lithostratigraphic";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20F;
            /// <summary>
            /// This is relative to x_Label_Position, so the default of -10 pulls the title slightly
            /// left of the row labels.
            /// </summary>
            public int SectionTitleXOffset { get; set; } = -10;
            public int SectionTitleY { get; set; }

            // --- Top-right mode checkbox ---
            public string FreeTextCheckboxName { get; set; } = "chk_FreeTextMode";
            public string FreeTextCheckboxText { get; set; } = "Text mode";
            public int FreeTextCheckboxX { get; set; } = 390;
            public int FreeTextCheckboxY { get; set; } = 12;
            public string FreeTextCheckboxToolTip { get; set; } = "Switch between dropdown mode and free text mode.";

            // --- Main row layout ---
            public int ValueXOffset { get; set; } = 110; // xValue = xLabel + ValueXOffset
            /// <summary>
            /// With the defaults, the five dropdown rows sit at y 50, 84, 118, 152 and 186, and the
            /// Note row at 220. The multiline note then adds 100 + 6, so the cursor ends at 326.
            /// Warning icons sit at combo.Right + WarningIconSpacing and 4 pixels lower than the
            /// combo.
            /// </summary>
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 34;
            public int ControlHeight { get; set; } = 27;
            public int TextBoxWidth { get; set; } = 370;
            public int ComboWidth { get; set; } = 370;
            public int WarningIconWidth { get; set; } = 18;
            public int WarningIconHeight { get; set; } = 18;
            public int WarningIconSpacing { get; set; } = 6;
            public int WarningIconYOffset { get; set; } = 4;
            public int ComboLabelYOffset { get; set; } = 3;
            public int MultilineBottomGap { get; set; } = 6;
            public int TextBoxTopOffset { get; set; }

            // --- Note block ---
            public int NoteHeight { get; set; } = 100;

            // --- Labels shown to the user ---
            public string LabelLocality { get; set; } = "Site";
            public string LabelRegion { get; set; } = "Region";
            public string LabelFormation { get; set; } = "Formation";
            public string LabelGroup { get; set; } = "Group";
            public string LabelDepositionalEnvironment { get; set; } = "Depositional Envir.";
            public string LabelNote { get; set; } = "Note";

            // --- Dropdown names ---
            public string RegionDropdownKey { get; set; } = "Region";
            public string FormationDropdownKey { get; set; } = "Formation";
            public string GroupDropdownKey { get; set; } = "Group";
            public string DepositionalEnvironmentDropdownKey { get; set; } = "DepositionalEnvironment";

            // --- Warning and error tooltip text ---
            public string MissingGuidTooltipFormat { get; set; } = "{0}: the saved GUID no longer exists in the dropdown. The original text is shown.";
            public string MissingValueTooltipFormat { get; set; } = "Saved value not found in dropdown list. Displayed text: \"{0}\"";
            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";

            // --- JSON structure used when reading Dropdown.json ---
            public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
            public string DropdownItemsPropertyName { get; set; } = "Items";
            public string DropdownIdPropertyName { get; set; } = "Id";
            public string DropdownLabelPropertyName { get; set; } = "Label";
            public string DropdownDescriptionPropertyName { get; set; } = "Description";
            public string DropdownFieldsPropertyName { get; set; } = "Fields";

            // --- JSON structure used when reading individual Site files ---
            public string SiteLithoRoot1 { get; set; } = "geology_and_context";
            public string SiteLithoRoot2 { get; set; } = "lithostratigraphy";
            public string SiteLocalityProperty { get; set; } = "locality";
            public string SiteFormationProperty { get; set; } = "formation";
            public string SiteRecordIdentityProperty { get; set; } = "record_identity";
            public string SiteDesignationProperty { get; set; } = "designation";
            public string SiteRecordTitleProperty { get; set; } = "record_title";
            public string SiteProvenanceProperty { get; set; } = "provenance";
            public string SiteRegionProperty { get; set; } = "region";

            // --- Site dropdown preview text ---
            public string SiteDescriptionLocalityFormat { get; set; } = "Locality: {0}";
            public string SiteDescriptionRegionFormat { get; set; } = "Region: {0}";
            public string SiteDescriptionFormationFormat { get; set; } = "Formation: {0}";
            public string SiteDescriptionSeparator { get; set; } = " | ";

            /// <summary>
            /// The loader also falls back to this instance on any failure.
            /// </summary>
            public static RuntimeSettings CreateDefault()
            {
                var settings = new RuntimeSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Repairs a deserialized instance: null strings regain their defaults, and
            /// non-positive sizes that would collapse the layout are reset.
            /// </summary>
            public void ApplyDefaults()
            {
                DropdownJsonPath ??= string.Empty;
                SiteJsonFolderPath ??= string.Empty;
                SiteDropdownKey ??= "__SITE_FILES__";
                SiteFilePattern ??= "*.json";
                ControlName ??= "LithostratigraphicControl";
                if (ControlWidth <= 0) ControlWidth = 545;
                // Zero padding is kept; only a negative value is replaced.
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;

                SectionName ??= "Lithostratigraphic";
                SectionTitleText ??= "Lithostratigraphic";
                SectionTitleFontFamily ??= "Segoe UI";
                if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20F;

                // Position values such as FreeTextCheckboxX/Y, SectionTitleXOffset/Y and the
                // label, icon and textbox Y offsets are not checked here and are used as given.
                FreeTextCheckboxName ??= "chk_FreeTextMode";
                FreeTextCheckboxText ??= "Text mode";
                FreeTextCheckboxToolTip ??= "Switch between dropdown mode and free text mode.";

                // For example, a RowHeight of 0 from the file becomes 34, so the rows do not stack
                // on one line.
                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (RowHeight <= 0) RowHeight = 34;
                if (ControlHeight <= 0) ControlHeight = 27;
                if (TextBoxWidth <= 0) TextBoxWidth = 370;
                if (ComboWidth <= 0) ComboWidth = 370;
                if (WarningIconWidth <= 0) WarningIconWidth = 18;
                if (WarningIconHeight <= 0) WarningIconHeight = 18;
                // Zero spacing is allowed and puts the warning icon flush against the combo.
                if (WarningIconSpacing < 0) WarningIconSpacing = 6;
                if (NoteHeight <= 0) NoteHeight = 100;

                LabelLocality ??= "Site";
                LabelRegion ??= "Region";
                LabelFormation ??= "Formation";
                LabelGroup ??= "Group";
                LabelDepositionalEnvironment ??= "Depositional Envir.";
                LabelNote ??= "Note";

                RegionDropdownKey ??= "Region";
                FormationDropdownKey ??= "Formation";
                GroupDropdownKey ??= "Group";
                DepositionalEnvironmentDropdownKey ??= "DepositionalEnvironment";
                // Both tooltip formats are passed to string.Format, so a custom value needs its
                // {0} placeholder.
                MissingGuidTooltipFormat ??= "{0}: the saved GUID no longer exists in the dropdown. The original text is shown.";
                MissingValueTooltipFormat ??= "Saved value not found in dropdown list. Displayed text: \"{0}\"";
                MissingDropdownItemDescription ??= "Missing dropdown item";

                DropdownsRootPropertyName ??= "Dropdowns";
                DropdownItemsPropertyName ??= "Items";
                DropdownIdPropertyName ??= "Id";
                DropdownLabelPropertyName ??= "Label";
                DropdownDescriptionPropertyName ??= "Description";
                DropdownFieldsPropertyName ??= "Fields";

                SiteLithoRoot1 ??= "geology_and_context";
                SiteLithoRoot2 ??= "lithostratigraphy";
                SiteLocalityProperty ??= "locality";
                SiteFormationProperty ??= "formation";
                SiteRecordIdentityProperty ??= "record_identity";
                SiteDesignationProperty ??= "designation";
                SiteRecordTitleProperty ??= "record_title";
                SiteProvenanceProperty ??= "provenance";
                SiteRegionProperty ??= "region";

                SiteDescriptionLocalityFormat ??= "Locality: {0}";
                SiteDescriptionRegionFormat ??= "Region: {0}";
                SiteDescriptionFormationFormat ??= "Formation: {0}";
                SiteDescriptionSeparator ??= " | ";
            }
        }
    }
}
