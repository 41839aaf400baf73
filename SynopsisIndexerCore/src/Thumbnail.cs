using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace ThumbnailMCpp
{
    /// <summary>
    /// Makes the JPEG thumbnails of picture abstracts.
    /// </summary>
    public class Thumbnail
    {
        /// <summary>
        /// Scales the picture at sourcePath to fit into width x height, keeping its aspect ratio
        /// (smaller pictures keep their size), and writes it as JPEG at the current position of
        /// dest, which is left after the JPEG.
        /// </summary>
        public bool CreateThumb(string sourcePath, Stream dest, int width, int height)
        {
            using (Image src = Image.FromFile(sourcePath))
            {
                double scale = Math.Min(1.0, Math.Min((double)width / src.Width, (double)height / src.Height));
                int w = Math.Max(1, (int)Math.Round(src.Width * scale));
                int h = Math.Max(1, (int)Math.Round(src.Height * scale));
                using (Bitmap thumb = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(thumb))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, w, h);
                    }
                    thumb.Save(dest, ImageFormat.Jpeg);
                }
            }
            return true;
        }
    }
}
