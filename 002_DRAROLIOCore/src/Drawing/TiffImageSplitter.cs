/*
 * Opens a multi-page TIFF through the WPF decoder and hands out single pages as GDI+ images. The
 * splitter owns the input stream, which stays open for the decoder until Dispose closes it; pages
 * are zero-based frame indexes bounded by PageCount.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace DRAROLIO.Core.Drawing
{
    public class TiffImageSplitter : IDisposable
    {
        Stream inputStream;
        TiffBitmapDecoder decoder;

        public TiffImageSplitter(string fileName) : this(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
        }

        public TiffImageSplitter(Stream inputStream)
        {
            this.inputStream = inputStream;
            try
            {
                decoder = new TiffBitmapDecoder(inputStream,
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            }
            catch
            {
                // No splitter is made to dispose, so the stream it would own is closed here.
                inputStream.Dispose();
                throw;
            }
        }

        public int PageCount
        {
            get { return this.decoder.Frames.Count; }
        }

        public Image GetTiffPage(int pageNumber)
        {
            System.Drawing.Image image = null;

            try
            {
                // Each page is re-encoded as its own one-page TIFF; the memory stream is left open
                // because a GDI+ image built from a stream needs that stream for the image's
                // lifetime.
                MemoryStream memoryStream = new MemoryStream();

                TiffBitmapEncoder encoder = new TiffBitmapEncoder();
                encoder.Frames.Add(this.decoder.Frames[pageNumber]);
                encoder.Save(memoryStream);

                image = System.Drawing.Image.FromStream(memoryStream);
            }
            catch
            {
                // Any failure, including a page index outside 0 to PageCount-1, yields null rather
                // than an exception.
                image = null;
            }

            return image;    
        }

        public void Dispose()
        {
            inputStream.Dispose();
        }
    }
}
