using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// The magnifier: draws the ImageRectToZoom part of SourceImage scaled to fill the control.
    /// The control never owns the image.
    /// </summary>
    public sealed class ZoomPreviewControl : Control
    {
        private Image _sourceImage;
        private Rectangle _imageRectToZoom;

        public ZoomPreviewControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Black;
        }

        public Image SourceImage
        {
            get => _sourceImage;
            set { _sourceImage = value; Invalidate(); }
        }

        /// <summary>The source rectangle, in image pixels, that fills the control.</summary>
        public Rectangle ImageRectToZoom
        {
            get => _imageRectToZoom;
            set { _imageRectToZoom = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_sourceImage != null && _imageRectToZoom.Width > 0 && _imageRectToZoom.Height > 0)
            {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                e.Graphics.DrawImage(_sourceImage, ClientRectangle, _imageRectToZoom, GraphicsUnit.Pixel);
            }

            using var border = new Pen(Color.White, 2f);
            e.Graphics.DrawRectangle(border, 1, 1, Width - 2, Height - 2);
        }
    }
}
