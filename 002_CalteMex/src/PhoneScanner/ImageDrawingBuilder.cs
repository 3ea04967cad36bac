/*
 * Embeds an image file into a Word package part and builds the inline DrawingML element that
 * displays it. CreateImageDrawing first measures the image, then scales it to fit a maximum width
 * and an optional maximum height. SVG size comes from its width, height and viewBox attributes;
 * raster size comes from GDI+ at 96 pixels per inch. It then copies the bytes into a new image
 * part of the owner part and wraps that part's relationship id in an inline Drawing. The caller
 * supplies picture ids; GetNextDrawingId seeds that counter from the highest DocProperties id in
 * the body, headers and footers. The file is opened twice, to measure and to copy, each time
 * through ResilientFile with the same retry settings.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using Path = System.IO.Path;

namespace PhoneScanner
{
    internal static class ImageDrawingBuilder
    {
        /// <summary>
        /// DrawingML extents are in EMUs, 914400 per inch, so a 6.5 inch width becomes 5,943,600.
        /// </summary>
        private const double EmusPerInch = 914400d;

        /// <summary>
        /// Adds one picture to the selected Word package part and returns it as an inline word drawing.
        /// </summary>
        /// <param name="ownerPart">Part that owns the image relationship.</param>
        /// <param name="imagePath">Path to the image file to embed.</param>
        /// <param name="maximumWidthInches">Maximum display width in inches. Use 6.5 for a normal page body width.</param>
        /// <param name="maximumHeightInches">Optional maximum height in inches. Null preserves only the maximum width.</param>
        /// <param name="documentPictureId">Unique document picture id. Keep a counter across calls.</param>
        /// <param name="allowUpscaling">False prevents small images from being enlarged.</param>
        /// <returns>An OpenXML Drawing that can be placed inside a Run.</returns>
        public static Drawing CreateImageDrawing(
            OpenXmlPart ownerPart,
            string imagePath,
            double maximumWidthInches,
            double? maximumHeightInches,
            uint documentPictureId,
            int retryCount = 40,
            int retryDelayMilliseconds = 250,
            bool allowUpscaling = true,
            string drawingName = null)
        {
            // All argument checks run before anything is added to the package.
            if (ownerPart == null)
                throw new ArgumentNullException(nameof(ownerPart));

            // An empty or whitespace path is reported as ArgumentNullException as well.
            if (string.IsNullOrWhiteSpace(imagePath))
                throw new ArgumentNullException(nameof(imagePath));

            if (maximumWidthInches <= 0d)
                throw new ArgumentOutOfRangeException(nameof(maximumWidthInches));

            // Measuring runs before the image part is created. An unreadable image or one with
            // zero size therefore throws without leaving an empty part in the package.
            GetFittedSizeEmu(
                imagePath,
                maximumWidthInches,
                maximumHeightInches,
                retryCount,
                retryDelayMilliseconds,
                allowUpscaling,
                out long widthEmu,
                out long heightEmu);

            // GetImagePartType is evaluated before AddImagePart runs, so an unsupported extension
            // throws before any part is added.
            ImagePart imagePart = CreateImagePart(ownerPart, GetImagePartType(imagePath));

            // The file is opened a second time here; FeedData copies the whole stream into the new
            // part before the stream is disposed.
            using (FileStream stream = ResilientFile.OpenFileStream(imagePath, retryCount, retryDelayMilliseconds, "Word export image"))
            {
                imagePart.FeedData(stream);
            }

            // The blip's Embed refers to this relationship id, which belongs to ownerPart. The
            // drawing therefore only resolves when it is placed in that same part's content.
            string relationshipId = ownerPart.GetIdOfPart(imagePart);
            // With no drawingName, the file name including its extension is used;
            // CreateDrawingName then cleans it.
            string safeName = drawingName ?? Path.GetFileName(imagePath);

            // The same picture id goes into both DocProperties and the picture's non-visual
            // properties.
            return CreateInlineDrawing(
                relationshipId,
                widthEmu,
                heightEmu,
                CreateDrawingName(safeName, documentPictureId),
                documentPictureId);
        }

        /// <summary>
        /// Finds the largest existing DocProperties/@id value so that new drawings do not reuse an id.
        /// Call once per MainDocumentPart, then increment your own counter for every image.
        /// </summary>
        public static uint GetNextDrawingId(MainDocumentPart mainPart)
        {
            if (mainPart == null)
                throw new ArgumentNullException(nameof(mainPart));

            // Starting at 0 means a document with no drawings yields 1.
            uint maximumId = 0;

            AddMaximumDocumentPictureId(mainPart.Document, ref maximumId);

            // Headers and footers are scanned too, so a new id does not collide with pictures
            // placed there.
            foreach (HeaderPart headerPart in mainPart.HeaderParts)
            {
                AddMaximumDocumentPictureId(headerPart.Header, ref maximumId);
            }

            foreach (FooterPart footerPart in mainPart.FooterParts)
            {
                AddMaximumDocumentPictureId(footerPart.Footer, ref maximumId);
            }

            // For example, a highest id of 7 returns 8. If the highest id is uint.MaxValue, the
            // method returns 1 instead of overflowing.
            return maximumId == uint.MaxValue ? 1 : maximumId + 1;
        }

        /// <summary>
        /// Only main document, header and footer parts can receive an image; any other part type
        /// throws NotSupportedException.
        /// </summary>
        private static ImagePart CreateImagePart(OpenXmlPart ownerPart, PartTypeInfo imagePartType)
        {
            if (ownerPart is MainDocumentPart mainDocumentPart)
            {
                return mainDocumentPart.AddImagePart(imagePartType);
            }

            if (ownerPart is HeaderPart headerPart)
            {
                return headerPart.AddImagePart(imagePartType);
            }

            if (ownerPart is FooterPart footerPart)
            {
                return footerPart.AddImagePart(imagePartType);
            }

            throw new NotSupportedException(
                "Images are not supported in OpenXML part type " + ownerPart.GetType().Name + ".");
        }

        private static PartTypeInfo GetImagePartType(string imagePath)
        {
            // Lower-casing lets ".PNG" or ".Jpeg" match. A path with no extension gives an empty
            // string and reaches the default case.
            string extension = Path.GetExtension(imagePath).ToLowerInvariant();

            switch (extension)
            {
                case ".png":
                    return ImagePartType.Png;

                case ".jpg":
                case ".jpeg":
                    return ImagePartType.Jpeg;

                case ".gif":
                    return ImagePartType.Gif;

                case ".bmp":
                    return ImagePartType.Bmp;

                case ".tif":
                case ".tiff":
                    return ImagePartType.Tiff;

                case ".svg":
                    return ImagePartType.Svg;

                case ".ico":
                    return ImagePartType.Icon;

                default:
                    // The message repeats the extension with its original casing.
                    throw new NotSupportedException("Unsupported image format: " + Path.GetExtension(imagePath));
            }
        }

        private static void GetFittedSizeEmu(
            string imagePath,
            double maximumWidthInches,
            double? maximumHeightInches,
            int retryCount,
            int retryDelayMilliseconds,
            bool allowUpscaling,
            out long widthEmu,
            out long heightEmu)
        {
            // For example, a 1920 x 1080 pixel PNG measures 20 x 11.25 inches.
            GetNaturalSizeInches(imagePath, retryCount, retryDelayMilliseconds, out double naturalWidthInches, out double naturalHeightInches);

            if (naturalWidthInches <= 0d || naturalHeightInches <= 0d)
                throw new InvalidDataException("The image dimensions are invalid: " + imagePath);

            // The scale is chosen to fit the width. For the example, a 6.5 inch maximum gives 6.5
            // / 20 = 0.325.
            double scale = maximumWidthInches / naturalWidthInches;

            if (maximumHeightInches.HasValue)
            {
                // The smaller scale wins so both limits hold. A 3 inch maximum height gives 3 /
                // 11.25 = 0.2667, which is below 0.325, so the result is 5.33 x 3 inches.
                scale = Math.Min(scale, maximumHeightInches.Value / naturalHeightInches);
            }

            if (!allowUpscaling)
            {
                // This only stops enlargement. A 300 pixel wide image (3.125 inches) with a 6.5
                // inch maximum stays 3.125 inches wide.
                scale = Math.Min(1d, scale);
            }

            double widthInches = naturalWidthInches * scale;
            double heightInches = naturalHeightInches * scale;

            // Each extent is rounded to the nearest EMU, with a floor of 1 so it is never zero; 3
            // inches becomes 2,743,200.
            widthEmu = Math.Max(1L, (long)Math.Round(widthInches * EmusPerInch));
            heightEmu = Math.Max(1L, (long)Math.Round(heightInches * EmusPerInch));
        }

        private static void GetNaturalSizeInches(
            string imagePath,
            int retryCount,
            int retryDelayMilliseconds,
            out double widthInches,
            out double heightInches)
        {
            // SVG is recognised by extension, case-insensitively, and measured from its XML
            // instead of through GDI+.
            if (string.Equals(Path.GetExtension(imagePath), ".svg", StringComparison.OrdinalIgnoreCase))
            {
                GetSvgNaturalSizeInches(imagePath, retryCount, retryDelayMilliseconds, out widthInches, out heightInches);
                return;
            }

            // GDI+ exposes raster image dimensions in pixels. Here 96 pixels are treated as 1 inch.
            using (FileStream stream = ResilientFile.OpenFileStream(imagePath, retryCount, retryDelayMilliseconds, "Word export image"))
            using (Image image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false))
            {
                // Any resolution metadata in the file is ignored, so 96 pixels always count as one
                // inch.
                widthInches = image.Width / 96d;
                heightInches = image.Height / 96d;
            }
        }

        private static void GetSvgNaturalSizeInches(
            string imagePath,
            int retryCount,
            int retryDelayMilliseconds,
            out double widthInches,
            out double heightInches)
        {
            using FileStream stream = ResilientFile.OpenFileStream(imagePath, retryCount, retryDelayMilliseconds, "SVG Word export image");
            XDocument document = XDocument.Load(stream);
            // A document without a root element is rejected as invalid SVG.
            XElement svg = document.Root ?? throw new InvalidDataException("Invalid SVG document.");

            // Lengths that ParseSvgLength cannot read, such as percentages, come back as null and
            // are treated as missing.
            double? widthPixels = ParseSvgLength(svg.Attribute("width")?.Value);
            double? heightPixels = ParseSvgLength(svg.Attribute("height")?.Value);

            // The viewBox only fills in a missing dimension. For example, width="200" with viewBox
            // "0 0 100 50" gives 200 x 50 pixels.
            if ((!widthPixels.HasValue || !heightPixels.HasValue) && TryParseViewBox(svg.Attribute("viewBox")?.Value, out double viewBoxWidth, out double viewBoxHeight))
            {
                widthPixels ??= viewBoxWidth;
                heightPixels ??= viewBoxHeight;
            }

            // When no size can be found at all, 600 x 400 pixels is assumed, which is 6.25 x 4.17
            // inches.
            widthPixels ??= 600d;
            heightPixels ??= 400d;

            widthInches = widthPixels.Value / 96d;
            heightInches = heightPixels.Value / 96d;
        }

        private static double? ParseSvgLength(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // The pattern accepts an unsigned decimal with an optional absolute unit, in any
            // letter case. Negative values, exponents, a leading dot, and units such as "%" or
            // "em" fail and return null.
            Match match = Regex.Match(
                value.Trim(),
                @"^(?<value>[0-9]+(?:\.[0-9]+)?)(?<unit>px|pt|pc|in|cm|mm)?$",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

            if (!match.Success || !double.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double numericValue))
            {
                return null;
            }

            // A missing unit leaves an empty group, which falls through to the default case as
            // plain pixels.
            string unit = match.Groups["unit"].Value.ToLowerInvariant();

            switch (unit)
            {
                // Conversions use 96 pixels per inch: 2.54 cm, 25.4 mm and 72 pt each equal one
                // inch, and one pica is 16 pixels. For example, "10mm" gives about 37.8 pixels.
                case "in":
                    return numericValue * 96d;
                case "cm":
                    return numericValue * 96d / 2.54d;
                case "mm":
                    return numericValue * 96d / 25.4d;
                case "pt":
                    return numericValue * 96d / 72d;
                case "pc":
                    return numericValue * 16d;
                default:
                    return numericValue;
            }
        }

        private static bool TryParseViewBox(string value, out double width, out double height)
        {
            // The out values are set first so they hold 0 on every early false return.
            width = 0d;
            height = 0d;

            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Values may be separated by whitespace, commas or both, so "0 0 100 50" and
            // "0,0,100,50" both give four parts.
            string[] parts = Regex.Split(value.Trim(), @"[\s,]+").Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();

            if (parts.Length != 4)
                return false;

            // Only the third and fourth values (width and height) are parsed, and both must be
            // positive. The first two values are not checked.
            return
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out width) &&
                double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out height) &&
                width > 0d &&
                height > 0d;
        }

        private static Drawing CreateInlineDrawing(
            string relationshipId,
            long widthEmu,
            long heightEmu,
            string drawingName,
            uint documentPictureId)
        {
            // The size appears twice, in the inline Extent and in the shape's Transform2D Extents,
            // and both get the same EMU values. Effect extents, offsets and wrap distances are all
            // zero, so the picture gets no added margin.
            Drawing drawing = new Drawing(
                new Inline(
                    new Extent
                    {
                        Cx = widthEmu,
                        Cy = heightEmu
                    },
                    new EffectExtent
                    {
                        LeftEdge = 0L,
                        TopEdge = 0L,
                        RightEdge = 0L,
                        BottomEdge = 0L
                    },
                    new DocProperties
                    {
                        Id = documentPictureId,
                        Name = drawingName
                    },
                    new NonVisualGraphicFrameDrawingProperties(
                        new A.GraphicFrameLocks
                        {
                            NoChangeAspect = true
                        }),
                    new A.Graphic(
                        new A.GraphicData(
                            new Pic.Picture(
                                new Pic.NonVisualPictureProperties(
                                    new Pic.NonVisualDrawingProperties
                                    {
                                        Id = documentPictureId,
                                        Name = drawingName
                                    },
                                    new Pic.NonVisualPictureDrawingProperties()),
                                new Pic.BlipFill(
                                    new A.Blip
                                    {
                                        Embed = relationshipId,
                                        CompressionState = A.BlipCompressionValues.Print
                                    },
                                    new A.Stretch(
                                        new A.FillRectangle())),
                                new Pic.ShapeProperties(
                                    new A.Transform2D(
                                        new A.Offset
                                        {
                                            X = 0L,
                                            Y = 0L
                                        },
                                        new A.Extents
                                        {
                                            Cx = widthEmu,
                                            Cy = heightEmu
                                        }),
                                    new A.PresetGeometry(
                                        new A.AdjustValueList())
                                    {
                                        Preset = A.ShapeTypeValues.Rectangle
                                    })))
                            {
                                // This URI marks the graphic data as a picture, matching the
                                // Pic.Picture element it contains.
                                Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                            }))
                {
                    DistanceFromTop = 0u,
                    DistanceFromBottom = 0u,
                    DistanceFromLeft = 0u,
                    DistanceFromRight = 0u
                });

            return drawing;
        }

        private static string CreateDrawingName(string originalName, uint documentPictureId)
        {
            // The name passes through TextNormalizer.CollapseWhitespace; a blank result is
            // replaced with "FossilImage".
            string safeName = TextNormalizer.CollapseWhitespace(originalName);

            if (string.IsNullOrWhiteSpace(safeName))
                safeName = "FossilImage";

            char[] invalidCharacters = Path.GetInvalidFileNameChars();

            // Each character that is invalid in a file name is replaced with an underscore.
            foreach (char invalidCharacter in invalidCharacters)
            {
                safeName = safeName.Replace(invalidCharacter, '_');
            }

            // The id is appended so names stay distinct; for example, a safe name "photo.png" with
            // id 12 becomes "photo.png_12".
            return safeName + "_" + documentPictureId.ToString(CultureInfo.InvariantCulture);
        }

        private static void AddMaximumDocumentPictureId(OpenXmlElement element, ref uint maximumId)
        {
            // A part whose root element is null contributes nothing.
            if (element == null)
                return;

            // Every DocProperties descendant is checked, including nested ones, and entries
            // without an Id are skipped. The running maximum is updated in place through the ref
            // parameter.
            foreach (DocProperties properties in element.Descendants<DocProperties>())
            {
                uint? currentId = properties.Id?.Value;

                if (currentId.HasValue && currentId.Value > maximumId)
                {
                    maximumId = currentId.Value;
                }
            }
        }
    }
}
