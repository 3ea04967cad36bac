/*
 * Turns a list of specimen image paths into a Word document with one full-page picture per
 * catalogue page. RenderCatalogueDocument first has CatalogueComposer render the pages as image
 * files in a private temporary folder. BuildWordDocument then places each page image in its own
 * paragraph of a new document written to a temporary path, and that document is moved over the
 * requested output. The temporary folder and document are removed in the finally block whether or
 * not the build succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TaxonomyImpact;

namespace PhoneScanner
{
    internal static class CatalogueRenderer
    {
        /// <summary>
        /// Requires options whose OutputKind is WordCataloguePages and whose OutputPath has a
        /// non-blank directory part; a bare file name such as "cat.docx" has an empty directory and
        /// is rejected.
        /// </summary>
        public static SpecimenCompositeBuildResult RenderCatalogueDocument(IReadOnlyList<string> imagePaths, CompositeOptions options)
        {
            if (options.OutputKind != ExportOutputKind.WordCataloguePages)
            {
                throw new ArgumentException("Rendered Word catalogue options are required.", nameof(options));
            }

            var outputFolder = Path.GetDirectoryName(options.OutputPath);
            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                throw new InvalidOperationException("The Word output folder is invalid.");
            }

            Directory.CreateDirectory(outputFolder);

            // A new GUID-named folder on each call gives every render its own place for page
            // images.
            var temporaryFolder = Path.Combine(
                Path.GetTempPath(),
                "CalteMex",
                "SpecimenImagesCatalogueRenderedWord",
                Guid.NewGuid().ToString("N"));

            // The document is built beside the target under a unique name, so a failure before the
            // move leaves any existing file at OutputPath untouched.
            var temporaryDocumentPath = options.OutputPath + ".tmp-" + Guid.NewGuid().ToString("N") + ".docx";

            try
            {
                Directory.CreateDirectory(temporaryFolder);

                var pageExtension = options.ImageFormat == SnapshotImageFormat.Jpeg ? ".jpg" : ".png";
                var pageImagePath = Path.Combine(temporaryFolder, "catalogue" + pageExtension);

                // Copies the caller's layout settings but asks for plain image output into the
                // temporary folder, with JPEG giving .jpg and every other format .png.
                var pageOptions = new CompositeOptions(
                    ExportOutputKind.Image,
                    pageImagePath,
                    options.ImageFormat,
                    options.IdStyle,
                    options.DescriptionStyle,
                    options.Orientation,
                    options.IncludeScaleBar,
                    options.StretchImages,
                    options.CustomText,
                    options.Columns,
                    options.LeftBinderMarginInches);

                var pages = CatalogueComposer.SaveCatalogue(imagePaths, pageOptions);
                BuildWordDocument(temporaryDocumentPath, pages.OutputPaths, options.Orientation);

                // Reached only after BuildWordDocument has saved and disposed the document;
                // overwrite: true replaces a document already at OutputPath.
                File.Move(temporaryDocumentPath, options.OutputPath, overwrite: true);

                // The page images are deleted in the finally block, so the reported output list
                // holds only the Word document.
                return new SpecimenCompositeBuildResult(
                    options.OutputPath,
                    pages.IncludedCount,
                    pages.SkippedRecords,
                    new[] { options.OutputPath });
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryDocumentPath))
                    {
                        File.Delete(temporaryDocumentPath);
                    }
                }
                catch
                {
                    // Best-effort temporary cleanup.
                }

                try
                {
                    if (Directory.Exists(temporaryFolder))
                    {
                        Directory.Delete(temporaryFolder, recursive: true);
                    }
                }
                catch
                {
                    // Best-effort temporary cleanup.
                }
            }
        }

        /// <summary>
        /// Writes one centred paragraph per page image, each after the first starting on a new
        /// page, then a zero-margin section sized to US Letter in the given orientation. Throws
        /// when the page list is empty.
        /// </summary>
        private static void BuildWordDocument(
            string outputPath,
            IReadOnlyList<string> pagePaths,
            PageOrientation orientation)
        {
            if (pagePaths.Count == 0)
            {
                throw new InvalidOperationException("No catalogue pages were created.");
            }

            using var wordDocument = WordprocessingDocument.Create(
                outputPath,
                DocumentFormat.OpenXml.WordprocessingDocumentType.Document);

            var mainPart = wordDocument.AddMainDocumentPart();
            mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body());
            var body = mainPart.Document.Body;

            var isPortrait = orientation == PageOrientation.Portrait;
            // US Letter in inches, swapped for landscape; the section below uses the same sizes in
            // twips (8.5 × 1440 = 12240, 11 × 1440 = 15840).
            var widthInches = isPortrait ? 8.5 : 11.0;
            var heightInches = isPortrait ? 11.0 : 8.5;

            // Image bounds are 0.02 inch smaller than the page in each dimension, e.g. 8.48 ×
            // 10.98 inches in portrait.
            const double imageSafetyInches = 0.02;
            var imageMaxWidthInches = widthInches - imageSafetyInches;
            var imageMaxHeightInches = heightInches - imageSafetyInches;

            // Each drawing gets its own id, counting up from the first one ImageDrawingBuilder
            // reports for this part.
            uint nextDocPrId = ImageDrawingBuilder.GetNextDrawingId(mainPart);
            for (var i = 0; i < pagePaths.Count; i++)
            {
                var drawing = ImageDrawingBuilder.CreateImageDrawing(
                    mainPart,
                    pagePaths[i],
                    imageMaxWidthInches,
                    imageMaxHeightInches,
                    nextDocPrId++,
                    40,
                    250,
                    true,
                    $"Specimen Images Catalogue page {i + 1}");

                var paragraphProperties = new ParagraphProperties(
                    new Justification { Val = JustificationValues.Center },
                    new SpacingBetweenLines { Before = "0", After = "0" });

                // The first paragraph starts the first page; later ones force a page break so each
                // image has its own page.
                if (i > 0)
                {
                    paragraphProperties.Append(new PageBreakBefore());
                }

                body.Append(new Paragraph(
                    paragraphProperties,
                    new Run(drawing)));
            }

            body.Append(CreateSectionProperties(isPortrait));

            mainPart.Document.Save();
        }

        private static SectionProperties CreateSectionProperties(bool isPortrait)
        {
            return new SectionProperties(
                new PageSize
                {
                    Width = isPortrait ? 12240U : 15840U,
                    Height = isPortrait ? 15840U : 12240U,
                    Orient = isPortrait ? PageOrientationValues.Portrait : PageOrientationValues.Landscape
                },
                new PageMargin
                {
                    Top = 0,
                    Right = 0U,
                    Bottom = 0,
                    Left = 0U,
                    Header = 0U,
                    Footer = 0U,
                    Gutter = 0U
                });
        }
    }
}
