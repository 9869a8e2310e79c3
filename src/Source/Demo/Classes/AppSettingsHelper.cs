/*
 * Reads values from the application's appSettings and turns missing or malformed entries into
 * either a default or a DemoException. Every overload funnels into GetValue(key, required,
 * defaultValue), which treats a missing key and an empty string the same way. The typed readers
 * (decimal, int, bool, DateTime) first fetch the raw string, then parse it. Passing a default
 * switches off the "required" check. The non-nullable overloads unwrap the result with .Value.
 * That is possible because their path either throws or yields a value.
 */
namespace Demo.Classes
{
	using System;
	using System.Configuration;

	/// <summary>
	///   This class makes it easier to access AppSettings and to provide default values when a setting is missing from configuration.
	/// </summary>
	public static class AppSettingsHelper
	{
		public static string GetValue(string key)
		{
			return GetValue(key, true);
		}

		public static string GetValue(string key, bool required)
		{
			return GetValue(key, required, null);
		}

		/// <summary>
		/// Example: key absent, required true, defaultValue null: DemoException. Key absent,
		/// required false: returns null. Key "" with defaultValue "x": returns "x".
		/// </summary>
		public static string GetValue(string key, bool required, string defaultValue)
		{
			var value = ConfigurationManager.AppSettings[key];

			if (string.IsNullOrEmpty(value))
			{
				if (required && defaultValue == null)
				{
					throw new DemoException("Application setting not found: " + key);
				}

				return defaultValue;
			}

			return value;
		}

		public static decimal GetValueAsDecimal(string key)
		{
			// The .Value here cannot see null: with required true and no default, a missing key
			// throws inside GetValue before any null can be returned.
			return GetValueAsDecimal(key, true, null).Value;
		}

		public static decimal GetValueAsDecimal(string key, decimal defaultValue)
		{
			return GetValueAsDecimal(key, true, defaultValue).Value;
		}

		public static decimal? GetValueAsNullableDecimal(string key)
		{
			return GetValueAsDecimal(key, false, null);
		}

		/// <summary>
		/// A default is only used when the setting is missing or empty. A present but unparsable
		/// value still throws. For example, "abc" read with a default of 5m throws rather than
		/// returning 5m. decimal.TryParse uses the current culture's number format.
		/// </summary>
		public static decimal? GetValueAsDecimal(string key, bool required, decimal? defaultValue)
		{
			// Requiredness is dropped when a default exists, so GetValue returns null instead of
			// throwing and the default is returned below.
			var value = GetValue(key, required && !defaultValue.HasValue);
			decimal result;

			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}

			if (!decimal.TryParse(value, out result))
			{
				throw new DemoException("Application setting is not valid Decimal value: " + key);
			}

			return result;
		}

		public static int GetValueAsInt32(string key)
		{
			return GetValueAsInt32(key, true, null).Value;
		}

		public static int GetValueAsInt32(string key, int defaultValue)
		{
			return GetValueAsInt32(key, true, defaultValue).Value;
		}

		public static int? GetValueAsNullableInt32(string key)
		{
			return GetValueAsInt32(key, false, null);
		}

		/// <summary>
		/// Same rules as the decimal reader. For example, with a default of 10, a missing key
		/// returns 10, while "10.5" throws because int.TryParse rejects fractions.
		/// </summary>
		public static int? GetValueAsInt32(string key, bool required, int? defaultValue)
		{
			var value = GetValue(key, required && !defaultValue.HasValue);
			int result;

			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}

			if (!int.TryParse(value, out result))
			{
				throw new DemoException("Application setting is not valid Int32 value: " + key);
			}

			return result;
		}

		public static bool GetValueAsBoolean(string key)
		{
			return GetValueAsBoolean(key, true, null).Value;
		}

		public static bool GetValueAsBoolean(string key, bool defaultValue)
		{
			return GetValueAsBoolean(key, false, defaultValue).Value;
		}

		public static bool? GetValueAsNullableBoolean(string key)
		{
			return GetValueAsBoolean(key, false, null);
		}

		/// <summary>
		/// bool.TryParse accepts only "true" or "false", ignoring case and surrounding whitespace,
		/// so "1" or "yes" throws even when a default is given.
		/// </summary>
		public static bool? GetValueAsBoolean(string key, bool required, bool? defaultValue)
		{
			var value = GetValue(key, required && !defaultValue.HasValue);
			bool result;

			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}

			if (!bool.TryParse(value, out result))
			{
				throw new DemoException("Application setting is not valid Boolean value: " + key);
			}

			return result;
		}

		public static DateTime GetValueAsDateTime(string key)
		{
			return GetValueAsDateTime(key, true, null).Value;
		}

		public static DateTime GetValueAsDateTime(string key, DateTime defaultValue)
		{
			return GetValueAsDateTime(key, true, defaultValue).Value;
		}

		public static DateTime? GetValueAsNullableDateTime(string key)
		{
			return GetValueAsDateTime(key, false, null);
		}

		/// <summary>
		/// DateTime.TryParse interprets the text with the current culture, so the same string can
		/// parse differently on servers with different regional settings.
		/// </summary>
		public static DateTime? GetValueAsDateTime(string key, bool required, DateTime? defaultValue)
		{
			var value = GetValue(key, required && !defaultValue.HasValue);
			DateTime result;

			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}

			if (!DateTime.TryParse(value, out result))
			{
				throw new DemoException("Application setting is not valid DateTime value: " + key);
			}

			return result;
		}
	}
}
