/*
 * Extension helpers that turn TimeSpans into short Spanish or unit-letter text, convert between
 * DateTime and Unix seconds, find Monday-to-Sunday week bounds and convert dates between time
 * zones. The zone methods validate the ids against the machine's system zones and return the input
 * date unchanged when the target id is empty or unknown. Relative wording such as "3 hours ago" is
 * delegated to the Humanizer library.
 */
using Humanizer;
using Newtonsoft.Json.Converters;
using System;
using System.Linq;

namespace DRAROLIO.Core
{
	public static class TimeSpanHelpers
	{
		public static string ConvertToText(this TimeSpan time)
		{
			var result = "";
			if (time.TotalSeconds < 60)
			{
				// N0 rounds rather than truncates, so 59.6 seconds prints "60 segundos".
				result = string.Format("{0:N0} segundos", time.TotalSeconds);
			}
			else if (time.TotalMinutes < 60)
			{
				result = string.Format("{0:N0} minutos", time.TotalMinutes);
			}
			else
			{
				// 90 minutes gives 1.50 hours, shown with the current culture's separators.
				result = string.Format("{0:N2} horas", time.TotalHours);
			}

			return result;
		}

		public static string ConverToTimeSpan(this TimeSpan time)
		{
			// Days are folded into hours and seconds are dropped: 1 day, 2 h, 30 m gives "26h
			// 30m".
			var hours = Convert.ToInt32(time.Days * 24);
			var totalHoras = time.Hours + hours;

			var totalMinutes = time.Minutes;

			var result = "";

			if (totalHoras == 0 || totalMinutes == 0)
			{
				// Only one unit is printed when either is zero: 3 h 0 m gives "3h", 0 h 15 m gives
				// "15m", and 0 h 0 m gives "0h".
				result = totalMinutes == 0 ? string.Format("{0}h", totalHoras) : string.Format("{0}m", totalMinutes);
			}
			else
			{
				result = string.Format("{0}h {1}m", totalHoras, totalMinutes);
			}
			
			return result;
		}

		public static string ConverToTextDetail(this TimeSpan time, bool estadisticasEducacionvirtula = false)
		{
			string result;
			string days, hour, minutes, seconds;


			string second;

			second = "";

			// The Days, Hours, Minutes and Seconds components are used, not totals, and each is
			// blank when not positive.
			days = time.Days > 0 ? string.Format("{0}d", time.Days) : "";
			hour = time.Hours > 0 ? string.Format("{0}h", time.Hours) : "";
			minutes = time.Minutes > 0 ? string.Format("{0}m", time.Minutes) : "";
			second = time.Seconds > 0 ? string.Format("{0}s", time.Seconds) : "";

			// Only the ends are trimmed, so 1 d 0 h 5 m 0 s gives "1d  5m". With every part blank,
			// the flag chooses between "0s" and "0m".
			result = (days + " " + hour + " " + minutes + " " + second).Trim() != "" ? (days + " " + hour + " " + minutes + " " + second).Trim() : !estadisticasEducacionvirtula ? "0s" : "0m";

			return result;
		}
	}

	public static class DateTimeHelpers
	{
		public static int ToUnixTimestamp(this DateTime date)
		{
			// The Kind of the date is not consulted, and fractional seconds are cut off by the int
			// cast.
			return (int)date.Subtract(new System.DateTime(1970, 1, 1)).TotalSeconds;
		}

		public static DateTime FromUnixTimestamp(int timestamp)
		{
			var localDate = new DateTime(1970, 1, 1);
			localDate = localDate.AddSeconds(timestamp);
			// The epoch has Unspecified kind, which ToLocalTime treats as UTC, so the result is
			// the machine's local time.
			return localDate.ToLocalTime();
		}

		public static DateTime GetFirstDayOfWeek(DateTime? fecha = null)
		{
			DateTime fechaActual = fecha ?? DateTime.Today;
			int numeroDiaSemana = (int)fechaActual.DayOfWeek;
			// Sunday (0) becomes 7 so weeks run Monday to Sunday: a Wednesday (3) goes back 2
			// days, and a Sunday goes back 6.
			numeroDiaSemana = numeroDiaSemana == 0 ? numeroDiaSemana + 7 : numeroDiaSemana;

			return fechaActual.AddDays(1 - numeroDiaSemana);
		}

		public static DateTime GetLastDayOfWeek(DateTime? fecha = null)
		{
			DateTime fechaActual = fecha ?? DateTime.Today;
			int numeroDiaSemana = (int)fechaActual.DayOfWeek;
			numeroDiaSemana = numeroDiaSemana == 0 ? numeroDiaSemana + 7 : numeroDiaSemana;

			// A Sunday adds 0 and stays itself; a Wednesday adds 4.
			return fechaActual.AddDays(7 - numeroDiaSemana);
		}

		public static DateTime GetFirstDayOfNextWeek(this DateTime fecha, DayOfWeek day)
		{
			// Adding 7 keeps the modulo non-negative. A Friday asking for Monday gives (1-5+7)%7 =
			// 3. The same weekday returns the same date.
			int daysToAdd = ((int)day - (int)fecha.DayOfWeek + 7) % 7;
			return fecha.AddDays(daysToAdd);
		}

		public static DateTime ToTimeZoneFrom(this DateTime date, string zonaHorariaOrigen, string zonaHorariaDestino)
		{
			if (!StringHelpers.IsNullOrEmpty(zonaHorariaDestino)
					&& TimeZoneInfo.GetSystemTimeZones().Any(m => m.Id == zonaHorariaDestino))	
			{
				// Only the target id is checked above, so an unknown source id makes
				// FindSystemTimeZoneById throw.
				TimeZoneInfo horaOrigen = TimeZoneInfo.FindSystemTimeZoneById(zonaHorariaOrigen);
				TimeZoneInfo horaDestino = TimeZoneInfo.FindSystemTimeZoneById(zonaHorariaDestino);

				var timeUTC = TimeZoneInfo.ConvertTime(date, horaOrigen, horaDestino);
				return timeUTC;
			}
			return date;
		}

		public static DateTime ToTimeZoneFromUTC(this DateTime date, string zonaHoraria)
		{
			try
			{
				// An empty id or one not among the system zones returns the date unchanged.
				if (!StringHelpers.IsNullOrEmpty(zonaHoraria)
				&& TimeZoneInfo.GetSystemTimeZones().Any(m => m.Id == zonaHoraria))
				{
					TimeZoneInfo horaDestino = TimeZoneInfo.FindSystemTimeZoneById(zonaHoraria);
					var timeUTC = TimeZoneInfo.ConvertTimeFromUtc(date, horaDestino);
					return timeUTC;
				}
				return date;
			}
			catch (Exception)
			{
				// A date whose kind refuses the conversion, such as Local, is marked Unspecified
				// and converted again as if it were UTC.
				date = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);

				return date.ToTimeZoneFromUTC(zonaHoraria);
			}

        }


		public static DateTime ToTimeZone(this DateTime date, string zonaHoraria)
		{
			if (!StringHelpers.IsNullOrEmpty(zonaHoraria) && TimeZoneInfo.Local.Id != zonaHoraria
				&& TimeZoneInfo.GetSystemTimeZones().Any(m => m.Id == zonaHoraria))
			{
				// ToUniversalTime treats Unspecified and Local values as local time and leaves Utc
				// values as they are.
				var fechaUTCUTC = date.ToUniversalTime();
				TimeZoneInfo horaDestino = TimeZoneInfo.FindSystemTimeZoneById(zonaHoraria);

				var horaLocal = TimeZoneInfo.ConvertTimeFromUtc(fechaUTCUTC, horaDestino);
				
				return horaLocal;
			}
			return date;
		}

        /// <summary>	
        /// Formatea una fecha en tiempo relativo
        /// </summary>
        ///<returns>Devuelve "Today" si la fecha es actual
        /// Devuelve "Hace 3 horas" si la fecha se cumplió hace 3 horas, etc, etc.</returns>
        public static string Humanizer(this DateTime? fecha, System.Globalization.CultureInfo cultura = null)
        {
            if (fecha == null)
                return string.Empty;

            return Humanizer(fecha.Value, cultura);
        }

        /// <summary>
        /// Formatea una fecha en tiempo relativo
        /// </summary>
        ///<returns>Devuelve "Today" si la fecha es actual
        /// Devuelve "Hace 3 horas" si la fecha se cumplió hace 3 horas, etc, etc.</returns>
        public static string Humanizer(this DateTime fecha, System.Globalization.CultureInfo cultura = null)
        {
            // Passing false says the date is local, so it is compared with the local current time.
            // A null culture leaves the choice to Humanizer.
            var result = DateHumanizeExtensions.Humanize(fecha, false, null, cultura);
            return result;
        }
    }
}
