/*
 * Looks up settings by key, first in a static IConfiguration and then in ConfigurationManager app
 * settings or connection strings, logging a debug message when neither source has a value.
 * SetConfigurationSettings must run first for the IConfiguration source to be read. Until then,
 * only ConfigurationManager is consulted. The typed overload chains the dotted-key lookup into
 * ChangeType.
 */
using System;
using System.Configuration;
using Microsoft.Extensions.Configuration;
using DRAROLIO.Core.Logging;

namespace DRAROLIO.Core
{
	public class Config
	{
		private static IConfiguration _configuration;

		internal static IConfiguration Configuration => _configuration;

		public static void SetConfigurationSettings(IConfiguration _config)
		{
			_configuration = _config;
		}

		public static string GetValue(string key)
		{
			string value = null;
			if(_configuration != null)
			{
				value = _configuration[key ?? ""];
				if(!StringHelpers.IsNullOrEmpty(value))
				{
					System.Diagnostics.Debug.WriteLine("GetValue: " + key);
					return value;
				}
			}

			// Reached when no IConfiguration is set or it gave null or empty, so an empty value
			// there still falls through.
			value = ConfigurationManager.AppSettings[key ?? ""];
			if ( StringHelpers.IsNullOrEmpty(value) )
			{
				System.Diagnostics.Debug.WriteLine("key not found: " + key);
				Logger.Instance.Debug("key not found: " + key, "APP_CONFIG");
			}

			return value;
		}

		public static string GetValue(string category, string name)
		{
			// For example, category "Mail" and name "Host" look up "Mail.Host".
			return GetValue(category + "." + name);
		}

		public static T GetValue<T>(string category, string name)
		{
			return ChangeType<T>(GetValue(category, name));
		}

		public static string GetConnectionString(string name)
		{
			string value = null;
			if (_configuration != null)
			{
				value = _configuration.GetConnectionString(name);
				if (!StringHelpers.IsNullOrEmpty(value))
				{
					System.Diagnostics.Debug.WriteLine("Connection: " + name);
					return value;
				}
			}

			value = ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
			if (StringHelpers.IsNullOrEmpty(value))
			{
				System.Diagnostics.Debug.WriteLine("Connection not found: " + name);
				Logger.Instance.Debug("Connection not found: " + name, "APP_CONFIG");
			}

			return value;
		}

		public static T ChangeType<T>(string value)
		{
			var t = typeof(T);

			var u = Nullable.GetUnderlyingType(t);
			if (u != null)
			{
				// Convert.ChangeType cannot target Nullable<T>, so int? converts through int.
				t = u;
			}
			if (String.IsNullOrEmpty(value))
			{
				// A missing or empty value yields default(T): 0 for int, null for int?.
				return default(T);
			}

			return (T)Convert.ChangeType(value, t);
		}
	}
}
