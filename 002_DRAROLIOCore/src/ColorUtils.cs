using System;
using System.Drawing;

namespace DRAROLIO.Core
{
	/// <summary>
	/// Lighter and Darker take a fraction from 0 to 1, not the -100..100 range named below.
	/// FromHtml and ToHtml keep named colours by name, so the result can be a name rather than
	/// "#RRGGBB".
	/// </summary>
	public static class ColorUtils
	{
		/// <summary>
		/// Calula una variación más oscura de la cadena RGB
		/// </summary>
		/// <param name="colorHex"></param>
		/// <param name="percentage">float number between 0.01 and 1.0</param>
		/// <returns>Valor con el color Rgb nuevo</returns>
		public static string Darker(string colorHex, decimal percentage)
		{
			if (colorHex == string.Empty) throw new ArgumentException("Color should not be empty");

			var color = System.Drawing.ColorTranslator.FromHtml(colorHex);
			var newColor = ChangeColorBrightness(color, percentage * -1);

			return System.Drawing.ColorTranslator.ToHtml(newColor);
		}

		public static string Lighter(string colorHex, decimal percentage)
		{
			var color = System.Drawing.ColorTranslator.FromHtml(colorHex);
			var newColor = ChangeColorBrightness(color, percentage);
			return System.Drawing.ColorTranslator.ToHtml(newColor);
		}

		/// <summary>
		/// Increases or decreases the brightness of the parameter 'color' by parameter correction factor.
		/// </summary>
		/// <param name="color">The original color.</param>
		/// <param name="correctionFactor">The brightness correction factor that must be between -100 and 100. Negative values produce darker colors.</param>
		/// <returns></returns>
		private static Color ChangeColorBrightness(Color color, decimal correctionFactor)
		{
			decimal red = color.R;
			decimal green = color.G;
			decimal blue = color.B;

			// A negative factor scales every channel toward 0. For -0.2, a red of 200 becomes 200
			// × 0.8 = 160.
			if (correctionFactor < 0)
			{
				correctionFactor = 1 + correctionFactor;
				red *= correctionFactor;
				green *= correctionFactor;
				blue *= correctionFactor;
			}
			else
			{
				// A positive factor moves each channel that fraction of the way to 255. For 0.5, a
				// red of 100 becomes 155 × 0.5 + 100 = 177.5.
				red = (255 - red) * (correctionFactor) + red;
				green = (255 - green) * (correctionFactor) + green;
				blue = (255 - blue) * (correctionFactor) + blue;
			}

			// The cast truncates, so 177.5 becomes 177. Alpha is kept from the input.
			return Color.FromArgb(color.A, (int)red, (int)green, (int)blue);
		}
	}
}
