/*
 * Culture-driven helpers that format and round numbers, spell amounts as Spanish or English words,
 * map currency codes and cultures to locale names and time zones, translate .NET date patterns to
 * moment.js and reshape a culture's number format for a currency. Most defaults come from the
 * thread's CurrentUICulture. Spelling flows from NumberToWords or CurrencyToWords into the
 * recursive ToWordsEs or ToWordsEn. Those return fragments with stray spaces, which the callers
 * trim, capitalize and collapse. The parameterless CurrencyToWords chooses currency and cent names
 * from the culture name through a switch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace DRAROLIO.Core
{
	public static class LocalizationUtils
	{
		public static string CurrentLocale
		{
			// Gives the culture name, such as "es-CO".
			get { return Thread.CurrentThread.CurrentUICulture.ToString(); }
		}

		public static string GetCurrencyFormat()
		{
			// Doubled braces are literal, so 2 currency digits produce the format "{0:C2}".
			return string.Format("{{0:C{0}}}", CultureInfo.CurrentUICulture.NumberFormat.CurrencyDecimalDigits);
		}

		public static int GetDecimalsPlaces()
		{
			return CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalDigits;
		}

		public static int GetCurrencyDecimalsPlaces()
		{
			return CultureInfo.CurrentUICulture.NumberFormat.CurrencyDecimalDigits;
		}

		public static string FormatAsCurrency(decimal? value)
		{
			return FormatAsCurrency(value, CultureInfo.CurrentUICulture);
		}

		public static string FormatAsCurrency(decimal? value, CultureInfo culture)
		{
			// The digit count comes from the current UI culture even when another culture is
			// passed.
			return FormatAsCurrency(value, culture, GetCurrencyFormat());
		}

		public static string FormatAsCurrency(decimal? value, CultureInfo culture, string currencyFormat)
		{
			// A null amount yields an empty string.
			return value != null ? String.Format(culture, currencyFormat, value.Value) : "";
		}

		public static string FormatDecimals(this decimal? numero)
		{
			// "0.##" keeps at most two decimals and drops trailing zeros: 3.456 gives "3.46" and
			// 2.50 gives "2.5". A null value formats as empty.
			return string.Format("{0:0.##}", numero);
		}

		public static string FormatDecimals(this decimal numero)
		{
			return string.Format("{0:0.##}", numero);
		}

		public static string GetDecimalSeparator()
		{
			return CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator;
		}

		public static string GetThousandsSeparator()
		{
			return CultureInfo.CurrentUICulture.NumberFormat.NumberGroupSeparator;
		}

		public static decimal RoundNumber(decimal? value, int? decimales = null)
		{
			// Null counts as 0. The default digits are the culture's number digits, whereas Round
			// defaults to currency digits.
			return Round(value.GetValueOrDefault(), decimales ?? GetDecimalsPlaces());
		}

		public static decimal Round(decimal? value, int? decimales = null)
		{
			return Round(value.GetValueOrDefault(), decimales ?? GetCurrencyDecimalsPlaces());
		}

		public static decimal Round(decimal value, int decimales)
		{
			// Midpoints go away from zero: 2.345 at 2 places gives 2.35, and -2.345 gives -2.35.
			return Math.Round(value, decimales, MidpointRounding.AwayFromZero);
		}

		public static string NumberToWords(decimal? number)
		{
			if (number == null)
				return String.Empty;

			decimal? number_ = new decimal?(Convert.ToDecimal(number));
			string language = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
			StringBuilder sb = new StringBuilder();

			// decimal.Round defaults to banker's rounding, so 12.345 becomes 12.34, split into 12
			// and 34. The int casts throw OverflowException beyond int range.
			decimal roundedValue = decimal.Round(number_.Value, 2);
			int integralComponent = (int)decimal.Truncate(roundedValue);
			int decimalComponent = (int)Math.Abs(decimal.Truncate((roundedValue - integralComponent) * 100));

			// Languages other than "es" and "en" leave the builder empty, so an empty string is
			// returned.
			if (language == "es")
			{
				// Cents are spelled as a whole number: 12.05 gives "Doce con cinco".
				sb.Append(integralComponent == 0 ? "cero" : ToWordsEs(integralComponent).Trim());
				if (decimalComponent > 0) sb.Append(" con " + ToWordsEs(decimalComponent).Trim());
			}
			else if (language == "en")
			{
				sb.Append(integralComponent == 0 ? "zero" : ToWordsEn(integralComponent).Trim());
				if (decimalComponent > 0) sb.Append(" and " + ToWordsEn(decimalComponent).Trim());
			}

			if (sb != null && sb.Length > 0)
			{
				sb[0] = char.ToUpper(sb[0]);
			}

			// The word helpers end in a space and the joiners add another, so runs of spaces are folded.
			return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), " {2,}", " ");
		}

		public static string CurrencyToWords(decimal number)
		{
			string language = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
			string currencySymbol = Thread.CurrentThread.CurrentUICulture.NumberFormat.CurrencySymbol;
			// When the UI culture's currency symbol equals this literal, the nl-CW names are used
			// instead of the locale.
			string culture = currencySymbol == "NAƒ" ? "nl-CW" : CurrentLocale;

			return CurrencyToWords(number, language, culture);
		}

		public static string CurrencyToWords(decimal number, string lang, string culture)
		{
			string monedaConvertir = string.Empty,
					coloquial = string.Empty;

			// Cultures without a case, such as es-MX, leave both names empty. es-PE has no cent
			// name because its branch prints cents as a fraction.
			switch (culture)
			{
				case "es-CO":
					monedaConvertir = "pesos";
					coloquial = "centavos";
					break;
				case "es-PE":
					monedaConvertir = "soles";
					coloquial = "";
					break;
				case "es-VE":
					monedaConvertir = "bolívares";
					coloquial = "céntimos";
					break;
				case "es-DO":
					monedaConvertir = "pesos";
					coloquial = "centavos";
					break;
				case "en-US":
					// en-US is the only case whose names depend on the language.
					if (lang == "es")
					{
						monedaConvertir = "dólares";
						coloquial = "centavos";
					}
					else
					{
						monedaConvertir = "dollars";
						coloquial = "cents";
					}
					break;
				case "es-ES":
					monedaConvertir = "euros";
					coloquial = "céntimos";
					break;
				case "es-PA":
					monedaConvertir = "balboas";
					coloquial = "centésimos";
					break;
				case "es-NI":
					monedaConvertir = "pesos";
					coloquial = "centavos";
					break;
				case "es-SV":
					monedaConvertir = "dólares";
					coloquial = "centavos";
					break;
				case "es-EC":
					monedaConvertir = "dólares";
					coloquial = "centavos";
					break;
				case "es-PY":
					monedaConvertir = "guaraníes";
					coloquial = "céntimos";
					break;
				case "nl-CW":
					monedaConvertir = "florines";
					coloquial = "céntimos";
					break;
			}

			return CurrencyToWords(number, lang, monedaConvertir, coloquial, culture);
		}

		public static string CurrencyToWords(decimal number, string lang, string moneyName, string centsName, string culture)
		{
			StringBuilder sb = new StringBuilder();

			decimal roundedValue = decimal.Round(number, 2);
			decimal integralComponent = decimal.Truncate(roundedValue);
			// The fraction is rounded again before scaling, and its sign is dropped: -7.5 gives
			// integral -7 and 50. The integral part stays decimal here, so it is not limited to
			// int range.
			int decimalComponent = (int)Math.Abs(decimal.Truncate(decimal.Round(roundedValue - integralComponent, 2) * 100));

			if (lang == "es")
			{
				if (culture == "es-PE")
				{
					// For example, 25.5 gives "Veinticinco con 50/100 soles".
					sb.Append((integralComponent == decimal.Zero ? "cero" : ToWordsEs(integralComponent).Trim()) + " con " + decimalComponent.ToString().PadLeft(2, '0') + "/100 " + moneyName);
				}
				else
				{
					// For example, es-CO 2.25 gives "Dos pesos con veinticinco centavos".
					sb.Append((integralComponent == decimal.Zero ? "cero" : ToWordsEs(integralComponent).Trim()) + " " + moneyName);
					if (decimalComponent > 0) sb.Append(" con " + ToWordsEs(decimalComponent).Trim() + " " + centsName);
				}

            }
			else if (lang == "en")
			{
				// For example, en-US 3.10 gives "Three dollars and ten cents".
				sb.Append((integralComponent == decimal.Zero ? "zero" : ToWordsEn(integralComponent).Trim()) + " " + moneyName);
				if (decimalComponent > 0) sb.Append(" and " + ToWordsEn(decimalComponent).Trim() + " " + centsName);
			}

			if (sb.Length > 0)
			{
				sb[0] = char.ToUpper(sb[0]);
			}

			// The word helpers end in a space and the joiners add another, so runs of spaces are folded.
			return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), " {2,}", " ");
		}

		#region Enteros a Palabras

		/// <summary>
		/// Splits by magnitude ranges and recurses on quotient and remainder. Zero returns "", so
		/// callers substitute "cero". Negatives get a "menos" prefix.
		/// </summary>
		private static string ToWordsEs(decimal n)
		{
			if (n < 0)
				return "menos " + ToWordsEs(-n);
			if (n == 0)
				return "";
			if (n <= 29)
				return new string[] { "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve", "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve", "veinte", "veintiuno", "veintidós", "veintitrés", "veinticuatro", "veinticinco", "veintiséis", "veintisiete", "veintiocho", "veintinueve" }[(int)n - 1] + " ";
			if (n == 30)
				return "treinta";
			if (n == 40)
				return "cuarenta";
			if (n == 50)
				return "cincuenta";
			if (n == 60)
				return "sesenta";
			if (n == 70)
				return "setenta";
			if (n == 80)
				return "ochenta";
			if (n == 90)
				return "noventa";
			if (n <= 99)
				return new string[] { "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa" }[(int)n / 10 - 3] + " y " + ToWordsEs(n % 10);
			if (n == 100)
				return "cien ";
			if (n <= 999)
				return new string[] { "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos", "seiscientos", "setecientos", "ochocientos", "novecientos" }[(int)n / 100 - 1] + " " + ToWordsEs(n % 100);
			if (n <= 1999)
				return " mil " + ToWordsEs(n % 1000);
			if (n <= 999999)
				return ToWordsEs((int)n / 1000) + " mil " + ToWordsEs(n % 1000);
			if (n <= 1999999)
				return " un millón " + ToWordsEs(n % 1000000);
			if (n <= 999999999)
				return ToWordsEs((int)n / 1000000) + " millones " + ToWordsEs(n % 1000000);
			if (n <= 1999999999)
				return " mil millones " + ToWordsEs(n % 1000000000);
			if (n <= 999999999999L && n % 1000000000 < 1000000)
				return ToWordsEs(decimal.Truncate(n / 1000000000)) + " mil millones " + ToWordsEs(n % 1000000000);
			return ToWordsEs(decimal.Truncate(n / 1000000000)) + " mil " + ToWordsEs(n % 1000000000);
		}

		/// <summary>
		/// Mirrors ToWordsEs with English ranges. Zero returns "", which callers replace with
		/// "zero", and negatives get "minus".
		/// </summary>
		private static string ToWordsEn(decimal n)
		{
			if (n < 0)
				return "minus " + ToWordsEn(Math.Abs(n));
			if (n == 0)
				return "";
			if (n <= 19)
				return new string[] { "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" }[(int)n - 1] + " ";
			if (n == 20)
				return "twenty";
			if (n == 30)
				return "thirty";
			if (n == 40)
				return "forty";
			if (n == 50)
				return "fifty";
			if (n == 60)
				return "sixty";
			if (n == 70)
				return "seventy";
			if (n == 80)
				return "eighty";
			if (n == 90)
				return "ninety";
			if (n <= 99)
				return new string[] { "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" }[(int)n / 10 - 2] + " " + ToWordsEn(n % 10);
			if (n <= 999)
				return ToWordsEn((int)n / 100) + " hundred " + ToWordsEn(n % 100);
			if (n <= 999999)
				return ToWordsEn((int)n / 1000) + " thousand " + ToWordsEn(n % 1000);
			// For example, 1,200,000 gives "one million two hundred thousand" once spaces are
			// collapsed.
			return ToWordsEn(Convert.ToInt64(n) / 1000000) + " million " + ToWordsEn(n % 1000000);
		}
		#endregion

		/// <summary>
		/// Maps currency codes to culture names for ConfigureNumberFormatCulture. These names need
		/// not have a case in the CurrencyToWords switch.
		/// </summary>
		public static Dictionary<string, string> MONEDAS_CULTURA = new Dictionary<string, string>()
		{
				{"COP","es-CO"},
				{"USD","en-US"},
				{"EUR","es-ES"},
				{"PAB","es-PA"},
				{"PEN","es-PE"},
				{"CRC","es-CR"},
				{"GTQ","es-GT"},
				{"ARS","es-AR"},
				{"CLP","es-CL"},
				{"MXN","es-MX"},
				{"BOB","es-BO"},
				{"PYG","es-PY"},
				{"UYU","es-UY"},
				{"HNL","es-HN"},
				{"DOP","es-DO"},
				{"VEF","es-VE"},
				{"NIO","es-NI"},
				{"ANG","nl-CW"}
		};

		/// <summary>
		/// Maps culture names to time zone ids, read by GetMomentJSTimeZone.
		/// </summary>
		public static Dictionary<string, string> CULTURA_ZONA_HORARIA = new Dictionary<string, string>()
		{
			{"es-CO","America/Bogota"},
				{"es-EC","America/Guayaquil"},
				{"en-US","America/Toronto"},
				{"es-ES","Europe/Madrid"},
				{"es-PA","America/Panama"},
				{"es-PE","America/Lima"},
				{"es-CR","America/Costa_Rica"},
				{"es-GT","America/Guatemala"},
				{"es-AR","America/Argentina/Buenos_Aires"},
				{"es-CL","America/Santiago"},
				{"es-MX","America/Mexico_City"},
				{"es-BO","America/La_Paz"},
				{"es-PY","America/Asuncion"},
				{"es-UY","America/Montevideo"},
				{"es-HN","America/Tegucigalpa"},
				{"es-DO","America/Santo_Domingo"},
				{"es-VE","America/Caracas"},
				{"es-NI","America/Managua"}
		};

		#region Javascript moment

		public static string GetMomentJSDateFormat()
		{
			return ConvertToMomentJSDateTimeFormat(CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern);
		}

		public static string GetMomentJSTimeFormat()
		{
			return ConvertToMomentJSDateTimeFormat(CultureInfo.CurrentUICulture.DateTimeFormat.ShortTimePattern);
		}

		public static string GetMomentJSTimeZone(string culture)
		{
			string zonaHoraria = "";

			if (!StringHelpers.IsNullOrEmpty(culture)
				&& CULTURA_ZONA_HORARIA.ContainsKey(culture))
			{
				zonaHoraria = CULTURA_ZONA_HORARIA[culture];
			}

			// A missing or unmapped culture falls back to "America/Bogota".
			if (StringHelpers.IsNullOrEmpty(zonaHoraria))
			{
				zonaHoraria = "America/Bogota";
			}

			return zonaHoraria;
		}

		public static string ConvertToMomentJSDateTimeFormat(string format)
		{
			// The single-letter standard patterns map to moment's locale tokens.
			if (format == "t") return "LT";
			else if (format == "d") return "L";

			// These are plain text replacements: "dd/MM/yyyy" becomes "DD/MM/YYYY" and "h:mm tt"
			// becomes "h:mm a".
			return format.Replace("d", "D").Replace("y", "Y").Replace("tt", "a");
		}

		public static string ConfigureNumberFormatCulture(ref CultureInfo culture, string currency, int? decimals)
		{
			string finalCulture = culture.ToString();

			#region Configurar culture para moneda

			// The culture changes only for a mapped currency and an incoming culture other than
			// es-SV or es-EC. Otherwise the incoming name is returned untouched.
			if (!StringHelpers.IsNullOrEmpty(currency)
					&& MONEDAS_CULTURA.ContainsKey(currency)
					&& finalCulture != "es-SV"
					&& finalCulture != "es-EC")
			{
				finalCulture = MONEDAS_CULTURA[currency];

				var specificCulture = CultureInfo.CreateSpecificCulture(finalCulture);
				// Only the number format is replaced. Assigning it throws
				// InvalidOperationException if the passed culture is read-only.
				culture.NumberFormat = specificCulture.NumberFormat;
				// A null decimals value keeps the new format's own digit counts.
				culture.NumberFormat.NumberDecimalDigits = decimals ?? culture.NumberFormat.NumberDecimalDigits;
				culture.NumberFormat.CurrencyDecimalDigits = decimals ?? culture.NumberFormat.CurrencyDecimalDigits;

				if (finalCulture == "nl-CW")
				{
					culture.NumberFormat.CurrencySymbol = specificCulture.NumberFormat.CurrencySymbol.Replace("f.", "ƒ");
					// Positive pattern 0 places the symbol directly before the number with no
					// space.
					culture.NumberFormat.CurrencyPositivePattern = 0;
					// Formato Numeros Negativos
					specificCulture.NumberFormat.CurrencyNegativePattern = 1;
				}

			}
			#endregion

			// Returns the chosen culture name, e.g. currency "PEN" with incoming es-CO gives
			// "es-PE".
			return finalCulture;
		}

		#endregion

	}
}
