/*
 * Holds the settings for a catalogue metadata editor: where the dropdown JSON lives and which
 * property names to read from it, where media files are found, which file extensions count as
 * images or videos, and the pixel sizes and texts used for layout and warnings. Every property
 * starts with a default. Normalize puts a default back wherever a value has been left null or out
 * of range. CreateDefault returns an instance that has already been through Normalize.
 */
using CalteMex;
using CalteMex.Collections;
using CalteMex.Entities;
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Distribution;

namespace WinFormsMdiPrototype
{
    public sealed class CatalogueMetadataControlSettings
    {
        public static CatalogueMetadataControlSettings CreateDefault()
        {
            var settings = new CatalogueMetadataControlSettings();
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Normalize gives back the same defaults as the property initializers for null strings and
        /// arrays and for out-of-range numbers, so a changed default has to be changed in both
        /// places. Calling it more than once leaves the values as they are after the first call.
        /// </summary>
        public void Normalize()
        {
            // A null path becomes an empty string, not the provider's dropdown folder that the
            // initializer uses.
            DropdownJsonPath ??= string.Empty;
            DropdownsRootPropertyName ??= "Dropdowns";
            DropdownItemsPropertyName ??= "Items";
            DropdownIdPropertyName ??= "Id";
            DropdownLabelPropertyName ??= "Label";
            DropdownDescriptionPropertyName ??= "Description";
            DropdownFieldsPropertyName ??= "Fields";
            MediaRootPath ??= string.Empty;
            SectionTitleText ??= "Catalogue Metadata";
            DefaultMediaCountText ??= "0";
            WarningToolTipText ??= "Saved value not found in current dropdown list.";
            MissingValuePrefix ??= "Displayed text:";
            MissingDropdownItemDescription ??= "Missing dropdown item";

            // Only a null array is replaced, so an empty array that was set on purpose stays
            // empty.
            ImageExtensions ??= [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp"];
            VideoExtensions ??= [".mp4", ".mov", ".avi", ".wmv", ".mkv", ".mpeg", ".mpg", ".m4v", ".webm"];

            // Sizes and positions must be positive; zero or negative is reset, so a RowHeight of 0
            // becomes 32.
            if (ValueXOffset <= 0) ValueXOffset = 110;
            if (StartY <= 0) StartY = 50;
            if (RowHeight <= 0) RowHeight = 32;
            if (ValueWidth <= 0) ValueWidth = 370;
            if (ValueHeight <= 0) ValueHeight = 27;
            if (PairLabelWidth <= 0) PairLabelWidth = 105;
            if (PairValueWidth <= 0) PairValueWidth = 70;
            // Gaps and offsets only need to be non-negative, so 0 is kept and only -1 or lower
            // falls back to the default.
            if (PairGap < 0) PairGap = 18;
            if (DatePickerWidth <= 0) DatePickerWidth = 220;
            if (NoteHeight <= 0) NoteHeight = 100;
            if (ControlWidth <= 0) ControlWidth = 520;
            if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20;
            if (WarningIconWidth <= 0) WarningIconWidth = 18;
            if (WarningIconHeight <= 0) WarningIconHeight = 18;
            if (WarningIconSpacing < 0) WarningIconSpacing = 6;
            if (WarningIconYOffset < 0) WarningIconYOffset = 4;
        }

        public string DropdownJsonPath { get; set; } = CalteMex.Collections.CollectionDataPathProvider.DropdownFolder ?? string.Empty;

        public string DropdownsRootPropertyName { get; set; } = "Dropdowns";

        public string DropdownItemsPropertyName { get; set; } = "Items";

        public string DropdownIdPropertyName { get; set; } = "Id";

        public string DropdownLabelPropertyName { get; set; } = "Label";

        public string DropdownDescriptionPropertyName { get; set; } = "Description";

        public string DropdownFieldsPropertyName { get; set; } = "Fields";

        public string MediaRootPath { get; set; } = string.Empty;

        public string[] ImageExtensions { get; set; } =
        [
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp"
        ];

        public string[] VideoExtensions { get; set; } =
        [
            ".mp4", ".mov", ".avi", ".wmv", ".mkv", ".mpeg", ".mpg", ".m4v", ".webm"
        ];

        public int ValueXOffset { get; set; } = 110;

        public int StartY { get; set; } = 50;

        public int RowHeight { get; set; } = 32;

        public int ValueWidth { get; set; } = 370;

        public int ValueHeight { get; set; } = 27;

        public int PairLabelWidth { get; set; } = 105;

        public int PairValueWidth { get; set; } = 70;

        public int PairGap { get; set; } = 18;

        public int DatePickerWidth { get; set; } = 220;

        public int NoteHeight { get; set; } = 100;

        public int ControlWidth { get; set; } = 520;

        public float SectionTitleFontSize { get; set; } = 20;

        /// <summary>
        /// Never normalized, so its default of -10 and any other negative value stay as set.
        /// </summary>
        public int SectionTitleXOffset { get; set; } = -10;

        public string SectionTitleText { get; set; } = "Catalogue Metadata";

        public string DefaultMediaCountText { get; set; } = "0";

        public int WarningIconWidth { get; set; } = 18;

        public int WarningIconHeight { get; set; } = 18;

        public int WarningIconSpacing { get; set; } = 6;

        public int WarningIconYOffset { get; set; } = 4;

        public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";

        public string MissingValuePrefix { get; set; } = "Displayed text:";

        public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";
    }
}
