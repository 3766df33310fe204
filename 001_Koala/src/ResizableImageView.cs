/*
 * Draws an image scaled to fit inside the control while keeping its aspect ratio, centred on both
 * axes. Setting Image forces a repaint.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Koala
{
    public class ResizableImageView : Drawable
    {
        private Image _image;

        public Image Image
        {
            get => _image;
            set
            {
                _image = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_image == null)
                return;

            var graphics = e.Graphics;
            var viewSize = Size;
            var imageSize = _image.Size;
            // Guards the divisions below and skips drawing while the control or the image has no
            // area.
            if (viewSize.Width > 0 && viewSize.Height > 0 && imageSize.Width > 0 && imageSize.Height > 0)
            {
                float scaleX = (float)viewSize.Width / imageSize.Width;
                float scaleY = (float)viewSize.Height / imageSize.Height;
                // Using the smaller ratio keeps the whole image visible. For a 200×100 view and a
                // 50×50 image, the scale is min(4, 2) = 2, so the image is drawn at 100×100 at x =
                // 50, y = 0.
                float scale = Math.Min(scaleX, scaleY);
                float drawWidth = imageSize.Width * scale;
                float drawHeight = imageSize.Height * scale;
                float x = (viewSize.Width - drawWidth) / 2f;
                float y = (viewSize.Height - drawHeight) / 2f;
                graphics.DrawImage(_image, new RectangleF(x, y, drawWidth, drawHeight));
            }
        }
    }
}
