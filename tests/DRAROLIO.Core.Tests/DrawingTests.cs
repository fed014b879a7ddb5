/*
 * Checks ImageUtils thumbnails and resizing on seeded random-noise bitmaps, whose detail makes the
 * JPEG quality show in the file size.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using DRAROLIO.Core.Drawing;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class DrawingTests
    {
        private static Bitmap Noise(int width, int height)
        {
            // A fixed seed gives the same pixels every run.
            var random = new Random(1);
            var image = new Bitmap(width, height);
            // libgdiplus gives a new bitmap no resolution; a loaded or Windows-made one has 96 dpi.
            image.SetResolution(96, 96);
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    image.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            return image;
        }

        [Fact]
        public void GenerateThumbnail_KeepsTheAspectAndWritesJpegByQuality()
        {
            using (var source = Noise(400, 300))
            using (var best = new MemoryStream())
            using (var worst = new MemoryStream())
            {
                // Only the width is given, so the height follows the 4:3 source: a 400x300 image
                // at width 200 gets height 150.
                ImageUtils.GenerateThumbnail(source, best, width: 200);
                ImageUtils.GenerateThumbnail(source, worst, height: 150, quality: 10);

                // GenerateThumbnail leaves the stream rewound to 0, ready to read.
                Assert.Equal(0, best.Position);
                using (var thumbnail = Image.FromStream(best))
                {
                    Assert.Equal(new Size(200, 150), thumbnail.Size);
                    Assert.Equal(ImageFormat.Jpeg, thumbnail.RawFormat);
                }
                // Quality 10 must give less than half the bytes of the default.
                Assert.True(worst.Length < best.Length / 2);
                // With neither width nor height given it throws.
                Assert.Throws<Exception>(() => ImageUtils.GenerateThumbnail(source, new MemoryStream()));
            }

            using (var source = Noise(80, 60))
            using (var byHeight = ImageUtils.GetThumbnailByHeight(source, 15))
            using (var resized = ImageUtils.ResizeImage(source, 10, 10))
            {
                // Height 15 from 80x60 gives width 20; ResizeImage takes both sizes as given and
                // ignores the aspect.
                Assert.Equal(new Size(20, 15), byHeight.Size);
                Assert.Equal(new Size(10, 10), resized.Size);
            }
        }
    }
}
