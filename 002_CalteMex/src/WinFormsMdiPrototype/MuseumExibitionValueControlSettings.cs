/*
 * Holds the text, dropdown keys and layout numbers for the museum exhibition value editor, with
 * defaults given as property initializers. Normalize restores null strings and out-of-range sizes
 * to their defaults, and CreateDefault returns an instance that has already been normalized.
 */
using System;

namespace WinFormsMdiPrototype
{
    public sealed class MuseumExibitionValueControlSettings
    {
        /// <summary>
        /// Falls back to an empty string when the provider has no folder.
        /// </summary>
        public string DropdownJsonPath { get; set; } = CalteMex.Collections.CollectionDataPathProvider.DropdownFolder ?? string.Empty;

        public string SectionTitleText { get; set; } = "Museum Exhibition Value";
        public string ProvenanceLabelText { get; set; } = "Provenance";
        public string AestheticAppealLabelText { get; set; } = "Aesthetic Appeal";
        /// <summary>
        /// The embedded line break splits the label over two lines.
        /// </summary>
        public string SystematicCollectionsLabelText { get; set; } = "Systematic\r\n  Collections";
        public string NoteLabelText { get; set; } = "Note";

        /// <summary>
        /// Each key picks one dropdown list inside the resolved JSON file and also forms part of
        /// the editor's cache key.
        /// </summary>
        public string ProvenanceDropdownKey { get; set; } = "MuseumExhibitProvenance";
        public string AestheticAppealDropdownKey { get; set; } = "MuseumExhibitAestheticAppealDisplay";
        public string SystematicCollectionsDropdownKey { get; set; } = "MuseumExhibitSystematicCollections";

        public int SectionTitleFontSize { get; set; } = 20;
        public int SectionTitleLeftOffset { get; set; } = -10;

        /// <summary>
        /// Added to the control's label x position to place the value column.
        /// </summary>
        public int XValueOffset { get; set; } = 110;
        public int InitialY { get; set; } = 50;

        /// <summary>
        /// Vertical step for each combo row; the note row uses NoteHeight plus MultilineSpacing
        /// instead.
        /// </summary>
        public int RowHeight { get; set; } = 32;
        public int ValueWidth { get; set; } = 370;
        public int SingleLineHeight { get; set; } = 27;
        public int NoteHeight { get; set; } = 100;
        public int ControlWidth { get; set; } = 520;
        public int ControlBottomPadding { get; set; } = 1;
        public int MultilineSpacing { get; set; } = 8;

        /// <summary>
        /// Icon size for the warning picture box; width and spacing are also passed to the combo
        /// warning layout.
        /// </summary>
        public int WarningIconWidth { get; set; } = 18;
        public int WarningIconHeight { get; set; } = 18;
        public int WarningIconSpacing { get; set; } = 6;
        public int WarningIconYOffset { get; set; } = 4;

        public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";
        public string MissingValuePrefix { get; set; } = "Displayed text:";
        public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";

        public static MuseumExibitionValueControlSettings CreateDefault()
        {
            var settings = new MuseumExibitionValueControlSettings();
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Null strings get their defaults, but empty strings are kept. Numbers at or below each
        /// threshold are reset: for example, ValueWidth 50 becomes 370 while 51 stays. Icon spacing
        /// and Y offset accept zero and reset only negatives. XValueOffset, InitialY,
        /// SectionTitleLeftOffset and ControlBottomPadding are never changed.
        /// </summary>
        public void Normalize()
        {
            SectionTitleText ??= "Museum Exhibition Value";
            ProvenanceLabelText ??= "Provenance";
            AestheticAppealLabelText ??= "Aesthetic Appeal";
            SystematicCollectionsLabelText ??= "Systematic Collections";
            NoteLabelText ??= "Note";

            ProvenanceDropdownKey ??= "MuseumExhibitProvenance";
            AestheticAppealDropdownKey ??= "MuseumExhibitAestheticAppealDisplay";
            SystematicCollectionsDropdownKey ??= "MuseumExhibitSystematicCollections";
            DropdownJsonPath ??= string.Empty;

            WarningToolTipText ??= "Saved value not found in current dropdown list.";
            MissingValuePrefix ??= "Displayed text:";
            MissingDropdownItemDescription ??= "Missing dropdown item";

            // A font size of zero or less would fail when the title font is built, so it is reset
            // to 20.
            if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20;
            if (ValueWidth <= 50) ValueWidth = 370;
            if (SingleLineHeight <= 18) SingleLineHeight = 27;
            if (NoteHeight <= 30) NoteHeight = 100;
            if (RowHeight <= 20) RowHeight = 32;
            if (ControlWidth <= 200) ControlWidth = 520;
            if (MultilineSpacing <= 0) MultilineSpacing = 8;
            if (WarningIconWidth <= 0) WarningIconWidth = 18;
            if (WarningIconHeight <= 0) WarningIconHeight = 18;
            if (WarningIconSpacing < 0) WarningIconSpacing = 6;
            if (WarningIconYOffset < 0) WarningIconYOffset = 4;
        }
    }
}
