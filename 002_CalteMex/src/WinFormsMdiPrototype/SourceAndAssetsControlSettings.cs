/*
 * Holds the mutable values that SourceAndAssetsControl reads while building its layout: title font
 * and text, row spacing, value box sizes, field labels, per-field multiline heights, and the root
 * control's name and size. The control creates a fresh instance when it is given null, so each
 * property initializer here is the effective default.
 */
using System.Runtime.CompilerServices;

//-------------------------------------------------

    namespace WinFormsMdiPrototype
    {
    //-------------------------------------------------

        public sealed class SourceAndAssetsControlSettings
        {
            // --- Section title ---
            public int SectionTitleY { get; set; }
            public string SectionTitleText { get; set; } = "Source & Assets";
            public string SectionTitleName { get; set; } = "SourceAndAssets";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            /// <summary>
            /// Added to the shared label column x, so -10 moves the title 10 px left of the labels.
            /// </summary>
            public int SectionTitleOffsetX { get; set; } = -10;

            // --- Layout ---
            public int ValueLeftOffsetFromLabel { get; set; } = 110;
            public int StartY { get; set; } = 50;
            /// <summary>
            /// Advance per single-line row; with ValueHeight at 27 this leaves a 5 px gap between
            /// boxes.
            /// </summary>
            public int RowHeight { get; set; } = 32;

            public int ValueControlOffsetY { get; set; } = -2;
            public int ValueWidth { get; set; } = 370;
            public int ValueHeight { get; set; } = 27;
            public int DefaultMultilineHeight { get; set; } = 60;
            /// <summary>
            /// Added after a multiline box's own height, so a 60 px box advances the cursor by 68
            /// px.
            /// </summary>
            public int MultilineExtraSpacing { get; set; } = 8;

            // --- Field labels ---
            public string SourceTypeLabel { get; set; } = "Source - Type";
            public string SourceFileNameLabel { get; set; } = "Source - File name";
            public string SourcePrimaryIdLabel { get; set; } = "Source - Primary ID";

            public string ImageExtractedFileLabel { get; set; } = "Image - Extracted file";
            public string ImageMimeTypeLabel { get; set; } = "Image - MIME type";
            public string ImageWidthPxLabel { get; set; } = "Image - Width (px)";
            public string ImageHeightPxLabel { get; set; } = "Image - Height (px)";

            public string EducationalComicStripLabel { get; set; } = "Educational comic strip";
        
            // --- Multiline overrides (per-field heights) ---
            public int SourceFileNameHeight { get; set; } = 60;
            public int ImageExtractedFileHeight { get; set; } = 60;
            public int EducationalComicStripHeight { get; set; } = 60;

            // --- Root control ---
            public string ControlName { get; set; } = "SourceAndAssetsControl";
            public int ControlWidth { get; set; } = 520;
            /// <summary>
            /// Added to the final cursor to set the control height, unless the control uses a fixed
            /// height.
            /// </summary>
            public int ControlBottomPadding { get; set; } = 1;
        }
    
    //-------------------------------------------------
    }
