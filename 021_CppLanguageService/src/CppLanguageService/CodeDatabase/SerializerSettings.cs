using System;

namespace CppLanguageService
{
	/// <summary>
	/// Settings of the code-database engine's wire format (CppLanguageServiceEntrySerializer).
	/// </summary>
	public static class SerializerSettings
	{
		[Flags]
		public enum Options
		{
			None = 0,
		}
	}
}
