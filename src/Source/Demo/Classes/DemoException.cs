/*
 * Exception type raised for missing or unparsable application settings.
 */
namespace Demo.Classes
{
	using System;

	public class DemoException : Exception
	{
		public DemoException(string message)
			: base(message)
		{
		}
	}
}
