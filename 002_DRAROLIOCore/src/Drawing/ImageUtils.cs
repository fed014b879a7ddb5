/*
 * Scales images to a target size and writes them out as JPEG. GetThumbnailByWidth,
 * GetThumbnailByHeight and GenerateThumbnail work out any missing side from the source aspect
 * ratio and pass both sides to GetThumbnail. GenerateThumbnail then encodes the result through
 * CompressAndSaveImage, which finds the JPEG encoder by MIME type. ResizeImage is a separate path
 * that draws with high-quality GDI+ settings, and each returned Image is a new object for the
 * caller to dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace DRAROLIO.Core.Drawing
{
    /// <summary>
    /// http://stackoverflow.com/questions/399487/is-there-a-way-to-compress-a-jpg-in-net-to-a-given-file-size
    /// </summary>
    public class ImageUtils
    {
        /// <summary>
        /// Scans the installed GDI+ encoders for an exact, case-sensitive MIME match; an unmatched
        /// type raises ArgumentOutOfRangeException rather than returning null.
        /// </summary>
        private static ImageCodecInfo GetCodecInfo(string mimeType)
        {
            ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();

            foreach (ImageCodecInfo ici in info)
                if (ici.MimeType == mimeType) return ici;

            throw new System.ArgumentOutOfRangeException(string.Format("'{0}' not supported", mimeType));
        }

        /// <summary>
        /// Compresses and saves a bitmap to stream.
        /// </summary>
        public static void CompressAndSaveImage(Image img, Stream stream, long quality)
        {
            // Quality is the only encoder setting and runs 0 to 100, with lower values giving
            // smaller files; the output is JPEG whatever format img came from.
            var jpegParams = new EncoderParameters(1);
            jpegParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            img.Save(stream, GetCodecInfo("image/jpeg"), jpegParams);
        }

        public static Image GetThumbnailByWidth(Image sourceImage, int width)
        {
            // Integer arithmetic, multiplying before dividing so the ratio is not truncated: an
            // 800x600 source at width 200 gives 600*200/800 = 150.
            var height = sourceImage.Height * width / sourceImage.Width;

            return GetThumbnail(sourceImage, width, height);
        }

        public static Image GetThumbnailByHeight(Image sourceImage, int height)
        {
            var width = sourceImage.Width * height / sourceImage.Height;

            return GetThumbnail(sourceImage, width, height);
        }

        public static Image GetThumbnail(Image sourceImage, int width, int height)
        {
            Image thumbnail = new Bitmap(sourceImage, width, height);
            using (Graphics g = Graphics.FromImage(thumbnail))
            {
                g.DrawImage(sourceImage, new Rectangle(0, 0, width, height));
            }

            return thumbnail;
        }

        public static Image ResizeImage(Image image, int width, int height)
        {
            //Resizes the image passed in with the parameters provide by width and height.

            Rectangle destRect = new Rectangle(0, 0, width, height);
            Bitmap destImage = new Bitmap(width, height);

            // The new bitmap keeps the source DPI instead of the default resolution.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (Graphics g = Graphics.FromImage(destImage))
            {
                // SourceCopy overwrites destination pixels, alpha included, instead of blending
                // them with the empty bitmap.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using (var wrapMode = new ImageAttributes())
                {
                    // Mirroring the edges gives the bicubic filter real pixels to sample past the
                    // border, which keeps a faint halo off the image's edges.
                    wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(image, destRect, 0,0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        /// <summary>
        /// Dada una imagen original, genera un thumb. Como mínimo se necesita un ancho o un alto, y calcula según estas medidas el otro faltante
        /// </summary>
        public static void GenerateThumbnail(Image sourceImage, Stream destStream, int? width = null, int? height = null, string contentType = "image/jpeg", int quality = 100)
        {
            if (width == null && height==null) throw new Exception("Se necesita especificar el alto o el ancho");

            Image thumbnail;

            if (width == null)
            {
                // Only height was given, so width follows the ratio: a 400x300 source at height
                // 100 gives 400*100/300 = 133.
                width = sourceImage.Width * height / sourceImage.Height;
            }

            if (height == null)
            {
                height = sourceImage.Height * width / sourceImage.Width;
            }

            thumbnail = GetThumbnail(sourceImage, (int)width, (int)height);

            ImageUtils.CompressAndSaveImage(thumbnail, destStream, quality);
            // The encoded bytes are already in destStream, so the intermediate bitmap is released
            // and the stream is rewound so the caller reads from its start; destStream must be
            // seekable.
            thumbnail.Dispose();
            destStream.Position = 0;
        }
    }
}
