/*
 * Checks that AppSettingsHelper returns string and typed values from App.config keys, gives back a
 * caller's default or null when a key is absent, and throws DemoException whose message ends with
 * the key when a required key is missing or a value fails to parse. The tests share the Missing
 * key and the AssertThrows helper.
 */
namespace Demo.Tests
{
	using System;
	using Demo.Classes;
	using Xunit;

	/// <summary>
	///   AppSettingsHelper reads the appSettings of this project's App.config.
	/// </summary>
	public class AppSettingsHelperTests
	{
		/// <summary>
		/// Key that must stay undefined in App.config, because every missing-value case below
		/// depends on it being absent.
		/// </summary>
		private const string Missing = "Demo.Tests.Missing";

		#region Tests

		[Fact]
		public void ReadsTypedValues()
		{
			Assert.Equal("/tmp/Demo/Mail/new", AppSettingsHelper.GetValue("Demo.Tests.MailPath"));
			Assert.Equal(42, AppSettingsHelper.GetValueAsInt32("Demo.Tests.Int32"));
			Assert.Equal(1.5m, AppSettingsHelper.GetValueAsDecimal("Demo.Tests.Decimal"));
			Assert.True(AppSettingsHelper.GetValueAsBoolean("Demo.Tests.Boolean"));
			Assert.Equal(new DateTime(2026, 12, 10), AppSettingsHelper.GetValueAsDateTime("Demo.Tests.DateTime"));
		}

		[Fact]
		public void DefaultStandsInForMissingValue()
		{
			// With the flag true and a default supplied, an absent key yields the default instead
			// of throwing. With the flag false and no default, the same key yields null.
			Assert.Equal("default", AppSettingsHelper.GetValue(Missing, true, "default"));
			Assert.Equal(7, AppSettingsHelper.GetValueAsInt32(Missing, 7));
			Assert.Equal(2.5m, AppSettingsHelper.GetValueAsDecimal(Missing, 2.5m));
			Assert.True(AppSettingsHelper.GetValueAsBoolean(Missing, true));
			Assert.Equal(DateTime.MinValue, AppSettingsHelper.GetValueAsDateTime(Missing, DateTime.MinValue));
		}

		[Fact]
		public void MissingRequiredValueThrows()
		{
			AssertThrows(Missing, () => AppSettingsHelper.GetValue(Missing));
			AssertThrows(Missing, () => AppSettingsHelper.GetValueAsInt32(Missing));
		}

		[Fact]
		public void InvalidValueThrows()
		{
			// This key is expected to hold a value that the integer, decimal, boolean and date
			// parsers all reject, so each typed read must throw.
			const string invalid = "Demo.Tests.Invalid";

			AssertThrows(invalid, () => AppSettingsHelper.GetValueAsInt32(invalid));
			AssertThrows(invalid, () => AppSettingsHelper.GetValueAsDecimal(invalid));
			AssertThrows(invalid, () => AppSettingsHelper.GetValueAsBoolean(invalid));
			AssertThrows(invalid, () => AppSettingsHelper.GetValueAsDateTime(invalid));
		}

		[Fact]
		public void NullableFormsGiveNullForMissingValue()
		{
			Assert.Null(AppSettingsHelper.GetValue(Missing, false));
			Assert.Null(AppSettingsHelper.GetValueAsNullableInt32(Missing));
			Assert.Null(AppSettingsHelper.GetValueAsNullableDecimal(Missing));
			Assert.Null(AppSettingsHelper.GetValueAsNullableBoolean(Missing));
			Assert.Null(AppSettingsHelper.GetValueAsNullableDateTime(Missing));
		}

		#endregion Tests

		#region Methods

		/// <summary>
		/// Assert.Throws accepts only DemoException itself and not a derived type. The message must
		/// end with ": " followed by the key, so the failing key is the last thing it names.
		/// </summary>
		private static void AssertThrows(string key, Func<object> read)
		{
			var exception = Assert.Throws<DemoException>(read);

			Assert.EndsWith(": " + key, exception.Message);
		}

		#endregion Methods
	}
}
