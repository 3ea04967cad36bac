using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace CalteMex.UI
{
    /// <summary>
    /// How the program's thumbnail caches size and store their images: the source is fitted
    /// inside the target box without distortion or enlargement, centred on a background colour,
    /// and cached thumbnails are kept as compact JPEG files.
    /// </summary>
    public static class ThumbnailImagePolicy
    {
        private const long JpegQuality = 85L;
        private const long ReducedJpegQuality = 70L;

        /// <summary>
        /// A target with a missing or non-positive side takes the fallback size.
        /// </summary>
        public static Size NormalizeTargetSize(Size target, Size fallback)
            => target.Width > 0 && target.Height > 0 ? target : fallback;

        /// <summary>
        /// A new bitmap of exactly the target size, owned by the caller. The source is scaled down
        /// to fit (never up), keeping its proportions, and centred on the background.
        /// </summary>
        public static Bitmap CreateContainedThumbnail(Image source, Size target, Color background, bool highQuality)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            int width = Math.Max(1, target.Width);
            int height = Math.Max(1, target.Height);
            var thumbnail = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using Graphics graphics = Graphics.FromImage(thumbnail);
            graphics.Clear(background);
            graphics.InterpolationMode = highQuality ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
            graphics.PixelOffsetMode = highQuality ? PixelOffsetMode.HighQuality : PixelOffsetMode.Default;
            graphics.SmoothingMode = highQuality ? SmoothingMode.HighQuality : SmoothingMode.Default;

            double scale = Math.Min(1.0, Math.Min(width / (double)Math.Max(1, source.Width), height / (double)Math.Max(1, source.Height)));
            int drawWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            int drawHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            graphics.DrawImage(source, new Rectangle((width - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight));
            return thumbnail;
        }

        /// <summary>
        /// Encodes the contained thumbnail of the source as JPEG on white (JPEG has no
        /// transparency). When the result is not smaller than the source file, it is encoded again at
        /// a lower quality. False when the source cannot be drawn or encoded.
        /// </summary>
        public static bool TryCreateCompactJpeg(Image source, Size target, long sourceFileLength, out byte[] jpegBytes, out Size thumbnailSize)
        {
            jpegBytes = Array.Empty<byte>();
            thumbnailSize = Size.Empty;
            if (source == null || source.Width <= 0 || source.Height <= 0 || target.Width <= 0 || target.Height <= 0)
                return false;

            try
            {
                using Bitmap thumbnail = CreateContainedThumbnail(source, target, Color.White, true);
                byte[] bytes = EncodeJpeg(thumbnail, JpegQuality);
                if (sourceFileLength > 0 && bytes.LongLength >= sourceFileLength)
                    bytes = EncodeJpeg(thumbnail, ReducedJpegQuality);

                jpegBytes = bytes;
                thumbnailSize = thumbnail.Size;
                return bytes.Length > 0;
            }
            catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException or InvalidOperationException)
            {
                return false;
            }
        }

        private static byte[] EncodeJpeg(Bitmap bitmap, long quality)
        {
            ImageCodecInfo? codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var stream = new MemoryStream();
            if (codec == null)
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
            }
            else
            {
                using var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                bitmap.Save(stream, codec, parameters);
            }
            return stream.ToArray();
        }
    }
}
