// Stand-in for Zen.Barcode's CodeEan13BarcodeDraw: draws 12 digits and their check digit as EAN-13 bars.
using System;
using System.Drawing;
using System.Linq;

namespace Zen.Barcode
{
    public class CodeEan13BarcodeDraw
    {
        // Left-hand odd (L) patterns; the right-hand (R) ones are their complement and the even (G)
        // ones the R patterns reversed.
        private static readonly string[] LeftOdd =
        {
            "0001101", "0011001", "0010011", "0111101", "0100011",
            "0110001", "0101111", "0111011", "0110111", "0001011"
        };

        // Which of the six left digits use G, chosen by the first digit.
        private static readonly string[] Parity =
        {
            "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG",
            "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"
        };

        private const int QuietZone = 9;

        /// <summary>
        /// Draws the 12 digits plus their check digit, scale pixels a module and height pixels tall,
        /// with white quiet zones on both sides.
        /// </summary>
        public Image Draw(string text, int height, int scale)
        {
            if (text == null || text.Length != 12 || !text.All(char.IsDigit))
                throw new ArgumentException("EAN-13 takes 12 digits", nameof(text));

            var digits = (text + CheckDigit(text)).Select(c => c - '0').ToArray();
            var modules = "101";
            for (int i = 1; i <= 6; i++)
            {
                var right = Complement(LeftOdd[digits[i]]);
                modules += Parity[digits[0]][i - 1] == 'L' ? LeftOdd[digits[i]] : new string(right.Reverse().ToArray());
            }
            modules += "01010";
            for (int i = 7; i <= 12; i++)
                modules += Complement(LeftOdd[digits[i]]);
            modules += "101";

            var image = new Bitmap((modules.Length + 2 * QuietZone) * scale, height);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.White);
                for (int m = 0; m < modules.Length; m++)
                {
                    if (modules[m] == '1')
                        graphics.FillRectangle(Brushes.Black, (QuietZone + m) * scale, 0, scale, height);
                }
            }
            return image;
        }

        private static string Complement(string pattern)
        {
            return new string(pattern.Select(c => c == '1' ? '0' : '1').ToArray());
        }

        private static int CheckDigit(string text)
        {
            // Weights 1,3,1,3… from the left over the 12 digits.
            var sum = text.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            return (10 - sum % 10) % 10;
        }
    }
}
