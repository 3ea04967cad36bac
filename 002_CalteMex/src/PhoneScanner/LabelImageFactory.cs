using System.Drawing;
using QRCoder;

namespace PhoneScanner
{
    /// <summary>
    /// Draws QR codes for pairing links and specimen/location scan codes.
    /// </summary>
    internal static class LabelImageFactory
    {
        /// <summary>
        /// Black modules on white with a quiet zone; pixelsPerModule sets the size of one module.
        /// The caller owns the bitmap.
        /// </summary>
        public static Bitmap CreateQrBitmap(string payload, int pixelsPerModule)
        {
            using QRCodeGenerator generator = new();
            using QRCodeData data = generator.CreateQrCode(payload ?? string.Empty, QRCodeGenerator.ECCLevel.M);
            using QRCode code = new(data);
            return code.GetGraphic(Math.Max(1, pixelsPerModule));
        }
    }
}
