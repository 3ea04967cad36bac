/*
 * Default title, spacing, size and label values for the taxonomic identification editor, which
 * reads them when it builds and relays out its three multiline text rows. No value here is
 * validated.
 */
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public sealed class TaxonomicIdentificationControlSettings
    {
        public string SectionTitleText { get; set; } = "Taxonomic Identification";
        public string SectionTitleName { get; set; } = "TaxonomicIdentification";
        public string SectionTitleFontFamily { get; set; } = "Segoe UI";
        public float SectionTitleFontSize { get; set; } = 20f;
        public int SectionTitleOffsetX { get; set; } = -10;
        public int SectionTitleY { get; set; }
        public int ValueLeftOffsetFromLabel { get; set; } = 110;
        public int StartY { get; set; } = 50;
        public int RowHeight { get; set; } = 32;
        /// <summary>
        /// Added to each row's y, so a value box sits 2 pixels above its label.
        /// </summary>
        public int ValueControlOffsetY { get; set; } = -2;
        public int MultilineExtraSpacing { get; set; } = 8;
        public int ValueWidth { get; set; } = 370;
        public int ValueHeight { get; set; } = 27;
        /// <summary>
        /// Multiline rows use these heights instead of ValueHeight. The next row starts that height
        /// plus MultilineExtraSpacing lower, for example 50 + 100 + 8 = 158 for the second row.
        /// </summary>
        public int TextHeight { get; set; }= 100;
        public int AttributionSupportedByHeight { get; set; } = 80;
        public int SpeciesLevelRequiresHeight { get; set; } = 80;
        public string TextLabel { get; set; } = "Text";
        public string AttributionSupportedByLabel { get; set; } = "Attribution\r\n supported by";
        public string SpeciesLevelRequiresLabel { get; set; } = "Species level\r\n requires";
        public ScrollBars TextBoxScrollBars { get; set; } = ScrollBars.Vertical;
        public string ControlName { get; set; } = "TaxonomicIdentificationControl";
        public int ControlWidth { get; set; } = 520;
        public int ControlBottomPadding { get; set; } = 1;
    }
}
