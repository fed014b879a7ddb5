/*
 * Checks the barcode generator by reading its drawn bars back pixel by pixel, and by fixed check
 * digits, encoded codes and the QR image shape. ReadEan13 turns one bitmap row into 95 modules,
 * checks the guard bars and maps each seven-module group to a digit through the LeftOdd and Parity
 * tables, so the drawn image can be compared with the text the generator computes.
 */
using System.Drawing;
using System.Linq;
using DRAROLIO.Core.Barcode;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class BarcodeTests
    {
        [Fact]
        public void GetBarcodeImageAndAddBarcode_DrawTheCaptionDigits()
        {
            var generator = new BarcodeGenerator();
            var encrypted = BarcodeGenerator.Encrypt("123456789012");
            // The bars carry the encoded code followed by its check digit, 13 digits in all, which
            // is the string ReadEan13 returns.
            var caption = encrypted + BarcodeGenerator.CalculateChecksumDigit(encrypted);

            var bars = (Bitmap)generator.GetBarcodeImage(60, "123456789012");
            Assert.Equal(caption, ReadEan13(bars, 0, 30));

            // Drawn at its own size into a larger image, below which the caption goes.
            var card = new Bitmap(300, 120);
            using (var graphics = Graphics.FromImage(card)) graphics.Clear(Color.White);
            generator.AddBarcode(card, "123456789012", bars.Width, 60, 20, 10);
            // Column 20 and row 40 follow the last two arguments, 20 and 10, plus the row 30 read
            // above, and the scan still skips light pixels up to the first bar.
            Assert.Equal(caption, ReadEan13(card, 20, 40));
        }

        /// <summary>
        /// The expected digits follow the EAN rule: for 400638133393 the digits in odd places sum
        /// to 20 and those in even places to 23, tripled to 69, for 89 in all, and 10 minus its
        /// last digit 9 gives 1; all zeros give 0.
        /// </summary>
        [Theory]
        [InlineData("400638133393", 1)]
        [InlineData("000000000000", 0)]
        [InlineData("590123412345", 7)]
        public void CalculateChecksumDigit_IsTheEanCheckDigit(string code, int digit)
        {
            Assert.Equal(digit, BarcodeGenerator.CalculateChecksumDigit(code));
        }

        [Fact]
        public void Decrypt_GivesBackTheCode_FromTwelveDigitsAndFromAnElevenDigitRead()
        {
            var encrypted = BarcodeGenerator.Encrypt("123456789012");
            Assert.Equal("035191307683", encrypted);
            Assert.Equal("123456789012", BarcodeGenerator.Decrypt(encrypted));
            // A reader that drops the leading 0 of the code gives 11 digits.
            Assert.Equal("123456789012", BarcodeGenerator.Decrypt(encrypted.Substring(1)));
            // Shorter references keep their length both ways.
            Assert.Equal("0351913", BarcodeGenerator.Encrypt("1234567"));
            Assert.Equal("1234567", BarcodeGenerator.Decrypt("0351913"));
            Assert.Equal("12345678", BarcodeGenerator.Decrypt(BarcodeGenerator.Encrypt("12345678")));
        }

        [Fact]
        public void GenerarQR_GivesASquareImage()
        {
            var qr = BarcodeGenerator.GenerarQR("https://example.org/pago/123");
            Assert.True(qr.Width > 0);
            Assert.Equal(qr.Width, qr.Height);
        }

        // EAN-13 left odd patterns; right ones are their complement, left even ones the right reversed.
        private static readonly string[] LeftOdd =
            { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        /// <summary>
        /// Entry n is the L/G pattern of the six left digits that stands for the first digit n,
        /// which has no bars of its own; ReadEan13 finds it with IndexOf.
        /// </summary>
        private static readonly string[] Parity =
            { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

        /// <summary>
        /// Reads the 95 modules (2 pixels each) from the first dark pixel of row y at or after x and
        /// decodes them as EAN-13 digits.
        /// </summary>
        private static string ReadEan13(Bitmap image, int x, int y)
        {
            while (image.GetPixel(x, y).GetBrightness() > 0.5f) x++;
            // The +1 samples the middle pixel of each two-pixel module, away from the edges where
            // bars meet.
            var modules = new string(Enumerable.Range(0, 95)
                .Select(m => image.GetPixel(x + m * 2 + 1, y).GetBrightness() < 0.5f ? '1' : '0').ToArray());
            Assert.Equal("101", modules.Substring(0, 3));
            Assert.Equal("01010", modules.Substring(45, 5));
            Assert.Equal("101", modules.Substring(92, 3));

            string Complement(string p) => new string(p.Select(c => c == '1' ? '0' : '1').ToArray());
            var digits = "";
            var parity = "";
            for (int i = 0; i < 12; i++)
            {
                // Left digits start after the three-module start guard, right ones after the 45
                // left modules and the five-module center guard, at 50.
                var pattern = modules.Substring(i < 6 ? 3 + 7 * i : 50 + 7 * (i - 6), 7);
                var odd = System.Array.IndexOf(LeftOdd, i < 6 ? pattern : Complement(pattern));
                // A G pattern is a right pattern reversed, so reversing and complementing it gives
                // the odd pattern to look up.
                var even = System.Array.IndexOf(LeftOdd, Complement(new string(pattern.Reverse().ToArray())));
                parity += i >= 6 ? "" : odd >= 0 ? "L" : "G";
                Assert.True(odd >= 0 || (i < 6 && even >= 0), "pattern " + pattern);
                digits += odd >= 0 ? odd : even;
            }
            // A parity string missing from the table makes IndexOf give -1, so the result starts
            // with -1 and fails the comparison.
            return System.Array.IndexOf(Parity, parity) + digits;
        }
    }
}
