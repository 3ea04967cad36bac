/*
 * Builds a Word catalogue of specimen images, laid out as a bordered table with one image,
 * identifier and description per cell. BuildWordCatalogue loads the specimens through
 * CatalogueComposer and writes each image to a per-call temporary folder, optionally redrawn onto
 * a fixed 1000x700 canvas. CreateDocument then assembles the title, table and page section into a
 * temporary .docx beside the target. That file is moved over the output path only after it has
 * been fully saved. The temporary file and folder are removed in a finally block whether the build
 * succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TaxonomyImpact;

namespace PhoneScanner
{
    internal static class SpecimenCatalogueWriter
    {
        /// <summary>
        /// Rejects any options whose output kind is not WordDocument, and rejects runs with fewer
        /// than two readable images. Returns the output path, the count of placed images and the
        /// skipped records; the loaded collection is disposed on return or throw through its using
        /// declaration.
        /// </summary>
        public static SpecimenCompositeBuildResult BuildWordCatalogue(
            IReadOnlyList<string> ids,
            CompositeOptions options)
        {
            if (options.OutputKind != ExportOutputKind.WordDocument)
            {
                throw new ArgumentException(
                    "Word catalogue options are required.",
                    nameof(options));
            }

            using SpecimenCollection imageRun =
                CatalogueComposer.LoadSpecimens(ids, options);

            if (imageRun.Items.Count < 2)
            {
                throw new InvalidOperationException(
                    "At least two of the selected specimen records must " +
                    "contain readable images.");
            }

            // A bare file name such as "catalogue.docx" yields an empty directory, so it is
            // rejected here rather than written to an implicit working directory.
            string outputFolder = Path.GetDirectoryName(options.OutputPath);

            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                throw new InvalidOperationException(
                    "The Word output folder is invalid.");
            }

            Directory.CreateDirectory(outputFolder);

            // The GUID segment gives each call its own image folder, so parallel builds cannot
            // overwrite each other's exported files.
            string workingFolder = Path.Combine(
                Path.GetTempPath(),
                "CalteMex",
                "SpecimenImagesCatalogueWord",
                Guid.NewGuid().ToString("N"));

            // The temporary document sits next to the final path, so the later move stays in the
            // same folder. If CreateDocument throws, any existing output file is left untouched.
            string temporaryDocumentPath = options.OutputPath + ".tmp-" +
                Guid.NewGuid().ToString("N") + ".docx";

            try
            {
                Directory.CreateDirectory(workingFolder);

                var imagePaths = ExportDocumentImages(
                    imageRun.Items,
                    workingFolder,
                    options.ImageFormat,
                    options.StretchImages);

                CreateDocument(
                    temporaryDocumentPath,
                    imageRun.Items,
                    imagePaths,
                    options);

                // After this move the temporary path no longer exists, so the cleanup below finds
                // nothing to delete on success.
                File.Move(
                    temporaryDocumentPath,
                    options.OutputPath,
                    overwrite: true);

                return new SpecimenCompositeBuildResult(
                    options.OutputPath,
                    imageRun.Items.Count,
                    imageRun.SkippedRecords,
                    new[] { options.OutputPath });
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot replace the original exception or
                // discard the successful return value.
                try
                {
                    if (File.Exists(temporaryDocumentPath))
                    {
                        File.Delete(temporaryDocumentPath);
                    }
                }
                catch
                {
                }

                try
                {
                    if (Directory.Exists(workingFolder))
                    {
                        Directory.Delete(workingFolder, recursive: true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes one file per item and returns the paths in the same order as the items.
        /// CreateDocument depends on that order by reading imagePaths[itemIndex]. Jpeg maps to
        /// ".jpg" and every other format to ".png".
        /// </summary>
        private static IReadOnlyList<string> ExportDocumentImages(
            IReadOnlyList<Specimen2> items,
            string folder,
            SnapshotImageFormat format,
            bool stretchImages)
        {
            string extension = format == SnapshotImageFormat.Jpeg
                ? ".jpg"
                : ".png";

            var paths = new List<string>(items.Count);

            for (int index = 0; index < items.Count; index++)
            {
                // Index 0 becomes "specimen-001"; past 999 the number simply widens to four digits
                // and stays unique.
                string path = Path.Combine(
                    folder,
                    $"specimen-{index + 1:D3}{extension}");

                // Only the stretched copy is disposed here; the item's own image stays owned by
                // the loaded collection.
                if (stretchImages)
                {
                    using Image fitted = CreateStretchedImage(items[index].Image);
                    CatalogueComposer.SaveImage(
                        fitted,
                        path,
                        format);
                }
                else
                {
                    CatalogueComposer.SaveImage(
                        items[index].Image,
                        path,
                        format);
                }

                paths.Add(path);
            }

            return paths;
        }

        /// <summary>
        /// Draws the source over the whole 1000x700 canvas without keeping its aspect ratio. For
        /// example, a 2000x1000 image is scaled by 0.5 horizontally and 0.7 vertically. The white
        /// fill shows only through transparent source pixels, and the caller disposes the returned
        /// bitmap.
        /// </summary>
        private static Bitmap CreateStretchedImage(Image source)
        {
            var result = new Bitmap(1000, 700, PixelFormat.Format24bppRgb);

            using Graphics graphics = Graphics.FromImage(result);
            graphics.Clear(System.Drawing.Color.White);
            graphics.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode =
                System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(source, new Rectangle(0, 0, 1000, 700));

            return result;
        }

        private static void CreateDocument(
            string documentPath,
            IReadOnlyList<Specimen2> items,
            IReadOnlyList<string> imagePaths,
            CompositeOptions options)
        {
            using WordprocessingDocument document =
                WordprocessingDocument.Create(
                    documentPath,
                    WordprocessingDocumentType.Document);

            MainDocumentPart mainPart = document.AddMainDocumentPart();
            mainPart.Document = new Document(new Body());
            Body body = mainPart.Document.Body!;

            // A blank or whitespace custom text falls back to the default title; other text is
            // trimmed.
            string title = string.IsNullOrWhiteSpace(options.CustomText)
                ? "Specimen Images Catalogue"
                : options.CustomText.Trim();

            // Font sizes are in half-points, so 32 gives a 16 pt title.
            body.Append(CreateTextParagraph(title, bold: true, italic: false,
                fontHalfPoints: 32, spacingAfterTwips: 220));

            // Keeps the column count between 1 and the item count: Columns=5 with 3 items gives 3,
            // and Columns=0 gives 1.
            int columns = Math.Clamp(options.Columns, 1, Math.Max(1, items.Count));
            var table = new Table();
            table.AppendChild(CreateTableProperties());

            var grid = new TableGrid();
            for (int index = 0; index < columns; index++)
            {
                grid.Append(new GridColumn());
            }

            table.Append(grid);
            // Drawing ids start at the next free id in the part and increase once per image, so
            // each inline picture gets a distinct id.
            uint nextImageId = ImageDrawingBuilder.GetNextDrawingId(mainPart);

            double binderMargin = Math.Clamp(
                options.LeftBinderMarginInches,
                0,
                2);

            // Widths are in inches, and the clamped binder margin is subtracted from them below.
            double pageContentWidth = options.Orientation ==
                PageOrientation.Portrait
                    ? 7
                    : 9.4;

            double availableContentWidth = pageContentWidth - binderMargin;
            // Portrait with 3 columns and a 0.5 binder margin gives (7 - 0.5) / 3 ≈ 2.17 in. The
            // 1.15 floor applies when many columns would shrink cells further, e.g. landscape, 10
            // columns, 2 in binder: 0.74 becomes 1.15.
            double cellContentWidth = Math.Max(
                1.15,
                availableContentWidth / columns);

            // Rows of more than two columns get shorter image boxes, to go with their narrower
            // cells.
            double cellContentHeight = options.Orientation ==
                PageOrientation.Portrait
                    ? (columns > 2 ? 2.55 : 3.45)
                    : (columns > 2 ? 2.45 : 3.20);

            // Rows advance by the column count, and the last row is padded with empty cells so
            // every row matches the grid. With 5 items and 2 columns the rows start at 0, 2 and 4,
            // and the last row holds item 4 plus one empty cell.
            for (int rowStart = 0; rowStart < items.Count; rowStart += columns)
            {
                var row = new TableRow();

                for (int column = 0; column < columns; column++)
                {
                    int itemIndex = rowStart + column;

                    if (itemIndex >= items.Count)
                    {
                        row.Append(CreateEmptyCell(columns));
                        continue;
                    }

                    Specimen2 item = items[itemIndex];

                    Drawing imageDrawing = ImageDrawingBuilder.CreateImageDrawing(
                        mainPart,
                        imagePaths[itemIndex],
                        cellContentWidth,
                        cellContentHeight,
                        nextImageId++,
                        40,
                        250,
                        false,
                        item.Identifier);

                    var imageParagraph = new Paragraph(
                        new ParagraphProperties(
                            new Justification
                            {
                                Val = JustificationValues.Center
                            },
                            new SpacingBetweenLines
                            {
                                After = "80"
                            }),
                        new Run(imageDrawing));

                    // Each cell stacks the centred image, the bold identifier at 10.5 pt and the
                    // italic description at 9.5 pt.
                    var cell = new TableCell(
                        CreateCellProperties(columns),
                        imageParagraph,
                        CreateTextParagraph(
                            item.Identifier,
                            bold: true,
                            italic: false,
                            fontHalfPoints: 21,
                            spacingAfterTwips: 20),
                        CreateTextParagraph(
                            item.Description,
                            bold: false,
                            italic: true,
                            fontHalfPoints: 19,
                            spacingAfterTwips: 80));

                    row.Append(cell);
                }

                table.Append(row);
            }

            body.Append(table);
            // Section properties are appended after the table because WordprocessingML expects
            // them as the last child of the body.
            body.Append(CreateSectionProperties(options));
            mainPart.Document.Save();
        }

        /// <summary>
        /// Table width 5000 in Pct units means 100% of the text width, since these units are
        /// fiftieths of a percent. Borders cover the outer edges and all inside lines.
        /// </summary>
        private static TableProperties CreateTableProperties()
        {
            return new TableProperties(
                new TableWidth
                {
                    Width = "5000",
                    Type = TableWidthUnitValues.Pct
                },
                new TableLayout
                {
                    Type = TableLayoutValues.Autofit
                },
                new TableBorders(
                    CreateBorder<TopBorder>(),
                    CreateBorder<LeftBorder>(),
                    CreateBorder<BottomBorder>(),
                    CreateBorder<RightBorder>(),
                    CreateBorder<InsideHorizontalBorder>(),
                    CreateBorder<InsideVerticalBorder>()));
        }

        private static TBorder CreateBorder<TBorder>()
            where TBorder : DocumentFormat.OpenXml.Wordprocessing.BorderType,
            new()
        {
            // Border size is in eighths of a point, so 5 draws a 0.625 pt grey line.
            return new TBorder
            {
                Val = BorderValues.Single,
                Color = "A0A0A0",
                Size = 5U
            };
        }

        private static TableCellProperties CreateCellProperties(int columns)
        {
            // Each cell takes an equal share of 5000 fiftieths of a percent; 3 columns give 1666,
            // since integer division drops the remainder.
            int width = Math.Max(1, 5000 / columns);

            return new TableCellProperties(
                new TableCellWidth
                {
                    Width = width.ToString(CultureInfo.InvariantCulture),
                    Type = TableWidthUnitValues.Pct
                },
                new TableCellVerticalAlignment
                {
                    Val = TableVerticalAlignmentValues.Center
                });
        }

        /// <summary>
        /// The cell still holds an empty paragraph, because WordprocessingML requires at least one
        /// paragraph in every table cell.
        /// </summary>
        private static TableCell CreateEmptyCell(int columns)
        {
            return new TableCell(
                CreateCellProperties(columns),
                new Paragraph());
        }

        /// <summary>
        /// Builds a centred single-run paragraph. Null text is written as empty, and Preserve keeps
        /// leading and trailing spaces in the output.
        /// </summary>
        private static Paragraph CreateTextParagraph(
            string text,
            bool bold,
            bool italic,
            int fontHalfPoints,
            int spacingAfterTwips)
        {
            var properties = new RunProperties(
                new FontSize
                {
                    Val = fontHalfPoints.ToString(CultureInfo.InvariantCulture)
                });

            if (bold)
            {
                properties.Append(new Bold());
            }

            if (italic)
            {
                properties.Append(new Italic());
            }

            return new Paragraph(
                new ParagraphProperties(
                    new Justification
                    {
                        Val = JustificationValues.Center
                    },
                    new SpacingBetweenLines
                    {
                        After = spacingAfterTwips.ToString(
                            CultureInfo.InvariantCulture)
                    }),
                new Run(
                    properties,
                    new Text(text ?? string.Empty)
                    {
                        Space = SpaceProcessingModeValues.Preserve
                    }));
        }

        private static SectionProperties CreateSectionProperties(
            CompositeOptions options)
        {
            bool portrait = options.Orientation ==
                PageOrientation.Portrait;

            // The left margin in twips is 540 plus the binder margin clamped to 0–2 in, times 1440
            // per inch. A 0.5 in binder gives 540 + 720 = 1260.
            uint left = (uint)Math.Round(
                540d + Math.Clamp(
                    options.LeftBinderMarginInches,
                    0d,
                    2d) * 1440d);

            // 12240x15840 twips is an 8.5x11 in page. Landscape swaps width and height and sets
            // the orientation flag to match.
            return new SectionProperties(
                new PageSize
                {
                    Width = (uint)(portrait ? 12240 : 15840),
                    Height = (uint)(portrait ? 15840 : 12240),
                    Orient = portrait
                        ? PageOrientationValues.Portrait
                        : PageOrientationValues.Landscape
                },
                new PageMargin
                {
                    Top = 540,
                    Right = 540U,
                    Bottom = 540,
                    Left = left,
                    Header = 360U,
                    Footer = 360U,
                    Gutter = 0U
                });
        }
    }
}
