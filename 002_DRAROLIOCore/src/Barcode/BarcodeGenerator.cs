/*
 * Turns digit strings into EAN-13 barcode images and QR bitmaps, and applies a reversible digit
 * scrambling to the input first. GetBarcodeImage and AddBarcode both pass the input through
 * Encrypt and right-pad the result with zeros to twelve digits. The Zen.Barcode EAN-13 drawer then
 * adds its own check digit. AddBarcode also paints the bars onto a caller's image and prints the
 * twelve digits, plus the digit from CalculateChecksumDigit, beneath them. Decrypt applies the
 * inverse substitutions of Encrypt in reverse order, and GenerarQR renders any string as a QR
 * code.
 */
using System;
using System.Drawing;
using System.Linq;
using QRCoder;
using Zen.Barcode;

namespace DRAROLIO.Core.Barcode
{
    /// <summary>
    /// Holds no fields and shares no state between calls, so one instance can serve any number of
    /// calls; only the two drawing methods are instance methods.
    /// </summary>
    public class BarcodeGenerator
    {
        public BarcodeGenerator()
        {
        }

        /// <summary>
        /// Returns a new image that is the caller's to dispose. For example, "12345" encrypts to
        /// "03519" and is padded to "035190000000", and the drawer appends check digit 4. The
        /// height goes straight to Draw together with the fixed factor 2.
        /// </summary>
        public Image GetBarcodeImage(int height, string text)
        {
            var textEncryp = Encrypt(text);
            // PadRight only lengthens, so a result of twelve or more digits reaches the drawer
            // unchanged.
            textEncryp = textEncryp.PadRight(12, '0');
            var codeEan13BarcodeDraw = BarcodeDrawFactory.CodeEan13WithChecksum;
            var image = codeEan13BarcodeDraw.Draw(textEncryp, height, 2);
            return image;
        }

        /// <summary>
        /// Draws the barcode for text onto the given image, stretched into the rectangle at (x, y)
        /// of size width by height. It then prints the readable digits centered in a band directly
        /// below, as tall as the measured text. The same image object is modified and returned, so
        /// ownership stays with the caller. The area below y + height must lie on the image for the
        /// digits to appear.
        /// </summary>
        public Image AddBarcode(Image image, string text, int width, int height, int x, int y)
        {
            var textEncryp = Encrypt(text);

            textEncryp = textEncryp.PadRight(12, '0');

            var codeEan13BarcodeDraw = BarcodeDrawFactory.CodeEan13WithChecksum;
            // The temporary barcode is disposed when the method ends, after DrawImage has drawn it
            // onto the target.
            using var codeReference = codeEan13BarcodeDraw.Draw(textEncryp, height, 2);

            // The Graphics, brush, font and format made here are released when the method ends.
            using var graphics = Graphics.FromImage(image);
            using var brush = new SolidBrush(Color.Black);

            // DrawImage scales the barcode into the rectangle, so width and height set the printed
            // size regardless of the size Draw produced.
            graphics.DrawImage(codeReference, new Rectangle(x, y, width, height));

            using var font = new Font("Verdana", 8);
            // The drawn barcode gets its check digit inside the library, so the readable line
            // computes the standard EAN-13 digit itself: "035190000000" is shown as
            // "0351900000004".
            var textChek = textEncryp + CalculateChecksumDigit(textEncryp);

            // Only the measured height is used; the band takes its width from the width argument,
            // and centered alignment splits the spare space on both sides.
            var measureString = graphics.MeasureString(textChek, font);
            using var format = new StringFormat()
            {
                Alignment = StringAlignment.Center
            };
            graphics.DrawString(textChek, font, brush,
                new Rectangle(x, y + height, width, (int)measureString.Height),
                format
            );

            return image;
        }

        /// <summary>
        /// Computes the EAN-style check digit. After reversing, the rightmost digit is weighted 3,
        /// the next 1, and so on alternately, and the result is what the sum needs to reach the
        /// next multiple of ten. For "035190000000" the weighted sum is 9 + 3 + 5 + 9 = 26, and 26
        /// % 10 = 6, so the digit is 4. An empty string sums to 0 and gives 0.
        /// </summary>
        public static int CalculateChecksumDigit(string text)
        {
            var validDigits = text.ToCharArray();
            Array.Reverse(validDigits);
            var sum = validDigits.Select(a => (int)Char.GetNumericValue(a)).Select((d, i) => d * (i % 2 == 0 ? 3 : 1)).Sum();

            var mod10 = sum % 10;
            // A sum already divisible by ten yields 0 rather than 10, keeping the result a single
            // digit.
            return mod10 == 0 ? 0 : 10 - mod10;
        }

        /// <summary>
        /// Convierte un texto en otro texto diferente
        /// </summary>
        /// <param name="texto"></param>
        /// <returns></returns>
        public static string Encrypt(string texto)
        {
            // Encrypt works in two passes. First, every digit is replaced through a fixed table
            // and any other character is dropped, so chars holds only digits. Then, in groups of
            // three, the first digit of each group is replaced again through the same table and
            // the other two are copied. For example, "12345" becomes "83569" and then "03519". The
            // output length always equals the number of digits in the input.
            var chars = "";

            // inter collects the second pass; each full group adds exactly three characters, so
            // its length equals i whenever a group starts.
            var inter = "";

            // Characters other than '0' through '9' match no case and are skipped without error.
            for (int i = 0; i < texto.Length; i++)
            {
                var num = texto[i];
                switch (num)
                {
                    case '0':
                        chars = String.Concat(chars, 4);
                        break;
                    case '1':
                        chars = String.Concat(chars, 8);
                        break;
                    case '2':
                        chars = String.Concat(chars, 3);
                        break;
                    case '3':
                        chars = String.Concat(chars, 5);
                        break;
                    case '4':
                        chars = String.Concat(chars, 6);
                        break;
                    case '5':
                        chars = String.Concat(chars, 9);
                        break;
                    case '6':
                        chars = String.Concat(chars, 1);
                        break;
                    case '7':
                        chars = String.Concat(chars, 2);
                        break;
                    case '8':
                        chars = String.Concat(chars, 0);
                        break;
                    case '9':
                        chars = String.Concat(chars, 7);
                        break;
                }
            }

            // Visits positions 0, 3, 6 and so on. For "83569" it turns '8' into '0' and copies
            // "35", then turns '6' into '1' at position 3, leaving the trailing '9' to the step
            // after the loop.
            for (int i = 0; i < chars.Length; i += 3)
            {
                string chars2 = "";
                string chars3 = "";
                var numX = chars[i];
                switch (numX)
                {
                    case '0':
                        inter = String.Concat(inter, 4);
                        // The two following digits are copied only when a full group remains; a
                        // final group of one or two characters contributes only its substituted
                        // first digit here.
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            // Because inter has length i + 1 after the append, inserting at i + 1
                            // and then at i + 2 places the two copied digits at its end, in order.
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                    case '1':
                        inter = String.Concat(inter, 8);
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                    case '2':
                        inter = String.Concat(inter, 3);
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                    case '3':
                        inter = String.Concat(inter, 5);
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                    case '4':
                        inter = String.Concat(inter, 6);
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                    case '5':
                        inter = String.Concat(inter, 9);
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                    case '6':
                        inter = String.Concat(inter, 1);
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                    case '7':
                        inter = String.Concat(inter, 2);
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                    case '8':
                        inter = String.Concat(inter, 0);
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                    case '9':
                        inter = String.Concat(inter, 7);
                        if (i <= chars.Length - 3)
                        {
                            chars2 = chars[i + 1].ToString();
                            chars3 = chars[i + 2].ToString();
                            inter = inter.Insert(i + 1, chars2);
                            inter = inter.Insert(i + 2, chars3);
                        }
                        break;
                }
            }

            //agregarle el ultimo para formar el 13
            // A last group of two characters gave only its first one above, so its second is
            // added unchanged; any length keeps its number of digits.
            if (chars.Length % 3 == 2)
            {
                inter = String.Concat(inter, chars[chars.Length - 1].ToString());
            }
            return inter;
        }

        /// <summary>
        /// Reverses Encrypt in the opposite order. It first applies the inverse table to positions
        /// 0, 3, 6 and so on, copying the rest, and then applies the inverse table to every digit.
        /// For "03519", the group pass turns '0' into '8' and '1' into '6', giving "83569", and the
        /// full pass then gives "12345". Each table undoes Encrypt's, for example Encrypt sends 8
        /// to 0 and this method sends 0 to 8.
        /// </summary>
        public static string Decrypt(string texto)
        {
            // An eleven-character input gets a leading '0' so it is processed as twelve digits;
            // input of any other length is used as given.
            if (texto.Length == 11)
            {
                texto = texto.Insert(0, "0");
            }

            // textoAux and texto hold the same string from here on, so the loops below may use
            // either length.
            var textoAux = texto;
            var chars = "";
            var inter = "";

            for (int i = 0; i < textoAux.Length; i += 3)
            {
                string chars2 = "";
                string chars3 = "";
                var numX = textoAux[i];
                switch (numX)
                {
                    case '0':
                        chars = String.Concat(chars, 8);
                        // As in Encrypt, the two copied digits land at the end of chars because
                        // its length is i + 1 after the append. A trailing short group contributes
                        // only its first digit here.
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                    case '1':
                        chars = String.Concat(chars, 6);
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                    case '2':
                        chars = String.Concat(chars, 7);
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                    case '3':
                        chars = String.Concat(chars, 2);
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                    case '4':
                        chars = String.Concat(chars, 0);
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                    case '5':
                        chars = String.Concat(chars, 3);
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                    case '6':
                        chars = String.Concat(chars, 4);
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                    case '7':
                        chars = String.Concat(chars, 9);
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                    case '8':
                        chars = String.Concat(chars, 1);
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                    case '9':
                        chars = String.Concat(chars, 5);
                        if (i <= textoAux.Length - 3)
                        {
                            chars2 = textoAux[i + 1].ToString();
                            chars3 = textoAux[i + 2].ToString();
                            chars = chars.Insert(i + 1, chars2);
                            chars = chars.Insert(i + 2, chars3);
                        }
                        break;
                }
            }

            // Mirrors Encrypt's rule for a last group of two by appending the last character
            // unchanged.
            if (texto.Length % 3 == 2)
            {
                chars = String.Concat(chars, textoAux[textoAux.Length - 1].ToString());
            }

            // Undoes the first pass character by character; chars is as long as texto.
            for (int i = 0; i < texto.Length; i++)
            {
                // Characters other than digits match no case here either and add nothing to the
                // result.
                var num = chars[i];
                switch (num)
                {
                    case '0':
                        inter = String.Concat(inter, 8);
                        break;
                    case '1':
                        inter = String.Concat(inter, 6);
                        break;
                    case '2':
                        inter = String.Concat(inter, 7);
                        break;
                    case '3':
                        inter = String.Concat(inter, 2);
                        break;
                    case '4':
                        inter = String.Concat(inter, 0);
                        break;
                    case '5':
                        inter = String.Concat(inter, 3);
                        break;
                    case '6':
                        inter = String.Concat(inter, 4);
                        break;
                    case '7':
                        inter = String.Concat(inter, 9);
                        break;
                    case '8':
                        inter = String.Concat(inter, 1);
                        break;
                    case '9':
                        inter = String.Concat(inter, 5);
                        break;
                }
            }

            return inter;
        }

        /// <summary>
        /// Genera una imagen bitmap del QR generado
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static Bitmap GenerarQR(string str)
        {
            using QRCodeGenerator qr = new QRCodeGenerator();
            using QRCodeData Data = qr.CreateQrCode(str, QRCodeGenerator.ECCLevel.L);

            using QRCode qrCode = new QRCode(Data);
            // GetGraphic(10) draws each QR module as 10 by 10 pixels, and ECC level L is QR's
            // lowest error-correction level. The generator and code data are disposed on return,
            // while the returned Bitmap is the caller's to dispose.
            return qrCode.GetGraphic(10);

        }

    }
}
