/*
 * Turns a list of specimen record files into catalogue page images. LoadSpecimens reads each
 * record, copies its primary image and builds the identifier and caption text. SaveCatalogue takes
 * that collection, works out a grid from the page size, binder margin and column count, draws each
 * page and passes it to SaveImage. Fit and DrawScaleBar place each picture inside its cell, and
 * the small string helpers build the captions. The loaded collection stays open in a using block
 * for the whole of SaveCatalogue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CalteMex.Collections;
using CalteMex.Entities;
using DataQualityForms;

namespace TaxonomyImpact
{
    /// <summary>
    /// Builds the Specimen Images Catalogue: loads each selected specimen's primary image with its
    /// identifier and taxon, and lays them out in a grid on Letter pages (150 dpi) with a title, a
    /// caption under each image and an optional left binder margin. Pages after the first are
    /// written beside the first as name-2, name-3 ...
    /// </summary>
    internal static class CatalogueComposer
    {
        /// <summary>
        /// Every page size and margin is in inches times this value, so a portrait Letter page is
        /// 1275 by 1650 pixels.
        /// </summary>
        private const float Dpi = 150f;

        /// <summary>
        /// Records whose file or image cannot be read are listed in SkippedRecords by file name and
        /// left out; the rest keep the selection order.
        /// </summary>
        public static SpecimenCollection LoadSpecimens(IReadOnlyList<string> recordPaths, CompositeOptions options)
        {
            var items = new List<Specimen2>();
            var skipped = new List<string>();
            // A null list is read as empty, which gives an empty collection rather than an
            // exception.
            foreach (string path in recordPaths ?? Array.Empty<string>())
            {
                try
                {
                    MuseumSpecimenRecord record = MuseumJsonLoader.LoadFromFile(path);
                    // Each step may be null, and a missing primary image path leads to the skip
                    // below.
                    string? raw = record?.SourceAndAssets?.PrimaryImage?.ExtractedFile;
                    // The stored file name is resolved with the record file's own folder, the
                    // configured images and data folders and the application folder; an unset
                    // folder is passed as an empty string.
                    string? image = string.IsNullOrWhiteSpace(raw) ? null : ImageFolderResolver.ResolveFilePath(raw!, null!,
                        Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty,
                        CollectionDataPathProvider.ImagesFolder ?? string.Empty,
                        CollectionDataPathProvider.DataFolder ?? string.Empty,
                        AppContext.BaseDirectory);
                    // A record that loaded as null, a path that did not resolve, or a file that no
                    // longer exists is skipped and listed by its file name without extension.
                    if (record is null || string.IsNullOrWhiteSpace(image) || !File.Exists(image))
                    {
                        skipped.Add(Path.GetFileNameWithoutExtension(path));
                        continue;
                    }

                    // The bitmap is copied so the image file is not held open.
                    Bitmap bitmap;
                    using (var source = Image.FromFile(image!)) bitmap = new Bitmap(source);
                    // The trimmed inventory number becomes the identifier; when it is null or
                    // empty, the record's file name is used instead.
                    string inventory = record.RecordIdentity?.InventoryNumber is { Length: > 0 } number ? number.Trim() : Path.GetFileNameWithoutExtension(path);
                    // ShortId keeps only the first run of digits, so an inventory such as
                    // ABC-00123-b prints as 00123; with no digits, the inventory is kept whole.
                    string identifier = options.IdStyle == DateFormatLength.ShortId ? ShortId(inventory) : inventory;
                    var classification = record.TaxonomyAndIdentification?.ScientificClassification;
                    // Genus and species are joined by a space; if both are blank, the most
                    // specific filled rank from family up to phylum is used, and otherwise the
                    // word Unidentified.
                    string taxon = JoinNonEmpty(" ", classification?.Genus, classification?.Species);
                    if (taxon.Length == 0) taxon = FirstNonEmpty(classification?.Family, classification?.Order, classification?.Class, classification?.Phylum) ?? "Unidentified";
                    // The long form lists the filled ranks from phylum down, then the taxon,
                    // joined by arrows.
                    string description = options.DescriptionStyle == TaxonLabelMode.Short
                        ? taxon
                        : JoinNonEmpty(" › ", classification?.Phylum, classification?.Class, classification?.Order, classification?.Family, taxon);
                    items.Add(new Specimen2(identifier, taxon, description, bitmap));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OutOfMemoryException or ArgumentException or System.Text.Json.JsonException or InvalidDataException)
                {
                    // Only the listed read and parse failures skip a record; any other exception
                    // ends the whole load.
                    skipped.Add(Path.GetFileNameWithoutExtension(path));
                }
            }

            return new SpecimenCollection(items, skipped);
        }

        public static void SaveImage(Image image, string path, SnapshotImageFormat format)
        {
            if (format == SnapshotImageFormat.Jpeg)
            {
                // The JPEG encoder is looked up so that a quality of 92 can be set; if it is not
                // found, the default JPEG settings are used below.
                ImageCodecInfo? codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
                if (codec is not null)
                {
                    using var parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                    image.Save(path, codec, parameters);
                    return;
                }

                image.Save(path, ImageFormat.Jpeg);
                return;
            }

            // Any format other than Jpeg is saved as PNG.
            image.Save(path, ImageFormat.Png);
        }

        /// <summary>Writes one image file per page; no page when no image could be read.</summary>
        public static SpecimenCompositeBuildResult SaveCatalogue(IReadOnlyList<string> recordPaths, CompositeOptions options)
        {
            using SpecimenCollection specimens = LoadSpecimens(recordPaths, options);

            // The folder of the first page is created if it is missing; later pages go into the
            // same folder.
            string folder = Path.GetDirectoryName(Path.GetFullPath(options.OutputPath)) ?? throw new InvalidOperationException("The output folder is invalid.");
            Directory.CreateDirectory(folder);
            bool portrait = options.Orientation == PageOrientation.Portrait;
            // Letter size in pixels: portrait is 1275 wide by 1650 high, and landscape is the
            // reverse.
            int width = (int)((portrait ? 8.5f : 11f) * Dpi), height = (int)((portrait ? 11f : 8.5f) * Dpi);
            // The binder margin is clamped to 0 through 2 inches and only narrows the drawing area
            // on the left; for example, 0.5 inch gives 75 pixels.
            float margin = 0.4f * Dpi, binder = (float)Math.Max(0, Math.Min(2, options.LeftBinderMarginInches)) * Dpi;
            // Columns never exceed the number of loaded items and are at least 1, so an item count
            // of zero cannot cause a division by zero below.
            int columns = Math.Max(1, Math.Min(options.Columns, specimens.Items.Count));
            float titleHeight = 0.5f * Dpi, captionHeight = 0.45f * Dpi;
            float cellWidth = (width - 2 * margin - binder) / columns;
            float imageHeight = cellWidth * 0.75f;
            // Cells are 4:3 with a caption strip below. With portrait, 3 columns and a 0.5 inch
            // binder, the cell width is (1275 - 120 - 75) / 3 = 360 and the image height is 270.
            // Rows = (1650 - 120 - 75) / (270 + 67.5) = 4.31, truncated to 4, which gives 12 items
            // per page.
            int rows = Math.Max(1, (int)((height - 2 * margin - titleHeight) / (imageHeight + captionHeight)));
            string title = string.IsNullOrWhiteSpace(options.CustomText) ? "Specimen Images Catalogue" : options.CustomText.Trim();

            var outputs = new List<string>();
            int perPage = columns * rows;
            // With no items the loop never runs, and no file is written.
            for (int first = 0, page = 1; first < specimens.Items.Count; first += perPage, page++)
            {
                // Page 1 keeps the output path; page 2 of catalogue.png becomes catalogue-2.png
                // beside it.
                string path = page == 1 ? options.OutputPath : Path.Combine(folder, Path.GetFileNameWithoutExtension(options.OutputPath) + "-" + page + Path.GetExtension(options.OutputPath));
                using var bitmap = new Bitmap(width, height);
                // Setting the resolution stores 150 dpi in the saved file.
                bitmap.SetResolution(Dpi, Dpi);
                using (var graphics = Graphics.FromImage(bitmap))
                using (var titleFont = new Font("Segoe UI", 16f, FontStyle.Bold))
                using (var idFont = new Font("Segoe UI", 9f, FontStyle.Bold))
                using (var textFont = new Font("Segoe UI", 8f))
                {
                    graphics.Clear(Color.White);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawString(title, titleFont, Brushes.Black, new RectangleF(margin + binder, margin, width - 2 * margin - binder, titleHeight));
                    using var centred = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                    // index is the position within this page, giving the column as index % columns
                    // and the row as index / columns.
                    foreach (var (item, index) in specimens.Items.Skip(first).Take(perPage).Select((item, index) => (item, index)))
                    {
                        float x = margin + binder + (index % columns) * cellWidth;
                        float y = margin + titleHeight + (index / columns) * (imageHeight + captionHeight);
                        // The image box is inset 6 pixels on every side of the cell's picture
                        // area.
                        var box = new RectangleF(x + 6, y + 6, cellWidth - 12, imageHeight - 12);
                        // Stretching fills the box and can distort the picture; otherwise Fit
                        // keeps its proportions.
                        RectangleF target = options.StretchImages ? box : Fit(item.Image.Size, box);
                        graphics.DrawImage(item.Image, target);
                        if (options.IncludeScaleBar) DrawScaleBar(graphics, item.Image, target, textFont);
                        // The caption strip is split in two: the identifier in bold on top and the
                        // description in grey below, both centred and cut with an ellipsis when
                        // too long.
                        graphics.DrawString(item.Identifier, idFont, Brushes.Black, new RectangleF(x, y + imageHeight, cellWidth, captionHeight / 2), centred);
                        graphics.DrawString(item.Description, textFont, Brushes.DimGray, new RectangleF(x, y + imageHeight + captionHeight / 2, cellWidth, captionHeight / 2), centred);
                    }
                }

                SaveImage(bitmap, path, options.ImageFormat);
                outputs.Add(path);
            }

            // The result carries the first page path, the count of placed items, the skipped names
            // and every page written.
            return new SpecimenCompositeBuildResult(options.OutputPath, specimens.Items.Count, specimens.SkippedRecords, outputs);
        }

        /// <summary>The largest rectangle of the image's proportions centred in the box.</summary>
        private static RectangleF Fit(Size image, RectangleF box)
        {
            // For example, a 400 by 300 image in a 348 by 258 box gives scale min(0.87, 0.86) =
            // 0.86, which yields a 344 by 258 rectangle shifted 2 pixels right. The Max(1, ...)
            // guards keep a zero-size image from dividing by zero.
            float scale = Math.Min(box.Width / Math.Max(1, image.Width), box.Height / Math.Max(1, image.Height));
            float w = image.Width * scale, h = image.Height * scale;
            return new RectangleF(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
        }

        /// <summary>
        /// A 1 cm bar at the image's own resolution, drawn only when the image records one; a bar
        /// wider than the drawn image is not drawn.
        /// </summary>
        private static void DrawScaleBar(Graphics graphics, Image image, RectangleF target, Font font)
        {
            if (image.HorizontalResolution <= 0 || image.Width <= 0) return;
            // For example, at 300 dpi an image has 118.1 pixels per cm; drawn 344 pixels wide from
            // a 2000 pixel image, the bar is 118.1 * 344 / 2000 = 20.3 pixels.
            float pixelsPerCm = image.HorizontalResolution / 2.54f;
            float barWidth = pixelsPerCm * target.Width / image.Width;
            // Bars under 4 pixels are skipped as too small to read.
            if (barWidth < 4 || barWidth > target.Width) return;
            // The bar sits 6 pixels in from the left edge and 10 above the bottom of the drawn
            // image, with its label just above it.
            float x = target.Left + 6, y = target.Bottom - 10;
            graphics.FillRectangle(Brushes.Black, x, y, barWidth, 3);
            graphics.DrawString("1 cm", font, Brushes.Black, x, y - font.Height);
        }

        private static string ShortId(string inventory)
        {
            string digits = new string(inventory.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
            return digits.Length > 0 ? digits : inventory;
        }

        /// <summary>
        /// Blank values are dropped and the rest trimmed, so no doubled separators appear.
        /// </summary>
        private static string JoinNonEmpty(string separator, params string?[] values)
            => string.Join(separator, values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()));

        private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
    }
}
